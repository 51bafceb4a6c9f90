/*
 * Reversibly encodes strings as Base64 DES ciphertext and decodes them again, falling back to the
 * input text whenever a step fails. Decode accepts text encoded under either stored key, and
 * Encode writes with the second.
 */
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

        /// <summary>
        /// Sets CBC mode, the given key, a fixed IV and ISO 10126 padding, whose random filler
        /// makes repeated encodings of one string differ.
        /// </summary>
        private static void SetupProvider(SymmetricAlgorithm provider, byte[] key)
        {
            provider.Mode = CipherMode.CBC;
            provider.Key = key;
            provider.IV = new byte[8];
            provider.Padding = PaddingMode.ISO10126;
        }

        /// <summary>
        /// Keeps the encoded form only when Decode, which tries Key1 first, gives back the
        /// original; otherwise the plain text is returned.
        /// </summary>
        public static string Encode(string str)
        {
            var encoded = Encode(str, new DESCryptoServiceProvider(), Key2);
            var decoded = Decode(encoded);
            if (decoded != str)
                return str;
            return encoded;
        }

        /// <summary>
        /// A result equal to the input means the Key1 attempt failed, so Key2 is tried next; if
        /// that also fails, the input comes back unchanged.
        /// </summary>
        public static string Decode(string str)
        {
            var decoded = Decode(str, new DESCryptoServiceProvider(), Key1);
            if (decoded == str)
                decoded = Decode(str, new DESCryptoServiceProvider(), Key2);
            return decoded;
        }

        /// <summary>
        /// Null or empty input gives an empty string, and any exception returns the input
        /// unchanged. Text is converted with Encoding.Default.
        /// </summary>
        public static string Encode(string str, SymmetricAlgorithm provider, params byte[] key)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            try
            {
                SetupProvider(provider, key);
                var buffer = Encoding.Default.GetBytes(str);
                var encryptor = provider.CreateEncryptor();
                var encrypted = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                return Convert.ToBase64String(encrypted);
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
                byte[] decrypted = decryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                return Encoding.Default.GetString(decrypted);
            }
            catch
            {
                return str;
            }
        }
    }
}
