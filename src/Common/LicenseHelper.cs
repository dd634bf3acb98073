using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// ترخيص البرنامج: ملف محلي يحمل بيانات الترخيص (ProductKey, InvoiceNo, HWID, SupportExpiryUtc)
/// موقّعة من المورّد، يُتحقق منها بالمفتاح العام في ملف الإعدادات، ثم تُراجع حالتها مع سيرفر المورّد.
/// </summary>
public static class LicenseHelper
{
    public static string LicenseFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".bk_license.dat");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private class LicenseFile
    {
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    public static bool TryCheckLocalLicense(out JsonElement payload, out string reason)
    {
        payload = default;
        try
        {
            if (!File.Exists(LicenseFilePath)) { reason = "لا يوجد ملف ترخيص."; return false; }

            var file = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(LicenseFilePath));
            if (file == null) { reason = "ملف الترخيص تالف."; return false; }

            var publicKey = ERP.Desktop.AppConfig.LicensePublicKey;
            if (string.IsNullOrWhiteSpace(publicKey)) { reason = "لا يوجد مفتاح عام للتحقق من التوقيع."; return false; }

            var data = Convert.FromBase64String(file.Payload);
            using var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(publicKey);
            if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(file.Signature)))
            {
                reason = "توقيع الترخيص غير صالح.";
                return false;
            }

            using var doc = JsonDocument.Parse(data);
            payload = doc.RootElement.Clone();
            reason = "";
            return true;
        }
        catch (Exception ex)
        {
            reason = "تعذّر التحقق من الترخيص: " + ex.Message;
            return false;
        }
    }

    public static bool IsLicensedLocal(out JsonElement payload, out string reason)
    {
        if (!TryCheckLocalLicense(out payload, out reason)) return false;

        var hwid = payload.TryGetProperty("HWID", out var el) ? el.GetString() : null;
        if (!string.Equals(hwid, DeviceFingerprint.GetStableFingerprintSha256(), StringComparison.OrdinalIgnoreCase))
        {
            reason = "الترخيص مسجل لجهاز آخر.";
            return false;
        }
        return true;
    }

    /// <summary>حالة الترخيص لدى سيرفر المورّد؛ "Unknown" عند تعذّر الاتصال.</summary>
    public static async Task<(bool isOk, string status, string? reason)> CheckRemoteStatusAsync(string productKey, string invoiceNo)
    {
        try
        {
            var url = EncryptionHelper.Base64Decode(ERP.Desktop.AppConfig.ApiBaseUrl).TrimEnd('/') + "/api/license/status";
            var body = JsonSerializer.Serialize(new { ProductKey = productKey, InvoiceNo = invoiceNo, HWID = DeviceFingerprint.GetStableFingerprintSha256() });
            var res = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            if (!res.IsSuccessStatusCode) return (false, "Unknown", "HTTP " + (int)res.StatusCode);

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() ?? "Unknown" : "Unknown";
            var reason = doc.RootElement.TryGetProperty("reason", out var rs) ? rs.GetString() : null;
            return (status == "Active", status, reason);
        }
        catch (Exception ex)
        {
            return (false, "Unknown", ex.Message);
        }
    }

    public static void InvalidateLocalLicense()
    {
        try { File.Delete(LicenseFilePath); } catch { }
    }
}

public static class LicenseVerifier
{
    public static DateTime? GetSupportExpiryFromPayload(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("SupportExpiryUtc", out var el) &&
            el.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(el.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var expiry))
            return expiry;
        return null;
    }
}
