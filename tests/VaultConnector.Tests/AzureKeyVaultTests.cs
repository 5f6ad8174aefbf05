using Azure;

using Xunit;

namespace VaultConnector.Tests
{
    // Environment variables are process-wide: these tests run one at a time.
    // stubs/setup.sh maps keyvault.example and login.example to these addresses.
    public class AzureKeyVaultTests
    {
        /// <summary>
        /// StandIn waits until both addresses accept connections before a test goes on.
        /// </summary>
        const string KeyVault = "https://127.0.0.5:443", Login = "https://127.0.0.6:443";

        public AzureKeyVaultTests()
        {
            Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", "https://login.example/");
            Environment.SetEnvironmentVariable("VAULT_CLIENT_SECRET", "client-secret-1");
        }

        [Fact]
        public void ReadsSecretsAndServesThemFromCache()
        {
            using (new StandIn("KeyVaultStandIn", KeyVault, Login))
            {
                SecretsConnector.Initialize();

                Assert.Equal("kv-db-pass", SecretsConnector.GetSecretValue("db-password"));
                var secret = SecretsConnector.GetSecret("api-key");
                Assert.Equal(("api-key", "kv-api-key"), (secret.Name, secret.Value));
                Assert.Equal("https://keyvault.example/secrets/api-key/9f8e7d6c5b4a39281706f5e4d3c2b1a0", secret.Id.ToString());
            }

            // The stand-in is gone: both come from the cache
            Assert.Equal("kv-db-pass", SecretsConnector.GetSecretValue("db-password"));
            Assert.Equal("kv-api-key", SecretsConnector.GetSecret("api-key").Value);
        }

        [Fact]
        public void UnknownSecretThrowsRequestFailedException()
        {
            using var keyVault = new StandIn("KeyVaultStandIn", KeyVault, Login);
            SecretsConnector.Initialize();

            Assert.Equal(404, Assert.Throws<RequestFailedException>(() => SecretsConnector.GetSecretValue("no-such-secret")).Status);
        }

        [Fact]
        public void InitializeWithoutClientSecretThrowsInvalidOperationException()
        {
            Environment.SetEnvironmentVariable("VAULT_CLIENT_SECRET", null);

            Assert.Throws<InvalidOperationException>(() => SecretsConnector.Initialize());
        }
    }
}
