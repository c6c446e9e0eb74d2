// Stand-ins for the national service's patient registry services: the patients client library
// (Millennium.PDS.PatientsClient.PATIENTS_client, client and service in process) and the older
// generated SOAP client of the patient list (LACN.ElencoAssistitiServiceReference). Both check the
// credentials (or the smart card's certificate) and the PIN, answer from the stand-in registry of
// the national service, or the client takes a forced response, and never open a connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using Beans;
using Sogei;

namespace LACN.ElencoAssistitiServiceReference
{
    public class Messaggio
    {
        public string codiceMessaggio { get; set; }
        public string descrizioneMessaggio { get; set; }
    }

    public class AssistitoDTO
    {
        public string codiceFiscale { get; set; }
        public string cognome { get; set; }
        public string nome { get; set; }
        public string sesso { get; set; }
        public string dataNascita { get; set; }
        public string comuneNascita { get; set; }
        public string indirizzo { get; set; }
        public string dataScelta { get; set; }
        public string dataRevoca { get; set; }
    }

    public class ElencoAssistitiDTO
    {
        public string pinCodeIn { get; set; }
        public string codRegMedIn { get; set; }
        public string codAslMedIn { get; set; }
        public Messaggio[] listaMessaggi { get; set; }
        public AssistitoDTO[] elencoAssistiti { get; set; }
    }

    [System.Web.Services.WebServiceBinding(Name = "ElencoAssistitiService")]
    public class ElencoAssistitiService : SoapHttpClientProtocol
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public ElencoAssistitiDTO visualizzaElencoAssistiti(ElencoAssistitiDTO request)
        {
            TraceExtension.TraceExtension.XmlRequest = TraceExtension.TraceExtension.ToXml(request);
            TraceExtension.TraceExtension.XmlResponse = null;
            // On HttpWebClientProtocol, ClientCertificates only supplies client certificates for
            // the TLS handshake of the HTTP request. In this stub it is handed to
            // NationalService.Authenticate instead, which accepts the call when a certificate's
            // thumbprint is in SmartcardManager.Unlocked (or rejects it) before any PIN is
            // checked.
            string medico = NationalService.Authenticate(Username, Password, ClientCertificates, null);
            var response = new ElencoAssistitiDTO { codRegMedIn = request.codRegMedIn, codAslMedIn = request.codAslMedIn };
            try
            {
                NationalService.CheckPin(medico, request.pinCodeIn);
                response.listaMessaggi = new[] { new Messaggio { codiceMessaggio = "MA01", descrizioneMessaggio = "Operazione eseguita correttamente" } };
                response.elencoAssistiti = Registro.Assistiti(medico, false);
            }
            catch (SoapException e)
            {
                response.listaMessaggi = new[] { new Messaggio { codiceMessaggio = "MA99", descrizioneMessaggio = e.Message } };
            }
            TraceExtension.TraceExtension.XmlResponse = TraceExtension.TraceExtension.ToXml(response);
            return response;
        }
    }

    /// <summary>The registry's answer for a doctor.</summary>
    internal static class Registro
    {
        internal static AssistitoDTO[] Assistiti(string medico, bool soloScelteERevoche)
        {
            return NationalService.Anagrafe.Where(a => a.Medico == medico && (!soloScelteERevoche || a.DataScelta.HasValue || a.DataRevoca.HasValue))
                .Select(a => new AssistitoDTO
                {
                    codiceFiscale = a.CodiceFiscale, cognome = a.Cognome, nome = a.Nome, sesso = a.Sesso,
                    dataNascita = a.DataNascita.ToString("yyyy-MM-dd"), comuneNascita = a.ComuneNascita, indirizzo = a.Indirizzo,
                    dataScelta = a.DataScelta?.ToString("yyyy-MM-dd") ?? "", dataRevoca = a.DataRevoca?.ToString("yyyy-MM-dd") ?? ""
                }).ToArray();
        }
    }
}

namespace Millennium.PDS.PatientsClient
{
    using LACN.ElencoAssistitiServiceReference;

    public static class PATIENTS_client
    {
        /// <summary>Authenticates the doctor (account and PIN, or the smart card's certificate); returns the doctor's fiscal code.</summary>
        private static string Authenticate(User user, Credenziali cred, X509Certificate2 certificate)
        {
            var certs = new X509CertificateCollection();
            if (certificate != null) certs.Add(certificate);
            string medico = NationalService.Authenticate(cred.Username, cred.Password, certs, user.CodiceFiscale);
            if (medico != user.CodiceFiscale) throw NationalService.Fault("Utente non abilitato per il medico " + user.CodiceFiscale);
            if (!"cns_mode".Equals(cred.Password, StringComparison.OrdinalIgnoreCase))
            {
                var key = (RSACryptoServiceProvider)DAO.Millewin.ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer").PublicKey.Key;
                NationalService.CheckPin(medico, Eu.Dedalus.MilleCommons.Utility.MilleUtils.EncryptBase64(key, cred.Pincode));
            }
            return medico;
        }

        private static string PracticeFormat(IEnumerable<AssistitoDTO> assistiti, string medico)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<ElencoAssistiti/>");
            doc.DocumentElement.SetAttribute("CodiceFiscaleMedico", medico);
            foreach (AssistitoDTO a in assistiti)
            {
                XmlElement e = doc.CreateElement("Assistito");
                foreach (var f in new[] { ("CodiceFiscale", a.codiceFiscale), ("Cognome", a.cognome), ("Nome", a.nome), ("Sesso", a.sesso), ("DataNascita", a.dataNascita),
                                          ("ComuneNascita", a.comuneNascita), ("Indirizzo", a.indirizzo), ("DataScelta", a.dataScelta), ("DataRevoca", a.dataRevoca) })
                    e.AppendChild(doc.CreateElement(f.Item1)).InnerText = f.Item2 ?? "";
                doc.DocumentElement.AppendChild(e);
            }
            return doc.OuterXml;
        }

        private static string Lista(User user, Credenziali cred, X509Certificate2 certificate, string forcedResponse, bool soloScelteERevoche)
        {
            AssistitoDTO[] assistiti;
            if (!string.IsNullOrEmpty(forcedResponse))
            {
                using (var r = new StringReader(forcedResponse))
                    assistiti = ((ElencoAssistitiDTO)new XmlSerializer(typeof(ElencoAssistitiDTO)).Deserialize(r)).elencoAssistiti ?? new AssistitoDTO[0];
            }
            else
            {
                assistiti = Registro.Assistiti(Authenticate(user, cred, certificate), soloScelteERevoche);
            }
            return PracticeFormat(assistiti, user.CodiceFiscale);
        }

        public static string GetXmlInFormatoMw_ListaAnagrafiche(string servizio, User user, Credenziali cred, X509Certificate2 certificate, int tentativi, string url, string forcedResponse, object extra)
        {
            return Lista(user, cred, certificate, forcedResponse, false);
        }

        public static string GetXmlInFormatoMw_ListaScelteERevocheEAssenti(string servizio, User user, Credenziali cred, X509Certificate2 certificate, int tentativi, string url, string forcedResponse, object extra)
        {
            return Lista(user, cred, certificate, forcedResponse, true);
        }

        /// <summary>The patients exempt by income that the service lists for the doctor, or those of the forced response.</summary>
        public static List<PazienteEsenteReddito> GetListaPazientiEsentiReddito(string servizio, User user, Credenziali cred, X509Certificate2 certificate, int tentativi, string url, string forcedResponse, object extra)
        {
            if (!string.IsNullOrEmpty(forcedResponse))
            {
                using (var r = new StringReader(forcedResponse))
                    return (List<PazienteEsenteReddito>)new XmlSerializer(typeof(List<PazienteEsenteReddito>)).Deserialize(r);
            }
            string medico = Authenticate(user, cred, certificate);
            return NationalService.Esenti.Where(e => e.Medico == medico).Select(e => new PazienteEsenteReddito
            {
                CodiceFiscale = e.CodiceFiscale, Cognome = e.Cognome, Nome = e.Nome, CodiceEsenzione = e.CodiceEsenzione,
                DataDa = e.DataDa, DataA = e.DataA, CodiceAsl = e.CodiceAsl, CodiceRegione = e.CodiceRegione
            }).ToList();
        }
    }
}
