using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.NetworkInformation; // للتحقق من الاتصال بالإنترنت

public class TrialManager
{
    private const string RegistryRoot = @"Software\veltato\bkapp";
    private const string RegistryValueName = "InstallCompleted";

    private readonly string LocalFilePath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
     ".bk_tral.dat");

    private readonly HttpClient _http = new();

    public TrialRegistration? CurrentTrial { get; set; }

    public TrialManager()
    {
        EnsureLocalFolder();
        LoadLocalTrial();
    }

    private void EnsureLocalFolder()
    {
        var dir = Path.GetDirectoryName(LocalFilePath);
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir!);
    }

    private bool IsInstallMarkerPresent()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryRoot, false);
            if (key == null) return false;
            var value = key.GetValue(RegistryValueName);
            return value != null && value.ToString() == "1";
        }
        catch
        {
            return false;
        }
    }

    private void SetInstallMarker()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryRoot);
            key.SetValue(RegistryValueName, "1", RegistryValueKind.String);
        }
        catch { }
    }

    private void LoadLocalTrial()
    {
        if (!File.Exists(LocalFilePath))
        {
            CurrentTrial = null;
            return;
        }

        try
        {
            var encrypted = File.ReadAllBytes(LocalFilePath);
            var jsonBytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(jsonBytes);
            CurrentTrial = JsonSerializer.Deserialize<TrialRegistration>(json);
        }
        catch
        {
            CurrentTrial = null;
        }
    }

    public void SaveLocalTrial()
    {
        if (CurrentTrial == null) return;

        var json = JsonSerializer.Serialize(CurrentTrial);
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(LocalFilePath, encrypted);
    }

    private void CreateLocalInstallRecord(int defaultDays = 30)
    {
        CurrentTrial = new TrialRegistration
        {
            MachineFingerprint = DeviceFingerprint.GetStableFingerprintSha256(),
            InstalledAtUtc = DateTime.UtcNow,
            TrialStartUtc = DateTime.UtcNow,
            TrialDays = defaultDays,
            IsActive = true,
            IsExtendedCount = 0,
            CreatedAtUtc = DateTime.UtcNow
        };
        SaveLocalTrial();
        SetInstallMarker();
    }

    public void InitializeOnStartIfNeeded(int defaultTrialDays = 30)
    {
        // إذا كان الملف موجوداً نحملّه، لكن إذا التطبيق حُفظ في المسجل ولم يكن موجوداً يعتبر محذوفاً
        if (File.Exists(LocalFilePath))
        {
            LoadLocalTrial();
        }

        // إذا لم يوجد marker في المسجل => تثبيت جديد أو حذف مزدوج -> إنشاء سجل جديد
        if (!IsInstallMarkerPresent())
        {
            CreateLocalInstallRecord(defaultTrialDays);
        }
        else
        {
            // marker موجود (التطبيق تم تثبيته سابقًا)
            CurrentTrial = null;
        }
    }

    /// <summary>
    /// يتحقق من حالة التجربة باستخدام بيانات محلية فقط.
    /// Tuple: (isValid, remainingDays)
    /// </summary>
    public (bool IsValid, int RemainingDays) CheckLocalTrial()
    {
        if (CurrentTrial == null || !CurrentTrial.IsActive ||
            CurrentTrial.TrialStartUtc == null || CurrentTrial.TrialDays == null)
        {
            return (false, 0);
        }

        var expiryDate = CurrentTrial.TrialStartUtc.Value.AddDays(CurrentTrial.TrialDays.Value);
        var remaining = (int)Math.Ceiling((expiryDate - DateTime.UtcNow).TotalDays);
        return (remaining > 0, Math.Max(0, remaining));
    }

    public bool IsTrialValid() => CheckLocalTrial().IsValid;

    public int RemainingDays() => CheckLocalTrial().RemainingDays;

    /// <summary>
    /// مزامنة مع السيرفر (لا يُستدعى إذا لا يوجد إنترنت).
    /// </summary>
    public async Task SyncWithServerAsync()
    {
        if (CurrentTrial == null) return;

        var payload = JsonSerializer.Serialize(new
        {
            CurrentTrial.MachineFingerprint,
            CurrentTrial.CustomerId,
            CurrentTrial.CustomerName,
            CurrentTrial.CustomerMobile,
            CurrentTrial.Email,
            CurrentTrial.InstalledAtUtc,
            CurrentTrial.TrialDays,
            CurrentTrial.IsExtendedCount,
            CurrentTrial.ServerRecordId
        });

        try
        {
            var url = EncryptionHelper.Base64Decode(ERP.Desktop.AppConfig.ApiBaseUrl) + "/api/install/register";

            var res = await _http.PostAsync(
               url,
              new StringContent(payload, Encoding.UTF8, "application/json")
                );

            if (!res.IsSuccessStatusCode) return;

            var json = await res.Content.ReadAsStringAsync();
            var remote = JsonSerializer.Deserialize<TrialRegistration>(json);
            if (remote != null)
            {
                CurrentTrial = remote;
                SaveLocalTrial();
            }
        }
        catch
        {
            // فشل الاتصال بالسيرفر: نستخدم البيانات المحلية
        }
    }

    /// <summary>
    /// تحديد الحالة الحالية عند بدء التطبيق مع الحفاظ على Active بدون الاعتماد الصارم على الإنترنت.
    /// </summary>
    public async Task<TrialState> CheckTrialStartupAsync(bool trySyncWithServerIfActive = true)
    {
        // تهيئة أولية: إنشاء سجل (إذا اعتبرنا أن هذه أول تشغيل) أو تأكد من marker
        InitializeOnStartIfNeeded();

        // نقرأ الملف الآن (InitializeOnStartIfNeeded قد تكون أنشأت سجلاً جديداً)
        if (!File.Exists(LocalFilePath))
        {
            // إذا الملف مفقود لكن الـ marker موجود -> النسخة حُذفت (EndedByDeletion)
            if (IsInstallMarkerPresent())
                return TrialState.EndedByDeletion;

            // إذا لا يوجد Marker ولا ملف -> لا تجربة (احتياطياً)
            return TrialState.NoTrialData;
        }

        // تم إنشاء/تحميل الملف بنجاح -> الآن تحقق انتهاء التجربة محلياً
        LoadLocalTrial();
        if (CurrentTrial == null)
        {
            // ملف موجود لكن قراءته فشلت -> تعامل كنهاية تجربة
            return TrialState.Expired;
        }

        var (isValid, _) = CheckLocalTrial();
        if (!isValid)
        {
            // حاول مزامنة واحدة مع السيرفر، وقد يقوم بتحديث الحالة إن كانت الشبكة متاحة
            if (trySyncWithServerIfActive && await IsServerReachableAsync())
            {
                await SyncWithServerAsync();
                return CheckLocalTrial().IsValid ? TrialState.Active : TrialState.Expired;
            }
            return TrialState.Expired;
        }

        // isValid == true -> التجربة ما زالت صالحة => نرجع Active ونحاول مزامنة بالخلفية إن أمكن
        if (trySyncWithServerIfActive && await IsServerReachableAsync(timeoutMs: 3000))
        {
            // لا ننتظر المزامنة — نشغلها بالخلفية ولا نؤخر بدء التطبيق
            _ = SyncWithServerAsync();
        }

        return TrialState.Active;
    }

    public static bool HasInternet()
    {
        try
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> IsServerReachableAsync(int timeoutMs = 3000)
    {
        // تحقق سريع باستخدام HttpClient مع timeout قصير
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
            var url = EncryptionHelper.Base64Decode(ERP.Desktop.AppConfig.ApiBaseUrl);
            using var req = new HttpRequestMessage(HttpMethod.Get, url.TrimEnd('/') + "/ping");
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}

public class TrialRegistration
{
    // ID الداخلي (للقاعدة الدائمة)
    public long Id { get; set; }

    // GUID من السيرفر إذا كان موجوداً
    public string? ServerRecordId { get; set; } = null;

    // بصمة الجهاز
    public string MachineFingerprint { get; set; } = "";
    public string MachineIP { get; set; } = "";

    // بيانات العميل
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerMobile { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }

    // تواريخ
    public DateTime InstalledAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? TrialStartUtc { get; set; } = DateTime.UtcNow;
    public int? TrialDays { get; set; } = 30;

    // حالة
    public bool IsActive { get; set; } = true;
    public int? IsExtendedCount { get; set; } = 0;

    // توقيت إنشاء وتحديث السجل
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastServerCheckUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
