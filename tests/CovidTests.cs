/*
 * Drives EmergenzaCovidTestRapidiManager through inserting, listing and cancelling rapid
 * serological tests against NationalService and TestStore. Credentials are set on each manager by
 * the Manager helper. The constructor resets the registry and the stored tests, registers one
 * doctor with username, password and PIN code, adds two patients and sets the three service URL
 * options. The smart-card test also relies on SmartcardManager being reset here and in Dispose.
 * The tests cover the normal flow, the credential checks that refuse a call before anything is
 * stored, and the smart-card path chosen by a special password.
 */
using System;
using System.Linq;
using Beans;
using DAO.Millewin;
using LACN.WsCovidInserimento;
using Millennium.Security.SmartcardLibrary;
using Sogei;
using Xunit;

namespace LACN.Tests
{
    public class CovidTests : IDisposable
    {
        private const string Medico = "RSSMRA70A01H501S";
        private const string P1 = "RSSMRA80A01H501U", P2 = "BNCLRA85M41L736Z";

        public CovidTests()
        {
            NationalService.Reset();
            TestStore.Tests.Clear();
            SmartcardManager.Readers.Clear();
            SmartcardManager.CardInserted = false;
            NationalService.AddDoctor(Medico, "mrossi", "Segreta#1", "1234567890");
            // The surname ends with a space, and the list test expects it back without one.
            NationalService.Anagrafe.Add(new Assistito { CodiceFiscale = P1, Cognome = "ROSSI ", Nome = "MARIO" });
            NationalService.Anagrafe.Add(new Assistito { CodiceFiscale = P2, Cognome = "BIANCHI", Nome = "LAURA" });
            // The URL options point at this machine; the in-process stand-ins never connect.
            foreach (string o in new[] { "inserimento", "cancellazione", "lista" })
                PropertiesManager.Set("mw_acn", "SOGEI_urltest_covid_" + o, null, "http://127.0.0.1:9/covid/" + o);
        }

        public void Dispose()
        {
            SmartcardManager.Readers.Clear();
            SmartcardManager.CardInserted = false;
        }

        /// <summary>
        /// The defaults match the registered doctor, so Manager() succeeds and each argument can be
        /// spoiled on its own to test one refusal.
        /// </summary>
        private static EmergenzaCovidTestRapidiManager Manager(string password = "Segreta#1", string pin = "1234567890")
        {
            var m = new EmergenzaCovidTestRapidiManager();
            m.SetCredentials("mrossi", password, pin, null);
            return m;
        }

        [Fact]
        public void RecordsCancelsAndListsTests()
        {
            var m = Manager();
            var r1 = m.InserimentoTestSierologico("P", "3331234567", Medico, Medico, P1, "14/03/2024", "10:30");
            // This call uses the optional arguments. The test expects its stored options to
            // include FLG_ESENTE with value TS, and its protocol to differ from the first.
            var r2 = m.InserimentoTestSierologico("N", "", Medico, Medico, P2, "15/03/2024", "", "1234", "15/03/2024 11:00", "a@b.it", "7143");
            Assert.NotEqual(r1.protocolloTransazione, r2.protocolloTransazione);
            Assert.Equal(P1, TestStore.Tests[0].CfAssistito);
            Assert.Contains(TestStore.Tests[1].Opzioni, o => o.chiave == "FLG_ESENTE" && o.valore == "TS");

            // Listing filters by date range. Both March tests come back in insertion order, with
            // the result letters shown as POSITIVO or NEGATIVO and the phone kept, while April
            // gives an empty list.
            var list = m.ElencoTestSierologici("01/03/2024", "31/03/2024", Medico, Medico);
            Assert.Equal(2, list.Count);
            Assert.Equal("ROSSI", list[0]["cognomeAssistito"]);
            Assert.Equal("POSITIVO", list[0]["risultato"]);
            Assert.Equal("3331234567", list[0]["telefono"]);
            Assert.Equal("NEGATIVO", list[1]["risultato"]);
            Assert.Empty(m.ElencoTestSierologici("01/04/2024", "30/04/2024", Medico, Medico));

            // Cancelling returns the same protocol and removes only that test. A second cancel of
            // the same protocol throws with Nessun test trovato.
            var canc = m.CancellazioneTestSierologico(r1.protocolloTransazione, Medico, Medico, P1);
            Assert.Equal(r1.protocolloTransazione, canc.protocolloTransazione);
            Assert.Equal(new[] { P2 }, m.ElencoTestSierologici("01/03/2024", "31/03/2024", Medico, Medico).Select(x => x["cfAssistito"]));
            var e = Assert.ThrowsAny<Exception>(() => m.CancellazioneTestSierologico(r1.protocolloTransazione, Medico, Medico, P1));
            Assert.Contains("Nessun test trovato", e.Message);
        }

        [Fact]
        public void ChecksBeforeTheCall()
        {
            // Each refusal happens before anything is stored, as the final Assert.Empty shows. The
            // four cases are an empty password, a blocked account, a wrong PIN code reported as an
            // ePrescriptionException that mentions Pincode, and a wrong password.
            Assert.Equal("Credenziali SOGEI non inserite!", Assert.Throws<Exception>(() => Manager("").InserimentoTestSierologico("P", "", Medico, Medico, P1, "14/03/2024")).Message);
            Assert.StartsWith("Le credenziali dell'utente non sono valide.", Assert.Throws<Exception>(() => Manager("_BLOCKED").ElencoTestSierologici("01/03/2024", "31/03/2024", Medico, Medico)).Message);
            var wrongPin = Assert.Throws<ePrescriptionException>(() => Manager(pin: "0000000000").InserimentoTestSierologico("P", "", Medico, Medico, P1, "14/03/2024"));
            Assert.Contains("Pincode", wrongPin.Message);
            Assert.Throws<ePrescriptionException>(() => Manager("Sbagliata").InserimentoTestSierologico("P", "", Medico, Medico, P1, "14/03/2024"));
            Assert.Empty(TestStore.Tests);
        }

        [Fact]
        public void UsesTheSmartCard()
        {
            // The password cns_mode makes the manager sign in with the smart card. With no reader,
            // and then with no card, each operation fails with the matching message before the
            // service is reached.
            var m = Manager("cns_mode");
            Assert.Equal("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.", Assert.Throws<Exception>(() => m.CancellazioneTestSierologico("1", Medico, Medico, P1)).Message);
            SmartcardManager.Readers.Add("Lettore USB");
            Assert.Equal("CNS assente o non inserita correttamente.", Assert.Throws<Exception>(() => m.ElencoTestSierologici("01/03/2024", "31/03/2024", Medico, Medico)).Message);

            SmartcardManager.CardInserted = true;
            SmartcardManager.CardPin = "4321";
            using (new TestCertificate())
            using (new PinFormPerson("4321"))
            {
                // With reader, card and certificate present, the form supplies 4321, which matches
                // CardPin, and the insert goes through.
                var r = m.InserimentoTestSierologico("P", "", Medico, Medico, P1, "14/03/2024", "09:00");
                Assert.NotNull(r.protocolloTransazione);
                // The PIN is remembered: the next call does not ask again.
                Assert.Single(m.ElencoTestSierologici("01/03/2024", "31/03/2024", Medico, Medico));
                // The certificate choice is cached under the doctor's tax code in a relative
                // folder. Deleting it keeps later tests from reusing it.
                System.IO.File.Delete("SOGEI\\CNS_CERT\\" + Medico + "_aut.tmp");
            }
        }
    }
}
