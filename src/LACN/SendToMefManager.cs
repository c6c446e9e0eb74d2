/*
 * Builds electronic prescription files, sends them to the MEF reception service and queries their
 * outcome. Prescriptions are read through IMillewin and filtered by extended attributes
 * (PROTOCOLLO, XDIMP, BAR1BAR2). Each one is given a Bar1/Bar2 barcode, regenerated as XML by
 * generaImpegnativa, reshaped by an XSLT and merged into one RicetteMIR document. That document is
 * returned as a string or zipped to disk. SendToMef, or SendToVDA when the user's region code is
 * "020", uploads the zip, and the returned protocol is written into XDIMP so the same prescription
 * is not selected again. The status queries build SOAP envelopes by hand, post them with basic
 * credentials or a smart-card certificate, and parse the replies into EsitoRicetta lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using System.Web.Services.Protocols;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using Millennium.Millewin.Contract;
using Millennium.Security;
using Utility;
using log4net;

namespace LACN
{
/// <summary>
/// The only instance state is the IMillewin handle and a credential manager built from it. Many
/// paths also read the current user's region code, regional code and fiscal code from Globals.User,
/// so that object must be set before sending. Per-user state persists outside the instance in the
/// year counter option, the fixed XML and zip files in the send folder, and the
/// CertificateManager.PersonalCertStore cache.
/// </summary>
public class SendToMefManager : IDisposable
	{
		/// <summary>
		/// User-facing texts carried by ePrescriptionException or by "KO|" results. The catch
		/// blocks choose among them by matching lowercase fragments of the server's error text.
		/// </summary>
		public static string MSG_ERRORE_SERV_INVIO_NON_RAGG = "Errore durante l'invio al MEF: servizio non raggiungibile.";
		/// <summary>
		/// Fallback text in SendToMefDirect for SOAP faults that match none of the known fragments.
		/// </summary>
		public static string MSG_SERV_NON_RAGG = "Servizio Invio MEF non raggiungibile." + Environment.NewLine + "Se la Connessione ad Internet è attiva contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
		public static string MSG_SERV_NON_RAGG_TIMEOUT = "Servizio Invio Certificato INPS non raggiungibile per Timeout." + Environment.NewLine + "Se la Connessione ad Internet è attiva contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
		/// <summary>
		/// Shared by three server cases: "utente scaduto", "credenziali invalide" and "utente non
		/// valido". All three map to ePrescriptionErrorType.CredenzialiNonValide.
		/// </summary>
		public static string MSG_SERV_CRED_NOT_VALID = "Problemi con il certificato SOGEI o con le credenziali (utente errato, password errata, utente inesistente)"+ Environment.NewLine +"Controllare e rinnovare la password collegandosi al portale www.sistemats.it";
		/// <summary>
		/// Chosen whenever the server text contains "rejected by policy". The two texts below match
		/// "password scaduta" and "utente disabilitato".
		/// </summary>
		public static string MSG_SERV_AUTHENTICATION_ERROR = "Errore nella modalità di autenticazione: Verificare che le credenziali siano correttamente valorizzate";
		public static string MSG_SERV_PASSW_EXPIRED = "Password scaduta"+Environment.NewLine+"Rinnovare le credenziali sul Portale Tessera Sanitaria o contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
		public static string MSG_SERV_USER_DISABLED = "Utente disabilitato dal sistema TS." + Environment.NewLine + "Contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";
		private static string MSG_SERV_USER_INVALID = "Utente non valido (non presente) dal sistema TS." + Environment.NewLine + "Contattare Help Desk Progetto Tessera Sanitaria (800.030.070) per segnalare il problema";


		private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SendToMefManager));

		/// <summary>
		/// Attachment name used both for the zip written in the send folder and for
		/// ParametriInvio.nomeFileAllegato on the standard service. The VDA name below serves the
		/// "020" region path.
		/// </summary>
		private static string NOME_FILE_ALLEGATO = "SOGEI_MW.zip";
		private static string NOME_FILE_ALLEGATO_VDA = "SOGEI.zip";
		/// <summary>
		/// Gateway for the prescription, patient, option and extended-attribute reads and writes
		/// done in this class.
		/// </summary>
		private IMillewin millewin;
		/// <summary>
		/// Supplies the stored Credenziali to the overloads that take none. These include the PIN
		/// that is encrypted into file headers and query payloads.
		/// </summary>
		private DAO.CredenzialiManager cm;
		public SendToMefManager(IMillewin millewin)
		{
			this.millewin = millewin;
			cm = new DAO.CredenzialiManager(millewin);
        }

		/// <summary>
		/// Distrugge l'oggetto
		/// </summary>
		public void Dispose(){}

        /// <summary>
        /// Lists the prescriptions in a date range as ImpegnativaMef rows and skips entries whose
        /// Id is "delete" in any letter case. Each row gets a barcode: a 15-character IdAggiuntivo
        /// is split 5 + 10, otherwise a placeholder is derived from the user's regional code. When
        /// NonVisPrescrInviate is true, rows that already carry a protocol are left out. The
        /// protocol is only read for prescriptions with a non-empty Commento, so the others always
        /// pass that filter.
        /// </summary>
        public List<ImpegnativaMef> GetImpegnative(DateTime DataInizio, DateTime DataFine, bool NonVisPrescrInviate, bool SoloPrescrScan)
		{
			List<Impegnativa> impeg_ts = millewin.GetImpegnative(DataInizio, DataFine, SoloPrescrScan);
			List<ImpegnativaMef> impeg_mef = new List<ImpegnativaMef>();
			// Removes every non-digit, so a regional code such as "AB/123" contributes only "123"
			// to the barcode.
			Regex ex = new Regex(@"[^0-9]");

			foreach (Impegnativa impeg_t in impeg_ts)
			{
				if (!"delete".Equals(impeg_t.Id.ToLower()))
				{
					ImpegnativaMef impeg_m = new ImpegnativaMef();
					impeg_m.Impegnativa = impeg_t;
					// SendToMef reads the extended attributes with this hex Id, and SaveProtocollo
					// writes them with Id.StringToHex(). Both must use the same conversion for a
					// sent prescription to be recognised.
					impeg_m.Id = impeg_t.Id.StringToHex();
					impeg_m.IdPaziente = impeg_t.IdPazienteMw.IdEsa;
					// One patient lookup per listed prescription. GetImpegnativeByPresciptorId
					// caches these lookups per patient id instead.
					Paziente paziente = millewin.GetPaziente(impeg_m.IdPaziente);
					impeg_m.CfPaziente= paziente.CodiceFiscale;
					impeg_m.Data = impeg_t.Data;

					// A 15-character IdAggiuntivo is taken as a ready barcode: the first 5
					// characters become Bar1 and the remaining 10 become Bar2. For example,
					// "ABCDE0123456789" gives "ABCDE" and "0123456789". Any other length falls
					// back to the derived placeholder.
					if (!string.IsNullOrEmpty(impeg_t.IdAggiuntivo) && impeg_t.IdAggiuntivo.Length == 15)
					{
						impeg_m.Bar1 = impeg_t.IdAggiuntivo.Substring(0, 5);
						impeg_m.Bar2 = impeg_t.IdAggiuntivo.Substring(5);
					}
					else
					{
						// Left-padding with five zeros guarantees at least five characters, so the
						// Substring calls below cannot run past the end even for an empty code.
						// For example, "" becomes "00000", and "123" becomes "00000123", which is
						// then cut to its last five characters, "00123".
						string reg1 = "00000" + ex.Replace(Globals.User.CodiceRegionale, "");
						reg1 = reg1.Replace("/", "");
						if (reg1.Length > 5)
						{
							reg1 = reg1.Substring(reg1.Length - 5);
						}

						// With "00123", br1 = "00" follows the region code in Bar1, and br2 =
						// "123" starts Bar2. For a region code of three characters, Bar1 is then
						// five characters long.
						string br1 = reg1.Substring(0, 2);
						string br2 = reg1.Substring(2, 3);

						impeg_m.Bar1 = Globals.User.CodiceRegione + br1;
						// No progressive is allocated here, so Bar2 ends in seven zeros, e.g.
						// "1230000000". SendToMef computes its own barcode and does not read these
						// fields.
						impeg_m.Bar2 = br2 + "0000000";
					}

					if (!string.IsNullOrEmpty(impeg_t.Commento))
					{
						// XDIMP receives the protocol after a successful send, or "XXX" for a
						// discarded prescription, so a value here marks the prescription as
						// already handled.
						impeg_m.Protocollo = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "XDIMP");
					}

					if (!NonVisPrescrInviate || string.IsNullOrEmpty(impeg_m.Protocollo)) 
					{
						impeg_mef.Add(impeg_m);
					}
				}
			}

			return impeg_mef;
		}

        /// <summary>
        /// Sends with no preset certificate. In smart-card mode, SendToMef then loads one from the
        /// card.
        /// </summary>
        public string SendToMefDirect(ePrescription EP, Credenziali cred)
        {
            return SendToMefDirect( EP,  cred, null);
        }

        /// <summary>
        /// Serve a salvare le impegnative e ad impostale come inviate
        /// </summary>
        /// <param name="EP"></param>
        /// <param name="cred"></param>
        /// <param name="authCert"></param>
        /// <returns></returns>
        public string SendToMefDirect(ePrescription EP, Credenziali cred, X509Certificate2 authCert)
        {
			// EP.Data must already be finished RicetteMIR XML; it is only written and zipped, not
			// regenerated. On success the method returns "OK|<protocol>" and stores the protocol
			// in XDIMP for EP.IdPaziente and EP.IdPrescription. Recognised failures are thrown as
			// ePrescriptionException whose message also starts with "KO|". Other failures come
			// back as a "KO|..." return value, so callers must handle both a thrown exception and
			// a KO string.
			string ret = string.Empty;
			string filename = null;
			string protocollo = null;
			try
			{
				// Region code "020" uses the separate VDA endpoint and zip name, with no
				// credentials. Any other value goes to the standard service with cred and
				// authCert.
				if (Globals.User.CodiceRegione.Equals("020"))
				{
					filename = CreaAttachFileValDAosta(EP.Data);
					protocollo = SendToVDA(filename);
				}
				else
				{
                    // Writes EP.Data as UTF-8 to the fixed XML file and zips it under the standard
                    // attachment name.
                    filename = CreaAttachFileNormal(EP.Data);
					protocollo = SendToMef(filename, cred,authCert);
				}

				ret = "OK|" + protocollo;
				// Runs only after a protocol has come back. Any exception above skips it, so XDIMP
				// stays empty and the prescription remains selectable for another send.
				SaveProtocollo2(protocollo, EP.IdPaziente, EP.IdPrescription);

			}
			catch (SoapException ex)
			{
				// Clearing the cache makes the next SendToMef(filename) call ask for a certificate
				// through the GUI instead of reusing the cached one.
				logger.Error(ex);
				CertificateManager.PersonalCertStore.Clear();

				// An ePrescriptionException thrown in this catch is not caught by the general
				// catch below, because sibling catch clauses only cover the try block. Fragments
				// are tested in order on the lowercased message, and the first match decides the
				// error type.
				if (ex.Message != null)
				{
					if (ex.Message.ToLower().Contains("rejected by policy"))
					{
						ret = "KO|" + MSG_SERV_AUTHENTICATION_ERROR;
						throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiInvalide, ret);
					}
					else if (ex.Message.ToLower().Contains("password scaduta"))
					{
						ret = "KO|" + MSG_SERV_PASSW_EXPIRED;
						throw new ePrescriptionException(ePrescriptionErrorType.PasswordScaduta, ret);
					}
					else if (ex.Message.ToLower().Contains("utente scaduto"))
					{
						ret = "KO|" + MSG_SERV_CRED_NOT_VALID;
						throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, ret);
					}
					else if (ex.Message.ToLower().Contains("utente disabilitato"))
					{
						ret = "KO|" + MSG_SERV_USER_DISABLED;
						throw new ePrescriptionException(ePrescriptionErrorType.UtenteDisabilitato, ret);
					}
					else if (ex.Message.ToLower().Contains("credenziali invalide"))
					{
						ret = "KO|" + MSG_SERV_CRED_NOT_VALID;
						throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, ret);
					}
					else
					{
						// Any SOAP fault that matches no known fragment is reported as an
						// unreachable server.
						ret = "KO|" + MSG_SERV_NON_RAGG;
						throw new ePrescriptionException(ePrescriptionErrorType.ServerNonRaggiungibile, ret);
					}
				}
			}

			catch (System.Exception ex)
			{
				logger.Error(ex);
				// The default result keeps the raw exception text. The checks below either replace
				// it or throw.
				ret = "KO|" + ex.Message;

				// This case only rewrites the returned text. The throwing checks below are still
				// evaluated on the same message afterwards.
				if (ex.Message.ToLower().Contains("nome utente non può essere vuoto"))
				{
					ret = "KO|Inserire le credenziali.";
				}
				else if (ex.Message.ToLower().Contains("rejected by policy. (from client)"))
				{
					ret = "KO|Verificare le credenziali.";
				}

				// Checked in order, and the first match throws. "internal error" or a connection
				// problem maps to ServerNonRaggiungibile; the credential fragments map to their
				// own error types, as in the SOAP catch.
				if (ex.Message.ToLower().Contains("internal error") || ex.Message.ToLower().Contains("problemi di collegamento con il server"))
				{
					ret = "KO|" + MSG_ERRORE_SERV_INVIO_NON_RAGG;
					throw new ePrescriptionException(ePrescriptionErrorType.ServerNonRaggiungibile, ret);
				}
				else if (ex.Message.ToLower().Contains("rejected by policy"))
				{
					ret = "KO|"+MSG_SERV_AUTHENTICATION_ERROR;
					throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiInvalide, ret);
				}
				else if (ex.Message.ToLower().Contains("password scaduta"))
				{
					ret = "KO|" + MSG_SERV_PASSW_EXPIRED;
					throw new ePrescriptionException(ePrescriptionErrorType.PasswordScaduta, ret);
				}
				else if (ex.Message.ToLower().Contains("utente scaduto"))
				{
					ret = "KO|" + MSG_SERV_CRED_NOT_VALID;
					throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, ret);
				}
				else if (ex.Message.ToLower().Contains("utente disabilitato"))
				{
					ret = "KO|" + MSG_SERV_USER_DISABLED;
					throw new ePrescriptionException(ePrescriptionErrorType.UtenteDisabilitato, ret);
				}
				else if (ex.Message.ToLower().Contains("credenziali invalide"))
				{
					ret = "KO|" + MSG_SERV_CRED_NOT_VALID;
					throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, ret);
				}
                else if (ex.Message.ToLower().Contains("utente non valido"))
                {
                    ret = "KO|" + MSG_SERV_CRED_NOT_VALID;
                    throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, ret);
                }
				else if (ex.Message.ToLower().Contains("<faultstring>"))
				{
					// Some failures embed the whole SOAP envelope in the exception message. When
					// its faultstring is found, that text replaces the returned message.
					string message = ex.Message;
					try
					{
						
						// Cuts the envelope out of the surrounding text, from "<?xml" up to and
						// including the closing "</env:Envelope>" tag. For example, "Error: <?xml
						// ...>...</env:Envelope> tail" keeps only the XML part.
						if (!message.StartsWith("<"))
						{
							message = message.Substring(message.IndexOf("<?xml"));
							message = message.Substring(0, message.IndexOf("</env:Envelope>") + "</env:Envelope>".Length);
						}

						System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
						doc.LoadXml(message);
						XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
						nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
						// The faultstring step has no prefix because SOAP 1.1 places that element,
						// unqualified, inside the soap-namespaced Fault.
						if (doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr) != null)
						{
							ret = "KO|" + doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr).InnerXml;
						}
					}
					catch (System.Exception eeeeee)
					{
						// A failure to locate or parse the envelope is only logged, and ret keeps
						// the "KO|" text set earlier.
						logger.Error(eeeeee);
					}
				}
			}

			// Reached on success, or on a general failure whose message matched none of the
			// throwing cases.
			return ret;
        }

        /// <summary>
        /// Sends every eligible prescription in one file and returns the "Bar1/Bar2" codes of those
        /// discarded for having no prescribed items. A prescription is eligible when its Id is not
        /// "delete" and it has neither a PROTOCOLLO nor an XDIMP value. An existing BAR1BAR2
        /// barcode is reused; otherwise a 15-character IdAggiuntivo is split, or a new barcode is
        /// generated from the regional code and a per-year progressive. Recognised server errors
        /// become ePrescriptionException, and any other error is rethrown as a plain Exception with
        /// the same message.
        /// </summary>
        public List<string> SendToMef(List<ImpegnativaMef> impegnative, Credenziali cred)
        {
            // Global option, false when absent or unparsable. When it is on, a ready 15-character
            // IdAggiuntivo barcode is also written to BAR1BAR2 after sending.
            bool sogei_stpbarcode = Utility.GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Globale, "OPZIONI\\sogei_stpbarcode"), false);

            List<ImpToSend> impts_s = new List<ImpToSend>();
            Regex ex = new Regex(@"[^0-9]");
            foreach (ImpegnativaMef impm in impegnative)
            {
                // A literal "delete" Id, in any case, marks a removed prescription, which is never
                // queued.
                if (!"delete".Equals(impm.Impegnativa.Id.ToLower()))
                {

                    string protocollo = null;
                    Barcode barc = null;

                    // PROTOCOLLO and XDIMP are both read, and either one being set excludes the
                    // prescription below.
                    protocollo = millewin.GetExtendedImpegnativa(impm.IdPaziente, impm.Id, "PROTOCOLLO");
                    // Despite the variable name, this reads XDIMP, the protocol stored after a
                    // send; only whether it is empty matters here.
                    string cfpaziente = millewin.GetExtendedImpegnativa(impm.IdPaziente, impm.Id, "XDIMP");
                    string barbar = millewin.GetExtendedImpegnativa(impm.IdPaziente, impm.Id, "BAR1BAR2");
                    // BAR1BAR2 holds Bar1 and Bar2 concatenated, so the first five characters are
                    // Bar1 and the rest are Bar2. SaveScan and SaveProtocollo write it in that
                    // form.
                    if (!string.IsNullOrEmpty(barbar))
                    {
                        barc = new Barcode();
                        barc.Bar1 = barbar.Substring(0, 5);
                        barc.Bar2 = barbar.Substring(5);
                    }

                    // Already-sent prescriptions are skipped without notice and never appear in
                    // the returned list.
                    if (string.IsNullOrEmpty(cfpaziente) && string.IsNullOrEmpty(protocollo))
                    {


                        ImpToSend imptts = new ImpToSend();
                        imptts.Impegnativa = impm.Impegnativa;
                        bool mustsavebarcode = false;

                        // A barcode read from BAR1BAR2 is kept and not written again, so
                        // MustSaveBarcode stays false for it.
                        if (barc == null)
                        {
                            // A 15-character IdAggiuntivo is sent as it is, and it is only stored
                            // in BAR1BAR2 when the option read above is on.
                            if (!string.IsNullOrEmpty(impm.Impegnativa.IdAggiuntivo) && impm.Impegnativa.IdAggiuntivo.Length == 15)
                            {
                                barc = new Barcode();
                                barc.Bar1 = impm.Impegnativa.IdAggiuntivo.Substring(0, 5);
                                barc.Bar2 = impm.Impegnativa.IdAggiuntivo.Substring(5);
                                if (sogei_stpbarcode)
                                {
                                    mustsavebarcode = true;
                                }
                            }
                            else
                            {
                                // Same padding as in GetImpegnative: the last five digits of the
                                // regional code, split 2 + 3.
                                string reg1 = "00000" + ex.Replace(Globals.User.CodiceRegionale, "");
                                reg1 = reg1.Replace("/", "");
                                if (reg1.Length > 5)
                                {
                                    reg1 = reg1.Substring(reg1.Length - 5);
                                }

                                string br1 = reg1.Substring(0, 2);
                                string br2 = reg1.Substring(2, 3);

                                barc = new Barcode();
                                barc.Bar1 = Globals.User.CodiceRegione + br1;
                                // The starting guess for the progressive is the prescription's
                                // milliseconds divided by 10, giving 0 to 99; e.g. 567 ms gives
                                // 56.
                                int progressivo = impm.Data.Millisecond;
                                progressivo /= 10;

                                // The counter is stored per user and per year of the prescription
                                // date. A missing or unparsable value counts as 0.
                                int ultimobarcodeusato = GenericUtils.StrToInt(millewin.GetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impm.Data.Year.ToString()),0);
                                // Keeps numbers strictly increasing within a year. With a stored
                                // 120, the guess 56 becomes 121. With a stored 40, a guess of 56
                                // is kept as 56.
                                if (progressivo <= ultimobarcodeusato)
                                {
                                    progressivo = ultimobarcodeusato + 1;
                                }

                                // Saved immediately, before the file is built or sent, so a later
                                // failure still consumes the number and the next barcode moves
                                // past it.
                                millewin.SetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impm.Data.Year.ToString(), progressivo.ToString());

                                // The seven-digit, zero-padded progressive follows the three
                                // regional digits: "123" + "0000121" = "1230000121", a
                                // 10-character Bar2 like the scanned form.
                                barc.Bar2 = br2 + progressivo.ToString("0000000");
                                // Generated barcodes are always flagged for BAR1BAR2.
                                // SaveProtocollo writes them only for prescriptions that were not
                                // discarded.
                                mustsavebarcode = true;
                            }
                        }

                        // Barcode is never null here: it comes from BAR1BAR2, from IdAggiuntivo or
                        // from the generator.
                        imptts.Barcode = barc;
                        imptts.MustSaveBarcode = mustsavebarcode;
                        impts_s.Add(imptts);
                    }
                }
            }

            // When no prescription qualifies, nothing is sent and an empty list is returned.
            if (impts_s.Count > 0)
            {
                string filename = null;
                string protocollo = null;

                try
                {
                    // Region "020" builds the VDA file without a PIN and sends it without these
                    // credentials.
                    if (Globals.User.CodiceRegione.Equals("020"))
                    {
                        filename = CreaAttachFileValDAosta(impts_s, false);
                        protocollo = SendToVDA(filename);
                    }
                    else
                    {
                        // cred.Pincode is encrypted into the file header with the key from the
                        // default certificate file.
                        filename = CreaAttachFileNormal(impts_s, false,cred.Pincode);
                        protocollo = SendToMef(filename, cred);
                    }
                }
                catch (System.Exception xml)
                {
                    // Errors from building the file and from the upload both end up here. Matching
                    // is done on the lowercased message, and the first fragment that matches
                    // decides the error type.
                    logger.Error(xml);

                    if (xml.Message.ToLower().Contains("nome utente non può essere vuoto"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiInvalide, "Inserire le credenziali.");
                    }
                    else if (xml.Message.ToLower().Contains("rejected by policy"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiInvalide, MSG_SERV_AUTHENTICATION_ERROR);
                    }
                    else if (xml.Message.ToLower().Contains("password scaduta"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.PasswordScaduta, MSG_SERV_PASSW_EXPIRED);
                    }
                    else if (xml.Message.ToLower().Contains("utente scaduto"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (xml.Message.ToLower().Contains("utente disabilitato"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.UtenteDisabilitato, MSG_SERV_USER_DISABLED);
                    }
                    else if (xml.Message.ToLower().Contains("credenziali invalide"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (xml.Message.ToLower().Contains("utente non valido"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }

                    else if (xml.Message.ToLower().Contains("<faultstring>"))
                    {
                        // The envelope is taken from the first "<?xml version" in the message to
                        // the end of the text. If its faultstring exists, it becomes the new
                        // exception text.
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xml.Message.Remove(0, xml.Message.ToLower().IndexOf("<?xml version")));
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                        nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        if (doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr) != null)
                        {
                            throw new System.Exception(doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr).InnerXml);
                        }
                    }

                    // Fallback for unmatched text, and for a faultstring envelope that lacks the
                    // faultstring node.
                    throw new System.Exception(xml.Message);
                }

                // Only reached after a protocol was returned. Discarded items get XDIMP "XXX"; the
                // others get their barcode, when flagged, and the protocol.
                SaveProtocollo(protocollo, impts_s); //salvataggio barc stp e protocollo
            }
            // Scartata is set during file creation, so this list only covers prescriptions that
            // were queued in impts_s.
            List<string> impds_s = new List<string>();
            foreach (ImpToSend imp_sent in impts_s)
            {
                if (imp_sent.Scartata)
                {
                    impds_s.Add(imp_sent.Barcode.Bar1 + "/" + imp_sent.Barcode.Bar2);
                }
            }
            return impds_s;//ritorna la lista di impegnative scartate
        }

        /// <summary>
        /// Same selection and barcode rules as the overload taking credentials. Here, however,
        /// credentials come from the stored Credenziali via cm. Errors from building or sending
        /// propagate unchanged, without translation to ePrescriptionException.
        /// </summary>
        public List<string> SendToMef(List<ImpegnativaMef> impegnative)
        {
            bool sogei_stpbarcode = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Globale, "OPZIONI\\sogei_stpbarcode"), false);

            List<ImpToSend> impts_s = new List<ImpToSend>();
            Regex ex = new Regex(@"[^0-9]");
            foreach (ImpegnativaMef impm in impegnative)
            {
                if (!"delete".Equals(impm.Impegnativa.Id.ToLower()))
                {

                    Barcode barc = null;

                    string protocollo = millewin.GetExtendedImpegnativa(impm.IdPaziente, impm.Id, "PROTOCOLLO");
                    string barbar = millewin.GetExtendedImpegnativa(impm.IdPaziente, impm.Id, "BAR1BAR2");
                    if (!string.IsNullOrEmpty(barbar))
                    {
                        barc = new Barcode();
                        barc.Bar1 = barbar.Substring(0, 5);
                        barc.Bar2 = barbar.Substring(5);
                    }

                    // Thanks to the short-circuit &&, XDIMP is read only when PROTOCOLLO is empty.
                    // Either value being set skips the prescription.
                    if (string.IsNullOrEmpty(protocollo) && string.IsNullOrEmpty(millewin.GetExtendedImpegnativa(impm.IdPaziente, impm.Id, "XDIMP")))
                    {


                        ImpToSend imptts = new ImpToSend();
                        imptts.Impegnativa = impm.Impegnativa;
                        bool mustsavebarcode = false;

                        if (barc == null)
                        {
                            if (!string.IsNullOrEmpty(impm.Impegnativa.IdAggiuntivo) && impm.Impegnativa.IdAggiuntivo.Length == 15)
                            {
                                barc = new Barcode();
                                barc.Bar1 = impm.Impegnativa.IdAggiuntivo.Substring(0, 5);
                                barc.Bar2 = impm.Impegnativa.IdAggiuntivo.Substring(5);
                                if (sogei_stpbarcode)
                                {
                                    mustsavebarcode = true;
                                }
                            }
                            else
                            {
                                string reg1 = "00000" + ex.Replace(Globals.User.CodiceRegionale, "");
                                reg1 = reg1.Replace("/", "");
                                if (reg1.Length > 5)
                                {
                                    reg1 = reg1.Substring(reg1.Length - 5);
                                }

                                string br1 = reg1.Substring(0, 2);
                                string br2 = reg1.Substring(2, 3);

                                barc = new Barcode();
                                barc.Bar1 = Globals.User.CodiceRegione + br1;
                                // For example, a prescription timed at .994 seconds gives 994 / 10
                                // = 99, which is raised past the stored year counter if needed.
                                int progressivo = impm.Data.Millisecond;
                                progressivo /= 10;

                                int ultimobarcodeusato = GenericUtils.StrToInt(millewin.GetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impm.Data.Year.ToString()),0);
                                if (progressivo <= ultimobarcodeusato)
                                {
                                    progressivo = ultimobarcodeusato + 1;
                                }

                                // The counter is written once per prescription, so two
                                // prescriptions in one batch with the same guess get consecutive
                                // numbers. For example, with a stored 10 and guesses 5 and 5, they
                                // get 11 and then 12.
                                millewin.SetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impm.Data.Year.ToString(), progressivo.ToString());

                                barc.Bar2 = br2 + progressivo.ToString("0000000");
                                mustsavebarcode = true;
                            }
                        }

                        imptts.Barcode = barc;
                        imptts.MustSaveBarcode = mustsavebarcode;
                        impts_s.Add(imptts);
                    }
                }
            }

            // No send happens when nothing qualifies, and the returned list is then empty.
            if (impts_s.Count > 0)
            {
                string filename = null;
                string protocollo = null;

                if (Globals.User.CodiceRegione.Equals("020"))
                {
                    filename = CreaAttachFileValDAosta(impts_s, false);
                    protocollo = SendToVDA(filename);
                }
                else
                {
                    filename = CreaAttachFileNormal(impts_s, false);
                    // SendToMef(filename) gets credentials itself. In smart-card mode it reuses
                    // the certificate cached for the user's fiscal code.
                    protocollo = SendToMef(filename);
                }

                SaveProtocollo(protocollo, impts_s); //salvataggio barc stp e protocollo
            }
            List<string> impds_s = new List<string>();
            foreach (ImpToSend imp_sent in impts_s)
            {
                if (imp_sent.Scartata)
                {
                    impds_s.Add(imp_sent.Barcode.Bar1 + "/" + imp_sent.Barcode.Bar2);
                }
            }
            return impds_s;//ritorna la lista di impegnative scartate
        }

        /// <summary>
        /// Builds the RicetteMIR XML for one prescription without sending it and returns it as
        /// text. It returns an empty string when the prescription is missing, marked "delete" or
        /// already carries PROTOCOLLO or XDIMP. certificate is a path given to GetCryptoProvider,
        /// whose key encrypts both the PIN and the patient's fiscal code. XslName picks a
        /// stylesheet in the XSLT folder, with the default used when it is empty.
        /// </summary>
        [Obsolete("Use PrepareForSendToMef with certificate object instead")]
        public string PrepareForSendToMef(string IdPaziente, string IdImpegnativa, string certificate, string XslName, string pinCode)
        {
            bool sogei_stpbarcode = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Globale, "OPZIONI\\sogei_stpbarcode"), false);
			// Only the first prescription returned for the pair of ids is used.
			List<Impegnativa> impeg_s = millewin.GetImpegnative(IdPaziente, IdImpegnativa);
			if (impeg_s.Count == 0)
			{
				return string.Empty;
			}
			
			Regex ex = new Regex(@"[^0-9]");
            Impegnativa impeg_t = impeg_s[0];

			List<ImpToSend> impts_s = new List<ImpToSend>();
			if ("delete".Equals(impeg_t.Id.ToLower()))
			{
				return string.Empty;
			}
			
			Barcode barc = null;
			string protocollo = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "PROTOCOLLO");
			string barbar = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "BAR1BAR2");
			if (!string.IsNullOrEmpty(barbar))
			{
				barc = new Barcode();
				barc.Bar1 = barbar.Substring(0, 5);
				barc.Bar2 = barbar.Substring(5);
			}

			// Already-sent prescriptions give an empty string rather than an error, so callers
			// must treat empty as "nothing to send".
			if (!string.IsNullOrEmpty(protocollo) || !string.IsNullOrEmpty(millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "XDIMP")))
			{
				return string.Empty;
			}
			
			
			ImpToSend imptts = new ImpToSend();
            imptts.Impegnativa = impeg_t;
			
			bool mustsavebarcode = false;
			
			if (barc == null)
			{
				// Same barcode rules as SendToMef, including the immediate write of the year
				// counter.
				if (!string.IsNullOrEmpty(impeg_t.IdAggiuntivo) && impeg_t.IdAggiuntivo.Length == 15)
				{
					barc = new Barcode();
					barc.Bar1 = impeg_t.IdAggiuntivo.Substring(0, 5);
					barc.Bar2 = impeg_t.IdAggiuntivo.Substring(5);
					if (sogei_stpbarcode)
					{
						mustsavebarcode = true;
					}
				}
				else
				{
					string reg1 = "00000" + ex.Replace(Globals.User.CodiceRegionale, "");
					reg1 = reg1.Replace("/", "");
					if(reg1.Length > 5)
					{
						reg1 = reg1.Substring(reg1.Length - 5);
					}
					
					string br1 = reg1.Substring(0, 2);
					string br2 = reg1.Substring(2, 3);
					
					barc = new Barcode();
					barc.Bar1 = Globals.User.CodiceRegione + br1;
					int progressivo = impeg_t.Data.Millisecond;
					progressivo /= 10;
					
					int ultimobarcodeusato = GenericUtils.StrToInt(millewin.GetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impeg_t.Data.Year.ToString()),0);
					if (progressivo <= ultimobarcodeusato) 
					{
						progressivo = ultimobarcodeusato + 1;
					}
					
					// Nothing writes BAR1BAR2 on this path, so preparing the same unsent
					// prescription twice allocates two different, increasing progressives.
					millewin.SetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impeg_t.Data.Year.ToString(), progressivo.ToString());
					
					barc.Bar2 = br2 + progressivo.ToString("0000000");
					mustsavebarcode = true;
				}
			}
			
			imptts.Barcode = barc;
			imptts.MustSaveBarcode = mustsavebarcode;
			impts_s.Add(imptts);
			
			string filename = null;
			// For region "020", the certificate, stylesheet and PIN are ignored: the VDA builder
			// writes neither a PIN nor encrypted fiscal codes.
			if (Globals.User.CodiceRegione.Equals("020"))
			{
				filename = CreaAttachFileValDAosta(impts_s, true);
			}
			else
			{
                // The key loaded from the certificate path encrypts both the PIN and each
                // patient's fiscal code.
                RSACryptoServiceProvider provv = GenericUtils.GetCryptoProvider(certificate);
				
				// With generate_stream set to true, the XML text is returned, and nothing is
				// zipped or sent.
				filename = CreaAttachFileNormal(impts_s, provv, true, XslName, pinCode);
            }
			
			return filename;
		}

        /// <summary>
        /// Same as the path-based overload, except that the certificate's public key encrypts the
        /// PIN and the patient's fiscal code. The cast requires the key to be an
        /// RSACryptoServiceProvider; any other key type throws InvalidCastException.
        /// </summary>
        public string PrepareForSendToMef(string IdPaziente, string IdImpegnativa, X509Certificate2 certificate, string XslName, string pinCode)
        {
            bool sogei_stpbarcode = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Globale, "OPZIONI\\sogei_stpbarcode"), false);
            List<Impegnativa> impeg_s = millewin.GetImpegnative(IdPaziente, IdImpegnativa);
            if (impeg_s.Count == 0)
            {
                return string.Empty;
            }

            Regex ex = new Regex(@"[^0-9]");
            Impegnativa impeg_t = impeg_s[0];

            List<ImpToSend> impts_s = new List<ImpToSend>();
            if ("delete".Equals(impeg_t.Id.ToLower()))
            {
                return string.Empty;
            }

            Barcode barc = null;
            string protocollo = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "PROTOCOLLO");
            string barbar = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "BAR1BAR2");
            if (!string.IsNullOrEmpty(barbar))
            {
                barc = new Barcode();
                barc.Bar1 = barbar.Substring(0, 5);
                barc.Bar2 = barbar.Substring(5);
            }

            if (!string.IsNullOrEmpty(protocollo) || !string.IsNullOrEmpty(millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "XDIMP")))
            {
                return string.Empty;
            }


            ImpToSend imptts = new ImpToSend();
            imptts.Impegnativa = impeg_t;

            bool mustsavebarcode = false;

            if (barc == null)
            {
                if (!string.IsNullOrEmpty(impeg_t.IdAggiuntivo) && impeg_t.IdAggiuntivo.Length == 15)
                {
                    barc = new Barcode();
                    barc.Bar1 = impeg_t.IdAggiuntivo.Substring(0, 5);
                    barc.Bar2 = impeg_t.IdAggiuntivo.Substring(5);
                    if (sogei_stpbarcode)
                    {
                        mustsavebarcode = true;
                    }
                }
                else
                {
                    string reg1 = "00000" + ex.Replace(Globals.User.CodiceRegionale, "");
                    reg1 = reg1.Replace("/", "");
                    if (reg1.Length > 5)
                    {
                        reg1 = reg1.Substring(reg1.Length - 5);
                    }

                    string br1 = reg1.Substring(0, 2);
                    string br2 = reg1.Substring(2, 3);

                    barc = new Barcode();
                    barc.Bar1 = Globals.User.CodiceRegione + br1;
                    int progressivo = impeg_t.Data.Millisecond;
                    progressivo /= 10;

                    int ultimobarcodeusato = GenericUtils.StrToInt(millewin.GetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impeg_t.Data.Year.ToString()),0);
                    if (progressivo <= ultimobarcodeusato)
                    {
                        progressivo = ultimobarcodeusato + 1;
                    }

                    millewin.SetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impeg_t.Data.Year.ToString(), progressivo.ToString());

                    barc.Bar2 = br2 + progressivo.ToString("0000000");
                    mustsavebarcode = true;
                }
            }

            imptts.Barcode = barc;
            imptts.MustSaveBarcode = mustsavebarcode;
            impts_s.Add(imptts);

            string filename = null;
            if (Globals.User.CodiceRegione.Equals("020"))
            {
                filename = CreaAttachFileValDAosta(impts_s, true);
            }
            else
            {
                filename = CreaAttachFileNormal(impts_s, (RSACryptoServiceProvider) certificate.PublicKey.Key, true, XslName, pinCode);
            }

            return filename;
        }

        /// <summary>
        /// Variant that uses the default certificate file in the send folder and the default
        /// stylesheet. userPincode is encrypted into the header. The empty-string results follow
        /// the same rules as the other overloads.
        /// </summary>
        public string PrepareForSendToMef(string IdPaziente, string IdImpegnativa, string userPincode)
        {
            bool sogei_stpbarcode = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Globale, "OPZIONI\\sogei_stpbarcode"), false);
            List<Impegnativa> impeg_s = millewin.GetImpegnative(IdPaziente, IdImpegnativa);
            if (impeg_s.Count == 0)
            {
                return string.Empty;
            }

            Regex ex = new Regex(@"[^0-9]");
            Impegnativa impeg_t = impeg_s[0];

            List<ImpToSend> impts_s = new List<ImpToSend>();
            if ("delete".Equals(impeg_t.Id.ToLower()))
            {
                return string.Empty;
            }

            Barcode barc = null;
            string protocollo = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "PROTOCOLLO");
            string barbar = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "BAR1BAR2");
            if (!string.IsNullOrEmpty(barbar))
            {
                barc = new Barcode();
                barc.Bar1 = barbar.Substring(0, 5);
                barc.Bar2 = barbar.Substring(5);
            }

            if (!string.IsNullOrEmpty(protocollo) || !string.IsNullOrEmpty(millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "XDIMP")))
            {
                return string.Empty;
            }


            ImpToSend imptts = new ImpToSend();
            imptts.Impegnativa = impeg_t;

            bool mustsavebarcode = false;

            if (barc == null)
            {
                if (!string.IsNullOrEmpty(impeg_t.IdAggiuntivo) && impeg_t.IdAggiuntivo.Length == 15)
                {
                    barc = new Barcode();
                    barc.Bar1 = impeg_t.IdAggiuntivo.Substring(0, 5);
                    barc.Bar2 = impeg_t.IdAggiuntivo.Substring(5);
                    if (sogei_stpbarcode)
                    {
                        mustsavebarcode = true;
                    }
                }
                else
                {
                    string reg1 = "00000" + ex.Replace(Globals.User.CodiceRegionale, "");
                    reg1 = reg1.Replace("/", "");
                    if (reg1.Length > 5)
                    {
                        reg1 = reg1.Substring(reg1.Length - 5);
                    }

                    string br1 = reg1.Substring(0, 2);
                    string br2 = reg1.Substring(2, 3);

                    barc = new Barcode();
                    barc.Bar1 = Globals.User.CodiceRegione + br1;
                    int progressivo = impeg_t.Data.Millisecond;
                    progressivo /= 10;

                    int ultimobarcodeusato = GenericUtils.StrToInt(millewin.GetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impeg_t.Data.Year.ToString()),0);
                    if (progressivo <= ultimobarcodeusato)
                    {
                        progressivo = ultimobarcodeusato + 1;
                    }

                    millewin.SetOpzione(TipoOpzione.Utente, "sogei_cpu_progressivo_" + impeg_t.Data.Year.ToString(), progressivo.ToString());

                    barc.Bar2 = br2 + progressivo.ToString("0000000");
                    mustsavebarcode = true;
                }
            }

            imptts.Barcode = barc;
            imptts.MustSaveBarcode = mustsavebarcode;
            impts_s.Add(imptts);

            string filename = null;
            if (Globals.User.CodiceRegione.Equals("020"))
            {
                filename = CreaAttachFileValDAosta(impts_s, true);
            }
            else
            {
                filename = CreaAttachFileNormal(impts_s, true,userPincode);
            }

            return filename;
        }

        /// <summary>
        /// Builds, but does not send, a RicetteMIR document with TipoInvio RPS that refers to an
        /// accepted prescription by ProtocolloSAC and barcode. IdAggiuntivo is split into its first
        /// 5 characters and the rest, so it needs at least five characters or Substring throws. The
        /// PIN is encrypted with the default certificate file, and Ricetta2 carries
        /// Globals.User.CodiceFiscale.
        /// </summary>
        public string PrepareForSendDeleteToMef(string IdAggiuntivo, string ProtocolloSAC, string UserPincode)
        {
            Barcode barc = null;
            barc = new Barcode();
            barc.Bar1 = IdAggiuntivo.Substring(0, 5);
            barc.Bar2 = IdAggiuntivo.Substring(5);

            string enPinCode = MilleUtils.EncryptBase64(GenericUtils.GetCryptoProvider(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI"), "SanitelCF.cer")), UserPincode);

            // The document declares UTF-8, but it is returned as a .NET string, so the caller
            // fixes the actual byte encoding when writing it out.
            string toSend = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                            + "<RicetteMIR xmlns=\"http://ricettamir.xsd.mirsac.sanita.finanze.it\">"
                            + "<Testata>"
                            + "<PinCode>" + enPinCode + "</PinCode>"
                            + "<TipoInvio>RPS</TipoInvio>"
                            + "<Testata1></Testata1>"
                            + "<Testata2></Testata2>"
                            + "</Testata>"
                            + "<RicettaC>"
                            + "<ProtocolloSAC>" + ProtocolloSAC + "</ProtocolloSAC>"
                            + "<Bar1>" + barc.Bar1 + "</Bar1>"
                            + "<Bar2>" + barc.Bar2 + "</Bar2>"
                            + "<Ricetta1></Ricetta1>"
                            + "<Ricetta2>" + Globals.User.CodiceFiscale + "</Ricetta2>"
                            + "</RicettaC>"
                            + "</RicetteMIR>";

            return toSend;
        }

        /// <summary>
        /// Same document as the default-certificate variant, except that the PIN is encrypted with
        /// the key loaded from the given certificate path.
        /// </summary>
        [Obsolete("Use PrepareForSendDeleteToMef with certificate object instead")]
        public string PrepareForSendDeleteToMef(string BarCode, string ProtocolloSAC, string certificate, string Pincode)
        {
            Barcode barc = null;

            barc = new Barcode();
            barc.Bar1 = BarCode.Substring(0, 5);
            barc.Bar2 = BarCode.Substring(5);

            string enPinCode = Eu.Teltaza.MilleCommons.Utility.MilleUtils.EncryptBase64(GenericUtils.GetCryptoProvider(certificate), Pincode);

            string toSend = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                            + "<RicetteMIR xmlns=\"http://ricettamir.xsd.mirsac.sanita.finanze.it\">"
                            + "<Testata>"
                            + "<PinCode>" + enPinCode + "</PinCode>"
                            + "<TipoInvio>RPS</TipoInvio>"
                            + "<Testata1></Testata1>"
                            + "<Testata2></Testata2>"
                            + "</Testata>"
                            + "<RicettaC>"
                            + "<ProtocolloSAC>" + ProtocolloSAC + "</ProtocolloSAC>"
                            + "<Bar1>" + barc.Bar1 + "</Bar1>"
                            + "<Bar2>" + barc.Bar2 + "</Bar2>"
                            + "<Ricetta1></Ricetta1>"
                            + "<Ricetta2>" + Globals.User.CodiceFiscale + "</Ricetta2>"
                            + "</RicettaC>"
                            + "</RicetteMIR>";

            return toSend;
        }

        /// <summary>
        /// Same document, with the PIN encrypted by the certificate's public key. A key that is not
        /// an RSACryptoServiceProvider makes the cast throw.
        /// </summary>
        public string PrepareForSendDeleteToMef(string BarCode, string ProtocolloSAC, X509Certificate2 certificate, string Pincode)
        {
            Barcode barc = null;

            barc = new Barcode();
            barc.Bar1 = BarCode.Substring(0, 5);
            barc.Bar2 = BarCode.Substring(5);

            string enPinCode = Eu.Teltaza.MilleCommons.Utility.MilleUtils.EncryptBase64((RSACryptoServiceProvider) certificate.PublicKey.Key, Pincode);

            string toSend = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                            + "<RicetteMIR xmlns=\"http://ricettamir.xsd.mirsac.sanita.finanze.it\">"
                            + "<Testata>"
                            + "<PinCode>" + enPinCode + "</PinCode>"
                            + "<TipoInvio>RPS</TipoInvio>"
                            + "<Testata1></Testata1>"
                            + "<Testata2></Testata2>"
                            + "</Testata>"
                            + "<RicettaC>"
                            + "<ProtocolloSAC>" + ProtocolloSAC + "</ProtocolloSAC>"
                            + "<Bar1>" + barc.Bar1 + "</Bar1>"
                            + "<Bar2>" + barc.Bar2 + "</Bar2>"
                            + "<Ricetta1></Ricetta1>"
                            + "<Ricetta2>" + Globals.User.CodiceFiscale + "</Ricetta2>"
                            + "</RicettaC>"
                            + "</RicetteMIR>";

            return toSend;
        }


        /// <summary>
        /// Marks a single prescription as sent by storing the protocol in XDIMP. Unlike
        /// SaveProtocollo, it writes no barcode and uses the ids exactly as given.
        /// </summary>
        private void SaveProtocollo2(string protocolloSac, string idPaziente, string idImpegnativa)
        {

            millewin.SetExtendedImpegnativa(idPaziente, idImpegnativa, "XDIMP",protocolloSac);
        }
        /// <summary>
        /// Records the outcome of one batch send. Discarded prescriptions get XDIMP "XXX", so the
        /// send selection skips them from then on. The others get BAR1BAR2, only when
        /// MustSaveBarcode is set, and then XDIMP with the returned protocol. The key is
        /// IdPazienteMw plus the hex form of Id, matching what the selection code reads.
        /// </summary>
        private void SaveProtocollo(string protocolloSac, List<ImpToSend> impts_s)
		{
			foreach (ImpToSend imptts in impts_s)
			{
				if (imptts.Scartata)
				{
					millewin.SetExtendedImpegnativa(imptts.Impegnativa.IdPazienteMw, imptts.Impegnativa.Id.StringToHex(), "XDIMP", "XXX");
				}
				else
				{
					if (imptts.MustSaveBarcode)
					{
						// Bar1 and Bar2 are joined with no separator, and readers undo this by
						// splitting at character 5.
						millewin.SetExtendedImpegnativa(imptts.Impegnativa.IdPazienteMw, imptts.Impegnativa.Id.StringToHex(), "BAR1BAR2", imptts.Barcode.Bar1 + imptts.Barcode.Bar2);
					}

					millewin.SetExtendedImpegnativa(imptts.Impegnativa.IdPazienteMw, imptts.Impegnativa.Id.StringToHex(), "XDIMP", protocolloSac);
				}
			}
        }
		/// <summary>
		/// Passes no preset certificate, so smart-card mode loads one from the card.
		/// </summary>
		private string SendToMef(string filename, Credenziali cred)
		{
            return SendToMef(filename, cred, null);
        }

        /// <summary>
        /// Uploads the zip at filename and returns the protocolloSAC from the reply. The endpoint
        /// comes from a global option, or the built-in address when that option is empty. A
        /// password equal to "cns_mode", in any case, switches from user/password to a client
        /// certificate: the given one, or one read from the smart card after checking the reader
        /// and card. A codiceEsito other than "000" is thrown as an Exception carrying
        /// descrizioneEsito, which the callers' text matching then classifies.
        /// </summary>
        private string SendToMef(string filename, Credenziali cred, X509Certificate2 authCert)
        {
			
			string URL_CONF = millewin.GetOpzione(TipoOpzione.Globale, "mw_gate\\SOGEI_urltest_invio_telematico");

			if (String.IsNullOrEmpty(URL_CONF))
			{
				URL_CONF = "https://mirsac.sanita.finanze.it/invioTelematicoSwaWeb/services/invioTelematicoSanita";
			}

            logger.Debug("url di chiamata: " + URL_CONF);
			
			LACN.InvioMefServiceReference.invioTelematicoSanitaService InvioService = new LACN.InvioMefServiceReference.invioTelematicoSanitaService();
			InvioService.Url = URL_CONF;

            logger.Debug("Client inizializzato con url: " + InvioService.Url);

            if (cred.ProxyEnabled)
            {
                logger.Debug("cred.ProxyEnabled TRUE");
            }
            else
            {
                logger.Debug("cred.ProxyEnabled FALSE");
            }

            // Called before the upload, so the proxy settings it applies are in place for
            // inviaFileSanita.
            ProxyUtils.SetCredentials(cred);
			
			LACN.InvioMefServiceReference.ParametriInvio parIn = new LACN.InvioMefServiceReference.ParametriInvio();
			// The attachment name sent to the service is always NOME_FILE_ALLEGATO, whatever path
			// is being uploaded.
			parIn.nomeFileAllegato = NOME_FILE_ALLEGATO;
            LACN.InvioMefServiceReference.RicevutaSAC ricevutaSAC = null;
            if (cred.Password.ToLower() == "cns_mode" && authCert == null)
            {
                Millennium.Security.SmartcardLibrary.SmartcardManager managerSC = Millennium.Security.SmartcardLibrary.SmartcardManager.GetManager();
                if (CNS.LettoreSmartCardAssente(managerSC))
                    throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");

                if (CNS.SmartCardAssente(managerSC))
                    throw new Exception("CNS assente o non inserita correttamente.");
                string pinSmartCard = string.Empty;
                // The card PIN filled in by this call is not used further in this method.
                authCert = CNS.ImpostaCertificatoSogei(millewin.User.CodiceFiscale, ref pinSmartCard);
            }

            // Certificate mode sends no user/password. The other mode sets both a
            // NetworkCredential and the client's own Username/Password properties.
            if (cred.Password.ToLower() == "cns_mode")
            {
                InvioService.ClientCertificates.Add(authCert);
            }
            else
            {
                NetworkCredential nc = new NetworkCredential(cred.Username, cred.Password);
                InvioService.Credentials = nc;
                logger.Debug("Credenziali utilizzate: " + cred.Username);
            }

            if (cred.Password.ToLower() != "cns_mode")
            {
                InvioService.Username = cred.Username;
                InvioService.Password = cred.Password;
            }

            logger.Debug("tentativo invio prescrizione");
            try
            {
                // The whole file is read into a byte array and sent in one call. Transport and
                // SOAP errors are logged and rethrown unchanged, keeping their type for
                // SendToMefDirect's SoapException catch.
                ricevutaSAC = InvioService.inviaFileSanita(parIn, GenericUtils.EncodeAsBinary(filename));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw;
            }
			
			// Only "000" counts as accepted. A rejected file raises an Exception whose message is
			// the service's description, so callers can find fragments such as "password scaduta"
			// in it.
			if (!"000".Equals(ricevutaSAC.codiceEsito))
			{
				throw new System.Exception(ricevutaSAC.descrizioneEsito);
			}

			return ricevutaSAC.protocolloSAC;
		}

        /// <summary>
        /// Variant for the batch path without explicit credentials: it reads the stored Credenziali
        /// itself. In certificate mode it keeps the chosen certificate in
        /// CertificateManager.PersonalCertStore, keyed by the user's fiscal code. Errors, including
        /// a non-"000" outcome, propagate to the caller.
        /// </summary>
        private string SendToMef(string filename)
		{
			
			string URL_CONF = millewin.GetOpzione(TipoOpzione.Globale, "mw_gate\\SOGEI_urltest_invio_telematico");

			if (String.IsNullOrEmpty(URL_CONF))
			{
				URL_CONF = "https://mirsac.sanita.finanze.it/invioTelematicoSwaWeb/services/invioTelematicoSanita";
			}

            logger.Debug("url di chiamata: " + URL_CONF);
			
            Credenziali cred = cm.GetCredenziali();
			
			LACN.InvioMefServiceReference.invioTelematicoSanitaService InvioService = new LACN.InvioMefServiceReference.invioTelematicoSanitaService();
			InvioService.Url = URL_CONF;


            logger.Debug("Client inizializzato con url: " + InvioService.Url);

            if (cred.ProxyEnabled)
            {
                logger.Debug("cred.ProxyEnabled TRUE");
            }
            else
            {
                logger.Debug("cred.ProxyEnabled FALSE");
            }

            ProxyUtils.SetCredentials(cred);
			
			LACN.InvioMefServiceReference.ParametriInvio parIn = new LACN.InvioMefServiceReference.ParametriInvio();
			parIn.nomeFileAllegato = NOME_FILE_ALLEGATO;
		    LACN.InvioMefServiceReference.RicevutaSAC ricevutaSAC = null;
			
			if (cred.Password.ToLower() == "cns_mode")
			{
				X509Certificate2 authCert;
				// The GUI prompt appears only when no certificate is cached for this fiscal code.
				// SendToMefDirect empties the cache after a SOAP fault, which brings the prompt
				// back.
				if (!CertificateManager.PersonalCertStore.ContainsKey(millewin.User.CodiceFiscale))
				{
					authCert = CertificateManager.GetCertificateWithGui();
					CertificateManager.PersonalCertStore.Add(millewin.User.CodiceFiscale, authCert);
				}
				else
				{
					authCert = CertificateManager.PersonalCertStore[millewin.User.CodiceFiscale];
				}
				
				InvioService.ClientCertificates.Add(authCert);
			}
			else
			{
				NetworkCredential nc = new NetworkCredential(cred.Username, cred.Password);
				InvioService.Credentials = nc;
                logger.Debug("Credenziali utilizzate: " + cred.Username);
                
			}
			
		    if (cred.Password.ToLower() != "cns_mode")
			{	
				InvioService.Username = cred.Username;
				InvioService.Password = cred.Password;
			}


            logger.Debug("tentativo invio prescrizione");
            ricevutaSAC = InvioService.inviaFileSanita(parIn, GenericUtils.EncodeAsBinary(filename));
		
			if (!"000".Equals(ricevutaSAC.codiceEsito))
			{
				throw new System.Exception(ricevutaSAC.descrizioneEsito);
			}

			return ricevutaSAC.protocolloSAC;
		}

		/// <summary>
		/// Uploads the zip to the fixed VDA endpoint, with no credentials or proxy setup, and
		/// returns the reply's protocolloSAC.
		/// </summary>
		private string SendToVDA(string filename)
		{
			string URL_CONF = "http://203.0.113.10:12345/SogeiToMMG.asmx";
			
			LACN.VDASendToMefServiceReference.SogeiToMMG SOGEIService = new LACN.VDASendToMefServiceReference.SogeiToMMG();
			SOGEIService.Url = URL_CONF;
			LACN.VDASendToMefServiceReference.ParametriInvio parIn = new LACN.VDASendToMefServiceReference.ParametriInvio();
			parIn.nomeFileAllegato = NOME_FILE_ALLEGATO_VDA;
			byte[] fileToSend = GenericUtils.EncodeAsBinary(filename);
			return SOGEIService.InvioPrescrittoMMG(parIn, fileToSend).protocolloSAC;
		}

        /// <summary>
        /// Builds one RicetteMIR document from the queued prescriptions. Each prescription's XML is
        /// regenerated; empty ones are flagged Scartata and left out. Drugs get equivalence codes,
        /// the patient's fiscal code is RSA-encrypted, the default stylesheet transforms the
        /// document, and Bar1, Bar2 and Ricetta2 are filled in. The first result becomes the
        /// document, with the encrypted PIN in Testata, and later ones add only their RicettaI.
        /// With generate_stream the XML text is returned; otherwise it is saved and zipped, and the
        /// zip path is returned.
        /// </summary>
        private string CreaAttachFileNormal(List<ImpToSend> impts_s, bool generate_stream, string userPincode)
		{
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			string pathXSL = Path.Combine(Path.Combine(baseDir, "XSLT"),"TODO_SOGEI_Ana_to_sogei.xsl");
			string pathSave =  Path.Combine(baseDir, "SOGEI");
			// The key from the certificate file in the send folder encrypts both the PIN and every
			// patient's fiscal code.
			RSACryptoServiceProvider provider = GenericUtils.GetCryptoProvider(Path.Combine(pathSave, "SanitelCF.cer"));
			string enPinCode = MilleUtils.EncryptBase64(provider, userPincode);
			XmlDocument doc = new XmlDocument();
			bool isdad = true;
			foreach (ImpToSend imptts in impts_s)
			{
				// Scartata is set on the caller's ImpToSend objects, which SaveProtocollo and the
				// discard list read afterwards.
				XmlDocument xDoc = generaImpegnativa(imptts.Impegnativa.IdPazienteMw.IdEsa, imptts.Impegnativa.Id.StringToHex(), pathSave);
				if (PrestazioneAnnullata(xDoc))
				{
					imptts.Scartata = true;
				}
				else
				{
					if (xDoc.SelectSingleNode("//Publ_Impegnativa//Elenco_prescrizioni_farmaci") != null)
					{
                        GestionePrincipioAttivo(xDoc);
					}
				
					// Encrypted before the transform, so the output only contains the encrypted
					// value. When the node is absent, the document is left as it is.
					XmlNode pCFNode = xDoc.SelectSingleNode("//Publ_Impegnativa/Elenco_pazienti/PAZIENTE/PERSONA/codice_fiscale");
                    if (pCFNode != null)
                    {
                        pCFNode.InnerText = MilleUtils.EncryptBase64(provider, pCFNode.InnerText);
                    }

					XslCompiledTransform trans = new XslCompiledTransform();
					trans.Load(pathXSL);
					XmlDocument DOCRIC = new XmlDocument();
					StringWriter sw = new StringWriter();
					XmlNodeReader reader = new XmlNodeReader(xDoc);
					trans.Transform(reader, null, sw);
					
					DOCRIC.LoadXml(sw.ToString());
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(DOCRIC.NameTable);
					nsmgr.AddNamespace("ricetta", "http://ricettamir.xsd.mirsac.sanita.finanze.it");
					
					// These paths are relative to the transform's root and have no prefix, so they
					// only match elements in no namespace. The stylesheet must produce
					// RicettaI/Bar1, RicettaI/Bar2, RicettaI/Ricetta2 and Testata/PinCode that
					// way, or SelectSingleNode returns null and the assignment throws.
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar1").InnerText = imptts.Barcode.Bar1;
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar2").InnerText = imptts.Barcode.Bar2;

					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Ricetta2").InnerText = Globals.User.CodiceFiscale;
					// isdad marks the first prescription that is kept, and its whole output,
					// header included, becomes the result. With three kept prescriptions, the
					// result has one Testata and three RicettaI elements.
					if (isdad)
					{
						DOCRIC.DocumentElement.SelectSingleNode("Testata/PinCode").InnerText = enPinCode;
						StringWriter stw = new StringWriter();
						DOCRIC.Save(stw);
						doc.LoadXml(stw.ToString());
						isdad = false;
					}
					else
					{
						XmlNode nodo = DOCRIC.DocumentElement.SelectSingleNode("RicettaI");
						XmlNode nuovonodo = doc.ImportNode(nodo, true);
						doc.DocumentElement.AppendChild(nuovonodo);
					}
				}
			}

            // Saving through a StringWriter declares utf-16, so that declaration is rewritten to
            // utf-8 before the document is saved or returned.
            doc.InnerXml=doc.InnerXml.Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
			
			if (generate_stream)
			{
				using (StringWriter stw = new StringWriter())
				{
					using (XmlWriter xmlw = XmlWriter.Create(stw))
					{
						doc.WriteTo(xmlw);
						xmlw.Flush();
                        string streamWrite = stw.GetStringBuilder().ToString();
                        return streamWrite;
                    }
				}
			}
			else
			{
				// The file names are fixed, so each call overwrites the previous XML and zip in
				// the send folder.
				string baseFilePath = Path.Combine(pathSave, "XML_SOGEI.xml");
				doc.Save(baseFilePath);
                string filePath = System.IO.Path.Combine(pathSave, NOME_FILE_ALLEGATO); ;
                Zip.ZipFile(baseFilePath, filePath, false);
				return filePath;
			}
        }

        /// <summary>
        /// Same assembly as the overload with an explicit PIN, except that the PIN comes from the
        /// stored Credenziali.
        /// </summary>
        private string CreaAttachFileNormal(List<ImpToSend> impts_s, bool generate_stream)
        {
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			string pathXSL = Path.Combine(Path.Combine(baseDir, "XSLT"),"TODO_SOGEI_Ana_to_sogei.xsl");
			string pathSave =  Path.Combine(baseDir, "SOGEI");
			RSACryptoServiceProvider provider = GenericUtils.GetCryptoProvider(Path.Combine(pathSave, "SanitelCF.cer"));
			// Stored credentials are read once for the whole file, not once per prescription.
			Credenziali cred = cm.GetCredenziali();
			string enPinCode = MilleUtils.EncryptBase64(provider, cred.Pincode);
			XmlDocument doc = new XmlDocument();
			bool isdad = true;
			foreach (ImpToSend imptts in impts_s)
			{
				XmlDocument xDoc = generaImpegnativa(imptts.Impegnativa.IdPazienteMw.IdEsa, imptts.Impegnativa.Id.StringToHex(), pathSave);
				if (PrestazioneAnnullata(xDoc))
				{
					imptts.Scartata = true;
				}
				else
				{
                    if ( xDoc.SelectSingleNode("//Publ_Impegnativa//Elenco_prescrizioni_farmaci") != null)
					{
                        GestionePrincipioAttivo(xDoc);
					}
				
					XmlNode pCFNode = xDoc.SelectSingleNode("//Publ_Impegnativa/Elenco_pazienti/PAZIENTE/PERSONA/codice_fiscale");
                    if (pCFNode != null)
                    {
                        pCFNode.InnerText = MilleUtils.EncryptBase64(provider, pCFNode.InnerText);
                    }
					
					XslCompiledTransform trans = new XslCompiledTransform();
					trans.Load(pathXSL);
					XmlDocument DOCRIC = new XmlDocument();
					StringWriter sw = new StringWriter();
					XmlNodeReader reader = new XmlNodeReader(xDoc);
					trans.Transform(reader, null, sw);
					
					DOCRIC.LoadXml(sw.ToString());
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(DOCRIC.NameTable);
					nsmgr.AddNamespace("ricetta", "http://ricettamir.xsd.mirsac.sanita.finanze.it");
					
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar1").InnerText = imptts.Barcode.Bar1;
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar2").InnerText = imptts.Barcode.Bar2;

					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Ricetta2").InnerText = Globals.User.CodiceFiscale;
					if (isdad)
					{
						DOCRIC.DocumentElement.SelectSingleNode("Testata/PinCode").InnerText = enPinCode;
						StringWriter stw = new StringWriter();
						DOCRIC.Save(stw);
						doc.LoadXml(stw.ToString());
						isdad = false;
					}
					else
					{
						XmlNode nodo = DOCRIC.DocumentElement.SelectSingleNode("RicettaI");
						XmlNode nuovonodo = doc.ImportNode(nodo, true);
						doc.DocumentElement.AppendChild(nuovonodo);
					}
				}
			}

            // Same utf-16 to utf-8 declaration rewrite as in the other standard builders.
            doc.InnerXml=doc.InnerXml.Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
			
			if (generate_stream)
			{
				using (StringWriter stw = new StringWriter())
				{
					using (XmlWriter xmlw = XmlWriter.Create(stw))
					{
						doc.WriteTo(xmlw);
						xmlw.Flush();
                        string streamWrite = stw.GetStringBuilder().ToString();
                        return streamWrite;
                    }
				}
			}
			else
			{
				string baseFilePath = Path.Combine(pathSave, "XML_SOGEI.xml");
				doc.Save(baseFilePath);
                string filePath = System.IO.Path.Combine(pathSave, NOME_FILE_ALLEGATO); ;
                Zip.ZipFile(baseFilePath, filePath, false);
				return filePath;
			}
		}

        /// <summary>
        /// For each drug line with a codice_minsan, adds a codice_equivalenza looked up from that
        /// code when it is missing. It then blanks codice_minsan when modo_farmaco_stampato is "A".
        /// The lookup runs before the blanking, so it still receives the real code. Lines without
        /// codice_minsan are left untouched.
        /// </summary>
        private void GestionePrincipioAttivo(XmlDocument doc)
        {
            // Only the first Elenco_prescrizioni_farmaci found is processed. Callers check that it
            // exists before calling, because a null node here would throw.
            XmlNodeList farmaci = doc.SelectSingleNode("//Publ_Impegnativa//Elenco_prescrizioni_farmaci").ChildNodes;

            foreach (XmlNode node in farmaci)
            {
                if (node.SelectSingleNode("codice_minsan") != null)
                {
                    if (node.SelectSingleNode("codice_equivalenza") == null)
                    {
                        string s_minsan = node.SelectSingleNode("codice_minsan").InnerText;
                        string ce = millewin.GetGruppoFarmacoSostituibile(s_minsan);
                        XmlElement xel = doc.CreateElement("codice_equivalenza");
                        xel.InnerText = ce;
                        node.AppendChild(xel);
                    }
                    if (node.SelectSingleNode("modo_farmaco_stampato") != null && node.SelectSingleNode("modo_farmaco_stampato").InnerText == "A")
                    {

                        node.SelectSingleNode("codice_minsan").InnerText = string.Empty;
                    }

                }
            }
        }
		private string CreaAttachFileNormal(List<ImpToSend> impts_s, string certificate, bool generate_stream, string XslName)
		{
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			string xslPath = Path.Combine(baseDir, "XSLT");
			string pathXSL = null;
				
			if (string.IsNullOrEmpty(XslName))
			{
				pathXSL = Path.Combine(xslPath, "TODO_SOGEI_Ana_to_sogei.xsl");
			}
			else
			{
				pathXSL = Path.Combine(xslPath, XslName);
			}
			
			string pathSave =  Path.Combine(baseDir, "SOGEI");
			RSACryptoServiceProvider provider = GenericUtils.GetCryptoProvider(certificate);
			
			Credenziali cred = cm.GetCredenziali();
			string enPinCode = MilleUtils.EncryptBase64(provider, cred.Pincode);
			XmlDocument doc = new XmlDocument();
			bool isdad = true;
			foreach (ImpToSend imptts in impts_s)
			{
				XmlDocument xDoc = generaImpegnativa(imptts.Impegnativa.IdPazienteMw.IdEsa, imptts.Impegnativa.Id.StringToHex(), pathSave);
				if (PrestazioneAnnullata(xDoc))
				{
					imptts.Scartata = true;
				}
				else
				{
					if ( xDoc.SelectSingleNode("//Publ_Impegnativa//Elenco_prescrizioni_farmaci") != null)
					{
                        GestionePrincipioAttivo(xDoc);
					}
				
					XmlNode pCFNode = xDoc.SelectSingleNode("//Publ_Impegnativa/Elenco_pazienti/PAZIENTE/PERSONA/codice_fiscale");
                    if (pCFNode != null)
                    {
                        pCFNode.InnerText = MilleUtils.EncryptBase64(provider, pCFNode.InnerText);
                    }
					
					XslCompiledTransform trans = new XslCompiledTransform();
					trans.Load(pathXSL);
					XmlDocument DOCRIC = new XmlDocument();
					StringWriter sw = new StringWriter();
					XmlNodeReader reader = new XmlNodeReader(xDoc);
					trans.Transform(reader, null, sw);
					
					DOCRIC.LoadXml(sw.ToString());
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(DOCRIC.NameTable);
					nsmgr.AddNamespace("ricetta", "http://ricettamir.xsd.mirsac.sanita.finanze.it");
					
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar1").InnerText = imptts.Barcode.Bar1;
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar2").InnerText = imptts.Barcode.Bar2;

					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Ricetta2").InnerText = Globals.User.CodiceFiscale;
					if (isdad)
					{
						DOCRIC.DocumentElement.SelectSingleNode("Testata/PinCode").InnerText = enPinCode;
						StringWriter stw = new StringWriter();
						DOCRIC.Save(stw);
						doc.LoadXml(stw.ToString());
						isdad = false;
					}
					else
					{
						XmlNode nodo = DOCRIC.DocumentElement.SelectSingleNode("RicettaI");
						XmlNode nuovonodo = doc.ImportNode(nodo, true);
						doc.DocumentElement.AppendChild(nuovonodo);
					}
				}
			}

            doc.InnerXml = doc.InnerXml.Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
			
			if (generate_stream)
			{
				using (StringWriter stw = new StringWriter())
				{
					using (XmlWriter xmlw = XmlWriter.Create(stw))
					{
						doc.WriteTo(xmlw);
						xmlw.Flush();
                        string streamWrite = stw.GetStringBuilder().ToString();
                        return streamWrite;
                    }
				}
			}
			else
			{
				string baseFilePath = Path.Combine(pathSave, "XML_SOGEI.xml");
				doc.Save(baseFilePath);
                string filePath = System.IO.Path.Combine(pathSave, NOME_FILE_ALLEGATO); ;
                Zip.ZipFile(baseFilePath, filePath, false);
                return filePath;
			}
		}

        /// <summary>
        /// Assembly variant used by PrepareForSendToMef. The caller's RSA key encrypts the PIN and
        /// the fiscal codes. XslName selects a stylesheet in the XSLT folder, with the default used
        /// when it is null or empty.
        /// </summary>
        private string CreaAttachFileNormal(List<ImpToSend> impts_s, RSACryptoServiceProvider provider, bool generate_stream, string XslName, string pinCode)
        {
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			string xslPath = Path.Combine(baseDir, "XSLT");
			string pathXSL = null;

			if (string.IsNullOrEmpty(XslName))
			{
				pathXSL = Path.Combine(xslPath, "TODO_SOGEI_Ana_to_sogei.xsl");
			}
			else
			{
				pathXSL = Path.Combine(xslPath, XslName);
			}
			
			string pathSave =  Path.Combine(baseDir, "SOGEI");
			
			// pinCode is encrypted with the caller's key, not with the default certificate file.
			string enPinCode = MilleUtils.EncryptBase64(provider, pinCode);
			XmlDocument doc = new XmlDocument();
			bool isdad = true;
			foreach (ImpToSend imptts in impts_s)
			{
				XmlDocument xDoc = generaImpegnativa(imptts.Impegnativa.IdPazienteMw.IdEsa, imptts.Impegnativa.Id.StringToHex(), pathSave);
				if (PrestazioneAnnullata(xDoc))
				{
					imptts.Scartata = true;
				}
				else
				{
					if ( xDoc.SelectSingleNode("//Publ_Impegnativa//Elenco_prescrizioni_farmaci") != null)
					{
                        GestionePrincipioAttivo(xDoc);
					}
				
					XmlNode pCFNode = xDoc.SelectSingleNode("//Publ_Impegnativa/Elenco_pazienti/PAZIENTE/PERSONA/codice_fiscale");
                    if (pCFNode != null)
                    {
                        pCFNode.InnerText = MilleUtils.EncryptBase64(provider, pCFNode.InnerText);
                    }
					
					XslCompiledTransform trans = new XslCompiledTransform();
					trans.Load(pathXSL);
					XmlDocument DOCRIC = new XmlDocument();
					StringWriter sw = new StringWriter();
					XmlNodeReader reader = new XmlNodeReader(xDoc);
					trans.Transform(reader, null, sw);
					
					DOCRIC.LoadXml(sw.ToString());
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(DOCRIC.NameTable);
					nsmgr.AddNamespace("ricetta", "http://ricettamir.xsd.mirsac.sanita.finanze.it");
					
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar1").InnerText = imptts.Barcode.Bar1;
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar2").InnerText = imptts.Barcode.Bar2;

					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Ricetta2").InnerText = Globals.User.CodiceFiscale;
					if (isdad)
					{
						DOCRIC.DocumentElement.SelectSingleNode("Testata/PinCode").InnerText = enPinCode;
						StringWriter stw = new StringWriter();
						DOCRIC.Save(stw);
						doc.LoadXml(stw.ToString());
						isdad = false;
					}
					else
					{
						XmlNode nodo = DOCRIC.DocumentElement.SelectSingleNode("RicettaI");
						XmlNode nuovonodo = doc.ImportNode(nodo, true);
						doc.DocumentElement.AppendChild(nuovonodo);
					}
				}
			}

            doc.InnerXml = doc.InnerXml.Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
			
			if (generate_stream)
			{
				using (StringWriter stw = new StringWriter())
				{
					using (XmlWriter xmlw = XmlWriter.Create(stw))
					{
						doc.WriteTo(xmlw);
						xmlw.Flush();
                        string streamWrite = stw.GetStringBuilder().ToString();
                        return streamWrite;
                    }
				}
			}
			else
			{
				string baseFilePath = Path.Combine(pathSave, "XML_SOGEI.xml");
				doc.Save(baseFilePath);
                string filePath = System.IO.Path.Combine(pathSave, NOME_FILE_ALLEGATO); ;
                Zip.ZipFile(baseFilePath, filePath, false);
                return filePath;
			}
		}
		
		/// <summary>
		/// True when none of the three lists (drugs, tests, other items) contains a
		/// nome_prescrizione. Such prescriptions are flagged Scartata and left out of the file. A
		/// document with one drug and nothing else gives nf = 1 and is kept.
		/// </summary>
		private bool PrestazioneAnnullata(XmlDocument doc)
		{
			int nf = doc.SelectNodes("//Publ_Impegnativa/Elenco_prescrizioni_farmaci/PRESCRIZIONE_FARMACO/nome_prescrizione").Count;
			int na = doc.SelectNodes("//Publ_Impegnativa/Elenco_prescrizioni_accertamenti/PRESCRIZIONE_ACCERTAMENTO/nome_prescrizione").Count;
			int nv = doc.SelectNodes("//Publ_Impegnativa/Elenco_prescrizioni_varie/PRESCRIZIONE_VARIA/nome_prescrizione").Count;
			if (nf == 0 && na == 0 && nv == 0)
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Regenerates the prescription XML from millewin and strips characters that are invalid in
		/// XML, so LoadXml does not fail on them. A debug copy named XML_MW.xml is also written.
		/// </summary>
		private XmlDocument generaImpegnativa(string IdPaziente, string IdImpegnativa, string baseDir)
		{
			string impegnativa = millewin.GeneraPublImpegnativaString(IdPaziente, IdImpegnativa);
			impegnativa = MilleUtils.RemoveXmlInvalidChar(impegnativa);
			XmlDocument xDoc = new XmlDocument();
			xDoc.LoadXml(impegnativa);
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogFile(impegnativa, "XML_MW.xml", true);
			
			return xDoc;
		}
		
		/// <summary>
		/// Writes ready XML text to the fixed XML file and zips it under the standard attachment
		/// name, then returns the zip path. Encoding.UTF8 writes a byte order mark at the start of
		/// the file.
		/// </summary>
		private string CreaAttachFileNormal(string imp_stream)
		{
			string pathSave =  Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
			string path = Path.Combine(pathSave, "XML_SOGEI.xml");
			using (StreamWriter stw = new StreamWriter(path, false, Encoding.UTF8))
			{
				stw.Write(imp_stream);
			}
			
			string filePath = Path.Combine(pathSave, NOME_FILE_ALLEGATO);
            Zip.ZipFile(path, filePath, false);
			
			return filePath;
        }
		
		/// <summary>
		/// Same as the standard writer, but zipped under the VDA attachment name.
		/// </summary>
		private string CreaAttachFileValDAosta(string imp_stream)
		{
			string pathSave =  Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
			string path = Path.Combine(pathSave, "XML_SOGEI.xml");
			using (StreamWriter stw = new StreamWriter(path, false, Encoding.UTF8))
			{
				stw.Write(imp_stream);
			}
			
			string filePath = Path.Combine(pathSave, NOME_FILE_ALLEGATO_VDA);
            Zip.ZipFile(path, filePath, false);
			
			return filePath;
        }
		
		
		/// <summary>
		/// Assembly for the "020" region path. It uses the VDA stylesheet, adds an id_medtrack
		/// element to the patient, sets Bar1 and Bar2, and merges the results like the standard
		/// builder. Unlike that builder, it writes no PIN, does not encrypt fiscal codes and does
		/// not fill Ricetta2.
		/// </summary>
		private string CreaAttachFileValDAosta(List<ImpToSend> impts_s, bool generate_stream)
		{
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			// Fixed stylesheet ending in _VDA, with no XslName choice on this path.
			string pathXSL = Path.Combine(Path.Combine(baseDir, "XSLT"),"TODO_SOGEI_Ana_to_sogei_VDA.xsl");
			string pathSave =  Path.Combine(baseDir, "SOGEI");
			string tranPath = Path.Combine(baseDir, "TRANSCOD.dbf");
			ITransCod ts = millewin.GetTransCod(tranPath);
			XmlDocument doc = new XmlDocument();
			bool isdad = true;
			foreach (ImpToSend imptts in impts_s)
			{
				
				XmlDocument xDoc = generaImpegnativa(imptts.Impegnativa.IdPazienteMw.IdEsa, imptts.Impegnativa.Id.StringToHex(), pathSave);
				if (PrestazioneAnnullata(xDoc))
				{
					imptts.Scartata = true;
				}
				else
				{
					if (xDoc.SelectSingleNode("//Publ_Impegnativa//Elenco_prescrizioni_farmaci") != null)
					{
                        GestionePrincipioAttivo(xDoc);
					}
				
				
					foreach (XmlNode node in xDoc.SelectNodes("//Publ_Impegnativa/Elenco_prescrizioni_accertamenti/PRESCRIZIONE_ACCERTAMENTO"))
					{
						if (node.SelectSingleNode("codice_mw_prescrizione") != null)
						{
							string nflex2 = node.SelectSingleNode("codice_mw_prescrizione").InnerText;
							string nflex2str = "";
							string nflex4str = "";
							nflex2 = "    " + nflex2;
							nflex2 = nflex2.Substring(nflex2.Length-4);
							nflex2 = nflex2 + "            ";
							node.SelectSingleNode("codice_mw_prescrizione").InnerText = nflex2str;
							node.SelectSingleNode("codice_mw_tipo_prescrizione").InnerText = nflex4str;
						}
					}
					
					string idmed_track = millewin.GetIdPrivatoMedTrackPaziente("020101", null);
					// Appended to the first PAZIENTE node before the transform, so the VDA
					// stylesheet sees the element.
					XmlNode idmed_track_node = xDoc.SelectSingleNode("//Publ_Impegnativa/Elenco_pazienti/PAZIENTE").AppendChild(xDoc.CreateElement("id_medtrack"));
					idmed_track_node.InnerText = idmed_track;

					XslCompiledTransform trans = new XslCompiledTransform();
					trans.Load(pathXSL);
					XmlDocument DOCRIC = new XmlDocument();
					StringWriter sw = new StringWriter();
					XmlNodeReader reader = new XmlNodeReader(xDoc);
					trans.Transform(reader, null, sw);
					
					DOCRIC.LoadXml(sw.ToString());
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(DOCRIC.NameTable);
					nsmgr.AddNamespace("ricetta", "http://ricettamir.xsd.mirsac.sanita.finanze.it");

					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar1").InnerText = imptts.Barcode.Bar1;
					DOCRIC.DocumentElement.SelectSingleNode("RicettaI/Bar2").InnerText = imptts.Barcode.Bar2;
					// Same first-document-then-append merge as the standard builder, with no PIN
					// step.
					if (isdad)
					{
						StringWriter stw = new StringWriter();
						DOCRIC.Save(stw);
						doc.LoadXml(stw.ToString());
						isdad = false;
					}
					else
					{
						XmlNode nodo = DOCRIC.DocumentElement.SelectSingleNode("RicettaI");
						XmlNode nuovonodo = doc.ImportNode(nodo, true);
						doc.DocumentElement.AppendChild(nuovonodo);
					}
				}
			}
			
            ts.Dispose();
            
            // Here the utf-16 encoding attribute is removed rather than replaced, leaving a
            // declaration with no encoding.
            doc.InnerXml = doc.InnerXml.Replace("encoding=\"utf-16\"", "");
			
			if (generate_stream)
			{
				using (StringWriter stw = new StringWriter())
				{
					using (XmlWriter xmlw = XmlWriter.Create(stw))
					{
						doc.WriteTo(xmlw);
						xmlw.Flush();
                        string streamWrite = stw.GetStringBuilder().ToString();
                        return streamWrite;
                    }
				}
			}
			else
			{
				string baseFilePath = Path.Combine(pathSave, "XML_SOGEI.xml");
				doc.Save(baseFilePath);
                string filePath = System.IO.Path.Combine(pathSave, NOME_FILE_ALLEGATO_VDA); ;
                Zip.ZipFile(baseFilePath, filePath, false);
                return filePath;
			}
		}
		
		/// <summary>
		/// Convenience overload that throws away the smart-card PIN returned by the full version.
		/// </summary>
		public List<EsitoRicetta> GetEsitoInvii(DateTime DataDa, DateTime DataA, string ProtocolloSac, Credenziali cred)
		{
			string pinSmartCard = string.Empty;
			return GetEsitoInvii(DataDa, DataA, ProtocolloSac, cred, ref pinSmartCard);
		}
		
		/// <summary>
		/// Queries the analytic outcome of sent prescriptions, either by ProtocolloSac or, when
		/// that is empty, by the DataDa to DataA range. In smart-card mode the card certificate
		/// authenticates the call, and the card PIN is handed back through PinSmartCard. HTTP
		/// errors that have a body are translated like the send errors. The reply is logged, saved
		/// as ElencoStatoRicette.xml in the log folder and parsed into one EsitoRicetta per record.
		/// </summary>
		public List<EsitoRicetta> GetEsitoInvii(DateTime DataDa, DateTime DataA, string ProtocolloSac, Credenziali cred, ref string PinSmartCard)
		{
            // Username and password are only required in password mode; in "cns_mode" they may be
            // empty.
            if (cred.Password.ToLower() != "cns_mode")
            {
                if (string.IsNullOrEmpty(cred.Username) || string.IsNullOrEmpty(cred.Password))
                {
                    throw new Exception("Credenziali SOGEI non inserite!");
                }
            }
            // A one-day query needs distinct bounds, so equal dates D and D become the range D to
            // D + 1.
            if (DataDa.Equals(DataA))
			{
				DataA = DataA.AddDays(1);
			}
			
			X509Certificate2 authCert;
			
			
			string URL_INVIO = millewin.GetOpzione(TipoOpzione.Globale, "mw_acn\\SOGEI_urltest_riepilogo_invio");
			if(string.IsNullOrEmpty( URL_INVIO))
			{
				URL_INVIO = "https://mirsac2.sanita.finanze.it/MediciInReteAuxServicesWeb/services/ElencoAnaliticoEsitoRicette";
			}

			// The PIN is RSA-encrypted with the default certificate and sent in pinCodeIn in both
			// authentication modes.
			string enPinCode = MilleUtils.EncryptBase64(GenericUtils.GetCryptoProvider(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI"), "SanitelCF.cer")), cred.Pincode);

            string PROXY_URL = null;
			string PROXY_USER = null;
			string PROXY_PWD = null;
			// Proxy values stay null when the proxy is disabled.
			if (cred.ProxyEnabled)
			{
				PROXY_URL = cred.ProxyServer;
				PROXY_USER = cred.ProxyUsername;
				PROXY_PWD = cred.ProxyPassword;
			}
			
			string payload = "";
			// Dates are formatted dd/MM/yyyy and sent only when no protocol is given. With a
			// protocol, the date elements are empty and protocolloSac is filled; without one,
			// protocolloSac is xsi:nil.
			payload = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
				"<soapenv:Body><visualizzaElencoStatoRicette xmlns=\"http://elencoanaliticoesitoricette.ejb.auxservices.mir.sanita.finanze.it\"><elencoAnaliticoEsitoRicetteDTO xmlns=\"\">" +
				"<pwd xsi:nil=\"true\"/><username xsi:nil=\"true\"/><codiceAslUtente xsi:nil=\"true\"/><codiceRegioneUtente xsi:nil=\"true\"/><idUtenteRichiedente xsi:nil=\"true\"/>" +
				"<elencoEsitoRicetteRecords xsi:nil=\"true\"/>" +
				"<dataFineRange>" + (String.IsNullOrEmpty(ProtocolloSac) ? DataA.ToString("dd/MM/yyyy") : string.Empty) + "</dataFineRange><dataIniRange>" + (string.IsNullOrEmpty(ProtocolloSac) ? DataDa.ToString("dd/MM/yyyy") : string.Empty) + "</dataIniRange>" +
				"<isOperazioneValida xsi:nil=\"true\"/><listaMessaggi xsi:nil=\"true\"/><operazione xsi:nil=\"true\"/>" +
                 "<pinCodeIn>" + enPinCode + "</pinCodeIn>" +
				"<protocolloSac" + (string.IsNullOrEmpty(ProtocolloSac) ? " xsi:nil=\"true\"/>" : ">" + ProtocolloSac + "</protocolloSac>") + "</elencoAnaliticoEsitoRicetteDTO>" +
				"</visualizzaElencoStatoRicette></soapenv:Body></soapenv:Envelope>";
				
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(payload, "MEF", "EsitoRicette", ".xml", false);
			string response = String.Empty;
            try
            {
                if (cred.Password.ToLower() == "cns_mode")
                {
                    // Reader presence and card presence are checked, each with its own message,
                    // before the certificate is loaded.
                    Millennium.Security.SmartcardLibrary.SmartcardManager mana = Millennium.Security.SmartcardLibrary.SmartcardManager.GetManager();
                    if (CNS.LettoreSmartCardAssente(mana))
                        throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");

                    if (CNS.SmartCardAssente(mana))
                        throw new Exception("CNS assente o non inserita correttamente.");
                    authCert = CNS.ImpostaCertificatoSogei(millewin.User.CodiceFiscale, ref PinSmartCard);
                    // The timeout argument is 120000 ms, two minutes, in both modes.
                    response = HttpSendHelper.SendWithCertificate(URL_INVIO, authCert, PROXY_URL, PROXY_USER, PROXY_PWD, "text/xml; charset=utf-8", "visualizzaElencoStatoRicette", payload, 120000);
                }
                else
                {
                    // Password mode adds an explicit Basic Authorization header built from
                    // "username:password" encoded as UTF-8 and Base64. For example, "user:pw"
                    // becomes "Basic dXNlcjpwdw==".
                    List<Header> headers = new List<Header>();
                    Header authenticationHeader = new Header();
                    authenticationHeader.Name = "Authorization";
                    string creds = "Basic " + Convert.ToBase64String(new UTF8Encoding().GetBytes(cred.Username + ":" + cred.Password), 0);
                    authenticationHeader.Value = creds;
                    headers.Add(authenticationHeader);
                    
                    response = HttpSendHelper.Send(URL_INVIO, cred.Username, cred.Password, PROXY_URL, PROXY_USER, PROXY_PWD, "text/xml; charset=utf-8", "visualizzaElencoStatoRicette", headers, payload, 120000);
                }
            }
            catch (WebException ex)
            {
                // Without a response object, only the transport message is passed on.
                if (ex.Response == null)
                    throw new Exception(ex.Message);

                // The error response is disposed after its body has been read into a string.
                using (var resp = ex.Response)
                {
                    var httpResponse = (HttpWebResponse)resp;
                    var statusCode = httpResponse.StatusCode;
                    string receiveStream = null;
                    using (Stream stream = resp.GetResponseStream())
                    {
                        receiveStream = new StreamReader(stream).ReadToEnd();
                    }
                    if (String.IsNullOrEmpty(receiveStream))
                        throw new Exception(ex.Message);

                    // Same fragment order as the send path, and the first match decides. An
                    // unrecognised body is thrown word for word as the exception message.
                    if (receiveStream.ToLower().Contains("rejected by policy"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiInvalide, MSG_SERV_AUTHENTICATION_ERROR);
                    }
                    else if (receiveStream.ToLower().Contains("password scaduta"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.PasswordScaduta, MSG_SERV_PASSW_EXPIRED);
                    }
                    else if (receiveStream.ToLower().Contains("utente scaduto"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (receiveStream.ToLower().Contains("utente disabilitato"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.UtenteDisabilitato, MSG_SERV_USER_DISABLED);
                    }
                    else if (receiveStream.ToLower().Contains("credenziali invalide"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (receiveStream.ToLower().Contains("utente non valido"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }

                    else if (receiveStream.ToLower().Contains("<faultstring>"))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(receiveStream);
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                        nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        if (doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr) != null)
                        {
                            throw new System.Exception(doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr).InnerXml);
                        }
                    }
                    throw new System.Exception(receiveStream);
                }


            }
            
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "MEF", "EsitoRicette", ".xml", false);
			XmlDocument lastStato = new XmlDocument();
			// Parsing here also checks the reply: a body that is not XML makes LoadXml throw
			// before anything is saved or returned.
			lastStato.LoadXml(response);
			// Overwritten on every query, so only the last analytic reply is kept.
			string pathL = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "ElencoStatoRicette.xml");
			lastStato.Save(pathL);

            logger.Error("response GetEsitoInvii:");
            logger.Error(response);
			return ParseElencoAnaliticoEsitoRicetteResponse(response);
		}
		

		/// <summary>
		/// Variant that uses stored credentials and only basic authentication. Errors are logged at
		/// debug level and rethrown unchanged, with no translation.
		/// </summary>
		public List<EsitoRicetta> GetEsitoInvii(DateTime DataDa, DateTime DataA, string ProtocolloSac)
		{
			if (DataDa.Equals(DataA))
			{
				DataA = DataA.AddDays(1);
			}
			
			string URL_INVIO = millewin.GetOpzione(TipoOpzione.Globale, "mw_acn\\SOGEI_urltest_riepilogo_invio");

			if(string.IsNullOrEmpty(URL_INVIO))
			{
				URL_INVIO = "https://mirsac2.sanita.finanze.it/MediciInReteAuxServicesWeb/services/ElencoAnaliticoEsitoRicette";
			}

			logger.Debug("url: " + URL_INVIO);

			// Stored credentials supply the username, password, PIN and proxy values.
			RSACryptoServiceProvider CRSA = GenericUtils.GetCryptoProvider(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI"), "SanitelCF.cer"));
			Credenziali cred = cm.GetCredenziali();
			string enPinCode = MilleUtils.EncryptBase64(CRSA, cred.Pincode);
			
			string PROXY_URL = null;
			string PROXY_USER = null;
			string PROXY_PWD = null;
			if (cred.ProxyEnabled)
			{
				PROXY_URL = cred.ProxyServer;
				PROXY_USER = cred.ProxyUsername;
				PROXY_PWD = cred.ProxyPassword;
			}
			
			string payload = "";
			payload += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
				"<soapenv:Body><visualizzaElencoStatoRicette xmlns=\"http://elencoanaliticoesitoricette.ejb.auxservices.mir.sanita.finanze.it\"><elencoAnaliticoEsitoRicetteDTO xmlns=\"\">" +
				"<pwd xsi:nil=\"true\"/><username xsi:nil=\"true\"/><codiceAslUtente xsi:nil=\"true\"/><codiceRegioneUtente xsi:nil=\"true\"/><idUtenteRichiedente xsi:nil=\"true\"/>" +
				"<elencoEsitoRicetteRecords xsi:nil=\"true\"/>" +
				"<dataFineRange>" + (String.IsNullOrEmpty(ProtocolloSac) ? DataA.ToString("dd/MM/yyyy") : string.Empty) + "</dataFineRange><dataIniRange>" + (string.IsNullOrEmpty(ProtocolloSac) ? DataDa.ToString("dd/MM/yyyy") : string.Empty) + "</dataIniRange>" +
				"<isOperazioneValida xsi:nil=\"true\"/><listaMessaggi xsi:nil=\"true\"/><operazione xsi:nil=\"true\"/>" +
				"<pinCodeIn>" + enPinCode + "</pinCodeIn>" +
				"<protocolloSac" + (string.IsNullOrEmpty(ProtocolloSac) ? " xsi:nil=\"true\"/>" : ">" + ProtocolloSac + "</protocolloSac>") + "</elencoAnaliticoEsitoRicetteDTO>" +
				"</visualizzaElencoStatoRicette></soapenv:Body></soapenv:Envelope>";
				
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(payload, "MEF", "EsitoRicette", ".xml", false);
			List<Header> headers = new List<Header>();
			Header authenticationHeader = new Header();
			authenticationHeader.Name = "Authorization";
			// Built the same way as the password branch of the smart-card-aware overload.
			string creds = "Basic " + Convert.ToBase64String(new UTF8Encoding().GetBytes(cred.Username + ":" + cred.Password),0);
			authenticationHeader.Value = creds;
			headers.Add(authenticationHeader);
			
            
			try
			{
				string response = HttpSendHelper.Send(URL_INVIO, cred.Username, cred.Password, PROXY_URL, PROXY_USER, PROXY_PWD, "text/xml; charset=utf-8", "visualizzaElencoStatoRicette", headers, payload, 120000);
                
				DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "MEF", "EsitoRicette", ".xml", false);
				
					XmlDocument lastStato = new XmlDocument();
					lastStato.LoadXml(response);
					string pathL = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "ElencoStatoRicette.xml");
					lastStato.Save(pathL);
                logger.Error("response GetEsitoInvii:");
                logger.Error(response);
				return ParseElencoAnaliticoEsitoRicetteResponse(response);
			}
			catch (System.Exception xml)
			{
				logger.Debug(xml);
				throw;
			}
		}
		
		
		/// <summary>
		/// Convenience overload that throws away the smart-card PIN.
		/// </summary>
		public List<EsitoRicetta> GetElencoSinteticoStatoInvii(DateTime DataDa, DateTime DataA, string ProtocolloSac, Credenziali cred)
		{
			string pinSmartCard = string.Empty;
			return GetElencoSinteticoStatoInvii(DataDa, DataA, ProtocolloSac, cred, ref pinSmartCard);
		}
		
		/// <summary>
		/// Same request pattern as GetEsitoInvii, but for the summary of sent files. It uses its
		/// own endpoint option and default address and a visualizzaElencoStatoInvii envelope. The
		/// reply is saved as ElencoStatoInvii.xml and parsed into one EsitoRicetta per file.
		/// </summary>
		public List<EsitoRicetta> GetElencoSinteticoStatoInvii(DateTime DataDa, DateTime DataA, string ProtocolloSac, Credenziali cred, ref string PinSmartCard)
		{
            if (cred.Password.ToLower() != "cns_mode")
            {
                if (string.IsNullOrEmpty(cred.Username) || string.IsNullOrEmpty(cred.Password))
                {
                    throw new Exception("Credenziali SOGEI non inserite!");
                }
            }

            // Same widening of equal dates: equal start and end become a one-day range.
            if (DataDa.Equals(DataA))
			{
				DataA = DataA.AddDays(1);
			}

			X509Certificate2 authCert;
			
			string URL_INVIO = millewin.GetOpzione(TipoOpzione.Globale, "mw_acn\\SOGEI_urltest_stato_invii");
			if(string.IsNullOrEmpty( URL_INVIO))
			{
				URL_INVIO = "https://mirsac2.sanita.finanze.it/MediciInReteAuxServicesWeb/services/ElencoSinteticoStatoInvii";
			}

			string enPinCode = MilleUtils.EncryptBase64(GenericUtils.GetCryptoProvider(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI"), "SanitelCF.cer")), cred.Pincode);


			string PROXY_URL = null;
			string PROXY_USER = null;
			string PROXY_PWD = null;
			if (cred.ProxyEnabled)
			{
				PROXY_URL = cred.ProxyServer;
				PROXY_USER = cred.ProxyUsername;
				PROXY_PWD = cred.ProxyPassword;
			}
			
			string payload = "";
			// Besides the query fields, arrayRecordStatoInvii is sent as xsi:nil. The same rule as
			// in the analytic query applies: a protocol, or else dates.
			payload += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
				"<visualizzaElencoStatoInvii xmlns=\"http://elencosinteticostatoinvii.ejb.auxservices.mir.sanita.finanze.it\"><elencoSinteticoStatoInviiDTO xmlns=\"\">" +
				"<pwd xsi:nil=\"true\" /> <username xsi:nil=\"true\" /> <codiceAslUtente xsi:nil=\"true\" /> <codiceRegioneUtente xsi:nil=\"true\" /> <idUtenteRichiedente xsi:nil=\"true\" /> " +
				"<dataFineRange>" + (String.IsNullOrEmpty(ProtocolloSac) ? DataA.ToString("dd/MM/yyyy") : string.Empty) + "</dataFineRange><dataIniRange>" + (string.IsNullOrEmpty(ProtocolloSac) ? DataDa.ToString("dd/MM/yyyy") : string.Empty) + "</dataIniRange>" +
				"<isOperazioneValida xsi:nil=\"true\" /> <listaMessaggi xsi:nil=\"true\" /> <operazione xsi:nil=\"true\" /> " +
                 "<pinCodeIn>" + enPinCode + "</pinCodeIn> " +
				"<protocolloSac" + (string.IsNullOrEmpty(ProtocolloSac) ? " xsi:nil=\"true\"/>" : ">" + ProtocolloSac + "</protocolloSac>") +
				"<arrayRecordStatoInvii xsi:nil=\"true\" /> </elencoSinteticoStatoInviiDTO></visualizzaElencoStatoInvii></s:Body></s:Envelope>";
				
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(payload, "MEF", "StatoInvii", ".xml", false);
			string response = String.Empty;
            try
            {
                if (cred.Password.ToLower() == "cns_mode")
                {
                    Millennium.Security.SmartcardLibrary.SmartcardManager mana = Millennium.Security.SmartcardLibrary.SmartcardManager.GetManager();
                    if (CNS.LettoreSmartCardAssente(mana))
                        throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");

                    if (CNS.SmartCardAssente(mana))
                        throw new Exception("CNS assente o non inserita correttamente.");
                    authCert = CNS.ImpostaCertificatoSogei(millewin.User.CodiceFiscale, ref PinSmartCard);
                    response = HttpSendHelper.SendWithCertificate(URL_INVIO, authCert, PROXY_URL, PROXY_USER, PROXY_PWD, "text/xml; charset=utf-8", "visualizzaElencoStatoInvii", payload, 120000);
                }
                else
                {
                    List<Header> headers = new List<Header>();
                    Header authenticationHeader = new Header();
                    authenticationHeader.Name = "Authorization";
                    string creds = "Basic " + Convert.ToBase64String(new UTF8Encoding().GetBytes(cred.Username + ":" + cred.Password), 0);
                    authenticationHeader.Value = creds;
                    headers.Add(authenticationHeader);
                    
                    response = HttpSendHelper.Send(URL_INVIO, cred.Username, cred.Password, PROXY_URL, PROXY_USER, PROXY_PWD, "text/xml; charset=utf-8", "visualizzaElencoStatoInvii", headers, payload, 120000);
                }
            }
            catch (WebException ex)
            {
                // Same translation of error bodies as in GetEsitoInvii, and a response without a
                // body passes on only the transport message.
                if (ex.Response == null)
                    throw new Exception(ex.Message);

                using (var resp = ex.Response)
                {
                    var httpResponse = (HttpWebResponse)resp;
                    var statusCode = httpResponse.StatusCode;
                    string receiveStream = null;
                    using (Stream stream = resp.GetResponseStream())  
                    {
                        receiveStream = new StreamReader(stream).ReadToEnd();
                    }
                    if (String.IsNullOrEmpty(receiveStream))
                        throw new Exception(ex.Message);

                    if (receiveStream.ToLower().Contains("rejected by policy"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiInvalide, MSG_SERV_AUTHENTICATION_ERROR);
                    }
                    else if (receiveStream.ToLower().Contains("password scaduta"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.PasswordScaduta, MSG_SERV_PASSW_EXPIRED);
                    }
                    else if (receiveStream.ToLower().Contains("utente scaduto"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (receiveStream.ToLower().Contains("utente disabilitato"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.UtenteDisabilitato, MSG_SERV_USER_DISABLED);
                    }
                    else if (receiveStream.ToLower().Contains("credenziali invalide"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }
                    else if (receiveStream.ToLower().Contains("utente non valido"))
                    {
                        throw new ePrescriptionException(ePrescriptionErrorType.CredenzialiNonValide, MSG_SERV_CRED_NOT_VALID);
                    }

                    else if (receiveStream.ToLower().Contains("<faultstring>"))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(receiveStream);
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                        nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
                        if (doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr) != null)
                        {
                            throw new System.Exception(doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/faultstring", nsmgr).InnerXml);
                        }
                    }
                    throw new System.Exception(receiveStream);
                }


            }
            DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "MEF", "StatoInvii", ".xml", false);
			
			XmlDocument lastStato = new XmlDocument();
			lastStato.LoadXml(response);
			// Overwritten on every query. This file is separate from the analytic one, so the last
			// reply of each kind is kept.
			string pathL = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "ElencoStatoInvii.xml");
			lastStato.Save(pathL);

			return ParseElencoSinteticoStatoInviiResponse(response);
		}
		
		/// <summary>
		/// Stored-credential variant that uses only basic authentication. Any failure from Send
		/// propagates unchanged.
		/// </summary>
		public List<EsitoRicetta> GetElencoSinteticoStatoInvii(DateTime DataDa, DateTime DataA, string ProtocolloSac)
		{
			if (DataDa.Equals(DataA))
			{
				DataA = DataA.AddDays(1);
			}
			
			string URL_INVIO = millewin.GetOpzione(TipoOpzione.Globale, "mw_acn\\SOGEI_urltest_stato_invii");

			if(string.IsNullOrEmpty(URL_INVIO))
			{
				URL_INVIO = "https://mirsac2.sanita.finanze.it/MediciInReteAuxServicesWeb/services/ElencoSinteticoStatoInvii";
			}
			RSACryptoServiceProvider CRSA = GenericUtils.GetCryptoProvider(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI"), "SanitelCF.cer"));
			Credenziali cred = cm.GetCredenziali();
			string enPinCode = MilleUtils.EncryptBase64(CRSA, cred.Pincode);
			
			string PROXY_URL = null;
			string PROXY_USER = null;
			string PROXY_PWD = null;
			if (cred.ProxyEnabled)
			{
				PROXY_URL = cred.ProxyServer;
				PROXY_USER = cred.ProxyUsername;
				PROXY_PWD = cred.ProxyPassword;
			}
			
			string payload = "";
			payload += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
				"<visualizzaElencoStatoInvii xmlns=\"http://elencosinteticostatoinvii.ejb.auxservices.mir.sanita.finanze.it\"><elencoSinteticoStatoInviiDTO xmlns=\"\">" +
				"<pwd xsi:nil=\"true\" /> <username xsi:nil=\"true\" /> <codiceAslUtente xsi:nil=\"true\" /> <codiceRegioneUtente xsi:nil=\"true\" /> <idUtenteRichiedente xsi:nil=\"true\" /> " +
				"<dataFineRange>" + (String.IsNullOrEmpty(ProtocolloSac) ? DataA.ToString("dd/MM/yyyy") : string.Empty) + "</dataFineRange><dataIniRange>" + (string.IsNullOrEmpty(ProtocolloSac) ? DataDa.ToString("dd/MM/yyyy") : string.Empty) + "</dataIniRange>" +
				"<isOperazioneValida xsi:nil=\"true\" /> <listaMessaggi xsi:nil=\"true\" /> <operazione xsi:nil=\"true\" /> " +
				"<pinCodeIn>" + enPinCode + "</pinCodeIn> " +
				"<protocolloSac" + (string.IsNullOrEmpty(ProtocolloSac) ? " xsi:nil=\"true\"/>" : ">" + ProtocolloSac + "</protocolloSac>") + 
				"<arrayRecordStatoInvii xsi:nil=\"true\" /> </elencoSinteticoStatoInviiDTO></visualizzaElencoStatoInvii></s:Body></s:Envelope>";
				
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(payload, "MEF", "StatoInvii", ".xml", false);
			List<Header> headers = new List<Header>();
			Header authenticationHeader = new Header();
			authenticationHeader.Name = "Authorization";
			string creds = "Basic " + Convert.ToBase64String(new UTF8Encoding().GetBytes(cred.Username + ":" + cred.Password),0);
			authenticationHeader.Value = creds;
			headers.Add(authenticationHeader);
			
			// The timeout argument is 120000 ms, as in the other queries.
			string response = HttpSendHelper.Send(URL_INVIO, cred.Username, cred.Password, PROXY_URL, PROXY_USER, PROXY_PWD, "text/xml; charset=utf-8", "visualizzaElencoStatoInvii", headers, payload, 120000);
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "MEF", "StatoInvii", ".xml", false);
			
			XmlDocument lastStato = new XmlDocument();
			lastStato.LoadXml(response);
			string pathL = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), "ElencoStatoInvii.xml");
			lastStato.Save(pathL);
			
			return ParseElencoSinteticoStatoInviiResponse(response);
		}

        /// <summary>
        /// Reads the ElencoEsitoRicetteRecord elements from the reply. When there are none, the
        /// descrizioneMessaggio of each MessageObj is joined with newlines and thrown, so an empty
        /// result always arrives as an exception. Each record yields codRicetta, an optional
        /// dataAccoglienza, protocolloSac and one ErroreEsito per child of errori.
        /// </summary>
        private List<EsitoRicetta> ParseElencoAnaliticoEsitoRicetteResponse(string res)
		{
			XmlDocument XDoc = new XmlDocument();
			XDoc.LoadXml(res);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(XDoc.NameTable);
			nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
			nsmgr.AddNamespace("soapenc", "http://schemas.xmlsoap.org/soap/encoding/");
			nsmgr.AddNamespace("p771", "http://elencoanaliticoesitoricette.ejb.auxservices.mir.sanita.finanze.it");
			// Only the response wrapper carries the p771 namespace. The inner elements are
			// unqualified, so their XPath steps have no prefix.
			XmlNodeList nl = XDoc.SelectNodes("//soapenv:Envelope/soapenv:Body/p771:visualizzaElencoStatoRicetteResponse/visualizzaElencoStatoRicetteReturn/listaMessaggi/MessageObj", nsmgr);
			XmlNodeList nlEsiti = XDoc.SelectNodes("//soapenv:Envelope/soapenv:Body/p771:visualizzaElencoStatoRicetteResponse/visualizzaElencoStatoRicetteReturn/elencoEsitoRicetteRecords/ElencoEsitoRicetteRecord", nsmgr);
			
			if (nlEsiti.Count == 0)
			{
				string msg = "";
				foreach (XmlNode nodo in nl)
				{
					msg += nodo.SelectSingleNode("descrizioneMessaggio", nsmgr).InnerText + "\n";
				}
				throw new System.Exception(msg);
			}
			
			List<EsitoRicetta> esiti = new List<EsitoRicetta>();
			foreach (XmlNode nodo in nlEsiti)
			{
				EsitoRicetta EsitoR = new EsitoRicetta();
				EsitoR.Ricetta = nodo.SelectSingleNode("codRicetta", nsmgr).InnerText;
				string dataAcc = nodo.SelectSingleNode("dataAccoglienza", nsmgr).InnerText;
				if (!String.IsNullOrEmpty(dataAcc))
				{
					// Convert.ToDateTime parses the text with the current culture.
					EsitoR.DataAccoglienza = Convert.ToDateTime(dataAcc);
				}
				EsitoR.ProtocolloSac = nodo.SelectSingleNode("protocolloSac", nsmgr).InnerText;
				// The child nodes of errori are enumerated directly, and each one must contain
				// both codice and descrizione.
				foreach (XmlNode nodoErr in nodo.SelectSingleNode("errori", nsmgr))
				{
					ErroreEsito ER = new ErroreEsito();
					ER.Codice = nodoErr.SelectSingleNode("codice").InnerText;
					ER.Descrizione = nodoErr.SelectSingleNode("descrizione").InnerText;
					
					EsitoR.Errori.Add(ER);
				}
				esiti.Add(EsitoR);
			}
			
			return esiti;
		}
		
		/// <summary>
		/// Same structure for the summary reply. Each ElencoStatoInviiRecord gives dataInvio,
		/// stored in DataAccoglienza, protocolloSac and a single ErroreEsito whose Codice is
		/// statoInvio. Codes 1 to 5 get a description; any other code leaves Descrizione unset.
		/// Ricetta stays empty because each record describes a file.
		/// </summary>
		private List<EsitoRicetta> ParseElencoSinteticoStatoInviiResponse(string res)
		{
			XmlDocument XDoc = new XmlDocument();
			XDoc.LoadXml(res);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(XDoc.NameTable);
			nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
			nsmgr.AddNamespace("soapenc", "http://schemas.xmlsoap.org/soap/encoding/");
			nsmgr.AddNamespace("p771", "http://elencosinteticostatoinvii.ejb.auxservices.mir.sanita.finanze.it");
			XmlNodeList nl = XDoc.SelectNodes("//soapenv:Envelope/soapenv:Body/p771:visualizzaElencoStatoInviiResponse/visualizzaElencoStatoInviiReturn/listaMessaggi/MessageObj", nsmgr);
			XmlNodeList nlEsiti = XDoc.SelectNodes("//soapenv:Envelope/soapenv:Body/p771:visualizzaElencoStatoInviiResponse/visualizzaElencoStatoInviiReturn/arrayRecordStatoInvii/ElencoStatoInviiRecord", nsmgr);
			
			if (nlEsiti.Count == 0)
			{
				string msg = "";
				foreach (XmlNode nodo in nl)
				{
					msg += nodo.SelectSingleNode("descrizioneMessaggio", nsmgr).InnerText + "\n";
				}
				throw new System.Exception(msg);
			}
			
			List<EsitoRicetta> esiti = new List<EsitoRicetta>();
			foreach (XmlNode nodo in nlEsiti)
			{
				EsitoRicetta EsitoR = new EsitoRicetta();
				EsitoR.Ricetta = String.Empty;
				string dataInvio = nodo.SelectSingleNode("dataInvio", nsmgr).InnerText;
				if (!String.IsNullOrEmpty(dataInvio))
				{
					EsitoR.DataAccoglienza = Convert.ToDateTime(dataInvio);
				}
				EsitoR.ProtocolloSac = nodo.SelectSingleNode("protocolloSac", nsmgr).InnerText;
				ErroreEsito ER = new ErroreEsito();
				// Codice keeps the raw statoInvio string. For example, "4" is described as a file
				// with discarding errors.
				ER.Codice = nodo.SelectSingleNode("statoInvio", nsmgr).InnerText;
				switch (ER.Codice)
				{
					case "1":
						ER.Descrizione = "File in attesa di elaborazione";
						break;
					case "2":
						ER.Descrizione = "File elaborato correttamente e privo di errori";
						break;
					case "3":
						ER.Descrizione = "File elaborato correttamente con presenza di warning";
						break;
					case "4":
						ER.Descrizione = "File elaborato correttamente con presenza di errori scartanti";
						break;
					case "5":
						ER.Descrizione = "File completamente scartato";
						break;
				}
				EsitoR.Errori.Add(ER);
				
				esiti.Add(EsitoR);
			}
			
			return esiti;
		}

		/// <summary>
		/// Links a barcode to a prescription found through the patient's fiscal code and refuses to
		/// overwrite one already stored. The value is stored as Bar1 + Bar2 with no separator and
		/// read back by splitting at character 5, so only a five-character Bar1 reads back
		/// unchanged. For example, "ABCDE" and "0123456789" return intact, while a four-character
		/// Bar1 would not.
		/// </summary>
		public void SaveScan(string Bar1, string Bar2, string CodiceFiscale, string IdRicetta)
		{
			string idmW = millewin.GetIdPazienteByCodiceFiscale(CodiceFiscale);
			
			string check = millewin.GetExtendedImpegnativa(idmW, IdRicetta, "BAR1BAR2");
			
			if (!string.IsNullOrEmpty(check))
			{
				Barcode bc = new Barcode();
                bc.Bar1 = check.Substring(0, 5);
				bc.Bar2 = check.Substring(5);
				throw new Exception("Impegnativa già associata al barcode " + bc.Bar1 + "/" + bc.Bar2);
			}
			millewin.SetExtendedImpegnativa(idmW, IdRicetta, "BAR1BAR2", Bar1 + Bar2);
		}

		/// <summary>
		/// Lists the prescriptions from GetImpegnativeByPrescriptorId in two kinds. Entries whose
		/// TIPO starts with "2" are labelled "Dematerializzata" with an empty Bar2. Every other
		/// entry needs a 15-character IdAggiuntivo or it is skipped. NonVisPrescrInviate drops all
		/// "2" entries and, as in GetImpegnative, rows that have a protocol. Patient fiscal codes
		/// are cached per IdPaziente for the call.
		/// </summary>
		public List<ImpegnativaMef> GetImpegnativeByPresciptorId(DateTime DataInizio, DateTime DataFine, bool NonVisPrescrInviate, bool SoloPrescrScan)
		{
		
			Dictionary<string,string> dictPazient = new Dictionary<string, string>();
			List<Impegnativa> impeg_ts = millewin.GetImpegnativeByPrescriptorId(DataInizio, DataFine, SoloPrescrScan);
			List<ImpegnativaMef> impeg_mef = new List<ImpegnativaMef>();

			int npresc = 0;
			
			foreach (Impegnativa impeg_t in impeg_ts)
			{
				npresc++;
				
				logger.Debug("prescrizione :   " +  npresc.ToString());
				
				if (!"delete".Equals(impeg_t.Id.ToLower()))
				{
					ImpegnativaMef impeg_m = new ImpegnativaMef();
					impeg_m.Impegnativa = impeg_t;
					impeg_m.Id = impeg_t.Id.StringToHex();
					impeg_m.IdPaziente = impeg_t.IdPazienteMw.IdEsa;

					impeg_m.Data = impeg_t.Data;

					string prot = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "PROTOCOLLO");

					// Entries of this kind bypass the barcode length check, so they are listed
					// even without an IdAggiuntivo.
					if (millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "TIPO").StartsWith("2"))
					{
						if (NonVisPrescrInviate)
						{
							continue;//evita le diagnostiche
						}
						
						//per generare il report delle diagnostiche dematerializzate nel servizio ripetitivo deve comunque leggere questa prescrizione
						impeg_m.Bar1 = "Dematerializzata";
						impeg_m.Bar2 = string.Empty;
					}
					else
					{
						// prima sogei accettava solo 10 caratteri, ora si possono passare 15 con il barcode con l'anno a 4 cifre
						if (string.IsNullOrEmpty( impeg_t.IdAggiuntivo) ||  impeg_t.IdAggiuntivo.Length != 15)
						{
							continue;//prescrizione non scannerizzate
						}
						
						impeg_m.Bar1 = impeg_t.IdAggiuntivo.Substring(0, 5);
						impeg_m.Bar2 = impeg_t.IdAggiuntivo.Substring(5);
					}

					// The protocol is read only for prescriptions with a Commento, as in
					// GetImpegnative.
					if (!string.IsNullOrEmpty(impeg_t.Commento))
					{
						impeg_m.Protocollo = millewin.GetExtendedImpegnativa(impeg_t.IdPazienteMw, impeg_t.Id, "XDIMP");
					}

					if (!NonVisPrescrInviate || string.IsNullOrEmpty(impeg_m.Protocollo))
					{
						// The patient lookup only runs for rows that are kept, and at most once
						// per patient id within the call.
						if(!dictPazient.ContainsKey(impeg_m.IdPaziente))
                        {
							Paziente paziente = millewin.GetPazientePerFlussi(impeg_m.IdPaziente);
							dictPazient.Add(impeg_m.IdPaziente, paziente.CodiceFiscale);
						}
						impeg_m.CfPaziente= dictPazient[impeg_m.IdPaziente];
                        impeg_mef.Add(impeg_m);
					}
				}
			}

			return impeg_mef;
		}
		
		/// <summary>
		/// Checks a username, password and PIN by sending an analytic query for protocol "1" with
		/// empty dates. Transport and authentication failures surface as exceptions from
		/// HttpSendHelper.Send. A reply message mentioning "pincode", in any case, throws with the
		/// messages gathered so far. Otherwise the method returns true, so the outcome is either
		/// true or an exception.
		/// </summary>
		public bool VerificaCredenziali(string userName, string password, string pinCode, bool proxyEnabled, string proxyServer, string proxyUserName, string proxyPassword)
		{
			string URL_INVIO = millewin.GetOpzione(TipoOpzione.Globale, "mw_acn\\SOGEI_urltest_riepilogo_invio");

			if(string.IsNullOrEmpty(URL_INVIO))
			{
				URL_INVIO = "https://mirsac2.sanita.finanze.it/MediciInReteAuxServicesWeb/services/ElencoAnaliticoEsitoRicette";
			}
			
		
			// The pinCode argument, not the stored credentials, is encrypted into pinCodeIn.
			string enPinCode = MilleUtils.EncryptBase64(GenericUtils.GetCryptoProvider(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI"), "SanitelCF.cer")), pinCode);
			
			string PROXY_URL = null;
			string PROXY_USER = null;
			string PROXY_PWD = null;
			if (proxyEnabled)
			{
				PROXY_URL = proxyServer;
				PROXY_USER = proxyUserName;
				PROXY_PWD = proxyPassword;
			}
			
			string payload = "";
			payload += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
				"<soapenv:Body><visualizzaElencoStatoRicette xmlns=\"http://elencoanaliticoesitoricette.ejb.auxservices.mir.sanita.finanze.it\"><elencoAnaliticoEsitoRicetteDTO xmlns=\"\">" +
				"<pwd xsi:nil=\"true\"/><username xsi:nil=\"true\"/><codiceAslUtente xsi:nil=\"true\"/><codiceRegioneUtente xsi:nil=\"true\"/><idUtenteRichiedente xsi:nil=\"true\"/>" +
				"<elencoEsitoRicetteRecords xsi:nil=\"true\"/>" +
				"<dataFineRange></dataFineRange><dataIniRange></dataIniRange>" +
				"<isOperazioneValida xsi:nil=\"true\"/><listaMessaggi xsi:nil=\"true\"/><operazione xsi:nil=\"true\"/>" +
				"<pinCodeIn>" + enPinCode + "</pinCodeIn>" +
				"<protocolloSac>1</protocolloSac></elencoAnaliticoEsitoRicetteDTO>" +
				"</visualizzaElencoStatoRicette></soapenv:Body></soapenv:Envelope>";
				
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(payload, "MEF", "VerificaCredenziali", ".xml", false);
			List<Header> headers = new List<Header>();
			Header authenticationHeader = new Header();
			authenticationHeader.Name = "Authorization";
			string creds = "Basic " + Convert.ToBase64String(new UTF8Encoding().GetBytes(userName + ":" + password),0);
			authenticationHeader.Value = creds;
			headers.Add(authenticationHeader);
			
			// The userName and password arguments authenticate the request, and the stored
			// credentials are not read.
			string response = HttpSendHelper.Send(URL_INVIO, userName, password, PROXY_URL, PROXY_USER, PROXY_PWD, "text/xml; charset=utf-8", "visualizzaElencoStatoRicette", headers, payload, 120000);
			DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response, "MEF", "VerificaCredenziali", ".xml", false);

			XmlDocument XDoc = new XmlDocument();
			XDoc.LoadXml(response);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(XDoc.NameTable);
			nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
			nsmgr.AddNamespace("soapenc", "http://schemas.xmlsoap.org/soap/encoding/");
			nsmgr.AddNamespace("p771", "http://elencoanaliticoesitoricette.ejb.auxservices.mir.sanita.finanze.it");
			XmlNodeList nl = XDoc.SelectNodes("//soapenv:Envelope/soapenv:Body/p771:visualizzaElencoStatoRicetteResponse/visualizzaElencoStatoRicetteReturn/listaMessaggi/MessageObj", nsmgr);
			
			string msg = "";
			foreach (XmlNode nodo in nl)
			{
				msg += nodo.SelectSingleNode("descrizioneMessaggio", nsmgr).InnerText + "\n";
				// The check runs on the accumulated text after each message, so the method throws
				// at the first message that mentions the PIN, and the earlier messages are
				// included in the text.
				if (msg.ToLower().Contains("pincode"))
				{
					throw new System.Exception(msg);
				}
			}
			
			return true;
		}
	}
}
