/*
 * Prints and previews a two-sided recipient copy of one 1095-B or 1095-C record from a JSON
 * packet. Validate is the gate: Preview and Print both call it before doing anything else. The
 * page sequence comes from AcaSheetPlan.Build with duplex on, and the preview, the page count and
 * the printer all share that plan. DrawPlannedPage routes each planned slot to a drawer. The form,
 * continuation and transmittal slots go to FormTemplatePainter, while mailing and instruction
 * slots are drawn here. Drawing coordinates are in a 612×792 design space, which CreateDocument
 * scales onto each printed page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ACAShared;

namespace ACALightweightHost;

internal static class DuplexMailingPrint
{
    /// <summary>
    /// Validate compares this exactly to the packet's "contract" string, so any other value stops
    /// the request before preview or print.
    /// </summary>
    internal const string Contract = "aca-duplex-proof-v1";
    /// <summary>
    /// 612×792 is a US Letter page in points (8.5 × 72 by 11 × 72); every drawing coordinate in
    /// this class lives in this space.
    /// </summary>
    private const float DesignWidth = 612;
    private const float DesignHeight = 792;
    /// <summary>
    /// Indexed 0–11 to label the monthly grid and to turn boolean month arrays into text.
    /// </summary>
    private static readonly string[] Months =
    {
        "JAN", "FEB", "MAR", "APR", "MAY", "JUN",
        "JUL", "AUG", "SEP", "OCT", "NOV", "DEC"
    };

    /// <summary>
    /// A default JsonElement has ValueKind Undefined, so a missing parent or key yields Undefined
    /// instead of throwing. That lets lookups such as Child(Child(packet, "recipient"), "covered")
    /// chain safely.
    /// </summary>
    private static JsonElement Child(JsonElement obj, string key)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value)
            ? value : default;
    }

    /// <summary>
    /// Any non-string value, including numbers and null, reads as "". Strings longer than limit are
    /// cut, so a 130-character address with the default limit keeps its first 120 characters.
    /// </summary>
    private static string Value(JsonElement el, string key, int limit = 120)
    {
        var value = Child(el, key).ValueKind == JsonValueKind.String
            ? Child(el, key).GetString() ?? ""
            : "";
        return value.Length <= limit ? value : value[..limit];
    }

    private static string Month(JsonElement obj, string key, int index)
    {
        var array = Child(obj, key);
        // Checking the length before indexing keeps short or missing arrays from throwing. A month
        // past the end of the array simply prints nothing.
        return array.ValueKind == JsonValueKind.Array && index < array.GetArrayLength() &&
               array[index].ValueKind == JsonValueKind.String
            ? array[index].GetString() ?? "" : "";
    }

    private static bool Flag(JsonElement obj, string key)
    {
        // Only a JSON true literal counts, so the string "true" or the number 1 reads as false.
        return Child(obj, key).ValueKind == JsonValueKind.True;
    }

    private static string Name(JsonElement obj)
    {
        // Empty parts are dropped so a missing first or last name leaves no stray space. Each part
        // is capped at 60 characters.
        return string.Join(" ", new[] { Value(obj, "first", 60), Value(obj, "last", 60) }
            .Where(s => s.Length > 0));
    }

    private static string Mask(string original)
    {
        // Every non-digit is stripped first. For example, "123-45-6789" becomes "123456789", which
        // masks to "***-**-6789". Input with fewer than four digits gives "Not provided".
        var digits = new string(original.Where(char.IsDigit).ToArray());
        return digits.Length >= 4 ? "***-**-" + digits[^4..] : "Not provided";
    }

    private static string CityLine(JsonElement el)
    {
        // For city "Springfield", state "IL" and zip "62701", this produces "Springfield, IL
        // 62701".
        return string.Join(" ", new[] { Value(el, "city") + ",", Value(el, "state"), Value(el, "zip") }
            .Where(x => x.Length > 0));
    }

    internal static void Validate(JsonElement packet)
    {
        if (Value(packet, "contract") != Contract)
            throw new InvalidDataException("Incorrect duplex request version.");
        var recordType = Value(packet, "recordType");
        var recipient = Child(packet, "recipient");
        var employer = Child(packet, "employer");
        if ((recordType is not ("1095-B" or "1095-C")) ||
            Value(recipient, "form") != recordType)
            throw new InvalidDataException("Invalid 1095 recipient record.");
        var year = Child(packet, "taxYear");
        // The range check comes before the 2026-only check, so the two failures give different
        // messages: a value that is non-numeric or outside 2020–2035 reports an invalid year, and
        // any other in-range year reports the layout restriction.
        if (year.ValueKind != JsonValueKind.Number || !year.TryGetInt32(out var taxYear) ||
            taxYear < 2020 || taxYear > 2035)
            throw new InvalidDataException("Invalid tax year.");
        if (taxYear != 2026)
            throw new InvalidDataException("This duplex print uses 2026 layouts only.");
        // Each address field must be non-blank. The first blank one found throws, and its message
        // names the party and the key.
        foreach (var (name, person, keys) in new[]
                 {
                     ("Recipient", recipient, new[] { "first", "last", "address", "city", "state", "zip" }),
                     ("Employer/issuer", employer, new[] { "name", "address", "city", "state", "zip" })
                 })
        {
            foreach (var key in keys)
            {
                if (string.IsNullOrWhiteSpace(Value(person, key)))
                    throw new InvalidDataException(name + " " + key + " is missing; correct the mailing address before printing.");
            }
        }
        var covered = Child(recipient, "covered");
        // A missing or non-array "covered" passes this check; only arrays with more than 100
        // entries are refused.
        if (covered.ValueKind == JsonValueKind.Array && covered.GetArrayLength() > 100)
            throw new InvalidDataException("Too many covered individuals in one print job.");
    }

    private static int CoveredCount(JsonElement record)
    {
        var covered = Child(record, "covered");
        return covered.ValueKind == JsonValueKind.Array ? covered.GetArrayLength() : 0;
    }

    /// <summary>
    /// Returns the number of continuation pages as a ceiling division. For 1095-B the form itself
    /// holds six people and each continuation holds 12: 7 people give (7−6+11)/12 = 1, and 19
    /// people give 24/12 = 2. For 1095-C each continuation holds 13: 13 people give 25/13 = 1, and
    /// 14 people give 26/13 = 2.
    /// </summary>
    internal static int ContinuationCount(JsonElement packet)
    {
        var count = CoveredCount(Child(packet, "recipient"));
        return Value(packet, "recordType") == "1095-B"
            ? Math.Max(0, (count - 6 + 11) / 12) : (count + 12) / 13;
    }

    internal static int SheetPageCount(JsonElement packet)
    {
        // Builds the same duplex plan that CreateDocument prints, so this count matches the
        // printed page total.
        return AcaSheetPlan.Build(packet, true).Count;
    }

    private static PrintDocument CreateDocument(JsonElement packet)
    {
        var document = new PrintDocument
        {
            DocumentName = "LANRERIA ACA Duplex 1095 Recipient Copy",
            OriginAtMargins = false
        };
        document.DefaultPageSettings.Landscape = false;
        document.DefaultPageSettings.Margins = new Margins(20, 20, 20, 20);
        // Letter is chosen only if the printer reports it; otherwise the printer's default paper
        // size stays.
        foreach (PaperSize size in document.PrinterSettings.PaperSizes)
        {
            if (size.Kind == PaperKind.Letter)
            {
                document.DefaultPageSettings.PaperSize = size;
                break;
            }
        }
        var ordinal = 0;
        // The plan is built once, when the document is created, and the handlers below capture it.
        // PrintPage indexes it by position.
        IReadOnlyList<AcaPageSlot> pages = AcaSheetPlan.Build(packet, true);
        var totalPages = pages.Count;
        // Resetting here makes a second print run of the same document start again at the first
        // slot.
        document.BeginPrint += (_, _) => ordinal = 0;
        document.PrintPage += (_, e) =>
        {
            var pageOrdinal = ordinal++;
            Graphics g = e.Graphics ?? throw new InvalidOperationException("No printer graphics context.");
            // Saving and restoring the graphics state keeps one page's transform and alignment
            // from carrying into the next page.
            var state = g.Save();
            try
            {
                // Fits the design page into the margin box without distortion, then centers it.
                // For example, with 810×1060 margin bounds the scale is min(810/612, 1060/792) ≈
                // 1.3235. Horizontal slack is then 0 and vertical slack is about (1060−1048.2)/2 ≈
                // 5.9.
                var scale = Math.Min(e.MarginBounds.Width / DesignWidth,
                    e.MarginBounds.Height / DesignHeight);
                g.TranslateTransform(
                    e.MarginBounds.Left + (e.MarginBounds.Width - DesignWidth * scale) / 2,
                    e.MarginBounds.Top + (e.MarginBounds.Height - DesignHeight * scale) / 2);
                g.ScaleTransform(scale, scale);
                PrintAlignment.Apply(g, pages[pageOrdinal].Kind);
                DrawPlannedPage(g, packet, pages[pageOrdinal]);
            }
            finally
            {
                g.Restore(state);
            }
            // Printing stops after the last planned slot has been drawn.
            e.HasMorePages = ordinal < totalPages;
        };
        return document;
    }

    /// <summary>
    /// Text is added as a path, so the em size is in design units and scales with the page
    /// transform. A blank value draws nothing, and the font and brush are created and disposed on
    /// every call.
    /// </summary>
    private static void Text(Graphics g, string value, float x, float y,
        float size = 10, bool bold = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        using var family = new FontFamily("Arial");
        using var path = new GraphicsPath();
        using var brush = new SolidBrush(Color.Black);
        path.AddString(value, family, bold ? (int)FontStyle.Bold : 0, size,
            new PointF(x, y), StringFormat.GenericTypographic);
        g.FillPath(brush, path);
    }

    private static void Rule(Graphics g, float x, float y, float w)
    {
        using var pen = new Pen(Color.FromArgb(145, 155, 168), 0.8f);
        g.DrawLine(pen, x, y, x + w, y);
    }

    private static void Panel(Graphics g, string label, string value,
        float x, float y, float width)
    {
        using var pen = new Pen(Color.FromArgb(165, 175, 188));
        g.DrawRectangle(pen, x, y, width, 40);
        Text(g, label, x + 4, y + 2, 7);
        // Values longer than 76 characters are cut so they stay inside the 40-unit-tall box.
        Text(g, value.Length > 76 ? value[..76] : value, x + 5, y + 17, 9);
    }

    private static void Header(Graphics g, JsonElement packet, string label)
    {
        Text(g, "1095-" + (Value(packet, "recordType") == "1095-B" ? "B" : "C") +
            "   |   TAX YEAR " + Child(packet, "taxYear"), 8, 3, 13, true);
        Text(g, label, 8, 26, 10, true);
        Rule(g, 8, 46, 716);
        Text(g, "UNVERIFIED FORM LAYOUT PROOF - NOT AN IRS DOCUMENT - DO NOT MAIL",
            8, 507, 9, true);
    }

    private static void DrawInstructionImage(Graphics g, string file,
        float x, float y, float w, float h)
    {
        using var image = Image.FromFile(Path.Combine(AppContext.BaseDirectory,
            "ui", "form_templates", file));
        // Scales uniformly so the whole image fits the box; the image is anchored at the box's
        // top-left corner rather than centered.
        var scale = Math.Min(w / image.Width, h / image.Height);
        g.DrawImage(image, x, y, image.Width * scale, image.Height * scale);
    }

    private static void DrawInstructions(Graphics g, string form,
        bool mailing, int templatePage)
    {
        // AcaInstructionLayout decides both the image file and its box from the form, the mailing
        // flag and the template page.
        var (file, x, y, w, h) = AcaInstructionLayout.Placement(
            form, mailing, templatePage);
        DrawInstructionImage(g, file, x, y, w, h);
    }

    private static void DrawMailer(Graphics g, JsonElement packet)
    {
        using var family = new FontFamily("Arial");
        using var path = new GraphicsPath();
        using var brush = new SolidBrush(Color.Black);
        // All lines go into one path and are filled once at the end.
        foreach (var line in AcaMailingLayout.Lines(packet))
        {
            if (string.IsNullOrWhiteSpace(line.Value)) continue;
            // AddString places the top of the text cell at the given point. Subtracting the scaled
            // cell ascent (size × cell ascent ÷ em height) makes line.BaselineY the text baseline
            // instead.
            var ascent = line.FontSize * family.GetCellAscent(FontStyle.Regular) /
                family.GetEmHeight(FontStyle.Regular);
            path.AddString(line.Value, family, 0, line.FontSize,
                new PointF(line.X, line.BaselineY - ascent), StringFormat.GenericTypographic);
        }
        g.FillPath(brush, path);
        // Passing −1 with mailing set asks the layout for the instruction art that accompanies the
        // mailing page.
        DrawInstructions(g, Value(packet, "recordType"), mailing: true, templatePage: -1);
    }

    private static void Draw1095(Graphics g, JsonElement packet)
    {
        var recipient = Child(packet, "recipient");
        var employer = Child(packet, "employer");
        var form = Value(packet, "recordType");
        Header(g, packet, "REVERSE / FORM SIDE - CONTROLLED TWO-SIDED PRINTING TEST");
        Panel(g, "EMPLOYEE / RECIPIENT", Name(recipient), 8, 59, 348);
        Panel(g, "TIN (MASKED)", Mask(Value(recipient, "tin")), 356, 59, 168);
        Panel(g, "CORRECTED", Flag(recipient, "corrected") ? "YES" : "NO", 524, 59, 198);
        Panel(g, "EMPLOYEE STREET ADDRESS", Value(recipient, "address"), 8, 103, 410);
        Panel(g, "CITY / STATE / ZIP", CityLine(recipient), 418, 103, 304);
        Panel(g, "EMPLOYER / ISSUER", Value(employer, "name"), 8, 147, 410);
        Panel(g, "EIN (MASKED)", Mask(Value(employer, "ein")), 418, 147, 304);
        Panel(g, "EMPLOYER STREET ADDRESS", Value(employer, "address"), 8, 191, 410);
        Panel(g, "EMPLOYER CITY / STATE / ZIP", CityLine(employer), 418, 191, 304);
        if (form == "1095-C")
        {
            Text(g, "PART II - OFFER / CONTRIBUTION / SAFE HARBOR / LINE 17 (PROOF)",
                10, 243, 10, true);
            var months = Child(recipient, "monthly");
            float monthX = 142, colW = 47;
            string[] rowLabels = { "14 Offer", "15 Contribution", "16 Code", "17 ZIP" };
            string[] arrays = { "offer", "contribution", "safeHarbor", "line17Zip" };
            // Twelve month columns, 47 units apart, start at x = 142, so December sits at 142 + 11
            // × 47 = 659.
            for (var month = 0; month < 12; month++) Text(g, Months[month], monthX + month * colW, 266, 7, true);
            for (var row = 0; row < 4; row++)
            {
                var y = 288 + row * 40;
                Text(g, rowLabels[row], 10, y, 8, true);
                for (var month = 0; month < 12; month++)
                {
                    // Each row reads its own array key, in the same order as rowLabels. Entries
                    // are cut to seven characters so they fit the column width.
                    var value = Month(months, arrays[row], month);
                    if (value.Length > 7) value = value[..7];
                    Text(g, value, monthX + month * colW, y, 7);
                }
                Rule(g, 8, y + 23, 714);
            }
            Text(g, "Covered individuals, when present, appear on separate continuation sheets.", 10, 470, 8);
        }
        else
        {
            Text(g, "PART IV - COVERED INDIVIDUALS (FIRST SIX)", 10, 246, 10, true);
            var covered = Child(recipient, "covered");
            var count = CoveredCount(recipient);
            // Only the first six covered people are shown here; the rest fall to continuation
            // pages.
            for (var i = 0; i < Math.Min(6, count); i++)
            {
                var person = covered[i];
                var y = 274 + i * 30;
                Text(g, Name(person), 12, y, 9);
                Text(g, Mask(Value(person, "tin")), 275, y, 9);
                var flags = Child(person, "months");
                // allYear takes priority over the per-month flags. Otherwise only months whose
                // flag is JSON true are listed; for example, [true, true, false] gives "JAN FEB".
                var months = Flag(person, "allYear") ? "All year" :
                    string.Join(" ", Enumerable.Range(0, 12).Where(m =>
                        flags.ValueKind == JsonValueKind.Array && m < flags.GetArrayLength() &&
                        flags[m].ValueKind == JsonValueKind.True).Select(m => Months[m]));
                Text(g, months, 420, y, 8);
                Rule(g, 8, y + 24, 714);
            }
            Text(g, "Additional covered individuals appear on continuation sheets, if needed.", 10, 475, 8);
        }
    }

    private static void DrawContinuation(Graphics g, JsonElement packet, int continuationIndex)
    {
        Header(g, packet, "ADDITIONAL COVERED-INDIVIDUALS PAGE (PROOF)");
        var recipient = Child(packet, "recipient");
        var covered = Child(recipient, "covered");
        // The slice for page i starts after the entries already placed. For 1095-B, page 1 covers
        // indexes 18–29, because six people sit on the form. For 1095-C, page 1 covers 13–25. The
        // end is clamped to the actual covered count.
        var start = Value(packet, "recordType") == "1095-B" ? 6 + continuationIndex * 12
                  : continuationIndex * 13;
        var end = Math.Min(CoveredCount(recipient),
            start + (Value(packet, "recordType") == "1095-B" ? 12 : 13));
        Text(g, "Recipient: " + Name(recipient), 9, 66, 11, true);
        for (var index = start; index < end; index++)
        {
            var person = covered[index];
            var y = 96 + (index - start) * 28;
            var months = Flag(person, "allYear") ? "All year" :
                string.Join(" ", Enumerable.Range(0, 12).Where(m =>
                {
                    var flags = Child(person, "months");
                    return flags.ValueKind == JsonValueKind.Array && m < flags.GetArrayLength() &&
                           flags[m].ValueKind == JsonValueKind.True;
                }).Select(m => Months[m]));
            // Numbering uses the absolute index, so it continues across continuation pages instead
            // of restarting at 1.
            Text(g, $"{index + 1}. {Name(person)}", 10, y, 9);
            Text(g, Mask(Value(person, "tin")), 260, y, 8);
            Text(g, months, 410, y, 8);
            Rule(g, 8, y + 20, 714);
        }
    }

    private static void DrawEmptyBack(Graphics g)
    {
        Text(g, "INTENTIONALLY BLANK BACK SIDE", 35, 65, 14, true);
        Text(g, "Paired sheet for covered-individual continuation. Do not mail this proof.",
            35, 103, 9);
    }

    // Geometry and order are owned by AcaSheetPlan.
    internal static void DrawPlannedPage(Graphics graphics, JsonElement packet, AcaPageSlot slot)
    {
        // Form, continuation and transmittal slots all go to the template painter with the slot's
        // template page. Blank slots draw nothing, and an unknown kind throws.
        switch (slot.Kind)
        {
            case AcaPageKind.Mailing:
                DrawMailer(graphics, packet);
                return;
            case AcaPageKind.Form:
            case AcaPageKind.Continuation:
            case AcaPageKind.Transmittal:
                FormTemplatePainter.Paint(graphics, packet, slot.TemplatePage);
                return;
            case AcaPageKind.Instructions:
                DrawInstructions(graphics, Value(packet, "recordType"),
                    mailing: false, templatePage: slot.TemplatePage);
                return;
            case AcaPageKind.Blank:
                return;
            default:
                throw new InvalidDataException("Unsupported print page kind.");
        }
    }

    // Preview must use the exact same page plan the printer consumes.
    internal static void DrawProofPage(Graphics graphics, JsonElement packet, int localPage, bool duplex)
    {
        // Unlike printing, the duplex flag comes from the caller, and the plan is rebuilt on every
        // call.
        IReadOnlyList<AcaPageSlot> pages = AcaSheetPlan.Build(packet, duplex);
        if (localPage < 0 || localPage >= pages.Count)
            throw new ArgumentOutOfRangeException(nameof(localPage));
        DrawPlannedPage(graphics, packet, pages[localPage]);
    }

    internal static void Preview(IWin32Window owner, JsonElement packet)
    {
        Validate(packet);
        // Validate must run first: it guarantees taxYear is a 32-bit number, so GetInt32 here
        // cannot throw. The single packet is wrapped as a one-record duplex job request.
        var pdfRequest = JsonSerializer.SerializeToElement(new
        {
            contract = FormProofPrinter.Contract,
            recordType = Value(packet, "recordType"),
            taxYear = Child(packet, "taxYear").GetInt32(),
            duplex = true,
            records = new[] { packet }
        });
        FormProofPrinter.Preview(owner, pdfRequest);
    }

    internal static void Print(IWin32Window owner, JsonElement packet)
    {
        Validate(packet);
        // No is the default button, and anything other than Yes throws OperationCanceledException,
        // so callers must expect a cancellation exception rather than a silent return.
        if (MessageBox.Show(owner,
                "Print two-sided 1095 recipient copies?\n\n" +
                "Review the preview, verify printed alignment and use actual recipient records " +
                "before mailing. These copies are not for IRS paper filing.",
                "Print recipient copies", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            throw new OperationCanceledException("User canceled duplex proof print.");
        // Usage is reserved only after the user confirms, and before the document is built and the
        // printer is chosen.
        AnnualUsage.Reserve(2026,
            new[] { AnnualUsage.FromPacket(packet) });
        // The document is disposed when Print returns, after AcaPrinterSelection has handled it.
        using var document = CreateDocument(packet);
        AcaPrinterSelection.Print(owner, document, duplex: true);
    }
}
