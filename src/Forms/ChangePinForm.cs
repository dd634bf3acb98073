using BackupApp.Services;

namespace BackupApp;

/// <summary>
/// نافذة مخصصة تحترم الخط والاتجاه (RTL) وتتيح إظهار الرمز بدلاً من
/// استخدام InputBox العام الذي لا يعرض ما يكتبه المستخدم.
/// </summary>
public class ChangePinForm : Form
{
    private static readonly Color Accent = ColorTranslator.FromHtml("#4F46E5");
    private static readonly Color PageBg = ColorTranslator.FromHtml("#F3F4F6");
    private static readonly Color Danger = ColorTranslator.FromHtml("#DC2626");

    private readonly string _existingPinHash;
    private readonly bool _hasExistingPin;

    public string? NewPin { get; private set; }

    private readonly TextBox _txtCurrentPin = new() { PasswordChar = '●', Width = 260, Font = new Font("Segoe UI", 11F) };
    private readonly TextBox _txtNewPin = new() { PasswordChar = '●', Width = 260, Font = new Font("Segoe UI", 11F) };
    private readonly TextBox _txtConfirmPin = new() { PasswordChar = '●', Width = 260, Font = new Font("Segoe UI", 11F) };
    private readonly CheckBox _chkShowCurrent = new() { Text = "إظهار", AutoSize = true };
    private readonly CheckBox _chkShowNew = new() { Text = "إظهار", AutoSize = true };
    private readonly CheckBox _chkShowConfirm = new() { Text = "إظهار", AutoSize = true };
    private readonly Label _lblError = new() { AutoSize = false, Width = 360, Height = 36, ForeColor = Danger };

    public ChangePinForm(string? existingPinHash)
    {
        _existingPinHash = existingPinHash ?? "";
        _hasExistingPin = !string.IsNullOrEmpty(_existingPinHash);

        Text = _hasExistingPin ? "تغيير رمز الوصول" : "تعيين رمز وصول";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 420);
        Font = new Font("Segoe UI", 9.5F);
        BackColor = PageBg;

        BuildUi();
    }

    private void BuildUi()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Accent };
        header.Controls.Add(new Label
        {
            Text = _hasExistingPin ? "🔑  تغيير رمز الوصول" : "🔑  تعيين رمز وصول جديد",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(18, 14)
        });
        Controls.Add(header);

        // زران حفظ + إلغاء قبل تحديد Fill
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            Padding = new Padding(20, 10, 20, 16)
        };
        var btnSave = new Button { Text = "حفظ", Width = 110, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Margin = new Padding(6) };
        btnSave.FlatAppearance.BorderSize = 0;
        btnSave.Click += (_, _) => TrySave();
        var btnCancel = new Button { Text = "إلغاء", Width = 110, Height = 36, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel, Margin = new Padding(6) };
        buttons.Controls.Add(btnSave);
        buttons.Controls.Add(btnCancel);
        Controls.Add(buttons);

        var fields = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20, 16, 20, 8),
            AutoScroll = true
        };
        Controls.Add(fields);
        fields.BringToFront();

        if (_hasExistingPin)
        {
            fields.Controls.Add(MakeFieldLabel("الرمز الحالي:"));
            fields.Controls.Add(MakeFieldRow(_txtCurrentPin, _chkShowCurrent));
        }

        fields.Controls.Add(MakeFieldLabel("الرمز الجديد (4 خانات على الأقل - أرقام أو حروف أو رموز):"));
        fields.Controls.Add(MakeFieldRow(_txtNewPin, _chkShowNew));

        fields.Controls.Add(MakeFieldLabel("تأكيد الرمز الجديد:"));
        fields.Controls.Add(MakeFieldRow(_txtConfirmPin, _chkShowConfirm));

        fields.Controls.Add(_lblError);

        _chkShowCurrent.CheckedChanged += (_, _) => _txtCurrentPin.PasswordChar = _chkShowCurrent.Checked ? '\0' : '●';
        _chkShowNew.CheckedChanged += (_, _) => _txtNewPin.PasswordChar = _chkShowNew.Checked ? '\0' : '●';
        _chkShowConfirm.CheckedChanged += (_, _) => _txtConfirmPin.PasswordChar = _chkShowConfirm.Checked ? '\0' : '●';

        AcceptButton = btnSave;
        CancelButton = btnCancel;

        Shown += (_, _) => (_hasExistingPin ? _txtCurrentPin : _txtNewPin).Focus();
    }

    private static Label MakeFieldLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(0, 8, 0, 4)
    };

    private static Panel MakeFieldRow(TextBox txt, CheckBox chkShow)
    {
        var row = new Panel { Width = 360, Height = 32, Margin = new Padding(0, 0, 0, 4) };
        chkShow.Dock = DockStyle.Right;
        txt.Dock = DockStyle.Fill;
        row.Controls.Add(txt);
        row.Controls.Add(chkShow);
        return row;
    }

    private void TrySave()
    {
        _lblError.Text = "";

        if (_hasExistingPin && !PinProtectionService.Verify(_txtCurrentPin.Text.Trim(), _existingPinHash))
        {
            _lblError.Text = "❌ الرمز الحالي غير صحيح.";
            return;
        }

        var fresh = _txtNewPin.Text.Trim();
        var confirm = _txtConfirmPin.Text.Trim();

        if (fresh.Length < 4)
        {
            _lblError.Text = "⚠ يجب أن يتكون الرمز الجديد من 4 خانات على الأقل.";
            return;
        }
        if (fresh != confirm)
        {
            _lblError.Text = "⚠ الرمز الجديد وتأكيده غير متطابقين. تحقق باستخدام مربّع \"إظهار\".";
            return;
        }

        NewPin = fresh;
        DialogResult = DialogResult.OK;
        Close();
    }

    public static string? PromptChange(string? existingPinHash)
    {
        using var form = new ChangePinForm(existingPinHash);
        return form.ShowDialog() == DialogResult.OK ? form.NewPin : null;
    }
}
