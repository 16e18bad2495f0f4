using System;
using System.Security.Cryptography;
using System.Text;

namespace BrariVan.Utility.Encryption
{
    /// <summary>
    /// The symmetric encryption of BrariVan! components (passwords in the STAF table and in the DataAccess files).
    /// The encrypted form is text: Base64 of the initialization vector and the AES cipher text.
    /// </summary>
    public static class ComponentEncryption
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("BrariVan.Utility.Encryption.ComponentEncryption"));

        /// <summary>
        /// Encrypts the data.
        /// </summary>
        /// <param name="data">The plain text.</param>
        /// <returns>The encrypted text.</returns>
        public static string EncryptData(string data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(data), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Decrypts data encrypted with <see cref="EncryptData"/>.
        /// </summary>
        /// <param name="data">The encrypted text.</param>
        /// <returns>The plain text.</returns>
        public static string DecryptData(string data)
        {
            byte[] bytes = Convert.FromBase64String(data);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                int ivLength = aes.BlockSize / 8;
                byte[] plain = aes.DecryptCbc(bytes.AsSpan(ivLength), bytes.AsSpan(0, ivLength));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
