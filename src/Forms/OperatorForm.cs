/*
 * Operator window that lets a user run a backup on demand, set a daily schedule time and Windows
 * auto-start, and browse and download earlier backups from one of four sources. The constructor
 * loads settings, builds the controls, wires the button handlers, fills the schedule controls and
 * then routes logger output into the log box. The run, save and refresh handlers reload settings
 * before use, wrap their work in SetBusy and report failures in message boxes instead of
 * rethrowing. The history tab remembers which source produced the listed rows, so a later download
 * follows the same path as the listing. Log lines raised on other threads are passed to the UI
 * thread by AppendLog.
 */
using BackupApp.Models;
using BackupApp.Services;

namespace BackupApp;

/// <summary>
/// Operator-facing window: configure the schedule, run a backup manually,
/// watch progress/log and browse/download the history. Kept free of technical
/// settings (paths, FTP, SQL credentials...) which stay in the full admin
/// settings reachable from the header link.
/// </summary>
public class OperatorForm : Form
{
    /// <summary>
    /// Called by the header link; this form never builds the admin settings window itself.
    /// </summary>
    private readonly Action _openFullSettings;
    /// <summary>
    /// Shared with BackupOrchestrator during a run; its OnLog event is what fills the log box.
    /// </summary>
    private readonly AppLogger _logger;
    private readonly BackupHistoryService _historyService;
    /// <summary>
    /// Working copy of the settings, replaced by fresh loads in SaveSchedule, RunBackupAsync and
    /// RefreshHistoryAsync. DownloadSelectedAsync does not reload and uses whatever the last of
    /// those loads left here.
    /// </summary>
    private AppSettings _settings;

    private Button _btnRunNow = null!;
    private CheckBox _chkScheduleEnabled = null!;
    private DateTimePicker _dtpScheduleTime = null!;
    private CheckBox _chkAutoStart = null!;
    private Button _btnSaveSchedule = null!;
    private Label _lblNextRunInfo = null!;
    private ComboBox _cmbHistorySource = null!;
    /// <summary>
    /// Holds an index from 0 to 3 matching the combo items, set when a refresh starts. Download
    /// switches on this value and not on the current combo selection, so picking another source
    /// without refreshing cannot send a download to the wrong place. It is 0 until the first
    /// refresh.
    /// </summary>
    private int _historyListedSource; // المصدر الذي حُمّلت منه صفوف السجل المعروضة
    private Button _btnRefreshHistory = null!;
    private Button _btnDownloadSelected = null!;
    private DataGridView _dgvHistory = null!;
    private TextBox _txtLog = null!;
    private ProgressBar _progressBar = null!;
    private StatusStrip _statusStrip = null!;
    private ToolStripStatusLabel _statusLabel = null!;

    /// <summary>
    /// Palette used by the header, the cards, the run button and the grid headers.
    /// </summary>
    private static readonly Color Accent = ColorTranslator.FromHtml("#4F46E5");
    private static readonly Color PageBg = ColorTranslator.FromHtml("#F3F4F6");
    private static readonly Color CardBg = Color.White;
    private static readonly Color TextMuted = ColorTranslator.FromHtml("#6B7280");

    /// <summary>Builds a modern, styled button.</summary>
    private static Button MakeButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(16, 8, 16, 8),
        Margin = new Padding(6, 4, 6, 4),
        Font = new Font("Segoe UI", 9.5f),
        MinimumSize = new Size(0, 34)
    };

    /// <summary>
    /// The openFullSettings callback is stored and invoked only from the header link.
    /// </summary>
    public OperatorForm(Action openFullSettings)
    {
        _openFullSettings = openFullSettings;
        _logger = new AppLogger();
        _historyService = new BackupHistoryService();
        // Loaded once here to seed the schedule controls. Handlers later replace this copy with
        // fresh loads.
        _settings = SettingsService.Load();

        Text = "VELTATO SecureBackup - النسخ الاحتياطي";
        // RightToLeftLayout together with RightToLeft mirrors the whole form for Arabic text.
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Width = 760;
        Height = 720;
        MinimumSize = new Size(620, 520);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = PageBg;

        _btnRunNow = MakeButton("▶   نسخ احتياطي الآن");
        _btnSaveSchedule = MakeButton("حفظ الجدولة");
        _btnRefreshHistory = MakeButton("↻  تحديث القائمة");
        _btnDownloadSelected = MakeButton("⬇  تحميل النسخة المحددة...");

        _chkScheduleEnabled = new CheckBox { Text = "تشغيل نسخة احتياطية تلقائياً كل يوم الساعة:", AutoSize = true };
        _dtpScheduleTime = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90 };
        _chkAutoStart = new CheckBox { Text = "تشغيل البرنامج تلقائياً عند بدء تشغيل ويندوز (موصى به)", AutoSize = true };
        _lblNextRunInfo = new Label { AutoSize = true, ForeColor = TextMuted };

        _cmbHistorySource = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 260
        };
        // The item order fixes the indexes used by both switch statements: 0 local, 1 NAS or
        // external disk, 2 cloud, 3 company server. Reordering these items requires changing both
        // switches.
        _cmbHistorySource.Items.AddRange(new object[] { "محلي", "NAS / قرص خارجي", "السحابة", "سرفر الشركة" });
        // Starting at 0 keeps SelectedIndex from being -1. In both switches, -1 would fall into
        // the company-server default branch.
        _cmbHistorySource.SelectedIndex = 0;

        // Columns are added by hand in BuildHistoryTab. Read-only, single full-row selection lets
        // DownloadSelectedAsync rely on SelectedRows[0] as the one chosen backup.
        _dgvHistory = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            RightToLeft = RightToLeft.Yes
        };

        _txtLog = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Height = 140,
            Font = new Font("Consolas", 9f),
            BackColor = Color.White
        };

        // Keeps the default 0 to 100 range, which is why progress reports are clamped before being
        // assigned.
        _progressBar = new ProgressBar { Height = 18 };
        _statusStrip = new StatusStrip();
        _statusLabel = new ToolStripStatusLabel("جاهز");

        // The controls must exist and be laid out before LoadIntoUi writes values into them.
        BuildUi();
        WireEvents();
        LoadIntoUi();
        // Subscribed last, once _txtLog is in place. The logger may raise this from a background
        // thread, which AppendLog handles.
        _logger.OnLog += line => AppendLog(line);
    }

    private void BuildUi()
    {
        // ---- header bar ----
        Panel header = new() { Dock = DockStyle.Top, Height = 60, BackColor = Accent };
        Label lblTitle = new()
        {
            Text = "🛡️  VELTATO SecureBackup",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(18, 9)
        };
        Label lblSub = new()
        {
            Text = "تشغيل النسخ الاحتياطي والاستعادة",
            ForeColor = Color.FromArgb(230, 230, 255),
            Font = new Font("Segoe UI", 8.5f),
            AutoSize = true,
            Location = new Point(20, 36)
        };
        LinkLabel linkSettings = new()
        {
            Text = "⚙ الإعدادات الكاملة (للمسؤول)",
            AutoSize = true,
            LinkColor = Color.White,
            VisitedLinkColor = Color.White,
            ActiveLinkColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Underline),
            Dock = DockStyle.Right,
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 22, 20, 0)
        };
        // The link only hands control to the callback; closing or hiding this window is left to
        // the caller.
        linkSettings.Click += (_, _) => _openFullSettings();
        header.Controls.Add(lblTitle);
        header.Controls.Add(lblSub);
        header.Controls.Add(linkSettings);
        Controls.Add(header);

        // ---- tabs ----
        TabControl tabs = new()
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f)
        };
        TabPage pageRun = new("▶️ التشغيل والجدولة") { BackColor = PageBg, Padding = new Padding(14) };
        TabPage pageHistory = new("📜 السجل والاسترجاع") { BackColor = PageBg, Padding = new Padding(14) };

        BuildRunTab(pageRun);
        BuildHistoryTab(pageHistory);

        tabs.TabPages.Add(pageRun);
        tabs.TabPages.Add(pageHistory);
        Controls.Add(tabs);
        // BringToFront puts the tab control at the top of the z-order, so docking lays it out
        // after the header and status strip and it fills only the space they leave.
        tabs.BringToFront();

        // ---- status bar ----
        _statusStrip.Items.Add(_statusLabel);
        // A StatusStrip docks to the bottom by default, under the tab control.
        Controls.Add(_statusStrip);
    }

    /// <summary>Card-style group box used across the window (white panel with a
    /// soft accent title), giving a clean modern look instead of plain boxes.</summary>
    private GroupBox MakeCard(string title) => new()
    {
        Text = title,
        AutoSize = true,
        Dock = DockStyle.Top,
        Padding = new Padding(14, 18, 14, 14),
        Margin = new Padding(0, 0, 0, 16),
        ForeColor = Accent,
        Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        BackColor = CardBg
    };

    /// <summary>
    /// Builds the run tab: run-now card, schedule card, progress bar and log box, stacked one per
    /// row in a single-column TableLayoutPanel.
    /// </summary>
    private void BuildRunTab(TabPage tab)
    {
        // TableLayoutPanel (AutoScroll) stacks the cards in a single column.
        TableLayoutPanel t = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoScroll = true
        };
        tab.Controls.Add(t);

        // "Run now" card — the primary action, given the most visual weight.
        _btnRunNow.FlatStyle = FlatStyle.Flat;
        _btnRunNow.BackColor = Accent;
        _btnRunNow.ForeColor = Color.White;
        _btnRunNow.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _btnRunNow.Padding = new Padding(22, 10, 22, 10);
        _btnRunNow.MinimumSize = new Size(240, 46);
        _btnRunNow.FlatAppearance.BorderSize = 0;
        _btnRunNow.Cursor = Cursors.Hand;
        FlowLayoutPanel runRow = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        runRow.Controls.Add(_btnRunNow);
        GroupBox gbRun = MakeCard("تشغيل فوري");
        gbRun.Controls.Add(runRow);
        t.Controls.Add(gbRun);

        FlowLayoutPanel scheduleRow = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 4, 0, 10) };
        scheduleRow.Controls.Add(_chkScheduleEnabled);
        scheduleRow.Controls.Add(_dtpScheduleTime);

        FlowLayoutPanel checkboxesRow = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 4, 0, 10) };
        checkboxesRow.Controls.Add(_chkAutoStart);

        FlowLayoutPanel saveRow = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        saveRow.Controls.Add(_btnSaveSchedule);

        GroupBox gbSchedule = MakeCard("الجدولة التلقائية اليومية");
        // Docked rows are added in reverse visual order. With Dock Top, the control added last is
        // docked first and ends up highest, so the time row sits above the auto-start row and the
        // save button at the bottom.
        gbSchedule.Controls.Add(saveRow);
        gbSchedule.Controls.Add(_lblNextRunInfo);
        gbSchedule.Controls.Add(checkboxesRow);
        gbSchedule.Controls.Add(scheduleRow);
        t.Controls.Add(gbSchedule);

        _progressBar.Dock = DockStyle.Top;
        t.Controls.Add(_progressBar);

        Label lblLog = new() { Text = "السجل:", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 10, 0, 4) };
        t.Controls.Add(lblLog);

        _txtLog.Dock = DockStyle.Top;
        t.Controls.Add(_txtLog);
    }

    /// <summary>
    /// Builds the history tab: a source-and-actions card above a results card that holds the grid.
    /// </summary>
    private void BuildHistoryTab(TabPage tab)
    {
        // Two rows: the source/controls card keeps its natural height, the
        // results card takes the remaining space.
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        // The first row sizes to the controls card. The second row takes 100 percent of what is
        // left, so the grid grows with the window.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tab.Controls.Add(layout);

        FlowLayoutPanel controlsRow = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        controlsRow.Controls.Add(new Label { Text = "عرض من:", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        controlsRow.Controls.Add(_cmbHistorySource);
        controlsRow.Controls.Add(_btnRefreshHistory);
        controlsRow.Controls.Add(_btnDownloadSelected);
        GroupBox gbSource = MakeCard("سجل النسخ الاحتياطية");
        gbSource.Dock = DockStyle.Fill;
        gbSource.Controls.Add(controlsRow);
        layout.Controls.Add(gbSource, 0, 0);

        // Column order must match the positional values passed to Rows.Add in RefreshHistoryAsync:
        // folder, file name, size, date.
        _dgvHistory.Columns.Add("colRun", "المجلد / الجلسة");
        _dgvHistory.Columns.Add("colFile", "اسم الملف");
        _dgvHistory.Columns.Add("colSize", "الحجم");
        _dgvHistory.Columns.Add("colDate", "التاريخ والوقت");
        // Fill weights are relative and only apply with Fill mode. These add up to 100, so for
        // example the file column gets about 35 percent of the width.
        _dgvHistory.Columns["colRun"]!.FillWeight = 30;
        _dgvHistory.Columns["colFile"]!.FillWeight = 35;
        _dgvHistory.Columns["colSize"]!.FillWeight = 15;
        _dgvHistory.Columns["colDate"]!.FillWeight = 20;
        _dgvHistory.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _dgvHistory.ColumnHeadersDefaultCellStyle.BackColor = Accent;
        _dgvHistory.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _dgvHistory.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        // Without this, visual styles override the header colours set above and the accent
        // background does not show.
        _dgvHistory.EnableHeadersVisualStyles = false;
        _dgvHistory.ColumnHeadersHeight = 32;
        _dgvHistory.RowTemplate.Height = 26;
        _dgvHistory.AlternatingRowsDefaultCellStyle.BackColor = ColorTranslator.FromHtml("#F9FAFB");

        Panel gridHost = new() { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        gridHost.Controls.Add(_dgvHistory);
        GroupBox gbHistory = MakeCard("النتائج");
        gbHistory.Dock = DockStyle.Fill;
        gbHistory.Controls.Add(gridHost);
        layout.Controls.Add(gbHistory, 0, 1);
    }

    /// <summary>
    /// The async lambdas return void to the event, so each target method catches its own exceptions
    /// inside try blocks. The save button is synchronous.
    /// </summary>
    private void WireEvents()
    {
        _btnRunNow.Click += async (_, _) => await RunBackupAsync();
        _btnSaveSchedule.Click += (_, _) => SaveSchedule();
        _btnRefreshHistory.Click += async (_, _) => await RefreshHistoryAsync();
        _btnDownloadSelected.Click += async (_, _) => await DownloadSelectedAsync();
    }

    private void LoadIntoUi()
    {
        _chkScheduleEnabled.Checked = _settings.ScheduleEnabled;
        // If the stored time does not parse, the picker keeps its current value. For example,
        // "02:30" becomes today at 02:30, and only HH:mm is shown.
        if (TimeSpan.TryParse(_settings.ScheduleTime, out TimeSpan t))
            _dtpScheduleTime.Value = DateTime.Today.Add(t);
        // Auto-start state is read from AutoStartService, not from the settings file.
        _chkAutoStart.Checked = AutoStartService.IsEnabled();
        UpdateNextRunLabel();
    }

    /// <summary>
    /// Shows one of three messages: schedule off, already run today, or next run pending.
    /// </summary>
    private void UpdateNextRunLabel()
    {
        if (!_settings.ScheduleEnabled)
        {
            _lblNextRunInfo.Text = "الجدولة التلقائية غير مفعّلة حالياً.";
            return;
        }
        // Compares against today formatted as yyyy-MM-dd, so the stored date must use the same
        // format. The empty value written by SaveSchedule never matches, so the pending message is
        // shown.
        bool doneToday = _settings.LastScheduledRunDate == DateTime.Now.ToString("yyyy-MM-dd");
        _lblNextRunInfo.Text = doneToday
            ? $"✔ تم تنفيذ نسخة اليوم بالفعل. النسخة القادمة: غداً الساعة {_settings.ScheduleTime}."
            : $"⏰ النسخة القادمة: اليوم/غداً الساعة {_settings.ScheduleTime} (يعمل تلقائياً طالما البرنامج مقيم في شريط المهام).";
    }

    private void SaveSchedule()
    {
        // Reloads before editing, so fields changed elsewhere since this window loaded are not
        // written back from a stale copy. Only the schedule fields are changed before saving.
        _settings = SettingsService.Load();
        bool wasEnabled = _settings.ScheduleEnabled;
        string wasTime = _settings.ScheduleTime;
        _settings.ScheduleEnabled = _chkScheduleEnabled.Checked;
        // Produces 24-hour text, for example 2:30 PM becomes "14:30". This is the same form
        // LoadIntoUi parses back with TimeSpan.TryParse.
        _settings.ScheduleTime = _dtpScheduleTime.Value.ToString("HH:mm");
        // If the state or the time changed, allow the schedule to fire again today.
        if (wasEnabled != _settings.ScheduleEnabled || wasTime != _settings.ScheduleTime)
            _settings.LastScheduledRunDate = "";
        // Settings are persisted before auto-start and the schedule are applied, so ApplySchedule
        // runs against the saved state.
        SettingsService.Save(_settings);
        AutoStartService.SetEnabled(_chkAutoStart.Checked);
        var schedule = new ScheduleService();
        // ApplySchedule writes its own messages into the log box through AppendLog.
        schedule.ApplySchedule(_settings.ScheduleEnabled, _settings.ScheduleTime, AppendLog);
        UpdateNextRunLabel();
        MessageBox.Show(this, "تم حفظ إعدادات الجدولة.", "حفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runs a full backup with the latest saved settings, showing progress and the log live.
    /// </summary>
    private async Task RunBackupAsync()
    {
        SetBusy(true, "جارٍ تنفيذ النسخ الاحتياطي...");
        // The log box is cleared, so it only shows the current run.
        _txtLog.Clear();
        _progressBar.Value = 0;
        _settings = SettingsService.Load();
        var orchestrator = new BackupOrchestrator(_logger);
        // A Progress<int> created on the UI thread posts its callbacks back to that thread. Values
        // are clamped to the bar range, for example 120 becomes 100 and -5 becomes 0.
        var progress = new Progress<int>(p => _progressBar.Value = Math.Clamp(p, 0, 100));
        try
        {
            await orchestrator.RunFullBackupAsync(_settings, progress);
            // Forces a full bar on success, whatever the last reported value was.
            _progressBar.Value = 100;
            MessageBox.Show(this, "اكتملت عملية النسخ الاحتياطي.", "تم",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The failure goes to both the log and a dialog and is not rethrown, so finally still
            // clears the busy state.
            AppendLog("خطأ فادح: " + ex.Message);
            MessageBox.Show(this, "حدث خطأ أثناء النسخ الاحتياطي:\n" + ex.Message, "خطأ",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, "جاهز");
        }
    }

    /// <summary>
    /// Lists backups from the selected source into the grid, newest first.
    /// </summary>
    private async Task RefreshHistoryAsync()
    {
        _settings = SettingsService.Load();
        SetBusy(true, "جارٍ تحميل السجل...");
        // Rows are cleared and the source index recorded before loading. If loading fails, the
        // grid stays empty while _historyListedSource already points at the new source.
        _dgvHistory.Rows.Clear();
        _historyListedSource = _cmbHistorySource.SelectedIndex;
        try
        {
            List<BackupHistoryItem> items;
            switch (_cmbHistorySource.SelectedIndex)
            {
                case 0:
                    items = _historyService.ListLocalFolder(_settings.LocalBackupPath);
                    break;
                case 1:
                    items = _historyService.ListLocalFolder(_settings.OfflineBackupPath);
                    break;
                case 2:
                    items = await new CloudUploadService()
                        .ListRemoteAsync(_settings.RclonePath, _settings.RcloneRemote, AppendLog);
                    break;
                default:
                    // Company server: the API service is used only when the destination is enabled
                    // and its protocol is Api. Otherwise an enabled destination is listed over
                    // SFTP or FTP/FTPS, and a disabled one yields an empty list plus a log line.
                    if (_settings.FtpEnabled && _settings.FtpProtocol == FtpProtocolType.Api)
                    {
                        // The stored key is unprotected only here, just before the call that needs
                        // it.
                        string apiKey = CredentialProtector.Unprotect(_settings.ApiKeyProtected);
                        items = await new ApiUploadService()
                            .ListBackupsAsync(_settings.ApiBaseUrl, apiKey, AppendLog);
                    }
                    else if (_settings.FtpEnabled)
                    {
                        string pwd = CredentialProtector.Unprotect(_settings.FtpPasswordProtected);
                        var svc = new FtpUploadService();
                        // For non-SFTP protocols, the first argument says whether FTPS is used;
                        // false means plain FTP.
                        items = _settings.FtpProtocol == FtpProtocolType.Sftp
                            ? svc.ListRemoteSftp(_settings.FtpHost, _settings.FtpPort, _settings.FtpUsername, pwd,
                                _settings.FtpRemoteFolder, AppendLog)
                            : svc.ListRemoteFtp(_settings.FtpProtocol == FtpProtocolType.Ftps, _settings.FtpHost,
                                _settings.FtpPort, _settings.FtpUsername, pwd, _settings.FtpUsePassiveMode,
                                _settings.FtpRemoteFolder, AppendLog);
                    }
                    else
                    {
                        items = new List<BackupHistoryItem>();
                        AppendLog("وجهة سرفر الشركة غير مفعّلة حالياً.");
                    }
                    break;
            }

            // Sorts newest first. Items with no timestamp compare lowest, so they come last and
            // show "-" in the date column.
            foreach (var item in items.OrderByDescending(x => x.Timestamp))
            {
                int row = _dgvHistory.Rows.Add(item.RunFolder, item.FileName, FormatSize(item.SizeBytes),
                    item.Timestamp?.ToString("yyyy-MM-dd HH:mm") ?? "-");
                // The item is kept in the row Tag; DownloadSelectedAsync reads it back to know
                // what to fetch.
                _dgvHistory.Rows[row].Tag = item;
            }
            AppendLog($"تم تحميل {items.Count} نسخة من السجل.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "تعذّر تحميل السجل:\n" + ex.Message, "خطأ",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, "جاهز");
        }
    }

    /// <summary>
    /// Copies or downloads the selected backup into a folder the user picks, using the service of
    /// the source the rows were listed from.
    /// </summary>
    private async Task DownloadSelectedAsync()
    {
        if (_dgvHistory.SelectedRows.Count == 0)
        {
            MessageBox.Show(this, "اختر نسخة من القائمة أولاً.", "تنبيه",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A selected row without a BackupHistoryItem in its Tag is ignored without a message.
        if (_dgvHistory.SelectedRows[0].Tag is not BackupHistoryItem item) return;

        using var dlg = new FolderBrowserDialog
        {
            Description = "اختر المجلد لحفظ النسخة المُراد استرجاعها"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The target is the chosen folder plus the item's file name. The same path is used for the
        // copy, the API and FTP/SFTP downloads and the later existence check.
        string destPath = Path.Combine(dlg.SelectedPath, item.FileName);
        SetBusy(true, "جارٍ تحميل النسخة...");
        try
        {
            bool ok;
            switch (_historyListedSource)
            {
                case 0:
                case 1:
                    // For local and NAS items, RemotePath is a plain file path. An existing file
                    // at the target is overwritten, and copy errors reach the catch below.
                    File.Copy(item.RemotePath, destPath, overwrite: true);
                    ok = true;
                    AppendLog("تم نسخ الملف إلى: " + destPath);
                    break;
                case 2:
                    // The cloud download receives the folder rather than destPath, so the saved
                    // file name is decided by that service.
                    ok = await new CloudUploadService()
                        .DownloadFileAsync(_settings.RclonePath, item.RemotePath, dlg.SelectedPath, AppendLog);
                    break;
                default:
                    // The protocol is read from _settings as last loaded. Unlike the refresh, this
                    // branch does not check FtpEnabled.
                    if (_settings.FtpProtocol == FtpProtocolType.Api)
                    {
                        string apiKey = CredentialProtector.Unprotect(_settings.ApiKeyProtected);
                        ok = await new ApiUploadService()
                            .DownloadBackupAsync(_settings.ApiBaseUrl, apiKey, item.RemotePath, item.FileName,
                                destPath, AppendLog);
                    }
                    else
                    {
                        string pwd = CredentialProtector.Unprotect(_settings.FtpPasswordProtected);
                        var svc = new FtpUploadService();
                        ok = _settings.FtpProtocol == FtpProtocolType.Sftp
                            ? svc.DownloadSftp(_settings.FtpHost, _settings.FtpPort, _settings.FtpUsername, pwd,
                                item.RemotePath, destPath, AppendLog)
                            : svc.DownloadFtp(_settings.FtpProtocol == FtpProtocolType.Ftps, _settings.FtpHost,
                                _settings.FtpPort, _settings.FtpUsername, pwd, _settings.FtpUsePassiveMode,
                                item.RemotePath, destPath, AppendLog);
                    }
                    break;
            }

            if (ok)
            {
                // The folder opens only if the user answers Yes and a file exists at destPath,
                // which a cloud download may have saved under another name.
                if (MessageBox.Show(this, "تم تحميل النسخة بنجاح إلى:\n" + destPath + "\n\nهل تريد فتح المجلد الآن؟",
                        "تم التحميل", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                    && File.Exists(destPath))
                {
                    // The /select switch opens the folder with the downloaded file highlighted.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{destPath}\"");
                }
            }
            else
            {
                MessageBox.Show(this, "تعذّر تحميل النسخة. راجع السجل.", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "خطأ أثناء التحميل:\n" + ex.Message, "خطأ",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, "جاهز");
        }
    }

    /// <summary>
    /// Disables run, refresh and download while work is in progress. The save button stays enabled.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        _statusLabel.Text = status;
        _btnRunNow.Enabled = !busy;
        _btnRefreshHistory.Enabled = !busy;
        _btnDownloadSelected.Enabled = !busy;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Invoke is synchronous, so a background caller waits until its line is appended, which keeps
    /// lines in order.
    /// </summary>
    private void AppendLog(string line)
    {
        if (_txtLog.InvokeRequired)
        {
            _txtLog.Invoke(new Action(() => AppendLogInternal(line)));
            return;
        }
        AppendLogInternal(line);
    }

    private void AppendLogInternal(string line)
        => _txtLog.AppendText(line + Environment.NewLine);

    /// <summary>
    /// Scales by 1024 until the value is under 1024 or GB is reached. For example, 1536 gives "1.5
    /// KB", 1000 stays "1000 B", and 2 TB shows as "2048 GB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double size = bytes;
        int u = 0;
        // For 5368709120 bytes, three divisions give 5 with u = 3, so the result is "5 GB". At
        // most one decimal place is kept.
        while (size >= 1024 && u < units.Length - 1) { size /= 1024; u++; }
        return $"{size:0.#} {units[u]}";
    }
}
