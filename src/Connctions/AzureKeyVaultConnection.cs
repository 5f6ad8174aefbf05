/*
 * Wraps an Azure Key Vault SecretClient that logs in with a client secret and caches fetched
 * secrets in memory for five minutes. Initialize must run first. It reads the client secret from
 * an environment variable, pings the vault host to resolve its address, builds the client with
 * exponential retry, and creates a fresh MemoryCache. GetSecret and GetSecretValue check
 * initialization, look in the shared cache by secret name, and on a miss fetch the secret and
 * store it.
 */
using System.Net.NetworkInformation;

using Azure;
using Azure.Core;
using Azure.Security.KeyVault.Secrets;

using Azure.Identity;

using Microsoft.Extensions.Caching.Memory;

using VaultConnector.Models;

namespace VaultConnector.Connctions
{
    internal class AzureKeyVaultConnection
    {
        /// <summary>
        /// Null until Initialize succeeds; only GenerateSecretClient assigns it.
        /// </summary>
        SecretClient _secretClient;
        /// <summary>
        /// This value and the client id below are passed unchanged to ClientSecretCredential.
        /// </summary>
        string _authenticationTenantId = "YOUR-TENANT-ID";
        string _authenticationClientId = "YOUR-CLIENT-ID";

        // Name of environment variable is hard coded
        string _authenticationClientSecretEnvironmentVariableName = "VAULT_CLIENT_SECRET";
        /// <summary>
        /// Set only as the last step of a successful Initialize; VerifyInitalization throws while
        /// it is false.
        /// </summary>
        bool _hasInitialized = false;
        MemoryCache? _cache = null;

        /// <summary>
        /// Recomputed on every read, so each cache Set gets an absolute expiry five minutes after
        /// that Set, e.g. stored at minute 0 and dropped at minute 5 however often it is read.
        /// </summary>
        DateTimeOffset _expiresAt => DateTimeOffset.Now.AddMinutes(5);

        /// <summary>
        /// Initializing/verifying an object of <see cref="AzureKeyVaultConnection"/> <br/>
        /// Verifies availability of Azure Key Vault API, based on address from <see cref="VerifyAzureKeyVaultEnvironment(VaultEnvironment)"/> and if possible return <see cref="AzureKeyVaultConnection"/>, otherwise exception. 
        /// </summary>
        /// <returns><seealso cref="AzureKeyVaultConnection"/></returns>
        internal AzureKeyVaultConnection Initialize(VaultEnvironment vaultEnvironment, VaultAuthMethod vaultAuthMethod)
        {
            // Any other method throws here, before the client, cache or flag change.
            if (vaultAuthMethod == VaultAuthMethod.ClientSecret)
            {
                // Reads the process-level variable, unlike BackupLoader, which reads the
                // machine-level one.
                var clientSecret = Environment.GetEnvironmentVariable(_authenticationClientSecretEnvironmentVariableName);
                if (string.IsNullOrEmpty(clientSecret))
                {
                    throw new InvalidOperationException($"Environment variable '{_authenticationClientSecretEnvironmentVariableName}' is not set.");
                }

                _secretClient = GenerateSecretClient(_authenticationTenantId, _authenticationClientId, clientSecret);
            }
            else
            {
                throw new NotImplementedException($"Authentication method '{vaultAuthMethod}' is not implemented.");
            }

            // A repeat Initialize replaces the cache, so everything cached earlier is discarded.
            _cache = ConfigureMemoryCache();
            _hasInitialized = true;

            return this;
        }

        /// <summary>
        /// Returns the vault URL only if its host answers a ping; every unhandled environment
        /// throws.
        /// </summary>
        private static string VerifyAzureKeyVaultEnvironment(VaultEnvironment vaultEnvironment)
        {
            var vaultAddress = "";
            switch (vaultEnvironment)
            {
                // This is always the primary option
                case VaultEnvironment.SynoTec:
                    vaultAddress = "https://keyvault.example/";
                    if (AzureKeyVaultNodeCheck(vaultAddress))
                    {
                        return vaultAddress;
                    }
                    else
                    {
                        throw new InvalidOperationException("No Azure Key Vault is available!");
                    }
                default:
                    throw new InvalidOperationException("No Azure Key Vault is available!");
            }
        }

        private static bool AzureKeyVaultNodeCheck(string address)
        {
            using Ping pingSender = new Ping();
            var uri = new Uri(address);
            var hostname = uri.Host;
            // Blocks on the ping; exceptions such as an unresolvable host are not caught and
            // travel up through Initialize.
            PingReply reply = pingSender.SendPingAsync(hostname).GetAwaiter().GetResult();
            if (reply.Status == IPStatus.Success)
            {
                return true;
            }
            return false;
        }

        private MemoryCache ConfigureMemoryCache()
        {
            return new MemoryCache(new MemoryCacheOptions());
        }

        internal string GetSecretValue(string secretName)
        {
            // Throws before _cache is touched, since the cache is null until Initialize.
            VerifyInitalization();

            // Try to retrieve the secret from the cache.
            // If the secret is not in the cache, retrieve it from the secret client and add it to the cache.
            if (_cache.TryGetValue(secretName, out KeyVaultSecret keyvaultsecret))
            {
                return keyvaultsecret.Value;
            }
            else
            {
                // The synchronous call retries under the client options; a failure such as an
                // unknown secret name throws and caches nothing.
                var secret = _secretClient.GetSecret(secretName).Value;
                _cache.Set(secretName, secret, _expiresAt);
                return secret.Value;
            }
        }

        /// <summary>
        /// Same lookup as GetSecretValue but returns the whole secret; both share one cache keyed
        /// by name, so either can serve an entry the other stored.
        /// </summary>
        internal KeyVaultSecret GetSecret(string secretName)
        {

            VerifyInitalization();

            // Try to retrieve the secret from the cache.
            // If the secret is not in the cache, retrieve it from the secret client and add it to the cache.
            if (_cache.TryGetValue(secretName, out KeyVaultSecret keyvaultsecret))
            {
                return keyvaultsecret;
            }
            else
            {
                var secret = _secretClient.GetSecret(secretName).Value;
                _cache.Set(secretName, secret, _expiresAt);
                return secret;
            }
        }

        private SecretClient GenerateSecretClient(string tenantId,string clientId, string clientSecret)
        {
            var credential = new ClientSecretCredential(tenantId, clientId, clientSecret);
            var options = GenerateSecretClientOptions();
            // The vault address is resolved and pinged each time a client is built.
            return new SecretClient(new Uri(VerifyAzureKeyVaultEnvironment(VaultEnvironment.SynoTec)), credential, options);
        }

        private SecretClientOptions GenerateSecretClientOptions()
        {
            // Pins service version V7_6; retry delays grow exponentially from about 2 s, never
            // exceed 16 s, and stop after 5 retries.
            var options = new SecretClientOptions(SecretClientOptions.ServiceVersion.V7_6)
            {
                Retry =
                {
                    Delay = TimeSpan.FromSeconds(2),
                    MaxDelay = TimeSpan.FromSeconds(16),
                    MaxRetries = 5,
                    Mode = RetryMode.Exponential
                }
            };
            return options;
        }

        /// <summary>
        /// Either returns true or throws; callers ignore the return value.
        /// </summary>
        bool VerifyInitalization()
        {
            if (!_hasInitialized)
            {
                throw new InvalidOperationException($"{nameof(AzureKeyVaultConnection)} has not been initialized. Call Initialize() before using this method.");
            }
            return true;
        }
    }

}
