using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LACN.Tests
{
    /// <summary>
    /// A self-signed client-authentication certificate with its private key, put in the current
    /// user's store and removed after. Mono has no CertificateRequest and its X509Store.Add keeps no
    /// private key, so Mono.Security builds the certificate and imports it with its key into the
    /// same store.
    /// </summary>
    internal sealed class TestCertificate : IDisposable
    {
        private readonly Mono.Security.X509.X509Certificate stored;

        public X509Certificate2 Certificate { get; }

        public RSA Key { get; }

        public TestCertificate(string subject = "CN=Medico di prova")
        {
            var rsa = new RSACryptoServiceProvider(2048);
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = subject,
                SubjectName = subject,
                NotBefore = DateTime.Now.AddDays(-1),
                NotAfter = DateTime.Now.AddYears(1),
                SubjectPublicKey = rsa,
                Hash = "SHA256"
            };
            var eku = new Mono.Security.X509.Extensions.ExtendedKeyUsageExtension();
            eku.KeyPurpose.Add("1.3.6.1.5.5.7.3.2");
            builder.Extensions.Add(eku);
            stored = new Mono.Security.X509.X509Certificate(builder.Sign(rsa)) { RSA = rsa };
            Mono.Security.X509.X509StoreManager.CurrentUser.Personal.Import(stored);
            Certificate = new X509Certificate2(stored.RawData);
            Key = rsa;
        }

        /// <summary>The certificate with its private key, as a PKCS#12 file's bytes.</summary>
        public byte[] Pfx(string password)
        {
            var p12 = new Mono.Security.X509.PKCS12 { Password = password };
            p12.AddCertificate(stored);
            p12.AddPkcs8ShroudedKeyBag(Key);
            return p12.GetBytes();
        }

        public void Dispose()
        {
            Mono.Security.X509.X509StoreManager.CurrentUser.Personal.Remove(stored);
        }
    }
}
