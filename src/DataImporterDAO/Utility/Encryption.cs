using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DataImporterDAO.Utility
{
    /// <summary>
    /// Symmetric encryption of stored secrets: AES-256-CBC with PKCS#7 padding, key and IV derived
    /// from the key string with PBKDF2-HMAC-SHA256 (10000 iterations, 8-byte salt), base64 of
    /// "Salted__" + salt + cipher; the form `openssl enc -aes-256-cbc -pbkdf2 -a -A` writes.
    /// </summary>
    public static class Encryption
    {
        private const int Iterations = 10000;
        private static readonly byte[] SaltedPrefix = Encoding.ASCII.GetBytes("Salted__");

        public static string Decrypt(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            if (data.Length < 16 || !data.Take(8).SequenceEqual(SaltedPrefix))
            {
                throw new CryptographicException("Cipher text has no salt header");
            }
            byte[] keyAndIv = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(key), data.AsSpan(8, 8), Iterations, HashAlgorithmName.SHA256, 48);
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyAndIv.Take(32).ToArray();
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), keyAndIv.AsSpan(32, 16), PaddingMode.PKCS7));
            }
        }
    }
}
