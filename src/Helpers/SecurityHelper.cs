/*
 * Encrypts text with AES in CBC mode and returns Base64. Each call configures a fresh
 * SecurityOptions to choose the key and IV, and UseGlobalLibKeys fixes both, so equal texts give
 * equal output.
 */
using System.Security.Cryptography;
using System.Text;

namespace Elvavex.Helpers
{
    public class SecurityOptions
    {
        /// <summary>
        /// SHA-256 yields 32 bytes, so the key is AES-256, and its first 16 bytes, one AES block,
        /// double as the IV.
        /// </summary>
        private static readonly byte[] globalLibKey = SHA256.HashData(Encoding.UTF8.GetBytes("Elvavex.Helpers.GlobalLibKeys"));

        internal byte[]? Key;
        internal byte[]? IV;

        public SecurityOptions UseGlobalLibKeys()
        {
            Key = globalLibKey;
            IV = globalLibKey[..16];
            return this;
        }
    }

    public static class SecurityHelper
    {
        public static string Encrypt(string text, Action<SecurityOptions> configure)
        {
            var options = new SecurityOptions();
            configure(options);

            using (var aes = Aes.Create())
            {
                aes.Key = options.Key!;
                // EncryptCbc pads with PKCS7 by default, so a 5-byte text becomes 16 bytes and 24
                // Base64 characters.
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), options.IV!));
            }
        }
    }
}
