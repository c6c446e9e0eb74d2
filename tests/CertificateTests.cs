using System;
using System.IO;
using System.Linq;
using Beans;
using IllnessCertificate;
using Millennium.Millewin.Contract;
using Millennium.Security.SmartcardLibrary;
using Sogei;
using Xunit;

namespace LACN.Tests
{
    public class CertificateTests : IDisposable
    {
        private const string Medico = "RSSMRA70A01H501S", Lavoratore = "RSSMRA80A01H501U";
        private readonly InMemoryMillewin host;

        public CertificateTests()
        {
            host = TestHost.Create();
            host.User.CodiceFiscale = Medico;
            // The host holds the same username, password and PIN registered with the service two
            // lines below, so calls authenticate unless a test changes one side.
            host.BackEnd.CredenzialiTS = new Credenziali { Username = "mrossi", Password = "Segreta#1", Pincode = "1234567890" };
            NationalService.Reset();
            NationalService.AddDoctor(Medico, "mrossi", "Segreta#1", "1234567890");
            CertificateService.Certificati.Clear();
            // Sets one test address option for the plain send and one for each suffixed operation,
            // plus one for the medical-certificate service, so the managers find an address for
            // every call.
            foreach (string o in new[] { "", "_rettifica", "_annulla", "_lista" })
                host.SetOpzione(TipoOpzione.CAR, "mw_acn\\SOGEI_urltest_certmalattia" + o, "http://127.0.0.1:9/cert" + o);
            host.SetOpzione(TipoOpzione.Generiche, "mw_acn\\SOGEI_urltest_CertificatiMedici", "http://127.0.0.1:9/certmed");
        }

        public void Dispose()
        {
            // Only Region060UsesTheFileCertificate creates this relative folder; deleting it keeps
            // its .p12 and .pass files out of later tests.
            if (Directory.Exists("cert")) Directory.Delete("cert", true);
        }

        /// <summary>
        /// Builds a start-of-illness certificate issued and starting on rilascio and ending four
        /// days later, a five-day span counting both ends.
        /// </summary>
        private IllnessCertificateData Data(DateTime rilascio, string cf = Lavoratore)
        {
            return new IllnessCertificateData
            {
                Medico = new Medico { CodiceFiscale = Medico, CodiceRegione = host.User.CodiceRegione, CodiceAsl = host.User.CodiceAsl },
                CodiceFiscaleLavoratore = cf, CognomeLavoratore = "ROSSI", NomeLavoratore = "MARIO",
                TipoCertificato = TipoCertificato.INIZIO, DataRilascio = rilascio, DataInizio = rilascio, DataFine = rilascio.AddDays(4), CodiceDiagnosi = "487.1"
            };
        }

        [Fact]
        public void IllnessManagerSendsCorrectsCancelsAndFilesTheReceipt()
        {
            var m = new IllnessCertificateManager(host);
            var data = Data(new DateTime(2024, 3, 4));
            // Sending fills data.Receipt. The returned file must hold the certificate number, and
            // exactly one record is filed carrying that number in its type and the file as its
            // attachment.
            string file = m.SendAndSave("P1", data, TipoInvio.Invio, false, null);
            string numero = data.Receipt.IdCertificato;
            Assert.Contains("Numero certificato: " + numero, File.ReadAllText(file));
            CertificatoArchiviato filed = host.BackEnd.Certificati.Single();
            Assert.Equal("INPS_" + numero, filed.TipoReferto);
            // 4 to 8 March counted inclusively gives 5 days.
            Assert.Equal(5, filed.Giorni);
            Assert.Equal(new DateTime(2024, 3, 4), filed.DataInizio);
            Assert.Equal("487.1", filed.Diagnosi);
            Assert.Equal(file, filed.Allegato);

            // Moving the end to 10 March makes the correction 7 days, filed as a second record
            // whose type ends in _RETTIF.
            data.DataFine = data.DataFine.AddDays(2);
            m.SendAndSave("P1", data, TipoInvio.Rettifica, false, null);
            Assert.Equal("INPS_" + data.Receipt.IdCertificato + "_RETTIF", host.BackEnd.Certificati[1].TipoReferto);
            Assert.Equal(7, host.BackEnd.Certificati[1].Giorni);

            // Cancelling is expected to write a .txt file and file a record keyed by the
            // cancellation id, dated today, with no day count and no start date.
            string ann = m.SendAndSave("P1", data, TipoInvio.Annullamento, false, null);
            Assert.EndsWith(".txt", ann);
            CertificatoArchiviato annullo = host.BackEnd.Certificati[2];
            Assert.Equal(data.Receipt.IdAnnullamento, annullo.IdCertificato);
            Assert.Equal(DateTime.Today, annullo.Data);
            Assert.Null(annullo.Giorni);
            Assert.Null(annullo.DataInizio);
            Assert.Contains("ANNULLAMENTO", File.ReadAllText(ann));
        }

        [Fact]
        public void SoloEventoCountsFromTheIssueDate()
        {
            var m = new IllnessCertificateManager(host);
            var data = Data(new DateTime(2024, 3, 6));
            data.TipoCertificato = TipoCertificato.SOLO_EVENTO;
            // The start of 1 March comes before the 6 March issue date. With SOLO_EVENTO the filed
            // record must show 1 day starting 6 March, so the count begins at the issue date, not
            // at DataInizio.
            data.DataInizio = new DateTime(2024, 3, 1);
            data.DataFine = new DateTime(2024, 3, 6);
            m.SendAndSave("P1", data, TipoInvio.Invio, false, null);
            Assert.Equal(1, host.BackEnd.Certificati.Single().Giorni);
            Assert.Equal(new DateTime(2024, 3, 6), host.BackEnd.Certificati.Single().DataInizio);
        }

        [Fact]
        public void MedicalManagerSendsAndPrints()
        {
            var m = new MedicalCertificateManager(host);
            var data = Data(new DateTime(2024, 3, 4));
            string pin = "";
            // Stampa with true must produce certificato<number>.pdf, which shows the worker's
            // fiscal code but not the diagnosis code.
            string file = m.SendAndSave("P1", data, TipoInvio.Stampa, true, ref pin);
            Assert.Equal("certificato" + data.Receipt.IdCertificato + ".pdf", Path.GetFileName(file));
            string text = File.ReadAllText(file);
            Assert.Contains(Lavoratore, text);
            Assert.DoesNotContain("487.1", text);

            var cred = new DAO.CredenzialiManager(host).GetCredenziali();
            // ComposeCertificate with StampaElenco must return the same number and set a
            // cancellation id.
            string id = m.ComposeCertificate(cred, data, TipoInvio.StampaElenco, false, false, "http://127.0.0.1:9/certmed", false, ref pin);
            Assert.Equal(data.Receipt.IdCertificato, id);
            Assert.NotNull(data.Receipt.IdAnnullamento);
        }

        [Fact]
        public void ListsAndReprintsCertificates()
        {
            var ill = new IllnessCertificateManager(host);
            var med = new MedicalCertificateManager(host);
            var first = Data(new DateTime(2024, 3, 4));
            var second = Data(new DateTime(2024, 3, 20));
            var outside = Data(new DateTime(2024, 5, 2));
            // The worker gets certificates dated 4 March, 20 March and 2 May, and another patient
            // one dated 5 March. A March window must return only the first two, in issue order,
            // which checks both the date filter and the patient filter.
            foreach (var d in new[] { first, second, outside }) ill.SendAndSave("P1", d, TipoInvio.Invio, false, null);
            ill.SendAndSave("P2", Data(new DateTime(2024, 3, 5), "BNCLRA85M41L736Z"), TipoInvio.Invio, false, null);

            string pin = null;
            var paziente = new Paziente { CodiceFiscale = Lavoratore };
            Assert.Equal(2, ill.GetCertificateList(paziente, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), ref pin).Count);
            var list = med.GetCertificateList(Lavoratore, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), ref pin);
            Assert.Equal(new[] { first.Receipt.IdCertificato, second.Receipt.IdCertificato }, list.Select(c => c.Receipt.IdCertificato));

            IllnessCertificateData again = med.GetCertificato(Lavoratore, second.Receipt.IdCertificato, ref pin);
            Assert.Equal(new DateTime(2024, 3, 20), again.DataRilascio);
            // A number the service never issued must raise IllnessCertificateException.
            Assert.Throws<IllnessCertificateException>(() => med.GetCertificato(Lavoratore, "999999999", ref pin));
        }

        [Fact]
        public void RefusesLockedMissingOrWrongCredentials()
        {
            var ill = new IllnessCertificateManager(host);
            var med = new MedicalCertificateManager(host);
            string pin = "";
            host.BackEnd.CredenzialiTSBloccate = true;
            Assert.StartsWith("Servizi di invio bloccati", Assert.Throws<Exception>(() => ill.SendAndSave("P1", Data(DateTime.Today), TipoInvio.Invio, false, null)).Message);
            Assert.StartsWith("Servizio bloccato", Assert.Throws<Exception>(() => med.GetCertificato(Lavoratore, "1", ref pin)).Message);
            host.BackEnd.CredenzialiTSBloccate = false;

            // An empty password is refused as unusable holder credentials. Once the user is a
            // substitute registered with the ASL, the same state instead gives the
            // missing-credentials message.
            host.BackEnd.CredenzialiTS.Password = "";
            Assert.Contains("non è possibile utilizzare le credenziali del titolare", Assert.Throws<Exception>(() => med.SendAndSave("P1", Data(DateTime.Today), TipoInvio.Stampa, false, ref pin)).Message);
            host.User.IsSostitutoCensitoAsl = true;
            Assert.Equal("Credenziali SOGEI non inserite!", Assert.Throws<Exception>(() => med.GetCertificateList(Lavoratore, DateTime.Today, DateTime.Today, ref pin)).Message);

            // A wrong password is refused as Credenziali invalide and a malformed worker code is
            // refused too. No refused call files a record.
            host.BackEnd.CredenzialiTS.Password = "Sbagliata";
            Assert.Equal("Credenziali invalide", Assert.Throws<IllnessCertificateException>(() => ill.SendAndSave("P1", Data(DateTime.Today), TipoInvio.Invio, false, null)).Message);
            host.BackEnd.CredenzialiTS.Password = "Segreta#1";
            var bad = Data(DateTime.Today, "NONVALIDO");
            Assert.Equal("Codice fiscale del lavoratore non valido", Assert.Throws<IllnessCertificateException>(() => ill.SendAndSave("P1", bad, TipoInvio.Invio, false, null)).Message);
            Assert.Empty(host.BackEnd.Certificati);
        }

        [Fact]
        public void Region060UsesTheFileCertificate()
        {
            // Region 060 with empty regional credentials: the doctor's .p12, its password file,
            // the property set to yes and the FVG address let the send go through with PinCode
            // left empty.
            host.User.CodiceRegione = "060";
            host.BackEnd.CredenzialiRegionali = new Credenziali();
            Directory.CreateDirectory(Path.Combine("cert", "FVG"));
            using (var test = new TestCertificate())
            {
                File.WriteAllBytes(Path.Combine("cert", "FVG", Medico + ".p12"), test.Pfx("segreto"));
                File.WriteAllText(Path.Combine("cert", "FVG", Medico + ".pass"), "segreto");
                DAO.Millewin.PropertiesManager.Set("mw_gate", "FVG_accedi_senza_smartcard", null, "yes");
                host.SetOpzione(TipoOpzione.Generiche, "mw_acn\\SOGEI_urltest_CertificatiMedici_FVG", "http://127.0.0.1:9/fvg");
                try
                {
                    var med = new MedicalCertificateManager(host);
                    var data = Data(new DateTime(2024, 3, 4));
                    string pin = "";
                    med.SendAndSave("P1", data, TipoInvio.Stampa, false, ref pin);
                    Assert.Equal("", data.Medico.PinCode);
                    Assert.Single(med.GetCertificateList(Lavoratore, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), ref pin));

                    // As sending and listing, a reprint in region 060 does not stop at locked
                    // credentials; it unlocks the smart card.
                    host.BackEnd.CredenzialiTSBloccate = true;
                    SmartcardManager.Readers.Add("Lettore USB");
                    SmartcardManager.CardInserted = true;
                    SmartcardManager.CardPin = pin = "4321";
                    Assert.Equal(new DateTime(2024, 3, 4), med.GetCertificato(Lavoratore, data.Receipt.IdCertificato, ref pin).DataRilascio);
                    host.BackEnd.CredenzialiTSBloccate = false;

                    // A wrong .p12 password must fail with the no-valid-certificate message.
                    File.WriteAllText(Path.Combine("cert", "FVG", Medico + ".pass"), "sbagliata");
                    Assert.StartsWith("Non è stato selezionato un certificato valido", Assert.Throws<Exception>(() => med.SendAndSave("P1", Data(DateTime.Today), TipoInvio.Stampa, false, ref pin)).Message);
                }
                finally
                {
                    // The property, the static smart-card state and the _aut.tmp file outlive the
                    // test, so they are reset or deleted here.
                    DAO.Millewin.PropertiesManager.Set("mw_gate", "FVG_accedi_senza_smartcard", null, "");
                    SmartcardManager.Readers.Clear();
                    SmartcardManager.CardInserted = false;
                    File.Delete("SOGEI\\CNS_CERT\\" + Medico + "_aut.tmp");
                }
            }
        }
    }
}
