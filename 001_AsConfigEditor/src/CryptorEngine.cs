/*
 * Encrypts and decrypts strings with AES-CBC under a key that GetKey builds from a text. Decrypt
 * reverses Encrypt's layout, reading the IV from the front of the Base64 data. Both calls must get
 * the same Key and UseHashing, since these alone fix the key bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AsConfigEditor
{
    public static class CryptorEngine
    {
        #region -== Key ==-

        /// <summary>
        /// Unhashed, the UTF-8 bytes must already be 16, 24 or 32 long for Aes to take them;
        /// hashed, SHA-256 always gives 32 bytes, an AES-256 key.
        /// </summary>
        private static byte[] GetKey(string Key, bool UseHashing)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(Key ?? string.Empty);
            if (UseHashing)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    keyBytes = sha.ComputeHash(keyBytes);
                }
            }
            return keyBytes;
        }

        #endregion
        #region -== External Methods ==-

        //AES-CBC, a random IV before the cipher text, all in Base64
        public static string Encrypt(string ToEncrypt, string Key, bool UseHashing)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey(Key, UseHashing);
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(ToEncrypt);
                        cs.Write(data, 0, data.Length);
                    }
                    // This runs after the CryptoStream is disposed, which writes the final padded
                    // block; ToArray still works on the MemoryStream that this disposal closed.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string CipherString, string Key, bool UseHashing)
        {
            byte[] data = Convert.FromBase64String(CipherString);
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey(Key, UseHashing);
                byte[] iv = new byte[aes.BlockSize / 8];
                // Example: an empty string encrypts to a 16-byte IV plus one 16-byte padding
                // block, the 32-byte minimum.
                if (data.Length < iv.Length * 2)
                    throw new CryptographicException("Not a cipher text");
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    //strict: text from a wrong key throws here if its padding did not
                    return new UTF8Encoding(false, true).GetString(plain);
                }
            }
        }

        #endregion
    }
}
