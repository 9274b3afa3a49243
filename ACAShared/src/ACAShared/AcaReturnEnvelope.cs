/*
 * Builds the six address lines that show through the envelope window. The three sender lines come
 * from the packet's employer and the three recipient lines from its recipient. Each block is a
 * name, a street address and a "city, state zip" line.
 */
using System.Text.Json;

namespace ACAShared;

internal readonly record struct AcaMailingLine(string Value, float X, float BaselineY, float FontSize);

// Envelope window address coordinates (PDF points): both text blocks
// start at x=75.24 and share one 11.28pt baseline step.
internal static class AcaMailingLayout
{
    internal const float AddressX = 75.24f;
    internal const float SenderY = 30.24f;
    internal const float RecipientY = 159.36f;
    internal const float LineStep = 11.28f;
    internal const float FontSize = 10f;

    private static string CityLine(JsonElement item) =>
        $"{AcaFormFields.Str(item, "city", 100)}, {AcaFormFields.Str(item, "state", 100)} {AcaFormFields.Str(item, "zip", 100)}";

    /// <summary>
    /// Lines are yielded lazily, sender block first. Each later line's baseline is one LineStep
    /// further on, so the sender lines sit at 30.24, 41.52 and 52.80 and the recipient lines at
    /// 159.36, 170.64 and 181.92.
    /// </summary>
    internal static IEnumerable<AcaMailingLine> Lines(JsonElement packet)
    {
        JsonElement e = AcaFormFields.Get(packet, "employer"), t = AcaFormFields.Get(packet, "recipient");
        var from = new[] { AcaFormFields.Str(e, "name", 100), AcaFormFields.Str(e, "address", 100), CityLine(e) };
        var to = new[] { AcaFormFields.Name(t), AcaFormFields.Str(t, "address", 100), CityLine(t) };
        for (int i = 0; i < from.Length; i++)
            yield return new AcaMailingLine(from[i], AddressX, SenderY + i * LineStep, FontSize);
        for (int i = 0; i < to.Length; i++)
            yield return new AcaMailingLine(to[i], AddressX, RecipientY + i * LineStep, FontSize);
    }
}
