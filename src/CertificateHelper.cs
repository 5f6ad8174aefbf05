/*
 * Supplies the client certificate for TLS login to Vault. On Linux it is built from PEM files at
 * fixed paths; on Windows it is taken from the local machine's personal store.
 */
using System.Data;
using System.Security.Cryptography.X509Certificates;

namespace VaultConnector
{
    internal static class CertificateHelper
    {
        internal static X509Certificate2 GetCertificateLinux()
        {
            string certPem = File.ReadAllText("/belratia/ssl/VaultAuth.crt");
            string keyPem = File.ReadAllText("/belratia/ssl/VaultAuth.key");
            // Pairs the PEM certificate with its private key; a missing file throws from
            // ReadAllText before this line.
            return X509Certificate2.CreateFromPem(certPem.AsSpan(), keyPem.AsSpan());
        }

        internal static X509Certificate2 GetCertificateWindows()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // Keeps certificates valid right now whose subject name contains "VaultAuth", then
            // takes the one with the latest NotBefore; chain validation is not required.
            store.Open(OpenFlags.ReadOnly);
            // Search in 'My' for a valid certificate with subject VaultAuth
            var cert = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                .Find(X509FindType.FindBySubjectName, "VaultAuth", false)
                .OfType<X509Certificate2>()
                .OrderByDescending(c => c.NotBefore)
                .FirstOrDefault();
            store.Close();

            // No cert is available, error out!
            if (cert == null)
            {
                // Thrown when no certificate passes both filters.
                throw new DataException("Cannot find valid certificate with the name VaultAuth");
            }
            return cert;
        }
    }
}
