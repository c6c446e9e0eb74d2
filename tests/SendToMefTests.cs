/*
 * Tests for SendToMefManager: listing a doctor's prescriptions with their barcodes, sending them
 * in batches or one at a time, cancelling a sent one, and reading outcomes and summaries. The
 * constructor registers the doctor with NationalService, creates two patients and three
 * prescriptions (two in March, one in April), maps a MINSAN code to a substitution group and
 * points the three service options at local addresses. Progress is kept in the host's extended
 * prescription fields: XDIMP holds the protocol of the sending and BAR1BAR2 the barcode. Later
 * calls read those fields to skip or refuse work already done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Millennium.Millewin.Contract;
using Sogei;
using Xunit;

namespace LACN.Tests
{
    public class SendToMefTests
    {
        private const string Medico = "RSSMRA70A01H501S";
        private static readonly DateTime From = new DateTime(2024, 3, 1), To = new DateTime(2024, 3, 31);
        private readonly InMemoryMillewin host;
        /// <summary>
        /// The same credentials are registered with NationalService and saved as the host's, so
        /// calls with cred are accepted and other passwords are refused.
        /// </summary>
        private readonly Credenziali cred = new Credenziali { Username = "mrossi", Password = "Segreta#1", Pincode = "1234567890" };

        public SendToMefTests()
        {
            host = TestHost.Create();
            host.User.CodiceFiscale = Medico;
            host.BackEnd.CredenzialiTS = cred;
            NationalService.Reset();
            NationalService.AddDoctor(Medico, "mrossi", "Segreta#1", "1234567890");
            MefStore.Invii.Clear();
            foreach (var (id, cf) in new[] { ("P1", "RSRLWX43Y41X667P"), ("P2", "BNCLRA85M41L736Z") })
                TestHost.AddPatient(host, id, cf).Titolare = host.User.IdMw.IdStr;
            // R1's 550 milliseconds feed its progressive number. R2 already carries a 15-character
            // barcode and is marked as scanned. R3 falls in April, outside From to To.
            Add("R1", "P1", new DateTime(2024, 3, 4, 10, 0, 0, 550), null, "Amoxicillina 1g", "012345678");
            Add("R2", "P2", new DateTime(2024, 3, 5), "050019876543210", "Emocromo completo", null);
            Add("R3", "P1", new DateTime(2024, 4, 5), null, "Visita cardiologica", null);
            // Maps R1's MINSAN code to the group the prepared XML writes as GruppoEquivalenza.
            host.BackEnd.GruppiSostituibili["012345678"] = "G0042";
            // The service addresses point at this machine: the upload stand-in runs in process, the
            // outcome services on the loopback stand-in server.
            string server = SoapServer.Start();
            host.SetOpzione(TipoOpzione.Globale, "mw_gate\\SOGEI_urltest_invio_telematico", "http://127.0.0.1:9/invio");
            host.SetOpzione(TipoOpzione.Globale, "mw_acn\\SOGEI_urltest_riepilogo_invio", server + "ElencoAnaliticoEsitoRicette");
            host.SetOpzione(TipoOpzione.Globale, "mw_acn\\SOGEI_urltest_stato_invii", server + "ElencoSinteticoStatoInvii");
        }

        /// <summary>
        /// A null barcode is stored as an empty IdAggiuntivo and marks the prescription as not
        /// scanned.
        /// </summary>
        private void Add(string id, string paziente, DateTime data, string barcode, string descrizione, string minsan)
        {
            host.BackEnd.Impegnative.Add(new Impegnativa
            {
                Id = id, IdPazienteMw = new IdMwPatient(paziente), Data = data, IdAggiuntivo = barcode ?? "", Commento = "SSN",
                Descrizione = descrizione, CodiceMinsan = minsan, IdPrescrittore = host.User.IdMw.IdStr, Scansionata = barcode != null
            });
        }

        /// <summary>
        /// Reads one extended field of the prescription with this id, first finding its patient.
        /// The tests expect an empty string for a field never set.
        /// </summary>
        private string Extended(string id, string key) => host.GetExtendedImpegnativa(host.BackEnd.Impegnative.Single(i => i.Id == id).IdPazienteMw, id, key);

        [Fact]
        public void ListsThePrescriptionsAndTheirBarcodes()
        {
            var m = new SendToMefManager(host);
            List<ImpegnativaMef> list = m.GetImpegnative(From, To, false, false);
            Assert.Equal(2, list.Count);
            ImpegnativaMef r1 = list[0];
            // Ids come back hex-encoded through StringToHex.
            Assert.Equal(Utility.StringExtensions.StringToHex("R1"), r1.Id);
            Assert.Equal("RSRLWX43Y41X667P", r1.CfPaziente);
            // R1 has no barcode, so one is generated with Bar1 05001 and Bar2 2340000000. R2's
            // barcode 050019876543210 is split into its first 5 and last 10 characters.
            Assert.Equal("05001", r1.Bar1);
            Assert.Equal("2340000000", r1.Bar2);
            Assert.Equal("05001", list[1].Bar1);
            Assert.Equal("9876543210", list[1].Bar2);
            // The fourth flag narrows the March list to a single prescription.
            Assert.Single(m.GetImpegnative(From, To, false, true));

            // Once R1 has an XDIMP protocol, the third flag leaves it out, and Protocollo reads
            // the protocol back.
            host.SetExtendedImpegnativa(r1.IdPaziente, r1.Id, "XDIMP", "PROT1");
            Assert.Equal(new[] { "R2" }, m.GetImpegnative(From, To, true, false).Select(x => x.Impegnativa.Id));
            Assert.Equal("PROT1", m.GetImpegnative(From, To, false, false)[0].Protocollo);

            // By prescriber: only scanned or dematerialised prescriptions.
            host.SetExtendedImpegnativa(r1.IdPaziente, r1.Id, "TIPO", "2");
            // TIPO 2 shows as Dematerializzata in place of Bar1.
            var byPrescriber = m.GetImpegnativeByPresciptorId(From, To, false, false);
            Assert.Equal(new[] { "Dematerializzata", "05001" }, byPrescriber.Select(x => x.Bar1));
        }

        [Fact]
        public void SendsABatchAndRecordsProtocolAndBarcodes()
        {
            var m = new SendToMefManager(host);
            List<ImpegnativaMef> list = m.GetImpegnative(From, To, false, false);
            // An empty return means no prescription was discarded.
            List<string> scartate = m.SendToMef(list, cred);
            Assert.Empty(scartate);
            Invio invio = MefStore.Invii.Single();
            Assert.Equal(2, invio.Ricette.Count);
            Assert.Equal("RSRLWX43Y41X667P", invio.Ricette[0].CodiceFiscalePaziente);
            // Both prescriptions get the protocol of the single sending in XDIMP.
            Assert.Equal(invio.Protocollo, Extended("R1", "XDIMP"));
            Assert.Equal(invio.Protocollo, Extended("R2", "XDIMP"));
            // The progressive number comes from the prescription's milliseconds (550 / 10) and is kept.
            Assert.Equal("050012340000055", Extended("R1", "BAR1BAR2"));
            // The progressive is kept in a user option named with the year. R2 already had its
            // barcode, so it gets no BAR1BAR2.
            Assert.Equal("55", host.GetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_2024"));
            Assert.Equal("", Extended("R2", "BAR1BAR2"));

            // A batch sent again is skipped.
            m.SendToMef(list, cred);
            Assert.Single(MefStore.Invii);

            // R4 is new and unsent, so the third flag lists it. A wrong password throws
            // MSG_SERV_CRED_NOT_VALID, and R4 gets no protocol.
            Add("R4", "P2", new DateTime(2024, 3, 9), null, "Ecografia", null);
            var again = m.GetImpegnative(From, To, true, false);
            var e = Assert.Throws<ePrescriptionException>(() => m.SendToMef(again, new Credenziali { Username = "mrossi", Password = "no", Pincode = "1234567890" }));
            Assert.Equal(SendToMefManager.MSG_SERV_CRED_NOT_VALID, e.Message);
            Assert.Equal("", Extended("R4", "XDIMP"));
        }

        [Fact]
        public void PreparesOnePrescriptionAndSendsItDirectly()
        {
            var m = new SendToMefManager(host);
            // The prepared XML carries the doctor's fiscal code, the pincode encrypted so that
            // NationalService.Decrypt returns it, and the substitution group.
            string xml = m.PrepareForSendToMef("P1", "R1", "1234567890");
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal(Medico, doc.SelectSingleNode("/RicetteMIR/RicettaI/Ricetta2").InnerText);
            Assert.Equal("1234567890", NationalService.Decrypt(doc.SelectSingleNode("/RicetteMIR/Testata/PinCode").InnerText));
            Assert.Equal("G0042", doc.SelectSingleNode("//Prescrizione/GruppoEquivalenza").InnerText);

            // A successful direct send returns OK| followed by the protocol, and the same protocol
            // is stored in XDIMP.
            string ok = m.SendToMefDirect(new ePrescription { Data = xml, IdPaziente = "P1", IdPrescription = "R1" }, cred);
            Assert.StartsWith("OK|", ok);
            Assert.Equal(ok.Substring(3), Extended("R1", "XDIMP"));
            // Once sent, the prescription is not prepared again.
            Assert.Equal("", m.PrepareForSendToMef("P1", "R1", "1234567890"));

            // Unreadable data comes back as a KO| string. Refused credentials instead throw, with
            // the KO| prefix in the message.
            string ko = m.SendToMefDirect(new ePrescription { Data = "non xml", IdPaziente = "P2", IdPrescription = "R2" }, cred);
            Assert.Equal("KO|File allegato SOGEI_MW.zip non leggibile", ko);
            var refused = Assert.Throws<ePrescriptionException>(() => m.SendToMefDirect(new ePrescription { Data = xml, IdPaziente = "P2", IdPrescription = "R2" }, new Credenziali { Username = "mrossi", Password = "no" }));
            Assert.Equal("KO|" + SendToMefManager.MSG_SERV_CRED_NOT_VALID, refused.Message);

            // A prescription the host gives no barcode text gets a new barcode.
            host.BackEnd.Impegnative.Single(i => i.Id == "R3").IdAggiuntivo = null;
            doc.LoadXml(m.PrepareForSendToMef("P1", "R3", "1234567890"));
            Assert.Equal("05001", doc.SelectSingleNode("/RicetteMIR/RicettaI/Bar1").InnerText);
        }

        [Fact]
        public void CancelsASentPrescription()
        {
            var m = new SendToMefManager(host);
            var doc = new XmlDocument();
            doc.LoadXml(m.PrepareForSendToMef("P1", "R1", "1234567890"));
            // The barcode to cancel is Bar1 followed by Bar2 from the prepared XML.
            string barcode = doc.SelectSingleNode("//RicettaI/Bar1").InnerText + doc.SelectSingleNode("//RicettaI/Bar2").InnerText;
            string inviata = m.SendToMefDirect(new ePrescription { Data = doc.OuterXml, IdPaziente = "P1", IdPrescription = "R1" }, cred).Substring(3);

            // The cancellation is built from the barcode, the protocol of the sending that held it
            // and the pincode. It is then sent through SendToMefDirect like a prescription.
            string annullamento = m.PrepareForSendDeleteToMef(barcode, inviata, "1234567890");
            string ok = m.SendToMefDirect(new ePrescription { Data = annullamento, IdPaziente = "P1", IdPrescription = "R1" }, cred);
            Assert.StartsWith("OK|", ok);
            // The outcome for the original sending reports the cancellation together with the
            // cancellation's own protocol.
            ErroreEsito stato = m.GetEsitoInvii(DateTime.Today, DateTime.Today, inviata, cred).Single().Errori.Single();
            Assert.Equal("Ricetta annullata con protocollo " + ok.Substring(3), stato.Descrizione);

            // Neither a prescription never sent under that protocol nor one already cancelled can be cancelled.
            string mai = m.PrepareForSendDeleteToMef("050019876543210", inviata, "1234567890");
            Assert.Equal("KO|Ricetta 050019876543210 non presente nell'invio " + inviata,
                m.SendToMefDirect(new ePrescription { Data = mai, IdPaziente = "P2", IdPrescription = "R2" }, cred));
            Assert.StartsWith("KO|", m.SendToMefDirect(new ePrescription { Data = annullamento, IdPaziente = "P1", IdPrescription = "R1" }, cred));
        }

        [Fact]
        public void AsksTheOutcomeAndTheSummary()
        {
            var m = new SendToMefManager(host);
            var list = m.GetImpegnative(From, To, false, false);
            // P2's fiscal code is made invalid before sending, so the second outcome carries error
            // 2001 while the first has none.
            host.BackEnd.Pazienti[1].CodiceFiscale = "NONVALIDO";
            m.SendToMef(list, cred);
            string protocollo = MefStore.Invii.Single().Protocollo;
            DateTime today = DateTime.Today;

            List<EsitoRicetta> esiti = m.GetEsitoInvii(today, today, null, cred);
            Assert.Equal(2, esiti.Count);
            Assert.Equal("050012340000055", esiti[0].Ricetta);
            Assert.Empty(esiti[0].Errori);
            Assert.Equal(protocollo, esiti[1].ProtocolloSac);
            Assert.Equal("2001", esiti[1].Errori.Single().Codice);

            // The summary for that protocol reports the file as processed with errors that discard
            // prescriptions.
            List<EsitoRicetta> sintesi = m.GetElencoSinteticoStatoInvii(today, today, protocollo, cred);
            Assert.Equal("File elaborato correttamente con presenza di errori scartanti", sintesi.Single().Errori.Single().Descrizione);

            // Empty credentials throw a plain Exception, wrong ones an ePrescriptionException. A
            // date window with no sending throws a message containing Nessuna ricetta trovata.
            Assert.Equal("Credenziali SOGEI non inserite!", Assert.Throws<Exception>(() => m.GetEsitoInvii(today, today, null, new Credenziali())).Message);
            Assert.Equal(SendToMefManager.MSG_SERV_CRED_NOT_VALID,
                Assert.Throws<ePrescriptionException>(() => m.GetEsitoInvii(today, today, null, new Credenziali { Username = "mrossi", Password = "no" })).Message);
            Assert.Contains("Nessuna ricetta trovata", Assert.Throws<Exception>(() => m.GetEsitoInvii(today.AddDays(-30), today.AddDays(-20), null, cred)).Message);
        }

        [Fact]
        public void ChecksTheCredentials()
        {
            var m = new SendToMefManager(host);
            // A correct login returns true. A wrong pincode throws a message naming Pincode, and a
            // wrong password throws a WebException.
            Assert.True(m.VerificaCredenziali("mrossi", "Segreta#1", "1234567890", false, null, null, null));
            Assert.Contains("Pincode", Assert.Throws<Exception>(() => m.VerificaCredenziali("mrossi", "Segreta#1", "0000000000", false, null, null, null)).Message);
            Assert.Throws<WebException>(() => m.VerificaCredenziali("mrossi", "no", "1234567890", false, null, null, null));
        }

        [Fact]
        public void StoresAScannedBarcode()
        {
            var m = new SendToMefManager(host);
            // SaveScan joins Bar1 and Bar2 into BAR1BAR2. A second barcode for the same
            // prescription is refused with a message naming the first one.
            m.SaveScan("05001", "1111111111", "RSRLWX43Y41X667P", "R1");
            Assert.Equal("050011111111111", Extended("R1", "BAR1BAR2"));
            var e = Assert.Throws<Exception>(() => m.SaveScan("05001", "2222222222", "RSRLWX43Y41X667P", "R1"));
            Assert.Equal("Impegnativa già associata al barcode 05001/1111111111", e.Message);
        }
    }
}
