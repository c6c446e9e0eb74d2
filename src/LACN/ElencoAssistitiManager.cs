/*
 * Fetches a doctor's list of patients from a remote service as XML and saves it to disk for the
 * desktop application. GetElencoAssistiti checks the credentials unless smart-card mode is
 * selected. It then calls GetElencoAssistiti_NEW, which reads a client certificate from the card
 * when needed and hands the request to PATIENTS_client, asking either for the full patient list or
 * only for choices and revocations. When no forced debug response is set and gate logging is on,
 * the SOAP path GetElencoAssistiti_OLD also runs, only so its output can be logged next to the new
 * result. Any failure in that step is swallowed. The new result is then written under a per-doctor
 * folder and logged.
 */
using LACN.ElencoAssistitiServiceReference;
using log4net;
using Millennium.PDS.PatientsClient;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Beans;
using Logger;
using DAO.Millewin;
using TraceExtension;
using StandardExtendedTrace;
using Utility;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using DAO_BASE;
using Eu.Dedalus.MilleCommons.Utility;
using Millennium.Security.SmartcardLibrary;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Security.Policy;
using Millennium.Millewin.Contract;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace LACN
{
    public class ElencoAssistitiManager : IDisposable
    {
        /// <summary>
        /// Host object supplying the current user and station options; every method casts User to
        /// IPdsUser, so a user of another type throws InvalidCastException.
        /// </summary>
        private IMillewin millewin;
        /// <summary>
        /// One logger shared by every instance.
        /// </summary>
        private static ILog logger = LogManager.GetLogger("AcnDialog", "AcnDialog");

        /// <summary>
        /// The argument is stored without a null check, so a null host fails only when a method
        /// first uses it.
        /// </summary>
        public ElencoAssistitiManager(IMillewin Millewin)
        {
            millewin = Millewin;
        }

        /// <summary>
        /// Returns the XML built by the new path; soloScelteERevoche narrows the request to choices
        /// and revocations. Validation errors are thrown as plain exceptions before any network
        /// call.
        /// </summary>
        public string GetElencoAssistiti(Beans.Credenziali cred, Boolean soloScelteERevoche)
        {
            string PinSmartCard = string.Empty;

            // A password equal to "cns_mode", in any case, selects smart-card mode and skips the
            // username/password checks. A null password makes the comparison true, so it enters
            // this block and IsNullOrEmpty catches it.
            if (cred.Password?.ToLower() != "cns_mode")
            {
                if (String.IsNullOrEmpty(cred.Username) || String.IsNullOrEmpty(cred.Password))
                {
                    // The exception is thrown only if the user confirms exiting; otherwise
                    // execution falls through and the request goes ahead with the empty
                    // credentials.
                    if (new DebugMessageManager().ShowWarningAndAskConfirmationToExit("Credenziali SOGEI non inserite!", string.Empty, string.Empty, true))
                    {
                        throw new Exception("Credenziali SOGEI non inserite!");
                    }
                }
                else if (cred.Password.Equals("_BLOCKED"))
                {
                    // The "_BLOCKED" marker is matched exactly and case-sensitively.
                    throw new Exception("Le credenziali dell'utente non sono valide." + Environment.NewLine + "Controllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
                }
            }

            // Gestione risposta forzata per debug
            string xmlRispostaForzataDebug = DAO.Millewin.ManagerProxy.getInstance().DebugMessageManager.GetForcedExchangeFile("ACN_ElencoAssistiti", "GetElencoAssistiti.xml", true, 2);

            // PinSmartCard goes by reference so the card step can fill it. The forced debug
            // response, which may be empty, is passed unchanged to the client call.
            string xmlDaScrivereSuMw = GetElencoAssistiti_NEW(cred, soloScelteERevoche, ref PinSmartCard, xmlRispostaForzataDebug);

            // log di confronto
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogFile(xmlDaScrivereSuMw, "ANAGRAFICA_xml_NEW.xml", true);
                // The comparison call runs only when no forced response is in use and gate logging
                // is enabled, so debug runs with a forced response never reach the other service.
                if (String.IsNullOrEmpty(xmlRispostaForzataDebug) && DAO.Millewin.ManagerProxy.getInstance().DebugMessageManager.IsGateLogging())
                {
                    string oldxml = this.GetElencoAssistiti_OLD(cred);
                    DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogFile(oldxml, "ANAGRAFICA_xml_OLD.xml", true);
                }
            }
            catch (Exception)
            {
                //ignore
            }

            // Saving happens after the comparison block and does not depend on whether the
            // comparison succeeded.
            SaveXMLForMw(xmlDaScrivereSuMw);
            return xmlDaScrivereSuMw;
        }

        private string GetElencoAssistiti_NEW(Beans.Credenziali cred, Boolean soloScelteERevoche, ref string PinSmartCard, string forcedResponseForDebug)
        {
            X509Certificate2 clientCertificate = null;
            // The reader is checked before the card, so a missing reader is reported instead of a
            // missing card.
            if (cred.Password?.ToLower() == "cns_mode")
            {
                SmartcardManager smart = SmartcardManager.GetManager();
                if (CNS.LettoreSmartCardAssente(smart))
                {
                    throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                }
                if (CNS.SmartCardAssente(smart))
                {
                    throw new Exception("CNS assente o non inserita correttamente.");
                }
                // The certificate is selected with the doctor's fiscal code; in password mode
                // clientCertificate stays null.
                clientCertificate = CNS.ImpostaCertificatoSogei(((IPdsUser)millewin.User).CodiceFiscale, ref PinSmartCard);
            }
            // The endpoint option is passed as read, even when empty; only the old path
            // substitutes a default.
            string url = this.millewin.GetOpzione(TipoOpzione.Stazione, "mw_acn\\MEF_urltest_elenco_assistiti");
            string resultXML = string.Empty;

            // The two calls take identical arguments and differ only in which list they request.
            if (soloScelteERevoche)
                resultXML = PATIENTS_client.GetXmlInFormatoMw_ListaScelteERevocheEAssenti("MEF", this.millewin.User, cred, clientCertificate, 0, url, forcedResponseForDebug, null);
            else
                resultXML = PATIENTS_client.GetXmlInFormatoMw_ListaAnagrafiche("MEF", this.millewin.User, cred, clientCertificate, 0, url, forcedResponseForDebug, null);

            return resultXML;
        }

        [Obsolete("Non usare: mantenuto solo per log di confronto con nuova modalità")]
        public string GetElencoAssistiti_OLD(Beans.Credenziali cred)
        {
            LACN.ElencoAssistitiServiceReference.ElencoAssistitiDTO request = new LACN.ElencoAssistitiServiceReference.ElencoAssistitiDTO();
            // The PIN code is encrypted as Base64 with the public key of a certificate file under
            // the application's base directory.
            RSACryptoServiceProvider publicKey = Utility.GenericUtils.GetCryptoProvider(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI"), "SanitelCF.cer"));
            request.pinCodeIn = MilleUtils.EncryptBase64(publicKey, cred.Pincode);
            request.codRegMedIn = ((IPdsUser)millewin.User).CodiceRegione;
            request.codAslMedIn = ((IPdsUser)millewin.User).CodiceAsl;
            // ServicePointManager settings are process-wide, so this callback and the protocol
            // list below also apply to every later HTTPS request in the application domain. The
            // callback accepts a server certificate only when there are no policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            LACN.ElencoAssistitiServiceReference.ElencoAssistitiService service = new LACN.ElencoAssistitiServiceReference.ElencoAssistitiService();
            string url = this.millewin.GetOpzione(TipoOpzione.Stazione, "mw_acn\\MEF_urltest_elenco_assistiti");
            // Falls back to a built-in endpoint when the station option is empty.
            if (String.IsNullOrEmpty(url))
                url = "https://mirsac2.sanita.finanze.it/MediciInReteAuxServicesWeb/services/ElencoAssistiti";
            service.Url = url;
            // The credentials are set both as a NetworkCredential and on the proxy's own Username
            // and Password properties.
            NetworkCredential credenziali = new NetworkCredential(cred.Username, cred.Password);
            service.Credentials = credenziali;
            service.Username = cred.Username;
            service.Password = cred.Password;
            try
            {
                LACN.ElencoAssistitiServiceReference.ElencoAssistitiDTO response = service.visualizzaElencoAssistiti(request);
                // Only the first message is checked: any code other than "MA01" is thrown with its
                // description, and the catch block below maps it like any transport error.
                if (response.listaMessaggi != null && response.listaMessaggi.Length > 0 && response.listaMessaggi[0].codiceMessaggio != "MA01")
                {
                    logger.Debug("RESTITUISCO: throw new Exception(response.listaMessaggi[0].descrizioneMessaggio)");
                    logger.Debug(" - descrizioneMessaggio: " + response.listaMessaggi[0].descrizioneMessaggio);
                    throw new Exception(response.listaMessaggi[0].descrizioneMessaggio);
                }
                // The XML is read from the static TraceExtension.XmlResponse rather than from the
                // response object, so it relies on the trace extension having captured this call's
                // response.
                return TransformXMLForMw(TraceExtension.TraceExtension.XmlResponse.InnerXml);
            }
            catch (Exception ex)
            {
                // Messages are lowercased and matched in order, and the first match wins. For
                // example, "Password scaduta" becomes PasswordScaduta, while expired, invalid and
                // unknown users all map to UtenteScaduto.
                logger.Error(ex);
                // A null message falls back to the full exception text.
                if (ex.Message != null)
                {
                    if (ex.Message.ToLower().Contains("rejected by policy"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.HTTPError, SendToMefManager.MSG_SERV_AUTHENTICATION_ERROR);
                    }
                    else if (ex.Message.ToLower().Contains("password scaduta"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.PasswordScaduta, SendToMefManager.MSG_SERV_PASSW_EXPIRED);
                    }
                    else if (ex.Message.ToLower().Contains("utente scaduto"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.UtenteScaduto, SendToMefManager.MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (ex.Message.ToLower().Contains("credenziali invalide"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.UtenteScaduto, SendToMefManager.MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (ex.Message.ToLower().Contains("utente disabilitato"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.UtenteDisabilitato, SendToMefManager.MSG_SERV_USER_DISABLED);
                    }
                    else if (ex.Message.ToLower().Contains("utente non valido"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.UtenteScaduto, SendToMefManager.MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (ex.Message.ToLower().Contains("unauthorized"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.UtenteScaduto, SendToMefManager.MSG_SERV_AUTHENTICATION_ERROR);
                    }
                    else if (ex.Message.ToLower().Contains("timeout"))
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.GenericError, SendToMefManager.MSG_SERV_NON_RAGG_TIMEOUT);
                    }
                    else
                    {
                        throw new ePrescriptionException(Beans.ePrescriptionErrorType.HTTPError, ex.Message);
                    }
                }
                else
                {
                    throw new ePrescriptionException(Beans.ePrescriptionErrorType.HTTPError, ex.ToString());
                }

            }
        }

        private string TransformXMLForMw(string xmlElencoAssistiti)
        {
            // The output of the XSLT stylesheet must be well-formed XML with a single root, or
            // LoadXml throws.
            string xslStr = DAO.Millewin.ManagerProxy.getInstance().XsltManager.getResource("TODO_SOGEI_SAIA_to_MW_new.xsl");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(MilleUtils.TransformXml(xmlElencoAssistiti, xslStr, DAO.Millewin.ManagerProxy.getInstance().XmlResolver));
            // The placeholder is replaced in the serialized text and reassigned, so the document
            // is parsed again with the doctor's fiscal code in place.
            xmlDoc.InnerXml = xmlDoc.InnerXml.Replace("#CFMEDICO#", ((IPdsUser)millewin.User).CodiceFiscale);
            return xmlDoc.InnerXml;
        }

        private void SaveXMLForMw(string xmlElencoAssistiti)
        {
            // For an executable in C:\App and fiscal code X, the file is
            // C:\App\Temp\download\X\anagrafica\ElencoAssistiti.xml. CreateDirectory does nothing
            // if the folder already exists.
            string folder = Path.GetDirectoryName(Application.ExecutablePath) + "\\Temp\\download\\" + ((IPdsUser)millewin.User).CodiceFiscale + "\\anagrafica\\";
            string path = folder + "ElencoAssistiti.xml";
            System.IO.Directory.CreateDirectory(folder);
            Utility.Tools.SaveXml(xmlElencoAssistiti, path, false);

            string fileNameMethod = "\\MEF_response\\ElencoAssistiti.xml";
            // The same XML is also logged through the forced log call under a fixed relative name.
            DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogFileForced(xmlElencoAssistiti, fileNameMethod, true);
        }

        /// <summary>
        /// Nothing is owned, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
