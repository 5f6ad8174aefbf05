/*
 * Lists the sign-in methods a caller passes to SecretsConnector.Initialize.
 */
namespace VaultConnector.Models
{
    public enum VaultAuthMethod
    {
        TLS,
        UserPass,
        ClientSecret
    }
}
