// Stand-in for the regional X1V1 client library and the service behind it: it keeps the doctors it
// knows, writes the metadata file of a document, and receives 59-bis documents, checking the
// document and the doctor and keeping what it received; a refusal is thrown as an exception.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace X1V1
{
    public class Medico
    {
        public string CodiceFiscale { get; set; }
        public string CodiceRegionale { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
    }

    public class X1V1 : IDisposable
    {
        /// <summary>Doctors the service knows: fiscal code to password.</summary>
        public static Dictionary<string, string> Doctors { get; } = new Dictionary<string, string>();

        /// <summary>The documents received, as (doctor's fiscal code, document type, XML).</summary>
        public static List<Tuple<string, string, string>> Received { get; } = new List<Tuple<string, string, string>>();

        public static string Folder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "X1V1");

        private string regione;
        private string loggedOn;

        public bool Log { get; set; }
        public string LogDir { get; set; }

        public void Init(string configuration, string codiceRegione)
        {
            if (string.IsNullOrEmpty(codiceRegione)) throw new Exception("X1V1: regione non impostata");
            regione = codiceRegione;
        }

        public void Logon(string password)
        {
            Logon(null, password);
        }

        public void Logon(string user, string password)
        {
            foreach (var d in Doctors)
                if ((user == null || d.Key == user) && d.Value == password) { loggedOn = d.Key; return; }
            throw new Exception("X1V1: credenziali non valide");
        }

        public string CreateDocument(Medico medico, string tipo, string codice)
        {
            if (regione == null) throw new Exception("X1V1: Init non eseguito");
            Directory.CreateDirectory(Folder);
            string name = Path.Combine(Folder, medico.CodiceFiscale + "_" + tipo + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xml");
            var doc = new XmlDocument();
            doc.LoadXml("<metadati/>");
            foreach (var kv in new[] { ("regione", regione), ("codiceFiscale", medico.CodiceFiscale), ("codiceRegionale", medico.CodiceRegionale),
                                       ("cognome", medico.Cognome), ("nome", medico.Nome), ("tipo", tipo), ("codice", codice) })
                doc.DocumentElement.AppendChild(doc.CreateElement(kv.Item1)).InnerText = kv.Item2 ?? string.Empty;
            doc.Save(name);
            return name;
        }

        public void SendDocumentAndCheckResponse59bis(Medico medico, string tipo, string codice, string xml)
        {
            if (regione == null) throw new Exception("X1V1: Init non eseguito");
            if (!Doctors.ContainsKey(medico.CodiceFiscale ?? string.Empty) || (loggedOn != null && loggedOn != medico.CodiceFiscale))
                throw new Exception("X1V1: medico " + medico.CodiceFiscale + " non abilitato");
            var doc = new XmlDocument();
            try { doc.LoadXml(xml); }
            catch (XmlException e) { throw new Exception("X1V1: documento non valido: " + e.Message); }
            if (doc.SelectSingleNode("/records/medico/codicefiscalemedico")?.InnerText != medico.CodiceFiscale)
                throw new Exception("X1V1: il documento non è del medico " + medico.CodiceFiscale);
            if (Log && !string.IsNullOrEmpty(LogDir))
            {
                Directory.CreateDirectory(LogDir);
                File.WriteAllText(Path.Combine(LogDir, "x1v1_" + tipo + ".xml"), xml);
            }
            lock (Received) Received.Add(Tuple.Create(medico.CodiceFiscale, tipo + "/" + codice, xml));
        }

        public void Dispose() { }
    }
}
