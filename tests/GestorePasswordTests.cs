/*
 * Tests for GestorePasswordManager: reading the saved credentials and registry overrides, checking
 * what the user typed, and changing, restoring and saving passwords against the static
 * GestorePasswordService.Accounts list. Every test starts with the same host credentials, the same
 * nickname option and one account that expires in ten days, and Dispose removes the registry key
 * the tests write to. Ready calls Inizializza, then checks that Load accepts the fields before any
 * service call. Outcomes are read back from CodiceEsito and DescrizioneEsito, not from return
 * values.
 */
using System;
using Beans;
using LACN.GestorePasswordServiceReference;
using Millennium.Millewin.Contract;
using Microsoft.Win32;
using Xunit;

namespace LACN.Tests
{
    public class GestorePasswordTests : IDisposable
    {
        /// <summary>
        /// Registry subkey under HKEY_LOCAL_MACHINE where the tests write the test username, URL
        /// and password values that the manager reads back.
        /// </summary>
        private const string Key = "SOFTWARE\\Millennium-Teltaza\\mw_acn";
        private readonly InMemoryMillewin host;
        private readonly Account account;

        public GestorePasswordTests()
        {
            host = TestHost.Create();
            // Username has spaces around it, and LoadsTheSavedSettings expects Inizializza to
            // return it trimmed as RSSMRA80. DataRinnovo in yyyy-MM-dd form is expected back as
            // the DateTime 15 January 2024.
            host.BackEnd.CredenzialiTS = new Credenziali { Username = " RSSMRA80 ", Password = "Vecchia#2023", Pincode = "1234567890", GiorniAllaScadenza = "30", DataRinnovo = "2024-01-15" };
            host.SetOpzione(TipoOpzione.Utente, "sogei_nickname", "mrossi");
            // Accounts is static and shared by every test, so it is cleared before this test's
            // single account is added. Its expiry ten days ahead is what VerificaGiorniScadenza
            // reports as 10.
            GestorePasswordService.Accounts.Clear();
            account = new Account
            {
                Nickname = "mrossi", Pincode = "1234567890", Password = "Vecchia#2023", Scadenza = DateTime.Today.AddDays(10),
                Domanda1 = "Nome del primo animale?", Risposta1 = "Fido", Domanda2 = "Città natale?", Risposta2 = "Roma"
            };
            GestorePasswordService.Accounts.Add(account);
        }

        public void Dispose()
        {
            // Passing false makes DeleteSubKeyTree do nothing when the key was never created, so
            // tests that write no registry value still dispose without error.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        }

        /// <summary>
        /// Gives a manager that has passed validation, with the URL set to a local address. Load
        /// gets the username, pincode, old password and nickname that Inizializza read, plus the
        /// new password.
        /// </summary>
        private GestorePasswordManager Ready(string nuova = "Nuova#2024x")
        {
            var m = new GestorePasswordManager();
            m.Inizializza();
            m.Url = "http://127.0.0.1:9/GestorePasswordService";
            Assert.Equal(string.Empty, m.Load(m.Username, m.Pincode, m.OldPassword, m.Nickname, nuova));
            return m;
        }

        [Fact]
        public void LoadsTheSavedSettings()
        {
            var m = new GestorePasswordManager();
            m.Inizializza();
            Assert.Equal("RSSMRA80", m.Username);
            Assert.Equal("Vecchia#2023", m.OldPassword);
            Assert.Equal("mrossi", m.Nickname);
            Assert.Equal(new DateTime(2024, 1, 15), m.DataModifica);
            Assert.Equal("ROSSI", m.Cognome);
            Assert.StartsWith("https://", m.Url);

            // A saved password of _blocked is expected to come back as an empty OldPassword. On
            // the next Inizializza the two registry values take the place of the saved username
            // and the default https URL.
            host.BackEnd.CredenzialiTS.Password = "_blocked";
            Utility.Tools.RegistrySet(Registry.LocalMachine, Key, "SOGEI_username_test_gestione_credenziali", "TESTUSER");
            Utility.Tools.RegistrySet(Registry.LocalMachine, Key, "SOGEI_url_test_gestione_credenziali", "http://127.0.0.1:9/pwd");
            m.Inizializza();
            Assert.Equal("TESTUSER", m.Username);
            Assert.Equal("", m.OldPassword);
            Assert.Equal("http://127.0.0.1:9/pwd", m.Url);
        }

        [Fact]
        public void ChecksWhatTheUserTyped()
        {
            var m = new GestorePasswordManager();
            m.Inizializza();
            // Each call breaks one rule and expects that rule's message. The pincode must be
            // present, numeric and exactly 10 digits.
            Assert.Equal("Campo 'Username' non valorizzato.", m.Load(" ", "1234567890", "x", "n"));
            Assert.Equal("Campo 'Password' non valorizzato.", m.Load("u", "1234567890", " ", "n"));
            Assert.Equal("Campo 'Pincode' non valorizzato.", m.Load("u", " ", "x", "n"));
            Assert.Equal("Il 'Pincode' deve contenere solo valori numerici.", m.Load("u", "12345abcde", "x", "n"));
            Assert.Equal("Lunghezza 'Pincode' errata! Deve essere composto da 10 cifre.", m.Load("u", "123", "x", "n"));
            // Without a new password and with an empty nickname, Load returns null. With a new
            // password added, the same empty nickname gives MSG_INFO_NICKNAME.
            Assert.Null(m.Load("u", "1234567890", "x", ""));
            Assert.Equal("Il campo 'Nuova password' non è valorizzato.", m.Load("u", "1234567890", "x", "n", ""));
            Assert.Equal("La password deve avere una lunghezza minima di 8 caratteri.", m.Load("u", "1234567890", "x", "n", "Ab1#"));
            Assert.Equal("La nuova password deve essere diversa dalle otto precedenti.", m.Load("u", "1234567890", "Stessa#123", "n", "Stessa#123"));
            Assert.Equal("La password non può contenere il proprio nome, cognome o codice fiscale.", m.Load("u", "1234567890", "x", "n", "Mario#2024"));
            // Ten lowercase letters meet the minimum length but not the composition rules, which
            // are reported as MSG_INFO_PWD_REGOLE.
            Assert.Equal(GestorePasswordManager.MSG_INFO_PWD_REGOLE, m.Load("u", "1234567890", "x", "n", "abcdefghij"));
            Assert.Equal(GestorePasswordManager.MSG_INFO_NICKNAME, m.Load("u", "1234567890", "x", "", "Buona#2024"));
            Assert.Equal("", m.Load("u", "1234567890", "x", "n", "Buona#2024"));
            // The answer arguments are optional. One filled answer with a blank second fails, and
            // two filled answers pass.
            Assert.Equal("Seconda risposta non valorizzata.", m.Load("u", "1234567890", "x", "n", "Buona#2024", "a", " "));
            Assert.Equal("", m.Load("u", "1234567890", "x", "n", "Buona#2024", "a", "b"));
        }

        [Fact]
        public void ChangesValidAndExpiredPasswords()
        {
            GestorePasswordManager m = Ready();
            m.CambiaPassword();
            Assert.Equal("00", m.CodiceEsito);
            Assert.Equal("Operazione eseguita correttamente.", m.DescrizioneEsito);
            Assert.Equal("Nuova#2024x", account.Password);

            // The account's password changed: the old one no longer logs in.
            m.CambiaPassword();
            Assert.Equal("Errore nel collegamento con il server: controllare credenziali", m.DescrizioneEsito);

            // With the expiry moved to yesterday, a normal change answers 04.
            // CambiaPasswordScaduta with Vecchia#2023, the account's previous password, gives 03
            // and leaves the password unchanged.
            account.Scadenza = DateTime.Today.AddDays(-1);
            Assert.Equal("", m.Load(m.Username, m.Pincode, "Nuova#2024x", m.Nickname, "Vecchia#2023"));
            m.CambiaPassword();
            Assert.Equal("04", m.CodiceEsito);
            m.CambiaPasswordScaduta();
            Assert.Equal("03", m.CodiceEsito);
            Assert.Equal("Nuova#2024x", account.Password);
            m.NewPassword = "Terza#2024y";
            m.CambiaPasswordScaduta();
            Assert.Equal("00", m.CodiceEsito);
            Assert.Equal("Terza#2024y", account.Password);

            m.Nickname = "nessuno";
            m.CambiaPassword();
            Assert.Equal("Il campo 'Nickname' non è valido.", m.DescrizioneEsito);
        }

        [Fact]
        public void ReadsTheDaysLeftAndMovesTheExpiry()
        {
            GestorePasswordManager m = Ready();
            m.VerificaGiorniScadenza();
            Assert.Equal("10", m.GiorniScadenzaPassword);
            // DataModifica becomes today + 10 − GIORNI_VALIDITA_PASSWORD days, so adding the
            // validity period to it lands ten days from today. The 10 is also stored in the
            // sogei_days user option.
            m.aggiornaScadenzaPassword(10);
            Assert.Equal(DateTime.Today.AddDays(10 - GestorePasswordManager.GIORNI_VALIDITA_PASSWORD), m.DataModifica);
            Assert.Equal("10", host.GetOpzione(TipoOpzione.Utente, "sogei_days"));
            m.Pincode = "0000000000";
            m.VerificaGiorniScadenza();
            Assert.Equal("01", m.CodiceEsito);
        }

        [Fact]
        public void RestoresWithTheSecurityQuestions()
        {
            GestorePasswordManager m = Ready();
            m.RecuperaDomande();
            Assert.Equal("Nome del primo animale?", m.Domanda_1);
            // A wrong second answer gives 06 and leaves the account's password unchanged.
            Assert.Equal("", m.Load(m.Username, m.Pincode, m.OldPassword, m.Nickname, "Ripristino#1", "Fido", "Milano"));
            m.RipristinaPassword();
            Assert.Equal("06", m.CodiceEsito);
            Assert.Equal("Vecchia#2023", account.Password);
            // The answers fido and roma match the stored Fido and Roma, so the comparison ignores
            // case and the restore succeeds with 00.
            m.Load(m.Username, m.Pincode, m.OldPassword, m.Nickname, "Ripristino#1", "fido", "roma");
            m.RipristinaPassword();
            Assert.Equal("00", m.CodiceEsito);
            Assert.Equal("Ripristino#1", account.Password);
        }

        [Fact]
        public void SavesTheSettings()
        {
            GestorePasswordManager m = Ready();
            m.GiorniAllaScadenza = "0";
            // The password is saved without its trailing spaces. GiorniAllaScadenza 0 is stored as
            // 59, the renewal date is kept and the smart-card option is written as N.
            m.SaveData("Nuova#2024x  ");
            Credenziali saved = host.BackEnd.CredenzialiTS;
            Assert.Equal("Nuova#2024x", saved.Password);
            Assert.Equal("59", saved.GiorniAllaScadenza);
            Assert.Equal("2024-01-15", saved.DataRinnovo);
            Assert.Equal("N", host.GetOpzione(TipoOpzione.Utente, "sogei_usesmartcard"));

            // With the smart card on, the password argument is ignored: cns_mode is saved,
            // UseSmartCard is set and the option becomes S.
            m.UsaSmartCard = true;
            m.SaveData("ignorata");
            Assert.Equal("cns_mode", host.BackEnd.CredenzialiTS.Password);
            Assert.True(host.BackEnd.CredenzialiTS.UseSmartCard);
            Assert.Equal("S", host.GetOpzione(TipoOpzione.Utente, "sogei_usesmartcard"));

            // With the registry's test password, only that value is written.
            Utility.Tools.RegistrySet(Registry.LocalMachine, Key, "SOGEI_password_test_gestione_credenziali", "prova");
            m.UsaSmartCard = false;
            m.SaveData("DaRegistro#1");
            Assert.Equal("DaRegistro#1", Utility.Tools.RegistryGet(Registry.LocalMachine, Key, "SOGEI_password_test_gestione_credenziali"));
            Assert.Equal("cns_mode", host.BackEnd.CredenzialiTS.Password);
        }
    }
}
