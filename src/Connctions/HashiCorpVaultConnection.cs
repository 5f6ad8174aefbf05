using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.Caching.Memory;

using Newtonsoft.Json;

using RestSharp;

using System.Runtime.InteropServices;

using VaultConnector.Models;

using VaultSharp;
using VaultSharp.V1.AuthMethods.Cert;
using VaultSharp.V1.AuthMethods.UserPass;
using VaultSharp.V1.Commons;

namespace VaultConnector.Connctions
{
    /// <summary>
    /// All state is static, so every instance shares one client, one token timer and one cache. The
    /// last Initialize call decides the mode for all of them.
    /// </summary>
    internal class HashiCorpVaultConnection
    {
        static DateTime _lastTokenFetch;
        static VaultClient? _vaultClient;

        /// <summary>
        /// Initializing/verifying an object of <see cref="HashiCorpVaultConnection"/> <br/>
        /// Verifies availability of a HashiCorpVault API, based on address from <see cref="VerifyHashiCorpVaultEnvironment(VaultEnvironment)"/> and if possible return <see cref="HashiCorpVaultConnection"/>, otherwise exception. 
        /// </summary>
        /// <returns><see cref="HashiCorpVaultConnection"/></returns>
        internal HashiCorpVaultConnection Initialize(VaultEnvironment vaultEnvironment, VaultAuthMethod vaultAuthMethod, string username = null, string password = null)
        {
            // A failure in the address check, the client build or the login all fall through to
            // the backup path below.
            try
            {
                // Verify availability of Vault and return address
                GenerateHashiCorpVaultClient(VerifyHashiCorpVaultEnvironment(vaultEnvironment), vaultAuthMethod, username, password);
                // The token timer starts here, so the four-minute reset in EnsureReady counts from
                // this login.
                _lastTokenFetch = DateTime.UtcNow;
                // Logs in now so that bad credentials fail inside this try and lead to the backup,
                // instead of failing on the first read.
                _vaultClient.V1.Auth.PerformImmediateLogin().GetAwaiter().GetResult();
                // Set VaultClient initialized
                _hasInitialized = true;
                _isInEmergencyBackupMode = false;
                return this;
            }
            catch (Exception vaultEx)
            {
                // Vault is inaccessible - try to load from backup
                if (BackupLoader.TryLoadBackup(_cache))
                {
                    // Mark as initialized but in emergency mode (no tokens will be reset)
                    _hasInitialized = true;
                    _lastTokenFetch = DateTime.UtcNow;
                    // In emergency mode the client is null, so every method checks
                    // _isInEmergencyBackupMode before touching it.
                    _vaultClient = null; // Don't use VaultClient in emergency mode
                    _isInEmergencyBackupMode = true;
                    
                    return this;
                }
                
                // No backup available either - throw original exception
                throw new DataException($"Failed to initialize Vault connection and no backup available. Vault error: {vaultEx.Message}", vaultEx);
            }
        }

        /// <summary>
        /// Validates availability of HashiCorpVault API, tests both primary and secondary options. <br/>
        /// Uses <see cref="HashiCorpVaultNodeCheck(string)"/> for accessbility. <br/>
        /// Throws exception if no HashiCorpVault is available.
        /// </summary>
        /// <returns>
        /// Address of the accessible HashiCorpVault
        /// </returns>
        private static string VerifyHashiCorpVaultEnvironment(VaultEnvironment vaultEnvironment)
        {
            var vaultAddress = "";

            switch (vaultEnvironment)
            {
                // The on-prem vault is tried first, then the cloud vault
                case VaultEnvironment.SynoTec:
                    vaultAddress = "https://vault.onprem.example:8200";
                    if (HashiCorpVaultNodeCheck(vaultAddress))
                    {
                        return vaultAddress;
                    }
                    else
                    {
                        vaultAddress = "https://do.vault.example:8200";
                        if (HashiCorpVaultNodeCheck(vaultAddress))
                        {
                            return vaultAddress;
                        }
                        else
                        {
                            throw new InvalidOperationException("No HashiCorp Vault is available!");
                        }
                    }
                // Same fallback pattern, with the order of the nodes reversed for this
                // environment.
                case VaultEnvironment.DigitalOcean:
                    vaultAddress = "https://do.vault.example:8200";
                    if (HashiCorpVaultNodeCheck(vaultAddress))
                    {
                        return vaultAddress;
                    }
                    else
                    {
                        vaultAddress = "https://hq.vault.example:8200";
                        if (HashiCorpVaultNodeCheck(vaultAddress))
                        {
                            return vaultAddress;
                        }
                        else
                        {
                            throw new InvalidOperationException("No HashiCorp Vault is available!");
                        }
                    }
                default:
                    return vaultAddress;
            }
        }

        private static bool HashiCorpVaultNodeCheck(string addr)
        {

            try
            {
                // Handle the vault health check before any other further HashiCorp implementation          
                using var client = new RestClient(addr);
                // Vault's health endpoint answers 200 only on an active, unsealed node. Standby
                // (429) and sealed (503) nodes therefore count as unavailable.
                var request = new RestRequest("/v1/sys/health");
                request.Method = Method.Get;

                var response = client.Get(request);

                // Compares the enum name, and "OK" is HttpStatusCode 200.
                if (response.StatusCode.ToString() == "OK")
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Connection errors count as unavailable, so the caller moves on to the next
                // address.
                return false;
            }
        }

        private static void GenerateHashiCorpVaultClient(string vaultAddress, VaultAuthMethod vaultAuthMethod, string? user = null, string? pass = null)
        {
            switch (vaultAuthMethod)
            {
                case VaultAuthMethod.TLS:
                    X509Certificate2? cert = null;

                    // Verify which system authentication method should be used
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        cert = CertificateHelper.GetCertificateLinux();
                    }
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        cert = CertificateHelper.GetCertificateWindows();
                    }


                    var certMethod = new CertAuthMethodInfo(cert);
                    _vaultClient = new VaultClient(new VaultClientSettings(vaultAddress, certMethod));

                    break;
                case VaultAuthMethod.UserPass:
                    string vaultauth_filepath = "C:\\CC\\vaultauth.json";
                    UserPassAuthMethodInfo? userpassmethod = null;


                    // Only the username decides which source is used. A null password is passed on
                    // as given.
                    if (user != null)
                    {
                        userpassmethod = new UserPassAuthMethodInfo(username: user, password: pass);
                    }
                    else
                    {
                        // Only used if no user and password is supplied at initialization
                        string vaultauth_json = File.ReadAllText(path: vaultauth_filepath);
                        var vaultauth_credentials = JsonConvert.DeserializeObject<VaulthAuthUserPass>(vaultauth_json);
                        userpassmethod = new UserPassAuthMethodInfo(username: vaultauth_credentials?.User, password: vaultauth_credentials?.Pass);
                    }
                    
                    _vaultClient = new VaultClient(new VaultClientSettings(vaultAddress, userpassmethod));

                    break;
            }
        }

        /// <summary>
        /// Keyed by path only, with no mount point or KV version. The same path under two mounts,
        /// or read as V1 and V2, shares one entry.
        /// </summary>
        static ConcurrentDictionary<string, Dictionary<string, object>> _cache = new();
        static bool _hasInitialized = false;
        static bool _isInEmergencyBackupMode = false;

        /// <summary>
        /// Connects to bound <see cref="Secret{T}"/> using cache if possible. If on lease a new lease is created. 
        /// Only KvV1 secrets.
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// For Vault v1.10 and newer the method for KV secrets needs to be changed from:<br/>
        /// <c>GetHashiCorpVaultValueKVV2</c> directly towards Vault.
        /// </summary>
        public static Dictionary<string, object> GetValueKV(string path, string mountPoint = "kv")
        {
            // Cached entries never expire. A path read once is served from memory until
            // RefreshValueKV or SetValueKV replaces it.
            EnsureReady();

            if (_cache.ContainsKey(path))
            {
                return _cache[path];
            }

            if (_isInEmergencyBackupMode)
            {
                throw new DataException($"Secret path '{path}' not found in backup cache and Vault connection is not available.");
            }

            Secret<Dictionary<string, object>> secret = _vaultClient.V1.Secrets.KeyValue.V1.ReadSecretAsync(path, mountPoint).Result;
            // If another thread stored this path first, its entry stays in the cache while this
            // call returns its own read.
            _cache.GetOrAdd(path, secret.Data);
            return secret.Data;
        }

        /// <summary>
        /// Forces an update of the cached value by reading it again from Vault.
        /// Only KvV1 secrets.
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// For Vault v1.10 and newer the method for KV secrets needs to be changed from:<br/>
        /// <c>GetHashiCorpVaultValueKVV2</c> directly towards Vault.
        /// </summary>
        internal Dictionary<string, object> RefreshValueKV(string path, string mountPoint)
        {
            EnsureReady();

            // In backup mode a refresh can only return the backup copy.
            if (_isInEmergencyBackupMode)
            {
                if (_cache.TryGetValue(path, out var cachedValues))
                {
                    return cachedValues;
                }
                throw new DataException($"Secret path '{path}' not found in backup cache and Vault connection is not available.");
            }

            Secret<Dictionary<string, object>> secret = _vaultClient.V1.Secrets.KeyValue.V1.ReadSecretAsync(path, mountPoint).GetAwaiter().GetResult();
            // Copied so the cached entry is a separate dictionary from the library's Data object.
            var values = new Dictionary<string, object>(secret.Data);

            // Replaces any existing entry and returns the dictionary that is now cached.
            return _cache.AddOrUpdate(path, values, (_, _) => values);
        }

        /// <summary>
        /// Verifies that a connection towards a HashiCorpVault has already been created and within acceptable token fetch time.
        /// </summary>
        static void EnsureReady()
        {
            if (!_hasInitialized)
            {
                throw new DataException("Library is not initialized, must be initialized before values can be retrieved.");
            }

            // Token has already expired!
            // Only reset tokens if not in emergency backup mode
            if (!_isInEmergencyBackupMode && _lastTokenFetch.AddMinutes(4) < DateTime.UtcNow)
            {
                _vaultClient.V1.Auth.ResetVaultToken();
                _lastTokenFetch = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Sets one or more key/value pairs on the current primary vault. 
        /// Only KvV1 secrets will be written.
        /// 
        /// Related: <seealso cref="RefreshValueKV(string, string)"/>
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// For Vault v1.10 and newer the method for KV secrets needs to be changed from:<br/>
        /// <c>GetHashiCorpVaultValueKVV2</c> directly towards Vault.
        /// </summary>
        public void SetValueKV(string path, IDictionary<string, object> values, string mountPoint = "kv")
        {
            // Arguments are checked before EnsureReady, so bad input throws ArgumentException even
            // when the library is uninitialized.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A Vault secret path is required.", nameof(path));
            }

            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            EnsureReady();

            if (_isInEmergencyBackupMode)
            {
                throw new DataException("Cannot write secrets. Vault connection is not available (using backup cache only).");
            }

            // The cache is updated only after the write succeeds. A failed write leaves the cached
            // value unchanged.
            _vaultClient
                .V1
                .Secrets
                .KeyValue
                .V1
                .WriteSecretAsync(path, values, mountPoint)
                .GetAwaiter()
                .GetResult();

            // Copied so later changes by the caller to values do not alter the cache.
            var cachedValues = new Dictionary<string, object>(values);
            _cache.AddOrUpdate(path, cachedValues, (_, _) => cachedValues);
        }

        /// <summary>
        /// Connects to bound <see cref="Secret{T}"/> using cache if possible. If on lease a new lease is created. 
        /// Only KvV2 secrets. 
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// </summary>
        public Dictionary<string, object> GetValueKVV2(string path, int? version = null, string mountPoint = "kv")
        {
            // The version is ignored on a cache hit. A cached path returns whatever was stored
            // first, whatever version is asked for.
            EnsureReady();

            if (_cache.ContainsKey(path))
            {
                return _cache[path];
            }

            if (_isInEmergencyBackupMode)
            {
                throw new DataException($"Secret path '{path}' not found in backup cache and Vault connection is not available.");
            }

            // Only the secret's fields are cached. Version metadata is dropped.
            Dictionary<string, dynamic> kv = new Dictionary<string, dynamic>(_vaultClient
                .V1
                .Secrets
                .KeyValue
                .V2
                .ReadSecretAsync(path, version, mountPoint)
                .Result
                .Data
                .Data);

            _cache.GetOrAdd(path, kv);
            return kv;
        }

        /// <summary>
        /// Retrieves all InternalPaths from a specific subpath.
        /// Only KvV1 secrets.
        /// 
        /// Note: <paramref name="mountPoint"/> is module in Vault, and has no actual relation to <paramref name="path"/>
        /// </summary>
        public List<string> ListSecretPathsKV(string path, string mountPoint)
        {
            EnsureReady();

            if (_isInEmergencyBackupMode)
            {
                throw new DataException($"Cannot list secrets at path '{path}'. Vault connection is not available (using backup cache only).");
            }

            // Listings always go to Vault and are never cached.
            return new(_vaultClient.V1.Secrets.KeyValue.V1.ReadSecretPathsAsync(path, mountPoint).Result.Data.Keys);
        }
    }

}
