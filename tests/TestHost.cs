/*
 * Fills an in-memory Millewin host with a doctor, one birth town, patients and their visits, PPIPs
 * and admissions, for tests that read data through the host. Create must run first. The Add
 * helpers then append to that host's back-end lists and tie each activity to a patient by its id
 * string. By default they also record the host user's id as the doctor. WithActivities combines
 * them into one fixed scenario.
 */
using System;
using Beans;
using Millennium.Millewin.Contract;
using Sesso = Eu.Dedalus.MilleCommons.Beans.Sesso;

namespace LACN.Tests
{
    /// <summary>Fills the stand-in host with a doctor, patients and their activities.</summary>
    internal static class TestHost
    {
        /// <summary>
        /// Two different fiscal codes, so tests that match patients by fiscal code can tell P1 from
        /// P2.
        /// </summary>
        public const string GoodCf = "RSSMRA80A01H501U";
        public const string OtherCf = "BNCLRA85M41L736Z";

        public static InMemoryMillewin Create(string regione = "050", string asl = "118")
        {
            var host = new InMemoryMillewin(TestData.Doctor(asl, regione));
            // Only this town is registered, and AddPatient's default birth town is the same "ROMA"
            // description.
            host.BackEnd.Comuni.Add(new Comune { Descrizione = "ROMA", CodiceCatastale = "H501", CodiceIstat = "58091" });
            return host;
        }

        /// <summary>
        /// Convention and privacy default to NonSanitario and Appieno; tests pass other values to
        /// cover other patients.
        /// </summary>
        public static Paziente AddPatient(InMemoryMillewin host, string id, string cf, Convenzione conv = Convenzione.NonSanitario,
            LivelloPrivacy privacy = LivelloPrivacy.Appieno, string comune = "ROMA")
        {
            var p = new Paziente
            {
                IdMw = new IdMwPatient(id), CodiceFiscale = cf, Cognome = "rossi", Nome = "mario",
                Sesso = Sesso.Maschio, DataNascita = new DateTime(1980, 1, 1), ComuneNascita = comune,
                TipoConvenzione = conv, LivelloPrivacy = privacy
            };
            host.BackEnd.Pazienti.Add(p);
            return p;
        }

        public static Visita AddVisit(InMemoryMillewin host, string patient, DateTime date, Tipologia t = Tipologia.V001)
        {
            // IdPaziente uses the same id string given to AddPatient, and Medico is the host
            // user's own id.
            var v = new Visita { IdPaziente = new IdMwPatient(patient), Medico = host.User.IdMw.IdStr, DataEffettuazione = date, Tipologia = t };
            host.BackEnd.Visite.Add(v);
            return v;
        }

        public static PPIP AddPpip(InMemoryMillewin host, string patient, DateTime date, string code, string medico = null, string esecutore = null)
        {
            // When medico or esecutore is null, the host user's id is used. Passing another id
            // models a PPIP prescribed or performed by someone else. The code also fills
            // IdPrestazioneOvisita.
            var v = new PPIP
            {
                IdPaziente = new IdMwPatient(patient), Medico = medico ?? host.User.IdMw.IdStr, Esecutore = esecutore ?? host.User.IdMw.IdStr,
                DataEffettuazione = date, Codice = code, IdPrestazioneOvisita = code, Descrizione = "prestazione " + code
            };
            host.BackEnd.Ppips.Add(v);
            return v;
        }

        public static Ricovero AddAdmission(InMemoryMillewin host, string patient, DateTime date, MotivoRicovero motivo)
        {
            var v = new Ricovero { IdPaziente = new IdMwPatient(patient), Medico = host.User.IdMw.IdStr, DataEffettuazione = date, Tipo = TipoRicovero.Urgenza, Motivo = motivo };
            host.BackEnd.Ricoveri.Add(v);
            return v;
        }

        /// <summary>A host with two patients with activities in March 2024.</summary>
        public static InMemoryMillewin WithActivities(string regione = "050", string asl = "118")
        {
            var host = Create(regione, asl);
            AddPatient(host, "P1", GoodCf);
            AddPatient(host, "P2", OtherCf);
            // P1 gets a visit on 10 March and a PPIP on 11 March, and P2 an admission on 12 March,
            // all in March. P2's visit on 2 April falls outside that month.
            var march = new DateTime(2024, 3, 10);
            AddVisit(host, "P1", march);
            AddPpip(host, "P1", march.AddDays(1), "0000001");
            AddAdmission(host, "P2", march.AddDays(2), new MotivoRicovero { CodiceICD9 = "486" });
            AddVisit(host, "P2", new DateTime(2024, 4, 2));
            return host;
        }
    }
}
