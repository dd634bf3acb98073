using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>
/// حل جذري لمشكلة الصلاحيات:
/// بدلاً من الاعتماد على تنفيذ الأوامر النصية (icacls) التي قد تفشل لأسباب كثيرة
/// (تسمية الحسابات المحلية بالعربية، الحاجة لرفع الصلاحيات، إلخ)،
/// نمنح مجموعة "Everyone" (SID ثابت = S-1-1-0) صلاحية التحكم الكاملة عبر API .NET مباشرة،
/// للمجلد نفسه وكل ما بداخله، وما ينشأ داخله مستقبلاً بالوراثة.
/// وعند رفض الوصول يُجرَّب icacls برفع الصلاحيات كحل احتياطي.
/// </summary>
public static class FolderPermissionHelper
{
    /// <summary>
    /// منح Everyone صلاحية التحكم الكاملة على المجلد (مع الوراثة) وينشئه إن لم يكن موجوداً.
    /// يرجع true عند النجاح.
    /// </summary>
    public static bool EnsureFolderWithEveryoneFullControl(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        try
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            var info = new DirectoryInfo(path);
            DirectorySecurity security = info.GetAccessControl();

            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null); // S-1-1-0
            var rule = new FileSystemAccessRule(
                everyone,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            security.AddAccessRule(rule);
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
                Arguments = $"\"{argPath}\" /grant Everyone:(OI)(CI)F /T /C",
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
