using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ServiceCredentials.Utils
{
    /// <summary>
    /// Encrypts the computer passwords kept in the database with AES and a random key that is
    /// created once in the program's data folder.
    /// </summary>
    public class EncryptionHelper
    {
        private readonly byte[] _key;

        public EncryptionHelper()
        {
            string keyFile = Path.Combine(VersionUtils.GetLocalAppDataFolder(), "credentials.key");
            if (!File.Exists(keyFile))
            {
                File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
            }
            _key = File.ReadAllBytes(keyFile);
        }

        /// <summary>
        /// Base64 of a random IV followed by the cipher text; empty stays empty.
        /// </summary>
        public string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            using var aes = Aes.Create();
            aes.Key = _key;
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv)]);
        }

        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            byte[] data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = _key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
