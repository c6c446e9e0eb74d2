// Stand-in for the national health service's side (Sistema TS): the accounts, PINs and the patient
// registry that the stand-in services share, and the service's private key (the counterpart of the
// self-made SOGEI\SanitelCF.cer) with which they decrypt what the library encrypts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services.Protocols;
using Millennium.Security.SmartcardLibrary;

namespace Sogei
{
    public class Assistito
    {
        public string CodiceFiscale { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public string Sesso { get; set; }
        public DateTime DataNascita { get; set; }
        public string ComuneNascita { get; set; }
        public string Indirizzo { get; set; }
        /// <summary>The doctor's fiscal code this patient has chosen.</summary>
        public string Medico { get; set; }
        public DateTime? DataScelta { get; set; }
        public DateTime? DataRevoca { get; set; }
    }

    /// <summary>A patient exempt by income, as the service lists them for a doctor.</summary>
    public class EsenteReddito
    {
        public string CodiceFiscale { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public string CodiceEsenzione { get; set; }
        public DateTime DataDa { get; set; }
        public DateTime DataA { get; set; }
        public string Medico { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceRegione { get; set; }
    }

    public static class NationalService
    {
        public static List<EsenteReddito> Esenti { get; } = new List<EsenteReddito>();

        /// <summary>User name to password.</summary>
        public static Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>();

        /// <summary>Doctor's fiscal code to the PIN code of the service.</summary>
        public static Dictionary<string, string> Pins { get; } = new Dictionary<string, string>();

        /// <summary>User name to the doctor's fiscal code it belongs to.</summary>
        public static Dictionary<string, string> Owners { get; } = new Dictionary<string, string>();

        public static List<Assistito> Anagrafe { get; } = new List<Assistito>();

        public static void Reset()
        {
            Accounts.Clear(); Pins.Clear(); Owners.Clear(); Anagrafe.Clear(); Esenti.Clear();
        }

        /// <summary>Registers a doctor's account and PIN.</summary>
        public static void AddDoctor(string codiceFiscale, string username, string password, string pin)
        {
            Accounts[username] = password;
            Owners[username] = codiceFiscale;
            Pins[codiceFiscale] = pin;
        }

        private static RSA privateKey;

        private static RSA PrivateKey
        {
            get
            {
                if (privateKey == null)
                {
                    using (Stream s = typeof(NationalService).Assembly.GetManifestResourceStream("SanitelCF.pfx"))
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        privateKey = (RSA)new X509Certificate2(ms.ToArray(), "stubs", X509KeyStorageFlags.Exportable).PrivateKey;
                    }
                }
                return privateKey;
            }
        }

        /// <summary>Decrypts a Base64 text encrypted with SanitelCF.cer's public key; a fault when it cannot.</summary>
        public static string Decrypt(string base64)
        {
            try
            {
                return Encoding.UTF8.GetString(PrivateKey.Decrypt(Convert.FromBase64String(base64), RSAEncryptionPadding.Pkcs1));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentNullException)
            {
                throw Fault("Dati cifrati non validi");
            }
        }

        public static SoapException Fault(string message) => new SoapException(message, SoapException.ClientFaultCode);

        /// <summary>
        /// Authenticates a call and returns the doctor's fiscal code: by user name and password, or,
        /// with the smart card, by a client certificate whose key the card has unlocked.
        /// </summary>
        public static string Authenticate(string username, string password, X509CertificateCollection certificates, string richiedente)
        {
            if ("cns_mode".Equals(password, StringComparison.OrdinalIgnoreCase) || (string.IsNullOrEmpty(username) && certificates != null && certificates.Count > 0))
            {
                foreach (X509Certificate c in certificates ?? new X509CertificateCollection())
                    if (c != null && SmartcardManager.Unlocked.Contains(new X509Certificate2(c).Thumbprint)) return richiedente;
                throw Fault("Rejected by policy. (from client)");
            }
            if (string.IsNullOrEmpty(username)) throw Fault("Il nome utente non può essere vuoto");
            if (!Accounts.TryGetValue(username, out string pw) || pw != password) throw Fault("Credenziali invalide");
            return Owners[username];
        }

        /// <summary>Checks the encrypted PIN of the doctor.</summary>
        public static void CheckPin(string codiceFiscale, string encryptedPin)
        {
            if (codiceFiscale == null || !Pins.TryGetValue(codiceFiscale, out string pin) || pin != Decrypt(encryptedPin))
                throw Fault("Pincode errato");
        }
    }
}
