/*
 * Reads one packet for the print plan, the mailing layout and the form pages: plain value lookups,
 * the number of template pages of a record, the artwork file of each page, and the values drawn
 * over that artwork as marks. Marks are placed in the landscape form frame (792 across, 612 high,
 * baselines measured down from the top) that ReferencePdfProof.RotatedField turns a quarter turn
 * onto the portrait page. They carry the same values, cuts and masking as FormLayoutProof prints
 * for the same record and page, without its boxes, labels and headers.
 */
using System.Text.Json;

namespace ACAShared;

internal static class AcaFormFields
{
    /// <summary>
    /// A missing key, or a parent that is not an object, gives a default element whose ValueKind
    /// is Undefined, so lookups can be chained on absent sections.
    /// </summary>
    internal static JsonElement Get(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) ? value : default;

    /// <summary>
    /// Non-string values read as "". Longer strings keep their first max characters.
    /// </summary>
    internal static string Str(JsonElement obj, string key, int max)
    {
        var value = Get(obj, key);
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        return text.Length <= max ? text : text[..max];
    }

    internal static string Name(JsonElement person) =>
        string.Join(" ", new[] { Str(person, "first", 60), Str(person, "last", 60) }.Where(part => part.Length > 0));

    private static JsonElement Covered(JsonElement record) => Get(Get(record, "recipient"), "covered");

    private static int CoveredCount(JsonElement record) =>
        Covered(record).ValueKind == JsonValueKind.Array ? Covered(record).GetArrayLength() : 0;

    /// <summary>
    /// A 1095-B form holds six covered people and each continuation twelve more; a 1095-C form
    /// holds none and each continuation thirteen. For example, a 1095-B with 8 people has 2 pages
    /// and a 1095-C with 14 people has 3. A 1094-C has its monthly page after the first.
    /// </summary>
    internal static int PageCount(JsonElement packet) => Str(packet, "recordType", 100) switch
    {
        "1095-B" => 1 + Math.Max(0, (CoveredCount(packet) - 6 + 11) / 12),
        "1095-C" => 1 + (CoveredCount(packet) + 12) / 13,
        "1094-C" => 2,
        _ => 1
    };

    internal static string FileName(JsonElement record, int page) =>
        Str(record, "recordType", 100) + (page == 0 ? ".png" : "_continuation.png");

    /// <summary>
    /// Keeps only the digits and shows the last four; fewer than four digits give "".
    /// </summary>
    private static string Mask(string raw)
    {
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        return digits.Length < 4 ? "" : "***-**-" + digits[^4..];
    }

    private static string At(JsonElement obj, string key, int index, int max)
    {
        var array = Get(obj, key);
        if (array.ValueKind != JsonValueKind.Array || index >= array.GetArrayLength() || array[index].ValueKind != JsonValueKind.String) return "";
        var text = array[index].GetString() ?? "";
        return text.Length <= max ? text : text[..max];
    }

    private static bool Flag(JsonElement obj, string key) => Get(obj, key).ValueKind == JsonValueKind.True;

    private static bool CoverageMonth(JsonElement person, int index)
    {
        var months = Get(person, "months");
        return months.ValueKind == JsonValueKind.Array && index < months.GetArrayLength() && months[index].ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// The record's values for one template page. Text marks sit on their baseline; a ticked box
    /// gives a check mark "X" centred in its 10-point box with half-width 4, an unticked one
    /// nothing.
    /// </summary>
    internal static IReadOnlyList<AcaMark> Marks(JsonElement record, int page)
    {
        var marks = new List<AcaMark>();
        // top is the top of the text, as FormLayoutProof places it; the baseline is size lower.
        void Text(string value, float x, float top, float size, int limit)
        {
            if (!string.IsNullOrWhiteSpace(value)) marks.Add(new AcaMark(x, top + size, value.Length > limit ? value[..limit] : value, size));
        }
        void Field(string value, float x, float top, int max = 40) => Text(value, x + 6, top + 15, 9, max);
        void Box(bool on, float x, float top)
        {
            if (on) marks.Add(new AcaMark(x + 5, top + 5, "X", 4, true));
        }
        void CoverageRows(JsonElement people, int start, int count, float top, float rowHeight)
        {
            var cols = new[] { 26f, 198, 270, 328, 372, 398, 427, 456, 485, 514, 543, 572, 601, 630, 659, 688, 717, 746, 766 };
            for (var n = 0; n < count; n++)
            {
                var person = people[start + n]; var y = top + 16 + n * rowHeight;
                var name = Name(person);
                Text(name.Length > 0 ? name : Str(person, "name", 70), 31, y + 7, 8, 30);
                Text(Mask(Str(person, "tin", 160)), cols[2] + 3, y + 7, 7.5f, 17);
                // The birth date shows only when no TIN string is present.
                Text(Str(person, "tin", 160).Length > 0 ? "" : Str(person, "dob", 14), cols[3] + 2, y + 7, 7, 12);
                Box(Flag(person, "allYear"), cols[4] + 8, y + 8);
                if (!Flag(person, "allYear"))
                    for (var m = 0; m < 12; m++) Box(CoverageMonth(person, m), cols[5 + m] + 6, y + 8);
            }
        }

        var form = Str(record, "recordType", 100);
        var recipient = Get(record, "recipient"); var employer = Get(record, "employer"); var transmittal = Get(record, "transmittal");
        var employerAddress = string.Join(" ", Str(employer, "address", 160), Str(employer, "city", 160), Str(employer, "state", 160), Str(employer, "zip", 160));
        int linked = Get(record, "linkedRecipientCount").ValueKind == JsonValueKind.Number && Get(record, "linkedRecipientCount").TryGetInt32(out var count) ? count : 0;
        var covered = Covered(record); var total = CoveredCount(record);
        switch (form, page)
        {
            case ("1095-B", 0):
                Field(Name(recipient), 26, 78);
                Field(Mask(Str(recipient, "tin", 160)), 396, 78);
                Field(Str(recipient, "tin", 160).Length > 0 ? "" : Str(recipient, "dob", 160), 616, 78);
                Field(Str(recipient, "address", 160), 26, 116);
                Field(Str(recipient, "city", 160), 386, 116);
                Field(Str(recipient, "state", 160), 586, 116);
                Field(Str(recipient, "zip", 160), 651, 116);
                Field(Str(recipient, "coverageProviderCode", 160), 26, 154);
                Field(Str(employer, "name", 160), 26, 209);
                Field(Mask(Str(employer, "ein", 160)), 411, 209);
                Field(employerAddress, 26, 247, 98);
                Field(Str(employer, "name", 160), 26, 306);
                Field(Mask(Str(employer, "ein", 160)), 411, 306);
                Field(Str(employer, "phone", 160), 606, 306);
                Field(employerAddress, 26, 344, 98);
                CoverageRows(covered, 0, Math.Min(6, total), 403, 24);
                break;
            case ("1095-B", _):
                // Page 1 holds people 7 to 18, page 2 people 19 to 30, and so on.
                CoverageRows(covered, 6 + (page - 1) * 12, Math.Max(0, Math.Min(12, total - 6 - (page - 1) * 12)), 107, 29);
                break;
            case ("1095-C", 0):
                Field(Name(recipient), 26, 79);
                Field(Mask(Str(recipient, "tin", 160)), 396, 79);
                Field(Str(recipient, "address", 160), 26, 117);
                Field(Str(recipient, "city", 160), 426, 117);
                Field(Str(recipient, "state", 160), 606, 117);
                Field(Str(recipient, "zip", 160), 661, 117);
                Field(Str(employer, "name", 160), 26, 155);
                Field(Mask(Str(employer, "ein", 160)), 396, 155);
                Field(Str(employer, "phone", 160), 576, 155);
                Field(employerAddress, 26, 193, 102);
                Text(Str(recipient, "planStartMonth", 160), 89, 258, 8, 110);
                Text(Str(recipient, "employeeAge", 160), 174, 258, 8, 110);
                // Column 0 is the YEAR value of the recipient, columns 1 to 12 January to December.
                string[] keys = { "offer", "contribution", "safeHarbor", "line17Zip" };
                for (var r = 0; r < 4; r++)
                    for (var i = 0; i < 13; i++)
                        Text(i == 0 ? Str(recipient, keys[r], 160) : At(Get(recipient, "monthly"), keys[r], i - 1, 22), 178 + 44 * i + 3, 305 + r * 55 + 15, 7, 8);
                break;
            case ("1095-C", _):
                // Page 1 holds people 1 to 13, page 2 people 14 to 26, and so on.
                CoverageRows(covered, (page - 1) * 13, Math.Max(0, Math.Min(13, total - (page - 1) * 13)), 112, 29);
                break;
            case ("1094-B", 0):
                Field(Str(employer, "name", 160), 26, 92);
                Field(Mask(Str(employer, "ein", 160)), 516, 92);
                Field(Str(transmittal, "contactName", 160), 26, 130);
                Field(Str(transmittal, "contactPhone", 160), 516, 130);
                Field(Str(employer, "address", 160), 26, 168);
                Field(Str(employer, "city", 160), 441, 168);
                Field(Str(employer, "state", 160), 26, 206);
                Field(Str(employer, "zip", 160), 166, 206);
                Field(Str(transmittal, "total1095", 160), 26, 244);
                Text(linked.ToString(System.Globalization.CultureInfo.InvariantCulture), 214, 298, 10, 110);
                break;
            case ("1094-C", 0):
                Field(Str(employer, "name", 160), 26, 84);
                Field(Mask(Str(employer, "ein", 160)), 506, 84);
                Field(Str(employer, "address", 160), 26, 122);
                Field(Str(employer, "city", 160), 506, 122);
                Field(Str(employer, "state", 160), 26, 160);
                Field(Str(employer, "zip", 160), 166, 160);
                Field(Str(transmittal, "contactName", 160), 346, 160);
                Field(Str(transmittal, "contactPhone", 160), 596, 160);
                Field(Str(transmittal, "total1095", 160), 26, 240);
                Box(Flag(transmittal, "authoritative"), 695, 249);
                Text(linked.ToString(System.Globalization.CultureInfo.InvariantCulture), 244, 325, 9, 110);
                Box(Flag(transmittal, "aggregateGroup"), 290, 355);
                break;
            case ("1094-C", 1):
                string[] counts = { "offeredMec", "fullTimeCount", "employeeCount", "aggregateMember" };
                for (var r = 0; r < 4; r++)
                    for (var i = 0; i < 12; i++)
                        Text(At(transmittal, counts[r], i, 10), 166 + i * 46 + 4, 143 + r * 65 + 20, 8, 9);
                break;
        }
        return marks;
    }
}
