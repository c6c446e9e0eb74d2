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
    }

    public class InMemoryMillewin : IMillewin
    {
        public InMemoryMillewin(User user)
        {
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

    /// <summary>The host's globals: the running host and its logged-in doctor.</summary>
    public static class Globals
    {
        public static IMillewin Millewin { get; set; }
        public static User User { get; set; }
    }
}
