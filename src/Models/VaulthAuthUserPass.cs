/*
 * Holds the user and pass fields read from JSON for userpass login to Vault.
 */
using Newtonsoft.Json;

namespace VaultConnector.Models
{
    public class VaulthAuthUserPass
    {
        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("pass")]
        public string Pass { get; set; }
    }
}
