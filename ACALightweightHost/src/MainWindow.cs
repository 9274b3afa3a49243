/*
 * The main window: a menu bar that sets each job going and a read-only box that shows what the
 * job returned, serialized as indented JSON. Files are chosen with OpenFileDialog and folders with
 * FolderBrowserDialog; closing either cancels the job quietly. Any other error is shown in a
 * message box over the window. The AIR credentials and the registration are two small dialogs
 * built here in code with absolute coordinates.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace ACALightweightHost;

internal sealed class MainWindow : Form
{
    /// <summary>
    /// The order sets behaviour: index 0 is the default role in ExportAir, and OpenCredentials
    /// reads Roles[roles.SelectedIndex], so each list row must stay at the same index as its role.
    /// </summary>
    private static readonly string[] Roles = ["aats-developer", "production-transmitter", "production-issuer"];
    /// <summary>
    /// ShowResult fills this one shared box, and each job replaces what the last one wrote.
    /// </summary>
    private readonly TextBox result = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new("Consolas", 9), BackColor = Color.White };

    internal MainWindow()
    {
        Text = "ACA Filing Manager";
        ClientSize = new(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        var menu = new MenuStrip();
        // Import is enabled only when ExcelAvailable reports Excel is present. The export
        // arguments are evaluated left to right: project file, then folder, then saved TCC.
        // Cancelling either dialog throws OperationCanceledException, so nothing is written. No
        // saved TCC is passed as "".
        menu.Items.Add(TopMenu("&File",
            Item("Import Excel workbook...", ImportWorkbook, XlsViaExcel.ExcelAvailable()),
            Item("Export draft XML...", () => ShowResult(AcaDraftXmlExporter.WritePairs(File.ReadAllText(OpenFile("ACA project", "JSON files|*.json")), Folder("Export folder for the draft XML pairs"), AirTccVault.ReadForNativeFiling("aats-developer") ?? ""))),
            Item("Preview recipient copy...", () => WithJson("1095 recipient packet", packet => DuplexMailingPrint.Preview(this, packet))),
            Item("Print recipient copy...", () => WithJson("1095 recipient packet", packet => DuplexMailingPrint.Print(this, packet))),
            Item("Print forms...", () => WithJson("Print job", job => FormProofPrinter.Print(this, job))),
            new ToolStripSeparator(),
            Item("Exit", Close)));
        menu.Items.Add(TopMenu("&Electronic Filing",
            Item("IRS AIR credentials...", OpenCredentials),
            Item("Export AIR XML...", ExportAir),
            Item("Check AIR XML pair...", () =>
            {
                // Both XML files are required, and cancelling either ends the job.
                var manifest = OpenFile("AIR manifest XML", "XML files|*.xml");
                var data = OpenFile("AIR form-data XML", "XML files|*.xml");
                // The schema folder is optional: cancelling here passes null instead of
                // cancelling.
                using var schemas = new FolderBrowserDialog { Description = "Folder of XSDs to validate against (Cancel for none)" };
                ShowResult(AirXmlValidator.InspectPair(manifest, data, schemas.ShowDialog(this) == DialogResult.OK ? schemas.SelectedPath : null));
            }),
            Item("Read acknowledgment...", () => ShowResult(AirAcknowledgment.Read(OpenFile("AIR acknowledgment", "XML files|*.xml"))))));
        menu.Items.Add(TopMenu("&Tools",
            Item("Print alignment...", () => PrintAlignment.OpenDialog(this)),
            Item("Printer calibration...", () => CalibrationSheets.OpenDialog(this))));
        menu.Items.Add(TopMenu("&Help",
            Item("Register Software...", OpenRegistration),
            Item("About ACA Filing Manager", () => { using var about = new AboutDialog(); about.ShowDialog(this); })));
        // The fill box is added before the menu so that the menu docks first at the top and the
        // box takes only the space below it.
        Controls.Add(result);
        Controls.Add(menu);
        MainMenuStrip = menu;
    }

    private static ToolStripMenuItem TopMenu(string text, params ToolStripItem[] items)
    {
        var menu = new ToolStripMenuItem(text);
        menu.DropDownItems.AddRange(items);
        return menu;
    }

    /// <summary>
    /// Every click goes through Run with the main window as owner. Cancellations stay silent and
    /// other exceptions become a message box instead of escaping the event handler.
    /// </summary>
    private ToolStripMenuItem Item(string text, Action job, bool enabled = true)
    {
        var item = new ToolStripMenuItem(text) { Enabled = enabled };
        item.Click += (_, _) => Run(this, job);
        return item;
    }

    /// <summary>
    /// Only the exception message is shown. owner is a parameter so the credential and registration
    /// dialogs can show errors over themselves rather than over the main window.
    /// </summary>
    private static void Run(IWin32Window owner, Action job)
    {
        try { job(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { MessageBox.Show(owner, error.Message, "ACA Filing Manager", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Anonymous result objects serialize by their property names, and a null value shows as the
    /// text null.
    /// </summary>
    private void ShowResult(object? value) => result.Text = JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true });

    private string OpenFile(string title, string filter)
    {
        // The caller's filter is kept first, so its pattern is the default, and an All files entry
        // is always added after it.
        using var dialog = new OpenFileDialog { Title = title, Filter = filter + "|All files|*.*" };
        // A cancelled dialog throws rather than returning, which unwinds the whole job up to Run
        // or ImportWorkbook.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : throw new OperationCanceledException();
    }

    private string Folder(string description)
    {
        using var dialog = new FolderBrowserDialog { Description = description };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : throw new OperationCanceledException();
    }

    private void WithJson(string title, Action<JsonElement> job)
    {
        // The document is disposed when job returns, so job must finish with the JsonElement
        // before returning and must not keep it.
        using var document = JsonDocument.Parse(File.ReadAllText(OpenFile(title, "JSON files|*.json")));
        job(document.RootElement);
    }

    /// <summary>
    /// This is async void, so Run's try/catch only covers the part before the first await; the
    /// method therefore catches cancellation and errors itself.
    /// </summary>
    private async void ImportWorkbook()
    {
        try
        {
            var file = OpenFile("Legacy Excel workbook", "Excel workbooks|*.xls;*.xlsx");
            var read = await XlsViaExcel.ReadAsync(file, null);
            // Only OPEN_FAILED leads to a password prompt, and only one retry is made. If the
            // retry fails too, its OPEN_FAILED result is what gets shown.
            if (!read.Ok && read.Code == "OPEN_FAILED")
            {
                using var password = new WorkbookPasswordDialog();
                // Cancelling the password prompt leaves the previous result text unchanged.
                if (password.ShowDialog(this) != DialogResult.OK) return;
                read = await XlsViaExcel.ReadAsync(file, password.Password);
                // The password is cleared after the second read has finished.
                password.ClearPassword();
            }
            ShowResult(read);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { MessageBox.Show(this, error.Message, "ACA Filing Manager", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ExportAir()
    {
        // The request file is chosen before the role, so cancelling the file dialog never shows
        // the role picker.
        var request = File.ReadAllText(OpenFile("AIR export request", "JSON files|*.json"));
        using var window = new Form { Text = "AIR role", ClientSize = new(320, 110), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent };
        var role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 18, Top = 18, Width = 284 };
        // Selecting index 0 up front guarantees SelectedItem is non-null later, because a
        // DropDownList cannot be cleared by typing.
        role.Items.AddRange(Roles); role.SelectedIndex = 0;
        var ok = new Button { Text = "OK", Left = 136, Top = 64, Width = 80, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 222, Top = 64, Width = 80, DialogResult = DialogResult.Cancel };
        window.Controls.AddRange(new Control[] { role, ok, cancel }); window.AcceptButton = ok; window.CancelButton = cancel;
        if (window.ShowDialog(this) != DialogResult.OK) return;
        var chosen = (string)role.SelectedItem!;
        // The chosen role picks both the saved TCC ("" when none is saved) and the role passed to
        // the exporter.
        ShowResult(AcaIrsAatsExporter.WritePairs(request, Folder("Export folder for the AIR XML pairs"), AirTccVault.ReadForNativeFiling(chosen) ?? "", chosen));
    }

    private void OpenCredentials()
    {
        using var window = new Form { Text = "IRS AIR credentials", ClientSize = new(440, 330), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent };
        var roles = new ListBox { Left = 18, Top = 36, Width = 404, Height = 58 };
        // Clearing the list drops the selection, so the caller's index is restored after the list
        // is rebuilt.
        void ShowRoles(int selected)
        {
            roles.Items.Clear();
            // Items are added in Roles order, so a list index is also a Roles index.
            foreach (var role in Roles) roles.Items.Add(role + (AirTccVault.HasSavedProfile(role) ? ": TCC saved" : ": no TCC saved"));
            roles.SelectedIndex = selected;
        }
        ShowRoles(0);
        // MaxLength and upper-casing only shape what is typed. Any further check of the code is
        // left to AirTccVault.Save.
        var tcc = new TextBox { Left = 96, Top = 106, Width = 90, MaxLength = 5, CharacterCasing = CharacterCasing.Upper };
        var save = new Button { Text = "Save", Left = 196, Top = 104, Width = 80 };
        var forget = new Button { Text = "Forget", Left = 284, Top = 104, Width = 80 };
        // The TCC box is cleared and the list refreshed only when Save does not throw. On an error
        // the typed code stays for correction.
        save.Click += (_, _) => Run(window, () => { AirTccVault.Save(Roles[roles.SelectedIndex], tcc.Text); tcc.Clear(); ShowRoles(roles.SelectedIndex); });
        forget.Click += (_, _) => Run(window, () => { AirTccVault.Forget(Roles[roles.SelectedIndex]); ShowRoles(roles.SelectedIndex); });
        var saveDefaults = new Button { Text = "Save from JSON...", Left = 18, Top = 208, Width = 130 };
        var showDefaults = new Button { Text = "Show", Left = 156, Top = 208, Width = 80 };
        var forgetDefaults = new Button { Text = "Forget", Left = 244, Top = 208, Width = 80 };
        saveDefaults.Click += (_, _) => Run(window, () => WithJson("Transmitter profile and foreign flag", AirTransmitterDefaults.Save));
        // The cast to object? lets the ?? fall back to a plain message, which ShowResult then
        // writes as a JSON string.
        showDefaults.Click += (_, _) => Run(window, () => ShowResult((object?)AirTransmitterDefaults.Read() ?? "No transmitter defaults are saved."));
        forgetDefaults.Click += (_, _) => Run(window, AirTransmitterDefaults.Forget);
        // Close is only the cancel button, so pressing Enter saves nothing by accident.
        var close = new Button { Text = "Close", Left = 342, Top = 284, Width = 80, DialogResult = DialogResult.Cancel };
        window.Controls.AddRange(new Control[]
        {
            new Label { Text = "Transmitter Control Code (TCC) for each AIR role:", Left = 18, Top = 14, Width = 404 },
            roles, new Label { Text = "TCC:", Left = 18, Top = 108, Width = 70 }, tcc, save, forget,
            new Label { Text = "Transmitter defaults (transmitterProfile and foreign):", Left = 18, Top = 180, Width = 404 },
            saveDefaults, showDefaults, forgetDefaults, close
        });
        window.CancelButton = close;
        window.ShowDialog(this);
    }

    private void OpenRegistration()
    {
        using var window = new Form { Text = "Register Software", ClientSize = new(480, 300), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent };
        var status = new Label { Left = 18, Top = 96, Width = 444, Height = 58 };
        // This reads the licence status again on each call, so the text reflects a registration
        // made in this dialog.
        void ShowStatus()
        {
            var license = SoftwareRegistration.Status();
            // The usage line always asks AnnualUsage for 2026, matching the label text. N0 uses
            // the current culture's group separator.
            status.Text = license.Message + "\nRecord limit: " + license.RecordLimit.ToString("N0") + "\nRecipient forms used in tax year 2026: " + AnnualUsage.Used(2026).ToString("N0");
        }
        ShowStatus();
        var passcode = new TextBox { Left = 110, Top = 182, Width = 160 };
        var register = new Button { Text = "Register", Left = 280, Top = 180, Width = 90 };
        // The passcode is cleared only after Register returns without throwing. A rejected
        // passcode stays in the box, and the error is shown over this dialog.
        register.Click += (_, _) => Run(window, () => { SoftwareRegistration.Register(passcode.Text); passcode.Clear(); ShowStatus(); });
        var close = new Button { Text = "Close", Left = 382, Top = 254, Width = 80, DialogResult = DialogResult.Cancel };
        window.Controls.AddRange(new Control[]
        {
            new Label { Text = "Installation ID: " + SoftwareRegistration.UserId(), Left = 18, Top = 16, Width = 444 },
            new Label { Text = "Send this renewal request ID to LANRERIA Corporation:", Left = 18, Top = 44, Width = 444 },
            new TextBox { Text = SoftwareRegistration.RenewalRequest(), ReadOnly = true, Left = 18, Top = 64, Width = 300 },
            status, new Label { Text = "Passcode:", Left = 18, Top = 184, Width = 90 }, passcode, register, close
        });
        // Enter in the dialog triggers Register, and Escape closes the dialog.
        window.AcceptButton = register; window.CancelButton = close;
        window.ShowDialog(this);
    }
}
