// Stand-in for the host program (Millennium.Millewin.Contract): the IMillewin contract through which
// LACN reaches the host's records, and an in-memory host (InMemoryMillewin) that holds the doctor,
// patients, visits, PPIPs, admissions, municipalities and options that the example or a test puts
// in. Every query filters what it holds; every write is kept so it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;

namespace Millennium.Millewin.Contract
{
    /// <summary>
    /// Keeps a host's records in memory behind the IMillewin contract, and the constructor
    /// registers the instance and its user in Globals. Activity queries filter the BackEnd lists by
    /// doctor and by an inclusive range of whole days. Patients and prescriptions are found under
    /// either form of their id. Options, extended prescription fields, notices, exemptions and
    /// certificates are written into BackEnd, so they can be read back. An option or extended field
    /// that was never set reads as an empty string, and GetTransCod ignores its path.
    /// </summary>
    public enum TipoOpzione { Altro, Stazione, Utente, CAR, Generiche, Globale }

    public interface IMillewin
    {
        User User { get; }
        BackEnd BackEnd { get; }
        List<Visita> GetListaVisite(DateTime dataDa, DateTime dataA, IdMwUser medico);
        List<Visita> GetListaPPIPAdiADp(DateTime dataDa, DateTime dataA, IdMwUser medico);
        List<Ricovero> GetListaRicoveri(DateTime dataDa, DateTime dataA, IdMwUser medico);
        Paziente GetPazientePerFlussi(string idEsa);
        List<Comune> GetComuni(string descrizione);
        string GetOpzione(TipoOpzione tipo, string nome);
        void SetOpzione(TipoOpzione tipo, string nome, string valore);
        void InserisciCertificatoConAllegato(string idPaziente, string tipoReferto, string idCertificato, string testo, string allegato,
            DateTime data, DateTime? dataInizio, int? giorni, string diagnosi);
        List<Impegnativa> GetImpegnative(DateTime dataDa, DateTime dataA, bool soloPrescrScan);
        List<Impegnativa> GetImpegnative(string idPaziente, string idImpegnativa);
        List<Impegnativa> GetImpegnativeByPrescriptorId(DateTime dataDa, DateTime dataA, bool soloPrescrScan);
        Paziente GetPaziente(string idPaziente);
        string GetExtendedImpegnativa(Beans.Interface.IIdMw idPaziente, string idImpegnativa, string chiave);
        string GetExtendedImpegnativa(string idPaziente, string idImpegnativa, string chiave);
        void SetExtendedImpegnativa(Beans.Interface.IIdMw idPaziente, string idImpegnativa, string chiave, string valore);
        void SetExtendedImpegnativa(string idPaziente, string idImpegnativa, string chiave, string valore);
        string GeneraPublImpegnativaString(string idPaziente, string idImpegnativa);
        string GetGruppoFarmacoSostituibile(string minsan);
        ITransCod GetTransCod(string dbfPath);
        string GetIdPrivatoMedTrackPaziente(string codice, string idPaziente);
        string GetIdPazienteByCodiceFiscale(string codiceFiscale);
        List<Esenzione> GetListaEsenzioniSuPazientiPerUtente(string idUtente);
        bool DisattivaEsenzioni(string idUtente, List<Esenzione> esenzioni);
        bool InserisciAvvisoSuiPazienti(List<Beans.Interface.IIdMw> pazienti, string testo);
        void InserisciAvviso(Beans.Interface.IIdMw idPaziente, string testo);
        void InserisciAvviso(string idPaziente, string testo);
        void SalvaEsenzione(Esenzione esenzione);
        List<string> GetListaCodiciFiscaliPazientiDaNonModificarePerUtente(string idUtente);
        string GetIdPazienteByCodiceFiscaleAndTitolare(string codiceFiscale, IdMwUser titolare);
    }

    /// <summary>The host's code conversion table (TRANSCOD.dbf), open while a send is built.</summary>
    public interface ITransCod : IDisposable
    {
    }

    /// <summary>A certificate filed in a patient's record.</summary>
    public class CertificatoArchiviato
    {
        public string IdPaziente { get; set; }
        public string TipoReferto { get; set; }
        public string IdCertificato { get; set; }
        public string Testo { get; set; }
        public string Allegato { get; set; }
        public DateTime Data { get; set; }
        public DateTime? DataInizio { get; set; }
        public int? Giorni { get; set; }
        public string Diagnosi { get; set; }
    }

    /// <summary>The host's records. Each activity names its patient and the doctor it belongs to.</summary>
    public class BackEnd
    {
        public List<Paziente> Pazienti { get; } = new List<Paziente>();
        public List<Visita> Visite { get; } = new List<Visita>();
        public List<PPIP> Ppips { get; } = new List<PPIP>();
        public List<Ricovero> Ricoveri { get; } = new List<Ricovero>();
        public List<Comune> Comuni { get; } = new List<Comune>();
        public Dictionary<string, string> Opzioni { get; } = new Dictionary<string, string>();
        public Credenziali CredenzialiTS { get; set; }
        public Credenziali CredenzialiRegionali { get; set; }
        public bool CredenzialiTSBloccate { get; set; }
        public List<CertificatoArchiviato> Certificati { get; } = new List<CertificatoArchiviato>();
        public List<Impegnativa> Impegnative { get; } = new List<Impegnativa>();
        /// <summary>Extended fields of prescriptions: (patient id, prescription id, key) to value.</summary>
        public Dictionary<Tuple<string, string, string>, string> EstesiImpegnative { get; } = new Dictionary<Tuple<string, string, string>, string>();
        /// <summary>The drug catalogue: MINSAN code to its group of substitutable drugs.</summary>
        public Dictionary<string, string> GruppiSostituibili { get; } = new Dictionary<string, string>();
    }

    public class InMemoryMillewin : IMillewin
    {
        public InMemoryMillewin(User user)
        {
            // The host's dialogs log to the "AcnDialog" log4net repository, which it creates at start.
            Millennium.Log.LoggerManager.AddToLogger("AcnDialog", new System.IO.FileInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg", "AcnDialog.log.xml")));
            // The host's installation holds the "log" folder beside the program.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"));
            User = user;
            Globals.Millewin = this;
            Globals.User = user;
        }

        public User User { get; set; }

        public BackEnd BackEnd { get; } = new BackEnd();

        private static bool InPeriod(Visita v, DateTime dataDa, DateTime dataA, IdMwUser medico)
        {
            return v.Medico == medico.IdStr && v.DataEffettuazione.Date >= dataDa.Date && v.DataEffettuazione.Date <= dataA.Date;
        }

        public List<Visita> GetListaVisite(DateTime dataDa, DateTime dataA, IdMwUser medico)
        {
            return BackEnd.Visite.Where(v => InPeriod(v, dataDa, dataA, medico)).ToList();
        }

        public List<Visita> GetListaPPIPAdiADp(DateTime dataDa, DateTime dataA, IdMwUser medico)
        {
            return BackEnd.Ppips.Where(v => InPeriod(v, dataDa, dataA, medico)).Cast<Visita>().ToList();
        }

        public List<Ricovero> GetListaRicoveri(DateTime dataDa, DateTime dataA, IdMwUser medico)
        {
            return BackEnd.Ricoveri.Where(v => InPeriod(v, dataDa, dataA, medico)).ToList();
        }

        public Paziente GetPazientePerFlussi(string idEsa)
        {
            return BackEnd.Pazienti.FirstOrDefault(p => p.IdMw.IdEsa == idEsa);
        }

        public List<Comune> GetComuni(string descrizione)
        {
            return BackEnd.Comuni.Where(c => string.Equals(c.Descrizione, descrizione, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static string Key(TipoOpzione tipo, string nome) => tipo + "|" + nome;

        public string GetOpzione(TipoOpzione tipo, string nome)
        {
            return BackEnd.Opzioni.TryGetValue(Key(tipo, nome), out string v) ? v : string.Empty;
        }

        public void SetOpzione(TipoOpzione tipo, string nome, string valore)
        {
            BackEnd.Opzioni[Key(tipo, nome)] = valore;
        }

        /// <summary>The patient held under either form of its id (IdStr or the hexadecimal IdEsa).</summary>
        private Paziente Find(string id)
        {
            return BackEnd.Pazienti.FirstOrDefault(p => p.IdMw.IdStr == id || p.IdMw.IdEsa == id);
        }

        /// <summary>The prescription held under either form of its id.</summary>
        private Impegnativa FindImpegnativa(string idPaziente, string idImpegnativa)
        {
            Paziente p = Find(idPaziente);
            return BackEnd.Impegnative.FirstOrDefault(i => (p == null || i.IdPazienteMw.IdStr == p.IdMw.IdStr)
                && (i.Id == idImpegnativa || Utility.StringExtensions.StringToHex(i.Id) == idImpegnativa));
        }

        private Tuple<string, string, string> ExtendedKey(string idPaziente, string idImpegnativa, string chiave)
        {
            Impegnativa i = FindImpegnativa(idPaziente, idImpegnativa);
            return i == null ? null : Tuple.Create(i.IdPazienteMw.IdStr, i.Id, chiave);
        }

        private IEnumerable<Impegnativa> Periodo(DateTime dataDa, DateTime dataA, bool soloPrescrScan)
        {
            return BackEnd.Impegnative.Where(i => i.Data.Date >= dataDa.Date && i.Data.Date <= dataA.Date && (!soloPrescrScan || i.Scansionata));
        }

        public List<Impegnativa> GetImpegnative(DateTime dataDa, DateTime dataA, bool soloPrescrScan)
        {
            return Periodo(dataDa, dataA, soloPrescrScan).Where(i => Find(i.IdPazienteMw.IdStr)?.Titolare == User.IdMw.IdStr).ToList();
        }

        public List<Impegnativa> GetImpegnative(string idPaziente, string idImpegnativa)
        {
            Impegnativa i = FindImpegnativa(idPaziente, idImpegnativa);
            return i == null ? new List<Impegnativa>() : new List<Impegnativa> { i };
        }

        public List<Impegnativa> GetImpegnativeByPrescriptorId(DateTime dataDa, DateTime dataA, bool soloPrescrScan)
        {
            return Periodo(dataDa, dataA, soloPrescrScan).Where(i => i.IdPrescrittore == User.IdMw.IdStr).ToList();
        }

        public Paziente GetPaziente(string idPaziente) => Find(idPaziente);

        public string GetExtendedImpegnativa(Beans.Interface.IIdMw idPaziente, string idImpegnativa, string chiave)
        {
            return GetExtendedImpegnativa(idPaziente.IdStr, idImpegnativa, chiave);
        }

        public string GetExtendedImpegnativa(string idPaziente, string idImpegnativa, string chiave)
        {
            var key = ExtendedKey(idPaziente, idImpegnativa, chiave);
            return key != null && BackEnd.EstesiImpegnative.TryGetValue(key, out string v) ? v : string.Empty;
        }

        public void SetExtendedImpegnativa(Beans.Interface.IIdMw idPaziente, string idImpegnativa, string chiave, string valore)
        {
            SetExtendedImpegnativa(idPaziente.IdStr, idImpegnativa, chiave, valore);
        }

        public void SetExtendedImpegnativa(string idPaziente, string idImpegnativa, string chiave, string valore)
        {
            var key = ExtendedKey(idPaziente, idImpegnativa, chiave) ?? throw new ArgumentException("Impegnativa " + idImpegnativa + " non trovata");
            BackEnd.EstesiImpegnative[key] = valore;
        }

        /// <summary>The prescription as the host's Publ_Impegnativa XML.</summary>
        public string GeneraPublImpegnativaString(string idPaziente, string idImpegnativa)
        {
            Impegnativa i = FindImpegnativa(idPaziente, idImpegnativa) ?? throw new ArgumentException("Impegnativa " + idImpegnativa + " non trovata");
            Paziente p = Find(i.IdPazienteMw.IdStr);
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<Publ_Impegnativa><Elenco_pazienti><PAZIENTE><PERSONA/></PAZIENTE></Elenco_pazienti></Publ_Impegnativa>");
            System.Xml.XmlNode persona = doc.SelectSingleNode("//PERSONA");
            persona.AppendChild(doc.CreateElement("codice_fiscale")).InnerText = p?.CodiceFiscale ?? "";
            persona.AppendChild(doc.CreateElement("cognome")).InnerText = p?.Cognome ?? "";
            persona.AppendChild(doc.CreateElement("nome")).InnerText = p?.Nome ?? "";
            doc.DocumentElement.AppendChild(doc.CreateElement("id_impegnativa")).InnerText = i.Id;
            doc.DocumentElement.AppendChild(doc.CreateElement("data_prescrizione")).InnerText = i.Data.ToString("yyyy-MM-dd");
            if (!string.IsNullOrEmpty(i.Descrizione))
            {
                bool farmaco = !string.IsNullOrEmpty(i.CodiceMinsan);
                System.Xml.XmlNode elenco = doc.DocumentElement.AppendChild(doc.CreateElement(farmaco ? "Elenco_prescrizioni_farmaci" : "Elenco_prescrizioni_varie"));
                System.Xml.XmlNode pr = elenco.AppendChild(doc.CreateElement(farmaco ? "PRESCRIZIONE_FARMACO" : "PRESCRIZIONE_VARIA"));
                pr.AppendChild(doc.CreateElement("nome_prescrizione")).InnerText = i.Descrizione;
                if (farmaco) pr.AppendChild(doc.CreateElement("codice_minsan")).InnerText = i.CodiceMinsan;
                pr.AppendChild(doc.CreateElement("quantita")).InnerText = i.Quantita.ToString();
            }
            return doc.OuterXml;
        }

        public string GetGruppoFarmacoSostituibile(string minsan)
        {
            return BackEnd.GruppiSostituibili.TryGetValue(minsan, out string g) ? g : string.Empty;
        }

        public ITransCod GetTransCod(string dbfPath) => new TransCod();

        /// <summary>The patient's id in the regional tracking system: the code followed by the patient's id.</summary>
        public string GetIdPrivatoMedTrackPaziente(string codice, string idPaziente)
        {
            return codice + (idPaziente ?? string.Empty);
        }

        public string GetIdPazienteByCodiceFiscale(string codiceFiscale)
        {
            return BackEnd.Pazienti.FirstOrDefault(p => p.CodiceFiscale == codiceFiscale)?.IdMw.IdStr;
        }

        public List<Esenzione> GetListaEsenzioniSuPazientiPerUtente(string idUtente)
        {
            return BackEnd.Pazienti.Where(p => p.Titolare == idUtente).SelectMany(p => p.Esenzioni).ToList();
        }

        public bool DisattivaEsenzioni(string idUtente, List<Esenzione> esenzioni)
        {
            foreach (Esenzione e in esenzioni)
            {
                Paziente p = Find(e.IdPazienteMw.IdStr);
                if (p == null || p.Titolare != idUtente) return false;
                foreach (Esenzione held in p.Esenzioni.Where(h => h.Codice == e.Codice && h.Sigla == "B")) held.Sigla = "b";
            }
            return true;
        }

        public bool InserisciAvvisoSuiPazienti(List<Beans.Interface.IIdMw> pazienti, string testo)
        {
            foreach (var id in pazienti) InserisciAvviso(id, testo);
            return true;
        }

        public void InserisciAvviso(Beans.Interface.IIdMw idPaziente, string testo) => InserisciAvviso(idPaziente.IdStr, testo);

        public void InserisciAvviso(string idPaziente, string testo)
        {
            (Find(idPaziente) ?? throw new ArgumentException("Paziente " + idPaziente + " non trovato")).Avvisi.Add(testo);
        }

        /// <summary>Stores the exemption on its patient (a held one is updated in place), referring to the patient by its own id.</summary>
        public void SalvaEsenzione(Esenzione esenzione)
        {
            Paziente p = Find(esenzione.IdPazienteMw.IdStr) ?? throw new ArgumentException("Paziente non trovato");
            esenzione.IdPazienteMw = p.IdMw;
            if (!p.Esenzioni.Contains(esenzione)) p.Esenzioni.Add(esenzione);
        }

        public List<string> GetListaCodiciFiscaliPazientiDaNonModificarePerUtente(string idUtente)
        {
            return BackEnd.Pazienti.Where(p => p.Titolare == idUtente && p.NonModificare).Select(p => p.CodiceFiscale).ToList();
        }

        public string GetIdPazienteByCodiceFiscaleAndTitolare(string codiceFiscale, IdMwUser titolare)
        {
            return BackEnd.Pazienti.FirstOrDefault(p => p.CodiceFiscale == codiceFiscale && p.Titolare == titolare.IdStr)?.IdMw.IdEsa;
        }

        public void InserisciCertificatoConAllegato(string idPaziente, string tipoReferto, string idCertificato, string testo, string allegato,
            DateTime data, DateTime? dataInizio, int? giorni, string diagnosi)
        {
            BackEnd.Certificati.Add(new CertificatoArchiviato
            {
                IdPaziente = idPaziente, TipoReferto = tipoReferto, IdCertificato = idCertificato, Testo = testo, Allegato = allegato,
                Data = data, DataInizio = dataInizio, Giorni = giorni, Diagnosi = diagnosi
            });
        }
    }

    internal sealed class TransCod : ITransCod
    {
        public bool Open { get; private set; } = true;
        public void Dispose() { Open = false; }
    }

    /// <summary>The host's globals: the running host and its logged-in doctor.</summary>
    public static class Globals
    {
        public static IMillewin Millewin { get; set; }
        public static User User { get; set; }
    }
}
