/*
 * Builds and runs the main settings window for a database backup tool. The window covers a SQL
 * Server or Access source, four destinations (local folder, NAS/USB, rclone cloud, and a company
 * server reached through an HTTPS API or FTP/SFTP/FTPS), compression, encryption, retention, daily
 * scheduling and a settings PIN. The constructor loads the stored AppSettings, creates every
 * control, lays the controls out in six tabs, wires events, and copies the settings into the
 * controls. SaveSettingsFromUi copies the controls back into the same `_settings` object, which
 * RunBackupAsync and the history tab then read. Startup also runs licence and trial checks; a
 * registered copy is re-verified against a server every 30 minutes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using ERP.Desktop;
using BackupApp.Models;
using BackupApp.Services;

namespace BackupApp
{
    /// <summary>
    /// Only one window in this class both edits and persists settings and starts backups. Control
    /// fields are created in the constructor before BuildUi places them, which is why they are
    /// declared with `null!`.
    /// </summary>
    public class MainForm : Form
    {
        // ---------- خدمات ----------
        private readonly AppLogger _logger = new();
        /// <summary>
        /// The service instances live as long as the form. The SQL and Access services are reused
        /// by the browse and test actions. Upload and cloud services are instead created fresh for
        /// each history listing or download.
        /// </summary>
        private readonly SqlServerBackupService _sqlService = new();
        private readonly AccessBackupService _accessService = new();
        private readonly ScheduleService _scheduleService = new();
        private readonly BackupHistoryService _historyService = new();
        /// <summary>
        /// Assigned once in the constructor. Only the unregistered branch of OnAppStart uses it, to
        /// read and start the trial state.
        /// </summary>
        private readonly TrialManager _trialManager;
        /// <summary>
        /// Holds the settings in memory. SaveSettingsFromUi overwrites its fields from the
        /// controls. SetPin and RemovePin replace the whole object with a fresh load from disk
        /// before changing the PIN hash.
        /// </summary>
        private AppSettings _settings;

        // ---------- الوان ثابته ----------
        private static readonly Color Accent = ColorTranslator.FromHtml("#4F46E5");
        /// <summary>
        /// Used only as the mouse-over colour of the run button. Accent is the normal fill of that
        /// button, so the two need to stay visually related.
        /// </summary>
        private static readonly Color AccentDark = ColorTranslator.FromHtml("#4338CA");
        private static readonly Color PageBg = ColorTranslator.FromHtml("#F3F4F6");
        private static readonly Color CardBg = Color.White;
        private static readonly Color TextMuted = ColorTranslator.FromHtml("#6B7280");
        private static readonly Color Warn = ColorTranslator.FromHtml("#D97706");
        private static readonly Color Danger = ColorTranslator.FromHtml("#DC2626");

        // ---------- عناصر التبويبات ----------
        private RadioButton _rbSqlServer = null!, _rbAccess = null!;
        /// <summary>
        /// These constructor-made group boxes are replaced in BuildSourceTab by cards from
        /// MakeCard. ToggleSourcePanels therefore shows and hides the replacements.
        /// </summary>
        private GroupBox _grpSql = null!, _grpAccess = null!;
        private TextBox _txtConnectionString = null!;
        private Button _btnTestConnection = null!, _btnLoadDatabases = null!;
        private CheckedListBox _clbDatabases = null!;
        private CheckBox _chkIncludeSystemDb = null!;
        private Label _lblDbHint = null!;

        /// <summary>
        /// Access source controls. The list shows file names only; the full paths come from the
        /// Access service at refresh time.
        /// </summary>
        private TextBox _txtAccessFolder = null!;
        private Button _btnBrowseAccessFolder = null!;
        private ListBox _lstAccessFiles = null!;

        private GroupBox _grpStaging = null!;
        private TextBox _txtStagingPath = null!;
        /// <summary>
        /// Three actions on the staging folder: browse, copy the SQL Server default backup folder
        /// from the server, and grant write permission.
        /// </summary>
        private Button _btnBrowseStaging = null!, _btnUseSqlDefaultStaging = null!, _btnFixStagingPermissions = null!;
        private Label _lblStagingHint = null!;

        private CheckBox _chkLocalEnabled = null!;
        private TextBox _txtLocalPath = null!;
        private Button _btnBrowseLocal = null!;

        private CheckBox _chkOfflineEnabled = null!;
        private TextBox _txtOfflinePath = null!;
        private Button _btnBrowseOffline = null!;

        private CheckBox _chkCloudEnabled = null!;
        /// <summary>
        /// The rclone executable path falls back to "rclone.exe" when left empty on save. The
        /// remote string is stored trimmed.
        /// </summary>
        private TextBox _txtRclonePath = null!, _txtRcloneRemote = null!;
        private Button _btnBrowseRclone = null!;
        private LinkLabel _lnkCloudHelp = null!;

        private CheckBox _chkFtpEnabled = null!;
        private ComboBox _cmbFtpProtocol = null!;
        private TextBox _txtApiBaseUrl = null!, _txtApiKey = null!;
        private NumericUpDown _numApiChunkSizeMb = null!;
        /// <summary>
        /// FTP-family credentials. The password, like the API key and the encryption passphrase, is
        /// stored only in its protected form via CredentialProtector.
        /// </summary>
        private TextBox _txtFtpHost = null!, _txtFtpUsername = null!, _txtFtpPassword = null!, _txtFtpRemoteFolder = null!;
        private NumericUpDown _numFtpPort = null!;
        private CheckBox _chkFtpPassiveMode = null!;
        private Button _btnTestFtpConnection = null!;
        private Label _lblApiHint = null!, _lblFtpHint = null!;
        /// <summary>
        /// Stay null until BuildDestinationsTab assigns them. OnFtpProtocolChanged checks them for
        /// null before toggling visibility.
        /// </summary>
        private FlowLayoutPanel _pnlApiRow1 = null!, _pnlApiRow2 = null!, _pnlFtpRow1 = null!, _pnlFtpRow2 = null!;

        private CheckBox _chkCompressBackups = null!;
        private CheckBox _chkEncryptBackups = null!;
        private TextBox _txtEncryptionPassphrase = null!;
        private Label _lblEncryptHint = null!;

        /// <summary>
        /// Retention in days for the local and NAS copies. The label text describes 0 as "never
        /// delete"; the server side keeps its own count.
        /// </summary>
        private NumericUpDown _numRetentionDays = null!;
        private Label _lblServerRetentionHint = null!;

        private CheckBox _chkScheduleEnabled = null!, _chkAutoStart = null!;
        private DateTimePicker _dtpScheduleTime = null!;
        private Label _lblScheduleHint = null!;

        private Label _lblPinStatus = null!;
        private Button _btnSetPin = null!, _btnRemovePin = null!;

        private Button _btnRunNow = null!, _btnSaveSettings = null!;
        private ProgressBar _progressBar = null!;
        private TextBox _txtLog = null!;
        private StatusStrip _statusStrip = null!;
        private ToolStripStatusLabel _statusLabel = null!;

        // ---------- مكونات تبويب "السجل والاسترجاع" ----------
        private ComboBox _cmbHistorySource = null!;
        /// <summary>
        /// Records which source index filled the grid. A download always uses this stored index, so
        /// changing the combo box without pressing refresh cannot send a download to a different
        /// backend than the one the selected row came from.
        /// </summary>
        private int _historyListedSource; // المصدر الذي حُمّلت منه صفوف السجل المعروضة
        private Button _btnRefreshHistory = null!, _btnDownloadSelected = null!;
        private DataGridView _dgvHistory = null!;
        private Label _lblHistoryHint = null!;
        private TabControl _tabs = null!;

        /// <summary>
        /// Set true by either local licence check in OnAppStart. Set false again by
        /// LockApplicationDueToRevocation. It decides whether the remote licence checks or the
        /// trial checks run.
        /// </summary>
        private bool IsRegistered;

        /// <summary>
        /// Offline tolerance for the remote licence check. If the server cannot be reached and the
        /// last successful check is more than 7 days old (for example 7.5 days), the application is
        /// locked. At exactly 7.0 days it keeps running.
        /// </summary>
        private const int OfflineGraceDays = 7;

        /// <summary>
        /// The order of setup matters. Settings load first because LoadSettingsIntoUi reads them.
        /// Every control exists before BuildUi places them. Events are wired before values are
        /// loaded so loading fires the visibility handlers. The licence checks start last.
        /// </summary>
        public MainForm()
        {
            _settings = SettingsService.Load();
            _trialManager = new TrialManager();

            // Both radio buttons end up in one FlowLayoutPanel, so WinForms makes them mutually
            // exclusive. Checking one raises CheckedChanged on both, and each of those calls
            // ToggleSourcePanels.
            _rbSqlServer = new RadioButton { Text = "SQL Server", AutoSize = true, Checked = true };
            _rbAccess = new RadioButton { Text = "Access (مجلد يحتوي ملفات .accdb / .mdb)", AutoSize = true };

            _grpSql = new GroupBox { Text = "إعدادات SQL Server" };
            _txtConnectionString = new TextBox { Width = 520, PlaceholderText = "Server=.;Database=master;Trusted_Connection=True;TrustServerCertificate=True;" };
            _btnTestConnection = MakeButton("اختبار الاتصال");
            _btnLoadDatabases = MakeButton("تحميل قائمة القواعد");
            // With CheckOnClick a single click toggles a database. If nothing is checked, the hint
            // label below says every database is backed up.
            _clbDatabases = new CheckedListBox { Height = 110, Width = 520, CheckOnClick = true };
            _chkIncludeSystemDb = new CheckBox { Text = "تضمين قواعد النظام (master, model...)", AutoSize = true };
            _lblDbHint = new Label { Text = "اترك القائمة بدون تحديد أي عنصر لنسخ كل القواعد تلقائياً.", AutoSize = true, ForeColor = TextMuted };

            _grpAccess = new GroupBox { Text = "إعدادات Access", Visible = false };
            _txtAccessFolder = new TextBox { Width = 420 };
            _btnBrowseAccessFolder = MakeButton("استعراض...");
            _lstAccessFiles = new ListBox { Height = 110, Width = 520 };

            _grpStaging = new GroupBox { Text = "مجلد التجهيز المؤقت (Staging)" };
            _txtStagingPath = new TextBox { Width = 380 };
            _btnBrowseStaging = MakeButton("استعراض...");
            _btnUseSqlDefaultStaging = MakeButton("استخدام مسار SQL الافتراضي");
            _btnFixStagingPermissions = MakeButton("إصلاح الصلاحيات الآن");
            _lblStagingHint = new Label { Text = "هذا المجلد يُستخدم مؤقتاً أثناء النسخ قبل التوزيع. يقوم البرنامج تلقائياً بمنح صلاحية الكتابة\nفيه لحساب خدمة SQL Server. إن ظهر خطأ \"Access is denied\" اضغط \"إصلاح الصلاحيات الآن\"\nأو غيّر المسار إلى مجلد بسيط مثل C:\\SQLBackupTemp.", AutoSize = true, ForeColor = TextMuted };

            _chkLocalEnabled = new CheckBox { Text = "1) نسخة محلية (استعادة سريعة)", AutoSize = true, Checked = true };
            _txtLocalPath = new TextBox { Width = 380 };
            _btnBrowseLocal = MakeButton("استعراض...");

            _chkOfflineEnabled = new CheckBox { Text = "2) NAS / قرص خارجي USB (حماية من تلف الجهاز)", AutoSize = true, Checked = true };
            _txtOfflinePath = new TextBox { Width = 380 };
            _btnBrowseOffline = MakeButton("استعراض...");

            _chkCloudEnabled = new CheckBox { Text = "3) سحابة غير قابلة للتعديل (حماية من الفدية/الحريق/السرقة)", AutoSize = true };
            _txtRclonePath = new TextBox { Width = 200, PlaceholderText = "rclone.exe" };
            _btnBrowseRclone = MakeButton("استعراض...");
            _txtRcloneRemote = new TextBox { Width = 380, PlaceholderText = "b2backup:my-bucket/backups" };
            _lnkCloudHelp = new LinkLabel { Text = "كيف أُعِدّ السحابة؟", AutoSize = true };

            _chkFtpEnabled = new CheckBox { Text = "4) سرفر استضافة خاص (سرفر الشركة)", AutoSize = true };
            // DropDownList allows only the four fixed entries added later. This keeps
            // SelectedIndex inside the range that GetSelectedFtpProtocol maps.
            _cmbFtpProtocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            _txtApiBaseUrl = new TextBox { Width = 340, PlaceholderText = "https://backup.mycompany.com أو https://myoffice.ddns.net:5443" };
            _txtApiKey = new TextBox { Width = 220, PasswordChar = '●' };
            // Range 1–500 MB. LoadSettingsIntoUi clamps the stored value into this same range,
            // because NumericUpDown throws on a value outside Minimum/Maximum.
            _numApiChunkSizeMb = new NumericUpDown { Minimum = 1, Maximum = 500, Value = 10, Width = 70 };
            _txtFtpHost = new TextBox { Width = 220, PlaceholderText = "myoffice.ddns.net أو IP" };
            // Starts at 22 (the SFTP port). OnFtpProtocolChanged may swap it between 21 and 22
            // when the protocol changes.
            _numFtpPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 22, Width = 70 };
            _txtFtpUsername = new TextBox { Width = 150 };
            _txtFtpPassword = new TextBox { Width = 150, PasswordChar = '●' };
            _chkFtpPassiveMode = new CheckBox { Text = "استخدام Passive Mode (موصى به خلف الراوتر)", AutoSize = true, Checked = true };
            _txtFtpRemoteFolder = new TextBox { Width = 220, PlaceholderText = "/backups" };
            _btnTestFtpConnection = MakeButton("اختبار الاتصال");
            _lblApiHint = new Label { Text = "الطريقة الموصى بها: تعمل عبر HTTPS فقط بدون فتح أي منفذ إضافي على راوتر الشركة.\nشغّل مشروع BackupReceiverApi المرفق على سرفر الشركة، وضع رابطه ومفتاح الجهاز هنا.\nالملفات الكبيرة تُرسل على شكل أجزاء صغيرة قابلة لإعادة المحاولة والاستئناف، والسيرفر\nيتحقق بنفسه من الحجم الفعلي وبصمة SHA-256 دون الوثوق بأي رقم يرسله هذا الجهاز.", AutoSize = true, ForeColor = TextMuted };
            _lblFtpHint = new Label { Text = "تنبيه: هذه الطريقة تتطلب فتح منفذ (Port Forwarding) على راوتر الشركة، وهو أمر يزيد\nمن سطح الهجوم الأمني. يُفضّل استخدام وضع \"API\" أعلاه بدلاً من ذلك متى أمكن.", AutoSize = true, ForeColor = Warn };

            _chkCompressBackups = new CheckBox { Text = "ضغط الملفات (ZIP) قبل الحفظ/الرفع - موصى به، يقلل الحجم المنقول", AutoSize = true, Checked = true };
            _chkEncryptBackups = new CheckBox { Text = "تشفير الملفات (AES-256) قبل الحفظ/الرفع", AutoSize = true };
            _txtEncryptionPassphrase = new TextBox { Width = 300, PasswordChar = '●' };
            _lblEncryptHint = new Label { Text = "تحذير مهم: كلمة المرور لا تُخزَّن إلا على هذا الجهاز بشكل مشفّر. احتفظ بنسخة منها في مكان\nآمن منفصل تماماً (مدير كلمات مرور أو ورقة محفوظة) - فقدانها يعني فقدان القدرة على\nاستعادة أي نسخة مشفّرة بها بشكل نهائي ولا توجد أي طريقة لاسترجاعها.", AutoSize = true, ForeColor = Danger };

            // Allowed range 0–3650 days. The stored RetentionDays is clamped to the same bounds
            // when loaded.
            _numRetentionDays = new NumericUpDown { Minimum = 0, Maximum = 3650, Value = 30, Width = 70 };
            _lblServerRetentionHint = new Label { Text = "ملاحظة: عدد النسخ المُحتفظ بها على سرفر API يُضبط من إعدادات السرفر نفسه (RetentionCount)\nوليس من هذا البرنامج - قصداً، حتى لا يستطيع أي طرف حذف نسخ سابقة عبر الشبكة.", AutoSize = true, ForeColor = TextMuted };

            _chkScheduleEnabled = new CheckBox { Text = "تشغيل نسخة احتياطية تلقائياً كل يوم الساعة:", AutoSize = true };
            // ShowUpDown with an "HH:mm" format makes this a time-only picker. Only the time part
            // is ever saved, as an "HH:mm" string.
            _dtpScheduleTime = new DateTimePicker { Format = DateTimePickerFormat.Custom, ShowUpDown = true, CustomFormat = "HH:mm", Width = 90 };
            _chkAutoStart = new CheckBox { Text = "تشغيل البرنامج تلقائياً عند بدء تشغيل ويندوز (موصى به - ضروري لعمل الجدولة بشكل موثوق)", AutoSize = true };
            _lblScheduleHint = new Label { Text = "الجدولة تعمل من خلال البرنامج نفسه طالما هو مقيم في شريط المهام (Tray) - لذلك فعّل\n\"التشغيل التلقائي مع ويندوز\" أعلاه لضمان أن الجدولة تعمل دائماً حتى بعد إعادة التشغيل.\nكما يُنشئ البرنامج مهمة احتياطية في Windows Task Scheduler كشبكة أمان إضافية.", AutoSize = true, ForeColor = TextMuted };

            _lblPinStatus = new Label { AutoSize = true };
            _btnSetPin = MakeButton("تعيين / تغيير رمز الوصول");
            _btnRemovePin = MakeButton("إزالة الحماية");

            _btnRunNow = MakeButton("▶   نسخ احتياطي الآن");
            _btnSaveSettings = MakeButton("حفظ الإعدادات");

            _progressBar = new ProgressBar { Height = 20 };
            _txtLog = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Height = 300, Font = new Font("Consolas", 9f), BackColor = Color.White };

            _statusStrip = new StatusStrip();
            _statusLabel = new ToolStripStatusLabel("جاهز");

            // ---------- مكونات تبويب "السجل والاسترجاع" ----------
            _cmbHistorySource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            _btnRefreshHistory = MakeButton("↻  تحديث القائمة");
            _btnDownloadSelected = MakeButton("⬇  تحميل النسخة المحددة...");
            _dgvHistory = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f),
                RightToLeft = RightToLeft.Yes
            };
            _lblHistoryHint = new Label { Text = "بعد التحميل: فُك الضغط (.zip) وفك التشفير (.enc) إن وُجدا، ثم استخدم SQL Server\nManagement Studio لاستعادة قاعدة البيانات من ملف .bak الناتج.", AutoSize = true, ForeColor = TextMuted };

            _tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f) };

            // The form is right-to-left with mirrored layout. That is why the flow panels
            // throughout use FlowDirection.RightToLeft.
            Text = "VELTATO SecureBackup - نظام النسخ الاحتياطي الاحترافي";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Width = 900;
            Height = 960;
            MinimumSize = new Size(760, 680);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10f);
            BackColor = PageBg;

            // The order of these four entries is a contract. Index 0 = API, 1 = SFTP, 2 = FTPS, 3
            // = FTP in both GetSelectedFtpProtocol and SetSelectedFtpProtocol, so reordering them
            // here means changing both switches.
            _cmbFtpProtocol.Items.AddRange(new object[] { "API عبر HTTPS (موصى به - بدون فتح منافذ)", "SFTP (يتطلب فتح منفذ 22)", "FTPS (يتطلب فتح منفذ 21)", "FTP (يتطلب فتح منفذ 21 - غير مشفّر)" });
            _cmbFtpProtocol.SelectedIndex = 0;
            // Index 0 local, 1 NAS, 2 rclone, 3 API, 4 FTP family. The switches in
            // RefreshHistoryAsync and DownloadSelectedHistoryItemAsync depend on this order, and
            // index 4 falls to their default branch.
            _cmbHistorySource.Items.AddRange(new object[] { "محلي", "NAS / قرص خارجي", "السحابة (rclone)", "سرفر API", "FTP / SFTP" });
            _cmbHistorySource.SelectedIndex = 0;

            BuildUi();
            WireEvents();
            // Must come after WireEvents. Setting the protocol index and the radio buttons here
            // should trigger the same visibility updates a user change would.
            LoadSettingsIntoUi();

            // Logger output goes into the run-tab log box. AppendLog marshals to the UI thread
            // when needed, so the event may be raised from any thread.
            _logger.OnLog += line => AppendLog(line);

            // Starts the licence and trial checks after the window is fully built. The checks run
            // on the UI thread until their first await.
            OnAppStart();
        }

        private void InitializeComponent()
        {

        }

        /// <summary>
        /// A shared factory for most buttons. GrowAndShrink auto-sizing fits each button to its
        /// text, while the minimum height of 34 keeps short labels from looking cramped.
        /// </summary>
        private static Button MakeButton(string text) => new()
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16, 8, 16, 8),
            Margin = new Padding(6, 4, 6, 4),
            Font = new Font("Segoe UI", 9.5f),
            UseVisualStyleBackColor = true,
            MinimumSize = new Size(0, 34)
        };

        // ============================================================
        //                    بناء الهيكل العام للواجهة
        // ============================================================
        private void BuildUi()
        {
            // -------- شريط علوي --------
            var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Accent };
            // The title and subtitle use fixed locations inside the 68-pixel header. The about
            // link docks to the opposite side.
            var title = new Label { Text = "🛡️  VELTATO SecureBackup", ForeColor = Color.White, Font = new Font("Segoe UI", 15f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 10) };
            var subtitle = new Label { Text = "نظام النسخ الاحتياطي الاحترافي · محلي · NAS · سحابة · سرفر خاص عبر API آمن", ForeColor = Color.FromArgb(230, 230, 255), Font = new Font("Segoe UI", 9f), AutoSize = true, Location = new Point(22, 42) };

            // The top padding of 28 pushes the docked link down to line up with the subtitle row.
            var lblAbout = new LinkLabel {Text = "حول البرنامج / تواصل معنا", AutoSize = true, LinkColor=Color.White, VisitedLinkColor = Color.White, ActiveLinkColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Underline), Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 28, 24, 0)};
            lblAbout.Click += (_, _) => ShowAboutDialog();

            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            header.Controls.Add(lblAbout);
            // The header is added before the tabs and the status strip. Their relative z-order
            // then decides how docking splits the window.
            Controls.Add(header);

            _tabs.Padding = new Point(18, 8);

            var tabSource = new TabPage("📂 المصدر") { BackColor = PageBg, Padding = new Padding(14) };
            var tabDestinations = new TabPage("🎯 الوجهات") { BackColor = PageBg, Padding = new Padding(14) };
            var tabProtection = new TabPage("🔐 الحماية") { BackColor = PageBg, Padding = new Padding(14) };
            var tabSchedule = new TabPage("⏰ الجدولة") { BackColor = PageBg, Padding = new Padding(14) };
            var tabHistory = new TabPage("📜 السجل والاسترجاع") { BackColor = PageBg, Padding = new Padding(14) };
            var tabRun = new TabPage("▶️ التشغيل والسجل") { BackColor = PageBg, Padding = new Padding(14) };

            BuildSourceTab(tabSource);
            BuildDestinationsTab(tabDestinations);
            BuildProtectionTab(tabProtection);
            BuildScheduleTab(tabSchedule);
            BuildHistoryTab(tabHistory);
            BuildRunTab(tabRun);

            _tabs.TabPages.Add(tabSource);
            _tabs.TabPages.Add(tabDestinations);
            _tabs.TabPages.Add(tabProtection);
            _tabs.TabPages.Add(tabSchedule);
            _tabs.TabPages.Add(tabHistory);
            _tabs.TabPages.Add(tabRun);

            Controls.Add(_tabs);
            // WinForms docks controls from the back of the z-order to the front. Bringing the
            // Fill-docked tabs to the front makes them dock last, so they fill only what the
            // header and status strip leave.
            _tabs.BringToFront();

            // -------- شريط الحالة السفلي (مع تذييل ثابت) --------
            var lblFooter = new ToolStripStatusLabel
            {
                Text = "📧 info@vendor.example   |   📱 0500000000   |   VELTATO Cloud",
                Spring = false,
                Alignment = ToolStripItemAlignment.Right,
                ForeColor = TextMuted
            };
            // A spring label takes up the free width, which pushes the footer label to the far end
            // of the strip.
            var lblSpacer = new ToolStripStatusLabel { Spring = true };
            _statusStrip.Items.Add(_statusLabel);
            _statusStrip.Items.Add(lblSpacer);
            _statusStrip.Items.Add(lblFooter);
            Controls.Add(_statusStrip);
        }


        /// <summary>
        /// Opens a new instance of this external form modally on every click of the about link. The
        /// main window stays blocked until it closes.
        /// </summary>
        private static void ShowAboutDialog()
        {
            var f = new ERP.Desktop.BuySystemfrm();
            f.ShowDialog();
        }



        // ============================================================
        //               المصادقة + الفترة التجريبية
        // ============================================================

        private async Task OnAppStart()
        {

            bool StopApp = false;

            // The first local licence check only decides registration. Its outputs are discarded.
            if (LicenseHelper.TryCheckLocalLicense(out var _, out var _))
            {
                IsRegistered = true;
            }

            // 2) تحقق هل نسخة البرنامج مفعلة على جهاز معين
            if (LicenseHelper.IsLicensedLocal(out JsonElement payload, out string reason))
            {
                IsRegistered = true;
                if (payload.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    var productKey = payload.GetProperty("ProductKey").GetString();
                    var invoiceNo = payload.GetProperty("InvoiceNo").GetString();
                    var hwid = payload.GetProperty("HWID").GetString();
                    IsRegistered = true;
                    // Stored for the rest of the session; it stays null when no object payload was
                    // returned.
                    _supportExpiryUtc = LicenseVerifier.GetSupportExpiryFromPayload(payload);                 
                }
            }

            // A registered copy is verified with the server at once, then again every 30 minutes.
            // The first check can already lock and exit the application.
            if (IsRegistered)
            {
                await EnforceRemoteLicenseAsync();
                StartLicenseWatchdog();
            }

            // The install folder permissions are granted here and only here, at most once per
            // machine according to the persisted flag. The local trial record is then checked or
            // created before the asynchronous startup check.
            if (!IsRegistered)
            {
                EnsureInstallFolderPermissionsOnce();
                var (created, _) = _trialManager.CheckLocalTrial();
            }
            if (!IsRegistered)
            {


                // The trial state decides only which message appears.
                var st = await _trialManager.CheckTrialStartupAsync(true);
                switch (st)
                {
                    // Shows the number of days left, as counted by the trial manager.
                    case TrialState.Active:
                        var rem = _trialManager.RemainingDays();
                        StopApp = false;
                        MessageBox.Show($"النسخة التجريبية فعّالة. تبقى {rem} يوم.", "تجربة");
                        break;

                    case TrialState.Expired:
                        MessageBox.Show("انتهت فترة التجربة. تواصل مع الدعم.", "انتهت التجربة");
                        break;

                    case TrialState.EndedByDeletion:
                        MessageBox.Show("تم حذف ملف التجربة بعد التثبيت — التجربة انتهت ولا يمكن إعادة إنشائها.", "انتهت التجربة");
                        break;


                    // No earlier trial data existed, so the trial countdown starts from this run.
                    case TrialState.NoTrialData:
                        MessageBox.Show("تم إنشاء سجل التجربة الآن. يبدأ العدّ الآن.", "تجربة جديدة");
                        break;

                    case TrialState.NotInitialized:
                    default:
                        MessageBox.Show("حالة التجربة غير معروفة.", "معلومات");
                        break;
                }
            }

            if (StopApp)
            {
                MessageBox.Show("سيتم إغلاق التطبيق.", "إغلاق", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }
        }
        /// <summary>
        /// Grants folder permissions once. The persisted InstallPermissionsGranted flag is set and
        /// saved only when the helper reports success, so a failed attempt, or one that throws, is
        /// tried again on the next start.
        /// </summary>
        private void EnsureInstallFolderPermissionsOnce()
        {
            try
            {
                if (BackupApp.Properties.Settings.Default.InstallPermissionsGranted)
                    return; // تم تنفيذها سابقاً

                var installRoot = GetInstallRootFolder();
                if (FolderPermissionHelper.EnsureFolderWithUserAndServicesFullControl(installRoot))
                {
                    BackupApp.Properties.Settings.Default.InstallPermissionsGranted = true;
                    BackupApp.Properties.Settings.Default.Save();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Resolves the install root in three steps. First a fixed vendor folder under Program
        /// Files, if it exists. Next the part of the running base directory up to and including
        /// that folder name. For example, X:\Apps\&lt;vendor folder&gt;\Backup\ becomes
        /// X:\Apps\&lt;vendor folder&gt;. Otherwise the base directory itself.
        /// </summary>
        private static string GetInstallRootFolder()
        {
            // الخيار 1: الاسم الثابت بغض النظر عن نسخة البرنامج
            string fixedPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Business Technology Solutions"
            );

            if (Directory.Exists(fixedPath))
                return fixedPath;

            // الخيار 2: استخراجه من AppContext.BaseDirectory
            string currentPath = AppContext.BaseDirectory;
            // The match ignores case, so a folder name with different capitalisation still cuts
            // the path at the right place.
            int index = currentPath.IndexOf("Business Technology Solutions", StringComparison.OrdinalIgnoreCase);

            if (index >= 0)
            {
                // نأخذ الجزء الذي يبدأ من البداية حتى نهاية "Business Technology Solutions"
                return currentPath.Substring(0, index + "Business Technology Solutions".Length);
            }
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Created at most once per form. A WinForms timer raises Tick on the UI thread, so a lock
        /// message from a check shows on the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer? _licenseWatchdog;
        /// <summary>
        /// Filled from the licence payload in OnAppStart. Null means no payload object was
        /// available.
        /// </summary>
        private DateTime? _supportExpiryUtc;

        /// <summary>
        /// Repeated calls do nothing once the timer exists. 30 minutes is 1,800,000 ms, well within
        /// the int range Interval needs.
        /// </summary>
        private void StartLicenseWatchdog()
        {
            if (_licenseWatchdog != null) return;

            _licenseWatchdog = new System.Windows.Forms.Timer
            {
                Interval = (int)TimeSpan.FromMinutes(30).TotalMilliseconds
            };
            _licenseWatchdog.Tick += async (_, _) => await EnforceRemoteLicenseAsync();
            _licenseWatchdog.Start();
        }

        /// <summary>
        /// Reads ProductKey and InvoiceNo from the local licence. It returns silently if the
        /// licence, either key, or its text is missing. It then asks the server. "Unknown" means no
        /// answer and applies the offline grace period. A positive answer records the time of
        /// success. Any other answer invalidates the local licence and locks.
        /// </summary>
        private async Task EnforceRemoteLicenseAsync()
        {
            // استخرج مفاتيح الترخيص من الملف المحلي
            if (!LicenseHelper.TryCheckLocalLicense(out JsonElement localPayload, out var reason))
                return;

            // نحتاج ProductKey و InvoiceNo لنداء السيرفر
            if (!localPayload.TryGetProperty("ProductKey", out var pkEl) ||
                !localPayload.TryGetProperty("InvoiceNo", out var invEl))
                return;

            string productKey = pkEl.GetString()!;
            string invoiceNo = invEl.GetString()!;

            if (string.IsNullOrWhiteSpace(productKey) || string.IsNullOrWhiteSpace(invoiceNo))
                return;

            // The call returns three things: whether the licence is valid, a status string, and an
            // optional server reason that is passed through to the lock message.
            var (isOk, status, serverReason) = await LicenseHelper.CheckRemoteStatusAsync(productKey, invoiceNo);

            if (status == "Unknown")
            {
                // لا يوجد اتصال - لا نقفل التطبيق فوراً
                var last = BackupApp.Properties.Settings.Default.LastLicenseOkUtc;
                // A default LastLicenseOkUtc means the server has never confirmed this machine.
                // That case is never locked for being offline, whatever the elapsed time.
                if (last != default && (DateTime.UtcNow - last).TotalDays > OfflineGraceDays)
                {
                    LockApplicationDueToRevocation("Offline", "يجب الاتصال بالإنترنت للتحقق من صلاحية الترخيص");
                }
                return;
            }

            // السيرفر أجاب
            if (isOk)
            {
                // This timestamp is the anchor for the offline grace period. It is saved right
                // away so it survives a restart.
                BackupApp.Properties.Settings.Default.LastLicenseOkUtc = DateTime.UtcNow;
                BackupApp.Properties.Settings.Default.Save();
            }
            else
            {
                // The local licence is invalidated before locking, so the next start fails the
                // local checks too rather than trusting the old file.
                LicenseHelper.InvalidateLocalLicense();
                LockApplicationDueToRevocation(status, serverReason);
            }
        }

        /// <summary>
        /// Clears registration and shows the server status and reason ("غير محدد" when none was
        /// sent). It closes any MDI child forms, then ends the message loop with Application.Exit.
        /// </summary>
        private void LockApplicationDueToRevocation(string status, string? reason)
        {
            IsRegistered = false;
            MessageBox.Show(
                $"تم إيقاف تفعيل هذه النسخة من الخادم.\nالحالة: {status}\nالسبب: {reason ?? "غير محدد"}\n\nسيتم إغلاق البرنامج، الرجاء التواصل مع الدعم الفني.",
                "تم إلغاء التفعيل",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            foreach (System.Windows.Forms.Form form in this.MdiChildren)
                form.Close();
            Application.Exit();
        }




        // ============================================================
        //                    بناء التبويبات الستة
        // ============================================================
        private static GroupBox MakeCard(string title) => new()
        {
            Text = title,
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(16, 20, 16, 16),
            Margin = new Padding(0, 0, 0, 18),
            ForeColor = Accent,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            BackColor = CardBg
        };

        /// <summary>
        /// Stacks three cards in a one-column scrolling table: source type, then SQL or Access
        /// settings (only one visible at a time), then staging. The children are added in that
        /// order, and the table puts them in rows in the same order.
        /// </summary>
        private void BuildSourceTab(TabPage tab)
        {
            // Source type card
            var pnlSourceType = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top };
            pnlSourceType.Controls.Add(_rbSqlServer);
            pnlSourceType.Controls.Add(_rbAccess);
            var cardSourceType = MakeCard("نوع قاعدة البيانات");
            cardSourceType.Controls.Add(pnlSourceType);

            // SQL source card
            var tlSql = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top };
            // The two-column table puts labels in column 0 and inputs in column 1. Later rows fill
            // only column 1, so the controls line up under the connection string box.
            tlSql.Controls.Add(new Label { Text = "سلسلة الاتصال:", AutoSize = true, Anchor = AnchorStyles.Right }, 0, 0);
            tlSql.Controls.Add(_txtConnectionString, 1, 0);
            var pnlSqlBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlSqlBtns.Controls.Add(_btnTestConnection);
            pnlSqlBtns.Controls.Add(_btnLoadDatabases);
            tlSql.Controls.Add(new Label(), 0, 1);
            tlSql.Controls.Add(pnlSqlBtns, 1, 1);
            tlSql.Controls.Add(_chkIncludeSystemDb, 1, 2);
            tlSql.Controls.Add(_clbDatabases, 1, 3);
            tlSql.Controls.Add(_lblDbHint, 1, 4);

            // Replaces the constructor's group box. ToggleSourcePanels and the layout both use
            // this card from here on.
            _grpSql = MakeCard("إعدادات SQL Server");
            _grpSql.Controls.Add(tlSql);

            // Access card
            var tlAccess = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Top };
            tlAccess.Controls.Add(new Label { Text = "مجلد ملفات Access:", AutoSize = true, Anchor = AnchorStyles.Right }, 0, 0);
            tlAccess.Controls.Add(_txtAccessFolder, 1, 0);
            tlAccess.Controls.Add(_btnBrowseAccessFolder, 2, 0);
            tlAccess.Controls.Add(_lstAccessFiles, 1, 1);
            tlAccess.SetColumnSpan(_lstAccessFiles, 2);

            _grpAccess = MakeCard("إعدادات Access");
            // Hidden at first. LoadSettingsIntoUi calls ToggleSourcePanels to show the card that
            // matches the saved source type.
            _grpAccess.Visible = false;
            _grpAccess.Controls.Add(tlAccess);

            // Staging card
            var tlStaging = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Top };
            tlStaging.Controls.Add(new Label { Text = "المسار:", AutoSize = true, Anchor = AnchorStyles.Right }, 0, 0);
            tlStaging.Controls.Add(_txtStagingPath, 1, 0);
            tlStaging.Controls.Add(_btnBrowseStaging, 2, 0);
            var pnlStagingBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlStagingBtns.Controls.Add(_btnUseSqlDefaultStaging);
            pnlStagingBtns.Controls.Add(_btnFixStagingPermissions);
            tlStaging.Controls.Add(pnlStagingBtns, 1, 1);
            tlStaging.SetColumnSpan(pnlStagingBtns, 2);
            tlStaging.Controls.Add(_lblStagingHint, 1, 2);
            tlStaging.SetColumnSpan(_lblStagingHint, 2);

            _grpStaging = MakeCard("مجلد التجهيز المؤقت (Staging)");
            _grpStaging.Controls.Add(tlStaging);

            // AutoScroll lets the stacked cards scroll when the window is shorter than their total
            // height.
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            host.Controls.Add(cardSourceType);
            host.Controls.Add(_grpSql);
            host.Controls.Add(_grpAccess);
            host.Controls.Add(_grpStaging);
            tab.Controls.Add(host);
        }

        /// <summary>
        /// Builds a single 3-column table with explicit rows 0–16. Each destination's checkbox
        /// spans all columns, and its inputs sit in columns 1–2. The API rows and the FTP rows
        /// occupy separate rows; OnFtpProtocolChanged shows one set at a time.
        /// </summary>
        private void BuildDestinationsTab(TabPage tab)
        {
            var tlDest = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Top };

            // Local
            tlDest.Controls.Add(_chkLocalEnabled, 0, 0);
            tlDest.SetColumnSpan(_chkLocalEnabled, 3);
            tlDest.Controls.Add(_txtLocalPath, 1, 1);
            tlDest.Controls.Add(_btnBrowseLocal, 2, 1);

            // NAS
            tlDest.Controls.Add(_chkOfflineEnabled, 0, 2);
            tlDest.SetColumnSpan(_chkOfflineEnabled, 3);
            tlDest.Controls.Add(_txtOfflinePath, 1, 3);
            tlDest.Controls.Add(_btnBrowseOffline, 2, 3);

            // Cloud via rclone
            tlDest.Controls.Add(_chkCloudEnabled, 0, 4);
            tlDest.SetColumnSpan(_chkCloudEnabled, 3);
            var pnlRcloneRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlRcloneRow.Controls.Add(new Label { Text = "برنامج rclone:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlRcloneRow.Controls.Add(_txtRclonePath);
            pnlRcloneRow.Controls.Add(_btnBrowseRclone);
            tlDest.Controls.Add(pnlRcloneRow, 1, 5);
            tlDest.SetColumnSpan(pnlRcloneRow, 2);
            var pnlRemoteRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlRemoteRow.Controls.Add(new Label { Text = "الوجهة السحابية (Remote):", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlRemoteRow.Controls.Add(_txtRcloneRemote);
            tlDest.Controls.Add(pnlRemoteRow, 1, 6);
            tlDest.SetColumnSpan(pnlRemoteRow, 2);
            tlDest.Controls.Add(_lnkCloudHelp, 1, 7);

            // API / FTP
            var pnlProtocolRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlProtocolRow.Controls.Add(_chkFtpEnabled);
            pnlProtocolRow.Controls.Add(new Label { Text = "  الطريقة:", AutoSize = true, Padding = new Padding(8, 3, 4, 0) });
            pnlProtocolRow.Controls.Add(_cmbFtpProtocol);
            // The enable checkbox and the protocol combo share one row. The API/FTP destination is
            // switched on and given its method in the same place.
            tlDest.Controls.Add(pnlProtocolRow, 0, 8);
            tlDest.SetColumnSpan(pnlProtocolRow, 3);

            var pnlApiRow1 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlApiRow1.Controls.Add(new Label { Text = "رابط الـ API:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlApiRow1.Controls.Add(_txtApiBaseUrl);
            tlDest.Controls.Add(pnlApiRow1, 1, 9);
            tlDest.SetColumnSpan(pnlApiRow1, 2);

            var pnlApiRow2 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlApiRow2.Controls.Add(new Label { Text = "مفتاح هذا الجهاز:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlApiRow2.Controls.Add(_txtApiKey);
            pnlApiRow2.Controls.Add(new Label { Text = "  حجم الجزء (MB):", AutoSize = true, Padding = new Padding(8, 6, 4, 0) });
            pnlApiRow2.Controls.Add(_numApiChunkSizeMb);
            tlDest.Controls.Add(pnlApiRow2, 1, 10);
            tlDest.SetColumnSpan(pnlApiRow2, 2);

            tlDest.Controls.Add(_lblApiHint, 1, 11);
            tlDest.SetColumnSpan(_lblApiHint, 2);

            var pnlFtpRow1 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlFtpRow1.Controls.Add(new Label { Text = "العنوان (Host):", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlFtpRow1.Controls.Add(_txtFtpHost);
            pnlFtpRow1.Controls.Add(new Label { Text = "  المنفذ:", AutoSize = true, Padding = new Padding(8, 6, 4, 0) });
            pnlFtpRow1.Controls.Add(_numFtpPort);
            tlDest.Controls.Add(pnlFtpRow1, 1, 12);
            tlDest.SetColumnSpan(pnlFtpRow1, 2);

            var pnlFtpRow2 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlFtpRow2.Controls.Add(new Label { Text = "المستخدم:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlFtpRow2.Controls.Add(_txtFtpUsername);
            pnlFtpRow2.Controls.Add(new Label { Text = "  كلمة المرور:", AutoSize = true, Padding = new Padding(8, 6, 4, 0) });
            pnlFtpRow2.Controls.Add(_txtFtpPassword);
            tlDest.Controls.Add(pnlFtpRow2, 1, 13);
            tlDest.SetColumnSpan(pnlFtpRow2, 2);

            tlDest.Controls.Add(_chkFtpPassiveMode, 1, 14);
            tlDest.SetColumnSpan(_chkFtpPassiveMode, 2);
            tlDest.Controls.Add(_lblFtpHint, 1, 15);
            tlDest.SetColumnSpan(_lblFtpHint, 2);
            var pnlFtpRow3 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlFtpRow3.Controls.Add(new Label { Text = "المجلد على السرفر:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlFtpRow3.Controls.Add(_txtFtpRemoteFolder);
            pnlFtpRow3.Controls.Add(_btnTestFtpConnection);
            // This row holds the remote folder and the test button. It is not stored in a field,
            // so it stays visible for every protocol, API included.
            tlDest.Controls.Add(pnlFtpRow3, 1, 16);
            tlDest.SetColumnSpan(pnlFtpRow3, 2);

            var cardDest = MakeCard("أماكن حفظ النسخ الاحتياطية");
            cardDest.Controls.Add(tlDest);

            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            host.Controls.Add(cardDest);
            tab.Controls.Add(host);

            // حفظ المراجع لكي نتمكن من إظهار/إخفاء الحقول حسب الطريقة
            _pnlApiRow1 = pnlApiRow1;
            _pnlApiRow2 = pnlApiRow2;
            _pnlFtpRow1 = pnlFtpRow1;
            _pnlFtpRow2 = pnlFtpRow2;
        }

        /// <summary>
        /// Stacks four cards: compression, encryption with passphrase, retention days, and PIN
        /// protection of the full settings screen. Each card holds a one-column table.
        /// </summary>
        private void BuildProtectionTab(TabPage tab)
        {
            // ضغط الملفات
            var tlCompress = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            tlCompress.Controls.Add(_chkCompressBackups, 0, 0);
            var cardCompress = MakeCard("الضغط");
            cardCompress.Controls.Add(tlCompress);

            var tlEncAlg = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            tlEncAlg.Controls.Add(_chkEncryptBackups, 0, 0);
            var pnlPass = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlPass.Controls.Add(new Label { Text = "كلمة مرور التشفير:", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlPass.Controls.Add(_txtEncryptionPassphrase);
            tlEncAlg.Controls.Add(pnlPass, 0, 1);
            tlEncAlg.Controls.Add(_lblEncryptHint, 0, 2);
            // The card title names AES-256-GCM. The cipher itself is applied outside this form,
            // during the backup run.
            var cardEncrypt = MakeCard("التشفير (AES-256-GCM)");
            cardEncrypt.Controls.Add(tlEncAlg);

            // الاحتفاظ
            var tlRetention = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            var pnlRetention = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlRetention.Controls.Add(new Label { Text = "الاحتفاظ بالنسخ المحلية/NAS (أيام، 0 = بلا حذف):", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            pnlRetention.Controls.Add(_numRetentionDays);
            tlRetention.Controls.Add(pnlRetention, 0, 0);
            tlRetention.Controls.Add(_lblServerRetentionHint, 0, 1);
            var cardRetention = MakeCard("الاحتفاظ بالنسخ");
            cardRetention.Controls.Add(tlRetention);

            // حماية شاشة الإعدادات
            var tlPin = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            var pnlPinBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 8), WrapContents = false };
            pnlPinBtns.Controls.Add(_btnSetPin);
            pnlPinBtns.Controls.Add(_btnRemovePin);
            tlPin.Controls.Add(_lblPinStatus, 0, 0);
            tlPin.Controls.Add(pnlPinBtns, 0, 1);
            var cardPin = MakeCard("حماية شاشة الإعدادات الكاملة");
            cardPin.Controls.Add(tlPin);

            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            host.Controls.Add(cardCompress);
            host.Controls.Add(cardEncrypt);
            host.Controls.Add(cardRetention);
            host.Controls.Add(cardPin);
            tab.Controls.Add(host);
        }

        /// <summary>
        /// Puts the daily time and its enable checkbox on one row, with auto-start with Windows on
        /// the next row.
        /// </summary>
        private void BuildScheduleTab(TabPage tab)
        {
            var tlSched = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            var pnlSched = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlSched.Controls.Add(_chkScheduleEnabled);
            pnlSched.Controls.Add(_dtpScheduleTime);
            var pnlAutoStart = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 4, 0, 10), WrapContents = false };
            pnlAutoStart.Controls.Add(_chkAutoStart);
            tlSched.Controls.Add(pnlSched, 0, 0);
            tlSched.Controls.Add(pnlAutoStart, 0, 1);
            tlSched.Controls.Add(_lblScheduleHint, 0, 2);

            var cardSched = MakeCard("الجدولة التلقائية");
            cardSched.Controls.Add(tlSched);

            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            host.Controls.Add(cardSched);
            tab.Controls.Add(host);
        }

        /// <summary>
        /// A two-row table. The top row auto-sizes to the source picker and buttons, and the bottom
        /// row takes the rest of the height (100%) so the grid grows with the window.
        /// </summary>
        private void BuildHistoryTab(TabPage tab)
        {
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tab.Controls.Add(host);

            var tlTop = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, WrapContents = false };
            tlTop.Controls.Add(new Label { Text = "عرض سجل النسخ من:", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
            tlTop.Controls.Add(_cmbHistorySource);
            tlTop.Controls.Add(_btnRefreshHistory);
            tlTop.Controls.Add(_btnDownloadSelected);

            var cardTop = MakeCard("سجل النسخ الاحتياطية");
            cardTop.Dock = DockStyle.Fill;
            cardTop.Controls.Add(tlTop);
            host.Controls.Add(cardTop, 0, 0);

            // Column order must match the argument order of Rows.Add in RefreshHistoryAsync: run
            // folder, file name, size, date.
            _dgvHistory.Columns.Add("colRun", "المجلد / الجلسة");
            _dgvHistory.Columns.Add("colFile", "اسم الملف");
            _dgvHistory.Columns.Add("colSize", "الحجم");
            _dgvHistory.Columns.Add("colDate", "التاريخ والوقت");
            _dgvHistory.Columns["colRun"].FillWeight = 30f;
            _dgvHistory.Columns["colFile"].FillWeight = 35f;
            _dgvHistory.Columns["colSize"].FillWeight = 15f;
            _dgvHistory.Columns["colDate"].FillWeight = 20f;
            // In Fill mode the weights 30/35/15/20 add up to 100, so the four columns split the
            // grid width in those percentages.
            _dgvHistory.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _dgvHistory.ColumnHeadersDefaultCellStyle.BackColor = Accent;
            _dgvHistory.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _dgvHistory.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            // Header visual styles must be off, or the accent colour and white header text set
            // above are ignored.
            _dgvHistory.EnableHeadersVisualStyles = false;
            _dgvHistory.ColumnHeadersHeight = 34;
            _dgvHistory.RowTemplate.Height = 28;
            _dgvHistory.AlternatingRowsDefaultCellStyle.BackColor = ColorTranslator.FromHtml("#F9FAFB");

            var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 8) };
            gridHost.Controls.Add(_dgvHistory);

            var cardBottom = MakeCard("النتائج");
            cardBottom.Dock = DockStyle.Fill;
            cardBottom.Controls.Add(gridHost);
            cardBottom.Controls.Add(_lblHistoryHint);
            // Docked to the bottom of the results card, so the Fill-docked grid host gets the
            // space above it.
            _lblHistoryHint.Dock = DockStyle.Bottom;
            host.Controls.Add(cardBottom, 0, 1);
        }

        /// <summary>
        /// This tab must stay the last one. RunBackupAsync jumps to the last tab index to show the
        /// progress bar and log while a backup runs.
        /// </summary>
        private void BuildRunTab(TabPage tab)
        {
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            tab.Controls.Add(host);

            _btnRunNow.FlatStyle = FlatStyle.Flat;
            _btnRunNow.BackColor = Accent;
            _btnRunNow.ForeColor = Color.White;
            _btnRunNow.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            _btnRunNow.Padding = new Padding(22, 10, 22, 10);
            _btnRunNow.MinimumSize = new Size(240, 46);
            _btnRunNow.FlatAppearance.BorderSize = 0;
            _btnRunNow.FlatAppearance.MouseOverBackColor = AccentDark;
            _btnRunNow.Cursor = Cursors.Hand;

            _btnSaveSettings.FlatStyle = FlatStyle.Flat;
            _btnSaveSettings.BackColor = Color.White;
            _btnSaveSettings.ForeColor = Accent;
            _btnSaveSettings.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _btnSaveSettings.Padding = new Padding(18, 10, 18, 10);
            _btnSaveSettings.MinimumSize = new Size(150, 46);
            _btnSaveSettings.FlatAppearance.BorderColor = Accent;
            _btnSaveSettings.FlatAppearance.BorderSize = 1;
            _btnSaveSettings.Cursor = Cursors.Hand;

            // The run button is added first, so in a right-to-left flow it sits at the leading
            // edge, before the save button.
            var pnlActions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, Padding = new Padding(0, 4, 0, 14) };
            pnlActions.Controls.Add(_btnRunNow);
            pnlActions.Controls.Add(_btnSaveSettings);
            host.Controls.Add(pnlActions);

            _progressBar.Dock = DockStyle.Top;
            host.Controls.Add(_progressBar);

            var lblLog = new Label { Text = "سجل العمليات:", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 10, 0, 4) };
            host.Controls.Add(lblLog);
            _txtLog.Dock = DockStyle.Top;
            host.Controls.Add(_txtLog);
        }

        // ============================================================
        //                        ربط الأحداث
        // ============================================================
        private void WireEvents()
        {
            // Both radio buttons call the same toggle, so the visible card follows whichever
            // button is checked.
            _rbSqlServer.CheckedChanged += (_, _) => ToggleSourcePanels();
            _rbAccess.CheckedChanged += (_, _) => ToggleSourcePanels();

            _btnTestConnection.Click += async (_, _) => await TestConnectionAsync();
            _btnLoadDatabases.Click += async (_, _) => await LoadDatabasesAsync();
            // Only the Access folder browse refreshes the file list after a folder is picked.
            _btnBrowseAccessFolder.Click += (_, _) => BrowseFolder(_txtAccessFolder, refreshAccessList: true);

            _btnBrowseStaging.Click += (_, _) => BrowseFolder(_txtStagingPath);
            _btnUseSqlDefaultStaging.Click += async (_, _) => await UseSqlDefaultStagingAsync();
            _btnFixStagingPermissions.Click += (_, _) => FixStagingPermissions();

            _btnBrowseLocal.Click += (_, _) => BrowseFolder(_txtLocalPath);
            _btnBrowseOffline.Click += (_, _) => BrowseFolder(_txtOfflinePath);

            _btnBrowseRclone.Click += (_, _) => BrowseExecutable(_txtRclonePath);
            _lnkCloudHelp.Click += (_, _) => ShowCloudHelp();

            // Every protocol change, including ones made in code by SetSelectedFtpProtocol,
            // updates visibility and may reset the port.
            _cmbFtpProtocol.SelectedIndexChanged += (_, _) => OnFtpProtocolChanged();
            _btnTestFtpConnection.Click += async (_, _) => await TestFtpConnectionAsync();

            _btnRefreshHistory.Click += async (_, _) => await RefreshHistoryAsync();
            _btnDownloadSelected.Click += async (_, _) => await DownloadSelectedHistoryItemAsync();

            _btnSetPin.Click += (_, _) => SetPin();
            _btnRemovePin.Click += (_, _) => RemovePin();


            // The run handler saves the settings itself before starting, so the save button isn't
            // needed first.
            _btnRunNow.Click += async (_, _) => await RunBackupAsync();
         
            _btnSaveSettings.Click += (_, _) => SaveSettingsFromUi(showMessage: true);

            // Closing the form saves silently. That includes writing auto-start and re-applying
            // the Windows schedule, so closing with changed schedule fields still takes effect.
            FormClosing += (_, _) => SaveSettingsFromUi(showMessage: false);
        }

        /// <summary>
        /// Works on the card instances created in BuildSourceTab.
        /// </summary>
        private void ToggleSourcePanels()
        {
            _grpSql.Visible = _rbSqlServer.Checked;
            _grpAccess.Visible = _rbAccess.Checked;
        }

        /// <summary>
        /// Maps the combo index to the protocol. Indices 0–2 map directly; 3, or any other value
        /// such as -1 when nothing is selected, gives plain FTP.
        /// </summary>
        private FtpProtocolType GetSelectedFtpProtocol() => _cmbFtpProtocol.SelectedIndex switch
        {
            0 => FtpProtocolType.Api,
            1 => FtpProtocolType.Sftp,
            2 => FtpProtocolType.Ftps,
            _ => FtpProtocolType.Ftp
        };

        /// <summary>
        /// The reverse of GetSelectedFtpProtocol. Every protocol other than Api, Sftp and Ftps
        /// selects index 3.
        /// </summary>
        private void SetSelectedFtpProtocol(FtpProtocolType protocol)
        {
            _cmbFtpProtocol.SelectedIndex = protocol switch
            {
                FtpProtocolType.Api => 0,
                FtpProtocolType.Sftp => 1,
                FtpProtocolType.Ftps => 2,
                _ => 3
            };
        }

        /// <summary>
        /// Shows the API rows and hint only for the API method, and the host/credential rows and
        /// warning otherwise. The passive-mode option appears only for FTP and FTPS, since neither
        /// API nor SFTP uses it.
        /// </summary>
        private void OnFtpProtocolChanged()
        {
            var protocol = GetSelectedFtpProtocol();
            bool isApi = protocol == FtpProtocolType.Api;

            if (_pnlApiRow1 != null) _pnlApiRow1.Visible = isApi;
            if (_pnlApiRow2 != null) _pnlApiRow2.Visible = isApi;
            _lblApiHint.Visible = isApi;

            if (_pnlFtpRow1 != null) _pnlFtpRow1.Visible = !isApi;
            if (_pnlFtpRow2 != null) _pnlFtpRow2.Visible = !isApi;
            _lblFtpHint.Visible = !isApi;
            _chkFtpPassiveMode.Visible = !isApi && protocol != FtpProtocolType.Sftp;

            // افتراضات منطقية للمنفذ عند التبديل، مع احترام ما أُدخل يدوياً
            bool portLooksDefault = !isApi &&
                (_numFtpPort.Value is 21m or 22m or 5443m);
            if (portLooksDefault)
                _numFtpPort.Value = protocol == FtpProtocolType.Sftp ? 22 : 21;
        }

        /// <summary>
        /// Tests the connection for the method chosen in the form, using the values typed in the
        /// form rather than the saved settings. API needs a base URL; the other methods need a
        /// host. The busy state is reset in finally, even when the test throws.
        /// </summary>
        private async Task TestFtpConnectionAsync()
        {
            var protocol = GetSelectedFtpProtocol();

            if (protocol == FtpProtocolType.Api)
            {
                if (string.IsNullOrWhiteSpace(_txtApiBaseUrl.Text))
                {
                    MessageBox.Show(this, "أدخل رابط الـ API أولاً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                SetBusy(true, "جارٍ اختبار الاتصال بواجهة الـ API...");
                try
                {
                    var api = new ApiUploadService();
                    // The URL is trimmed, but the key is sent exactly as typed. The service
                    // returns both the outcome and the message text that is shown.
                    var (connected, message) = await api.TestConnectionAsync(_txtApiBaseUrl.Text.Trim(), _txtApiKey.Text);
                    MessageBox.Show(this, message, "اختبار الاتصال", MessageBoxButtons.OK,
                        connected ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                }
                finally { SetBusy(false, "جاهز"); }
                return;
            }

            if (string.IsNullOrWhiteSpace(_txtFtpHost.Text))
            {
                MessageBox.Show(this, "أدخل عنوان السرفر (Host) أولاً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetBusy(true, "جارٍ اختبار الاتصال بسرفر الاستضافة...");
            try
            {
                var ftp = new FtpUploadService();
                // The passive-mode flag is sent even for SFTP, where its checkbox is hidden.
                var (connected, message) = await ftp.TestConnectionAsync(
                    protocol,
                    _txtFtpHost.Text.Trim(), (int)_numFtpPort.Value,
                    _txtFtpUsername.Text.Trim(), _txtFtpPassword.Text,
                    _chkFtpPassiveMode.Checked);
                MessageBox.Show(this, message, "اختبار الاتصال", MessageBoxButtons.OK,
                    connected ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }
            finally { SetBusy(false, "جاهز"); }
        }

        // ============================================================
        //                   تعبئة الواجهة من الإعدادات
        // ============================================================
        private void LoadSettingsIntoUi()
        {
            // Both radio buttons are set from the enum. Setting the checked one fires
            // CheckedChanged, and ToggleSourcePanels is also called explicitly at the end.
            _rbSqlServer.Checked = _settings.SourceType == DatabaseSourceType.SqlServer;
            _rbAccess.Checked = _settings.SourceType == DatabaseSourceType.Access;

            _txtConnectionString.Text = _settings.SqlConnectionString;
            _chkIncludeSystemDb.Checked = _settings.IncludeSystemDatabases;
            // Saved selections go into the list already checked, so they show without a server
            // query. LoadDatabasesAsync later replaces this list with the server's names.
            foreach (var db in _settings.SelectedDatabases) _clbDatabases.Items.Add(db, true);
            _txtAccessFolder.Text = _settings.AccessFolderPath;
            _txtStagingPath.Text = _settings.StagingPath;

            _chkLocalEnabled.Checked = _settings.LocalEnabled;
            _txtLocalPath.Text = _settings.LocalBackupPath;
            _chkOfflineEnabled.Checked = _settings.OfflineEnabled;
            _txtOfflinePath.Text = _settings.OfflineBackupPath;
            _chkCloudEnabled.Checked = _settings.CloudEnabled;
            _txtRclonePath.Text = _settings.RclonePath;
            _txtRcloneRemote.Text = _settings.RcloneRemote;
            _chkFtpEnabled.Checked = _settings.FtpEnabled;
            SetSelectedFtpProtocol(_settings.FtpProtocol);
            _txtApiBaseUrl.Text = _settings.ApiBaseUrl;
            // Protected secrets are unprotected into the password boxes. SaveSettingsFromUi
            // protects them again on every save.
            _txtApiKey.Text = CredentialProtector.Unprotect(_settings.ApiKeyProtected);
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside its Minimum/Maximum,
            // so stored values are clamped to the control's range. For example, a stored chunk
            // size of 0 loads as 1 and a port of 70000 loads as 65535.
            _numApiChunkSizeMb.Value = Math.Clamp(_settings.ApiChunkSizeMb, 1, 500);
            _txtFtpHost.Text = _settings.FtpHost;
            _numFtpPort.Value = Math.Clamp(_settings.FtpPort, 1, 65535);
            _txtFtpUsername.Text = _settings.FtpUsername;
            _txtFtpPassword.Text = CredentialProtector.Unprotect(_settings.FtpPasswordProtected);
            _txtFtpRemoteFolder.Text = _settings.FtpRemoteFolder;
            _chkFtpPassiveMode.Checked = _settings.FtpUsePassiveMode;

            _chkCompressBackups.Checked = _settings.CompressBackups;
            _chkEncryptBackups.Checked = _settings.EncryptBackups;
            _txtEncryptionPassphrase.Text = CredentialProtector.Unprotect(_settings.EncryptionPassphraseProtected);

            // Called explicitly because SetSelectedFtpProtocol raises SelectedIndexChanged only
            // when the index actually changes. A saved API protocol leaves index 0 unchanged.
            // Because the saved port has already been loaded, a port of 21, 22 or 5443 is reset
            // here to the default of the loaded protocol.
            OnFtpProtocolChanged();

            _numRetentionDays.Value = Math.Clamp(_settings.RetentionDays, 0, 3650);

            _chkScheduleEnabled.Checked = _settings.ScheduleEnabled;
            // An unparsable schedule time leaves the picker at whatever value it had.
            if (TimeSpan.TryParse(_settings.ScheduleTime, out var ts))
                _dtpScheduleTime.Value = DateTime.Today.Add(ts);
            // Auto-start state is read from the system through AutoStartService, not from the
            // settings object, so the checkbox shows what Windows actually has.
            _chkAutoStart.Checked = AutoStartService.IsEnabled();

            UpdatePinStatusLabel();
            ToggleSourcePanels();

            // Fills the Access file list only when the saved folder still exists. Otherwise the
            // list stays empty.
            if (Directory.Exists(_settings.AccessFolderPath)) RefreshAccessFilesList();
        }

        /// <summary>
        /// Copies every control into `_settings`, trimming text and protecting secrets. It saves
        /// the file, applies auto-start, and re-applies the scheduled task. When asked to, it then
        /// shows a message whose kind depends on whether the schedule could be applied.
        /// </summary>
        private void SaveSettingsFromUi(bool showMessage)
        {
            _settings.SourceType = _rbSqlServer.Checked ? DatabaseSourceType.SqlServer : DatabaseSourceType.Access;
            _settings.SqlConnectionString = _txtConnectionString.Text.Trim();
            _settings.IncludeSystemDatabases = _chkIncludeSystemDb.Checked;
            // Only checked items are kept, as strings. An empty list is what the hint describes as
            // "back up every database".
            _settings.SelectedDatabases = _clbDatabases.CheckedItems.Cast<object>().Select(x => x.ToString()!).ToList();
            _settings.AccessFolderPath = _txtAccessFolder.Text.Trim();
            _settings.StagingPath = _txtStagingPath.Text.Trim();

            _settings.LocalEnabled = _chkLocalEnabled.Checked;
            _settings.LocalBackupPath = _txtLocalPath.Text.Trim();
            _settings.OfflineEnabled = _chkOfflineEnabled.Checked;
            _settings.OfflineBackupPath = _txtOfflinePath.Text.Trim();
            _settings.CloudEnabled = _chkCloudEnabled.Checked;
            _settings.RclonePath = string.IsNullOrWhiteSpace(_txtRclonePath.Text) ? "rclone.exe" : _txtRclonePath.Text.Trim();
            _settings.RcloneRemote = _txtRcloneRemote.Text.Trim();
            _settings.FtpEnabled = _chkFtpEnabled.Checked;
            _settings.FtpProtocol = GetSelectedFtpProtocol();
            _settings.ApiBaseUrl = _txtApiBaseUrl.Text.Trim();
            _settings.ApiKeyProtected = CredentialProtector.Protect(_txtApiKey.Text);
            _settings.ApiChunkSizeMb = (int)_numApiChunkSizeMb.Value;
            _settings.FtpHost = _txtFtpHost.Text.Trim();
            _settings.FtpPort = (int)_numFtpPort.Value;
            _settings.FtpUsername = _txtFtpUsername.Text.Trim();
            _settings.FtpPasswordProtected = CredentialProtector.Protect(_txtFtpPassword.Text);
            // An empty remote folder is saved as "/backups", the same value the box shows as its
            // placeholder.
            _settings.FtpRemoteFolder = string.IsNullOrWhiteSpace(_txtFtpRemoteFolder.Text) ? "/backups" : _txtFtpRemoteFolder.Text.Trim();
            _settings.FtpUsePassiveMode = _chkFtpPassiveMode.Checked;

            _settings.CompressBackups = _chkCompressBackups.Checked;
            _settings.EncryptBackups = _chkEncryptBackups.Checked;
            _settings.EncryptionPassphraseProtected = CredentialProtector.Protect(_txtEncryptionPassphrase.Text);

            _settings.RetentionDays = (int)_numRetentionDays.Value;

            // The previous schedule values are captured before they are overwritten, so the change
            // test below compares old with new.
            bool oldEnabled = _settings.ScheduleEnabled;
            string oldTime = _settings.ScheduleTime;

            _settings.ScheduleEnabled = _chkScheduleEnabled.Checked;
            _settings.ScheduleTime = _dtpScheduleTime.Value.ToString("HH:mm");

            // The recorded last scheduled run date is cleared whenever the schedule is switched on
            // or off or its time changes. An unchanged schedule keeps the stored date.
            if (oldEnabled != _settings.ScheduleEnabled || oldTime != _settings.ScheduleTime)
                _settings.LastScheduledRunDate = "";

            // The file is saved before the auto-start and schedule calls. If those fail, the
            // settings are still persisted.
            SettingsService.Save(_settings);
            AutoStartService.SetEnabled(_chkAutoStart.Checked);

            // The scheduler writes its details through AppendLog. The boolean result only decides
            // which message appears.
            bool schedOk = _scheduleService.ApplySchedule(_settings.ScheduleEnabled, _settings.ScheduleTime, AppendLog);

            if (showMessage)
            {
                // A failed schedule call is reported only when scheduling is enabled. With
                // scheduling off, a save always shows the success message.
                if (!_settings.ScheduleEnabled || schedOk)
                    MessageBox.Show(this, "تم حفظ الإعدادات بنجاح.", "حفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(this, "تم حفظ الإعدادات، لكن تعذّر ضبط الجدولة التلقائية.\nراجع تبويب \"التشغيل والسجل\" للتفاصيل وطرق الحل المقترحة.",
                        "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ============================================================
        //                         أدوات مساعدة
        // ============================================================
        private void BrowseFolder(TextBox target, bool refreshAccessList = false)
        {
            using var fbd = new FolderBrowserDialog();
            // The dialog opens at the current path only when that folder still exists.
            if (!string.IsNullOrWhiteSpace(target.Text) && Directory.Exists(target.Text))
                fbd.SelectedPath = target.Text;

            if (fbd.ShowDialog(this) == DialogResult.OK)
            {
                target.Text = fbd.SelectedPath;
                if (refreshAccessList) RefreshAccessFilesList();
            }
        }

        private void BrowseExecutable(TextBox target)
        {
            // The first filter shows .exe files. The second allows any file, for an rclone binary
            // with another extension.
            using var ofd = new OpenFileDialog { Filter = "ملفات تنفيذية (*.exe)|*.exe|كل الملفات (*.*)|*.*" };
            if (ofd.ShowDialog(this) == DialogResult.OK)
                target.Text = ofd.FileName;
        }

        /// <summary>
        /// Clears first, so a missing or empty folder path leaves an empty list. The folder scan
        /// itself is left to the Access service, and only file names are shown.
        /// </summary>
        private void RefreshAccessFilesList()
        {
            _lstAccessFiles.Items.Clear();
            if (!Directory.Exists(_txtAccessFolder.Text)) return;
            foreach (var file in _accessService.GetAccessFiles(_txtAccessFolder.Text))
                _lstAccessFiles.Items.Add(Path.GetFileName(file));
        }

        /// <summary>
        /// Success means the service call finished without throwing. Any exception's message is
        /// shown as the failure reason.
        /// </summary>
        private async Task TestConnectionAsync()
        {
            SetBusy(true, "جارٍ اختبار الاتصال...");
            try
            {
                await _sqlService.TestConnectionAsync(_txtConnectionString.Text.Trim());
                MessageBox.Show(this, "تم الاتصال بنجاح ✔", "اختبار الاتصال", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "فشل الاتصال:\n" + ex.Message, "اختبار الاتصال", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false, "جاهز"); }
        }

        private async Task LoadDatabasesAsync()
        {
            SetBusy(true, "جارٍ تحميل قائمة القواعد...");
            try
            {
                // The system-database checkbox is read at the time of the call. Changing it needs
                // another load to take effect.
                var dbs = await _sqlService.GetDatabaseNamesAsync(_txtConnectionString.Text.Trim(), _chkIncludeSystemDb.Checked);
                _clbDatabases.Items.Clear();
                // Items are re-checked from the saved selection, not from ticks currently in the
                // list. For example, a database ticked but not yet saved comes back unticked after
                // a reload.
                foreach (var db in dbs) _clbDatabases.Items.Add(db, _settings.SelectedDatabases.Contains(db));
                AppendLog($"تم تحميل {dbs.Count} قاعدة بيانات.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "تعذّر تحميل قائمة القواعد:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false, "جاهز"); }
        }

        /// <summary>
        /// Asks the server for its default backup folder and puts the result in the staging box.
        /// Nothing is saved until the settings are saved, and an empty answer leaves the box
        /// unchanged.
        /// </summary>
        private async Task UseSqlDefaultStagingAsync()
        {
            if (string.IsNullOrWhiteSpace(_txtConnectionString.Text))
            {
                MessageBox.Show(this, "أدخل سلسلة اتصال SQL Server أولاً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true, "جارٍ استرجاع مسار SQL الافتراضي...");
            try
            {
                var path = await _sqlService.GetDefaultBackupDirectoryAsync(_txtConnectionString.Text.Trim());
                if (!string.IsNullOrWhiteSpace(path))
                {
                    _txtStagingPath.Text = path;
                    AppendLog("تم استخدام مسار SQL الافتراضي كمجلد تجهيز: " + path);
                    MessageBox.Show(this,
                        "تم تعيين المسار: " + path + "\n\nملاحظة: هذا المسار قد يكون محمياً بصلاحيات النظام، فقد تحتاج لتشغيل هذا البرنامج\nكمسؤول (Run as Administrator) حتى يستطيع قراءة الملفات منه لاحقاً وتوزيعها.",
                        "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                    MessageBox.Show(this, "تعذّر تحديد المسار الافتراضي من السيرفر.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطأ أثناء الاسترجاع:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false, "جاهز"); }
        }

        /// <summary>
        /// Creates the folder if it is missing, then asks the permission helper to grant full
        /// control. The helper's boolean decides between the success text and the warning.
        /// Exceptions from creating the folder are shown as errors.
        /// </summary>
        private void FixStagingPermissions()
        {
            var folder = _txtStagingPath.Text.Trim();
            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show(this, "حدد مسار مجلد التجهيز أولاً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                Directory.CreateDirectory(folder);
                bool ok = FolderPermissionHelper.EnsureFolderWithUserAndServicesFullControl(folder);
                MessageBox.Show(this,
                    ok ? "تم منح صلاحية الكتابة الكاملة لهذا المجلد بنجاح." : "تعذّر ضبط الصلاحيات تلقائياً - راجع السجل بالأسفل.",
                    "إصلاح الصلاحيات", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "تعذّر إنشاء/إصلاح المجلد:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdatePinStatusLabel()
        {
            // The PIN counts as set whenever a non-empty hash is stored. The remove button is
            // enabled only in that state.
            bool pinSet = !string.IsNullOrEmpty(_settings.SettingsPinHash);
            _lblPinStatus.Text = pinSet
                ? "🔒 شاشة الإعدادات الكاملة محمية برمز وصول حالياً."
                : "🔓 شاشة الإعدادات الكاملة غير محمية حالياً - أي من يفتح البرنامج يستطيع الوصول إليها.";
            _lblPinStatus.ForeColor = pinSet ? ColorTranslator.FromHtml("#16A34A") : Warn;
            _btnRemovePin.Enabled = pinSet;
        }

        /// <summary>
        /// Reloads the settings from disk before writing the PIN, so the PIN is written onto the
        /// stored file. The other values still live in the controls and go back into `_settings` on
        /// the next SaveSettingsFromUi.
        /// </summary>
        private void SetPin()
        {
            _settings = SettingsService.Load();
            // The prompt receives the current hash. A null result means the user cancelled, and
            // nothing is written.
            var newPin = ChangePinForm.PromptChange(_settings.SettingsPinHash);
            if (newPin == null) return;

            // Only the hash is stored. The confirmation message reports just the number of
            // characters in the new PIN.
            _settings.SettingsPinHash = PinProtectionService.Hash(newPin);
            SettingsService.Save(_settings);
            UpdatePinStatusLabel();
            MessageBox.Show(this, $"تم حفظ رمز الوصول الجديد بنجاح ({newPin.Length} خانة). سيُطلب منك إدخاله في المرة القادمة\nالتي تُفتح فيها هذه الشاشة من شريط المهام.",
                "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Asks for confirmation. It then reloads the settings and stores an empty hash, which
        /// UpdatePinStatusLabel treats as unprotected.
        /// </summary>
        private void RemovePin()
        {
            if (MessageBox.Show(this, "هل تريد إزالة حماية رمز الوصول عن شاشة الإعدادات الكاملة؟", "تأكيد", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _settings = SettingsService.Load();
            _settings.SettingsPinHash = "";
            SettingsService.Save(_settings);
            UpdatePinStatusLabel();
        }

        private async Task RunBackupAsync()
        {
            // Saving first means the orchestrator and the checks below see exactly what the form
            // shows. It also re-applies the schedule and auto-start.
            SaveSettingsFromUi(showMessage: false);

            if (_settings.SourceType == DatabaseSourceType.SqlServer && string.IsNullOrWhiteSpace(_settings.SqlConnectionString))
            {
                MessageBox.Show(this, "يرجى إدخال سلسلة اتصال SQL Server أولاً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_settings.SourceType == DatabaseSourceType.Access && string.IsNullOrWhiteSpace(_settings.AccessFolderPath))
            {
                MessageBox.Show(this, "يرجى تحديد مجلد ملفات Access أولاً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // At least one of the four destinations must be enabled. For example, turning off
            // local and NAS while leaving cloud and server off stops here.
            if (!_settings.LocalEnabled && !_settings.OfflineEnabled && !_settings.CloudEnabled && !_settings.FtpEnabled)
            {
                MessageBox.Show(this, "يرجى تفعيل وجهة واحدة على الأقل من أماكن الحفظ الأربعة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Encryption with an empty passphrase is refused. The textbox is checked directly; it
            // holds the same text that was just saved in protected form.
            if (_settings.EncryptBackups && string.IsNullOrEmpty(_txtEncryptionPassphrase.Text))
            {
                MessageBox.Show(this, "فعّلت التشفير لكن لم تُدخل كلمة مرور. أدخلها في تبويب \"الحماية\".", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true, "جارٍ تنفيذ النسخ الاحتياطي...");
            // Jumps to the last tab, which BuildUi fills with the run controls.
            _tabs.SelectedIndex = _tabs.TabPages.Count - 1; // الانتقال إلى تبويب التشغيل
            _txtLog.Clear();
            _progressBar.Value = 0;

            var orchestrator = new BackupOrchestrator(_logger);
            // Progress<int> is created on the UI thread, so its callbacks run there and may set
            // the bar directly. Values are clamped to 0–100; for example, 120 shows as 100.
            var progress = new Progress<int>(p => _progressBar.Value = Math.Clamp(p, 0, 100));

            try
            {
                // The bar is set to 100 and success is reported only when the run finishes without
                // throwing. An exception is logged and shown instead.
                await orchestrator.RunFullBackupAsync(_settings, progress);
                _progressBar.Value = 100;
                MessageBox.Show(this, "اكتملت عملية النسخ الاحتياطي. راجع السجل للتفاصيل.", "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog("خطأ فادح: " + ex.Message);
                MessageBox.Show(this, "حدث خطأ أثناء النسخ الاحتياطي:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false, "جاهز"); }
        }

        /// <summary>
        /// Updates the status text and disables only the run, test-connection and load-databases
        /// buttons. The other buttons and tabs stay usable while busy.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _statusLabel.Text = status;
            _btnRunNow.Enabled = !busy;
            _btnTestConnection.Enabled = !busy;
            _btnLoadDatabases.Enabled = !busy;
            UseWaitCursor = busy;
        }

        private void AppendLog(string line)
        {
            // InvokeRequired is true on a non-UI thread. The call then runs on the UI thread
            // through a blocking Invoke before returning.
            if (_txtLog.InvokeRequired)
            {
                _txtLog.Invoke(new Action(() => AppendLogInternal(line)));
                return;
            }
            AppendLogInternal(line);
        }

        private void AppendLogInternal(string line) =>
            _txtLog.AppendText(line + Environment.NewLine);

        // ============================================================
        //                  منطق تبويب استرجاع النسخ
        // ============================================================
        private async Task RefreshHistoryAsync()
        {
            // Saves first so the listing uses the paths and credentials shown in the form. The
            // grid is then cleared and the chosen source is recorded for later downloads.
            SaveSettingsFromUi(showMessage: false);
            SetBusy(true, "جارٍ تحميل السجل...");
            _dgvHistory.Rows.Clear();
            _historyListedSource = _cmbHistorySource.SelectedIndex;

            try
            {
                List<BackupHistoryItem> items;
                // Index 0 and 1 list a local folder, 2 uses rclone, 3 the API, and any other index
                // the FTP family. Within the FTP branch the saved protocol picks SFTP or FTP/FTPS.
                switch (_cmbHistorySource.SelectedIndex)
                {
                    case 0:
                        items = _historyService.ListLocalFolder(_settings.LocalBackupPath);
                        break;
                    case 1:
                        items = _historyService.ListLocalFolder(_settings.OfflineBackupPath);
                        break;
                    case 2:
                        items = await new CloudUploadService().ListRemoteAsync(_settings.RclonePath, _settings.RcloneRemote, AppendLog);
                        break;
                    case 3:
                        var apiKeyPlain = CredentialProtector.Unprotect(_settings.ApiKeyProtected);
                        items = await new ApiUploadService().ListBackupsAsync(_settings.ApiBaseUrl, apiKeyPlain, AppendLog);
                        break;
                    default:
                        var ftpPasswordPlain = CredentialProtector.Unprotect(_settings.FtpPasswordProtected);
                        var ftp = new FtpUploadService();
                        items = _settings.FtpProtocol == FtpProtocolType.Sftp
                            ? ftp.ListRemoteSftp(_settings.FtpHost, _settings.FtpPort, _settings.FtpUsername, ftpPasswordPlain,
                                _settings.FtpRemoteFolder, AppendLog)
                            : ftp.ListRemoteFtp(_settings.FtpProtocol == FtpProtocolType.Ftps, _settings.FtpHost, _settings.FtpPort,
                                _settings.FtpUsername, ftpPasswordPlain, _settings.FtpUsePassiveMode,
                                _settings.FtpRemoteFolder, AppendLog);
                        break;
                }

                // Newest first. Rows without a timestamp sort last, because a null nullable date
                // compares lower than any value, and they show "-" as the date.
                foreach (var item in items.OrderByDescending(x => x.Timestamp))
                {
                    int idx = _dgvHistory.Rows.Add(item.RunFolder, item.FileName, FormatSize(item.SizeBytes), item.Timestamp?.ToString("yyyy-MM-dd HH:mm") ?? "-");
                    // The Tag keeps the full item, including RemotePath, so the download uses the
                    // original record and not the formatted cell text.
                    _dgvHistory.Rows[idx].Tag = item;
                }

                AppendLog($"تم تحميل {items.Count} نسخة من السجل.");
                // Zero items is reported the same way whether the destination is empty or could
                // not be reached; the log tells the two apart.
                if (items.Count == 0)
                    MessageBox.Show(this, "لا توجد نسخ في هذه الوجهة حتى الآن، أو تعذّر الوصول إليها - راجع السجل في تبويب \"التشغيل والسجل\".",
                        "لا نتائج", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "تعذّر تحميل السجل:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false, "جاهز"); }
        }

        /// <summary>
        /// Downloads the selected row to a chosen folder, using the backend the grid was filled
        /// from. A local or NAS row is a direct file copy. On success it offers to open Explorer
        /// with the file selected.
        /// </summary>
        private async Task DownloadSelectedHistoryItemAsync()
        {
            if (_dgvHistory.SelectedRows.Count == 0)
            {
                MessageBox.Show(this, "اختر نسخة من القائمة أولاً.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A row without a history item in its Tag ends the method silently.
            if (_dgvHistory.SelectedRows[0].Tag is not BackupHistoryItem selected) return;

            using var dlg = new FolderBrowserDialog { Description = "اختر المجلد لحفظ النسخة المُراد استرجاعها" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // The destination keeps the source file name. An existing file of that name is
            // overwritten in the local and NAS copy branch.
            string destPath = Path.Combine(dlg.SelectedPath, selected.FileName);

            SetBusy(true, "جارٍ تحميل النسخة...");
            try
            {
                bool ok = false;

                switch (_historyListedSource)
                {
                    case 0:
                    case 1:
                        File.Copy(selected.RemotePath, destPath, overwrite: true);
                        ok = true;
                        AppendLog("تم نسخ الملف إلى: " + destPath);
                        break;
                    case 2:
                        // rclone is given the chosen folder, not the full destination path, and
                        // the service writes the file there.
                        ok = await new CloudUploadService().DownloadFileAsync(_settings.RclonePath, selected.RemotePath, dlg.SelectedPath, AppendLog);
                        break;
                    case 3:
                    {
                        var apiKeyPlain = CredentialProtector.Unprotect(_settings.ApiKeyProtected);
                        ok = await new ApiUploadService().DownloadBackupAsync(_settings.ApiBaseUrl, apiKeyPlain, selected.RemotePath,
                            selected.FileName, destPath, AppendLog);
                        break;
                    }
                    default:
                    {
                        var ftpPasswordPlain = CredentialProtector.Unprotect(_settings.FtpPasswordProtected);
                        var ftp = new FtpUploadService();
                        ok = _settings.FtpProtocol == FtpProtocolType.Sftp
                            ? ftp.DownloadSftp(_settings.FtpHost, _settings.FtpPort, _settings.FtpUsername, ftpPasswordPlain,
                                selected.RemotePath, destPath, AppendLog)
                            : ftp.DownloadFtp(_settings.FtpProtocol == FtpProtocolType.Ftps, _settings.FtpHost, _settings.FtpPort,
                                _settings.FtpUsername, ftpPasswordPlain, _settings.FtpUsePassiveMode,
                                selected.RemotePath, destPath, AppendLog);
                        break;
                    }
                }

                if (ok)
                {
                    // Explorer opens only when the user answers Yes and the expected file exists
                    // at the destination path.
                    if (MessageBox.Show(this,
                            "تم تحميل النسخة بنجاح إلى:\n" + destPath + "\n\nلاستعادتها: فُك الضغط (.zip) وفك التشفير (.enc) إن وُجدا، ثم استخدم SQL Server\nManagement Studio لتنفيذ Restore Database من ملف .bak الناتج.\n\nهل تريد فتح المجلد الآن؟",
                            "تم التحميل", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                        && File.Exists(destPath))
                    {
                        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{destPath}\"");
                    }
                }
                else
                    MessageBox.Show(this, "تعذّر تحميل النسخة. راجع السجل في تبويب \"التشغيل والسجل\".", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "خطأ أثناء التحميل:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false, "جاهز"); }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or GB is reached, keeping at most one
        /// decimal. For example, 500 → "500 B", 1536 → "1.5 KB", 5,000,000,000 → "4.7 GB", and two
        /// terabytes show as "2048 GB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.#} {sizes[order]}";
        }

        /// <summary>
        /// Fixed instructions: install rclone, run rclone config once, turn on the provider's
        /// immutability or object-lock setting for the bucket or container, and enter the remote in
        /// the form's remote field.
        /// </summary>
        private void ShowCloudHelp()
        {
            MessageBox.Show(this,
                "لتفعيل نسخة سحابية غير قابلة للتعديل (Immutable):\n\n" +
                "1) ثبّت أداة rclone المجانية وحدد مسارها أعلاه.\n" +
                "2) شغّل الأمر التالي مرة واحدة من موجه الأوامر لإعداد الحساب السحابي:\n" +
                "   rclone config\n   (اختر مزوداً مثل Backblaze B2 أو Amazon S3 أو Azure Blob)\n" +
                "3) في إعدادات الـ Bucket / Container لدى المزود، فعّل خاصية:\n" +
                "   - Backblaze B2: Object Lock\n" +
                "   - Amazon S3: Object Lock (Compliance mode)\n" +
                "   - Azure Blob: Immutable storage policy\n" +
                "4) أدخل اسم الـ Remote الذي أعددته أعلاه، مثال:\n" +
                "   b2backup:my-bucket/backups\n\n" +
                "بعدها ستكون كل نسخة تُرفع من هذا البرنامج محمية تلقائياً من الحذف أو التعديل\n" +
                "حسب المدة التي حددتها في سياسة القفل لدى المزود.",
                "إعداد النسخة السحابية غير القابلة للتعديل", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

    }
}
