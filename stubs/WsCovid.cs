// Stand-ins for the national service's three rapid-test services and their generated SOAP clients
// (LACN.WsCovidInserimento, WsCovidCancellazione, WsCovidElenco). They work in process on one shared
// store: they check the credentials (or the smart card's certificate), the PIN and the fields,
// decrypt what the library encrypts, keep the tests and answer from what they keep. A refusal is
// a SOAP fault. None opens a connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services.Protocols;
using Sogei;

namespace LACN.WsCovidInserimento
{
    public class opzioniType
    {
        public string chiave { get; set; }
        public string valore { get; set; }
    }

    public class InserimentoTestSierologicoRichiesta
    {
        public string cfAssistito { get; set; }
        public string cfMedicoTitolare { get; set; }
        public string idUtenteRichiedente { get; set; }
        public string dataEsecuzioneTestSierologico { get; set; }
        public string pinCodeUtente { get; set; }
        public opzioniType[] OpzioniRequest { get; set; }
    }

    public class InserimentoTestSierologicoRicevuta
    {
        public string protocolloTransazione { get; set; }
        public string codiceEsito { get; set; }
        public string descrizioneEsito { get; set; }
    }

    /// <summary>A test the service keeps.</summary>
    public class TestRegistrato
    {
        public string Protocollo { get; set; }
        public string CfAssistito { get; set; }
        public string CfMedico { get; set; }
        public DateTime Data { get; set; }
        public opzioniType[] Opzioni { get; set; }
    }

    /// <summary>The store the three services share.</summary>
    public static class TestStore
    {
        public static List<TestRegistrato> Tests { get; } = new List<TestRegistrato>();
        private static int next = 1;

        internal static string NewProtocol() => DateTime.Now.ToString("yyyyMMdd") + (next++).ToString("D8");

        internal static void Call(SoapHttpClientProtocol client, string username, string password, string cfMedico, string richiedente, string pin, object request, Func<object> work)
        {
            TraceExtension.TraceExtension.XmlRequest = TraceExtension.TraceExtension.ToXml(request);
            TraceExtension.TraceExtension.XmlResponse = null;
            string owner = NationalService.Authenticate(username, password, client.ClientCertificates, richiedente);
            if (owner != richiedente) throw NationalService.Fault("Utente richiedente non corrispondente alle credenziali");
            if (string.IsNullOrEmpty(cfMedico)) throw NationalService.Fault("Codice fiscale del medico titolare obbligatorio");
            NationalService.CheckPin(richiedente, pin);
            object response = work();
            TraceExtension.TraceExtension.XmlResponse = TraceExtension.TraceExtension.ToXml(response);
        }
    }

    /// <summary>The generated clients' common part: the credentials they are built with.</summary>
    public abstract class CovidClient : SoapHttpClientProtocol
    {
        protected readonly string username, password;

        protected CovidClient(string username, string password)
        {
            this.username = username;
            this.password = password;
        }
    }

    [System.Web.Services.WebServiceBinding(Name = "inserimentoTestSierologico")]
    public class inserimentoTestSierologico : CovidClient
    {
        public inserimentoTestSierologico(string username, string password) : base(username, password) { }

        /// <summary>
        /// Unlike a client generated from a WSDL, which sends the request over HTTP to its Url,
        /// this stub runs the call in process. TestStore.Call checks the credentials and the PIN,
        /// then the lambda validates the request, stores the test and builds the receipt. The
        /// receipt comes back through the captured variable. The other two clients below work the
        /// same way.
        /// </summary>
        public InserimentoTestSierologicoRicevuta CallinserimentoTestSierologico(InserimentoTestSierologicoRichiesta req)
        {
            InserimentoTestSierologicoRicevuta ricevuta = null;
            TestStore.Call(this, username, password, req.cfMedicoTitolare, req.idUtenteRichiedente, req.pinCodeUtente, req, () =>
            {
                string cf = NationalService.Decrypt(req.cfAssistito);
                if (!DateTime.TryParse(req.dataEsecuzioneTestSierologico, System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out DateTime data))
                    throw NationalService.Fault("Data esecuzione test non valida");
                string esito = req.OpzioniRequest?.FirstOrDefault(o => o.chiave == "ESITO_TEST")?.valore;
                if (esito != "P" && esito != "N") throw NationalService.Fault("Esito test non valido");
                var test = new TestRegistrato { Protocollo = TestStore.NewProtocol(), CfAssistito = cf, CfMedico = req.cfMedicoTitolare, Data = data, Opzioni = req.OpzioniRequest };
                TestStore.Tests.Add(test);
                return ricevuta = new InserimentoTestSierologicoRicevuta { protocolloTransazione = test.Protocollo, codiceEsito = "0000", descrizioneEsito = "Inserimento effettuato" };
            });
            return ricevuta;
        }
    }
}

namespace LACN.WsCovidCancellazione
{
    using LACN.WsCovidInserimento;

    public class CancellazioneTestSierologicoRichiesta
    {
        public string cfAssistito { get; set; }
        public string cfMedicoTitolare { get; set; }
        public string idUtenteRichiedente { get; set; }
        public string protocolloTransazione { get; set; }
        public string pinCodeUtente { get; set; }
        public opzioniType[] OpzioniRequest { get; set; }
    }

    public class CancellazioneTestSierologicoRicevuta
    {
        public string protocolloTransazione { get; set; }
        public string codiceEsito { get; set; }
        public string descrizioneEsito { get; set; }
    }

    [System.Web.Services.WebServiceBinding(Name = "cancellazioneTestSierologico")]
    public class cancellazioneTestSierologico : CovidClient
    {
        public cancellazioneTestSierologico(string username, string password) : base(username, password) { }

        public CancellazioneTestSierologicoRicevuta CallcancellazioneTestSierologico(CancellazioneTestSierologicoRichiesta req)
        {
            CancellazioneTestSierologicoRicevuta ricevuta = null;
            TestStore.Call(this, username, password, req.cfMedicoTitolare, req.idUtenteRichiedente, req.pinCodeUtente, req, () =>
            {
                string cf = NationalService.Decrypt(req.cfAssistito);
                TestRegistrato test = TestStore.Tests.FirstOrDefault(t => t.Protocollo == req.protocolloTransazione && t.CfAssistito == cf && t.CfMedico == req.cfMedicoTitolare);
                if (test == null) throw NationalService.Fault("Nessun test trovato con il protocollo " + req.protocolloTransazione);
                TestStore.Tests.Remove(test);
                return ricevuta = new CancellazioneTestSierologicoRicevuta { protocolloTransazione = test.Protocollo, codiceEsito = "0000", descrizioneEsito = "Cancellazione effettuata" };
            });
            return ricevuta;
        }
    }
}

namespace LACN.WsCovidElenco
{
    using LACN.WsCovidInserimento;

    public class ElencoTestSierologiciRichiesta
    {
        public string cfMedicoTitolare { get; set; }
        public string idUtenteRichiedente { get; set; }
        public string dataDa { get; set; }
        public string dataA { get; set; }
        public string pinCodeUtente { get; set; }
        public opzioniType[] OpzioniRequest { get; set; }
    }

    public class testSierologicoType
    {
        public string dataTest { get; set; }
        public string cognomeAssistito { get; set; }
        public string nomeAssistito { get; set; }
        public string cfAssistito { get; set; }
        public string protocolloTransazione { get; set; }
        public opzioniType[] opzioniTest { get; set; }
    }

    public class ElencoTestSierologiciRisposta
    {
        public string codiceEsito { get; set; }
        public testSierologicoType[] listaTestSierologici { get; set; }
    }

    [System.Web.Services.WebServiceBinding(Name = "elencoTestSierologici")]
    public class elencoTestSierologici : CovidClient
    {
        public elencoTestSierologici(string username, string password) : base(username, password) { }

        public ElencoTestSierologiciRisposta CallelencoTestSierologici(ElencoTestSierologiciRichiesta req)
        {
            ElencoTestSierologiciRisposta risposta = null;
            TestStore.Call(this, username, password, req.cfMedicoTitolare, req.idUtenteRichiedente, req.pinCodeUtente, req, () =>
            {
                var it = System.Globalization.CultureInfo.GetCultureInfo("it-IT");
                if (!DateTime.TryParse(req.dataDa, it, System.Globalization.DateTimeStyles.None, out DateTime da)
                    || !DateTime.TryParse(req.dataA, it, System.Globalization.DateTimeStyles.None, out DateTime a))
                    throw NationalService.Fault("Periodo non valido");
                var lista = TestStore.Tests.Where(t => t.CfMedico == req.cfMedicoTitolare && t.Data.Date >= da.Date && t.Data.Date <= a.Date)
                    .Select(t =>
                    {
                        Assistito p = NationalService.Anagrafe.FirstOrDefault(x => x.CodiceFiscale == t.CfAssistito);
                        return new testSierologicoType
                        {
                            dataTest = t.Data.ToString("dd/MM/yyyy HH:mm"), cfAssistito = t.CfAssistito, protocolloTransazione = t.Protocollo,
                            cognomeAssistito = p?.Cognome ?? "", nomeAssistito = p?.Nome ?? "", opzioniTest = t.Opzioni
                        };
                    }).ToArray();
                return risposta = new ElencoTestSierologiciRisposta { codiceEsito = "0000", listaTestSierologici = lista };
            });
            return risposta;
        }
    }
}
