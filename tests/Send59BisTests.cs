/*
 * Runs the 59-bis extraction end to end for each ASL or region, then checks what the receiving
 * service recorded or what error came back. Send builds an Estrazione59BisManager, selects the
 * patients for March 2024 and sends them with the manager's own send mode. Host builds a host with
 * activities and points the three URL options at a local address. The services' static Accounts,
 * Doctors and Received collections decide whether a login is accepted and keep each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;
using LACN.OvestVicentino59BisServiceReference;
using LACN.Rovigo59BisServiceReference;
using LACN.Treviso59BisServiceReference;
using Millennium.Millewin.Contract;
using Xunit;
using static LACN.Tests.TestHost;

namespace LACN.Tests
{
    public class Send59BisTests
    {
        private static readonly DateTime From = new DateTime(2024, 3, 1), To = new DateTime(2024, 3, 31);
        /// <summary>
        /// Web service with username and password, passed explicitly where a test does not use
        /// GetSendMode.
        /// </summary>
        private static readonly SendMode Ws = new SendMode(SendModeType.WebService, LoginType.UsernamePassword);

        private static void Send(InMemoryMillewin host, string asl, string user, string pw, DateTime? to = null)
        {
            var m = new Estrazione59BisManager(host, asl);
            // to defaults to 31 March. The Rovigo test passes the 20th to break the whole-month
            // rule.
            List<Assistito59Bis> list = m.GetAssistiti(From, to ?? To, PrivacyType.Considera, host.User);
            m.EstraiFlussi59Bis(list, From, to ?? To, user, pw, host.User, m.GetSendMode());
        }

        private static InMemoryMillewin Host(string regione, string asl)
        {
            var host = WithActivities(regione, asl);
            // Every URL option points at this machine; the in-process stand-ins never connect.
            foreach (string o in new[] { "59bis_urltest_treviso", "59bis_urltest_ovestvicentino", "59bis_urlTest_Rovigo" })
                host.SetOpzione(TipoOpzione.Altro, "mw_acn\\" + o, "http://127.0.0.1:9/59bis");
            return host;
        }

        [Fact]
        public void SendsToTreviso()
        {
            var host = Host("050", "109");
            Servizio59BISImplService.Accounts["treviso"] = "pw";
            Send(host, "109", "treviso", "pw");
            Assert.Contains("<codiceFiscaleMedico>" + host.User.CodiceFiscale, Servizio59BISImplService.Received.Last().Item3);
            // A wrong password comes back as an Exception whose message wraps the service's
            // refusal.
            var e = Assert.Throws<Exception>(() => Send(host, "109", "treviso", "bad"));
            Assert.Equal("Errore nell'invio del flusso: Credenziali non valide", e.Message);
        }

        [Fact]
        public void SendsToOvestVicentino()
        {
            var host = Host("050", "105");
            // The doctor is accepted only while their fiscal code is in Doctors. Once the set is
            // cleared, the service answers 204.
            MmgConnectorService.Doctors.Add(host.User.CodiceFiscale);
            Send(host, "105", null, null);
            Assert.Contains("<MSH></MSH>", MmgConnectorService.Received.Last().Item2);
            MmgConnectorService.Doctors.Clear();
            Assert.Equal("Errore nell'invio dei dati: [204] Medico sconosciuto", Assert.Throws<Exception>(() => Send(host, "105", null, null)).Message);
        }

        [Fact]
        public void SendsToRovigoAndReportsRefusals()
        {
            var host = Host("050", "118");
            // The account key is upper case while Send passes rovigo, and the received username is
            // ROVIGO, so the username is sent upper-cased.
            FlussoMMGWSImplService.Accounts["ROVIGO"] = "pw";
            int before = FlussoMMGWSImplService.Received.Count;
            Send(host, "118", "rovigo", "pw");
            Assert.Equal(before + 1, FlussoMMGWSImplService.Received.Count);
            Assert.Equal("ROVIGO", FlussoMMGWSImplService.Received.Last().username);

            Assert.Equal("Utente o password errati", Assert.Throws<Exception>(() => Send(host, "118", "rovigo", "x")).Message);
            Assert.StartsWith("Verificare di aver indicato come periodo di estrazione l'intero mese.",
                Assert.Throws<Exception>(() => Send(host, "118", "rovigo", "pw", new DateTime(2024, 3, 20))).Message);

            // With one invalid patient code, the message names that code. With a second invalid
            // code, the message points to an _Errori.xml file instead.
            host.BackEnd.Pazienti[0].CodiceFiscale = "CORTO";
            Assert.Equal("Codice fiscale assistito non valido: CORTO", Assert.Throws<Exception>(() => Send(host, "118", "rovigo", "pw")).Message);
            host.BackEnd.Pazienti[1].CodiceFiscale = "BREVE";
            Assert.Contains("_Errori.xml", Assert.Throws<Exception>(() => Send(host, "118", "rovigo", "pw")).Message);
        }

        [Fact]
        public void SendsThroughX1V1()
        {
            var host = Host("050", "101");
            X1V1.X1V1.Doctors[host.User.CodiceFiscale] = "pw";
            Send(host, "101", null, null);
            Assert.Equal(host.User.CodiceFiscale, X1V1.X1V1.Received.Last().Item1);
            X1V1.X1V1.Doctors.Clear();
            Assert.Contains("non abilitato", Assert.Throws<Exception>(() => Send(host, "101", null, null)).Message);
        }

        [Fact]
        public void SendsThroughTheRegionalPlugins()
        {
            var toscana = Host("090", "");
            Send(toscana, "", null, null);
            // Tuscany, with an empty ASL, sends both of the host's patients in one batch.
            Assert.Equal(2, ToscanaCom.Toscana59BisSender.Sent.Last().Value.Count);

            var liguria = Host("070", "");
            var m = new Estrazione59BisManager(liguria, "");
            var list = m.GetAssistiti(From, To, PrivacyType.Considera, liguria.User);
            m.EstraiFlussi59Bis(list, From, To, null, null, liguria.User, Ws);
            Assert.Equal(From, SalLiguria.SAL59BisSender.Sent.Last().Item3);

            var fvg = Host("060", "");
            m = new Estrazione59BisManager(fvg, "");
            list = m.GetAssistiti(From, To, PrivacyType.Considera, fvg.User);
            // Sent as a web service, the result summarises the patient count, the doctor and the
            // period as dd/MM/yyyy. With the manager's own send mode for region 060, the result is
            // an empty string.
            string esito = m.EstraiFlussi59BisConEsito(list, From, To, null, null, fvg.User, Ws);
            Assert.Equal("Inviati 2 assistiti del medico " + fvg.User.CodiceFiscale + " per il periodo 01/03/2024 - 31/03/2024", esito);
            Assert.Equal("", m.EstraiFlussi59BisConEsito(list, From, To, null, null, fvg.User, m.GetSendMode()));
        }
    }
}
