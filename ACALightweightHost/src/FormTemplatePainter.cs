/*
 * Paints one template page of a form packet on the 612 x 792 design page: the page's artwork over
 * the whole page, then the packet's values for that page. AcaFormFields gives the values as marks
 * in the landscape form frame; each is turned a quarter turn onto the portrait page exactly as the
 * PDF renderer places it, and shifted by the operator's field offset from PrintAlignment.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.Json;
using ACAShared;

namespace ACALightweightHost;

internal static class FormTemplatePainter
{
    private const float DesignWidth = 612;
    private const float DesignHeight = 792;

    internal static void Paint(Graphics g, JsonElement packet, int templatePage)
    {
        using (var artwork = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "ui", "form_templates", AcaFormFields.FileName(packet, templatePage))))
            g.DrawImage(artwork, 0, 0, DesignWidth, DesignHeight);
        var offsets = PrintAlignment.Read();
        using var family = new FontFamily("Arial");
        using var brush = new SolidBrush(Color.Black);
        using var pen = new Pen(Color.Black, 0.9f);
        foreach (var mark in AcaFormFields.Marks(packet, templatePage))
        {
            if (string.IsNullOrWhiteSpace(mark.Value)) continue;
            // The renderer's page point is (mark.Y + DataX, mark.X - DataY) from the bottom left;
            // this design page runs top down.
            float x = mark.Y + offsets.DataX, y = DesignHeight - (mark.X - offsets.DataY);
            if (mark.Check)
            {
                float radius = mark.Font;
                g.DrawLine(pen, x - radius, y - radius, x + radius, y + radius);
                g.DrawLine(pen, x - radius, y + radius, x + radius, y - radius);
                continue;
            }
            // The text runs up the page with its baseline through the point, as the renderer's
            // text matrix (0, 1, -1, 0) turns it.
            var state = g.Save();
            try
            {
                g.TranslateTransform(x, y);
                g.RotateTransform(-90);
                var ascent = mark.Font * family.GetCellAscent(FontStyle.Regular) / family.GetEmHeight(FontStyle.Regular);
                using var path = new GraphicsPath();
                path.AddString(mark.Value, family, 0, mark.Font, new PointF(0, -ascent), StringFormat.GenericTypographic);
                g.FillPath(brush, path);
            }
            finally { g.Restore(state); }
        }
    }
}
