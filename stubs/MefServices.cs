// Stand-ins for the national prescription services: the upload service (sends and cancellations)
// and its generated SOAP client (LACN.InvioMefServiceReference), the Aosta Valley upload client
// (LACN.VDASendToMefServiceReference), both in process, and a loopback HTTP server (127.0.0.1 only)
// that answers the SOAP calls the library builds by hand: the outcome of each prescription, the
// summary of the uploads, the credential check and the legacy income-exemption list. All answer
// from what the upload stand-ins keep and from the stand-in national registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using Millennium.Security.SmartcardLibrary;

namespace Sogei
{
    public class RicettaRicevuta
    {
        public string Bar1 { get; set; }
        public string Bar2 { get; set; }
        public string CodiceFiscalePaziente { get; set; }
        /// <summary>The protocol of the upload that cancelled it, null while it stands.</summary>
        public string AnnullataCon { get; set; }
        public List<KeyValuePair<string, string>> Errori { get; } = new List<KeyValuePair<string, string>>();
    }

    public class Invio
    {
        public string Protocollo { get; set; }
        public string Medico { get; set; }
        public DateTime DataInvio { get; set; }
        public List<RicettaRicevuta> Ricette { get; } = new List<RicettaRicevuta>();

        /// <summary>2 without errors, 4 with discarded prescriptions, 5 when all are discarded.</summary>
        public string Stato => Ricette.All(r => r.Errori.Count == 0) ? "2" : Ricette.All(r => r.Errori.Count > 0) ? "5" : "4";
    }

    /// <summary>An upload the service refuses as a whole, with its outcome code.</summary>
    public class Rifiuto : Exception
    {
        public string Codice { get; }
        public Rifiuto(string codice, string descrizione) : base(descrizione) { Codice = codice; }
    }

    /// <summary>The uploads the national prescription service keeps.</summary>
    public static class MefStore
    {
        public static List<Invio> Invii { get; } = new List<Invio>();
        private static int next = 1;

        private static XmlNode Child(XmlNode n, string name) => n.SelectSingleNode("*[local-name()='" + name + "']");

        /// <summary>Reads the zipped upload, checks the PIN and each prescription, cancels the sent ones it names
        /// (or refuses it when one is not found), keeps it and returns its protocol.</summary>
        internal static string Ricevi(byte[] zip, string medicoAutenticato, bool checkPin)
        {
            var doc = new XmlDocument();
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                using (var r = new StreamReader(archive.Entries[0].Open()))
                    doc.LoadXml(r.ReadToEnd());
            }
            catch (Exception e) when (e is InvalidDataException || e is XmlException || e is ArgumentOutOfRangeException)
            {
                return null;
            }
            var ricette = doc.DocumentElement.SelectNodes("*[local-name()='RicettaI']").Cast<XmlNode>().ToList();
            var annullamenti = doc.DocumentElement.SelectNodes("*[local-name()='RicettaC']").Cast<XmlNode>().ToList();
            string medico = ricette.Concat(annullamenti).Select(r => Child(r, "Ricetta2")?.InnerText).FirstOrDefault();
            if (medicoAutenticato != null && medico != medicoAutenticato) throw NationalService.Fault("Utente non valido per il medico prescrittore");
            if (checkPin) NationalService.CheckPin(medico, Child(Child(doc.DocumentElement, "Testata"), "PinCode")?.InnerText);
            var annullate = new List<RicettaRicevuta>();
            foreach (XmlNode c in annullamenti)
            {
                string protocollo = Child(c, "ProtocolloSAC")?.InnerText, bar1 = Child(c, "Bar1")?.InnerText, bar2 = Child(c, "Bar2")?.InnerText;
                annullate.Add(Invii.Where(i => i.Medico == medico && i.Protocollo == protocollo).SelectMany(i => i.Ricette)
                    .FirstOrDefault(x => x.Bar1 == bar1 && x.Bar2 == bar2 && x.Errori.Count == 0 && x.AnnullataCon == null)
                    ?? throw new Rifiuto("002", "Ricetta " + bar1 + bar2 + " non presente nell'invio " + protocollo));
            }
            var invio = new Invio { Protocollo = DateTime.Now.ToString("yyyyMMdd") + (next++).ToString("D9"), Medico = medico, DataInvio = DateTime.Now };
            foreach (XmlNode r in ricette)
            {
                var ricetta = new RicettaRicevuta { Bar1 = Child(r, "Bar1")?.InnerText, Bar2 = Child(r, "Bar2")?.InnerText };
                string cf = Child(r, "CodiceFiscale")?.InnerText;
                try { ricetta.CodiceFiscalePaziente = string.IsNullOrEmpty(cf) ? null : NationalService.Decrypt(cf); }
                catch (SoapException) { }
                if ((ricetta.Bar1 ?? "").Length != 5 || (ricetta.Bar2 ?? "").Length != 10)
                    ricetta.Errori.Add(new KeyValuePair<string, string>("1001", "Numero ricetta non valido"));
                if (Invii.SelectMany(i => i.Ricette).Any(x => x.Bar1 == ricetta.Bar1 && x.Bar2 == ricetta.Bar2 && x.Errori.Count == 0))
                    ricetta.Errori.Add(new KeyValuePair<string, string>("1002", "Ricetta già inviata"));
                if (!Utility.CodiceFiscaleUtils.Check(ricetta.CodiceFiscalePaziente))
                    ricetta.Errori.Add(new KeyValuePair<string, string>("2001", "Codice fiscale assistito non valido"));
                invio.Ricette.Add(ricetta);
            }
            foreach (RicettaRicevuta r in annullate) r.AnnullataCon = invio.Protocollo;
            lock (Invii) Invii.Add(invio);
            return invio.Protocollo;
        }
    }

    /// <summary>The loopback HTTP stand-in of the national service's SOAP endpoints.</summary>
    public static class SoapServer
    {
        private static HttpListener listener;

        public static string BaseUrl { get; private set; }

        /// <summary>Starts the server on a free port of 127.0.0.1 (once) and returns its address.</summary>
        public static string Start()
        {
            lock (typeof(SoapServer))
            {
                if (listener != null) return BaseUrl;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = "http://127.0.0.1:" + port + "/";
                listener = new HttpListener();
                listener.Prefixes.Add(BaseUrl);
                listener.Start();
                new Thread(Loop) { IsBackground = true }.Start();
                return BaseUrl;
            }
        }

        private static void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                int status = 200;
                string body;
                try
                {
                    string request;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) request = r.ReadToEnd();
                    body = Answer(ctx.Request.Headers, request);
                }
                catch (SoapException e)
                {
                    status = 500;
                    body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><soapenv:Fault>"
                        + "<faultcode>soapenv:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></soapenv:Fault></soapenv:Body></soapenv:Envelope>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>The doctor authenticated by the Basic header or by the presented certificate.</summary>
        private static string Authenticate(System.Collections.Specialized.NameValueCollection headers, string richiedente)
        {
            string cert = headers["X-Client-Certificate"];
            if (cert != null)
            {
                var certs = new X509CertificateCollection { new X509Certificate2(Convert.FromBase64String(cert)) };
                return NationalService.Authenticate(null, null, certs, richiedente);
            }
            string auth = headers["Authorization"] ?? "";
            if (!auth.StartsWith("Basic ")) throw NationalService.Fault("Rejected by policy. (from client)");
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
            return NationalService.Authenticate(pair[0], pair.Length > 1 ? pair[1] : "", null, null);
        }

        private static string Text(XmlDocument doc, string name) => doc.SelectSingleNode("//*[local-name()='" + name + "']")?.InnerText ?? "";

        private static string Envelope(string ns, string operation, string content)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
                + "<p771:" + operation + "Response xmlns:p771=\"" + ns + "\"><" + operation + "Return>" + content + "</" + operation + "Return></p771:" + operation + "Response>"
                + "</soapenv:Body></soapenv:Envelope>";
        }

        private static string E(string s) => System.Security.SecurityElement.Escape(s ?? "");

        private static string Messaggio(string codice, string descrizione) =>
            "<listaMessaggi><MessageObj><codiceMessaggio>" + codice + "</codiceMessaggio><descrizioneMessaggio>" + E(descrizione) + "</descrizioneMessaggio></MessageObj></listaMessaggi>";

        private static IEnumerable<Invio> Selezione(XmlDocument doc, string medico)
        {
            string protocollo = Text(doc, "protocolloSac");
            var it = System.Globalization.CultureInfo.GetCultureInfo("it-IT");
            DateTime.TryParse(Text(doc, "dataIniRange"), it, System.Globalization.DateTimeStyles.None, out DateTime da);
            bool hasA = DateTime.TryParse(Text(doc, "dataFineRange"), it, System.Globalization.DateTimeStyles.None, out DateTime a);
            return MefStore.Invii.Where(i => i.Medico == medico && (!string.IsNullOrEmpty(protocollo)
                ? i.Protocollo == protocollo
                : i.DataInvio.Date >= da.Date && (!hasA || i.DataInvio.Date <= a.Date)));
        }

        private static string Answer(System.Collections.Specialized.NameValueCollection headers, string request)
        {
            var doc = new XmlDocument();
            doc.LoadXml(request);
            string operation = doc.SelectSingleNode("//*[local-name()='Body']/*").LocalName;
            if (operation == "listaEsentiPerReddito") return EsentiPerReddito(Authenticate(headers, null));
            string medico = Authenticate(headers, null);
            try { NationalService.CheckPin(medico, Text(doc, "pinCodeIn")); }
            catch (SoapException e)
            {
                return operation == "visualizzaElencoStatoInvii"
                    ? Envelope("http://elencosinteticostatoinvii.ejb.auxservices.mir.sanita.finanze.it", operation, Messaggio("E100", e.Message))
                    : Envelope("http://elencoanaliticoesitoricette.ejb.auxservices.mir.sanita.finanze.it", operation, Messaggio("E100", e.Message));
            }
            var invii = Selezione(doc, medico).ToList();
            var sb = new StringBuilder();
            if (operation == "visualizzaElencoStatoRicette")
            {
                foreach (Invio i in invii)
                    foreach (RicettaRicevuta r in i.Ricette)
                        sb.Append("<ElencoEsitoRicetteRecord><codRicetta>" + E(r.Bar1 + r.Bar2) + "</codRicetta><dataAccoglienza>" + (r.Errori.Count == 0 ? i.DataInvio.ToString("yyyy-MM-ddTHH:mm:ss") : "")
                            + "</dataAccoglienza><protocolloSac>" + i.Protocollo + "</protocolloSac><errori>"
                            + string.Concat(r.Errori.Select(e => "<Errore><codice>" + e.Key + "</codice><descrizione>" + E(e.Value) + "</descrizione></Errore>"))
                            + (r.AnnullataCon == null ? "" : "<Errore><codice>A000</codice><descrizione>Ricetta annullata con protocollo " + r.AnnullataCon + "</descrizione></Errore>") + "</errori></ElencoEsitoRicetteRecord>");
                return Envelope("http://elencoanaliticoesitoricette.ejb.auxservices.mir.sanita.finanze.it", operation,
                    (invii.Count == 0 ? Messaggio("I001", "Nessuna ricetta trovata") : Messaggio("I000", "Operazione eseguita"))
                    + "<elencoEsitoRicetteRecords>" + sb + "</elencoEsitoRicetteRecords>");
            }
            if (operation == "visualizzaElencoStatoInvii")
            {
                foreach (Invio i in invii)
                    sb.Append("<ElencoStatoInviiRecord><dataInvio>" + i.DataInvio.ToString("yyyy-MM-ddTHH:mm:ss") + "</dataInvio><protocolloSac>" + i.Protocollo
                        + "</protocolloSac><statoInvio>" + i.Stato + "</statoInvio></ElencoStatoInviiRecord>");
                return Envelope("http://elencosinteticostatoinvii.ejb.auxservices.mir.sanita.finanze.it", operation,
                    (invii.Count == 0 ? Messaggio("I001", "Nessun invio trovato") : Messaggio("I000", "Operazione eseguita"))
                    + "<arrayRecordStatoInvii>" + sb + "</arrayRecordStatoInvii>");
            }
            throw NationalService.Fault("Operazione sconosciuta: " + operation);
        }

        private static string EsentiPerReddito(string medico)
        {
            var esenti = NationalService.Esenti.Where(e => e.Medico == medico).ToList();
            var sb = new StringBuilder("<codiceAsl></codiceAsl><codiceErrore>7099</codiceErrore><codiceRegione></codiceRegione><descrizioneErrore>Elaborazione terminata correttamente</descrizioneErrore>"
                + "<codiceFiscaleMedico>" + medico + "</codiceFiscaleMedico><userId></userId><assistitiEsenti>");
            foreach (EsenteReddito e in esenti)
                sb.Append("<AssistitoEsente><codiceAsl>" + E(e.CodiceAsl) + "</codiceAsl><codiceEsenzione>" + E(e.CodiceEsenzione) + "</codiceEsenzione><codiceFiscaleAss>" + e.CodiceFiscale
                    + "</codiceFiscaleAss><codiceRegione>" + E(e.CodiceRegione) + "</codiceRegione><cognome>" + E(e.Cognome) + "</cognome><dataA>" + e.DataA.ToString("yyyy-MM-dd")
                    + "</dataA><dataDa>" + e.DataDa.ToString("yyyy-MM-dd") + "</dataDa><nome>" + E(e.Nome) + "</nome></AssistitoEsente>");
            sb.Append("</assistitiEsenti>");
            return Envelope("http://ejbs", "listaEsentiPerReddito", sb.ToString());
        }
    }
}

namespace LACN.InvioMefServiceReference
{
    public class ParametriInvio
    {
        public string nomeFileAllegato { get; set; }
    }

    public class RicevutaSAC
    {
        public string codiceEsito { get; set; }
        public string descrizioneEsito { get; set; }
        public string protocolloSAC { get; set; }
    }

    [System.Web.Services.WebServiceBinding(Name = "invioTelematicoSanitaService")]
    public class invioTelematicoSanitaService : SoapHttpClientProtocol
    {
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// A generated SoapHttpClientProtocol proxy posts its SOAP request to Url through any Proxy
        /// and Credentials that are set. This stub sends nothing: it reads the sender from its own
        /// Username, Password and ClientCertificates, so Url, Proxy, Credentials and Timeout change
        /// nothing here.
        /// </summary>
        public RicevutaSAC inviaFileSanita(ParametriInvio parametri, byte[] allegato)
        {
            string medico = Sogei.NationalService.Authenticate(Username, Password, ClientCertificates, null);
            string protocollo;
            try { protocollo = Sogei.MefStore.Ricevi(allegato, medico, true); }
            catch (Sogei.Rifiuto r) { return new RicevutaSAC { codiceEsito = r.Codice, descrizioneEsito = r.Message }; }
            return protocollo == null
                ? new RicevutaSAC { codiceEsito = "001", descrizioneEsito = "File allegato " + parametri.nomeFileAllegato + " non leggibile" }
                : new RicevutaSAC { codiceEsito = "000", descrizioneEsito = "File acquisito", protocolloSAC = protocollo };
        }
    }
}

namespace LACN.VDASendToMefServiceReference
{
    public class ParametriInvio
    {
        public string nomeFileAllegato { get; set; }
    }

    public class RicevutaInvio
    {
        public string protocolloSAC { get; set; }
    }

    [System.Web.Services.WebServiceBinding(Name = "SogeiToMMG")]
    public class SogeiToMMG : SoapHttpClientProtocol
    {
        public RicevutaInvio InvioPrescrittoMMG(ParametriInvio parametri, byte[] allegato)
        {
            string protocollo = Sogei.MefStore.Ricevi(allegato, null, false) ?? throw Sogei.NationalService.Fault("File allegato non leggibile");
            return new RicevutaInvio { protocolloSAC = protocollo };
        }
    }
}
