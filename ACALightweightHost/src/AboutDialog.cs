/*
 * Shows a fixed-size About dialog with a coloured header, a summary of the supported forms and
 * exports, the current licence state, a website link, a phone number and an OK button. Everything
 * is built in the constructor with absolute coordinates. The licence text and colour are read once
 * from SoftwareRegistration.Status when the dialog is created, so an open dialog keeps showing
 * that state.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ACALightweightHost;

/// <summary>Standard version/license information page for the standalone app.</summary>
internal sealed class AboutDialog : Form
{
    internal AboutDialog()
    {
        Text = "About ACA Filing Manager";
        ClientSize = new(560, 350);
        Font = new("Segoe UI", 10);
        BackColor = Color.White;
        // Font-based scaling stretches the hard-coded positions together with the text when the
        // system font size differs, so the layout keeps its proportions.
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        Color navy = Color.FromArgb(24, 54, 92);
        Color muted = Color.FromArgb(75, 94, 115);

        // The header spans the full 560-pixel client width set above, so changing ClientSize means
        // changing this width as well.
        Panel header = new() { Left = 0, Top = 0, Width = 560, Height = 106, BackColor = navy };
        Controls.Add(header);
        header.Controls.Add(new Label
        {
            Text = "LANRERIA CORPORATION", Left = 25, Top = 15, AutoSize = true,
            ForeColor = Color.FromArgb(185, 213, 246), Font = new("Segoe UI Semibold", 10)
        });
        header.Controls.Add(new Label
        {
            Text = "ACA Filing Manager", Left = 23, Top = 36, AutoSize = true,
            ForeColor = Color.White, Font = new("Segoe UI Semibold", 22)
        });
        header.Controls.Add(new Label
        {
            Text = "Version 2.25  •  Tax Year 2026", Left = 27, Top = 76,
            AutoSize = true, ForeColor = Color.White
        });

        Controls.AddRange(
        [
            new Label
            {
                Text = "1094-B  /  1094-C  /  1095-B  /  1095-C", Left = 26, Top = 123,
                AutoSize = true, Font = new("Segoe UI Semibold", 12), ForeColor = navy
            },
            new Label
            {
                Text = "Prepare ACA returns, import Excel data and create AIR XML files.\n" +
                       "AATS and production exports for manual IRS upload.",
                Left = 27, Top = 157, Width = 510, Height = 53, ForeColor = muted
            }
        ]);

        // Message is shown as it is. Registered only picks the text colour: dark green when
        // registered, navy otherwise.
        SoftwareRegistration.StatusInfo license = SoftwareRegistration.Status();
        Panel licensePanel = new()
        {
            Left = 26,
            Top = 215,
            Width = 508,
            Height = 58,
            BackColor = Color.FromArgb(239, 244, 250)
        };
        Controls.Add(licensePanel);
        licensePanel.Controls.Add(new Label
        {
            Text = "ANNUAL LICENSE",
            Left = 12,
            Top = 6,
            AutoSize = true,
            ForeColor = muted,
            Font = new("Segoe UI Semibold", 9)
        });
        licensePanel.Controls.Add(new Label
        {
            Text = license.Message,
            Left = 12,
            Top = 27,
            Width = 485,
            Height = 26,
            ForeColor = license.Registered ? Color.DarkGreen : navy
        });

        LinkLabel website = new()
        {
            Text = "1099LANRERIA.example", Left = 27, Top = 294,
            AutoSize = true, LinkColor = navy
        };
        // UseShellExecute lets the operating system open the address in the default browser. Any
        // failure to launch is swallowed, so the dialog stays usable.
        website.LinkClicked += (_, _) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo ("https://1099erich.example/") { UseShellExecute = true }); }
            catch { }
        };
        Controls.Add(website);
        Controls.Add(new Label
        {
            Text = "555-010-0100", Left = 27, Top = 317, AutoSize = true, ForeColor = muted
        });

        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, Left = 440, Top = 302, Width = 94, Height = 32 };
        Controls.Add(ok);
        // One button serves as both accept and cancel, so Enter, Esc and a click on OK all close
        // the dialog with DialogResult.OK.
        AcceptButton = CancelButton = ok;
    }
}
