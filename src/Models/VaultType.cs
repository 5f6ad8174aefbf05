/*
 * Chooses the backend Initialize sets up: HashiCorp Vault or Azure Key Vault.
 */
namespace VaultConnector.Models
{
    public enum VaultType
    {
        HashiCorpVault,
        AzureKeyVault
    }
}
