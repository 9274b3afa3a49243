/*
 * Turns a JSON packet into the ordered page slots of one printed packet, after checking the form
 * type and whether duplex is allowed. 1094 transmittals get one slot per template page and are
 * never duplexed. 1095 packets get form, continuation and instruction slots; in duplex they also
 * get a leading mailing sheet and blank padding, so every sheet has a front and a back.
 */
using System.Text.Json;

namespace ACAShared;

/// <summary>
/// TemplatePage indexes the packet's pages for form slots, selects instruction back page 1 or 2,
/// and is -1 for the generated mailing and blank pages.
/// </summary>
internal readonly record struct AcaPageSlot(AcaPageKind Kind, int TemplatePage);

// One source of truth for the print order of the combined PDF.
internal static class AcaSheetPlan
{
    internal static IReadOnlyList<AcaPageSlot> Build(JsonElement packet, bool duplex)
    {
        string form = AcaFormFields.Str(packet, "recordType", 100);
        if (form != "1094-B" && form != "1094-C" && form != "1095-B" && form != "1095-C")
            throw new InvalidDataException("Unknown ACA form type in print plan.");
        if (duplex && !form.StartsWith("1095-", StringComparison.Ordinal))
            throw new InvalidDataException("Mailing duplex is supported only for 1095-B/C.");

        var slots = new List<AcaPageSlot>();
        if (form.StartsWith("1094-", StringComparison.Ordinal))
        {
            for (int p = 0; p < AcaFormFields.PageCount(packet); p++)
                slots.Add(new AcaPageSlot(AcaPageKind.Transmittal, p));
            return slots;      // transmittals stay single-sided
        }

        if (duplex) slots.Add(new AcaPageSlot(AcaPageKind.Mailing, -1));
        slots.Add(new AcaPageSlot(AcaPageKind.Form, 0));
        for (int p = 1; p < AcaFormFields.PageCount(packet); p++)
            slots.Add(new AcaPageSlot(AcaPageKind.Continuation, p));
        if (!duplex) slots.Add(new AcaPageSlot(AcaPageKind.Instructions, 1));
        // Example: a one-page duplex 1095-C yields Mailing, Form, Blank, Instructions 2, which is
        // four sides on two sheets.
        if (duplex && form == "1095-C" && slots.Count == 2)
            slots.Add(new AcaPageSlot(AcaPageKind.Blank, -1));
        if (form == "1095-C")
            slots.Add(new AcaPageSlot(AcaPageKind.Instructions, 2));
        if (duplex && slots.Count % 2 != 0)
            slots.Add(new AcaPageSlot(AcaPageKind.Blank, -1));

        // Duplex output must begin with the mailing sheet on the front and the form on its back,
        // and it must have an even slot count.
        if (duplex && (slots.Count < 2 || slots.Count % 2 != 0 ||
            slots[0].Kind != AcaPageKind.Mailing || slots[1].Kind != AcaPageKind.Form))
            throw new InvalidDataException("Inconsistent duplex page order.");
        return slots;
    }
}
