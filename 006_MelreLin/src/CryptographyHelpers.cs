using System;
using System.Security.Cryptography;
using System.Text;

namespace MelreLin
{
    internal static class CryptographyHelpers
    {
        public static byte[] Key1 = { 1, 2, 3, 4, 5, 6, 7, 8 };
        public static byte[] Key2 = { 9, 10, 11, 12, 13, 14, 15, 16 };
        public static byte[] Key3 = { 17, 18, 19, 20, 21, 22, 23, 24 };

        private static void SetupProvider(SymmetricAlgorithm provider, byte[] key)
        {
            provider.Mode = CipherMode.CBC;
            provider.Key = key;
            provider.IV = new byte[8];
            provider.Padding = PaddingMode.ISO10126;
        }

        public static string Encode(string str)
        {
            var str2 = Encode(str, new DESCryptoServiceProvider(), Key2);
            var str3 = Decode(str2);
            if (str3 != str)
                return str;
            return str2;
        }

        public static string Decode(string str)
        {
            var str1 = Decode(str, new DESCryptoServiceProvider(), Key1);
            if (str1 == str)
                str1 = Decode(str, new DESCryptoServiceProvider(), Key2);
            return str1;
        }

        public static string Encode(string str, SymmetricAlgorithm provider, params byte[] key)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            try
            {
                SetupProvider(provider, key);
                var buffer = Encoding.Default.GetBytes(str);
                var encryptor = provider.CreateEncryptor();
                var barr1 = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                return Convert.ToBase64String(barr1);
            }
            catch
            {
                return str;
            }
        }

        public static string Decode(string str, SymmetricAlgorithm provider, params byte[] key)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            try
            {
                SetupProvider(provider, key);
                var buffer = Convert.FromBase64String(str);
                ICryptoTransform decryptor = provider.CreateDecryptor();
                byte[] barr1 = decryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                return Encoding.Default.GetString(barr1);
            }
            catch
            {
                return str;
            }
        }
    }
}
