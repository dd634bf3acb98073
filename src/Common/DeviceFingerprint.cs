using System;
using System.Collections.Generic;
using System.Linq;
using System.Management; // Install via: Install-Package System.Management
using System.Security.Cryptography;
using System.Text;

public static partial class DeviceFingerprint
{
    public static string GetStableFingerprintSha256(string? salt = null)
    {
        // أفضل إشارات "ثابتة نسبيًا" على Windows داخل المؤسسة:
        // - MachineGuid (Registry) يضمن GUID موجود افتراضيًا.
        // - BIOS/Baseboard/UUID/Processor من WMI.
        var parts = new List<string>();

        Add(parts, ReadMachineGuid());
        Add(parts, FirstValidWmi("Win32_BIOS", "SerialNumber"));
        Add(parts, FirstValidWmi("Win32_BaseBoard", "SerialNumber"));
        Add(parts, FirstValidWmi("Win32_ComputerSystemProduct", "UUID"));
        Add(parts, FirstValidWmi("Win32_Processor", "ProcessorId"));

        var header = new List<string> { "V1" };
        if (!string.IsNullOrWhiteSpace(salt))
            header.Add(salt);

        var input = string.Join("|", header.Concat(parts));
        input = input.ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes); // 64 chars
    }

    private static void Add(List<string> list, string? value)
    {
        if (!IsValid(value)) return;
        if (list.Contains(value!, StringComparer.OrdinalIgnoreCase)) return;
        list.Add(value!.Trim());
    }

    private static bool IsValid(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;

        s = s.Trim().ToUpperInvariant();

        // قيم شائعة غير صالحة
        if (s == "TO BE FILLED BY O.E.M." || s == "DEFAULT STRING" || s == "NONE" || s == "N/A") return false;
        if (s == "00000000-0000-0000-0000-000000000000" || s == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF") return false;

        return true;
    }

    private static string ReadMachineGuid()
    {
        string Read(Microsoft.Win32.RegistryView view)
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                view);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }

        try
        {
            var primary = Environment.Is64BitOperatingSystem
                ? Microsoft.Win32.RegistryView.Registry64
                : Microsoft.Win32.RegistryView.Registry32;
            var fallback = Environment.Is64BitOperatingSystem
                ? Microsoft.Win32.RegistryView.Registry32
                : Microsoft.Win32.RegistryView.Registry64;

            var value = Read(primary);
            if (string.IsNullOrWhiteSpace(value))
                value = Read(fallback);

            return value ?? "";
        }
        catch { return ""; }
    }
}
