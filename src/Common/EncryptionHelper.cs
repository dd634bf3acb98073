using System;
using System.Text;

public static class EncryptionHelper
{
    public static string Base64Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));
}
