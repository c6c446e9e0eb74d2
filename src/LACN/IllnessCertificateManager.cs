/*
 * Sends, corrects, cancels and lists INPS illness certificates through the IllnessCertificate
 * library, and stores each sent one in Millewin with its receipt file attached. SendAndSave and
 * GetCertificateList follow one sequence: refuse when the stored credentials are locked, load a
 * certificate resource and the debug option, read the office credentials, and, when the password
 * is the marker cns_mode, require a reader and a card and take an authentication certificate from
 * the store. The chosen certificate is remembered per operator fiscal code in a small file, and
 * setPinForm asks for the card PIN, counting tries on the instance. SendAndSave then hands the
 * written file to SaveCertificate.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Beans;
using Millennium.Millewin.Contract;
using Millennium.Security;
using Millennium.Security.SmartcardLibrary;
using Millennium.Security.SmartcardLibrary.CardEntry;
using log4net;
using Utility;
using IllnessCertificate;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using DAO.Millewin;
using DAO;

namespace LACN
{
    public class IllnessCertificateManager : System.IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(IllnessCertificateManager));
        private IMillewin millewin;
        /// <summary>
        /// Static, so shared by every instance; each send or list call sets it to null first, so
        /// calls not in CNS mode pass null as the client certificate.
        /// </summary>
        static X509Certificate2 authCert;

        /// <summary>
        /// Gestore credenziali
        /// </summary>
        CredenzialiManager cm;

        /// <summary>
        /// Gestore Smartcard
        /// </summary>
        SmartcardManager scm;



        /// <summary>
        /// Counts wrong PIN entries across calls on this instance; a PIN the card accepts sets it
        /// back to 1.
        /// </summary>
        int tentativoPin = 1;


        public IllnessCertificateManager(IMillewin value)
        {
            millewin = value;
            cm = new CredenzialiManager(millewin);
            // scm is still null when the constructor runs, so it is always taken from
            // SmartcardManager.GetManager() here.
            if (scm == null) scm = SmartcardManager.GetManager();


        }


        /// <summary>
        /// Returns the temp path written and attached: a PDF for Invio and Rettifica, a text file
        /// for Annullamento, an empty string for any other TipoInvio. PinSmartCard is passed by
        /// value, so a PIN typed during this call does not reach the caller.
        /// </summary>
        public string SendAndSave(string IdPaziente, IllnessCertificateData Data, TipoInvio TI, bool SoloCopiaLavoratore, string PinSmartCard)
        {


            //Credenziali e azienda AUSL per i quali sta effettuando l'invio
            if (cm.CredenzialiTSLocked())
            {
                throw new Exception("Servizi di invio bloccati perchè le credenziali dell'utente non sono valide.\nControllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
            }


            IllnessCertificate.IllnessCertificate IC = new IllnessCertificate.IllnessCertificate();

            //Nome directory contenente il certificato dell'AGID
            string certificatePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
            X509Certificate2 agidCert = ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer");

            //Modalita' debug
            bool debugMode = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.CAR, "debug"), false);

            // With the debug option on, the library gets the SOGEI folder under the application
            // base directory as log path; otherwise an empty path.
            string logPath = debugMode ? certificatePath : "";

            //Credenziali office
            Credenziali cred = cm.GetCredenziali();

            authCert = null;

            // Lower-casing matches the marker in any letter case; the reader is checked before the
            // card so the two failures give different messages.
            if (cred.Password.ToLower() == "cns_mode")
            {
                if (LettoreSmartCardAssente())
                {
                    throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                }

                if (SmartCardAssente())
                {
                    throw new Exception("CNS assente o non inserita correttamente.");
                }
                authCert = ImpostaCertificato(((Beans.User)Millennium.Millewin.Contract.Globals.User).CodiceFiscale, ref PinSmartCard);

            }

            Data.Medico.PinCode = cred.Pincode;

            //Url di test
            string sendUrl = millewin.GetOpzione(TipoOpzione.CAR, "mw_acn\\SOGEI_urltest_certmalattia");
            // An empty option selects the production service endpoint and a configured value is
            // trimmed; the correction and cancellation endpoints below follow the same rule.
            sendUrl = (sendUrl == string.Empty) ?
                ("https://mirservice.sanita.finanze.it/TrasmissioneCertificatiWeb/services/InvioCertificato") :
                (sendUrl.Trim());

            string sendRetifUrl = millewin.GetOpzione(TipoOpzione.CAR, "mw_acn\\SOGEI_urltest_certmalattia_rettifica");
            sendRetifUrl = (sendRetifUrl == string.Empty) ?
                ("https://mirservice.sanita.finanze.it/TrasmissioneCertificatiWeb/services/RettificaCertificato") :
                (sendRetifUrl.Trim());

            string sendAnnullaUrl = millewin.GetOpzione(TipoOpzione.CAR, "mw_acn\\SOGEI_urltest_certmalattia_annulla");
            sendAnnullaUrl = (sendAnnullaUrl == string.Empty) ?
                ("https://mirservice.sanita.finanze.it/TrasmissioneCertificatiWeb/services/AnnullamentoCertificato") :
                (sendAnnullaUrl.Trim());
            
            //File del PDF restituito oppure file di testo
            string certificatoTmpPath = "";

            try
            {

                string tmpPath = Path.GetTempPath();

                // All three endpoints, the credentials, the proxy settings and authCert are passed
                // whatever TI is; the returned receiptPath is later handed to Print.
                string receiptPath = IC.SendMgr(Data, TI, SoloCopiaLavoratore, cred.Username, cred.Password, cred.Pincode, cred.ProxyEnabled, cred.ProxyServer,
                                                                            cred.ProxyUsername, cred.ProxyPassword, sendUrl, sendRetifUrl, sendAnnullaUrl, agidCert, debugMode, logPath, authCert);


                // Example: with IdCertificato 123, an Invio or Rettifica becomes
                // certificato123.pdf in the user temp folder and an Annullamento becomes
                // ann_certificato123.txt.
                switch (TI)
                {
                    case TipoInvio.Invio:
                        certificatoTmpPath = Path.Combine(tmpPath, "certificato" + IC.IdCertificato + ".pdf");
                        break;
                    case TipoInvio.Rettifica:
                        certificatoTmpPath = Path.Combine(tmpPath, "certificato" + IC.IdCertificato + ".pdf");
                        break;
                    case TipoInvio.Annullamento:
                        certificatoTmpPath = Path.Combine(tmpPath, "ann_certificato" + IC.IdCertificato + ".txt");
                        break;
                    default:
                        break;
                }

                IC.Print(receiptPath, certificatoTmpPath);

                SaveCertificate(certificatoTmpPath, Data, IdPaziente, TI);
            }
            catch (IllnessCertificateException ex)
            {
                // Only IllnessCertificateException is logged, with its stack trace, before being
                // thrown again; other exceptions leave the method unlogged.
                logger.Error(ex.StackTrace);
                throw ex;
            }

            return (certificatoTmpPath);
        }

        /// <summary>
        /// Records one certificate through InserisciCertificatoConAllegato with filename as
        /// attachment. For Annullamento the stored id is the receipt's IdAnnullamento, the date is
        /// today, and start date, day count and diagnosis are null.
        /// </summary>
        public void SaveCertificate(string filename, IllnessCertificateData Data, string IdPaziente, TipoInvio TI)
        {
            string strTiporeferto = string.Empty;
            switch (TI)
            {
                case TipoInvio.Invio:
                    strTiporeferto = "INPS_" + Data.Receipt.IdCertificato;
                    break;
                case TipoInvio.Rettifica:
                    strTiporeferto = "INPS_" + Data.Receipt.IdCertificato + "_RETTIF";
                    break;
                case TipoInvio.Annullamento:
                    strTiporeferto = "INPS_" + Data.Receipt.IdCertificato + "_ANNULL";
                    break;
                default:
                    break;
            }

            // The report type is cut to 24 characters: with a 12-character id, INPS_ plus id plus
            // _RETTIF is exactly 24 and kept whole, while a longer id loses characters from the
            // end. Any other TipoInvio leaves an empty type.
            if (strTiporeferto.Length > 24) strTiporeferto = strTiporeferto.Substring(0, 24);


            string strIdCertificato = (TI == IllnessCertificate.TipoInvio.Annullamento ? Data.Receipt.IdAnnullamento : Data.Receipt.IdCertificato);
            string strTesto = "Certificato Malattia INPS " + strIdCertificato;
            string strAllegato = filename;
            DateTime datacertificato = (TI == IllnessCertificate.TipoInvio.Annullamento ? DateTime.Today : Data.DataRilascio);
            if (TI != IllnessCertificate.TipoInvio.Annullamento)
            {
                // For SOLO_EVENTO certificates the release date serves as start date instead of
                // DataInizio.
                DateTime datainizio = (Data.TipoCertificato == IllnessCertificate.TipoCertificato.SOLO_EVENTO ? Data.DataRilascio : Data.DataInizio);
                TimeSpan diffdate = Data.DataFine - datainizio;
                // Counts days inclusively: DataInizio on the 10th and DataFine on the 12th, both
                // at midnight, give TotalDays 2 and giorni 3. Convert.ToInt32 rounds a fractional
                // day count to the nearest whole number.
                int giorni = Convert.ToInt32(diffdate.TotalDays)+ 1;
                millewin.InserisciCertificatoConAllegato(IdPaziente, strTiporeferto, strIdCertificato, strTesto, strAllegato, datacertificato, datainizio, giorni, Data.CodiceDiagnosi);
            }
            else
            {
                millewin.InserisciCertificatoConAllegato(IdPaziente, strTiporeferto, strIdCertificato, strTesto, strAllegato, datacertificato, null, null, null);
            }
        }

        /// <summary>
        /// Returns the certificates the library lists for the patient's fiscal code between dataDa
        /// and dataA. PinSmartCard is by reference, so a PIN obtained here, or the ULTIMO_TENTATIVO
        /// marker, reaches the caller and suppresses the prompt on the next call.
        /// </summary>
        public List<IllnessCertificateData> GetCertificateList(Paziente paziente, DateTime dataDa, DateTime dataA, ref string PinSmartCard)
        {

            //Credenziali e azienda AUSL per i quali sta effettuando l'invio
            if (cm.CredenzialiTSLocked())
            {
                throw new Exception("Servizi di invio bloccati perchè le credenziali dell'utente non sono valide.\nControllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
            }


            IllnessCertificate.IllnessCertificate IC = new IllnessCertificate.IllnessCertificate();

            //Nome directory contenente il certificato dell'AGID
            string certificatePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
            X509Certificate2 agidCert = ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer");

            //Modalita' debug(verbose)
            bool debugMode = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.CAR, "debug"), false);

            string logPath = debugMode ? certificatePath : "";

            //Leggo le credenziali office
            Credenziali cred = cm.GetCredenziali();

            //Url di test
            string sendUrl = millewin.GetOpzione(TipoOpzione.CAR, "mw_acn\\SOGEI_urltest_certmalattia_lista");
            // An empty option selects the production list endpoint; unlike the send endpoints, a
            // configured value is used without trimming.
            sendUrl = (sendUrl == string.Empty) ?
                ("https://mirservice.sanita.finanze.it/TrasmissioneCertificatiWeb/services/ListaCertificati") :
                (sendUrl);

            IllnessCertificate.Medico medico = new IllnessCertificate.Medico();
            medico.PinCode = cred.Pincode;
            medico.CodiceRegione = ((Beans.User)Millennium.Millewin.Contract.Globals.User).CodiceRegione;
            medico.CodiceAsl = ((Beans.User)Millennium.Millewin.Contract.Globals.User).CodiceAsl;
            medico.CodiceFiscale = ((Beans.User)Millennium.Millewin.Contract.Globals.User).CodiceFiscale;
        



            authCert = null;

            if (cred.Password.ToLower()== "cns_mode")
            {
                if (LettoreSmartCardAssente())
                {
                    throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                }

                if (SmartCardAssente())
                {
                    throw new Exception("CNS assente o non inserita correttamente.");
                }

                authCert = ImpostaCertificato(medico.CodiceFiscale, ref PinSmartCard);
            
            }

            List<IllnessCertificateData> listaRitorno = IC.ListaCertificati(agidCert, debugMode, logPath, sendUrl, cred.Username,
                                                                         cred.Password, cred.ProxyEnabled, cred.ProxyServer, cred.ProxyUsername,
                                                                         cred.ProxyPassword, medico, paziente.CodiceFiscale, dataDa, dataA, authCert);

            return listaRitorno;
        }

        /// <summary>
        /// Verifica se la smartcard è inserita.
        /// </summary>
        /// <returns>True se nessuna smartcard risulta inserita</returns>
        public bool SmartCardAssente()
        {
            bool risControllo = false;

            if (!scm.isAnySmartCardInserted()) risControllo = true;                 
            

            return (risControllo);
        }

        /// <summary>
        /// Verifica se sono presenti lettori Smartcard  configurati.
        /// </summary>
        /// <returns>True se non è presente alcun lettore</returns>
        public bool LettoreSmartCardAssente()
        {

            //Prima controllo se c'è almeno un lettore.
            if (scm.ListReaders().Count == 0)
                return true;


            return false;
        }


        /// <summary>
        /// Returns the store certificate whose serial number is cached in SOGEI\CNS_CERT\&lt;fiscal
        /// code&gt;_aut.tmp, a path relative to the process's current directory. When the file is
        /// missing, the user picks a certificate through CertificateManager.GetCertificateWithGui
        /// and its SerialNumber is written there, so later calls skip the choice.
        /// </summary>
        private X509Certificate2 ImpostaCertificato(string codiceFiscaleOperatore, ref string pinSmartCard)
        {            
            X509Certificate2 c;

            string ThumbPrint = string.Empty;

            var fi = new FileInfo(@"SOGEI\CNS_CERT\" + codiceFiscaleOperatore + @"_aut.tmp");

            if (fi.Exists == false)
            {
                
                X509Certificate2 CertificatodigitaleNormatoConSmartCard = CertificateManager.GetCertificateWithGui(null);

                //creo la directory che non devo eliminare perchè qui ci sono anche i certificati digitali per le altre regioni.
                Directory.CreateDirectory(@"SOGEI\CNS_CERT\");

                //Se il file non esiste lo creo.
                File.WriteAllText(@"SOGEI\CNS_CERT\" + codiceFiscaleOperatore + @"_aut.tmp", CertificatodigitaleNormatoConSmartCard.SerialNumber);
            }



            //Leggo il numero seriale.
            try
            {
                // A read failure is swallowed and leaves ThumbPrint empty for the store lookup.
                ThumbPrint = System.IO.File.ReadAllText(@"SOGEI\CNS_CERT\" + codiceFiscaleOperatore + @"_aut.tmp");
            }
            catch (Exception)
            {}


            // Find certificate in store:
            c = ManagerProxy.getInstance().CertManager.getResourceFromStore(ThumbPrint);

            //Se l'operatore ha inserito già il pin per un certificato non viene richiesto nuovamente.
            if (string.IsNullOrEmpty(pinSmartCard))
            {
                // A value already in pinSmartCard skips the dialog; setPinForm may also return an
                // empty string or ULTIMO_TENTATIVO, which is stored as is.
                pinSmartCard = setPinForm(c, codiceFiscaleOperatore);
            }

            return c;
        }

        /// <summary>
        /// Shows frmPIN and tries the typed PIN on the certificate's private key. Returns the PIN
        /// when accepted; an empty string when the dialog is cancelled, the PIN is empty, or the
        /// error does not mention PIN; ULTIMO_TENTATIVO after the last wrong try.
        /// </summary>
        private string setPinForm(X509Certificate2 CertificatoDiAutenticazione, string codiceFiscaleOperatore)
        {
            string pinsmartcardAutenticazione = string.Empty;

            //Richiedo il PIN della smartcard per l'autenticazione al server TS
            var f = new frmPIN();
            if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                pinsmartcardAutenticazione = f.PIN;
            }
            f.Dispose();



            if (!string.IsNullOrEmpty(pinsmartcardAutenticazione))
            {
                try
                {
                    X509Certificate2Extension.SetPinForPrivateKey(CertificatoDiAutenticazione, pinsmartcardAutenticazione);
                    tentativoPin = 1;

                    return (pinsmartcardAutenticazione);
                }
                catch (Exception e)
                {
                    // Only an exception whose message contains PIN, in any letter case, counts as
                    // a wrong PIN.
                    if (e.Message.ToUpper().Contains("PIN"))
                    {
                        tentativoPin = tentativoPin + 1;

                        MessageBox.Show("PIN errato. Tentativo " + tentativoPin.ToString() + "  di 3.", "PIN ERRATO");


                        // From a fresh instance, the first wrong PIN raises the count to 2 and
                        // asks again; the second raises it to 3 and falls through. The count is
                        // not reset on that path, so a later wrong PIN on this instance falls
                        // through at once.
                        if (tentativoPin < 3)
                        {

                            pinsmartcardAutenticazione = setPinForm(CertificatoDiAutenticazione, codiceFiscaleOperatore);

                            return (pinsmartcardAutenticazione);
                        }

                        // Deleting the cache file makes the next ImpostaCertificato ask again
                        // which certificate to use.
                        System.IO.File.Delete(@"SOGEI\CNS_CERT\" + codiceFiscaleOperatore + @"_aut.tmp");

                        MessageBox.Show("PIN errato. L'ultimo tentativo verrà gestito direttamente dal software della SmartCard.");

                        return ("ULTIMO_TENTATIVO");
                    }

                    return string.Empty;
                }
            }
            else
            {
                return string.Empty;
            }


        }

        #region Members of IDisposable



        public void Dispose()
        {
        }

        #endregion
    }
}
