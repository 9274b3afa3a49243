/*
 * Modal dialog that collects a workbook open password; the caller reads Password after an OK
 * result and can wipe the text with ClearPassword.
 */
namespace ACALightweightHost;

public sealed class WorkbookPasswordDialog : Form
{
    private readonly TextBox input = new() { PasswordChar = '●', Width = 325, Left = 22, Top = 73, UseSystemPasswordChar = true };
    public string Password => input.Text;
    public WorkbookPasswordDialog()
    {
        Text = "Encrypted Excel Workbook"; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; ClientSize = new(370, 169);
        var message = new Label { Text = "Enter the workbook OPEN password (not a sheet-edit password):", Width = 332, Height = 53, Left = 22, Top = 15 };
        // Each button's DialogResult closes the modal dialog with that result, and AcceptButton
        // and CancelButton map Enter and Escape to them.
        var open = new Button { Text = "Open read-only", Left = 163, Top = 116, Width = 111, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 283, Top = 116, Width = 72, DialogResult = DialogResult.Cancel };
        Controls.AddRange([message, input, open, cancel]); AcceptButton = open; CancelButton = cancel;
    }
    public void ClearPassword() => input.Clear();
}
