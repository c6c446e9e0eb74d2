/*
 * Manages a user's credentials for a remote SOAP password service. It loads stored credentials and
 * registry overrides, validates input, calls the service to change, check or restore a password,
 * and saves the outcome. A caller normally runs Inizializza, then a Load overload to validate and
 * store fields, then a service method, and then reads CodiceEsito and DescrizioneEsito before
 * optionally calling aggiornaScadenzaPassword and SaveData. Each service call builds a fresh proxy
 * through NewService, which authenticates with Nickname and OldPassword and changes process-wide
 * TLS and proxy settings. All state lives in the instance properties that these steps share.
 */
using System;
using System.Net;
using Beans;
using DAO;
using Millennium.Millewin.Contract;
using Utility;
using log4net;

namespace LACN
{
    public class GestorePasswordManager
    {
        /// <summary>
        /// Subclass of the generated service proxy. Every outgoing request carries a Basic
        /// Authorization header built from Username and Password.
        /// </summary>
        private class ServiceReference : GestorePasswordServiceReference.GestorePasswordService
        {
            /// <summary>
            /// Set by NewService from Nickname before any call is made; together with Password it
            /// forms the "user:password" pair that is UTF-8 encoded and Base64 encoded.
            /// </summary>
            public string Username;
            public string Password;

            protected override WebRequest GetWebRequest(Uri uri)
            {
                // The header is added here by hand, so the credentials go out with the first
                // request instead of only after the server sends an authentication challenge.
                var webRequest = (HttpWebRequest) base.GetWebRequest(uri);
                byte[] authBytes = System.Text.Encoding.UTF8.GetBytes(Username + ":" + Password);
                webRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(authBytes));
                return webRequest;
            }
        }
        /// <summary>
        /// Default endpoint; Inizializza uses it only when the registry has no test URL.
        /// </summary>
        private const string URL_PRODUZIONE = "https://simosswspasswordmanager.sanita.finanze.it/simossWsPasswordManagerWeb/GestorePasswordService";
        /// <summary>
        /// Registry path under HKLM that holds the optional test overrides for username, pincode,
        /// password and URL.
        /// </summary>
        private const string REGISTRY_KEY_ACN = "SOFTWARE\\Millennium-Teltaza\\mw_acn";
        /// <summary>
        /// Full validity period in days. aggiornaScadenzaPassword counts back from it, and SaveData
        /// stores it when the remaining days are "0".
        /// </summary>
        public const int GIORNI_VALIDITA_PASSWORD = 59;
        
        private string _pincode;
        private string _username;
        private string _nickname;
        private string _oldPassword;
        private string _newPassword;
        private string _risposta_1;
        private string _risposta_2;
        private string _codiceFiscale;
        private string _nomeUtente;
        private string _cognomeUtente;
        private string _url;
        private string _proxyserver;
        private string _proxyusername;
        private string _proxypassword;
        private string _domanda_1;
        private string _domanda_2;
        /// <summary>
        /// Filled only by VerificaGiorniScadenza from the service reply. It is kept apart from
        /// _giorniAllaScadenza, which comes from stored credentials and from
        /// aggiornaScadenzaPassword.
        /// </summary>
        private string _giorniScadenzaPassword;
        private string _codiceEsito;
        private string _descrizioneEsito;
        private bool _usaSmartCard;
        private DateTime _dataModifica;
        /// <summary>
        /// Held as a string; SaveData treats the exact value "0" as a request for a full validity
        /// period.
        /// </summary>
        private string _giorniAllaScadenza;

        public string Pincode
        {
            get { return _pincode; }
            set { _pincode = value; }
        }
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }
        public string Nickname
        {
            get { return _nickname; }
            set { _nickname = value; }
        }
        public string OldPassword
        {
            get { return _oldPassword; }
            set { _oldPassword = value; }
        }
        public string NewPassword
        {
            get { return _newPassword; }
            set { _newPassword = value; }
        }
        public string Risposta_1
        {
            get { return _risposta_1; }
            set { _risposta_1 = value; }
        }
        public string Risposta_2
        {
            get { return _risposta_2; }
            set { _risposta_2 = value; }
        }
        public string CodiceFiscale
        {
            get { return _codiceFiscale; }
            set { _codiceFiscale = value; }
        }
        public string Nome
        {
            get { return _nomeUtente; }
            set { _nomeUtente = value; }
        }
        public string Cognome
        {
            get { return _cognomeUtente; }
            set { _cognomeUtente = value; }
        }
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }
        /// <summary>
        /// When true, SaveData stores the fixed marker "cns_mode" in place of the password.
        /// </summary>
        public bool UsaSmartCard
        {
            get { return _usaSmartCard; }
            set { _usaSmartCard = value; }
        }
        /// <summary>
        /// SaveData calls Equals on this value, so it must be non-null first, either from
        /// Inizializza or from aggiornaScadenzaPassword.
        /// </summary>
        public string GiorniAllaScadenza
        {
            get { return _giorniAllaScadenza; }
            set { _giorniAllaScadenza = value; }
        }
        public DateTime DataModifica
        {
            get { return _dataModifica; }
            set { _dataModifica = value; }
        }
        public string ProxyServer
        {
            get { return _proxyserver; }
            set { _proxyserver = value; }
        }
        public string ProxyUsername
        {
            get { return _proxyusername; }
            set { _proxyusername = value; }
        }
        public string ProxyPassword
        {
            get { return _proxypassword; }
            set { _proxypassword = value; }
        }
        public string Domanda_1
        {
            get { return _domanda_1; }
            set { _domanda_1 = value; }
        }
        public string Domanda_2
        {
            get { return _domanda_2; }
            set { _domanda_2 = value; }
        }
        public string GiorniScadenzaPassword
        {
            get { return _giorniScadenzaPassword; }
            set { _giorniScadenzaPassword = value; }
        }
        /// <summary>
        /// Reset to null only by the first Load overload. A service call that throws leaves the
        /// previous value in place.
        /// </summary>
        public string CodiceEsito
        {
            get { return _codiceEsito; }
            set { _codiceEsito = value; }
        }
        /// <summary>
        /// After a service call this holds either the formatted server description or the message
        /// that MostraEccezione derives from the exception.
        /// </summary>
        public string DescrizioneEsito
        {
            get { return _descrizioneEsito; }
            set { _descrizioneEsito = value; }
        }

        //Messaggi informativi
        public const string MSG_INFO_NICKNAME = "Nickname obbligatorio per operazioni di Rinnovo/Cambio Password su SistemaTS.";
        public const string MSG_INFO_RECUPERO_PWD = "La password può essere cambiata rispondendo\nalle domande di sicurezza.";
        public const string MSG_INFO_PWD_SICURA = "La password deve avere lunghezza minima di otto caratteri.\n\nLa password non può contenere il proprio nome, cognome o codice fiscale.\n\nLa password deve rispettare almeno tre di queste quattro regole: \n- deve contenere caratteri maiuscoli \n- deve contenere caratteri minuscoli \n- deve contenete caratteri numerici \n- deve contenere i caratteri speciali ( `~!@#$%^&*()_+-={}|[]\"\\+:;'<>?,./ )\n\nLa password deve essere diversa dalle otto precedenti.";
        public const string MSG_INFO_RINNOVA_PWD = "La password sarà rinnovata sui server del SistemaTS.";
        public const string MSG_INFO_RIPRISTINA_PWD = "La password sarà rinnovata sui server del SistemaTS.";
        public const string MSG_INFO_PWD_REGOLE = "La password deve rispettare almeno tre di queste quattro regole: \n- deve contenere caratteri maiuscoli \n- deve contenere caratteri minuscoli \n- deve contenete caratteri numerici \n- deve contenere i caratteri speciali ( `~!@#$%^&*()_+-={}|[]\"\\+:;'<>?,./ )";
        public const string MSG_INFO_PWD_ULTIMO_ANNO = "La password può essere valorizzata con una qualsiasi tra quelle utilizzate nell'ultimo anno.";
        public const string MSG_INFO_SALVA = "Utilizzare 'Salva impostazioni' per salvare le impostazioni del riquadro 'Credenziali'.\n\nRicordarsi di aver rinnovato la password sul sito Tessera Sanitaria (www.sistemats.it) oppure tramite 'Cambia password'.";

        /// <summary>
        /// Static and reassigned by each constructor. Every instance shares the same logger, which
        /// the service methods use to record exceptions.
        /// </summary>
        private static ILog logger;

        //Metodo costrittore della classe.
        public GestorePasswordManager()
        {
            // The service methods write to this logger in their catch blocks, so it must be set
            // before any of them runs.
            logger = log4net.LogManager.GetLogger(typeof(GestorePasswordManager));
        }

        /// <summary>
        /// Builds a proxy for one call, pointing at Url and authenticating with Nickname and
        /// OldPassword. The TLS protocol set and DefaultWebProxy are static, so assigning them here
        /// also affects every other web request in the process.
        /// </summary>
        private ServiceReference NewService()
        {
            // Dichiara il protocollo SSL da utilizzare
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var creds = new NetworkCredential(Nickname, OldPassword);

            var obj = new ServiceReference();
            obj.Url = Url;

            obj.Username = Nickname;
            obj.Password = OldPassword;

            // Cleared first so that proxy settings left by an earlier call do not carry over when
            // ProxyServer is now empty.
            WebRequest.DefaultWebProxy = null;

            if (!string.IsNullOrEmpty(ProxyServer))
            {
                // The second argument bypasses the proxy for local addresses.
                var proxyconf = new WebProxy(ProxyServer, true);
                if (!string.IsNullOrEmpty(ProxyUsername) && !string.IsNullOrEmpty(ProxyPassword))
                {
                    proxyconf.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                }
                else
                {
                    // Without both a proxy username and a proxy password, the current Windows
                    // credentials are sent to the proxy.
                    proxyconf.UseDefaultCredentials = true;
                }

                WebRequest.DefaultWebProxy = proxyconf;
            }

            return obj;
        }

        /// <summary>
        /// Maps known failure texts to user messages. It searches the full ToString output,
        /// including inner exceptions and stack, so a match anywhere counts, and the checks run in
        /// order. Anything unmatched falls back to the exception's own Message.
        /// </summary>
        private string MostraEccezione(Exception exc)
        {
            if(exc.ToString().Contains("Nickname invalido (from client"))
            {
                return "Il campo 'Nickname' non è valido.";
            }

            if (exc.ToString().Contains("Rejected by policy. (from client"))
            {
                return "Errore nel collegamento con il server.";
            }

            if (exc.ToString().Contains("HTTP 401"))
            {
                return "Errore nel collegamento con il server: controllare credenziali";
            }

            return exc.Message;
        }

        /// <summary>
        /// Copies the code and description from a service reply. A non-empty description gets its
        /// first letter upper-cased and a period appended, so "password aggiornata" becomes
        /// "Password aggiornata.".
        /// </summary>
        private void MostraEsito(GestorePasswordServiceReference.esitoOperazione esito)
        {
            CodiceEsito = esito.codiceEsito;
            DescrizioneEsito = esito.descrizioneEsito;

            if(!string.IsNullOrEmpty(DescrizioneEsito))
            {
                DescrizioneEsito = DescrizioneEsito.Substring(0,1).ToUpper() + DescrizioneEsito.Substring(1) + ".";
            }
        }

        /// <summary>
        /// Fills the manager from stored credentials, user options and the current user, letting
        /// registry values override username, pincode, password and URL. It must run before
        /// ControllaPassword, which reads Nome, Cognome and CodiceFiscale.
        /// </summary>
        public void Inizializza()
        {

            //recupero delle informazioni generali da usare
            CredenzialiManager credenzialiManager = new CredenzialiManager(Globals.Millewin);
            Beans.Credenziali credenziali = credenzialiManager.GetCredenziali();

            //recupero delle altre informazioni
            string username = Tools.RegistryGet(Tools.HKLM(), REGISTRY_KEY_ACN, "SOGEI_username_test_gestione_credenziali");
            // An empty or missing registry value falls back to the stored credential. The same
            // pattern applies to pincode, password and URL below.
            if (string.IsNullOrEmpty(username))
            {
                username = credenziali.Username.Trim();
            }

            string pincode = Tools.RegistryGet(Tools.HKLM(), REGISTRY_KEY_ACN, "SOGEI_pincode_test_gestione_credenziali");
            if (string.IsNullOrEmpty(pincode))
            {
                pincode = credenziali.Pincode.Trim();
            }

            string password = Tools.RegistryGet(Tools.HKLM(), REGISTRY_KEY_ACN, "SOGEI_password_test_gestione_credenziali");
            if (string.IsNullOrEmpty(password))
            {
                // A stored password equal to "_BLOCKED", compared without regard to case, becomes
                // empty. The first Load overload then rejects it as not filled in.
                password = (credenziali.Password.ToUpper() == "_BLOCKED" ? string.Empty : credenziali.Password).Trim();
            }

            Nickname = Globals.Millewin.GetOpzione(TipoOpzione.Utente, "sogei_nickname");

            ProxyServer = credenziali.ProxyServer;
            ProxyUsername = credenziali.ProxyUsername;
            ProxyPassword = credenziali.ProxyPassword;

            //Parametri utente 
            User user = (User)Globals.Millewin.User;

            //Leggo dal REGISTRY la url di test da usare al posto di quella di produzione
            string url = Tools.RegistryGet(Tools.HKLM(), REGISTRY_KEY_ACN, "SOGEI_url_test_gestione_credenziali");
            if (string.IsNullOrEmpty(url))
            {
                url = URL_PRODUZIONE;
            }

            // With no stored renewal date, today is used. Otherwise the stored text is parsed by
            // Convert.ToDateTime with the current culture; SaveData writes it back as yyyy-MM-dd.
            if (string.IsNullOrEmpty(credenziali.DataRinnovo))
            {
                DataModifica = DateTime.Today;
            }
            else
            {
                DataModifica = Convert.ToDateTime(credenziali.DataRinnovo);
            }

            UsaSmartCard = credenziali.UseSmartCard;
           
            GiorniAllaScadenza = credenziali.GiorniAllaScadenza;

            //Effettuo la scrittura del campo che viene preso dal database
            Username = username;
            Pincode = pincode;
            OldPassword = password;
            CodiceFiscale = user.CodiceFiscale.Trim();
            Nome = user.Nome.Trim();
            Cognome = user.Cognome.Trim();
            Url = url.Trim(); 
        }

        //Metodo che mi permette l'inizialiazzione dei campi in ingresso 
        public string Load(string username, string pincode, string oldPassword, string nickname)
        {
            //Setup delle variabili di estito errore
            CodiceEsito = null;
            DescrizioneEsito = "";

            //Setup variabili all'interno del manager
            Username = username.Trim();
            Pincode = pincode.Trim();
            OldPassword = oldPassword.Trim();
            Nickname = nickname.Trim();

            // Validation gets the raw arguments; CheckData trims each value itself before testing
            // it.
            string msgError = CheckData(username, pincode, oldPassword, nickname);
            if (!string.IsNullOrEmpty(msgError))
            {
                return msgError;
            }

            return null;
        }

        //Metodo che permette l'inizializzazione del manager per il cambio della password
        public string Load(string username, string pincode, string oldPassword, string nickname, string newPassword)
        {
            string msgError = Load(username, pincode, oldPassword, nickname);
            if (!string.IsNullOrEmpty(msgError))
            {
                return msgError;
            }

            // NewPassword must be stored before ControllaPassword runs, because that method reads
            // the property rather than taking an argument.
            NewPassword = newPassword.Trim();

            msgError = ControllaPassword();
            if (!string.IsNullOrEmpty(msgError))
            {
                return msgError;
            }

            if (!string.IsNullOrEmpty(nickname.Trim()))
            {
                return string.Empty;
            }

            return MSG_INFO_NICKNAME;
        }

        /// <summary>
        /// Used for restoring a password through the security questions. It validates everything
        /// the five-argument overload checks and then requires both answers to be non-blank. The
        /// return values follow the same null, empty or nickname-message pattern.
        /// </summary>
        public string Load(string username, string pincode, string oldPassword, string nickname, string newPassword, string risposta_1, string risposta_2)
        {
            string msgError = Load(username, pincode, oldPassword, nickname, newPassword);
            if (!string.IsNullOrEmpty(msgError))
            {
                return msgError;
            }

            Risposta_1 = risposta_1.Trim();
            Risposta_2 = risposta_2.Trim();

            msgError = CheckData(risposta_1, risposta_2);
            if (!string.IsNullOrEmpty(msgError))
            {
                return msgError;
            }

            if (!string.IsNullOrEmpty(nickname.Trim()))
            {
                return string.Empty;
            }

            return MSG_INFO_NICKNAME;
        }

        //Metodo che permette di saccornare del rinnovo del giorni di push forzato
        public void aggiornaScadenzaPassword(int giorni)
        {
            GiorniAllaScadenza = giorni.ToString();

            if (giorni > 0)
            {
                DataModifica = System.DateTime.Today.AddDays(giorni - GestorePasswordManager.GIORNI_VALIDITA_PASSWORD);

                //Scrivo l'evento sul database 
                Globals.Millewin.SetOpzione(TipoOpzione.Utente, "sogei_days", GiorniAllaScadenza);
            }
        }

        //Metodo che permette il salvataggio dei dati 
        public void SaveData(string password)
        {
            //Leggo le informazioni salvate nel database
            CredenzialiManager credenzialiManager = new CredenzialiManager(Globals.Millewin);
            Beans.Credenziali credenziali = credenzialiManager.GetCredenziali();

            //Setto i vari dati che mi servono
            credenziali.Username = Username;
            credenziali.Pincode = Pincode;

            credenziali.Password = credenziali.Password = (UsaSmartCard) ? "cns_mode" : password.TrimEnd(null);

            //Nuova gestione per la data di modifica della password
            credenziali.DataRinnovo = DataModifica.ToString("yyyy-MM-dd");

            // "0" stands for a freshly renewed password, so the full validity of 59 days is stored
            // instead.
            if (GiorniAllaScadenza.Equals("0"))
            {
                credenziali.GiorniAllaScadenza = GestorePasswordManager.GIORNI_VALIDITA_PASSWORD.ToString();
            }
            else
            {
                credenziali.GiorniAllaScadenza = GiorniAllaScadenza;
            }

            Globals.Millewin.SetOpzione(TipoOpzione.Utente, "sogei_days", credenziali.GiorniAllaScadenza);

            Globals.Millewin.SetOpzione(TipoOpzione.Utente, "sogei_nickname", Nickname);

            credenziali.UseSmartCard = UsaSmartCard;
            Globals.Millewin.SetOpzione(TipoOpzione.Utente, "sogei_usesmartcard", Millennium.Millewin.Contract.Utils.YesNoToStr(UsaSmartCard));
            

            // When a test password override exists in the registry, only that registry value is
            // updated and the credential table is left unchanged.
            if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), REGISTRY_KEY_ACN, "SOGEI_password_test_gestione_credenziali")))
            {
                //Setto dei dati nella nuova table 
                credenzialiManager.SetCredenzialiTS(credenziali);
            }
            else
            {
                Tools.RegistrySet(Tools.HKLM(), REGISTRY_KEY_ACN, "SOGEI_password_test_gestione_credenziali", password);
            }

        }

        //Metodo che permette il controllo i dati in ingresso
        private string CheckData(string risposta_1, string risposta_2)
        {
            //Controllo della prima risposta
            if (string.IsNullOrEmpty(risposta_1.Trim()))
            {
                return "Prima risposta non valorizzata.";
            }

            if (string.IsNullOrEmpty(risposta_2.Trim()))
            {
                return "Seconda risposta non valorizzata.";
            }


            return null;
        }

        /// <summary>
        /// Checks the fields in a fixed order and returns the first failure, or null. The pincode
        /// must parse as a long, so a leading sign is accepted. Its trimmed text must be at least
        /// ten characters long.
        /// </summary>
        private string CheckData(string username, string pincode, string oldPassword, string nickname)
        {

            if (string.IsNullOrEmpty(username.Trim()))
            {
                return "Campo 'Username' non valorizzato.";
            }

            if (string.IsNullOrEmpty(oldPassword.Trim()))
            {
                return "Campo 'Password' non valorizzato.";
            }

            long pincodeValue = 0;
            string pincodeBuffer = pincode.Trim();

            //Controllo che il campo non sia vuoto 
            if (string.IsNullOrEmpty(pincodeBuffer))
            {
                return "Campo 'Pincode' non valorizzato.";
            }


            //Controllo che la conversione vada a buon fine
            if (!long.TryParse(pincodeBuffer, out pincodeValue))
            {
                return "Il 'Pincode' deve contenere solo valori numerici.";
            }

            //Controllo della lunghezza del pincode
            if (pincodeBuffer.Length < 10)
            {
                return "Lunghezza 'Pincode' errata! Deve essere composto da 10 cifre.";
            }

            return null;
        }

        //Metodo che permette il controllo della password
        public string ControllaPassword()
        {
            if (string.IsNullOrEmpty(NewPassword))
            {
                return "Il campo 'Nuova password' non è valorizzato.";
            }

            if (NewPassword.Length < 8)
            {
                return "La password deve avere una lunghezza minima di 8 caratteri.";
            }

            //Controllo che le password siano diverse
            if (NewPassword.Equals(OldPassword))
            {
                return "La nuova password deve essere diversa dalle otto precedenti.";
            }

            //Effettuo il controllo non prondente dal sito di SistemaTS
            //La password non può contenere il proprio nome, cognome o codice fiscale
            if ((!string.IsNullOrEmpty(Nome.Trim()) && NewPassword.Trim().ToUpper().Contains(Nome.Trim().ToUpper())) ||
                (!string.IsNullOrEmpty(Cognome.Trim()) && NewPassword.Trim().ToUpper().Contains(Cognome.Trim().ToUpper())) ||
                (!string.IsNullOrEmpty(CodiceFiscale.Trim()) && NewPassword.Trim().ToUpper().Contains(CodiceFiscale.Trim().ToUpper())))
            {
                return "La password non può contenere il proprio nome, cognome o codice fiscale.";
            }


            if (!ControllaPasswordSicura())
            {
                return MSG_INFO_PWD_REGOLE;
            }

            return null;
        }

        //Metodo che permette il controllo della sicurezza della password 
        private bool ControllaPasswordSicura()
        {
            int lower = 0, upper = 0, special = 0, number = 0;

            foreach (char value in NewPassword)
            {
                if (Char.IsLower(value))
                {
                    lower = 1;
                }

                if (Char.IsUpper(value))
                {
                    upper = 1;
                }

                if (Char.IsDigit(value))
                {
                    number = 1;
                }

                // value + "" turns the char into a string so that string.Contains can be used on
                // this set of symbols.
                if ("`~!@#$%^&*()_+-={}|[]\"\\+:;\'<>?,./".Contains(value + ""))
                {
                    special = 1;
                }
            }

            if (number + special + lower + upper >= 3)
            {
                return true;
            }

            return false;
        }

        //Metodo che permette il cambio password
        public void CambiaPasswordScaduta()
        {
            ServiceReference obj = NewService();

            try
            {
                GestorePasswordServiceReference.esitoOperazione esito = obj.cambiaPasswordScaduta(Pincode, NewPassword);
                MostraEsito(esito);
            }
            catch (Exception e)
            {
                DescrizioneEsito = MostraEccezione(e);
                logger.Error(e);
            }
        }

        //Metodo che permette il cambio di una password non scaduta
        public void CambiaPassword()
        {
            ServiceReference obj = NewService();

            try
            {
                // Sends OldPassword both in the body and, through NewService, in the Authorization
                // header.
                GestorePasswordServiceReference.esitoOperazione esito = obj.cambiaPassword(Pincode, OldPassword, NewPassword);
                MostraEsito(esito);
            }
            catch (Exception e)
            {
                DescrizioneEsito = MostraEccezione(e);
                logger.Error(e);
            }
        }

        //Metodo che permette la verifica dei giorni per la scadenza della password 
        public void VerificaGiorniScadenza()
        {
            ServiceReference obj = NewService();

            try
            {
                GestorePasswordServiceReference.esitoOperazioneGiorni esito = obj.verificaGiorniScadenza(Pincode);
                MostraEsito(esito);
                GiorniScadenzaPassword = esito.giorniAllaScadenza;
            }
            catch (Exception e)
            {
                DescrizioneEsito = MostraEccezione(e);
                logger.Error(e);
            }
        }

        //Metodo che permette il recupero delle domande
        public void RecuperaDomande()
        {
            ServiceReference obj = NewService();
            try
            {
                GestorePasswordServiceReference.esitoOperazioneDomande esitoDomande = obj.recuperaDomande(Pincode);
                MostraEsito(esitoDomande);
                Domanda_1 = esitoDomande.domanda1;
                Domanda_2 = esitoDomande.domanda2;
            }
            catch (Exception e)
            {
                DescrizioneEsito = MostraEccezione(e);
                logger.Error(e);
            }
        }

        /// <summary>
        /// Restores the password by sending NewPassword together with the two answers. It relies on
        /// the seven-argument Load having set Risposta_1, Risposta_2 and NewPassword. As in the
        /// other service methods, a failure sets DescrizioneEsito and leaves CodiceEsito unchanged.
        /// </summary>
        public void RipristinaPassword()
        {
            ServiceReference obj = NewService();
            try
            {
                GestorePasswordServiceReference.esitoOperazione esito = obj.ripristinaPassword(Pincode, NewPassword, Risposta_1, Risposta_2);
                MostraEsito(esito);
            }
            catch (Exception e)
            {
                DescrizioneEsito = MostraEccezione(e);
                logger.Error(e);
            }
        }
    }
}
