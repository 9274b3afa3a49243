/*
 * Checks the print path against the shared ProfileTest packets: page counts taken from a print
 * preview, recipient jobs refused before registration, saved alignment applied as a graphics
 * translation, where painted marks land in pixels, duplex validation messages, and the slot order
 * AcaSheetPlan gives each packet. Job wraps packets into one aca-print-job-v1 request, and its
 * recordType decides which records it may carry. Each test gets its own settings folder from
 * ProfileTest, so alignment saved in one test does not carry into another.
 */
using System.Drawing.Printing;
using System.Text.Json.Nodes;
using ACAShared;

namespace ACALightweightHost.Tests;

public sealed class PrintTests : ProfileTest
{
    /// <summary>
    /// taxYear is fixed at 2026 and records go in unchanged, so each test picks the contract and
    /// covered count through Packet.
    /// </summary>
    private static JsonElement Job(string form, bool duplex, params object[] records) =>
        Json(new { contract = "aca-print-job-v1", recordType = form, taxYear = 2026, duplex, records });

    private static int PreviewPages(JsonElement job)
    {
        using var document = FormProofPrinter.CreateDocument(job);
        // PreviewPrintController renders pages in memory instead of sending them to a printer, so
        // the length of the preview page info array is the number of pages the document produced.
        var preview = new PreviewPrintController();
        document.PrintController = preview;
        document.Print();
        return preview.GetPreviewPageInfo().Length;
    }

    [Fact]
    public void PrintJobRendersEveryPlannedPageOfEveryRecord()
    {
        // Mailing + form; mailing + form + continuation + blank.
        Assert.Equal(6, PreviewPages(Job("1095-B", true, Packet("1095-B"), Packet("1095-B", 8))));
        // A simplex 1094-C transmittal yields two pages, matching the Transmittal0,Transmittal1
        // plan checked below.
        Assert.Equal(2, PreviewPages(Job("1094-C", false, Transmittal1094C)));
    }

    [Fact]
    public void RecipientPrintJobsStopAtTheRegistrationCheck()
    {
        // The printer argument is null, yet the expected failure is the registration message, so
        // the registration check must come before the printer is used.
        var error = Assert.Throws<InvalidOperationException>(() => FormProofPrinter.Print(null!, Job("1095-C", false, Packet("1095-C", contract: "aca-form-layout-qa-v2"))));
        Assert.Equal("Register Software before producing recipient output.", error.Message);
        // Usage is reserved by the job's form type, so a 1094 job cannot carry 1095 records.
        Assert.Throws<InvalidDataException>(() => FormProofPrinter.Print(null!, Job("1094-C", false, Packet("1095-C"))));
    }

    private static PointF Shift(AcaPageKind kind)
    {
        // The 10 × 10 bitmap exists only to supply a Graphics whose transform can be read back
        // after Apply, so the shift is seen without printing.
        using var bitmap = new Bitmap(10, 10);
        using var g = Graphics.FromImage(bitmap);
        PrintAlignment.Apply(g, kind);
        return new PointF(g.Transform.OffsetX, g.Transform.OffsetY);
    }

    [Fact]
    public void SavedAlignmentIsClampedAndMovesEachFaceByItsPaperOffset()
    {
        // The first pair moves form faces (see the mark test below), the second mailing and the
        // third instructions. 30 and -40 come back as 24 and -24, so each axis is clamped to a
        // magnitude of 24, while 5, -5 and 3 pass unchanged.
        PrintAlignment.Save(new PrintAlignment.Offsets(5, 5, 30, -5, 3, -40));
        Assert.Equal(new PointF(24, -5), Shift(AcaPageKind.Mailing));
        Assert.Equal(new PointF(3, -24), Shift(AcaPageKind.Instructions));
        // Replacing the saved alignment file with invalid JSON makes Apply fall back to no shift
        // instead of throwing.
        File.WriteAllText(Path.Combine(Profile, "LANRERIA", "ACA1094_1095", "print-alignment.json"), "{not json");
        Assert.Equal(PointF.Empty, Shift(AcaPageKind.Mailing));
    }

    /// <summary>
    /// Scans an inclusive pixel rectangle and reports true on the first pixel below half
    /// brightness, so one dark pixel is enough to count as a mark.
    /// </summary>
    private static bool Dark(Bitmap bitmap, int x0, int y0, int x1, int y1)
    {
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f) return true;
        return false;
    }

    [Fact]
    public void MarksLandWhereTheQuarterTurnPutsThemPlusTheFieldOffset()
    {
        // Shifts form faces by +10 and -6 and leaves the mailing and instructions faces at zero.
        PrintAlignment.Save(new PrintAlignment.Offsets(10, -6, 0, 0, 0, 0));
        using var bitmap = new Bitmap(612, 792);
        using (var g = Graphics.FromImage(bitmap)) FormTemplatePainter.Paint(g, Json(Transmittal1094C), 0);
        // The authoritative tick is centred at form point (700, 254): page x 254 + 10, page y
        // 792 - (700 + 6).
        Assert.True(Dark(bitmap, 263, 85, 265, 87));
        // The box around page point (254, 92), where the tick would sit with no offset, must stay
        // blank.
        Assert.False(Dark(bitmap, 250, 90, 258, 94));
        // The employer name sits at form point (32, 108) and runs up the page from y 792 - 38.
        Assert.True(Dark(bitmap, 110, 700, 118, 753));
        // The strip from y 756 to the bottom edge stays blank, so the name starts near 754 and
        // extends only toward smaller y, which is up the bitmap.
        Assert.False(Dark(bitmap, 110, 756, 118, 791));
    }

    [Fact]
    public void DuplexValidationRefusesIncompletePackets()
    {
        // Each case changes one field of an otherwise valid 1095-C duplex packet and names the
        // exact message Validate must throw. 2019 and 2025 fail with different messages, and 101
        // covered people exceed the limit.
        var cases = new (Action<JsonNode> Change, string Message)[]
        {
            (p => p["contract"] = "aca-form-layout-qa-v2", "Incorrect duplex request version."),
            (p => p["recipient"]!["form"] = "1095-B", "Invalid 1095 recipient record."),
            (p => p["taxYear"] = 2019, "Invalid tax year."),
            (p => p["taxYear"] = 2025, "This duplex print uses 2026 layouts only."),
            (p => p["employer"]!["zip"] = " ", "Employer/issuer zip is missing; correct the mailing address before printing."),
            (p => p["recipient"]!["covered"] = JsonSerializer.SerializeToNode(Enumerable.Repeat(new { first = "A" }, 101)), "Too many covered individuals in one print job."),
        };
        foreach (var (change, message) in cases)
        {
            // A fresh packet per case keeps the changes from piling up, so only the one changed
            // field can cause the error.
            var packet = JsonSerializer.SerializeToNode(Packet("1095-C"))!;
            change(packet);
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => DuplexMailingPrint.Validate(JsonSerializer.SerializeToElement(packet))).Message);
        }
    }

    [Fact]
    public void SheetPlansOrderEachKindOfPacket()
    {
        // Each slot prints as its kind followed by its template page index, and the index is left
        // off when it is negative, as for Mailing and Blank.
        string Plan(object packet, bool duplex) =>
            string.Join(",", AcaSheetPlan.Build(Json(packet), duplex).Select(s => s.Kind + (s.TemplatePage < 0 ? "" : s.TemplatePage.ToString())));
        Assert.Equal("Form0,Instructions1,Instructions2", Plan(Packet("1095-C"), false));
        // Without continuation pages, a duplex 1095-C puts a Blank where Instructions1 would be;
        // with 3 covered people, Continuation1 fills that slot instead.
        Assert.Equal("Mailing,Form0,Blank,Instructions2", Plan(Packet("1095-C"), true));
        Assert.Equal("Mailing,Form0,Continuation1,Instructions2", Plan(Packet("1095-C", 3), true));
        // A 1095-B with 7 covered people needs a continuation page and has one instructions page;
        // in duplex, a Blank replaces that page.
        Assert.Equal("Form0,Continuation1,Instructions1", Plan(Packet("1095-B", 7), false));
        Assert.Equal("Mailing,Form0,Continuation1,Blank", Plan(Packet("1095-B", 7), true));
        Assert.Equal("Transmittal0,Transmittal1", Plan(Transmittal1094C, false));
        // A 1094-C transmittal cannot be planned for duplex, and an unsupported form such as
        // 1095-A is refused.
        Assert.Throws<InvalidDataException>(() => AcaSheetPlan.Build(Json(Transmittal1094C), true));
        Assert.Throws<InvalidDataException>(() => AcaSheetPlan.Build(Json(Packet("1095-A")), false));
    }
}
