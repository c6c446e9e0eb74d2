/*
 * Tests ElencoAssistitiManager, which downloads a doctor's patient list as XML, using an
 * InMemoryMillewin host and NationalService. The constructor gives the host user the doctor's tax
 * code and the list URL option, registers the doctor, and adds three registry entries: two for
 * this doctor and one for another. It also resets the smart card and the static
 * DebugMessageManager switches. The tests cover the full download and the file it saves, the
 * choices-only download, the older transforming path and its error mapping, the credential and
 * smart-card checks, and an answer forced from a file.
 */
using System;
using System.IO;
using System.Xml;
using Beans;
using DAO.Millewin;
using Millennium.Millewin.Contract;
using Millennium.Security.SmartcardLibrary;
using Sogei;
using Xunit;

namespace LACN.Tests
{
    public class ElencoAssistitiTests : IDisposable
    {
        private const string Medico = "RSSMRA70A01H501S";
        private readonly InMemoryMillewin host;
        private readonly Credenziali cred = new Credenziali { Username = "mrossi", Password = "Segreta#1", Pincode = "1234567890" };

        public ElencoAssistitiTests()
        {
            host = TestHost.Create();
            host.User.CodiceFiscale = Medico;
            host.SetOpzione(TipoOpzione.Stazione, "mw_acn\\MEF_urltest_elenco_assistiti", "http://127.0.0.1:9/elenco");
            NationalService.Reset();
            NationalService.AddDoctor(Medico, "mrossi", "Segreta#1", "1234567890");
            // Only the second entry has a DataScelta, which makes it the one the choices-only
            // download returns.
            NationalService.Anagrafe.Add(new Assistito { CodiceFiscale = "RSSMRA80A01H501U", Cognome = "ROSSI", Nome = "MARIO", Sesso = "M", DataNascita = new DateTime(1980, 1, 1), Medico = Medico });
            NationalService.Anagrafe.Add(new Assistito { CodiceFiscale = "BNCLRA85M41L736Z", Cognome = "BIANCHI", Nome = "LAURA", Sesso = "F", DataNascita = new DateTime(1985, 8, 1), Medico = Medico, DataScelta = new DateTime(2024, 2, 1) });
            // This entry belongs to another doctor and shows that the list is filtered by Medico.
            NationalService.Anagrafe.Add(new Assistito { CodiceFiscale = "VRDGNN75C12L781M", Cognome = "VERDI", Nome = "GIOVANNI", Sesso = "M", DataNascita = new DateTime(1975, 3, 12), Medico = "ALTRO" });
            SmartcardManager.Readers.Clear();
            SmartcardManager.CardInserted = false;
            // GateLogging off keeps the old path from also running. ConfirmExit true makes missing
            // credentials throw instead of going on.
            DebugMessageManager.GateLogging = false;
            DebugMessageManager.ConfirmExit = true;
        }

        public void Dispose()
        {
            DebugMessageManager.GateLogging = false;
        }

        /// <summary>
        /// Reads the saved full list from Temp\download\&lt;doctor tax code&gt;\anagrafica next to
        /// the executable.
        /// </summary>
        private static string Saved() => File.ReadAllText(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath)
            + "\\Temp\\download\\" + Medico + "\\anagrafica\\ElencoAssistiti.xml");

        [Fact]
        public void DownloadsThePatientList()
        {
            // false asks for the full list. The root carries the doctor's tax code and holds two
            // Assistito nodes, and the other doctor's patient is absent.
            string xml = new ElencoAssistitiManager(host).GetElencoAssistiti(cred, false);
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal(Medico, doc.DocumentElement.GetAttribute("CodiceFiscaleMedico"));
            Assert.Equal(2, doc.SelectNodes("/ElencoAssistiti/Assistito").Count);
            Assert.DoesNotContain("VRDGNN75C12L781M", xml);
            var saved = new XmlDocument();
            saved.LoadXml(Saved());
            // Comparing the root elements' OuterXml checks that the saved file matches the
            // returned string without depending on any declaration before the root.
            Assert.Equal(doc.DocumentElement.OuterXml, saved.DocumentElement.OuterXml);
        }

        [Fact]
        public void DownloadsOnlyChoicesAndRevocations()
        {
            var doc = new XmlDocument();
            // true asks only for choices and revocations, and just the patient with a DataScelta
            // comes back.
            doc.LoadXml(new ElencoAssistitiManager(host).GetElencoAssistiti(cred, true));
            Assert.Equal("BNCLRA85M41L736Z", doc.SelectSingleNode("/ElencoAssistiti/Assistito/CodiceFiscale").InnerText);
            Assert.Single(doc.SelectNodes("/ElencoAssistiti/Assistito"));
        }

        [Fact]
        public void OldPathTransformsTheServiceAnswerAndMapsRefusals()
        {
#pragma warning disable CS0618
            // GetElencoAssistiti_OLD is marked obsolete, hence the CS0618 suppression. Its output
            // must have #CFMEDICO# replaced by the doctor's tax code.
            var m = new ElencoAssistitiManager(host);
            string xml = m.GetElencoAssistiti_OLD(cred);
            Assert.Contains("CodiceFiscaleMedico=\"" + Medico + "\"", xml);
            Assert.DoesNotContain("#CFMEDICO#", xml);
            Assert.Contains("BIANCHI", xml);

            var wrongPin = new Credenziali { Username = "mrossi", Password = "Segreta#1", Pincode = "0000000000" };
            // On this path a wrong PIN code surfaces as an ePrescriptionException of type
            // HTTPError. A wrong password gives the fixed invalid-credentials message from
            // SendToMefManager.
            Assert.Equal(Beans.ePrescriptionErrorType.HTTPError, Assert.Throws<ePrescriptionException>(() => m.GetElencoAssistiti_OLD(wrongPin)).Type);
            var wrong = new Credenziali { Username = "mrossi", Password = "Sbagliata", Pincode = "1234567890" };
            var e = Assert.Throws<ePrescriptionException>(() => m.GetElencoAssistiti_OLD(wrong));
            Assert.Equal(SendToMefManager.MSG_SERV_CRED_NOT_VALID, e.Message);
#pragma warning restore CS0618

            // With gate logging on, the old path runs too and its answer is logged for comparison.
            DebugMessageManager.GateLogging = true;
            m.GetElencoAssistiti(cred, false);
            Assert.Contains("BIANCHI", File.ReadAllText(Path.Combine(ManagerProxy.Folder, "Log", "ANAGRAFICA_xml_OLD.xml")));
        }

        [Fact]
        public void ChecksCredentialsAndTheSmartCard()
        {
            var m = new ElencoAssistitiManager(host);
            // Empty credentials with ConfirmExit true throw at once with the missing-credentials
            // message.
            Assert.Equal("Credenziali SOGEI non inserite!", Assert.Throws<Exception>(() => m.GetElencoAssistiti(new Credenziali(), false)).Message);
            // Declining to exit goes on with empty credentials, which the service refuses.
            DebugMessageManager.ConfirmExit = false;
            Assert.Contains("nome utente", Assert.ThrowsAny<Exception>(() => m.GetElencoAssistiti(new Credenziali(), false)).Message);
            // The password _BLOCKED is answered with the invalid-credentials message.
            Assert.StartsWith("Le credenziali dell'utente non sono valide.", Assert.Throws<Exception>(() => m.GetElencoAssistiti(new Credenziali { Username = "u", Password = "_BLOCKED" }, false)).Message);

            // The password cns_mode chooses the smart card. The reader is checked first, then the
            // card, and only then is the form asked for the PIN.
            var card = new Credenziali { Password = "cns_mode" };
            Assert.Equal("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.", Assert.Throws<Exception>(() => m.GetElencoAssistiti(card, false)).Message);
            SmartcardManager.Readers.Add("Lettore USB");
            Assert.Equal("CNS assente o non inserita correttamente.", Assert.Throws<Exception>(() => m.GetElencoAssistiti(card, false)).Message);
            SmartcardManager.CardInserted = true;
            SmartcardManager.CardPin = "4321";
            using (new TestCertificate())
            using (new PinFormPerson("4321"))
            {
                Assert.Contains("BIANCHI", m.GetElencoAssistiti(card, false));
                // Removes the certificate choice cached for the doctor, so later tests start
                // without it.
                File.Delete("SOGEI\\CNS_CERT\\" + Medico + "_aut.tmp");
            }
        }

        [Fact]
        public void UsesTheForcedResponse()
        {
            // A GetElencoAssistiti.xml in Forced\ACN_ElencoAssistiti under ManagerProxy.Folder
            // replaces the service answer. Its single patient appears and the registry's do not,
            // even with credentials that were never registered.
            string dir = Path.Combine(ManagerProxy.Folder, "Forced", "ACN_ElencoAssistiti");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "GetElencoAssistiti.xml"),
                "<ElencoAssistitiDTO><elencoAssistiti><AssistitoDTO><codiceFiscale>FRZFRZ80A01H501X</codiceFiscale><cognome>FORZATO</cognome></AssistitoDTO></elencoAssistiti></ElencoAssistitiDTO>");
            try
            {
                string xml = new ElencoAssistitiManager(host).GetElencoAssistiti(new Credenziali { Username = "x", Password = "y" }, false);
                Assert.Contains("FORZATO", xml);
                Assert.DoesNotContain("BIANCHI", xml);
            }
            finally
            {
                // Deleting in finally keeps a failing assert from leaving the forced answer for
                // other tests.
                Directory.Delete(dir, true);
            }
        }
    }
}
