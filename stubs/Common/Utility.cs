// Stand-in for the maker's Renlerio.Common.Utility library: the string encryption that publisher clients share
// with the service (AES under the maker's built-in key) and the extension methods the service calls.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Renlerio.Common.Utility
{
    public static class StringEncryptor
    {
        private const string Passphrase = "Renlerio.Common.Utility.StringEncryptor";
        private static readonly byte[] _salt = Encoding.ASCII.GetBytes("Renlerio-Salt-2011");

        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            using (var aes = createAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>Throws (FormatException, CryptographicException, DecoderFallbackException) when text is not ciphertext.</summary>
        public static string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            var bytes = Convert.FromBase64String(text);
            using (var aes = createAes())
            using (var decryptor = aes.CreateDecryptor())
                return new UTF8Encoding(false, true).GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
        }

        private static Aes createAes()
        {
            var aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(Passphrase, _salt, 1000))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }
    }

    public static class Extensions
    {
        public static bool AreEqual(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string ToStringValue(this Enum value)
        {
            return value.ToString();
        }

        public static T ToEnumValue<T>(this string s, T defaultValue, bool ignoreCase) where T : struct
        {
            T result;
            return Enum.TryParse(s, ignoreCase, out result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;
        }

        public static bool IsEmpty(this Guid g)
        {
            return g == Guid.Empty;
        }

        public static string GetDomainAndUserName(this NetworkCredential c)
        {
            if (c == null)
                return string.Empty;
            return string.IsNullOrEmpty(c.Domain) ? c.UserName ?? string.Empty : c.Domain + "\\" + c.UserName;
        }
    }
}
