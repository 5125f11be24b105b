using System.Security.Cryptography;
using System.Text;

namespace O365SyncService.Helpers
{
    public static class EncryptionHelper
    {
        /// <summary>AES-256-CBC under the SHA-256 of the key; the random IV leads the Base64 result.</summary>
        public static string Encrypt(string text, string key)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }
    }
}
