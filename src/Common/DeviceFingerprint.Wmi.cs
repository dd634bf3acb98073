using System.Management;

public static partial class DeviceFingerprint
{
    /// <summary>أول قيمة صالحة للخاصية من صنف WMI، أو null عند أي فشل.</summary>
    private static string? FirstValidWmi(string className, string property)
    {
        try
        {
            return QueryWmi(className, property);
        }
        catch
        {
            return null;
        }
    }

    private static string? QueryWmi(string className, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
        foreach (var obj in searcher.Get())
        {
            var value = obj[property]?.ToString();
            if (IsValid(value)) return value!.Trim();
        }
        return null;
    }
}
