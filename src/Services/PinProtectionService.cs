using System;
using System.Security.Cryptography;

namespace BackupApp.Services
{
    /// <summary>رمز الوصول لشاشة الإعدادات: يُحفظ كبصمة PBKDF2 مملّحة "تكرارات.ملح.بصمة".</summary>
    public static class PinProtectionService
    {
        private const int Iterations = 100_000;

        public static string Hash(string pin)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(Derive(pin, salt, Iterations))}";
        }

        public static bool Verify(string pin, string hash)
        {
            var parts = (hash ?? "").Split('.');
            if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations)) return false;
            var expected = Convert.FromBase64String(parts[2]);
            var actual = Derive(pin, Convert.FromBase64String(parts[1]), iterations);
            int diff = expected.Length ^ actual.Length;
            for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        private static byte[] Derive(string pin, byte[] salt, int iterations)
        {
            using var kdf = new Rfc2898DeriveBytes(pin, salt, iterations, HashAlgorithmName.SHA256);
            return kdf.GetBytes(32);
        }
    }
}
