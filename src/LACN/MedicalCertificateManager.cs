/*
 * Sends sick-leave certificates and fetches earlier ones through a MedicalCertificate client,
 * choosing per call between username/password credentials, a smart-card certificate and a
 * certificate loaded from a PKCS#12 file. The public entry points SendAndSave, GetCertificateList
 * and GetCertificato read the logged-in user from Globals.User, refuse to go on when the stored
 * credentials are locked, and read the debug flag and service URL from Millewin options. They then
 * delegate to ComposeCertificate, RetrieveCertificateList or GetCertificate, which pick the client
 * certificate, load the SanitelCF certificate and call MedicalCertificate. Region code "060" gets
 * its own URL option, a "cns_mode" password default and skips the username/password check.
 * PerDebug appends timestamped lines to a log file under TEMP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

using System.Web.Services.Protocols;
using Utility;

using DAO;
using Beans;
using DAO.Millewin;

using Millennium.Security.SmartcardLibrary;
using IllnessCertificate;
using Millennium.Millewin.Contract;

namespace LACN
{
    /// <summary>
    /// Only the constructor taking IMillewin sets millewin and cm, which the three entry points
    /// need; an instance built without it can only use the methods that receive credentials and URL
    /// as arguments.
    /// </summary>
    public class MedicalCertificateManager: IDisposable
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(MedicalCertificateManager));

        /// <summary>
        /// Source of the generic options read by the entry points, such as the debug flag and the
        /// service URLs.
        /// </summary>
        private Millennium.Millewin.Contract.IMillewin millewin;
        // Certificato client usato per utenti senza smart card (basato su fiscalcode)
        private static X509Certificate2 authCert = null;
        /// <summary>
        /// Supplies the Credenziali and the locked-credentials check; built from millewin in the
        /// second constructor.
        /// </summary>
        private CredenzialiManager cm = null;
        // Istanza di SmartcardManager
        private SmartcardManager scm = null;

        /// <summary>
        /// Leaves millewin and cm null, so SendAndSave, GetCertificateList and GetCertificato would
        /// fail on this instance.
        /// </summary>
        public MedicalCertificateManager()
        {
            // Istanza di SmartcardManager
            this.scm = null;
            this.millewin = null;
        }

        /// <summary>
        /// The smart-card manager is not created here but on first use by a method that needs the
        /// card.
        /// </summary>
        public MedicalCertificateManager(Millennium.Millewin.Contract.IMillewin value)
        {
            this.millewin = value;
            this.cm = new CredenzialiManager(this.millewin);
        }


        /// <summary>
        /// Sends one certificate and returns the id that MedicalCertificate assigns after SendMgr.
        /// It throws plain Exceptions when credentials are missing, when the certificate file
        /// cannot be loaded, or when the card reader or card is not found.
        /// </summary>
        public string ComposeCertificate(Credenziali cred, IllnessCertificate.IllnessCertificateData Data, TipoInvio TI, bool SoloCopiaLavoratore, bool debug, string url, bool IsSostitutoCensitoAsl, ref string PinSmartCard)
        {
            //controllo per alcune regioni (es. fvg) non necessario
            if (!"060".Equals(Data.Medico.CodiceRegione))
            {
                // For region 060 the username/password check is skipped entirely.
                CheckCredenzialiAndThrowException(cred, IsSostitutoCensitoAsl);
            }

            // authCert is static, so it is cleared first; otherwise a certificate chosen by an
            // earlier call, even from another instance, would be passed to SendMgr when this call
            // selects none.
            authCert = null;
            // The client-certificate branch runs when the password is the "cns_mode" marker (any
            // letter case) or the region is 060; a null Password throws here.
            if (cred.Password.ToLower() == "cns_mode" || "060".Equals(Data.Medico.CodiceRegione))
            {
                // Verifica se l'utente è senza smart card (utilizzo static method)
                if (this.scm == null)
                {
                    // Created lazily and then kept for later calls on this instance.
                    this.scm = SmartcardManager.GetManager();
                }

                // Reads the nation-level setting, unlike RetrieveCertificateList, which reads it
                // per region; here a "YES" value selects the file-based certificate for any user
                // who reached this branch, not only region 060.
                string senzaSmartcardFVG = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "FVG_accedi_senza_smartcard");
                if (!String.IsNullOrEmpty(senzaSmartcardFVG) && senzaSmartcardFVG.ToUpper().Equals("YES"))
                {
                    try
                    {
                        // percorso del certificato situato in cert -> FVG -> [CF utente].p12
                        string path = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cert"), "FVG"), Data.Medico.CodiceFiscale + ".p12");

                        // recupero password
                        string passCert = File.ReadAllText(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cert"), "FVG"), Data.Medico.CodiceFiscale + ".pass"));
                        // An empty password file makes the code fall back to a built-in default
                        // password.
                        if (String.IsNullOrEmpty(passCert))
                        {
                            passCert = "testpassword";
                        }

                        // Loads the PKCS#12 file with its private key; a missing file or a wrong
                        // password makes this throw.
                        authCert = new X509Certificate2(path, passCert);
                    }
                    catch (Exception)
                    {
                        // Any failure in the block, whether a missing .p12 or .pass file or a bad
                        // password, is replaced by this one message and the original exception is
                        // dropped.
                        throw new Exception("Non è stato selezionato un certificato valido, non sarà possibile accedere ai servizi." + Environment.NewLine + "Riavviare Millewin e selezionare un certificato valido");
                    }
                }
                else
                {
                    //cerca il lettore delle smart card
                    if (CNS.LettoreSmartCardAssente(this.scm))
                    {
                        // The reader is checked before the card, so a missing reader is reported
                        // even when no card could be present.
                        throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                    }

                    //cerca la smartcard
                    if (CNS.SmartCardAssente(this.scm))
                    {
                        throw new Exception("CNS assente o non inserita correttamente.");
                    }

                    //ricerca il certificato all'interno della smartcard connessa
                    authCert = CNS.ImpostaCertificatoSogei(Data.Medico.CodiceFiscale, ref PinSmartCard);
                }
            }

            // The client is configured from the doctor's region code.
            MedicalCertificate mr = new MedicalCertificate(Data.Medico.CodiceRegione);
            string certPath;                                    
            X509Certificate2 sanitelCert;                        
            string debugFile;                                    

            certPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
            // The SanitelCF certificate is passed to the client with every request; here and in
            // the other two methods it comes from the same nation-level resource.
            sanitelCert = ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer");
            // When debug is on the client gets the SOGEI folder under the application directory;
            // otherwise it gets an empty string.
            debugFile = debug ? certPath : "";

            //La smartcard del medico
            Data.Medico.PinCode = cred.Pincode;
            if ("060".Equals(Data.Medico.CodiceRegione))
            {
                // For region 060 the doctor's PIN is blanked, but cred.Pincode is still passed as
                // a separate argument to SendMgr below.
                Data.Medico.PinCode = "";
            }

            // SendMgr receives both the credentials and authCert, which may be null; IdCertificato
            // is read only after it returns.
            mr.SendMgr(Data, TI, SoloCopiaLavoratore, cred.Username, cred.Password, cred.Pincode, cred.ProxyEnabled, cred.ProxyServer, cred.ProxyUsername, cred.ProxyPassword, url, sanitelCert, debug, debugFile, authCert);
            return mr.IdCertificato;
        }

        /// <summary>
        /// Sends the certificate, writes the printable text to a file in the temp folder and
        /// returns that file's path.
        /// </summary>
        public string SendAndSave(string IdPaziente, IllnessCertificateData Data, TipoInvio TI, bool SoloCopiaLavoratore, ref string PinSmartCard)
        {
            // The lock check uses the logged-in user's region, while the URL choice below uses the
            // region in Data.Medico.
            if (!"060".Equals(((Beans.User)Globals.User).CodiceRegione))
            {
                //ENAV-131137 condizione per FVG resa valida solo per regioni diverse dal FVG
                if (cm.CredenzialiTSLocked())
                    throw new Exception("Servizi di invio bloccati perchè le credenziali dell'utente non sono valide.\nControllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
            }

            //NB: si assume che se MW è abilitato per le Smart Card, lo sia anche nelle impostazioni del modulo INPS
            bool debug = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Generiche, "debug"), false);

            // For region 060 false is passed to GetCredenziali, and true for every other region.
            Credenziali cred = cm.GetCredenziali(!"060".Equals(((Beans.User)Globals.User).CodiceRegione));

            //URL delle INPS di test e produzione
            string url = millewin.GetOpzione(TipoOpzione.Generiche, "mw_acn\\SOGEI_urltest_CertificatiMedici");

            // Region 060 reads its own URL option; an empty password is turned into "cns_mode",
            // which sends ComposeCertificate down the client-certificate path.
            if ("060".Equals(Data.Medico.CodiceRegione))
            {
                if (string.IsNullOrEmpty(cred.Password))
                {
                    cred.Password = "cns_mode";
                }
                url = millewin.GetOpzione(TipoOpzione.Generiche, "mw_acn\\SOGEI_urltest_CertificatiMedici_FVG");
                // An empty option falls back to a built-in endpoint; a set value is trimmed of
                // surrounding spaces.
                url = string.IsNullOrEmpty(url) ? "https://esb.sanita.fvg.it/services/certificatimedici" : url.Trim();
            }
            else
            {
                // Same fallback rule as above, with the national endpoint.
                url = string.IsNullOrEmpty(url) ? "https://certservice.sanita.finanze.it/CertServiceWeb/CertificatiMedici" : url.Trim();
            }

            logger.Debug("URL per certificati INPS: " + url);


            //Nome ritornato
            string outputFilename = "";

            // Only IllnessCertificateException is caught and logged; any other exception
            // propagates to the caller without logging here.
            try
            {
                string certificatePath = System.IO.Path.GetTempPath();
                //nel caso di errori restituisce eccezioni
                string idCertificato = ComposeCertificate(cred, Data, TI, SoloCopiaLavoratore, debug, url, ((Beans.User)Globals.User).IsSostitutoCensitoAsl, ref PinSmartCard);

                // Both print modes give a .pdf name and the list mode a .txt name: id "123" with
                // Stampa gives "certificato123.pdf" in the temp folder. Any other TipoInvio leaves
                // the name empty, and the StreamWriter below then throws ArgumentException.
                switch (TI)
                {
                    case TipoInvio.Stampa:
                        outputFilename = Path.Combine(certificatePath, "certificato" + idCertificato + ".pdf");
                        break;
                    case TipoInvio.StampaCopia:
                        outputFilename = Path.Combine(certificatePath, "certificato" + idCertificato + ".pdf");
                        break;
                    case TipoInvio.StampaElenco:
                        outputFilename = Path.Combine(certificatePath, "ann_certificato" + idCertificato + ".txt");
                        break;
                }

                // The printable text is built from Data, not from anything the service returned.
                string DatiCertificato = MedicalCertificate.GetCertificateToPrint(Data, TI, SoloCopiaLavoratore);

                // An existing file with the same name is overwritten, and the text is written in
                // the system's default ANSI code page.
                using (System.IO.StreamWriter ws = new System.IO.StreamWriter(outputFilename, false, System.Text.Encoding.Default))
                {
                    ws.Write(DatiCertificato);
                }
            }
            catch (IllnessCertificateException ex)
            {
                // Logged here and rethrown so the calling form can show the message.
                logger.Error(ex);
                //rilancio eccezione per essere gestita nel form
                throw ex;
            }

            return outputFilename;
        }

        /// <summary>
        /// Lists certificates for a patient's tax code between dataDa and dataA, picking the client
        /// certificate like ComposeCertificate does but with the branches nested the other way.
        /// </summary>
        public List<IllnessCertificateData> RetrieveCertificateList(Credenziali cred, Medico medico, string url, string cfPaziente, DateTime dataDa, DateTime dataA, bool debug, bool IsSostitutoCensitoAsl, ref string PinSmartCard)
        {
            //controllo per alcune regioni (es. fvg) non necessario
            if (!"060".Equals(medico.CodiceRegione))
            {
                CheckCredenzialiAndThrowException(cred, IsSostitutoCensitoAsl);
            }

            authCert = null;
            // Unlike ComposeCertificate, this reads the setting for the doctor's region.
            string senzaSmartcardFVG = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "FVG_accedi_senza_smartcard", medico.CodiceRegione);

            // The file-based certificate is used only when the setting is "YES" and the region is
            // 060; otherwise the smart card is used for "cns_mode" or region 060, and no client
            // certificate is used in every other case.
            if (!String.IsNullOrEmpty(senzaSmartcardFVG) && senzaSmartcardFVG.ToUpper().Equals("YES") && "060".Equals(medico.CodiceRegione))
            {
                try
                {
                    // percorso del certificato situato in cert -> FVG -> [CF utente].p12
                    string path = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cert"), "FVG"), medico.CodiceFiscale + ".p12");

                    // recupera la password per i certificati di autenticazione
                    string passCert = File.ReadAllText(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cert"), "FVG"), medico.CodiceFiscale + ".pass"));
                    if (String.IsNullOrEmpty(passCert))
                    {
                        passCert = "testpassword";
                    }
                    authCert = new X509Certificate2(path, passCert);
                }
                catch (Exception)
                {
                    throw new Exception("Non è stato selezionato un certificato valido, non sarà possibile accedere ai servizi." + Environment.NewLine + "Riavviare Millewin e selezionare un certificato valido");
                }
            }
            else
            {
                // With region 060 and the setting not "YES", the smart card becomes mandatory.
                if (cred.Password.ToLower() == "cns_mode" || "060".Equals(medico.CodiceRegione))
                {
                    if (this.scm == null)
                    {
                        this.scm = SmartcardManager.GetManager();
                    }

                    //cerca il lettore delle smart card
                    if (CNS.LettoreSmartCardAssente(this.scm))
                    {
                        throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                    }
                    //cerca la smartcard
                    if (CNS.SmartCardAssente(this.scm))
                    {
                        throw new Exception("CNS assente o non inserita correttamente.");
                    }
                    //ricerca il certificato all'interno della smartcard connessa
                    authCert = CNS.ImpostaCertificatoSogei(medico.CodiceFiscale, ref PinSmartCard);
                }
            }


            //La smartcard del medico
            medico.PinCode = cred.Pincode;

            string certPath; //Path dei certificati Sanitel
            X509Certificate2 sanitelCert;//Certificati Sanitel
            string debugFile;//Path file debug XML



            certPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
            sanitelCert = ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer");
            debugFile = debug ? certPath : "";

            // A new client is created for each call; authCert may be null here.
            return new MedicalCertificate(medico.CodiceRegione).ListaCertificatiMalattia(sanitelCert,
                        debug, debugFile,
                        url, cred.Username, cred.Password,
                        cred.ProxyEnabled, cred.ProxyServer, cred.ProxyUsername, cred.ProxyPassword,
                        medico,
                        cfPaziente, dataDa, dataA, authCert);
        }

        /// <summary>
        /// Entry point that fills a Medico from the logged-in user and calls
        /// RetrieveCertificateList.
        /// </summary>
        public List<IllnessCertificateData> GetCertificateList(string cfPaziente, DateTime dataDa, DateTime dataA, ref string PinSmartCard)
        {
            #region CONTROLLO ACCESSO

            //in caso di problemi con l'accesso mostra un messaggio e termina la funzionalita'
            if (!"060".Equals(((Beans.User)Globals.User).CodiceRegione))
            {
                //ENAV-131137 condizione per FVG resa valida solo per regioni diverse dal FVG
                if (cm.CredenzialiTSLocked())
                    throw new Exception("Servizio bloccato perchè le credenziali dell'utente non sono valide.\nControllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
            }

            //NB: si assume che se MW è abilitato per le Smart Card, lo sia anche nelle impostazioni del modulo
            bool debug = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Generiche, "debug"), false);

            // Called without the region flag that SendAndSave passes.
            Credenziali cred = cm.GetCredenziali();

            //URL delle INPS di test e produzione
            string url = millewin.GetOpzione(TipoOpzione.Generiche, "mw_acn\\SOGEI_urltest_CertificatiMedici");
            // The national default is set first and replaced below for region 060.
            url = string.IsNullOrEmpty(url) ? "https://certservice.sanita.finanze.it/CertServiceWeb/CertificatiMedici" : url.Trim();


            if ("060".Equals(((Beans.User)Globals.User).CodiceRegione))
            {
                if (string.IsNullOrEmpty(cred.Password))
                {
                    cred.Password = "cns_mode";
                }
                url = millewin.GetOpzione(TipoOpzione.Generiche, "mw_acn\\SOGEI_urltest_CertificatiMedici_FVG");
                // An empty FVG option falls back to a built-in endpoint, as in SendAndSave.
                url = string.IsNullOrEmpty(url) ? "https://esb.sanita.fvg.it/services/certificatimedici" : url.Trim();
            }
            #endregion


            // Only region, health-authority code and tax code are set; name and surname stay
            // unset, unlike in GetCertificato.
            Medico medico = new Medico();
            medico.CodiceRegione = ((Beans.User)Globals.User).CodiceRegione;
            medico.CodiceAsl = ((Beans.User)Globals.User).CodiceAsl;
            medico.CodiceFiscale = ((Beans.User)Globals.User).CodiceFiscale;

            return RetrieveCertificateList(cred, medico, url, cfPaziente, dataDa, dataA, debug, ((Beans.User)Globals.User).IsSostitutoCensitoAsl, ref PinSmartCard);
        }

        /// <summary>
        /// A "cns_mode" password in any letter case skips the check; otherwise an empty username or
        /// password throws, and a null password throws NullReferenceException on ToLower.
        /// </summary>
        private static void CheckCredenzialiAndThrowException(Credenziali cred, bool IsSostitutoCensitoAsl)
        {
            if (cred.Password.ToLower() != "cns_mode")
            {
                if (string.IsNullOrEmpty(cred.Username) || string.IsNullOrEmpty(cred.Password))
                {
                    if (IsSostitutoCensitoAsl)
                    {
                        // A substitute doctor registered with the health authority gets the short
                        // message; all others are also told that the holder's credentials cannot
                        // be used.
                        throw new Exception("Credenziali SOGEI non inserite!");
                    }
                    throw new Exception("Credenziali SOGEI non inserite!" + Environment.NewLine + "Attenzione: per i servizi INPS non è possibile utilizzare le credenziali del titolare.");
                }
            }
        }


        /// <summary>
        /// Fetches one certificate by protocol number for reprinting. Unlike the other two flows it
        /// runs no username/password check and never loads the file-based certificate; "cns_mode"
        /// or region 060 always means the smart card.
        /// </summary>
        public IllnessCertificateData GetCertificate(Credenziali cred, Medico medico, string url, string cfPaziente, bool debug, string protocollo, ref string PinSmartCard)
        {
            string certPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
            X509Certificate2 sanitelCert = ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer");
            authCert = null;
            if (cred.Password.ToLower() == "cns_mode" || "060".Equals(medico.CodiceRegione))
            {
                if (this.scm == null)
                {
                    this.scm = SmartcardManager.GetManager();
                }

                //cerca il lettore delle smart card
                if (CNS.LettoreSmartCardAssente(this.scm))
                {
                    throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
                }
                //cerca la smartcard
                if (CNS.SmartCardAssente(this.scm))
                {
                    throw new Exception("CNS assente o non inserita correttamente.");
                }

                //ricerca il certificato all'interno della smartcard connessa
                authCert = CNS.ImpostaCertificatoSogei(medico.CodiceFiscale, ref PinSmartCard);
            }

            //La smartcard del medico
            medico.PinCode = cred.Pincode;
            // The debug flag and debug path are not passed to this request.
            return new MedicalCertificate(medico.CodiceRegione).RistampaCertificatoMalattia(sanitelCert,
                        url, cred.Username, cred.Password,
                        cred.ProxyEnabled, cred.ProxyServer, cred.ProxyUsername, cred.ProxyPassword,
                        medico,
                        cfPaziente, protocollo, authCert);
        }

        /// <summary>
        /// Entry point for reprinting one certificate; it has no region-060 URL override, so the
        /// national URL option or default is always used.
        /// </summary>
        public IllnessCertificateData GetCertificato(string cfPaziente, string protocollo, ref string PinSmartCard)
        {
            #region CONTROLLO ACCESSO

            //in caso di problemi con l'accesso mostra un messaggio e termina la funzionalita'
            if (!"060".Equals(((Beans.User)Globals.User).CodiceRegione))
            {
                if (cm.CredenzialiTSLocked())
                    throw new Exception("Servizio bloccato perchè le credenziali dell'utente non sono valide.\nControllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
            }

            //NB: si assume che se MW è abilitato per le Smart Card, lo sia anche nelle impostazioni del modulo
            bool debug = GenericUtils.StrToYesNo(millewin.GetOpzione(TipoOpzione.Generiche, "debug"), false);
            Credenziali cred = cm.GetCredenziali();

            //URL delle INPS di test e produzione
            string url = millewin.GetOpzione(TipoOpzione.Generiche, "mw_acn\\SOGEI_urltest_CertificatiMedici");
            url = string.IsNullOrEmpty(url) ? "https://certservice.sanita.finanze.it/CertServiceWeb/CertificatiMedici" : url.Trim();

            #endregion

            Medico medico = new Medico();
            medico.CodiceRegione = ((Beans.User)Globals.User).CodiceRegione;
            medico.CodiceAsl = ((Beans.User)Globals.User).CodiceAsl;
            medico.CodiceFiscale = ((Beans.User)Globals.User).CodiceFiscale;
            // Name and surname are set only in this flow, in addition to the fields set in
            // GetCertificateList.
            medico.Nome = ((Beans.User)Globals.User).Nome;
            medico.Cognome = ((Beans.User)Globals.User).Cognome;

            return GetCertificate(cred, medico, url, cfPaziente, debug, protocollo, ref PinSmartCard);
        }


        /// <summary>
        /// Nothing is released here; the smart-card manager kept in scm is left as it is.
        /// </summary>
        public void Dispose()
        {
        }
    }
    /// <summary>
    /// Standalone helper that does not touch the certificate manager's state.
    /// </summary>
    public static class PerDebug
    {
        /// <summary>
        /// Appends one line, current local time then msg, to
        /// "&lt;TEMP&gt;\&lt;etichetta&gt;_log.txt"; etichetta "inps" writes to inps_log.txt.
        /// </summary>
        public static void Log(string etichetta, string msg)
        {
            // FileMode.Append creates the file if it is missing and positions at its end; the
            // folder comes from the TEMP environment variable.
            using (FileStream fs = new FileStream(System.Environment.GetEnvironmentVariable("TEMP") + "\\" + etichetta + "_log.txt", FileMode.Append))
            {
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(System.DateTime.Now.ToString() + " " + msg);
                // Closing the writer flushes the line and also closes the underlying stream before
                // the using block disposes it.
                sw.Close();
            }
        }
    }
}
