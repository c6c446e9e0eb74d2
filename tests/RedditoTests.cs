/*
 * Tests for PazientiPerRedditoManager. It reads the income-exemption list from NationalService,
 * merges the entries by patient and code, and writes exemptions and notices onto the host's
 * patients. The constructor adds six listings for five fiscal codes, four of which belong to host
 * patients with different starting states. It also fills catalogue names and region-code
 * conversions in a database of the test's own. Further tests cover deactivation with sync, the
 * HTML report, credential and card errors, and the SOAP path behind the logging gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beans;
using DAO.Millewin;
using MilleBridge;
using Millennium.Millewin.Contract;
using Millennium.Security.SmartcardLibrary;
using Sogei;
using Xunit;

namespace LACN.Tests
{
    public class RedditoTests : IDisposable
    {
        private const string Medico = "RSSMRA70A01H501S";
        private const string Noto = "RSSMRA80A01H501U", Inattivo = "BNCLRA85M41L736Z", Esteso = "VRDGNN75C12L781M", Protetto = "GLLPLA60A01F205Z", Sconosciuto = "NNNSCN50A01H501Z";
        private readonly InMemoryMillewin host;
        private readonly MilleDb db;

        public RedditoTests()
        {
            host = TestHost.Create();
            host.User.CodiceFiscale = Medico;
            host.BackEnd.CredenzialiTS = new Credenziali { Username = "mrossi", Password = "Segreta#1", Pincode = "1234567890" };
            // A new Guid gives each test a connection string of its own, so MilleDb.Get is asked
            // for a data source no other test uses.
            Utility.GenericUtils.ConnectionString = "Data Source=reddito-" + Guid.NewGuid().ToString("N");
            db = MilleDb.Get(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.ConnectionString));
            // Catalogue names become the Nome of a written exemption, as ImportsTheExemptions
            // checks for E01.
            db.CatalogoEsenzioni["E02"] = "Disoccupato e familiari a carico";
            db.CatalogoEsenzioni["E01"] = "Reddito inferiore a 36.151,98 euro";
            // Conversion keys take the form region|code. 050 matches the CodiceRegione that Esente
            // gives every listing.
            DAO.Millewin.Millewin.ConversioneEsenzioni["050|E01"] = "E01";
            DAO.Millewin.Millewin.ConversioneEsenzioni["050|E02"] = "E02";
            DAO.Millewin.Millewin.ConversioneEsenzioni["050|RE40"] = "RE40";
            NationalService.Reset();
            NationalService.AddDoctor(Medico, "mrossi", "Segreta#1", "1234567890");
            var y = new DateTime(2024, 1, 1);
            // P1 to P4 hold Noto, Inattivo, Esteso and Protetto in that order, so Pazienti[1] is
            // Inattivo, [2] is Esteso and [3] is Protetto. Sconosciuto has no patient.
            foreach (var (cf, p) in new[] { (Noto, "P1"), (Inattivo, "P2"), (Esteso, "P3"), (Protetto, "P4") })
            {
                var paz = TestHost.AddPatient(host, p, cf);
                paz.Titolare = host.User.IdMw.IdStr;
            }
            host.BackEnd.Pazienti[3].NonModificare = true;
            // Inattivo starts with an E02 whose sigla is lowercase b; the import is expected to
            // turn it to B and add a reactivation notice. Esteso starts with an E01 from March to
            // July 2024, which the import widens to the listed January 2024 to January 2025.
            host.BackEnd.Pazienti[1].Esenzioni.Add(new Esenzione { Codice = "E02", Sigla = "b", DataRilascio = y, DataScadenza = y.AddYears(1), IdPazienteMw = host.BackEnd.Pazienti[1].IdMw });
            host.BackEnd.Pazienti[2].Esenzioni.Add(new Esenzione { Codice = "E01", Sigla = "B", DataRilascio = y.AddMonths(2), DataScadenza = y.AddMonths(6), IdPazienteMw = host.BackEnd.Pazienti[2].IdMw });
            // Noto has two back-to-back E01 periods, which the import merges into one ending on 1
            // January 2026.
            Esente(Noto, "E01", y, y.AddYears(1));
            Esente(Noto, "E01", y.AddYears(1), y.AddYears(2));
            Esente(Inattivo, "E02", y, y.AddYears(1));
            Esente(Esteso, "E01", y, y.AddYears(1));
            Esente(Protetto, "E01", y, y.AddYears(1));
            Esente(Sconosciuto, "E02", y, y.AddYears(1));
            // With no reader and no card inserted, a cns_mode password fails on the missing
            // reader.
            SmartcardManager.Readers.Clear();
            SmartcardManager.CardInserted = false;
            DebugMessageManager.GateLogging = false;
        }

        public void Dispose()
        {
            DebugMessageManager.GateLogging = false;
            // SYNC_Enabled is reset so the value set by the deactivation test does not reach later
            // tests.
            PropertiesManager.Set("", "SYNC_Enabled", null, "");
        }

        private static void Esente(string cf, string codice, DateTime da, DateTime a)
        {
            // Every listing belongs to this doctor, ASL 118 and region 050. The surname is built
            // from the first three characters of the fiscal code.
            NationalService.Esenti.Add(new EsenteReddito { CodiceFiscale = cf, Cognome = "COGNOME " + cf.Substring(0, 3), Nome = "NOME", CodiceEsenzione = codice, DataDa = da, DataA = a, Medico = Medico, CodiceAsl = "118", CodiceRegione = "050" });
        }

        private Paziente P(int i) => host.BackEnd.Pazienti[i];

        [Fact]
        public void ImportsTheExemptions()
        {
            var m = new PazientiPerRedditoManager(host);
            var steps = new List<Step>();
            m.Progress += (s, pa) => steps.Add(pa.Step);
            List<PazienteEsenteReddito> list = m.GetListaPazientiPerReddito();

            // Merged per patient and code; the do-not-modify patient left out; the unknown one without id.
            Assert.Equal(4, list.Count);
            PazienteEsenteReddito noto = list.Single(x => x.CodiceFiscale == Noto);
            Assert.Equal(new DateTime(2026, 1, 1), noto.DataA);
            Assert.Equal(P(0).IdMw.IdEsa, noto.IdPaziente);
            Assert.True(string.IsNullOrEmpty(list.Single(x => x.CodiceFiscale == Sconosciuto).IdPaziente));
            Assert.DoesNotContain(list, x => x.CodiceFiscale == Protetto);

            // Noto had no exemption, so exactly one new E01 is written, with sigla B and the
            // catalogue name.
            Esenzione nuova = P(0).Esenzioni.Single();
            Assert.Equal("E01", nuova.Codice);
            Assert.Equal("B", nuova.Sigla);
            Assert.Equal("Reddito inferiore a 36.151,98 euro", nuova.Nome);
            Assert.Equal("B", P(1).Esenzioni.Single().Sigla);
            Assert.Contains("Riattivata esenzione per reddito", P(1).Avvisi);
            Assert.Equal(new DateTime(2024, 1, 1), P(2).Esenzioni.Single().DataRilascio);
            Assert.Equal(new DateTime(2025, 1, 1), P(2).Esenzioni.Single().DataScadenza);
            // Protetto is marked NonModificare, so nothing is written to it.
            Assert.Empty(P(3).Esenzioni);

            Assert.Contains(Step.ReceivedData, steps);
            Assert.Contains(Step.FillData, steps);
            Assert.Equal(4, steps.Count(s => s == Step.SaveData));

            // A second import finds everything in place.
            m.GetListaPazientiPerReddito();
            Assert.Single(P(0).Esenzioni);
        }

        [Fact]
        public void DeactivatesWhatTheServiceNoLongerLists()
        {
            // E02 and RE40 are valid until 2030 but are missing from the service's list for Noto.
            // After the import, E02 is lowered to sigla b and RE40 keeps B.
            P(0).Esenzioni.Add(new Esenzione { Codice = "E02", Sigla = "B", DataRilascio = new DateTime(2020, 1, 1), DataScadenza = new DateTime(2030, 1, 1), IdPazienteMw = P(0).IdMw });
            P(0).Esenzioni.Add(new Esenzione { Codice = "RE40", Sigla = "B", DataRilascio = new DateTime(2020, 1, 1), DataScadenza = new DateTime(2030, 1, 1), IdPazienteMw = P(0).IdMw });
            // With SYNC_Enabled on and the doctor's id in SyncAbilitato, the import queues exactly
            // that id in CodaSync.
            PropertiesManager.Set("", "SYNC_Enabled", null, "true");
            db.SyncAbilitato.Add(host.User.IdMw.IdStr);
            string pin = "";
            new PazientiPerRedditoManager(host).GetListaPazientiPerReddito(host.BackEnd.CredenzialiTS, true, ref pin);
            Assert.Equal("b", P(0).Esenzioni.Single(e => e.Codice == "E02").Sigla);
            Assert.Equal("B", P(0).Esenzioni.Single(e => e.Codice == "RE40").Sigla);
            Assert.Contains("Disattivata esenzione per reddito durante l'ultima importazione", P(0).Avvisi);
            Assert.Equal(new[] { host.User.IdMw.IdStr }, db.CodaSync);
        }

        [Fact]
        public void WritesTheHtmlList()
        {
            var m = new PazientiPerRedditoManager(host);
            var list = m.GetListaPazientiPerReddito();
            // StampaListaSconosciuti returns the path of the file it writes. With false the list
            // includes everyone and shows a red-background row; with true it holds only fiscal
            // codes without a patient, with dates as dd/MM/yyyy.
            string all = File.ReadAllText(m.StampaListaSconosciuti(list, false));
            Assert.Contains(Noto, all);
            Assert.Contains("<tr style=\"background-color: red;\">", all);
            string unknown = File.ReadAllText(m.StampaListaSconosciuti(list, true));
            Assert.Contains(Sconosciuto, unknown);
            Assert.DoesNotContain(Noto, unknown);
            Assert.Contains("01/01/2025", unknown);
        }

        [Fact]
        public void ChecksCredentialsTheCardAndRefusals()
        {
            var m = new PazientiPerRedditoManager(host);
            string pin = "";
            // Empty credentials, a _BLOCKED password, cns_mode without a reader and a wrong
            // password each give their own message. ThrowsAny is used for the last case because
            // the thrown type may derive from Exception.
            Assert.Equal("Credenziali SOGEI non inserite!", Assert.Throws<Exception>(() => m.GetListaPazientiPerReddito(new Credenziali(), false, ref pin)).Message);
            Assert.StartsWith("Le credenziali dell'utente non sono valide.", Assert.Throws<Exception>(() => m.GetListaPazientiPerReddito(new Credenziali { Username = "u", Password = "_BLOCKED" }, false, ref pin)).Message);
            Assert.Equal("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.",
                Assert.Throws<Exception>(() => m.GetListaPazientiPerReddito(new Credenziali { Password = "cns_mode" }, false, ref pin)).Message);
            Assert.Contains("Credenziali invalide", Assert.ThrowsAny<Exception>(() => m.GetListaPazientiPerReddito(new Credenziali { Username = "mrossi", Password = "no" }, false, ref pin)).Message);
            // After all these failed attempts, Noto has no exemption written.
            Assert.Empty(P(0).Esenzioni);
        }

        [Fact]
        public void OldSoapPathRunsBehindTheGateOverHttp()
        {
            // The global option sends the request to the loopback SOAP server. With GateLogging
            // on, the answer is kept as ESENZIONI_xml_OLD.xml in the Log folder, where the unknown
            // fiscal code must appear.
            host.SetOpzione(TipoOpzione.Globale, @"mw_acn\SOGEI_urltest_esenti_reddito", SoapServer.Start() + "ListaEsentiReddito");
            DebugMessageManager.GateLogging = true;
            var steps = new List<Step>();
            var m = new PazientiPerRedditoManager(host);
            m.Progress += (s, pa) => steps.Add(pa.Step);
            m.GetListaPazientiPerReddito();
            Assert.Contains(Step.SendRequest, steps);
            string logged = File.ReadAllText(Path.Combine(ManagerProxy.Folder, "Log", "ESENZIONI_xml_OLD.xml"));
            Assert.Contains(Sconosciuto, logged);
        }
    }
}
