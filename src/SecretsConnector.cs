using Azure.Security.KeyVault.Secrets;

using VaultConnector.Connctions;
using VaultConnector.Models;

namespace VaultConnector
{
    /// <summary>
    /// Holds one connection per vault type. Initialize must run for a type before its methods are
    /// called, or the property is still null.
    /// </summary>
    public static class SecretsConnector
    {
        private static HashiCorpVaultConnection HashiCorpVaultConnection { get; set; }
        private static AzureKeyVaultConnection AzureKeyVaultConnection { get; set; }

        /// <summary>
        /// Sets up the connection to <see cref="VaultType"/> based on supplied <paramref name="vaultEnvironment"/> and <paramref name="vaultAuthMethod"/>. Default is <see cref="VaultType.AzureKeyVault"/>.
        /// </summary>
        /// <param name="vaultEnvironment"><see cref="VaultEnvironment"/> to use</param>
        /// <param name="vaultAuthMethod"><see cref="VaultAuthMethod"/> to use</param>
        /// <param name="username">Optional: When using VaultAuthMethod.UserPass credentials can be supplied at initialization and save file/-s</param>
        /// <param name="password">Optional: When using VaultAuthMethod.UserPass credentials can be supplied at initialization and save file/-s</param>
        /// <param name="vaultType"><see cref="VaultType"/> to initialize</param>
        public static void Initialize(VaultType vaultType = VaultType.AzureKeyVault, 
            VaultEnvironment vaultEnvironment = VaultEnvironment.SynoTec, VaultAuthMethod vaultAuthMethod = VaultAuthMethod.ClientSecret, 
            string username = null, string password = null)
        {
                // Calling this again replaces the connection for that type. Vault types not listed
                // here are left untouched.
                switch (vaultType)
                {
                    case VaultType.HashiCorpVault:
                        // Username and password are only passed to HashiCorp Vault. The Azure path
                        // ignores them.
                        HashiCorpVaultConnection = new HashiCorpVaultConnection().Initialize(vaultEnvironment, vaultAuthMethod, username, password);
                        break;
                    case VaultType.AzureKeyVault:
                        // Throws if the client secret variable is missing or the vault host does
                        // not answer a ping.
                        AzureKeyVaultConnection = new AzureKeyVaultConnection().Initialize(vaultEnvironment, vaultAuthMethod);
                        break;
                }
        }

        #region HashiCorpVault
        /// <summary>
        /// Connects to bound <see cref="Secret{T}"/> using cache if possible. If on lease a new lease is created. 
        /// Only KvV1 secrets.
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// For Vault v1.10 and newer the method for KV secrets needs to be changed from:<br/>
        /// <c>GetHashiCorpVaultValueKVV2</c> directly towards Vault.
        /// </summary>
        [Obsolete("This method has been superceded by GetSecretValue.")]
        public static Dictionary<string, object> GetHashiCorpVaultValueKV(string path, string mountPoint = "kv")
        {
            // GetSecretValue, named in the Obsolete message, reads from Azure Key Vault, not from
            // this HashiCorp connection.
            return HashiCorpVaultConnection.GetValueKV(path, mountPoint);
        }

        /// <summary>
        /// Forces an update of the cached value by reading it again from Vault.
        /// Only KvV1 secrets.
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// For Vault v1.10 and newer the method for KV secrets needs to be changed from:<br/>
        /// <c>GetHashiCorpVaultValueKVV2</c> directly towards Vault.
        /// </summary>
        [Obsolete("This method has been deprecated.")]
        public static Dictionary<string, object> RefreshHashiCorpVaultValueKV(string path, string mountPoint = "kv")
        {
            // In backup mode this returns the backup copy instead of reading Vault.
            return HashiCorpVaultConnection.RefreshValueKV(path, mountPoint);
        }

        /// <summary>
        /// Sets one or more key/value pairs on the current primary vault. 
        /// Only KvV1 secrets will be written.
        /// 
        /// Related: <seealso cref="RefreshHashiCorpVaultValueKV(string, string)"/>
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// For Vault v1.10 and newer the method for KV secrets needs to be changed from:<br/>
        /// <c>GetHashiCorpVaultValueKVV2</c> directly towards Vault.
        /// </summary>
        [Obsolete("This method has been deprecated.")]
        public static void SetHashiCorpVaultValueKV(string path, IDictionary<string, object> values, string mountPoint = "kv")
        {
            // Throws in backup mode, because writes need a live Vault.
            HashiCorpVaultConnection.SetValueKV(path, values, mountPoint);
        }

        /// <summary>
        /// Connects to bound <see cref="Secret{T}"/> using cache if possible. If on lease a new lease is created. 
        /// Only KvV2 secrets. 
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// </summary>
        [Obsolete("This method has been superceded by GetSecretValue.")]
        public static Dictionary<string, object> GetHashiCorpVaultValueKVV2(string path, int? version = null, string mountPoint = "kv")
        {
            return HashiCorpVaultConnection.GetValueKVV2(path, version, mountPoint);
        }

        /// <summary>
        /// Retrieves all InternalPaths from a specific subpath.
        /// Only KvV1 secrets.
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// </summary>
        [Obsolete("This method has been deprecated.")]
        public static List<string> ListHashiCorpVaultSecretPathsKV(string path, string mountPoint = "kv")
        {
            return HashiCorpVaultConnection.ListSecretPathsKV(path, mountPoint);
        }
        #endregion
        #region AzureKeyVault
        /// <summary>
        /// Returns the <see cref="KeyVaultSecret"/>
        /// </summary>
        public static KeyVaultSecret GetSecret(string secretName)
        {
            // Requires Initialize with AzureKeyVault. The result may come from the five-minute
            // cache.
            return AzureKeyVaultConnection.GetSecret(secretName);
        }
        /// <summary>
        /// Same cache as GetSecret, but returns only the secret's string value.
        /// </summary>
        public static string GetSecretValue(string secretName)
        {
            return AzureKeyVaultConnection.GetSecretValue(secretName);
        }
        #endregion
    }
}
