/*
 * A small modal right-to-left dialog that collects a masked PIN. The static Prompt method builds
 * the dialog and shows it modally, then returns the typed text only when the user confirms,
 * disposing the dialog either way.
 */
using System.Windows.Forms;
using System.Drawing;
namespace BackupApp
{
    public class PinDialog : Form
    {
        private readonly TextBox _txtPin = new TextBox { PasswordChar = '●', Width = 220, Font = new Font("Segoe UI", 12) };
        public string EnteredPin => _txtPin.Text;
        public PinDialog(string title, string message)
        {
            Text = title;
            // With RightToLeftLayout on, the fixed Locations below are mirrored, so x counts from
            // the right edge of the client area.
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(320, 160);
            Font = new Font("Segoe UI", 9.5f);
            Padding = new Padding(20);
            var lbl = new Label { Text = message, AutoSize = false, Size = new Size(280, 40), Location = new Point(20, 16) };
            _txtPin.Location = new Point(20, 60);
            var ok = new Button { Text = "موافق", DialogResult = DialogResult.OK, Location = new Point(20, 100), Width = 100, Height = 32 };
            var cancel = new Button { Text = "إلغاء", DialogResult = DialogResult.Cancel, Location = new Point(130, 100), Width = 100, Height = 32 };
            Controls.Add(lbl); Controls.Add(_txtPin); Controls.Add(ok); Controls.Add(cancel);
            // Enter triggers OK and Escape triggers Cancel, which is what makes ShowDialog return
            // those results.
            AcceptButton = ok; CancelButton = cancel;
            Shown += (_, _) => _txtPin.Focus();
        }
        public static string? Prompt(string title, string message)
        {
            using var dlg = new PinDialog(title, message);
            // Closing with the title-bar button also yields Cancel, so null means declined, while
            // OK with nothing typed returns an empty string.
            return dlg.ShowDialog() == DialogResult.OK ? dlg.EnteredPin : null;
        }
    }
}
