using System.Drawing;
using System.Windows.Forms;

namespace ERP.Desktop
{
    /// <summary>نافذة "حول البرنامج / تواصل معنا".</summary>
    public class BuySystemfrm : Form
    {
        public BuySystemfrm()
        {
            Text = "حول البرنامج / تواصل معنا";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(400, 230);
            Font = new Font("Segoe UI", 10f);
            BackColor = ColorTranslator.FromHtml("#F3F4F6");

            var title = new Label { Text = "🛡️  VELTATO SecureBackup", Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = ColorTranslator.FromHtml("#4F46E5"), AutoSize = true, Location = new Point(20, 18) };
            var subtitle = new Label { Text = "نظام النسخ الاحتياطي الاحترافي", AutoSize = true, Location = new Point(22, 52) };
            var contact = new Label { Text = "📧 info@vendor.example\n📱 0500000000\nVELTATO Cloud", AutoSize = true, Location = new Point(22, 86) };
            var close = new Button { Text = "إغلاق", DialogResult = DialogResult.OK, Width = 100, Height = 32, Location = new Point(20, 180) };

            Controls.Add(title); Controls.Add(subtitle); Controls.Add(contact); Controls.Add(close);
            AcceptButton = close; CancelButton = close;
        }
    }
}
