/*
 * Tests Estrazione59BisManager, which gathers a region's patients with visits, admissions and PPIP
 * services in a date range and turns them into a report that is written to a file or queued. Each
 * test builds its own host with the TestHost helpers and a manager bound to an ASL code, over a
 * fixed March 2024 range. The tests cover the ASL check in Enter, merging and filtering patients,
 * flagging data errors, region-specific PPIP rules, the choice of send mode and XML layout, and
 * the two outputs. The queue test also sets the static connection string to a fresh data source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Beans;
using Beans.Commons;
using DAO.Millewin;
using Millennium.Millewin.Contract;
using MilleBridge.Queue;
using Xunit;
using static LACN.Tests.TestHost;

namespace LACN.Tests
{
    public class Estrazione59BisTests
    {
        /// <summary>
        /// Every extraction uses this range, and the activities added in the tests are dated inside
        /// it.
        /// </summary>
        private static readonly DateTime From = new DateTime(2024, 3, 1), To = new DateTime(2024, 3, 31);

        /// <summary>
        /// The ASL code is given to the manager apart from the host, so one host can be read by
        /// managers for several ASLs.
        /// </summary>
        private static Estrazione59BisManager Manager(IMillewin host, string asl) => new Estrazione59BisManager(host, asl);

        [Fact]
        public void EnterChecksTheAslOfVeneto()
        {
            // For region 050, ASL 118 is accepted, 116 is refused with a not-available-yet
            // message, and 999 throws. For region 090 the same 999 passes.
            Manager(Create("050"), "118").Enter();
            Assert.Contains("non sono al momento disponibili", Assert.Throws<Exception>(() => Manager(Create("050"), "116").Enter()).Message);
            Assert.Throws<Exception>(() => Manager(Create("050"), "999").Enter());
            Manager(Create("090"), "999").Enter();
        }

        [Fact]
        public void CollectsPatientsMergedAndFiltered()
        {
            var host = WithActivities();
            AddPatient(host, "P3", "VRDGNN70A01H501X", Convenzione.Sanitario);
            AddVisit(host, "P3", new DateTime(2024, 3, 5));
            AddPatient(host, "P4", GoodCf, privacy: LivelloPrivacy.Nessuno);
            AddVisit(host, "P4", new DateTime(2024, 3, 6));
            AddVisit(host, "P1", new DateTime(2024, 3, 20));
            var m = Manager(host, "118");

            List<Assistito59Bis> all = m.GetAssistiti(From, To, PrivacyType.Considera, host.User);
            // Expected order is P2, P1, P4. P3, added with Convenzione.Sanitario, is absent. P4,
            // whose privacy level is Nessuno, is included under Considera. P1's two visits end up
            // in one entry along with its PPIP.
            Assert.Equal(new[] { "P2", "P1", "P4" }, all.Select(a => a.IdMw.IdStr));
            Assistito59Bis p1 = all.Single(a => a.IdMw.IdStr == "P1");
            Assert.Equal(2, p1.Visite.Count);
            Assert.Single(p1.Ppips);
            Assert.Equal("ROSSI", p1.Cognome);
            Assert.Equal("H501", p1.ComuneNascitaCodiceCatastale);
            Assert.Single(all.Single(a => a.IdMw.IdStr == "P2").Ricoveri);

            // Under PrivacyType.Rispetta only two of the three remain.
            Assert.Equal(2, m.GetAssistiti(From, To, PrivacyType.Rispetta, host.User).Count);
            // The last three flags choose which activity kinds are collected. With only the last
            // one set, no entry carries admissions or PPIPs.
            var onlyVisits = m.GetAssistiti(From, To, PrivacyType.Considera, host.User, false, false, true);
            Assert.True(onlyVisits.All(a => a.Ricoveri.Count == 0 && a.Ppips.Count == 0));

            // An empty regional code on the user makes the extraction throw.
            host.User.CodiceRegionale = "";
            Assert.Throws<Exception>(() => m.GetAssistiti(From, To, PrivacyType.Considera, host.User));
        }

        [Fact]
        public void FlagsPatientsInError()
        {
            var host = Create("050", "118");
            // A missing birthplace or an invalid tax code puts every entry in error. For the
            // patient with a valid tax code, the reported error is ComuneNascita.
            AddPatient(host, "P1", "XXXXXX00X00X000X", comune: null);
            AddAdmission(host, "P1", new DateTime(2024, 3, 3), new MotivoRicovero());
            AddPatient(host, "P2", GoodCf, comune: null);
            AddVisit(host, "P2", new DateTime(2024, 3, 3));
            var m = Manager(host, "118");
            var all = m.GetAssistiti(From, To, PrivacyType.Considera, host.User);
            Assert.True(all.All(a => a.Errore));
            Assert.Equal(tipoErrore.ComuneNascita, all.Single(a => a.IdMw.IdStr == "P2").TipoErrore);

            // CreaAssistito for one patient keeps its id and reports the invalid tax code as
            // CodiceFiscale.
            var fromCreate = Manager(host, "101").CreaAssistito(new IdMwPatient("P1"));
            Assert.Equal(tipoErrore.CodiceFiscale, fromCreate.TipoErrore);
            Assert.Equal(new IdMwPatient("P1"), fromCreate.IdMw);

            // A reason is needed for ASL 118 admissions, not for 120.
            var a118 = Manager(host, "101").GetAssistiti(From, To, PrivacyType.Considera, host.User, true, false, false);
            Assert.Equal(tipoErrore.ProblemaRicovero, a118.Single().TipoErrore);
            // Once the first stored patient's tax code is valid, the manager for ASL 120 reports
            // no error for the same admission, whose reason is empty.
            host.BackEnd.Pazienti[0].CodiceFiscale = GoodCf;
            Assert.False(Manager(host, "120").GetAssistiti(From, To, PrivacyType.Considera, host.User, true, false, false).Single().Errore);
        }

        [Fact]
        public void RegionalRulesForPpips()
        {
            var host = Create("070", "118");
            AddPatient(host, "P1", GoodCf);
            AddPpip(host, "P1", new DateTime(2024, 3, 3), "0000024");
            AddPpip(host, "P1", new DateTime(2024, 3, 4), "0000001", esecutore: "ALTRO");
            AddPatient(host, "P9", OtherCf);
            AddPpip(host, "P9", new DateTime(2024, 3, 5), "0000002", medico: "ALTRO");
            // In region 070 P1's PPIP with code 0000024 becomes a single visit of type
            // DimissioniOspedaliere, and its PPIP run by another executor is dropped. P9's PPIP is
            // kept although its medico is another.
            var a = Manager(host, "118").GetAssistiti(From, To, PrivacyType.Considera, host.User, true, true, true);
            var p1 = a.Single(x => x.IdMw.IdStr == "P1");
            Assert.Equal(Tipologia.DimissioniOspedaliere, p1.Visite.Single().Tipologia);
            Assert.Empty(p1.Ppips);
            Assert.Single(a.Single(x => x.IdMw.IdStr == "P9").Ppips);

            var fvg = Create("060", "118");
            AddPatient(fvg, "P1", GoodCf).DettaglioConvenzione = TipoAssistito.Residente;
            AddPpip(fvg, "P1", new DateTime(2024, 3, 3), "0000031");
            AddPatient(fvg, "P2", OtherCf).DettaglioConvenzione = TipoAssistito.Europeo;
            AddPpip(fvg, "P2", new DateTime(2024, 3, 3), "0000001");
            // In region 060 only the resident patient remains, and its PPIP shows up as a visit
            // named after the service code.
            var b = Manager(fvg, "118").GetAssistiti(From, To, PrivacyType.Considera, fvg.User);
            Assert.Equal("prestazione 0000031", b.Single().Visite.Single().NomePrestazione);
        }

        [Fact]
        public void ChoosesChannelAndLayout()
        {
            var veneto = Create("050");
            // The send mode depends on region and ASL. In region 050, 109 uses a web service, 113
            // logs in with username and password, 105 needs no login, 121 uses X1V1 and 120 uses a
            // file. Regions 090 and 070 with no ASL give a web service and a file.
            Assert.Equal(SendModeType.WebService, Manager(veneto, "109").GetSendMode().Type);
            Assert.Equal(LoginType.UsernamePassword, Manager(veneto, "113").GetSendMode().Login);
            Assert.Equal(LoginType.None, Manager(veneto, "105").GetSendMode().Login);
            Assert.Equal(SendModeType.X1V1, Manager(veneto, "121").GetSendMode().Type);
            Assert.Equal(SendModeType.File, Manager(veneto, "120").GetSendMode().Type);
            Assert.Equal(SendModeType.WebService, Manager(Create("090"), "").GetSendMode().Type);
            Assert.Equal(SendModeType.File, Manager(Create("070"), "").GetSendMode().Type);

            var m = Manager(veneto, "118");
            var ws = new SendMode(SendModeType.WebService, LoginType.None);
            var file = new SendMode(SendModeType.File, LoginType.None);
            // The layout depends on ASL and send mode: 106 and 115 share XmlManager112, 114
            // switches between XmlManager114 and XmlManager118 by mode, and 116 gives null.
            Assert.IsType<XmlManager103>(m.GetXmlManager("103", ws));
            Assert.IsType<XmlManager105>(m.GetXmlManager("105", ws));
            Assert.IsType<XmlManager112>(m.GetXmlManager("106", file));
            Assert.IsType<XmlManager112>(m.GetXmlManager("115", file));
            Assert.IsType<XmlManager114>(m.GetXmlManager("114", ws));
            Assert.IsType<XmlManager118>(m.GetXmlManager("114", file));
            Assert.IsType<XmlManager108>(m.GetXmlManager("108", file));
            Assert.Null(m.GetXmlManager("116", file));
        }

        [Fact]
        public void WritesTheReportToAFile()
        {
            var host = WithActivities();
            var m = Manager(host, "120");
            var list = m.GetAssistiti(From, To, PrivacyType.Considera, host.User);
            // A unique temp name keeps runs apart. The file is read and deleted before the count
            // is asserted, so a failed assert leaves nothing behind.
            string file = Path.Combine(Path.GetTempPath(), "59bis-" + Guid.NewGuid().ToString("N") + ".xml");
            m.EstraiFlussi59Bis(list, From, To, file, host.User, m.GetSendMode());
            var doc = new XmlDocument();
            doc.Load(file);
            File.Delete(file);
            // The activities from WithActivities give three record elements under medico.
            Assert.Equal(3, doc.SelectNodes("/records/medico/record").Count);
        }

        [Fact]
        public void QueuesTheReport()
        {
            var host = WithActivities("050", "101");
            // A fresh data source per run lets the test expect exactly one queue entry.
            Utility.GenericUtils.ConnectionString = "Data Source=queue-test-" + Guid.NewGuid().ToString("N");
            var m = Manager(host, "101");
            var list = m.GetAssistiti(From, To, PrivacyType.Considera, host.User);
            m.SaveFlussi59BisToQueue(list, From, To, "user", "pw", host.User, m.GetSendMode());
            QueueEntry e = QueueConsumerDao.Entries(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.ConnectionString).DataSource).Single();
            Assert.Equal("DOGE", e.ProjectName);
            Assert.Equal("N", e.Status);
            Assert.Equal(host.User.IdMw, e.UserIdMw);
            Assert.Contains("<records>", e.Data);
            // DataSend holds encoded parameters. Decoded, they name the service, carry the given
            // password, point to a metadata file that must exist, and give the user's IdEsa as
            // flow owner.
            var p = QueueParameterExtensions.DecodeParameters(e.DataSend).ToDictionary(x => x.Name, x => x.Value);
            Assert.Equal("SAT59BIS", p["Servizio"]);
            Assert.Equal("pw", p["password"]);
            Assert.True(File.Exists(p["file_di_metadati"]));
            Assert.Equal(host.User.IdMw.IdEsa, p["Titolare_flusso"]);
        }
    }
}
