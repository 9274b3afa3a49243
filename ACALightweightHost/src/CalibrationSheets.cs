/*
 * Builds a two-page test print document and a small modal window for previewing or printing it.
 * Each page draws a grid-and-crosshair target laid out in a 612 by 792 point space, scaled and
 * centred inside the printer's margin bounds. Page 0 gets the address alignment and page 1 the
 * form alignment from PrintAlignment.Apply before the target is drawn. Preview and print each call
 * Create for a new document, so no page counter carries over between jobs.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ACAShared;

namespace ACALightweightHost;

/// <summary>
/// Non-data alignment artifact. This sheet is requested as US Letter and uses
/// no taxpayer or filer information. The front face uses the mailing/address
/// alignment; the reverse uses the ACA form alignment.
/// </summary>
internal static class CalibrationSheets
{
    /// <summary>
    /// Layout width and height in points: 8.5 by 11 inches at 72 points per inch.
    /// </summary>
    private const float W = 612f;
    private const float H = 792f;

    /// <summary>
    /// Returns a new document on every call, and the caller disposes it.
    /// </summary>
    private static PrintDocument Create()
    {
        var doc = new PrintDocument { OriginAtMargins = false, DocumentName = "LANRERIA ACA TEST CALIBRATION - NO TAXPAYER DATA" };
        doc.DefaultPageSettings.Landscape = false;
        doc.DefaultPageSettings.Margins = new Margins(20, 20, 20, 20);
        // If the printer lists no Letter size, its default paper size stays in place.
        foreach (PaperSize size in doc.PrinterSettings.PaperSizes)
            if (size.Kind == PaperKind.Letter) { doc.DefaultPageSettings.PaperSize = size; break; }
        int index = 0;
        // Both handlers capture index, and resetting it here makes every print or preview pass
        // start again at the mailing side.
        doc.BeginPrint += (_, _) => index = 0;
        doc.PrintPage += (_, args) =>
        {
            int pageIndex = index++;
            var g = args.Graphics ?? throw new InvalidOperationException("Missing printer graphics.");
            var save = g.Save();
            try
            {
                // One scale for both axes keeps the shape of the layout. For example, margin
                // bounds of 810 by 1060 give sx ≈ 1.3235 and sy ≈ 1.3384, so scale ≈ 1.3235. The
                // page is then shifted 20 across and about 25.9 down to centre it.
                float sx = args.MarginBounds.Width / W, sy = args.MarginBounds.Height / H, scale = Math.Min(sx, sy);
                g.TranslateTransform(args.MarginBounds.Left + (args.MarginBounds.Width - W * scale) / 2f,
                    args.MarginBounds.Top + (args.MarginBounds.Height - H * scale) / 2f);
                g.ScaleTransform(scale, scale);
                bool mailing = pageIndex == 0;
                // This is called after scaling and centring, so whatever it applies to g is
                // combined with that transform.
                PrintAlignment.Apply(g, mailing ? AcaPageKind.Mailing : AcaPageKind.Form);
                DrawTarget(g, mailing);
            }
            finally { g.Restore(save); }
            // After page 0, index is 1 and another page follows. After page 1, index is 2 and
            // printing stops.
            args.HasMorePages = index < 2;
        };
        return doc;
    }

    private static void DrawTarget(Graphics g, bool mailing)
    {
        using var ink = new SolidBrush(Color.Black);
        using var main = new Pen(Color.Black, 0.85f);
        using var grid = new Pen(Color.Gray, 0.35f);
        using var title = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Point);
        using var small = new Font("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Point);
        void Label(string s, float x, float y, Font font) => g.DrawString(s, font, ink, x, y);
        Label(mailing ? "SIDE 1 — ADDRESS PAPER TEST" : "SIDE 2 — FORM PAPER TEST", 42, 33, title);
        Label("No taxpayer data · US Letter portrait · developmental printer registration only", 42, 58, small);
        Label("Tick spacing: 72 layout points (may shrink on printers using fit-to-area).", 42, 74, small);
        // Vertical lines at x = 54, 90, …, 558, running from y 121 to 706.
        for (int x = 54; x <= 558; x += 36)
        {
            // Lines whose offset from 54 is a multiple of 72 (54, 126, 198…) use the heavier style
            // and the lines between them are grey. Copying the pen lets each one be disposed on
            // every pass.
            using var p = (x - 54) % 72 == 0 ? new Pen(main.Color, main.Width) : new Pen(grid.Color, grid.Width);
            g.DrawLine(p, x, 121, x, 706);
        }
        // Horizontal lines at y = 121, 157, …, 697 across x 54 to 558. They are heavy every 72
        // points, the same as above.
        for (int y = 121; y <= 697; y += 36)
        {
            using var p = (y - 121) % 72 == 0 ? new Pen(main.Color, main.Width) : new Pen(grid.Color, grid.Width);
            g.DrawLine(p, 54, y, 558, y);
        }
        // One large cross marks the centre of the target and four small crosses mark its corners.
        Cross(g, 306, 409, 18);
        Cross(g, 54, 121, 12);
        Cross(g, 558, 121, 12);
        Cross(g, 54, 697, 12);
        Cross(g, 558, 697, 12);
        Label("TOP", 292, 98, small);
        Label("LEFT", 16, 401, small);
        Label("RIGHT", 565, 401, small);
        Label("If the two printed faces do not register, change paper X/Y separately", 42, 726, small);
        Label("under Tools > Print alignment. Field X/Y affect data, not this target.", 42, 743, small);
    }

    /// <summary>
    /// Draws a plus sign with arms of the given radius and an 8-point circle around its centre.
    /// </summary>
    private static void Cross(Graphics g, float x, float y, float radius)
    {
        using var pen = new Pen(Color.Black, 1.1f);
        g.DrawLine(pen, x - radius, y, x + radius, y);
        g.DrawLine(pen, x, y - radius, x, y + radius);
        g.DrawEllipse(pen, x - 4, y - 4, 8, 8);
    }

    internal static void OpenDialog(IWin32Window owner)
    {
        using var window = new Form { Text = "ACA printer calibration — test pages only", Width = 510, Height = 230,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent };
        var info = new Label { Text = "Two non-confidential test pages: mailing side first, form side second.\nUse Preview before printing. Compare marks on both faces against light.\nThis is not an IRS form and includes no recipient data.", Left = 18, Top = 15, Width = 470, Height = 76 };
        var preview = new Button { Text = "Preview targets", Left = 18, Top = 110, Width = 130, Height = 34 };
        var print = new Button { Text = "Print duplex targets...", Left = 155, Top = 110, Width = 168, Height = 34 };
        var close = new Button { Text = "Close", Left = 334, Top = 110, Width = 130, Height = 34 };

        // This is a local function so it can capture window as the owner for its dialogs.
        void PreviewTargets()
        {
            try
            {
                // The using declarations dispose the document, the window and the preview control
                // once ShowDialog returns.
                using var doc = Create();
                using var dlg = new Form { Width = 1000, Height = 780, Text = "ACA TEST TARGETS - FRONT / BACK", StartPosition = FormStartPosition.CenterParent };
                using var control = new PrintPreviewControl { Document = doc, Dock = DockStyle.Fill, AutoZoom = true, UseAntiAlias = true };
                var nav = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8) };
                // StartPage sets which rendered page is shown: 0 is the mailing side and 1 is the
                // form side.
                var front = new Button { Text = "Front", Width = 80 }; front.Click += (_, _) => control.StartPage = 0;
                var back = new Button { Text = "Back", Width = 80 }; back.Click += (_, _) => control.StartPage = 1;
                var printTwoSided = new Button { Text = "Print two-sided...", Width = 145 };
                printTwoSided.Click += (_, _) =>
                {
                    // This uses its own document, separate from the one the preview holds. A
                    // cancelled selection is ignored, and any other error is shown over the
                    // preview window.
                    try { using var selected = Create(); AcaPrinterSelection.Print(dlg, selected, true); }
                    catch (OperationCanceledException) { }
                    catch (Exception error) { MessageBox.Show(dlg, error.Message, "Calibration", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };
                nav.Controls.AddRange(new Control[] { front, back, printTwoSided });
                dlg.Controls.Add(control);
                // nav is added after the Fill control so it docks first and takes the top strip,
                // and the preview fills the space that remains.
                dlg.Controls.Add(nav);
                dlg.ShowDialog(window);
            }
            catch (Exception error) { MessageBox.Show(window, "Calibration preview failed: " + error.Message, "Calibration", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        preview.Click += (_, _) => PreviewTargets();
        print.Click += (_, _) =>
        {
            // This follows the same pattern, with errors reported over the calibration window.
            try { using var doc = Create(); AcaPrinterSelection.Print(window, doc, true); }
            catch (OperationCanceledException) { }
            catch (Exception error) { MessageBox.Show(window, "Calibration printing failed: " + error.Message, "Calibration", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        close.Click += (_, _) => window.Close();
        window.Controls.AddRange(new Control[] { info, preview, print, close });
        // This blocks until the window closes, and then the using declaration disposes it.
        window.ShowDialog(owner);
    }
}
