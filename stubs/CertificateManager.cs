// Stand-in for the host's certificate picker (Millennium.Security.CertificateManager): instead of a
// dialog it takes the current user's client-authentication certificate that has a private key, or
// null when there is none; it also finds certificates by serial number and remembers the chosen
// certificate per fiscal code.
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Millennium.Security
{
    public enum enTipoCertificato { Client, Firma }

    public static class CertificateManager
    {
        public static Dictionary<string, X509Certificate2> PersonalCertStore { get; } = new Dictionary<string, X509Certificate2>();

        private static X509Certificate2Collection Mine()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try { return new X509Certificate2Collection(store.Certificates); }
            finally { store.Close(); }
        }

        public static X509Certificate2 GetCertificateWithGui(enTipoCertificato? tipo = null)
        {
            foreach (X509Certificate2 c in Mine())
            {
                if (!c.HasPrivateKey) continue;
                foreach (X509Extension e in c.Extensions)
                {
                    if (e is X509EnhancedKeyUsageExtension eku)
                        foreach (var oid in eku.EnhancedKeyUsages)
                            if (oid.Value == "1.3.6.1.5.5.7.3.2") return c;
                }
            }
            return null;
        }

        public static X509Certificate2 GetCertificateWithSerialNumber(string serialNumber)
        {
            X509Certificate2Collection found = Mine().Find(X509FindType.FindBySerialNumber, serialNumber, false);
            return found.Count > 0 ? found[0] : null;
        }
    }
}
