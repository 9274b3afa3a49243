/*
 * Turns one packet's JSON into print layout data without touching any UI: the ordered list of
 * output pages for a form, absolute text lines for the outer mailing sheet, and the placement of
 * an instructions image. AcaSheetPlan decides which page slots exist. The rendering side then uses
 * AcaMailingLayout for Mailing slots and AcaInstructionLayout for Instructions slots, passing the
 * slot's TemplatePage and whether the set is a mailing set. All three read the packet only through
 * AcaFormFields and keep no state, so they can be called in any order.
 */
namespace ACAShared;

// Pure helpers for the self-owned UI printing and mailing-sheet
// rendering paths. Kept UI-free.

/// <summary>
/// One output page in a self-printed ACA set.
/// <see cref="Kind"/> says what the page is, <see cref="TemplatePage"/>
/// which source page of the official template it comes from
/// (0-based, -1 for fixed pages such as the mailing sheet or the
/// blank duplex filler).
/// </summary>
internal readonly record struct AcaPageSlot(AcaPageKind Kind, int TemplatePage);

/// <summary>
/// Builds the ordered page list for one packet. Duplex mailing sets start
/// with the mailing sheet followed by the form and are padded to an even
/// page count.
/// </summary>
internal static class AcaSheetPlan
{
    internal static IReadOnlyList<AcaPageSlot> Build(System.Text.Json.JsonElement packet, bool duplex)
    {
        // Only the four exact record types below pass. Anything else, including a missing value,
        // ends the plan with InvalidDataException before any slot is built.
        string form = AcaFormFields.Str(packet, "recordType", 100);
        bool known = form == "1094-B" || form == "1094-C" || form == "1095-B" || form == "1095-C";
        if (!known)
        {
            throw new System.IO.InvalidDataException("Unknown ACA form type in print plan.");
        }
        if (duplex && !form.StartsWith("1095-", System.StringComparison.Ordinal))
        {
            throw new System.IO.InvalidDataException("Mailing duplex is supported only for 1095-B/C.");
        }

        List<AcaPageSlot> slots = new();
        // A transmittal gets one Transmittal slot per template page and nothing else. Duplex has
        // already been refused for it above.
        if (form.StartsWith("1094-", System.StringComparison.Ordinal))
        {
            for (int page = 0; page < AcaFormFields.PageCount(packet); page++)
            {
                slots.Add(new AcaPageSlot(AcaPageKind.Transmittal, page));
            }
            return slots;
        }

        // Pages 1 and 2 of a duplex run share one sheet, so the mailing sheet goes first and the
        // form prints on its back.
        if (duplex)
        {
            slots.Add(new AcaPageSlot(AcaPageKind.Mailing, -1));
        }
        slots.Add(new AcaPageSlot(AcaPageKind.Form, 0));
        for (int page = 1; page < AcaFormFields.PageCount(packet); page++)
        {
            slots.Add(new AcaPageSlot(AcaPageKind.Continuation, page));
        }
        // Simplex sets add the instructions page from template page 1 after the form; duplex sets
        // leave it out.
        if (!duplex)
        {
            slots.Add(new AcaPageSlot(AcaPageKind.Instructions, 1));
        }
        // Example: a one-page 1095-C in duplex holds only Mailing and Form here, so a Blank is
        // inserted and then Instructions page 2 follows, giving Mailing, Form, Blank,
        // Instructions. With one continuation page the list is already 3 long, and Instructions
        // makes 4 without a blank.
        if (duplex && form == "1095-C" && slots.Count == 2)
        {
            slots.Add(new AcaPageSlot(AcaPageKind.Blank, -1));
        }
        if (form == "1095-C")
        {
            slots.Add(new AcaPageSlot(AcaPageKind.Instructions, 2));
        }
        // Pads to an even count. For example, a two-page 1095-B in duplex becomes Mailing, Form,
        // Continuation, Blank.
        if (duplex && slots.Count % 2 != 0)
        {
            slots.Add(new AcaPageSlot(AcaPageKind.Blank, -1));
        }
        if (duplex)
        {
            // Rechecks the order and the even count that the duplex path must deliver, so a later
            // change to the steps above fails with an exception instead of printing mismatched
            // sheets.
            if (slots.Count < 2 || slots.Count % 2 != 0
                || slots[0].Kind != AcaPageKind.Mailing || slots[1].Kind != AcaPageKind.Form)
            {
                throw new System.IO.InvalidDataException("Inconsistent duplex page order.");
            }
        }
        return slots;
    }
}

/// <summary>
/// Mailing-sheet (outer) geometry for the duplex pairs:
/// sender/recipient as text lines at absolute coordinates.
/// </summary>
internal readonly record struct AcaMailingLine(
    string Value,
    float X,
    float BaselineY,
    float FontSize);

internal static class AcaMailingLayout
{
    public const float AddressX = 75.24f;
    public const float SenderY = 30.24f;    // baseline: sender line 1
    public const float RecipientY = 159.36f; // baseline: recipient line 1
    public const float LineStep = 11.28f;
    public const float FontSize = 10f;

    /// <summary>
    /// Builds "city, state zip". The separators are always added, so empty fields still leave the
    /// comma and space.
    /// </summary>
    private static string CityLine(System.Text.Json.JsonElement item)
        => AcaFormFields.Str(item, "city", 100)
           + ", " + AcaFormFields.Str(item, "state", 100)
           + " " + AcaFormFields.Str(item, "zip", 100);

    /// <summary>
    /// Yields three sender lines and then three recipient lines, each one LineStep lower than the
    /// last. For example, the third recipient line sits at 159.36 + 2 * 11.28 = 181.92. Because
    /// this is an iterator, the packet is read only when the result is enumerated.
    /// </summary>
    public static IEnumerable<AcaMailingLine> Lines(System.Text.Json.JsonElement packet)
    {
        System.Text.Json.JsonElement sender = AcaFormFields.Get(packet, "employer");
        System.Text.Json.JsonElement recipient = AcaFormFields.Get(packet, "recipient");
        string[] fromValues =
        {
            AcaFormFields.Str(sender, "name", 100),
            AcaFormFields.Str(sender, "address", 100),
            CityLine(sender)
        };
        string[] toValues =
        {
            AcaFormFields.Name(recipient),
            AcaFormFields.Str(recipient, "address", 100),
            CityLine(recipient)
        };
        for (int i = 0; i < fromValues.Length; i++)
        {
            yield return new AcaMailingLine(
                fromValues[i],
                AddressX,
                SenderY + i * LineStep,
                FontSize);
        }
        for (int i = 0; i < toValues.Length; i++)
        {
            yield return new AcaMailingLine(
                toValues[i],
                AddressX,
                RecipientY + i * LineStep,
                FontSize);
        }
    }
}

/// <summary>
/// Placement of the official instructions page image on the output page.
/// </summary>
internal static class AcaInstructionLayout
{
    /// <summary>Source image, destination rect in points.</summary>
    public static (string Image, float X, float Y, float W, float H) Placement(string form, bool mailing, int templatePage)
    {
        // Only template page 2 of a 1095-C has its own image. Every other case, including 1095-C
        // page 1, uses the form's single instructions image.
        bool page2 = form == "1095-C" && templatePage == 2;
        string image = page2
            ? "1095-C_instructions2.png"
            : form + "_instructions.png";
        // 612 minus a 24-point margin on each side gives a width of 564, which matches the X of 24
        // returned below.
        const float w = 612 - 2 * 24.0f;
        // Heights are 720 for 1095-C page 2, 550 for the other 1095-C page, and 443.03278 for any
        // other form.
        float h = form == "1095-C" ? (page2 ? 720f : 550f) : 443.03278f;
        // Example: a simplex 1095-B places its image at (24, 36, 564, 443.03278); a mailing set
        // would use a Y of 212 instead.
        float y = mailing ? 212f : 36f;
        return (image, 24f, y, w, h);
    }
}
