/*
 * Chooses which HashiCorp Vault nodes Initialize tries, each with its own failover.
 */
namespace VaultConnector.Models
{
    public enum VaultEnvironment
    {
        SynoTec,
        DigitalOcean
    }
}
