using System.Data;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

using VaultConnector.Models;

using Xunit;

#pragma warning disable CS0618 // the library marks its HashiCorp Vault calls obsolete

namespace VaultConnector.Tests
{
    // HashiCorpVaultConnection keeps its client and cache in static fields: these tests run one at a time,
    // each with its own secret paths. stubs/setup.sh maps the node names to these addresses.
    public class HashiCorpVaultTests
    {
        /// <summary>
        /// SynoTec logs in on OnPrem, or on DigitalOcean when only that node runs; the DigitalOcean
        /// environment logs in on Hq when only Hq runs.
        /// </summary>
        const string OnPrem = "https://127.0.0.2:8200", DigitalOcean = "https://127.0.0.3:8200", Hq = "https://127.0.0.4:8200";

        /// <summary>
        /// Giving user and password directly keeps the credentials file out of the way; the last
        /// test passes a wrong password through here.
        /// </summary>
        static void LogIn(VaultEnvironment environment = VaultEnvironment.SynoTec, string password = "app-pass") =>
            SecretsConnector.Initialize(VaultType.HashiCorpVault, environment, VaultAuthMethod.UserPass, "app", password);

        [Fact]
        public void UserPassLoginWithGivenCredentialsReadsKvV1Secret()
        {
            using var vault = new StandIn("VaultStandIn", OnPrem);
            LogIn();

            // Values come back typed as object, so ToString gives the text to compare.
            Assert.Equal("db-pass", SecretsConnector.GetHashiCorpVaultValueKV("app/db")["password"].ToString());
        }

        [Fact]
        public void UserPassLoginReadsCredentialsFromItsFileWhenNoneAreGiven()
        {
            using var vault = new StandIn("VaultStandIn", OnPrem);
            // With no credentials given, the library reads this fixed path with keys user and
            // pass. The finally block deletes the file even if Initialize throws, so no later test
            // finds it.
            File.WriteAllText("C:\\CC\\vaultauth.json", "{\"user\": \"app\", \"pass\": \"app-pass\"}");
            try
            {
                SecretsConnector.Initialize(VaultType.HashiCorpVault, VaultEnvironment.SynoTec, VaultAuthMethod.UserPass);
            }
            finally
            {
                File.Delete("C:\\CC\\vaultauth.json");
            }

            Assert.Equal(new[] { "db", "smtp", "team/" }, SecretsConnector.ListHashiCorpVaultSecretPathsKV("app"));
        }

        [Fact]
        public void TlsLoginWithClientCertificateReadsKvV2Versions()
        {
            using var vault = new StandIn("VaultStandIn", OnPrem);
            SecretsConnector.Initialize(VaultType.HashiCorpVault, VaultEnvironment.SynoTec, VaultAuthMethod.TLS);

            Assert.Equal("second", SecretsConnector.GetHashiCorpVaultValueKVV2("app/config")["mode"].ToString());
            // Version 1 selects the first array entry, at index version - 1.
            Assert.Equal("off", SecretsConnector.GetHashiCorpVaultValueKVV2("app/flags", 1)["beta"].ToString());
        }

        [Fact]
        public async Task ReadIsServedFromCacheUntilRefreshed()
        {
            using var vault = new StandIn("VaultStandIn", OnPrem);
            LogIn();
            Assert.Equal("25", SecretsConnector.GetHashiCorpVaultValueKV("app/smtp")["port"].ToString());

            // Another client changes the secret on the server
            using var http = new HttpClient { BaseAddress = new Uri("https://vault.onprem.example:8200") };
            // A separate client logs in for itself. Its POST then replaces the whole stored object
            // at kv/app/smtp.
            var login = await http.PostAsJsonAsync("/v1/auth/userpass/login/app", new { password = "app-pass" });
            http.DefaultRequestHeaders.Add("X-Vault-Token", JsonNode.Parse(await login.Content.ReadAsStringAsync())!["auth"]!["client_token"]!.ToString());
            (await http.PostAsJsonAsync("/v1/kv/app/smtp", new { port = "587" })).EnsureSuccessStatusCode();

            // Still 25, because the connector answers from its cache and not from the server.
            Assert.Equal("25", SecretsConnector.GetHashiCorpVaultValueKV("app/smtp")["port"].ToString());
            // Refresh goes back to the server and sees the new 587.
            Assert.Equal("587", SecretsConnector.RefreshHashiCorpVaultValueKV("app/smtp")["port"].ToString());
        }

        [Fact]
        public void SetWritesToTheServerAndRejectsEmptyPathOrNoValues()
        {
            using var vault = new StandIn("VaultStandIn", OnPrem);
            LogIn();

            SecretsConnector.SetHashiCorpVaultValueKV("app/new", new Dictionary<string, object> { ["token"] = "t-1" });
            // Refresh is used so that the value is read back from the server rather than from the
            // cache.
            Assert.Equal("t-1", SecretsConnector.RefreshHashiCorpVaultValueKV("app/new")["token"].ToString());
            // A path of only whitespace gives ArgumentException, and a null dictionary gives
            // ArgumentNullException.
            Assert.Throws<ArgumentException>(() => SecretsConnector.SetHashiCorpVaultValueKV(" ", new Dictionary<string, object>()));
            Assert.Throws<ArgumentNullException>(() => SecretsConnector.SetHashiCorpVaultValueKV("app/new", null));
        }

        [Fact]
        public void EachEnvironmentFailsOverToItsSecondNode()
        {
            using (new StandIn("VaultStandIn", DigitalOcean))
            {
                // Only SynoTec's second node is up, so this login succeeds only if Initialize
                // moves on after the first node fails.
                LogIn(VaultEnvironment.SynoTec);
            }
            using (new StandIn("VaultStandIn", Hq))
            {
                LogIn(VaultEnvironment.DigitalOcean);
                // The read shows that later calls go to the node that answered the login.
                Assert.Equal("ftp-pass", SecretsConnector.GetHashiCorpVaultValueKV("shared/ftp")["password"].ToString());
            }
        }

        [Fact]
        public void InitializeThrowsDataExceptionWhenNoNodeAnswersOrLoginIsRefused()
        {
            Assert.Throws<DataException>(() => LogIn());
            using var vault = new StandIn("VaultStandIn", OnPrem);
            Assert.Throws<DataException>(() => LogIn(password: "wrong"));
        }
    }
}
