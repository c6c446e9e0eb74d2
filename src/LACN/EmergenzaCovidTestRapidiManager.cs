/*
 * Sends test results to three remote SOAP services over HTTPS: one records a result, one cancels
 * it by transaction protocol, one lists results in a date range. SetCredentials must run first,
 * because it fills the shared credential fields that every call reads. All three methods follow
 * the same steps: read the endpoint from regional settings or fall back to a built-in one, then
 * either load a smart card certificate or check username and password, then build the request with
 * fields encrypted under a public key, call with a 15-second timeout, and log the traced request
 * and response XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Millennium.Security.SmartcardLibrary;
using System.Net;
using System.Net.Security;
using System.Web.Services.Protocols;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Eu.Dedalus.MilleCommons.Utility;
using System.Reflection;
using LACN.WsCovidInserimento;
using DAO.Millewin;
using LACN.WsCovidCancellazione;
using LACN.WsCovidElenco;

namespace LACN
{
  /// <summary>
  /// Holds credentials and proxy between calls, so one instance serves a single user; the value of
  /// Password also chooses between smart card mode and username/password mode.
  /// </summary>
  public class EmergenzaCovidTestRapidiManager
  {
    /// <summary>
    /// Passed as the SOAP username only when not in smart card mode; an empty value makes the
    /// non-card checks throw.
    /// </summary>
    private string Username = string.Empty;
    private string _password = string.Empty;
    /// <summary>
    /// Passed by ref to CNS.ImpostaCertificatoSogei, so any value that call stores here is kept and
    /// handed back on later calls of this instance.
    /// </summary>
    private string PinCertificatoAutenticazione = string.Empty;
    /// <summary>
    /// Stays null until SetCredentials runs, and is encrypted into the pinCodeUtente field of every
    /// request.
    /// </summary>
    private string PinUtente;
    /// <summary>
    /// Replaced on each smart card call and attached as the client certificate of that same call;
    /// it is not read in the other mode.
    /// </summary>
    private X509Certificate2 authCert;
    private WebProxy Proxy;

    public EmergenzaCovidTestRapidiManager()
    {
    }

    /// <summary>
    /// Besides holding the password, the value "cns_mode" in any letter case switches all three
    /// methods to smart card authentication; a null value would make their ToLower checks throw.
    /// </summary>
    public string Password
    {
      get
      {
        return _password;
      }
      set
      {
        _password = value;
      }
    }

    /// <summary>
    /// Besides storing the four values, this changes process-wide ServicePointManager settings, so
    /// it affects every later HTTPS connection in the application domain, not only this class.
    /// </summary>
    public void SetCredentials(string username, string password, string pin, WebProxy proxy)
    {
      // Accepts a server certificate only when the TLS policy check found no errors at all.
      ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
    (sender, certificate, chain, errors) => errors == SslPolicyErrors.None
);
      // Assigns the set of allowed protocols rather than adding to it, so this replaces any
      // protocol list chosen elsewhere with TLS 1.0, 1.1 and 1.2.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      this.Username = username;
      this.Password = password;
      this.PinUtente = pin;
      this.Proxy = proxy;
    }

    /// <summary>
    /// Returns the service receipt, or null if the service returned none. Failures from the
    /// credential checks are thrown before the try block, so they skip the error logging and the
    /// request/response trace.
    /// </summary>
    public InserimentoTestSierologicoRicevuta InserimentoTestSierologico(string esito,
                                                                         string telefono,
                                                                         string codiceFiscaleMedicoEsecutore,
                                                                         string codiceFiscaleMedicoRichiedente,
                                                                         string codiceFiscaleAssistito,
                                                                         string dataRegistrazione,
                                                                         string oraRegistrazione = "",
                                                                         string codiceTestRapido = "",
                                                                         string dataOraRisultato = "",
                                                                         string email = "",
                                                                         string codiceAccertamento = "")
    {
      // An empty setting falls back to the built-in endpoint, so the setting only overrides it.
      String URLtest = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_acn", "SOGEI_urltest_covid_inserimento", "");
      if (String.IsNullOrEmpty(URLtest))
        URLtest = "https://servizits.sanita.finanze.it/ServiziPersonaleIstruzioneWeb/services/inserimentoTestSierologico";

      // In smart card mode the card reader and the card are checked in that order, and then the
      // certificate for the requesting doctor's fiscal code is loaded into authCert.
      if (Password.ToLower() == "cns_mode")
      {
        SmartcardManager reader = SmartcardManager.GetManager();

        if (CNS.LettoreSmartCardAssente(reader))
        {
          throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
        }
        if (CNS.SmartCardAssente(reader))
        {
          throw new Exception("CNS assente o non inserita correttamente.");
        }
        authCert = CNS.ImpostaCertificatoSogei(codiceFiscaleMedicoRichiedente, ref PinCertificatoAutenticazione);
      }
      else if (Password.ToLower() != "cns_mode")
      {
        // Here the blocked marker is compared with case, so only the exact "_BLOCKED" triggers the
        // renewal message.
        if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
        {
          throw new Exception("Credenziali SOGEI non inserite!");
        }
        if (Password.Equals("_BLOCKED"))
        {
          throw new Exception("Le credenziali dell'utente non sono valide." + System.Environment.NewLine +
                              "Controllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
        }
      }
      try
      {
        InserimentoTestSierologicoRichiesta reqInserimentoTestSierologico = new InserimentoTestSierologicoRichiesta();

        // The public key of a certificate loaded from national resources encrypts the patient
        // fiscal code and the user PIN; the result is sent as Base64 text.
        RSACryptoServiceProvider MWaccessKey = (RSACryptoServiceProvider)ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer").PublicKey.Key;
        reqInserimentoTestSierologico.cfAssistito = MilleUtils.EncryptBase64(MWaccessKey, codiceFiscaleAssistito);

        reqInserimentoTestSierologico.cfMedicoTitolare = codiceFiscaleMedicoEsecutore;
        reqInserimentoTestSierologico.idUtenteRichiedente = codiceFiscaleMedicoRichiedente;
        // Date and time are joined by a space, so when oraRegistrazione is left at its default the
        // value ends with a trailing space.
        reqInserimentoTestSierologico.dataEsecuzioneTestSierologico = dataRegistrazione + " " + oraRegistrazione;
        reqInserimentoTestSierologico.pinCodeUtente = MilleUtils.EncryptBase64(MWaccessKey, PinUtente);

        // TIPO_TEST and ESITO_TEST are always sent, and TELEFONO only when given. The rapid-test
        // block adds four more entries, and EMAIL and FLG_ESENTE can be added only inside it. With
        // every optional value given and codiceAccertamento "7143", the array has nine entries;
        // without codiceTestRapido, email and codiceAccertamento are ignored.
        List<opzioniType> opz = new List<opzioniType>();
        opz.Add(new opzioniType { chiave = "TIPO_TEST", valore = "T" });
        opz.Add(new opzioniType { chiave = "ESITO_TEST", valore = esito });

        if (!string.IsNullOrEmpty(telefono))
          opz.Add(new opzioniType { chiave = "TELEFONO", valore = telefono });

        if (!string.IsNullOrEmpty(codiceTestRapido))
        {
          // VERSIONE_TRACCIATO "2.0" and a fixed CATEGORIA_TEST code go out only with a rapid-test
          // code, together with DATA_ORA_RISULTATO, which is sent even if empty.
          opz.Add(new opzioniType { chiave = "VERSIONE_TRACCIATO", valore = "2.0" });
          opz.Add(new opzioniType { chiave = "CATEGORIA_TEST", valore = "LP217198-3" });
          opz.Add(new opzioniType { chiave = "CODICE_TEST_RAPIDO", valore = codiceTestRapido });
          opz.Add(new opzioniType { chiave = "DATA_ORA_RISULTATO", valore = dataOraRisultato });

          if (!string.IsNullOrEmpty(email))
            opz.Add(new opzioniType { chiave = "EMAIL", valore = email });

          if (codiceAccertamento == "7143")
            opz.Add(new opzioniType { chiave = "FLG_ESENTE", valore = "TS" });
        }

        reqInserimentoTestSierologico.OpzioniRequest = opz.ToArray();
        // In smart card mode the username is empty and the client certificate authenticates the
        // call; otherwise the stored username and password are used.
        inserimentoTestSierologico vacPres = new inserimentoTestSierologico(Password.ToLower() != "cns_mode" ? Username : "", Password);

        vacPres.Proxy = Proxy;
        vacPres.Url = URLtest;
        vacPres.PreAuthenticate = true;
        if (Password.ToLower() == "cns_mode")
        {
          vacPres.ClientCertificates.Add(authCert);
        }

        // The timeout is in milliseconds, so the call fails after 15 seconds without a reply.
        vacPres.Timeout = 15000;
        var resp = vacPres.CallinserimentoTestSierologico(reqInserimentoTestSierologico);

        if (resp != null)
        {
          return resp;
        }
        return null;
      }
      catch (Exception ex)
      {
        // The inner message is logged before the outer one. The exception then goes to
        // MefErrorMessage, and if that call returns, throw; rethrows the original and keeps its
        // stack trace.
        if (ex.InnerException != null)
        {
          ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.InnerException.Message, "MEF", MethodBase.GetCurrentMethod().Name);
        }
        ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "MEF", MethodBase.GetCurrentMethod().Name);

        MefErrorMessage.ManageExceptionMessage(ex);
        throw;
      }
      finally
      {
        // Runs after success and after failures inside the try block, recording the traced request
        // XML and, when one was captured, the response XML.
        ManagerProxy.getInstance().DebugLogManager.LogRequest(TraceExtension.TraceExtension.XmlRequest.InnerXml, "MEF", MethodBase.GetCurrentMethod().Name);
        if (TraceExtension.TraceExtension.XmlResponse != null)
        {
          ManagerProxy.getInstance().DebugLogManager.LogResponse(TraceExtension.TraceExtension.XmlResponse.InnerXml, "MEF", MethodBase.GetCurrentMethod().Name);
        }
      }
    }

    /// <summary>
    /// Cancels a recorded result by its transaction protocol. It uses the same authentication
    /// steps, encryption and logging as the insert method, and its own endpoint setting.
    /// </summary>
    public CancellazioneTestSierologicoRicevuta CancellazioneTestSierologico(string protocollo,
                                                                             string codiceFiscaleMedicoEsecutore,
                                                                             string codiceFiscaleMedicoRichiedente,
                                                                             string codiceFiscaleAssistito)
    {
      String URLtest = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_acn", "SOGEI_urltest_covid_cancellazione", "");
      if (String.IsNullOrEmpty(URLtest))
        URLtest = "https://servizits.sanita.finanze.it/ServiziPersonaleIstruzioneWeb/services/cancellazioneTestSierologico";

      if (Password.ToLower() == "cns_mode")
      {
        SmartcardManager reader = SmartcardManager.GetManager();

        if (CNS.LettoreSmartCardAssente(reader))
        {
          throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
        }
        if (CNS.SmartCardAssente(reader))
        {
          throw new Exception("CNS assente o non inserita correttamente.");
        }
        authCert = CNS.ImpostaCertificatoSogei(codiceFiscaleMedicoRichiedente, ref PinCertificatoAutenticazione);
      }
      else if (Password.ToLower() != "cns_mode")
      {
        if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
        {
          throw new Exception("Credenziali SOGEI non inserite!");
        }
        if (Password.Equals("_BLOCKED"))
        {
          throw new Exception("Le credenziali dell'utente non sono valide." + System.Environment.NewLine +
                              "Controllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
        }
      }
      try
      {
        CancellazioneTestSierologicoRichiesta reqCancellazioneTestSierologico = new CancellazioneTestSierologicoRichiesta();

        RSACryptoServiceProvider MWaccessKey = (RSACryptoServiceProvider)ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer").PublicKey.Key;
        reqCancellazioneTestSierologico.cfAssistito = MilleUtils.EncryptBase64(MWaccessKey, codiceFiscaleAssistito);

        reqCancellazioneTestSierologico.cfMedicoTitolare = codiceFiscaleMedicoEsecutore;
        reqCancellazioneTestSierologico.idUtenteRichiedente = codiceFiscaleMedicoRichiedente;
        reqCancellazioneTestSierologico.protocolloTransazione = protocollo;
        reqCancellazioneTestSierologico.pinCodeUtente = MilleUtils.EncryptBase64(MWaccessKey, PinUtente);

        // Cancellation always sends exactly these two options, with no result or rapid-test
        // fields.
        reqCancellazioneTestSierologico.OpzioniRequest = new opzioniType[2];
        reqCancellazioneTestSierologico.OpzioniRequest[0] = new opzioniType();
        reqCancellazioneTestSierologico.OpzioniRequest[0].chiave = "TIPO_TEST";
        reqCancellazioneTestSierologico.OpzioniRequest[0].valore = "T";

        reqCancellazioneTestSierologico.OpzioniRequest[1] = new opzioniType();
        reqCancellazioneTestSierologico.OpzioniRequest[1].chiave = "VERSIONE_TRACCIATO";
        reqCancellazioneTestSierologico.OpzioniRequest[1].valore = "2.0";

        cancellazioneTestSierologico vacPres = new cancellazioneTestSierologico(Password.ToLower() != "cns_mode" ? Username : "", Password);

        vacPres.Url = URLtest;
        vacPres.PreAuthenticate = true;
        if (Password.ToLower() == "cns_mode")
        {
          vacPres.ClientCertificates.Add(authCert);
        }

        vacPres.Timeout = 15000;
        // Setting the proxy after the timeout is harmless, since both only take effect when the
        // call is made.
        vacPres.Proxy = Proxy;

        var resp = vacPres.CallcancellazioneTestSierologico(reqCancellazioneTestSierologico);

        if (resp != null)
        {
          return resp;
        }
        return null;
      }
      catch (Exception ex)
      {
        if (ex.InnerException != null)
        {
          ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.InnerException.Message, "MEF", MethodBase.GetCurrentMethod().Name);
        }
        ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "MEF", MethodBase.GetCurrentMethod().Name);
        MefErrorMessage.ManageExceptionMessage(ex);
        throw;
      }
      finally
      {
        ManagerProxy.getInstance().DebugLogManager.LogRequest(TraceExtension.TraceExtension.XmlRequest.InnerXml, "MEF", MethodBase.GetCurrentMethod().Name);
        if (TraceExtension.TraceExtension.XmlResponse != null)
        {
          ManagerProxy.getInstance().DebugLogManager.LogResponse(TraceExtension.TraceExtension.XmlResponse.InnerXml, "MEF", MethodBase.GetCurrentMethod().Name);
        }
      }
    }


    /// <summary>
    /// Lists the results of one doctor between dataDa and dataA and flattens each entry into a
    /// dictionary of strings. Returns null when there is no response or no list, and an empty list
    /// when the service returns an empty array.
    /// </summary>
    public List<Dictionary<string, string>> ElencoTestSierologici(string dataDa,
                                                                  string dataA,
                                                                  string codiceFiscaleMedicoEsecutore,
                                                                  string codiceFiscaleMedicoRichiedente)
    {
      String URLtest = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_acn", "SOGEI_urltest_covid_lista", "");
      if (String.IsNullOrEmpty(URLtest))
        URLtest = "https://servizits.sanita.finanze.it/ServiziPersonaleIstruzioneWeb/services/elencoTestSierologici";

      if (Password.ToLower() == "cns_mode")
      {
        SmartcardManager reader = SmartcardManager.GetManager();

        if (CNS.LettoreSmartCardAssente(reader))
        {
          throw new Exception("Lettore di Smart Card assente. Riconnetterlo e riavviare l'applicazione.");
        }
        if (CNS.SmartCardAssente(reader))
        {
          throw new Exception("CNS assente o non inserita correttamente.");
        }
        authCert = CNS.ImpostaCertificatoSogei(codiceFiscaleMedicoRichiedente, ref PinCertificatoAutenticazione);
      }
      else if (Password.ToLower() != "cns_mode")
      {
        if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
        {
          throw new Exception("Credenziali SOGEI non inserite!");
        }
        if (Password.Equals("_BLOCKED"))
        {
          throw new Exception("Le credenziali dell'utente non sono valide." + System.Environment.NewLine +
                              "Controllare o rinnovare le stesse se scadute collegandosi al portale Progetto Tessera Sanitaria.");
        }
      }

      try
      {
        // Only TIPO_TEST is sent, and no patient fiscal code, so the key below encrypts just the
        // PIN.
        List<opzioniType> opz = new List<opzioniType>();
        opz.Add(new opzioniType { chiave = "TIPO_TEST", valore = "T" });

        ElencoTestSierologiciRichiesta reqElencoTestSierologici = new ElencoTestSierologiciRichiesta();

        RSACryptoServiceProvider MWaccessKey = (RSACryptoServiceProvider)ManagerProxy.getInstance().CertManager.getResourceForNation("SOGEI\\SanitelCF.cer").PublicKey.Key;


        reqElencoTestSierologici.cfMedicoTitolare = codiceFiscaleMedicoEsecutore;
        reqElencoTestSierologici.idUtenteRichiedente = codiceFiscaleMedicoRichiedente;
        reqElencoTestSierologici.dataDa = dataDa;
        reqElencoTestSierologici.dataA = dataA;
        reqElencoTestSierologici.pinCodeUtente = MilleUtils.EncryptBase64(MWaccessKey, PinUtente);
        reqElencoTestSierologici.OpzioniRequest = opz.ToArray();

        // Unlike the other two methods, this passes the stored username in both modes.
        elencoTestSierologici vacPres = new elencoTestSierologici(Username, Password);

        vacPres.Url = URLtest;
        vacPres.PreAuthenticate = true;
        if (Password.ToLower() == "cns_mode")
        {
          vacPres.ClientCertificates.Add(authCert);
        }

        vacPres.Timeout = 15000;
        vacPres.Proxy = Proxy;

        var resp = vacPres.CallelencoTestSierologici(reqElencoTestSierologici);
        var res = new List<Dictionary<string, string>>();
        // Each entry becomes a dictionary with the same seven keys. Names are trimmed, and
        // telefono is null when the option is absent. risultato is "POSITIVO" for ESITO_TEST "P",
        // "NEGATIVO" for any other value including null, and an empty string when there is no
        // ESITO_TEST option.
        if (resp != null && resp.listaTestSierologici != null)
        {
          foreach (var item in resp.listaTestSierologici.ToList())
          {
            res.Add(new Dictionary<string, string>
            {
              { "dataTest", item.dataTest},
              { "cognomeAssistito", item.cognomeAssistito.Trim()},
              { "nomeAssistito", item.nomeAssistito.Trim()},
              { "cfAssistito", item.cfAssistito},
              { "telefono", item.opzioniTest?.FirstOrDefault(o=> o.chiave == "TELEFONO")?.valore },
              { "risultato", (item.opzioniTest?.FirstOrDefault(o=> o.chiave == "ESITO_TEST") != null ? (item.opzioniTest?.FirstOrDefault(o=> o.chiave == "ESITO_TEST")?.valore=="P"?"POSITIVO":"NEGATIVO") : "" ) } ,
              { "protocolloTransazione", item.protocolloTransazione}
            });
          }
          return res;

        }
        return null;
      }
      catch (Exception ex)
      {
        // Error handling and the finally trace follow the same order as in the insert method.
        if (ex.InnerException != null)
        {
          ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.InnerException.Message, "MEF", MethodBase.GetCurrentMethod().Name);
        }
        ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "MEF", MethodBase.GetCurrentMethod().Name);

        MefErrorMessage.ManageExceptionMessage(ex);
        throw;
      }
      finally
      {
        ManagerProxy.getInstance().DebugLogManager.LogRequest(TraceExtension.TraceExtension.XmlRequest.InnerXml, "MEF", MethodBase.GetCurrentMethod().Name);
        if (TraceExtension.TraceExtension.XmlResponse != null)
        {
          ManagerProxy.getInstance().DebugLogManager.LogResponse(TraceExtension.TraceExtension.XmlResponse.InnerXml, "MEF", MethodBase.GetCurrentMethod().Name);
        }
      }
    }
  }
}
