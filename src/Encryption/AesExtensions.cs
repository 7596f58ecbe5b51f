/*
 * Decrypts Base64 text laid out as a 16-byte IV followed by AES-CBC ciphertext, using the Base64
 * key in PROFILE_AES_KEY, and returns the UTF-8 plaintext.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Profile.Core.Encryption
{
    public static class AesExtensions
    {
        public static string AesDecipher(this string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(Environment.GetEnvironmentVariable("PROFILE_AES_KEY"));

            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
