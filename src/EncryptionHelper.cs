/*
 * Encrypts and decrypts strings with AES-256 in CBC mode. The key is derived from a six-character
 * password through PBKDF2-SHA256 with 10000 iterations and a fixed salt. Encrypt outputs Base64 of
 * the IV followed by the ciphertext. Decrypt splits the same layout back apart, so text encrypted
 * with a given password decrypts with that same password.
 */
using System.Security.Cryptography;
using System.Text;

namespace VaultConnector
{
    public class EncryptionHelper
    {
        private static byte[] DeriveKey(string encryptionKey)
        {
            // Both Encrypt and Decrypt call this first, so null, empty or any length but six
            // throws ArgumentException.
            if (string.IsNullOrEmpty(encryptionKey) || encryptionKey.Length != 6)
            {
                throw new ArgumentException("Encryption key must be exactly 6 characters long.", nameof(encryptionKey));
            }

            // Use PBKDF2 to derive a 256-bit key from the 6-character encryption key
            using (var pbkdf2 = new Rfc2898DeriveBytes(encryptionKey, Encoding.UTF8.GetBytes("VaultConnectorSalt"), 10000, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(32); // 256-bit key for AES-256
            }
        }

        public static string Encrypt(string plaintext, string encryptionKey)
        {
            var keyBytes = DeriveKey(encryptionKey);
            var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);

            using (var aes = Aes.Create())
            {
                aes.Key = keyBytes;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // Aes.Create supplies a random IV, so encrypting the same text twice gives
                // different output.
                using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    var cipherTextBytes = encryptor.TransformFinalBlock(plaintextBytes, 0, plaintextBytes.Length);
                    // Example: 20 plaintext bytes pad to 32 cipher bytes; adding the 16-byte IV
                    // gives 48 bytes, or 64 Base64 characters.
                    var cipherTextWithIV = new byte[aes.IV.Length + cipherTextBytes.Length];

                    Buffer.BlockCopy(aes.IV, 0, cipherTextWithIV, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipherTextBytes, 0, cipherTextWithIV, aes.IV.Length, cipherTextBytes.Length);

                    return Convert.ToBase64String(cipherTextWithIV);
                }
            }
        }

        public static string Decrypt(string encryptedData, string encryptionKey)
        {
            var keyBytes = DeriveKey(encryptionKey);
            var cipherTextBytes = Convert.FromBase64String(encryptedData);

            using (var aes = Aes.Create())
            {
                aes.Key = keyBytes;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // AES uses a 16-byte IV, so the first 16 decoded bytes are taken as the IV.
                var iv = new byte[aes.IV.Length];
                Buffer.BlockCopy(cipherTextBytes, 0, iv, 0, aes.IV.Length);
                aes.IV = iv;

                // Input shorter than 16 bytes already throws at the copy above; a body that is not
                // a whole number of 16-byte blocks throws in TransformFinalBlock.
                var actualCipherTextBytes = new byte[cipherTextBytes.Length - aes.IV.Length];
                Buffer.BlockCopy(cipherTextBytes, aes.IV.Length, actualCipherTextBytes, 0, actualCipherTextBytes.Length);

                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    var plainTextBytes = decryptor.TransformFinalBlock(actualCipherTextBytes, 0, actualCipherTextBytes.Length);
                    return Encoding.UTF8.GetString(plainTextBytes);
                }
            }
        }
    }
}
