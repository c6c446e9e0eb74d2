// Stand-ins for the three 59-bis web services of the Veneto ASLs and their generated SOAP clients
// (Rovigo-type, Treviso, Ovest Vicentino). Each works in process: it checks the credentials and
// the document it receives against what it holds, keeps what it received and answers in the
// service's own codes. None opens a connection, so the address set in Url is never reached.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace TraceExtension
{
    /// <summary>The SOAP trace of the last call: request and response as XML.</summary>
    public class TraceExtension
    {
        public static XmlDocument XmlRequest { get; set; }
        public static XmlDocument XmlResponse { get; set; }

        internal static XmlDocument ToXml(object o)
        {
            var doc = new XmlDocument();
            using (var sw = new StringWriter())
            {
                new XmlSerializer(o.GetType()).Serialize(sw, o);
                doc.LoadXml(sw.ToString());
            }
            return doc;
        }
    }
}

namespace LACN.Rovigo59BisServiceReference
{
    public enum tipoFlusso { MMG }

    public class flussoRequest
    {
        public string username { get; set; }
        public string password { get; set; }
        public bool zipped { get; set; }
        public byte[] data { get; set; }
        public string fileName { get; set; }
        public string mimeType { get; set; }
        public tipoFlusso tipoFlusso { get; set; }
    }

    public class erroreType
    {
        public string codiceFiscale { get; set; }
        public string descrizioneErrore { get; set; }
    }

    public class flussoResponse
    {
        public string codice { get; set; }
        public string descrizione { get; set; }
        public erroreType[] errori { get; set; }
    }

    [System.Web.Services.WebServiceBinding(Name = "FlussoMMGWSImplService")]
    public class FlussoMMGWSImplService : SoapHttpClientProtocol
    {
        /// <summary>Accounts the service holds: user name (upper case) to password.</summary>
        public static Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>();

        public static List<flussoRequest> Received { get; } = new List<flussoRequest>();

        /// <summary>
        /// A generated SoapHttpClientProtocol method sends its request through Invoke as a SOAP
        /// envelope. This one never calls Invoke, so the inherited Url, Timeout, Credentials and
        /// ClientCertificates have no effect. Only the username and password carried inside the
        /// request are checked, against the static Accounts.
        /// </summary>
        public flussoResponse invioFlusso(flussoRequest request)
        {
            TraceExtension.TraceExtension.XmlRequest = TraceExtension.TraceExtension.ToXml(request);
            flussoResponse response = Answer(request);
            TraceExtension.TraceExtension.XmlResponse = TraceExtension.TraceExtension.ToXml(response);
            return response;
        }

        private static flussoResponse Answer(flussoRequest request)
        {
            if (request.username == null || !Accounts.TryGetValue(request.username, out string pw) || pw != request.password)
                return new flussoResponse { codice = "01", descrizione = "Utente o password errati" };
            var doc = new XmlDocument();
            try { doc.LoadXml(Encoding.UTF8.GetString(request.data)); }
            catch (XmlException) { return new flussoResponse { codice = "02", descrizione = "Documento non leggibile" }; }
            string da = doc.SelectSingleNode("/records/periodo/datainizio")?.InnerText ?? "";
            string a = doc.SelectSingleNode("/records/periodo/datafine")?.InnerText ?? "";
            if (!DateTime.TryParseExact(da, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime inizio)
                || !DateTime.TryParseExact(a, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime fine)
                || inizio.Day != 1 || fine != inizio.AddMonths(1).AddDays(-1))
                return new flussoResponse { codice = "06", descrizione = "Periodo non valido" };
            var errori = new List<erroreType>();
            foreach (XmlNode p in doc.SelectNodes("/records/medico/assistito"))
            {
                string cf = p.SelectSingleNode("codicefiscale")?.InnerText;
                if (string.IsNullOrEmpty(cf) || cf.Length != 16)
                    errori.Add(new erroreType { codiceFiscale = cf, descrizioneErrore = "Codice fiscale assistito non valido: " + cf });
            }
            if (errori.Count > 0)
                return new flussoResponse { codice = "03", descrizione = "Flusso scartato", errori = errori.ToArray() };
            lock (Received) Received.Add(request);
            return new flussoResponse { codice = "04", descrizione = "Flusso acquisito" };
        }
    }
}

namespace LACN.Treviso59BisServiceReference
{
    [System.Web.Services.WebServiceBinding(Name = "Servizio59BISImplService")]
    public class Servizio59BISImplService : SoapHttpClientProtocol
    {
        /// <summary>Accounts the service holds: user name to password.</summary>
        public static Dictionary<string, string> Accounts { get; } = new Dictionary<string, string>();

        /// <summary>The documents received, as (doctor's fiscal code, ASL, XML).</summary>
        public static List<Tuple<string, string, string>> Received { get; } = new List<Tuple<string, string, string>>();

        public byte[] invioTracciato(string codiceFiscale, string username, string password, string asl, byte[] zip)
        {
            return Encoding.Default.GetBytes("<result><codiceErrore>" + Answer(codiceFiscale, username, password, asl, zip, out string text)
                + "</codiceErrore><descrizioneErrore>" + System.Security.SecurityElement.Escape(text) + "</descrizioneErrore></result>");
        }

        private static string Answer(string cf, string username, string password, string asl, byte[] zip, out string text)
        {
            text = "";
            if (username == null || !Accounts.TryGetValue(username, out string pw) || pw != password) { text = "Credenziali non valide"; return "100"; }
            string xml;
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                using (var r = new StreamReader(archive.Entries[0].Open()))
                    xml = r.ReadToEnd();
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                if (doc.SelectSingleNode("/records/medico/codiceFiscaleMedico")?.InnerText != cf) { text = "Medico del tracciato diverso dal mittente"; return "200"; }
            }
            catch (Exception e) when (e is InvalidDataException || e is XmlException || e is ArgumentOutOfRangeException)
            {
                text = "Tracciato non leggibile"; return "300";
            }
            lock (Received) Received.Add(Tuple.Create(cf, asl, xml));
            text = "OK";
            return "000";
        }
    }
}

namespace LACN.OvestVicentino59BisServiceReference
{
    [System.Web.Services.WebServiceBinding(Name = "MmgConnectorService")]
    public class MmgConnectorService : SoapHttpClientProtocol
    {
        /// <summary>Doctors the connector accepts, by fiscal code.</summary>
        public static HashSet<string> Doctors { get; } = new HashSet<string>();

        /// <summary>The messages received, as (doctor's fiscal code, message).</summary>
        public static List<Tuple<string, string>> Received { get; } = new List<Tuple<string, string>>();

        public string sendMessageA(string tipo, string codiceFiscale, string message)
        {
            string code = null, error = null;
            if (tipo != "SA59BIS") { code = "200"; error = "Tipo messaggio sconosciuto"; }
            else if (!Doctors.Contains(codiceFiscale)) { code = "204"; error = "Medico sconosciuto"; }
            else if (!message.Contains("<MSH></MSH>")) { code = "100"; error = "Segmento MSH mancante"; }
            else
            {
                try { new XmlDocument().LoadXml(message); }
                catch (XmlException) { code = "102"; error = "Messaggio non leggibile"; }
            }
            if (code == null) lock (Received) Received.Add(Tuple.Create(codiceFiscale, message));
            return "<ACK xmlns=\"urn:hl7-org:v2xml\"><MSA><MSA.1>" + (code == null ? "AA" : "AE") + "</MSA.1>"
                + (code == null ? "" : "<MSA.6><CE.1>" + code + "</CE.1><CE.2>" + error + "</CE.2></MSA.6>") + "</MSA></ACK>";
        }
    }
}
