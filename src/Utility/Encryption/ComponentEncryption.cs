using System;
using System.Security.Cryptography;
using System.Text;

namespace TrackIt.Utility.Encryption
{
    /// <summary>
    /// Encrypts and decrypts the values the components store, such as the system database password.
    /// </summary>
    public static class ComponentEncryption
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("TrackIt.Deployment.ComponentEncryption"));

        /// <summary>
        /// Encrypts the data with AES; the random IV comes before the cipher text.
        /// </summary>
        public static string EncryptData(string data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(data), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipherText.Length];
                aes.IV.CopyTo(result, 0);
                cipherText.CopyTo(result, aes.IV.Length);

                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Decrypts data made by <see cref="EncryptData"/>.
        /// </summary>
        public static string DecryptData(string data)
        {
            byte[] bytes = Convert.FromBase64String(data);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                int ivLength = aes.BlockSize / 8;

                return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[ivLength..], bytes[..ivLength]));
            }
        }
    }
}
