// Stand-in for the sick-leave certificate client library (namespace IllnessCertificate) and the
// certificate service behind it. IllnessCertificate and MedicalCertificate do the client's and the
// service's work in process on one store: they check the credentials (or the smart card's or the
// file's certificate) and the PIN, check the certificate's mandatory fields, number issues,
// corrections and cancellations, list and return what the store holds, and write the receipt.
// A refusal is an IllnessCertificateException with the service's text. Nothing opens a connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Sogei;

namespace IllnessCertificate
{
    /// <summary>Stampa, StampaCopia and StampaElenco are the newer library's names of the same sends.</summary>
    public enum TipoInvio
    {
        Invio = 0, Stampa = 0,
        Rettifica = 1, StampaCopia = 1,
        Annullamento = 2, StampaElenco = 2
    }

    public enum TipoCertificato { INIZIO, CONTINUAZIONE, RICADUTA, SOLO_EVENTO }

    public class Medico
    {
        public string PinCode { get; set; }
        public string CodiceRegione { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceFiscale { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
    }

    public class Receipt
    {
        public string IdCertificato { get; set; }
        public string IdAnnullamento { get; set; }
    }

    public class IllnessCertificateData
    {
        public Medico Medico { get; set; } = new Medico();
        public Receipt Receipt { get; set; } = new Receipt();
        public string CodiceFiscaleLavoratore { get; set; }
        public string CognomeLavoratore { get; set; }
        public string NomeLavoratore { get; set; }
        public TipoCertificato TipoCertificato { get; set; }
        public DateTime DataRilascio { get; set; }
        public DateTime DataInizio { get; set; }
        public DateTime DataFine { get; set; }
        public string CodiceDiagnosi { get; set; }
        public bool Annullato { get; set; }

        internal IllnessCertificateData Copy()
        {
            var c = (IllnessCertificateData)MemberwiseClone();
            c.Receipt = new Receipt { IdCertificato = Receipt.IdCertificato, IdAnnullamento = Receipt.IdAnnullamento };
            return c;
        }
    }

    public class IllnessCertificateException : Exception
    {
        public IllnessCertificateException(string message) : base(message) { }
    }

    /// <summary>The certificate service's store.</summary>
    public static class CertificateService
    {
        public static List<IllnessCertificateData> Certificati { get; } = new List<IllnessCertificateData>();
        private static int next = 1;

        private static string NewNumber() => (next++).ToString("D9");

        /// <summary>Authenticates the doctor: a client certificate for FVG, otherwise the account or the smart card, and the PIN.</summary>
        internal static void Authenticate(string regione, string username, string password, string pincode, Medico medico, X509Certificate2 serverCert, X509Certificate2 authCert)
        {
            if (medico == null || string.IsNullOrEmpty(medico.CodiceFiscale)) throw new IllnessCertificateException("Codice fiscale del medico mancante");
            if ("060".Equals(regione))
            {
                if (authCert == null || !(authCert.HasPrivateKey || Millennium.Security.SmartcardLibrary.SmartcardManager.Unlocked.Contains(authCert.Thumbprint)))
                    throw new IllnessCertificateException("Certificato di autenticazione non valido");
                return;
            }
            var certs = new X509CertificateCollection();
            if (authCert != null) certs.Add(authCert);
            string owner;
            try
            {
                owner = NationalService.Authenticate(username, password, certs, medico.CodiceFiscale);
                // The client library encrypts the PIN with the service's public key.
                NationalService.CheckPin(medico.CodiceFiscale, Eu.Dedalus.MilleCommons.Utility.MilleUtils.EncryptBase64((RSACryptoServiceProvider)serverCert.PublicKey.Key, pincode));
            }
            catch (System.Web.Services.Protocols.SoapException e)
            {
                throw new IllnessCertificateException(e.Message);
            }
            if (owner != medico.CodiceFiscale) throw new IllnessCertificateException("Utente non abilitato per il medico " + medico.CodiceFiscale);
        }

        /// <summary>Issues, corrects or cancels; fills the data's receipt and returns the number given.</summary>
        internal static string Send(IllnessCertificateData data, TipoInvio ti)
        {
            if (ti == TipoInvio.Invio || ti == TipoInvio.Rettifica)
            {
                if (!Utility.CodiceFiscaleUtils.Check(data.CodiceFiscaleLavoratore)) throw new IllnessCertificateException("Codice fiscale del lavoratore non valido");
                if (string.IsNullOrEmpty(data.CodiceDiagnosi)) throw new IllnessCertificateException("Diagnosi obbligatoria");
                if (data.DataFine < data.DataInizio) throw new IllnessCertificateException("La data di fine prognosi precede la data di inizio");
            }
            IllnessCertificateData held = null;
            if (ti != TipoInvio.Invio)
            {
                held = Certificati.FirstOrDefault(c => c.Receipt.IdCertificato == data.Receipt?.IdCertificato && c.Medico.CodiceFiscale == data.Medico.CodiceFiscale && !c.Annullato);
                if (held == null) throw new IllnessCertificateException("Certificato " + data.Receipt?.IdCertificato + " non trovato");
            }
            string numero = NewNumber();
            if (ti == TipoInvio.Annullamento)
            {
                held.Annullato = true;
                held.Receipt.IdAnnullamento = numero;
                data.Receipt = new Receipt { IdCertificato = held.Receipt.IdCertificato, IdAnnullamento = numero };
                return held.Receipt.IdCertificato;
            }
            if (held != null) held.Annullato = true;
            data.Receipt = new Receipt { IdCertificato = numero };
            Certificati.Add(data.Copy());
            return numero;
        }

        internal static List<IllnessCertificateData> Lista(Medico medico, string cfPaziente, DateTime dataDa, DateTime dataA)
        {
            return Certificati.Where(c => c.Medico.CodiceFiscale == medico.CodiceFiscale && c.CodiceFiscaleLavoratore == cfPaziente && !c.Annullato
                && c.DataRilascio.Date >= dataDa.Date && c.DataRilascio.Date <= dataA.Date).Select(c => c.Copy()).ToList();
        }

        internal static string Testo(IllnessCertificateData d, TipoInvio ti, bool soloCopiaLavoratore)
        {
            var sb = new StringBuilder();
            sb.AppendLine(ti == TipoInvio.Annullamento ? "ANNULLAMENTO CERTIFICATO DI MALATTIA" : "CERTIFICATO DI MALATTIA");
            sb.AppendLine("Numero certificato: " + d.Receipt?.IdCertificato);
            if (ti == TipoInvio.Annullamento) sb.AppendLine("Numero annullamento: " + d.Receipt?.IdAnnullamento);
            sb.AppendLine("Medico: " + d.Medico.CodiceFiscale);
            sb.AppendLine("Lavoratore: " + d.CodiceFiscaleLavoratore + " " + d.CognomeLavoratore + " " + d.NomeLavoratore);
            if (ti != TipoInvio.Annullamento)
            {
                sb.AppendLine("Rilasciato il: " + d.DataRilascio.ToString("dd/MM/yyyy"));
                sb.AppendLine("Prognosi dal " + d.DataInizio.ToString("dd/MM/yyyy") + " al " + d.DataFine.ToString("dd/MM/yyyy"));
                if (!soloCopiaLavoratore) sb.AppendLine("Diagnosi: " + d.CodiceDiagnosi);
            }
            return sb.ToString();
        }
    }

    public class IllnessCertificate
    {
        public string IdCertificato { get; private set; }

        /// <summary>Sends the certificate; returns the path of the service's receipt.</summary>
        public string SendMgr(IllnessCertificateData data, TipoInvio ti, bool soloCopiaLavoratore, string username, string password, string pincode,
            bool proxyEnabled, string proxyServer, string proxyUsername, string proxyPassword, string urlInvio, string urlRettifica, string urlAnnullamento,
            X509Certificate2 serverCert, bool debug, string logPath, X509Certificate2 authCert)
        {
            CertificateService.Authenticate(data.Medico.CodiceRegione, username, password, pincode, data.Medico, serverCert, authCert);
            IdCertificato = CertificateService.Send(data, ti);
            string receipt = Path.Combine(Path.GetTempPath(), "ricevuta_" + IdCertificato + "_" + ti + ".txt");
            File.WriteAllText(receipt, CertificateService.Testo(data, ti, soloCopiaLavoratore));
            if (debug && !string.IsNullOrEmpty(logPath)) File.Copy(receipt, Path.Combine(logPath, Path.GetFileName(receipt)), true);
            return receipt;
        }

        /// <summary>Writes the receipt to the output path.</summary>
        public void Print(string receiptPath, string outputPath)
        {
            File.WriteAllText(outputPath, File.ReadAllText(receiptPath));
        }

        public List<IllnessCertificateData> ListaCertificati(X509Certificate2 serverCert, bool debug, string logPath, string url, string username, string password,
            bool proxyEnabled, string proxyServer, string proxyUsername, string proxyPassword, Medico medico, string cfPaziente, DateTime dataDa, DateTime dataA, X509Certificate2 authCert)
        {
            CertificateService.Authenticate(medico.CodiceRegione, username, password, medico.PinCode, medico, serverCert, authCert);
            return CertificateService.Lista(medico, cfPaziente, dataDa, dataA);
        }
    }

    public class MedicalCertificate
    {
        private readonly string regione;

        public MedicalCertificate(string codiceRegione)
        {
            regione = codiceRegione;
        }

        public string IdCertificato { get; private set; }

        public void SendMgr(IllnessCertificateData data, TipoInvio ti, bool soloCopiaLavoratore, string username, string password, string pincode,
            bool proxyEnabled, string proxyServer, string proxyUsername, string proxyPassword, string url, X509Certificate2 serverCert, bool debug, string debugFolder, X509Certificate2 authCert)
        {
            CertificateService.Authenticate(regione, username, password, pincode, data.Medico, serverCert, authCert);
            IdCertificato = CertificateService.Send(data, ti);
        }

        public static string GetCertificateToPrint(IllnessCertificateData data, TipoInvio ti, bool soloCopiaLavoratore)
        {
            return CertificateService.Testo(data, ti, soloCopiaLavoratore);
        }

        public List<IllnessCertificateData> ListaCertificatiMalattia(X509Certificate2 serverCert, bool debug, string debugFolder, string url, string username, string password,
            bool proxyEnabled, string proxyServer, string proxyUsername, string proxyPassword, Medico medico, string cfPaziente, DateTime dataDa, DateTime dataA, X509Certificate2 authCert)
        {
            CertificateService.Authenticate(regione, username, password, medico.PinCode, medico, serverCert, authCert);
            return CertificateService.Lista(medico, cfPaziente, dataDa, dataA);
        }

        public IllnessCertificateData RistampaCertificatoMalattia(X509Certificate2 serverCert, string url, string username, string password,
            bool proxyEnabled, string proxyServer, string proxyUsername, string proxyPassword, Medico medico, string cfPaziente, string protocollo, X509Certificate2 authCert)
        {
            CertificateService.Authenticate(regione, username, password, medico.PinCode, medico, serverCert, authCert);
            IllnessCertificateData held = CertificateService.Certificati.FirstOrDefault(c => c.Receipt.IdCertificato == protocollo && c.CodiceFiscaleLavoratore == cfPaziente && c.Medico.CodiceFiscale == medico.CodiceFiscale);
            if (held == null) throw new IllnessCertificateException("Nessun certificato con protocollo " + protocollo);
            return held.Copy();
        }
    }
}
