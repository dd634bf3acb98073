using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>
/// حل جذري لمشكلة الصلاحيات:
/// بدلاً من الاعتماد على تنفيذ الأوامر النصية (icacls) التي قد تفشل لأسباب كثيرة
/// (تسمية الحسابات المحلية بالعربية، الحاجة لرفع الصلاحيات، إلخ)،
/// نمنح المستخدم الحالي وحسابات الخدمات (NT SERVICE\ALL SERVICES، ومنها حساب خدمة SQL Server) صلاحية التحكم الكاملة عبر API .NET مباشرة،
/// للمجلد نفسه وكل ما بداخله، وما ينشأ داخله مستقبلاً بالوراثة.
/// وعند رفض الوصول يُجرَّب icacls برفع الصلاحيات كحل احتياطي.
/// </summary>
public static class FolderPermissionHelper
{
    // لا Everyone: فلا يقرأ مستخدم محلي آخر النسخ غير المشفّرة ولا يستبدل ملفات البرنامج
    private static readonly SecurityIdentifier AllServices = new("S-1-5-80-0"); // NT SERVICE\ALL SERVICES

    /// <summary>
    /// منح المستخدم الحالي وحسابات الخدمات صلاحية التحكم الكاملة على المجلد (مع الوراثة) وينشئه إن لم يكن موجوداً.
    /// يرجع true عند النجاح.
    /// </summary>
    public static bool EnsureFolderWithUserAndServicesFullControl(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        try
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            var info = new DirectoryInfo(path);
            DirectorySecurity security = info.GetAccessControl();

            foreach (var grantee in new[] { WindowsIdentity.GetCurrent().User, AllServices })
            {
                var rule = new FileSystemAccessRule(
                    grantee,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);

                security.AddAccessRule(rule);
            }
            info.SetAccessControl(security);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return TryGrantViaElevatedIcacls(path);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGrantViaElevatedIcacls(string path)
    {
        try
        {
            if (path.Contains('"')) return false;
            var trailing = path.Length - path.TrimEnd('\\').Length;
            var argPath = path + new string('\\', trailing);

            var psi = new ProcessStartInfo
            {
                FileName = "icacls.exe",
                Arguments = $"\"{argPath}\" /grant *{WindowsIdentity.GetCurrent().User.Value}:(OI)(CI)F *{AllServices.Value}:(OI)(CI)F /T /C",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            p?.WaitForExit();
            return p != null && p.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }
}
