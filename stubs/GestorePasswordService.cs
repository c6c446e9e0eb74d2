// Stand-in for the national service's password manager and its generated SOAP client
// (LACN.GestorePasswordServiceReference). It works in process: each call authenticates the request
// that GetWebRequest builds from its Basic Authorization header (nickname and current password)
// and then does the service's work on the accounts it holds. It never opens a connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;

namespace LACN.GestorePasswordServiceReference
{
    public class esitoOperazione
    {
        public string codiceEsito { get; set; }
        public string descrizioneEsito { get; set; }
    }

    public class esitoOperazioneGiorni : esitoOperazione
    {
        public string giorniAllaScadenza { get; set; }
    }

    public class esitoOperazioneDomande : esitoOperazione
    {
        public string domanda1 { get; set; }
        public string domanda2 { get; set; }
    }

    /// <summary>An account of the service.</summary>
    public class Account
    {
        public string Nickname { get; set; }
        public string Pincode { get; set; }
        public string Password { get; set; }
        public List<string> PasswordPrecedenti { get; } = new List<string>();
        public DateTime Scadenza { get; set; }
        public string Domanda1 { get; set; }
        public string Risposta1 { get; set; }
        public string Domanda2 { get; set; }
        public string Risposta2 { get; set; }
    }

    [System.Web.Services.WebServiceBinding(Name = "GestorePasswordService")]
    public class GestorePasswordService : SoapHttpClientProtocol
    {
        public const int GiorniValidita = 59;

        public static List<Account> Accounts { get; } = new List<Account>();

        private Account Authenticate(string pincode)
        {
            WebRequest request = GetWebRequest(new Uri(Url));
            string header = request.Headers["Authorization"] ?? "";
            string[] pair = header.StartsWith("Basic ")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2)
                : new[] { "", "" };
            Account account = Accounts.FirstOrDefault(a => a.Nickname == pair[0]);
            if (account == null) throw new SoapException("Nickname invalido (from client)", SoapException.ClientFaultCode);
            if (pair.Length < 2 || account.Password != pair[1]) throw new WebException("The remote server refused the credentials: HTTP 401 Unauthorized.");
            return account.Pincode == pincode ? account : null;
        }

        private static esitoOperazione Esito(string codice, string descrizione) => new esitoOperazione { codiceEsito = codice, descrizioneEsito = descrizione };

        private static readonly esitoOperazione PincodeErrato = Esito("01", "pincode non corrispondente all'utente");

        private static esitoOperazione Imposta(Account account, string nuova)
        {
            if (nuova == account.Password || account.PasswordPrecedenti.Contains(nuova))
                return Esito("03", "la nuova password deve essere diversa dalle otto precedenti");
            account.PasswordPrecedenti.Insert(0, account.Password);
            if (account.PasswordPrecedenti.Count > 8) account.PasswordPrecedenti.RemoveAt(8);
            account.Password = nuova;
            account.Scadenza = DateTime.Today.AddDays(GiorniValidita);
            return Esito("00", "operazione eseguita correttamente");
        }

        public esitoOperazione cambiaPassword(string pincode, string vecchia, string nuova)
        {
            Account a = Authenticate(pincode);
            if (a == null) return PincodeErrato;
            if (a.Password != vecchia) return Esito("02", "vecchia password errata");
            if (a.Scadenza < DateTime.Today) return Esito("04", "password scaduta");
            return Imposta(a, nuova);
        }

        public esitoOperazione cambiaPasswordScaduta(string pincode, string nuova)
        {
            Account a = Authenticate(pincode);
            if (a == null) return PincodeErrato;
            if (a.Scadenza >= DateTime.Today) return Esito("05", "la password non è scaduta");
            return Imposta(a, nuova);
        }

        public esitoOperazioneGiorni verificaGiorniScadenza(string pincode)
        {
            Account a = Authenticate(pincode);
            if (a == null) return new esitoOperazioneGiorni { codiceEsito = PincodeErrato.codiceEsito, descrizioneEsito = PincodeErrato.descrizioneEsito };
            return new esitoOperazioneGiorni { codiceEsito = "00", descrizioneEsito = "", giorniAllaScadenza = ((a.Scadenza - DateTime.Today).Days).ToString() };
        }

        public esitoOperazioneDomande recuperaDomande(string pincode)
        {
            Account a = Authenticate(pincode);
            if (a == null) return new esitoOperazioneDomande { codiceEsito = PincodeErrato.codiceEsito, descrizioneEsito = PincodeErrato.descrizioneEsito };
            return new esitoOperazioneDomande { codiceEsito = "00", descrizioneEsito = "", domanda1 = a.Domanda1, domanda2 = a.Domanda2 };
        }

        public esitoOperazione ripristinaPassword(string pincode, string nuova, string risposta1, string risposta2)
        {
            Account a = Authenticate(pincode);
            if (a == null) return PincodeErrato;
            if (!string.Equals(a.Risposta1, risposta1, StringComparison.OrdinalIgnoreCase) || !string.Equals(a.Risposta2, risposta2, StringComparison.OrdinalIgnoreCase))
                return Esito("06", "risposte alle domande di sicurezza errate");
            return Imposta(a, nuova);
        }
    }
}
