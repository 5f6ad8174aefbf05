/*
 * Loads an encrypted secrets backup from a fixed file into a cache that the caller passes in. The
 * key comes from a machine-level environment variable. The file text goes through
 * EncryptionHelper.Decrypt, and the JSON result maps each secret path to its key/value pairs. A
 * missing key, a missing file, null JSON or any exception all give false.
 */
using System.Collections.Concurrent;

namespace VaultConnector
{
    internal class BackupLoader
    {
        private const string BackupFilePath = @"\\fileserver.example\shared\IT\_WorkingDirectory\Vault\vault_backup.enc";
        /// <summary>
        /// EncryptionHelper needs this value to be exactly six characters; any other length throws
        /// there and ends in the catch below as false.
        /// </summary>
        private const string EncryptionKeyEnvVar = "VAULT_BACKUP_KEY";

        public static bool TryLoadBackup(ConcurrentDictionary<string, Dictionary<string, object>> cache)
        {
            try
            {
                // Check for encryption key in environment variable
                var encryptionKey = Environment.GetEnvironmentVariable(EncryptionKeyEnvVar, EnvironmentVariableTarget.Machine);
                if (string.IsNullOrEmpty(encryptionKey))
                {
                    // No key available, cannot decrypt backup
                    return false;
                }

                if (!File.Exists(BackupFilePath))
                {
                    return false;
                }

                var encryptedJson = File.ReadAllText(BackupFilePath);
                // Malformed Base64 or input shorter than one IV throws inside Decrypt and also
                // lands in the catch.
                var decryptedJson = EncryptionHelper.Decrypt(encryptedJson, encryptionKey);
                
                var backupData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object>>>(decryptedJson);

                // JSON text "null" deserializes to null, so this guard is reached without an
                // exception.
                if (backupData == null)
                {
                    return false;
                }

                // Populate the cache with backup data synchronously
                foreach (var secret in backupData)
                {
                    // TryAdd keeps any entry already in the cache, so backup data never overwrites
                    // a value that is already present.
                    cache.TryAdd(secret.Key, secret.Value);
                }

                return true;
            }
            catch (Exception)
            {
                // Silently fail and return false if backup load fails
                return false;
            }
        }
    }
}
