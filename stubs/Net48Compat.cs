// Stand-in: the .NET 6+ members that the program's files call and that net48 lacks
// (Application.SetHighDpiMode/HighDpiMode, TextBox.PlaceholderText, Math.Clamp,
// SHA256.HashData, Convert.ToHexString), given to net48 as C# 14 extension members.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    public static class Net48FormsCompat
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private const int EM_SETCUEBANNER = 0x1501;

        extension(Application)
        {
            // net48 takes its DPI awareness from the app manifest / config, not from code.
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox textBox)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(textBox);
                    Placeholders.Add(textBox, value);
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        textBox.HandleCreated += (_, _) => SendMessage(textBox.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                }
            }
        }
    }
}

namespace System
{
    public static class Net48SystemCompat
    {
        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes)
            {
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }
    }
}
