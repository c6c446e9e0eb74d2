// The host's part, and no more: fill the stand-in host with a doctor and a few patients with
// activities, then run the real 59-bis extraction to a file for the ASL given on the command line.
using System;
using System.Collections.Generic;
using System.IO;
using Beans;
using LACN;
using Millennium.Millewin.Contract;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no argument the ASL is ASL_VERONA; the same value goes to the doctor, the
            // manager and the file name.
            string asl = args.Length > 0 ? args[0] : Estrazione59BisManager.ASL_VERONA;
            var doctor = new User
            {
                IdMw = new IdMwUser("MED1"), CodiceRegione = "050", CodiceAsl = asl, CodiceRegionale = "4321",
                CodiceFiscale = "RSSMRA70A01H501S", Cognome = "ROSSI", Nome = "MARIO"
            };
            var host = new InMemoryMillewin(doctor);
            // Each patient names its birthplace by this Descrizione, "VERONA".
            host.BackEnd.Comuni.Add(new Comune { Descrizione = "VERONA", CodiceCatastale = "L781", CodiceIstat = "23091" });
            string[] cfs = { "BNCLRA80A41L736D", "RSSMRA80A01H501U", "VRDGNN75C12L781M" };
            for (int i = 0; i < cfs.Length; i++)
            {
                // The ids are P1, P2 and P3; the visit and PPIP below carry the same patient id.
                string id = "P" + (i + 1);
                host.BackEnd.Pazienti.Add(new Paziente
                {
                    IdMw = new IdMwPatient(id), CodiceFiscale = cfs[i], Cognome = "Paziente", Nome = id,
                    DataNascita = new DateTime(1975 + i, 3, 12), ComuneNascita = "VERONA", Sesso = Eu.Dedalus.MilleCommons.Beans.Sesso.Maschio,
                    TipoConvenzione = Convenzione.NonSanitario, LivelloPrivacy = LivelloPrivacy.Appieno
                });
                // Medico "MED1" matches the doctor's id. Visits fall on 5–7 March and PPIPs on
                // 10–12 March 2024, inside the range below.
                host.BackEnd.Visite.Add(new Visita { IdPaziente = new IdMwPatient(id), Medico = "MED1", DataEffettuazione = new DateTime(2024, 3, 5 + i), Tipologia = Tipologia.MedicinaGenerale });
                host.BackEnd.Ppips.Add(new PPIP { IdPaziente = new IdMwPatient(id), Medico = "MED1", Esecutore = "MED1", DataEffettuazione = new DateTime(2024, 3, 10 + i), Codice = "0000001", Descrizione = "Vaccinazione" });
            }

            var from = new DateTime(2024, 3, 1);
            var to = new DateTime(2024, 3, 31);
            var manager = new Estrazione59BisManager(host, asl);
            manager.Enter();
            List<Assistito59Bis> assistiti = manager.GetAssistiti(from, to, PrivacyType.Considera, doctor);
            // For example 59bis_<asl>_202403.xml in the temp folder, since from is March 2024.
            string file = Path.Combine(Path.GetTempPath(), "59bis_" + asl + "_" + from.ToString("yyyyMM") + ".xml");
            manager.EstraiFlussi59Bis(assistiti, from, to, file, doctor, manager.GetSendMode());
            Console.WriteLine("Report for ASL " + asl + ": " + file + " (" + assistiti.Count + " patients)");
            return 0;
        }
    }
}
