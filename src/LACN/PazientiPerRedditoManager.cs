/*
 * Downloads the list of patients with income-based exemptions for the current user, merges and
 * enriches it, and reconciles it with the exemptions already stored for that user's patients. The
 * public GetListaPazientiPerReddito overloads check the credentials and fetch the list through
 * PATIENTS_client. When no forced response is set and gate logging is on, they also run a SOAP
 * call through GetListaPazientiPerReddito_OLD and CallService, but only to log its result for
 * comparison. The fetched list then passes through AccorpaEsenti, TrattaEsenti and SalvaEsenti in
 * that order, each working on the output of the one before. Every stage reads or writes through
 * the single millewin handle and reports progress through the Progress event.
 * StampaListaSconosciuti is independent and writes an HTML report from any list of
 * PazienteEsenteReddito.
 */
using Beans;
using DAO;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using log4net;
using Millennium.Millewin.Contract;
using Millennium.PDS.PatientsClient;
using Millennium.Security.SmartcardLibrary;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Xml;
using Utility;

namespace LACN
{
    /// <summary>
    /// Holds no state beyond the millewin handle and the Progress subscribers, so one instance can
    /// run the download several times. Each run of the main overload writes to storage, so calling
    /// it twice applies the reconciliation twice.
    /// </summary>
    public class PazientiPerRedditoManager : IDisposable
    {
        /// <summary>
        /// Static logger shared by every instance; CallService and SalvaEsenti write caught
        /// exceptions here before rethrowing them or moving on to the next entry.
        /// </summary>
        private static ILog logger = LogManager.GetLogger("AcnDialog", "AcnDialog");

        /// <summary>
        /// Set only by the constructor and never null-checked; every user lookup, option read,
        /// patient id lookup, save, deactivation and alert goes through it.
        /// </summary>
        private Millennium.Millewin.Contract.IMillewin millewin;

        /// <summary>
        /// Receives a ProgressArgs holding a Step and counters: SendRequest before the SOAP call,
        /// ReceivedData with the count left after exclusions, FillData and SaveData with 1-based
        /// positions, and AlertData with position and total.
        /// </summary>
        public delegate void ProgressEventHandler(object sender, ProgressArgs pa);

        public event ProgressEventHandler Progress;

        protected virtual void OnProgress(ProgressArgs pa)
        {
            // Copying the delegate to a local before the null check means a subscriber that
            // unsubscribes on another thread between the check and the call cannot leave a null
            // delegate to invoke.
            ProgressEventHandler handler = Progress;
            if (handler != null) handler(this, pa);
        }

        /// <summary>
        /// The handle is stored as given; a null argument only fails later, at the first member
        /// access in a download or save.
        /// </summary>
        public PazientiPerRedditoManager(IMillewin Millewin)
        {
            this.millewin = Millewin;
        }

        /// <summary>
        /// Empty: the class opens no resources of its own, so disposing it has no effect and
        /// calling it is optional.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Reads the stored credentials through CredenzialiManager and runs the full download,
        /// merge and save without deactivating exemptions missing from the feed.
        /// </summary>
        public List<PazienteEsenteReddito> GetListaPazientiPerReddito()
        {
            CredenzialiManager credManager = new CredenzialiManager(this.millewin);
            Credenziali cred = credManager.GetCredenziali();

            return this.GetListaPazientiPerReddito(cred);
        }

        public List<PazienteEsenteReddito> GetListaPazientiPerReddito(Credenziali cred)
        {
            // In cns_mode the certificate setup receives this PIN by reference, but the local copy
            // is discarded, so anything it writes back never reaches this method's caller.
            string PinSmartCard = string.Empty;
            return this.GetListaPazientiPerReddito(cred, false, ref PinSmartCard);
        }

        /// <summary>
        /// Ritorna la lista dei pazienti esentati per reddito scaricandoli dal MEF sulla base delle credenziali fornite
        /// </summary>
        /// <param name="cred"></param>
        /// <param name="disattivaEsenzioni"></param>
        /// <param name="PinSmartCard"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<PazienteEsenteReddito> GetListaPazientiPerReddito(Credenziali cred, bool disattivaEsenzioni, ref string PinSmartCard)
        {
            // Stays null only until the fetch below assigns it; AccorpaEsenti iterates it
            // directly, so a null result from the fetch would throw there.
            List<PazienteEsenteReddito> list = null;

            // A password equal to cns_mode in any letter case selects smartcard authentication and
            // skips both credential checks. A null password makes the ?. yield null, which is not
            // equal to cns_mode, so the flow enters the check and throws the "not entered"
            // message.
            if (cred.Password?.ToLower() != "cns_mode")
            {
                if (string.IsNullOrEmpty(cred.Username) ||
                   string.IsNullOrEmpty(cred.Password))
                    throw new Exception("Credenziali SOGEI non inserite!");

                // This comparison is case-sensitive, unlike the cns_mode test above, so only the
                // exact value _BLOCKED stops the download here.
                if (cred.Password.Equals("_BLOCKED"))
                    throw new Exception("Le credenziali dell'utente non sono valide.\r\n" +
                        "Controllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
            }

            // A non-empty forced response is handed to the client in place of a live exchange and
            // also disables the comparison call further down; the meaning of the last two
            // arguments is defined by the debug manager.
            string forcedResponse = ManagerProxy.getInstance().DebugMessageManager.GetForcedExchangeFile("ACN_EsentiPerReddito", "GetElencoEsentiReddito.xml", true, 2);

            // NEW: via di massima integrazione di PDSClients e abbandono SOAP "home made"
            list = this.GetListaPazientiPerReddito_NEW(cred, ref PinSmartCard, forcedResponse);

            // keep an eye: old mode active in debug
            try
            {
                // This dump and the comparison below sit in one try with an empty catch, so a
                // failure in either, including an exception from the second download, never stops
                // the import of the list already fetched.
                ManagerProxy.getInstance().DebugLogManager.LogFile(Eu.Teltaza.MilleCommons.Utility.MilleUtils.Serialize(list), "ESENZIONI_xml_NEW.xml");

                // old version: can be (re)used for comparison on non-production systems only
                if (string.IsNullOrEmpty(forcedResponse) && ManagerProxy.getInstance().DebugMessageManager.IsGateLogging())
                {
                    // Reached only with no forced response and gate logging on; it repeats the
                    // whole download over raw SOAP and, with the same PIN reference, only to write
                    // a second serialized list next to the first.
                    List<PazienteEsenteReddito> legacy_list = GetListaPazientiPerReddito_OLD(cred, ref PinSmartCard);
                    ManagerProxy.getInstance().DebugLogManager.LogFile(Eu.Teltaza.MilleCommons.Utility.MilleUtils.Serialize(legacy_list), "ESENZIONI_xml_OLD.xml");
                }
            }
            catch (Exception) { }

            // from now on, old "ACN" code
            List<PazienteEsenteReddito> esenti = this.AccorpaEsenti(list);
            // The merge runs first so that TrattaEsenti resolves one patient id per fiscal code
            // and exemption pair. TrattaEsenti removes excluded patients from the list it receives
            // and returns that same list.
            esenti = this.TrattaEsenti(esenti);

            // e infine li salvo 
            this.SalvaEsenti(esenti, disattivaEsenzioni);

            // These are the same objects SalvaEsenti worked on: IdPaziente is filled for known
            // patients, and entries whose save threw carry the error prefix in CodiceEsenzione, so
            // callers can report them or pass them to StampaListaSconosciuti.
            return esenti;
        }

        /// <summary>
        /// SOGEI Esenti per Reddito: new, managed from PDSClients library for merge (under PdsClients/Patients)
        /// </summary>
        /// <param name="cred"></param>
        /// <returns></returns>
        private List<PazienteEsenteReddito> GetListaPazientiPerReddito_NEW(Credenziali cred, ref string PinSmartCard, string forcedResponseForDebug = "")
        {
            // Remains null outside cns_mode, so the client receives no certificate and must rely
            // on the credentials object alone.
            X509Certificate2 clientCert = null;
            // Password is dereferenced without a null check; the public overload has already
            // thrown for a null password, so callers going through it are covered.
            if (cred.Password.ToLower() == "cns_mode")
            {
                SmartcardManager smManager = SmartcardManager.GetManager();
                // The reader is checked before the card so that the user gets the more basic of
                // the two errors first when both are missing.
                if (CNS.LettoreSmartCardAssente(smManager))
                    throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                if (CNS.SmartCardAssente(smManager))
                    throw new Exception("CNS assente o non inserita correttamente.");

                // The certificate is picked using the fiscal code of the logged-in user, which
                // requires millewin.User to implement IPdsUser, otherwise the cast throws
                // InvalidCastException.
                clientCert = CNS.ImpostaCertificatoSogei(((IPdsUser)this.millewin.User).CodiceFiscale, ref PinSmartCard);
            }

            // additional urls
            string serviceUrl_ForTest = this.millewin.GetOpzione(TipoOpzione.Globale, @"mw_acn\SOGEI_urltest_esenti_reddito"); //Globale.mw_acn.SOGEI_urltest_esenti_reddito
            // The option value may be empty, in which case no test address is passed. The forced
            // debug response, when set, is passed through unchanged.
            return PATIENTS_client.GetListaPazientiEsentiReddito("MEF", millewin.User, cred, clientCert, 
                0, serviceUrl_ForTest, forcedResponseForDebug, null); 
        }

        /// <summary>
        /// SOGEI Esenti per Reddito: this was old "ACN only" vooodoo: DEPRECATED, used for testing new code!
        /// </summary>
        /// <param name="cred"></param>
        /// <returns></returns>
        [Obsolete("Non usare: mantenuto solo per log di confronto con nuova modalità")]
        private List<PazienteEsenteReddito> GetListaPazientiPerReddito_OLD(Credenziali cred, ref string PinSmartCard)
        {
            string res = String.Empty;
            if (string.IsNullOrEmpty(res))
            {
                try
                {
                    // Any failure of the raw call, including the typed ePrescriptionException from
                    // error bodies, reaches the caller unchanged.
                    res = this.CallService(cred, ref PinSmartCard);
                }
                catch (Exception e)
                {
                    throw;
                }
            }

            // Parsing happens before the response is written to disk, so a body that fails to
            // parse is never logged.
            ListaPazientiPerRedditoResponse response = this.ParseListaPazientiPerRedditoResponse(res);

            // logghiamo il flusso xml in arrivo
            string pathResponseMEF = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) +
                @"\Temp\Log\MEF_response";
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // the same Temp\Log\MEF_response folder under the executable.
            Directory.CreateDirectory(pathResponseMEF);
            var filePathLogResponse = pathResponseMEF + @"\EsentiPerReddito_response.xml";
            // The raw response is encrypted with Crypto.EncryptText before writing, and the file
            // is opened with append false, so each run replaces the previous log.
            var encFlussoincoming = Eu.Teltaza.MilleCommons.Utility.Crypto.EncryptText(res);
            var responseXmlFile = new StreamWriter(filePathLogResponse, false, System.Text.Encoding.UTF8);
            responseXmlFile.Write(encFlussoincoming);
            responseXmlFile.Close();

            // Any code other than 7099, including an empty one, is turned into an exception whose
            // message is the code in square brackets followed by the description.
            if (!"7099".Equals(response.CodiceErrore))
            {
                throw new Exception("[" + response.CodiceErrore + "] " +
                    response.DescrizioneErrore);
            }

            return response.Assistiti;
        }


        /// <summary>
        /// Builds a fixed SOAP request, sends it with either a smartcard client certificate or
        /// Basic authentication, and converts HTTP error bodies into exceptions that callers can
        /// tell apart.
        /// </summary>
        [Obsolete("Non usare: mantenuto solo per log di confronto con nuova modalità")]
        private string CallService(Credenziali cred, ref string PinSmartCard)
        {

            X509Certificate2 clientCert = null;
            string proxyUrl = null;
            string proxyUsername = null;
            string proxyPwd = null;

            // Proxy values are taken only when ProxyEnabled is set; otherwise all three are passed
            // as null to the send helpers.
            if (cred.ProxyEnabled)
            {
                proxyUrl = cred.ProxyServer;
                proxyUsername = cred.ProxyUsername;
                proxyPwd = cred.ProxyPassword;
            }

            // The same global option that the PATIENTS_client path uses as a test address replaces
            // the default endpoint here; an empty or missing option falls back to the built-in
            // address on the next line.
            string serviceUrl = this.millewin.GetOpzione(TipoOpzione.Globale, @"mw_acn\SOGEI_urltest_esenti_reddito"); //Globale.mw_acn.SOGEI_urltest_esenti_reddito
            if (string.IsNullOrEmpty(serviceUrl))
                serviceUrl = "https://mirservice.sanita.finanze.it/ListaEsentiRedditoWeb/services/ListaEsentiReddito";

            string response = string.Empty;

            string requestString = "";
            // The request body holds only the empty listaEsentiPerReddito element with no
            // parameters; the only input that differs between callers is the authentication sent
            // with it.
            requestString += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                "<soapenv:Body>" +
                "<listaEsentiPerReddito xmlns=\"http://ejbs\"/>" +
                "</soapenv:Body></soapenv:Envelope>";

            // Progress: 1
            OnProgress(new ProgressArgs(Step.SendRequest, 0,0));

            try
            {
                // ToLower throws on a null password; the public overload rejects null passwords
                // before either download runs.
                if (cred.Password.ToLower() == "cns_mode")
                {
                    SmartcardManager smManager = SmartcardManager.GetManager();
                    if (CNS.LettoreSmartCardAssente(smManager))
                        throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                    if (CNS.SmartCardAssente(smManager))
                        throw new Exception("CNS assente o non inserita correttamente.");
                    clientCert = CNS.ImpostaCertificatoSogei(((IPdsUser)this.millewin.User).CodiceFiscale, ref PinSmartCard);

                    // In this branch the certificate alone authenticates the call; no
                    // Authorization header is built.
                    response = Utility.HttpSendHelper.SendWithCertificate(
                        serviceUrl,
                        clientCert,
                        proxyUrl,
                        proxyUsername,
                        proxyPwd,
                        "text/xml; charset=utf-8",
                        "listaEsentiPerReddito",
                        requestString);
                }
                else
                {
                    List<Utility.Header> headers = new List<Utility.Header>();
                    Utility.Header headerBasic = new Utility.Header();
                    headerBasic.Name = "Authorization";
                    // The header value is Base64 of username, colon and password encoded as UTF-8.
                    // For example username a and password b give a:b, whose bytes encode to YTpi,
                    // so the header becomes Basic YTpi.
                    string encodedUsernamePass =
                            Convert.ToBase64String(
                                new System.Text.UTF8Encoding().
                                    GetBytes(cred.Username + ":" + cred.Password));
                    string valueBasic = "Basic " + encodedUsernamePass;
                    headerBasic.Value = valueBasic;
                    headers.Add(headerBasic);

                    // Username and password are also passed as separate arguments besides the
                    // header; 240000 is passed positionally to the helper.
                    response = Utility.HttpSendHelper.Send(
                        serviceUrl,
                        cred.Username,
                        cred.Password,
                        proxyUrl,
                        proxyUsername,
                        proxyPwd,
                        "text/xml; charset=utf-8",
                        "listaEsentiPerReddito",
                        headers,
                        requestString,
                        240000
                        );
                }
            }
            catch (WebException ex)
            {
                // With no HTTP response, such as a connection or name-resolution failure, only the
                // message is kept and the WebException itself is dropped.
                if (ex.Response == null)
                    throw new Exception(ex.Message);

                // The cast assumes an HTTP response; the using block disposes it once the body has
                // been read or an exception leaves the block.
                using (System.Net.HttpWebResponse wr = (System.Net.HttpWebResponse)(ex.Response))
                {
                    HttpStatusCode httpStatusCode = wr.StatusCode;
                    string errorBody = null;
                    using (Stream wrs = wr.GetResponseStream())
                    {
                        errorBody = new StreamReader(wrs).ReadToEnd();
                    }

                    // An error status with an empty body gives no text to inspect, so the original
                    // WebException message is used instead.
                    if (string.IsNullOrEmpty(errorBody))
                        throw new Exception(ex.Message);

                    // The body is lowercased and tested in this fixed order, and the first match
                    // wins. Three different phrases map to WRONG_CREDENTIAL_FORMAT, while the
                    // disabled-user phrase maps to WRONG_PASSWORD with the user-disabled message.
                    if (errorBody.ToLower().Contains("rejected by policy"))
                        throw new ePrescriptionException(ePrescriptionErrorType.AUTHENTICATION_ERROR,
                            SendToMefManager.MSG_SERV_AUTHENTICATION_ERROR);
                    else if (errorBody.ToLower().Contains("password scaduta"))
                        throw new ePrescriptionException(ePrescriptionErrorType.PASSWORD_EXPIRED,
                            SendToMefManager.MSG_SERV_PASSW_EXPIRED);
                    else if (errorBody.ToLower().Contains("utente scaduto"))
                        throw new ePrescriptionException(ePrescriptionErrorType.WRONG_CREDENTIAL_FORMAT,
                            SendToMefManager.MSG_SERV_CRED_NOT_VALID);
                    else if (errorBody.ToLower().Contains("credenziali invalide"))
                        throw new ePrescriptionException(ePrescriptionErrorType.WRONG_CREDENTIAL_FORMAT,
                            SendToMefManager.MSG_SERV_CRED_NOT_VALID);
                    else if (errorBody.ToLower().Contains("utente non valido"))
                        throw new ePrescriptionException(ePrescriptionErrorType.WRONG_CREDENTIAL_FORMAT,
                            SendToMefManager.MSG_SERV_CRED_NOT_VALID);
                    else if (errorBody.ToLower().Contains("utente disabilitato"))
                        throw new ePrescriptionException(ePrescriptionErrorType.WRONG_PASSWORD,
                            SendToMefManager.MSG_SERV_USER_DISABLED);
                    else if (errorBody.ToLower().Contains("<faultstring>"))
                    {
                        // Only bodies containing a faultstring tag are parsed as XML; if LoadXml
                        // throws, that XmlException leaves this handler in place of the generic
                        // error.
                        var doc = new XmlDocument();
                        doc.LoadXml(errorBody);
                        var nsmgr = new XmlNamespaceManager(doc.NameTable);
                        nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        // Envelope, Body and Fault are matched in the SOAP namespace, but
                        // faultstring is matched with no namespace; if the node is missing,
                        // control falls through to throwing the raw body.
                        var errorNode = doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr);
                        if (errorNode != null)
                            throw new Exception(errorNode.InnerXml);
                    }

                    throw new Exception(errorBody);
                }
            }
            catch (Exception e)
            {
                // This handler catches only exceptions from the try body that are not
                // WebException, such as the smartcard checks. Exceptions thrown inside the
                // WebException handler above are not caught by it, so their ePrescriptionException
                // types reach the caller.
                logger.Error(e);

                // The rethrown exception keeps only the message, so callers lose the original type
                // and inner exception for these failures.
                throw new Exception(e.Message);
            }

            return response;
        }

        /// <summary>
        /// Reconciles the feed with the exemptions stored for the current user's patients. Each
        /// stored record that matches a feed entry is removed from esenzioniFromMW, so after the
        /// loop the list holds only stored records the feed did not mention, and these are the
        /// candidates for deactivation.
        /// </summary>
        private void SalvaEsenti(List<PazienteEsenteReddito> esenzioniFromService, bool disattivaEsenzioni)
        {
            logger.Debug("inizio salvataggio esenzioni....");

            List<Esenzione> esenzioniFromMW = new List<Esenzione>();
            List<Esenzione> esenzioniDaDisattivare = new List<Esenzione>();
            List<string> pazientiConAvviso = new List<string>();
            
            // The counters feed only the statistics text at the end and do not affect any
            // decision; ContatoreConAvvisi is incremented inside SalvaEsenzione through its ref
            // parameter.
            int ContatoreIngresso = esenzioniFromService.Count;
            int ContatoreConAvvisi = 0;
            int ContatoreStesso = 0;
            int ContatoreDisattive = 0;
            int ContatoreNuove = 0;
            int ContatoreStessoAgg = 0;
            int ContatoreSenzaId = 0;
            int ContatoreEsentiRRS = 0;
            int ContatoreCodiceServizioScartato = 0;
            int ContatoreDisattivate = 0;
            int ContatorePazientiDisattivatiConAvviso = 0;
            int ContatoreRiattivate = 0;
            int ContatoreModificate = 0;
            int ContatoreSincronizzazioniRRS = 0;

            DateTime timeInizio = DateTime.Now;

            // lettura contatore esenzioni attive già salvate prima del trattamento
            try
            {
                // A failure loading the stored exemptions is logged and rethrown, so nothing is
                // saved in that run.
                esenzioniFromMW = this.millewin.GetListaEsenzioniSuPazientiPerUtente(((Beans.User)Millennium.Millewin.Contract.Globals.User).IdMw.IdStr);
                ContatoreEsentiRRS = esenzioniFromMW.Count;
                // Sigla B marks an active record and lowercase b an inactive one, matching the
                // labels in the statistics; ContatoreEsentiRRS also counts records with any other
                // Sigla.
                ContatoreStesso = esenzioniFromMW.FindAll(x => x.Sigla == "B").Count;
                ContatoreDisattive = esenzioniFromMW.FindAll(x => x.Sigla == "b").Count;
                
            }
            catch (Exception e)
            { 
                logger.Error("ESENZIONI PER REDDITO: " + e);
                throw e;
            }
            
            // Declared outside the loop so that the catch block can prefix the entry whose
            // processing failed.
            PazienteEsenteReddito esenzioneFromService = null;
            for (int i = 0; i < esenzioniFromService.Count; i++)
            {
                try
                {
                    // Reports 1-based positions, so a feed of 50 entries sends SaveData 1 through
                    // 50.
                    OnProgress(new ProgressArgs(Step.SaveData, i + 1));

                    esenzioneFromService = esenzioniFromService[i];

                    // Entries with no resolved patient id, left empty by TrattaEsenti, are counted
                    // and skipped without touching storage.
                    if (string.IsNullOrEmpty(esenzioneFromService.IdPaziente))
                    {
                        ContatoreSenzaId++;
                        continue;
                    }

                    // da qui lo esaminiamo ai fini della sincronizzazione RRS
                    if (!pazientiConAvviso.Exists(x => x.Equals(esenzioneFromService.IdPaziente)))
                        pazientiConAvviso.Add(esenzioneFromService.IdPaziente);

                    // Both values are filled by the region mapping below; an empty codese means
                    // the feed code has no mapping for the user's region.
                    string codese = string.Empty;
                    string motivo = string.Empty;
                    logger.Debug("------------------------------------------------");
                    logger.Debug("GetListaEsenzioni per id: " + esenzioneFromService.IdPaziente);
                    logger.Debug("cf:" + esenzioneFromService.CodiceFiscale);
                    logger.Debug("cognome:" + esenzioneFromService.Cognome);

                    // Skipped entries are counted in ContatoreCodiceServizioScartato and leave any
                    // stored record untouched, so with deactivation on, a stored active record
                    // with that code can still be deactivated later.
                    this.DammiEsenzioneInBaseAllaRegione_FromRgRegole(esenzioneFromService, ref codese, ref motivo);
                    if (string.IsNullOrEmpty(codese))
                    {
                        ContatoreCodiceServizioScartato++;
                        continue;
                    }
                    logger.Debug("ELABORAZIONE ESENZIONE: " + codese);
                    // verifico se nel db ci sono la stessa esenzione
                    Esenzione currEse = null;
                    bool hasChanged = false;
                    bool avvisoEseRiattivata = false;

                    // The feed id is converted with esa2string before being compared with the
                    // stored IdStr in each of the three searches below.
                    string codicePaziente = esenzioneFromService.IdPaziente.esa2string();
                    // An exact match on code, patient, start date, end date and active Sigla means
                    // nothing changed; removing it keeps it off the deactivation list without
                    // writing anything.
                    Esenzione stessaEse = esenzioniFromMW.Find(x =>

                        x.Codice == codese &&
                        x.IdPazienteMw != null &&
                        x.IdPazienteMw.IdStr ==
                        codicePaziente &&
                        x.DataRilascio == esenzioneFromService.DataDa &&
                        x.DataScadenza == esenzioneFromService.DataA &&
                        x.Sigla == "B");


                    // Each stored record can absorb only one feed entry, because Find returns the
                    // first match and the match is removed straight away.
                    if (stessaEse != null)
                    {
                        esenzioniFromMW.Remove(stessaEse);
                        ContatoreStessoAgg++;
                        continue;
                    }
                    else
                    {
                        // The same exact match against an inactive record means the exemption came
                        // back: SalvaEsenzione sets Sigla to B, saves it, and adds a reactivation
                        // alert to the patient.
                        Esenzione eseNuovaAggiunta = esenzioniFromMW.Find(x =>

                            x.Codice == codese &&
                            x.IdPazienteMw != null &&
                            x.IdPazienteMw.IdStr == codicePaziente &&
                            x.DataRilascio == esenzioneFromService.DataDa &&
                            x.DataScadenza == esenzioneFromService.DataA &&
                            x.Sigla == "b");

                        if (eseNuovaAggiunta != null)
                        {
                            esenzioniFromMW.Remove(eseNuovaAggiunta);
                            currEse = eseNuovaAggiunta;
                            hasChanged = true;
                            avvisoEseRiattivata = true;

                            this.SalvaEsenzione(ref ContatoreConAvvisi, esenzioneFromService, codese, motivo, ref currEse, hasChanged, avvisoEseRiattivata);
                            ContatoreRiattivate++;
                            ContatoreSincronizzazioniRRS++;

                            continue;
                        }

                        // A looser match on code and patient alone, with any dates and any Sigla;
                        // finding nothing means this exemption is new for the patient.
                        Esenzione eseGiaPresente = esenzioniFromMW.Find(x =>
                            x.Codice == codese &&
                            x.IdPazienteMw != null &&
                            x.IdPazienteMw.IdStr == codicePaziente);

                        if (eseGiaPresente == null)
                        {
                            // currEse is still null here, so SalvaEsenzione inserts a new active
                            // row.
                            this.SalvaEsenzione(ref ContatoreConAvvisi, esenzioneFromService, codese, motivo, ref currEse, hasChanged, avvisoEseRiattivata);

                            ContatoreNuove++;
                            ContatoreSincronizzazioniRRS++;

                            continue;
                        }

                        // The record is removed before the branch, so it is never deactivated,
                        // even if its dates are not updated.
                        esenzioniFromMW.Remove(eseGiaPresente);
                        if ("B".Equals(eseGiaPresente.Sigla))
                        {
                            // An active record gets its dates compared and possibly rewritten; it
                            // counts as modified even when hasChanged stays false and
                            // SalvaEsenzione then writes nothing.
                            this.ConfrontoModificoEsenzione(disattivaEsenzioni, esenzioneFromService, ref currEse, ref hasChanged, eseGiaPresente);
                            ContatoreModificate++;
                        }
                        else
                        {
                            // For a record that is not active, currEse stays null, so the save
                            // below inserts a fresh active row and the old row is left as it was.
                            ContatoreNuove++;
                        }
                    }
                    this.SalvaEsenzione(ref ContatoreConAvvisi, esenzioneFromService, codese, motivo, ref currEse, hasChanged, avvisoEseRiattivata);
                    ContatoreSincronizzazioniRRS++;

                    logger.Debug("fatto!");
                }
                catch (Exception exc)
                {
                    logger.Error(exc);
                    // The failure is marked on the feed entry and the loop moves on; such entries
                    // fall into none of the outcome counters and so appear in numeroNonAnalizzati.
                    esenzioneFromService.CodiceEsenzione = "ERRORE DURANTE L'IMPORTAZIONE: " + esenzioneFromService.CodiceEsenzione;
                }
            }
            if (disattivaEsenzioni)
            {
                // Active records left unmatched after the loop are the ones missing from the feed;
                // they are deactivated only when the caller asks for it.
                esenzioniDaDisattivare = esenzioniFromMW.FindAll(x => x.Sigla == "B");

                // togliamo le esenzioni che non prevedono la scadenza dalle esenzioni da disattivare
                List<string> esenzioniDaMantenereAttive = new List<string> {
                    "RE40","RE41","RE42","RE43"
                };
                // Codes RE40 to RE43 are kept active even when missing from the feed.
                esenzioniDaDisattivare.RemoveAll(x => esenzioniDaMantenereAttive.Contains(x.Codice));

                // The deactivation count is recorded before the call below, so it is reported even
                // if that call fails.
                ContatoreDisattivate = esenzioniDaDisattivare.Count;
                ContatoreSincronizzazioniRRS += ContatoreDisattivate;

                if (ContatoreDisattivate > 0)
                {
                    try
                    {
                        int i = 0;
                        // A false result is turned into an exception that the empty catch below
                        // swallows, so a failed deactivation skips the alerts without stopping the
                        // run.
                        if (!this.millewin.DisattivaEsenzioni(((Beans.User)Millennium.Millewin.Contract.Globals.User).IdMw.IdStr, esenzioniDaDisattivare))
                            throw new Exception("Errore imprevisto durante la disattivazione delle esenzioni");

                        // la creazione della lista dei pazienti da avvisare va fatta guardando alla lista delle esenzioni DISATTIVATE
                        List<Beans.Interface.IIdMw> pazientiDaAvvisareDalleDisattivazioni = new List<Beans.Interface.IIdMw>();
                        // Alerts are issued once per distinct patient, compared with Equals on the
                        // id objects, however many of that patient's records were deactivated.
                        foreach (Esenzione ese in esenzioniDaDisattivare)
                            if (!pazientiDaAvvisareDalleDisattivazioni.Exists(x => x.Equals(ese.IdPazienteMw)))
                            {
                                pazientiDaAvvisareDalleDisattivazioni.Add(ese.IdPazienteMw);

                                ContatorePazientiDisattivatiConAvviso++;
                            }
                        
                        // If the batch alert reports failure, one alert is inserted per patient,
                        // with AlertData progress showing position and total.
                        if (!this.millewin.InserisciAvvisoSuiPazienti(pazientiDaAvvisareDalleDisattivazioni, "Disattivata esenzione per reddito durante l'ultima importazione"))
                        {
                            foreach (Beans.Interface.IIdMw id in pazientiDaAvvisareDalleDisattivazioni)
                            {
                                i++;
                                OnProgress(new ProgressArgs(Step.AlertData, i, pazientiDaAvvisareDalleDisattivazioni.Count));
                                this.millewin.InserisciAvviso(id, "Disattivata esenzione per reddito durante l'ultima importazione");
                            }
                        }
                    }
                    catch
                    {
                        // non mi riesce di inviare gli avvisi della disattivazione AACN
                    }
                }
            }

            logger.Debug("fatto tutto!");

            // conteggi ad uso statistico
            int numeroNonElaborati = ContatoreDisattive - ContatoreRiattivate;
            int ContatoreTotaliSuDatabase = ContatoreStessoAgg + ContatoreRiattivate + ContatoreModificate + ContatoreNuove + numeroNonElaborati + ContatoreDisattivate;
            // Feed entries minus every counted outcome. For example 100 received, 60 unchanged, 5
            // reactivated, 10 modified, 15 new, 4 without id and 3 discarded add up to 97, leaving
            // 3 that threw during processing.
            int numeroNonAnalizzati = ContatoreIngresso - (ContatoreStessoAgg + ContatoreRiattivate + ContatoreModificate + ContatoreNuove + ContatoreSenzaId + ContatoreCodiceServizioScartato);
            int NumAvvisi = ContatoreConAvvisi + ContatorePazientiDisattivatiConAvviso;
            DateTime timeFine = DateTime.Now;
            TimeSpan duration = timeFine - timeInizio;
            string debugstats = "STATO INIZIALE   ";
            debugstats += " - orario inizio: " + timeInizio.ToString() + "\n";
            debugstats += " - " + ContatoreIngresso.ToString() + " esenzioni da controllare (ricevute) \n";
            debugstats += " * " + ContatoreEsentiRRS.ToString() + " esenzioni presenti nel database di cui \n";
            debugstats += "  - " + ContatoreStesso.ToString() + " esenzioni attive \n";
            debugstats += "  - " + ContatoreDisattive.ToString() + " esenzioni disattive \n";
            debugstats += "\n";

            debugstats += "STATO FINALE   ";
            debugstats += " - orario fine: " + timeFine.ToString() + "\n";
            // The first 8 characters of the TimeSpan text are its hours, minutes and seconds,
            // which drops any day count or fractions of a second.
            debugstats += " - Durata: " + duration.ToString().Substring(0, 8) + "\n";
            debugstats += " * " + ContatoreTotaliSuDatabase.ToString() + " esenzioni totali su database di cui \n";
            debugstats += "  - " + ContatoreStessoAgg.ToString() + " esenzioni attive invariate \n";
            debugstats += "  - " + ContatoreNuove.ToString() + " esenzioni nuove \n";
            debugstats += "  - " + ContatoreRiattivate.ToString() + " esenzioni riattivate \n";
            debugstats += "  - " + ContatoreModificate.ToString() + " esenzioni attive modificate \n";
            debugstats += "\n";

            debugstats += "  - " + ContatoreDisattivate.ToString() + " esenzioni disattivate \n";
            debugstats += "  - " + numeroNonElaborati.ToString() + " esenzioni disattive invariate su database \n";
            debugstats += "\n";

            debugstats += "SINCRONIZZAZIONI RRS (indicazione per errori grossolani)" + "\n";
            debugstats += "\n";
            debugstats += " - " + ContatoreSincronizzazioniRRS.ToString() + " esenzioni MODIFICATE su database (ovvero nuove, modificate, riattivate e disattivate) \n";
            debugstats += " - " + NumAvvisi.ToString() + " avvisi generati per paziente ( minore o uguale al numero di esenzioni riattivate più le disattivate) \n";
            debugstats += " - " + pazientiConAvviso.Count.ToString() + " pazienti controllati (il numero dei pazienti sincronizzati non deve superare questo numero) \n";
            debugstats += "\n";

            debugstats += "ESITO" + "\n";
            if (numeroNonAnalizzati == 0)
                debugstats += "\nOK! Tutte le esenzioni sono state esaminate";
            else
                debugstats += "\nATTENZIONE! " + numeroNonAnalizzati.ToString() + " esenzioni non esaminate";

            // sincronizrazione
            if (ContatoreSincronizzazioniRRS > 0)
            {
                try
                {
                    // A sync row is queued only when something changed in storage and sync is
                    // enabled for this user; any failure here is swallowed and the statistics are
                    // still sent.
                    if (IsSyncEnabled())
                    {
                        using (SyncQueueDao syncDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                        {
                            syncDao.AddRowForNewSync(((Beans.User)Globals.User).IdMw);
                        }
                    }
                }
                catch (Exception) { }
            }

            debugstats += "\n\n";
            debugstats += "Esenzioni del servizio NON attivate (numero maggiore o uguale al numero dei pazienti sconosciuti): \n";
            debugstats += " - " + ContatoreSenzaId.ToString() + " esenzioni con paziente sconosciuto, \n";
            debugstats += " - " + ContatoreCodiceServizioScartato.ToString() + " esenzioni con codice esenzione scartato ";
            // The statistics go to the debug message manager at the Mw level; nothing of them is
            // returned to the caller.
            ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ACN: SalvaEsenti", debugstats, Eu.Teltaza.MilleCommons.Beans.LogLevel.Mw);
        }

        #region PDS: DEPRECATED MOCKING, standard way for IExePrm
        /// <summary>
        /// The SYNC_Enabled resource is read as a boolean default, and a missing or unparseable
        /// value counts as false. The default is passed with the user id to
        /// mdbStorage.IsSyncEnabled, whose answer is returned.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (MilleDbStorage mdbStorage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool syncEnabled;
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "SYNC_Enabled"), out syncEnabled))
                    syncEnabled = false;
                return mdbStorage.IsSyncEnabled(((Beans.User)Globals.User).IdMw.IdStr, syncEnabled);
            }
        }
        #endregion PDS: DEPRECATED MOCKING

        /// <summary>
        /// Missing stored dates are always filled from the feed. When deactivation is on, stored
        /// dates are replaced whenever they differ; when it is off, they can only widen: an earlier
        /// feed start or a later feed end replaces them. For example, a feed period starting a
        /// month earlier and ending a month earlier than the stored one moves only the start date
        /// when deactivation is off, and both dates when it is on.
        /// </summary>
        private void ConfrontoModificoEsenzione(bool disattivaEsenzioni, PazienteEsenteReddito esenzioneFromService, ref Esenzione currEse, ref bool hasChanged, Esenzione esenzioneFromDB)
        {
            if (esenzioneFromDB.DataRilascio == null)
            {
                logger.Debug("L'ESENZIONE NEL DB NON HA DATA RILASCIO!");
                esenzioneFromDB.DataRilascio = esenzioneFromService.DataDa;
                hasChanged = true;
            }
            else
            {
                if (disattivaEsenzioni)
                {
                    if (!esenzioneFromService.DataDa.Equals(esenzioneFromDB.DataRilascio.Value))
                    {
                        logger.Debug("L'ESENZIONE NEL DB HA DATA RILASCIO SUCCESSIVA A QUELLA DEL FILE!");
                        esenzioneFromDB.DataRilascio = esenzioneFromService.DataDa;
                        hasChanged = true;
                    }
                }
                else if (esenzioneFromService.DataDa < esenzioneFromDB.DataRilascio.Value)
                {
                    logger.Debug("L'ESENZIONE NEL DB HA DATA RILASCIO SUCCESSIVA A QUELLA DEL FILE!");
                    esenzioneFromDB.DataRilascio = esenzioneFromService.DataDa;
                    hasChanged = true;
                }
            }

            if (esenzioneFromDB.DataScadenza == null)
            {
                logger.Debug("L'ESENZIONE NEL DB NON HA DATA SCADENZA!");
                esenzioneFromDB.DataScadenza = esenzioneFromService.DataA;
                hasChanged = true;
            }
            else
            {
                if (disattivaEsenzioni)
                {
                    if (!esenzioneFromService.DataA.Equals(esenzioneFromDB.DataScadenza.Value))
                    {
                        logger.Debug("L'ESENZIONE NEL DB HA DATA RILASCIO SUCCESSIVA A QUELLA DEL FILE!");
                        esenzioneFromDB.DataScadenza = esenzioneFromService.DataA;
                        hasChanged = true;
                    }
                }
                else if (esenzioneFromService.DataA > esenzioneFromDB.DataScadenza.Value)
                {
                    logger.Debug("L'ESENZIONE NEL DB HA DATA SCADENZA PRECEDENTE A QUELLA DEL FILE!");
                    esenzioneFromDB.DataScadenza = esenzioneFromService.DataA;
                    hasChanged = true;
                }
            }

            // currEse is assigned even when nothing changed, so SalvaEsenzione relies on
            // hasChanged alone to decide whether to write.
            currEse = esenzioneFromDB;
        }

        /// <summary>
        /// A null currEse inserts a new active row; a non-null one is saved only when hasChanged is
        /// true. Each reactivation alert increments the counter passed by reference. The callers
        /// pass avvisoEseRiattivata as true only together with an existing record.
        /// </summary>
        private void SalvaEsenzione(ref int pazientiRiattivatiConAvviso, PazienteEsenteReddito esenzioneFromService, string codese, string motivo, ref Esenzione currEse, bool hasChanged, bool avvisoEseRiattivata)
        {
            if (currEse == null)
            {
                // An empty codese inserts nothing, so an empty code cannot produce a row without a
                // code.
                if (!string.IsNullOrEmpty(codese))
                {
                    logger.Debug("NON HO TROVATO IL CODICE ESENZIONE NEL DB O ERA SCADUTO INSERISCO NUOVA RIGA");
                    currEse = new Esenzione();
                    currEse.Codice = codese;
                    currEse.Nome = motivo;
                    currEse.DataRilascio = esenzioneFromService.DataDa;
                    currEse.DataScadenza = esenzioneFromService.DataA;
                    try
                    {
                        // If IdMwPatient throws for this id, the record falls back to an
                        // IdMwGeneric built from the same string.
                        currEse.IdPazienteMw = new IdMwPatient(esenzioneFromService.IdPaziente);
                    }
                    catch
                    {
                        currEse.IdPazienteMw = new IdMwGeneric(esenzioneFromService.IdPaziente);
                    }
                    // New rows are always saved as active, whichever branch of SalvaEsenti created
                    // them.
                    currEse.Sigla = "B";
                    logger.Debug("salvo nel db....");
                    this.millewin.SalvaEsenzione(currEse);
                    if (avvisoEseRiattivata)
                    {
                        logger.Debug("INSERISCO AVVISO....");
                        this.millewin.InserisciAvviso(esenzioneFromService.IdPaziente, "Riattivata esenzione per reddito");
                        pazientiRiattivatiConAvviso++;
                    }
                }
            }
            else
            {
                if (hasChanged)
                {
                    logger.Debug("HO TROVATO L'ESENZIONE NEL DB MA DEVO MODIFICARLA");
                    // Sigla is forced to B before saving, which is how a reactivated inactive
                    // record becomes active again.
                    currEse.Sigla = "B";
                    try
                    {
                        currEse.IdPazienteMw = new IdMwPatient(esenzioneFromService.IdPaziente);
                    }
                    catch
                    {
                        currEse.IdPazienteMw = new IdMwGeneric(esenzioneFromService.IdPaziente);
                    }
                    this.millewin.SalvaEsenzione(currEse);
                    if (avvisoEseRiattivata)
                    {
                        logger.Debug("INSERISCO AVVISO....");
                        this.millewin.InserisciAvviso(esenzioneFromService.IdPaziente, "Riattivata esenzione per reddito");
                        pazientiRiattivatiConAvviso++;
                    }
                }
            }
        }

        // HOMEMADE: substituted with decoding from RgRegole
        [Obsolete("sostituita da DammiEsenzioneInBaseAllaRegione_FromRgRegole che decodifica le esenzioni direttamente dall'RgRegole")]
        private void DammiEsenzioneInBaseAllaRegione(PazienteEsenteReddito esenzioneFromService, ref string codese, ref string motivo)
        {
            // Independent if statements with no else, so when several match the same feed code,
            // the last assignment wins; a code with no match leaves codese and motivo as they were
            // passed in.
            if (((IPdsUser)millewin.User).CodiceRegione.Equals("160"))
            {
                // Regione Umbria
                if ("E01".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE1";
                    motivo = "Esenzione reddito ed eta'";
                }
                if ("E02".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE2";
                    motivo = "Esenzione reddito disoccupati";
                }
                if ("E03".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE3";
                    motivo = "Esenzione reddito sociale";
                }
                if ("E04".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE4";
                    motivo = "Esenzione reddito pensione minima";
                }
                if ("E94".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE22";
                    motivo = "Esenzione reddito < 18.000 euro";
                }
                if ("E95".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE23";
                    motivo = "Esenzione reddito < 36.151,98 euro ed eta' >65 anni";
                }
                if ("E96".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE24";
                    motivo = "Esenzione reddito < 23.000 euro";
                }
            }
            else
            {
                if ("E01".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE1";
                    motivo = "Esenzione reddito ed eta'";
                }
                if ("E02".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE2";
                    motivo = "Esenzione reddito disoccupati";
                }
                if ("E03".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE3";
                    motivo = "Esenzione reddito pensione sociale";
                }
                if ("E04".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE4";
                    motivo = "Esenzione reddito pensione minima";
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("010"))
                {
                    // Regione Piemonte
                    if ("E11".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE1";
                        motivo = "Esenzione reddito ed eta'";
                    }
                    if ("E22".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE2";
                        motivo = "Esenzione reddito disoccupati";
                    }
                    if ("E05".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE35";
                        motivo = "Esenzione reddito ed età (>6 e <65 anni)";
                    }
                    if ("E10".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE16";
                        motivo = "Esenzione reddito ed eta' regionale";
                    }

                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("041"))
                {
                    //Regione Val d'Aosta
                    if ("AL".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE2";
                        motivo = "Esenzione reddito disoccupati";
                    }
                    if ("SR".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE3";
                        motivo = "Esenzione reddito pensione sociale";
                    }
                    if ("MI".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE4";
                        motivo = "Esenzione reddito pensione minima";
                    }
                    if ("E10".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE32";
                        motivo = "Esenzione reddito lavoratori in cassa integrazione e fam. a carico";
                    }
                    if ("E11".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE70";
                        motivo = "Esenzione eta' >65 anni e reddito >=36.151,88 e < 40.000 euro";
                    }
                    if ("E12".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE39";
                        motivo = "Esenzione soggetti minori di anni 14";
                    }
                }
                if ("E22".Equals(esenzioneFromService.CodiceEsenzione) && ((IPdsUser)millewin.User).CodiceRegione.Equals("041"))
                {
                    // bambini 022
                    codese = "FCB";
                    motivo = "Figlie e figli a carico";
                }
                if ("E21".Equals(esenzioneFromService.CodiceEsenzione) && ((IPdsUser)millewin.User).CodiceRegione.Equals("041"))
                {
                    // 021
                    codese = "RE1";
                    motivo = "Esenzione reddito pensione minima";
                }
                if ("E99".Equals(esenzioneFromService.CodiceEsenzione) && ((IPdsUser)millewin.User).CodiceRegione.Equals("041"))
                {
                    // 099
                    codese = "99B";
                    motivo = "Persone con situazione economica < 1.5 reddito minimo";
                }
                if ("7R2".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE1";
                    motivo = "Esenzione reddito ed eta'";
                }
                if ("7R3".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE2";
                    motivo = "Esenzione reddito disoccupati";
                }
                if ("7R4".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE3";
                    motivo = "Esenzione reddito pensione sociale";
                }
                if ("7R5".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE4";
                    motivo = "Esenzione reddito pensione minima";
                }
                if ("7RQ".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    codese = "RE29";
                    motivo = "Esenzione reddito < 29.000 euro";
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("150"))
                {
                    //Friuli venezia giulia
                    if ("E05".Equals(esenzioneFromService.CodiceEsenzione))
                    { // bloccata su mirweb (solo codici a tre caratteri)
                        // Only codese is cleared here while motivo stays as it was; callers treat
                        // the empty code as a discarded entry.
                        codese = string.Empty;
                    }
                    if ("E10".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "E10";
                        motivo = "Esenzione reddito familiare < 15.000 euro";
                    }
                    if ("E18".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "E18";
                        motivo = "Esenzione reddito (fam. < 50.000 euro) trap. D'organo (solo terapie)";
                    }
                    if ("E00".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE56";
                        motivo = "Esenzione eta' >6 e <65 anni e reddito < 36.152 euro";
                    }
                    if ("E11".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE52";
                        motivo = "Esenzione reddito familiare < 18.000 euro, 3 persone";
                    }
                    if ("E12".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE53";
                        motivo = "Esenzione reddito familiare < 22.000 euro, 4 o 5 persone";
                    }
                    if ("E13".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE54";
                        motivo = "Esenzione reddito familiare < 24.000 euro, > 5 persone";
                    }
                    if ("T14".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE55";
                        motivo = "Prestazioni a favore di minori affidati a case famiglia o comunita'";
                    }
                    if ("E14".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE57";
                        motivo = "Esenzione reddito familiare > 36.152 euro e < 50.000 euro";
                    }
                    if ("E07".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "E07";
                        motivo = "Esenzione reddito extracomunitari";
                    }
                    if ("E20".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "REC0";
                        motivo = "Esenzione reddito familiare < 16.000 euro";
                    }
                    if ("E21".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "REC1";
                        motivo = "Esenzione reddito familiare < 19.000 euro, 3 persone";
                    }
                    if ("E22".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "REC2";
                        motivo = "Esenzione reddito familiare < 23.000 euro, 4 o 5 persone";
                    }
                    if ("E23".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "REC3";
                        motivo = "Esenzione reddito familiare < 25.000 euro, > 5 persone";
                    }
                    if ("E24".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "REC4";
                        motivo = "Esenzione reddito familiare > 36.152 euro e < 52.000 euro";
                    }
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("170"))
                { //Basilicata
                    if ("E05".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE45";
                        motivo = "Esenzione reddito minimo regionale";
                    }
                    if ("H02".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "I02";
                        motivo = "Prestazioni rilascio certificati a fini attivita' sportiva, residenti Basilicata";
                    }
                }
                if ("ERA".Equals(esenzioneFromService.CodiceEsenzione))
                {   // ABOLITE, DA NON GESTIRE!
                    codese = "RE34";
                    motivo = "Esenzione reddito complessivo < 36.152 euro";

                }
                if ("ERB".Equals(esenzioneFromService.CodiceEsenzione))
                {   // ABOLITE, DA NON GESTIRE!
                    codese = "RE37";
                    motivo = "Esenzione reddito complessivo > 36.152 e <= 70.000 euro";

                }
                if ("ERC".Equals(esenzioneFromService.CodiceEsenzione))
                {   // ABOLITE, DA NON GESTIRE!
                    codese = "RE38";
                    motivo = "Esenzione reddito complessivo > 70.000 e <= 100.000 euro";
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("100"))
                {
                    // ABOLITE, DA NON GESTIRE!
                    if ("R1".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE34";
                        motivo = "Esenzione reddito complessivo < 36.152 euro";
                    }
                    if ("R2".Equals(esenzioneFromService.CodiceEsenzione))
                    {   // ABOLITE, DA NON GESTIRE!
                        codese = "RE37";
                        motivo = "Esenzione reddito complessivo > 36.152 e <= 70.000 euro";
                    }
                    if ("R3".Equals(esenzioneFromService.CodiceEsenzione))
                    {   // ABOLITE, DA NON GESTIRE!
                        codese = "RE38";
                        motivo = "Esenzione reddito complessivo > 70.000 e <= 100.000 euro";
                    }
                    if ("RB".Equals(esenzioneFromService.CodiceEsenzione))
                    {   // ABOLITE, DA NON GESTIRE!
                        codese = "RE65";
                        motivo = "Fascia di reddito <= 100.000 euro";
                    }
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("110"))
                {
                    //regione sicilia
                    if ("ERM999".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "ERM";
                        motivo = "Esenzione nord-africani con permesso di soggiorno";
                    }
                    if ("ERM998".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "ERM2";
                        motivo = "Esenzione stranieri con permesso per asilo";
                    }
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("080") && "A14".Equals(esenzioneFromService.CodiceEsenzione))
                {
                    // BOLOGNA
                    codese = "A14";
                    motivo = "Esenzione Alluvione 2014";
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("120"))
                {
                    if ("E05".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE46";
                        motivo = "Esenzione minori di anni 18 in condizioni di abbandono";
                    }
                    if ("E06".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE47";
                        motivo = "Esenzione stranieri non UE richiedenti prot. Internazionale";
                    }
                    if ("E07".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE48";
                        motivo = "Esenzione cittadini UE no copertura sanit. e tess. ENI <6 o >65 anni";
                    }
                    if ("E08".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE49";
                        motivo = "Esenzione stranieri non UE non in regola con tess. STP <6 o >65 anni";
                    }
                    if ("E10".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE69";
                        motivo = "Esenzione eta' >60 e <65 anni e reddito < 36.151,88 euro";
                    }
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("070"))
                {
                    if ("EPF".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "REP";
                        motivo = "Esenzione reddito liv. B (parziale)";
                    }
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("130"))
                {
                    if ("EQF19A".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "ERM3";
                        motivo = "Esenzione soggetti vulnerabili";
                    }
                }
                if (((IPdsUser)millewin.User).CodiceRegione.Equals("140"))
                { //Lombardia
                    if ("E06".Equals(esenzioneFromService.CodiceEsenzione))
                    {
                        codese = "RE16";
                        motivo = "Esenzione reddito ed eta' regionale";
                    }
                }
            }
        }

        private void DammiEsenzioneInBaseAllaRegione_FromRgRegole(PazienteEsenteReddito esenzioneFromService, ref string codese, ref string motivo)
        {
            // The feed code is translated with the user's region and ASL codes; an empty result
            // tells SalvaEsenti to skip the entry.
            codese = Millewin.codice_esenzione_millewin_to_regionale_s(esenzioneFromService.CodiceEsenzione, ((IPdsUser)millewin.User).CodiceRegione, ((IPdsUser)millewin.User).CodiceAsl);
            if (!string.IsNullOrEmpty(codese))
            {
                // A new adapter is created for every mapped entry, and the first record returned
                // for the code supplies the description; with no records, motivo stays as passed
                // in.
                IEsenzioniAdapter<IEsenzioneBase> adEse = new EsenzioniAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
                var list = adEse.GetEsenzioneFromCodice(codese);
                if (list != null && list.Count > 0)
                    motivo = list[0].Nome;
            }
        }


        /// <summary>
        /// Merges feed rows that share fiscal code and exemption code into the first one seen,
        /// widening its period to the earliest start and the latest end. For example, rows covering
        /// months 1 to 6 and 4 to 12 of one year become a single row for months 1 to 12. The first
        /// row object is reused and modified, not copied.
        /// </summary>
        private List<PazienteEsenteReddito> AccorpaEsenti(List<PazienteEsenteReddito> list)
        {
            List<PazienteEsenteReddito> newList = new List<PazienteEsenteReddito>();
            foreach (PazienteEsenteReddito paziente in list)
            {
                // The linear search makes the merge quadratic in the number of rows; the matching
                // is exact and case-sensitive.
                PazienteEsenteReddito target = TrovaPaziente(newList, paziente.CodiceFiscale, paziente.CodiceEsenzione);
                if (target == null)
                {
                    target = paziente;
                    newList.Add(target);
                }
                else
                {
                    if (paziente.DataA > target.DataA)
                    {
                        target.DataA = paziente.DataA;
                    }
                    if (paziente.DataDa < target.DataDa)
                    {
                        target.DataDa = paziente.DataDa;
                    }
                }
            }
            return newList;
        }

        /// <summary>
        /// Removes patients that must not be modified, then fills IdPaziente for each remaining
        /// entry. The list passed in is changed in place and returned, so the caller's reference
        /// already reflects the removals.
        /// </summary>
        private List<PazienteEsenteReddito> TrattaEsenti(List<PazienteEsenteReddito> esenti)
        {
            DateTime timeInizio = DateTime.Now;

            // recupero dei pazienti da escludre dalla lavorazione, ad uso statistico
            List<string> pazientiDaEscludere = this.millewin.GetListaCodiciFiscaliPazientiDaNonModificarePerUtente(((Beans.User)Millennium.Millewin.Contract.Globals.User).IdMw.IdStr);

            List<PazienteEsenteReddito> pazientiSconosciuti = new List<PazienteEsenteReddito>();

            int ContatoreIngresso = esenti.Count;
            // Exclusion is by exact fiscal code, so a patient on the list loses every exemption
            // row in the feed, not only one.
            esenti.RemoveAll(x => pazientiDaEscludere.Contains(x.CodiceFiscale));
            int ContatoreUscita = esenti.Count;
            
            // Progress: 2
            OnProgress(new ProgressArgs(Step.ReceivedData, esenti.Count));

            // Rows removed by the exclusion: 120 received with 100 left gives 20 excluded.
            int numEsenzioni = ContatoreIngresso - ContatoreUscita;

            for (int i = 0; i < esenti.Count; i++)
            {
                PazienteEsenteReddito esente = esenti[i];

                // Progress: 2
                OnProgress(new ProgressArgs(Step.FillData, i + 1));

                // Ricerco info su pazienti sconosciuti
                PazienteEsenteReddito sconosciuto = this.TrovaPazienteConId(esenti, esente.CodiceFiscale);
                if (sconosciuto == null)
                {
                    sconosciuto = this.TrovaPazienteConId(pazientiSconosciuti, esente.CodiceFiscale);
                    if (sconosciuto == null)
                    {
                        // The lookup uses both the fiscal code and the current user's id; an empty
                        // result puts the entry on the unknown list, and SalvaEsenti later skips
                        // it.
                        esente.IdPaziente = this.millewin.GetIdPazienteByCodiceFiscaleAndTitolare(esente.CodiceFiscale, ((Beans.User)Millennium.Millewin.Contract.Globals.User).IdMw);
                        if (string.IsNullOrEmpty(esente.IdPaziente))
                            pazientiSconosciuti.Add(esente);
                    }
                }
                else
                    esente.IdPaziente = sconosciuto.IdPaziente;
            }

            DateTime timeFine = DateTime.Now;
            TimeSpan duration = timeFine - timeInizio;
            string debugstats = "INIZIO FASE  ";
            debugstats += " - orario inizio: " + timeInizio.ToString() + "\n";
            debugstats += " - " + ContatoreIngresso.ToString() + " esenzioni ricevute \n";
            debugstats += " - " + numEsenzioni.ToString() + " esenzioni escluse \n";
            debugstats += " - " + ContatoreUscita.ToString() + " esenzioni da controllare \n\n";
            debugstats += " - " + pazientiSconosciuti.Count.ToString() + " pazienti sconosciuti \n\n";

            debugstats += "FINE FASE  ";
            debugstats += " - orario fine: " + timeFine.ToString() + "";
            debugstats += " - Durata: " + duration.ToString().Substring(0, 8) + "";
            // These statistics are only sent to the debug message manager; the returned list
            // carries no trace of the counts.
            ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ACN: TrattaEsenti", debugstats, Eu.Teltaza.MilleCommons.Beans.LogLevel.Mw);

            return esenti;
        }

        /// <summary>
        /// Returns the first entry with the same fiscal code and a non-empty IdPaziente, or null.
        /// The comparison is exact, and an entry with a null fiscal code throws
        /// NullReferenceException.
        /// </summary>
        private PazienteEsenteReddito TrovaPazienteConId(List<PazienteEsenteReddito> esenti, string CodiceFiscale)
        {
            PazienteEsenteReddito paziente = null;

            foreach (PazienteEsenteReddito esente in esenti)
            {
                if (esente.CodiceFiscale.Equals(CodiceFiscale))
                {
                    if (!string.IsNullOrEmpty(esente.IdPaziente))
                    {
                        paziente = esente;
                        break;
                    }
                }
            }

            return paziente;
        }

        /// <summary>
        /// Returns the first entry with both the same fiscal code and the same exemption code, or
        /// null; the comparison is exact and case-sensitive.
        /// </summary>
        private PazienteEsenteReddito TrovaPaziente(List<PazienteEsenteReddito> esenti, string CodiceFiscale, string CodiceEsenzione)
        {
            PazienteEsenteReddito paziente = null;

            foreach (PazienteEsenteReddito esente in esenti)
            {
                if (esente.CodiceFiscale.Equals(CodiceFiscale) && esente.CodiceEsenzione.Equals(CodiceEsenzione))
                {
                    paziente = esente;
                    break;
                }
            }

            return paziente;
        }

        private ListaPazientiPerRedditoResponse ParseListaPazientiPerRedditoResponse(string res)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(res);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("p728", "http://ejbs");

            // If the response element is missing, returnNode is null and building the response
            // below throws.
            XmlNode returnNode = doc.DocumentElement.SelectSingleNode(
                "soapenv:Body/p728:listaEsentiPerRedditoResponse/listaEsentiPerRedditoReturn", nsmgr);
            ListaPazientiPerRedditoResponse response =
                new ListaPazientiPerRedditoResponse()
                {
                    CodiceAsl = returnNode.SelectSingleNode("codiceAsl").InnerText,
                    CodiceErrore = returnNode.SelectSingleNode("codiceErrore").InnerText,
                    CodiceRegione = returnNode.SelectSingleNode("codiceRegione").InnerText,
                    DescrizioneErrore = returnNode.SelectSingleNode("descrizioneErrore").InnerText,
                    CodiceFiscaleMedico = returnNode.SelectSingleNode("codiceFiscaleMedico").InnerText,
                    UserId = returnNode.SelectSingleNode("userId").InnerText
                };

            // Parsing assumes the assistitiEsenti node exists; if it is missing,
            // ParseAssistitiEsenti throws when it reads ChildNodes.
            XmlNode assistitiEsentiNode = returnNode.SelectSingleNode("assistitiEsenti", nsmgr);
            response.Assistiti = this.ParseAssistitiEsenti(assistitiEsentiNode);

            return response;
        }

        /// <summary>
        /// Treats every child node as one patient row, so any extra child node without these
        /// elements throws.
        /// </summary>
        private List<PazienteEsenteReddito> ParseAssistitiEsenti(XmlNode assistitiEsenti)
        {
            List<PazienteEsenteReddito> list = new List<PazienteEsenteReddito>();

            foreach (XmlNode xn in assistitiEsenti.ChildNodes)
            {
                PazienteEsenteReddito paziente = new PazienteEsenteReddito();
                paziente.CodiceAsl = xn.SelectSingleNode("codiceAsl").InnerText;
                // Trailing spaces are trimmed from the exemption code because later matching in
                // AccorpaEsenti and the region mapping compares codes exactly.
                paziente.CodiceEsenzione = xn.SelectSingleNode("codiceEsenzione").InnerText.TrimEnd();
                paziente.CodiceFiscale = xn.SelectSingleNode("codiceFiscaleAss").InnerText;
                paziente.CodiceRegione = xn.SelectSingleNode("codiceRegione").InnerText;
                paziente.Cognome = xn.SelectSingleNode("cognome").InnerText;
                string dateTimeValue = xn.SelectSingleNode("dataA").InnerText;
                // Convert.ToDateTime parses with the current culture, so the same text can produce
                // different dates on machines with different regional settings.
                paziente.DataA = Convert.ToDateTime(dateTimeValue);
                dateTimeValue = xn.SelectSingleNode("dataDa").InnerText;
                paziente.DataDa = Convert.ToDateTime(dateTimeValue);
                paziente.Nome = xn.SelectSingleNode("nome").InnerText;
                list.Add(paziente);
            }

            return list;
        }

        /// <summary>
        /// Writes an HTML table to a file with a fixed name in the temp folder, overwriting any
        /// earlier report, and returns its path. With StampaSoloSconosciuti true, only rows with no
        /// patient id are listed; those rows are always shown with a red background.
        /// </summary>
        public string StampaListaSconosciuti(List<PazienteEsenteReddito> assistiti, bool StampaSoloSconosciuti)
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "sconosciutireddito.html");
            TextWriter tw = new StreamWriter(path);
            tw.WriteLine("<html>");
            tw.WriteLine("<head>");
            tw.WriteLine("<meta http-equiv=\"content-type\" content=\"text/html; charset=ISO-8859-1\">");
            tw.WriteLine("<title>Lista Sconosciuti</title>");
            tw.WriteLine("</head>");
            tw.WriteLine("<body>");
            tw.WriteLine("<h1 style=\"text-align: center;\">Lista pazienti con Esenzione</h1>");
            tw.WriteLine("<table style=\"text-align: left; width: 100%;\" border=\"1\" cellpadding=\"2\" cellspacing=\"2\">");
            tw.WriteLine("<thead>");
            tw.WriteLine("<tr>");
            tw.WriteLine("<th>Codice Fiscale</th>");
            tw.WriteLine("<th>Cognome</th>");
            tw.WriteLine("<th>Nome</th>");
            tw.WriteLine("<th>Esenzione</th>");
            tw.WriteLine("<th>Data Inizio</th>");
            tw.WriteLine("<th>Data Fine</th>");
            tw.WriteLine("</tr>");
            tw.WriteLine("</thead>");
            tw.WriteLine("<tbody>");
            foreach (PazienteEsenteReddito esente in assistiti)
            {
                // With the flag false, every row is printed; the red background still marks the
                // unknown ones.
                if (!StampaSoloSconosciuti || string.IsNullOrEmpty(esente.IdPaziente))
                {
                    if (string.IsNullOrEmpty(esente.IdPaziente))
                        tw.WriteLine("<tr style=\"background-color: red;\">");
                    else
                        tw.WriteLine("<tr>");
                    tw.WriteLine("<td>" + esente.CodiceFiscale + "</td>");
                    // Surname and first name are HTML-encoded; the fiscal code and exemption code
                    // are written as they are.
                    tw.WriteLine("<td>" + HttpUtility.HtmlEncode(esente.Cognome) + "</td>");
                    tw.WriteLine("<td>" + HttpUtility.HtmlEncode(esente.Nome) + "</td>");
                    tw.WriteLine("<td>" + esente.CodiceEsenzione + "</td>");
                    tw.WriteLine("<td>" + esente.DataDa.ToString("dd/MM/yyyy") + "</td>");
                    tw.WriteLine("<td>" + esente.DataA.ToString("dd/MM/yyy") + "</td>");
                    tw.WriteLine("</tr>");
                }
            }
            tw.WriteLine("</tbody>");
            tw.WriteLine("</table>");
            tw.WriteLine("</body>");
            tw.WriteLine("</html>");
            tw.Close();

            return path;
        }
    }
}
