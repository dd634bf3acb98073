using System.Configuration;

namespace ERP.Desktop
{
    /// <summary>
    /// إعدادات البرنامج من ملف الإعدادات (App.config - appSettings).
    /// </summary>
    public static class AppConfig
    {
        /// <summary>عنوان سيرفر الترخيص والتجربة بصيغة Base64 (الافتراضي: http://localhost).</summary>
        public static string ApiBaseUrl => ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "aHR0cDovL2xvY2FsaG9zdA==";

        /// <summary>المفتاح العام للمورّد (RSA بصيغة XML) للتحقق من توقيع ملف الترخيص.</summary>
        public static string LicensePublicKey => ConfigurationManager.AppSettings["LicensePublicKey"] ?? "";
    }
}
