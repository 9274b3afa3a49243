/*
 * Keeps the operator's print alignment: a field offset that moves the data marks on the form
 * artwork, and two paper offsets that move a whole printed face, one for the address (mailing)
 * face and one for every other face. The six values are points, stored in print-alignment.json
 * beside the other settings, where the PDF renderer reads the field offset too. Every value is
 * clamped to +/-24 points, and a missing or unreadable file means no shift.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using ACAShared;

namespace ACALightweightHost;

internal static class PrintAlignment
{
    internal sealed record Offsets(float DataX, float DataY, float AddressX, float AddressY, float FormX, float FormY);

    private const float Limit = 24f;
    private static readonly Offsets None = new(0, 0, 0, 0, 0, 0);
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA", "ACA1094_1095", "print-alignment.json");

    private static float Clamp(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(-Limit, Math.Min(Limit, value));

    internal static Offsets Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return None;
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            // A missing or non-numeric value reads as no shift, like the renderer reads it.
            float Value(string name) => doc.RootElement.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetSingle(out var value) ? Clamp(value) : 0f;
            return new(Value("DataX"), Value("DataY"), Value("AddressX"), Value("AddressY"), Value("FormX"), Value("FormY"));
        }
        catch { return None; }
    }

    internal static void Save(Offsets offsets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Offsets(Clamp(offsets.DataX), Clamp(offsets.DataY),
            Clamp(offsets.AddressX), Clamp(offsets.AddressY), Clamp(offsets.FormX), Clamp(offsets.FormY))));
    }

    /// <summary>
    /// Shifts g, already scaled to the 612 x 792 design page, by the paper offset of that face.
    /// </summary>
    internal static void Apply(Graphics g, AcaPageKind kind)
    {
        var offsets = Read();
        if (kind == AcaPageKind.Mailing) g.TranslateTransform(offsets.AddressX, offsets.AddressY);
        else g.TranslateTransform(offsets.FormX, offsets.FormY);
    }

    internal static void OpenDialog(IWin32Window owner)
    {
        using var window = new Form { Text = "Print alignment", ClientSize = new(360, 290), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent };
        var info = new Label { Text = "Offsets in points (1/72 inch), from -24 to 24. Positive X moves right, positive Y moves down.", Left = 18, Top = 12, Width = 325, Height = 36 };
        window.Controls.Add(info);
        var current = Read();
        var values = new[] { current.DataX, current.DataY, current.AddressX, current.AddressY, current.FormX, current.FormY };
        var names = new[] { "Field X (data marks)", "Field Y (data marks)", "Address paper X", "Address paper Y", "Form paper X", "Form paper Y" };
        var boxes = new NumericUpDown[6];
        for (int i = 0; i < 6; i++)
        {
            window.Controls.Add(new Label { Text = names[i], Left = 18, Top = 58 + i * 30, Width = 180 });
            boxes[i] = new NumericUpDown { Minimum = (decimal)-Limit, Maximum = (decimal)Limit, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)values[i], Left = 210, Top = 55 + i * 30, Width = 80 };
            window.Controls.Add(boxes[i]);
        }
        var save = new Button { Text = "Save", Left = 160, Top = 245, Width = 85, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 255, Top = 245, Width = 85, DialogResult = DialogResult.Cancel };
        window.Controls.AddRange(new Control[] { save, cancel });
        window.AcceptButton = save; window.CancelButton = cancel;
        if (window.ShowDialog(owner) != DialogResult.OK) return;
        float At(int i) => (float)boxes[i].Value;
        Save(new Offsets(At(0), At(1), At(2), At(3), At(4), At(5)));
    }
}
