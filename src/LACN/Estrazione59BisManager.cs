/*
 * Collects a doctor's patient events (hospital stays, PPIP services and visits) for a date range,
 * then builds and sends the 59bis flow. Everything depends on the region code of the logged-in
 * user and on the pre-merger ASL code given to the constructor. The GetAssistiti overloads merge
 * all events into one Assistito59Bis per patient and flag data errors on it. GetSendMode picks the
 * channel, and the Estrai/Save methods use it. They turn the list into XML through an ASL-specific
 * IXmlManager, then write a file, call a web service, go through X1V1, queue an entry, or hand off
 * to a sender loaded by reflection for some regions.
 */
using Beans;
using Beans.Commons;
using Beans.Interface;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Beans;
using log4net;
using Millennium.Log;
using Millennium.Millewin.Contract;
using Millennium.Security;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.Queue;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Utility;
using X1V1;
using X1V1Common;

namespace LACN
{
    /// <summary>
    /// Holds no resources of its own, so Dispose does nothing. Instances share the static loggers,
    /// which each constructor call reassigns.
    /// </summary>
    public class Estrazione59BisManager : IDisposable
    {
        /// <summary>
        /// Request, response and X1V1 loggers are static but are set in the constructor, so they
        /// are only usable once an instance has been built.
        /// </summary>
        private static log4net.ILog loggerRequest;
        private static log4net.ILog loggerResponse;
        private static log4net.ILog loggerX1V1;

        /// <summary>
        /// Pre-merger ASL codes compared by exact ordinal string equality throughout the class, so
        /// a value like "101 " or "0101" matches none of them.
        /// </summary>
        public const string ASL_BELLUNO = "101";
        public const string ASL_FELTRE = "102";
        public const string ASL_BASSANO = "103";
        public const string ASL_THIENE = "104";
        public const string ASL_OVEST_VICENTINO = "105";
        public const string ASL_VICENZA = "106";
        public const string ASL_CONEGLIANO = "107";
        public const string ASL_ASOLO = "108";
        public const string ASL_TREVISO = "109";
        public const string ASL_VENETOORIENTALE = "110";
        public const string ASL_VENEZIANA = "112";
        public const string ASL_MIRANO = "113";
        public const string ASL_CHIOGGIA = "114";
        public const string ASL_ALTAPADOVANA = "115";
        public const string ASL_PADOVA = "116";
        public const string ASL_ESTE = "117";
        public const string ASL_ROVIGO = "118";
        public const string ASL_VERONA = "120";
        public const string ASL_LEGNAGO = "121"; 
        public const string ASL_BUSSOLENGO = "122";


        /// <summary>
        /// Source of the current user, patient data, options and event lists; every region check
        /// casts its User to IPdsUser.
        /// </summary>
        private IMillewin millewin;
        /// <summary>
        /// Only forwarded to X1V1 in X1v1Send, where it also decides whether the XML to sign is
        /// written to loggerX1V1.
        /// </summary>
        private bool log = false;
        private string logdir;
        /// <summary>
        /// Chooses validation, error rules, send mode, endpoint and XML manager; it must not be
        /// null, because nearly every check calls Equals on it or compares against it.
        /// </summary>
        private string asl_veneto_pre_accorpamento;

        /// <summary>
        /// Reads the log4net configuration from logCfg\LACN.log.xml under the application base
        /// directory and registers it under the "LACN" repository before asking that repository for
        /// the named loggers.
        /// </summary>
        public Estrazione59BisManager(IMillewin value, string codiceAslVenetoPreAccorpamento)
        {
            string logCfgFileName = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "LACN.log.xml");
            Millennium.Log.LoggerManager.AddToLogger("LACN", new FileInfo(logCfgFileName));
            loggerRequest = log4net.LogManager.GetLogger("LACN", "LACN.RequestLogger");
            loggerResponse = log4net.LogManager.GetLogger("LACN", "LACN.ResponseLogger");
            loggerX1V1 = log4net.LogManager.GetLogger("LACN", "X1V1Logger");
            millewin = value;
            asl_veneto_pre_accorpamento = codiceAslVenetoPreAccorpamento;
        }

        /// <summary>
        /// Write-only switch read by X1v1Send; set it before sending if the X1V1 payload should be
        /// logged.
        /// </summary>
        public bool Log
        {
            set { log = value; }
        }

        /// <summary>
        /// Write-only folder handed to X1V1 as its LogDir when sending.
        /// </summary>
        public string LogDir
        {
            set { logdir = value; }
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Gate to call before using the manager: it throws with a user-facing message when the
        /// configuration cannot be used, and returns normally otherwise. Only region "050" is
        /// checked; every other region passes straight through.
        /// </summary>
        public void Enter()
        {
            if ("050".Equals(((IPdsUser)millewin.User).CodiceRegione))
            {
                // Padova (116) gets its own message and is rejected before the general list check,
                // which would also reject it.
                if (asl_veneto_pre_accorpamento.Equals(ASL_PADOVA))
                {
                    throw new Exception("Le funzioni di invio ADI e PPIP del MilleACN non sono al momento disponibili.");
                }

                // For example "116" never reaches here, "101" passes, and "111" or "119" fail with
                // the list of accepted codes.
                if (!CheckASL(asl_veneto_pre_accorpamento))
                {
                    throw new Exception("ATTENZIONE: Codice ASL non valido.\n"
                        + "La funzionalità è disponibile per le sole ASL:\n"
                        + "Ulss 1 Belluno, codice ASL: 101\n"
                        + "Ulss 2 Feltre, codice ASL: 102\n"
                        + "Ulss 3 Bassano del Grappa, codice ASL: 103\n"
                        + "Ulss 4 Thiene, codice ASL: 104\n"
                        + "Ulss 5 Ovest Vicentino, codice ASL: 105\n"
                        + "Ulss 6 Vicenza, codice ASL: 106\n"
                        + "Ulss 7 Conegliano, codice ASL: 107\n"
                        + "Ulss 8 Asolo, codice ASL: 108\n"
                        + "Ulss 9 Treviso, codice ASL: 109\n"
                        + "Ulss 10 Veneto Orientale, codice ASL: 110\n"
                        + "Ulss 12 Veneziana, codice ASL: 112\n"
                        + "Ulss 13 Mirano, codice ASL: 113\n"
                        + "Ulss 14 Chioggia, codice ASL: 114\n"
                        + "Ulss 15 Alta Padovana, codice ASL: 115\n"
                        + "Ulss 17 Este, codice ASL: 117\n"
                        + "Ulss 18 Rovigo, codice ASL: 118\n"
                        + "Ulss 20 Verona, codice ASL: 120\n"
                        + "Ulss 21 Legnago, codice ASL: 121\n"
                        + "Ulss 22 Bussolengo, codice ASL: 122\n"
                        + "Verificare la correttezza del codice ASL inserito in Millewin (Medico -> Dati personali)");
                }
            }
            return;
        }

        /// <summary>
        /// Returns true for 19 of the 20 ASL constants; ASL_PADOVA is the only one not listed, and
        /// anything else returns false.
        /// </summary>
        private bool CheckASL(string asl_pre_accorpamento)
        {
            if (asl_pre_accorpamento.Equals(ASL_BELLUNO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_FELTRE)) return true;
            if (asl_pre_accorpamento.Equals(ASL_BASSANO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_MIRANO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_THIENE)) return true;
            if (asl_pre_accorpamento.Equals(ASL_OVEST_VICENTINO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_VICENZA)) return true;
            if (asl_pre_accorpamento.Equals(ASL_CONEGLIANO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_ASOLO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_TREVISO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_VENETOORIENTALE)) return true;
            if (asl_pre_accorpamento.Equals(ASL_VENEZIANA)) return true;
            if (asl_pre_accorpamento.Equals(ASL_ALTAPADOVANA)) return true;
            if (asl_pre_accorpamento.Equals(ASL_ESTE)) return true;
            if (asl_pre_accorpamento.Equals(ASL_ROVIGO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_VERONA)) return true;
            if (asl_pre_accorpamento.Equals(ASL_LEGNAGO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_BUSSOLENGO)) return true;
            if (asl_pre_accorpamento.Equals(ASL_CHIOGGIA)) return true;
            return false;
        }

        /// <summary>
        /// Needs a non-empty CodiceRegionale on User and throws otherwise. Each selected reader
        /// appends to the same list, so a patient seen in several sources becomes one entry holding
        /// all their events. When Privacy is not Considera, only patients whose LivelloPrivacy is
        /// Appieno are returned.
        /// </summary>
        public List<Assistito59Bis> GetAssistiti(DateTime DataDa, DateTime DataA, PrivacyType Privacy, User User, bool estraiRicoveri, bool estraiPip, bool estraiVisite)
        {
            if (string.IsNullOrEmpty(User.CodiceRegionale))
            {
                throw new Exception("Non risulta valorizzato il campo Codice Regionale e/o CMG del Medico obbligatorio per accedere a questa funzionalità.");
            }

            List<Assistito59Bis> AssistitiTemp = new List<Assistito59Bis>();
            if (estraiRicoveri) AssistitiTemp = ReadRicoveri(DataDa, DataA, AssistitiTemp, User.IdMw);
            if (estraiPip)
            {
                // In region "070" the PPIP reader switches to the adapter path, which keeps only
                // services the doctor performed; other regions use the back end's PPIP/ADI/ADP
                // list.
                bool soloEseguiteDaMe = "070".Equals(((IPdsUser)millewin.User).CodiceRegione);
                AssistitiTemp = ReadPPIPs(DataDa, DataA, AssistitiTemp, User.IdMw, soloEseguiteDaMe);
            }

            if (estraiVisite) AssistitiTemp = ReadVisite(DataDa, DataA, AssistitiTemp, User.IdMw);

            // Considera returns every collected patient, including those flagged with errors.
            if (Privacy == PrivacyType.Considera) return AssistitiTemp;

            List<Assistito59Bis> Assistiti = new List<Assistito59Bis>();
            foreach (Assistito59Bis a in AssistitiTemp)
            {
                if (a.LivelloPrivacy == LivelloPrivacy.Appieno) Assistiti.Add(a);
            }

            return Assistiti;
        }

        /// <summary>
        /// Same as the flag overload with all three sources on, but PPIPs always come from the back
        /// end's list, whatever the region.
        /// </summary>
        public List<Assistito59Bis> GetAssistiti(DateTime DataDa, DateTime DataA, PrivacyType Privacy, User User)
        {
            if (string.IsNullOrEmpty(User.CodiceRegionale))
            {
                throw new Exception("Non risulta valorizzato il campo Codice Regionale e/o CMG del Medico obbligatorio per accedere a questa funzionalità.");
            }

            List<Assistito59Bis> AssistitiTemp = new List<Assistito59Bis>();
            AssistitiTemp = ReadRicoveri(DataDa, DataA, AssistitiTemp, User.IdMw);
            AssistitiTemp = ReadPPIPs(DataDa, DataA, AssistitiTemp, User.IdMw);
            AssistitiTemp = ReadVisite(DataDa, DataA, AssistitiTemp, User.IdMw);

            if (Privacy == PrivacyType.Considera) return AssistitiTemp;

            List<Assistito59Bis> Assistiti = new List<Assistito59Bis>();
            foreach (Assistito59Bis a in AssistitiTemp)
            {
                if (a.LivelloPrivacy == LivelloPrivacy.Appieno) Assistiti.Add(a);
            }

            return Assistiti;
        }

        /// <summary>
        /// Loads the doctor's visits in the range and attaches each to its patient, creating the
        /// patient on first sight. Patients that CreaAssistito excludes are skipped, so their
        /// visits are dropped.
        /// </summary>
        private List<Assistito59Bis> ReadVisite(DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti, IdMwUser UserIdMw)
        {
            List<Visita> visite = millewin.GetListaVisite(DataDa, DataA, UserIdMw);

            foreach (Visita visita in visite)
            {
                logger.Debug("ID PAZIENTE: " + visita.IdPaziente?.ToString());
                Assistito59Bis assistito = GetAssistito(visita.IdPaziente, Assistiti);
                if (assistito == null)
                {
                    assistito = CreaAssistito(visita.IdPaziente);
                    // A null entry is never added, so a later event for the same excluded patient
                    // calls CreaAssistito again and is skipped again.
                    if (assistito == null) continue;
                    Assistiti.Add(assistito);
                }
                assistito.Visite.Add(visita);
            }

            return Assistiti;
        }

        /// <summary>
        /// Default used by the four-argument GetAssistiti: the back end's PPIP list with no
        /// performer filter.
        /// </summary>
        private List<Assistito59Bis> ReadPPIPs(DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti, IdMwUser UserIdMw)
        {
            return ReadPPIPs(DataDa, DataA, Assistiti, UserIdMw, false);
        }

        /// <summary>
        /// Builds the PPIP list in one of two ways, then sorts each item into the patient's Visite
        /// or Ppips by region and service code. In the adapter path the range is widened by one day
        /// on each side; for DataDa on the 1st and DataA on the 31st the query spans the last day
        /// of the previous month through the 1st of the following month.
        /// </summary>
        private List<Assistito59Bis> ReadPPIPs(DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti, IdMwUser UserIdMw, bool soloEseguiteDaMe)
        {
            List<Visita> ppips = new List<Visita>();
            if (soloEseguiteDaMe)
            {
                IPpipPrescrAdapter<PPIP> ppiPrescrAdapter = new PpipPrescrAdapter(millewin.BackEnd);
                ppips.AddRange(ppiPrescrAdapter.GetPpip(null, UserIdMw.IdStr, null, DataDa.AddDays(-1), DataA.AddDays(1), null, null));

                if (soloEseguiteDaMe)
                {
                    // Keeps only PPIPs whose Esecutore equals the doctor's id string, before the
                    // services done on other doctors' patients are added, so that second set is
                    // not filtered this way.
                    ppips = ppips.FindAll(x => ((PPIP)x).Esecutore.Equals(UserIdMw.IdStr));
                }

                var eseguiteSuPazientiDiAltri = ppiPrescrAdapter.GetPpipEseguiteDaMeSuPazientiDiAltri(UserIdMw.IdStr, DataDa.AddDays(-1), DataA.AddDays(1));
                // The adapter may return null here, so the result is appended only when present.
                if (eseguiteSuPazientiDiAltri != null) ppips.AddRange(eseguiteSuPazientiDiAltri);

                // escludo le PIP senza idPrestazione
                ppips = ppips.FindAll(x => !string.IsNullOrEmpty(x.IdPrestazioneOvisita));
                // setto il codice della prestazione
                ppips.ForEach(x => ((PPIP)x).Codice = x.IdPrestazioneOvisita);
            }
            else
            {
                // Non-adapter path; items here may be PPIP or plain Visita, which the loop below
                // tells apart.
                ppips = millewin.GetListaPPIPAdiADp(DataDa, DataA, UserIdMw);
            }

            foreach (Visita ppip in ppips)
            {
                Assistito59Bis assistito = GetAssistito(ppip.IdPaziente, Assistiti);
                if (assistito == null)
                {
                    assistito = CreaAssistito(ppip.IdPaziente);
                    if (assistito == null) continue;
                    Assistiti.Add(assistito);
                }

                // Non-PPIP items always go to Visite. PPIP items go to Ppips unless a
                // region-specific code sends them to Visite as well or instead.
                if (ppip is PPIP)
                {
                    // For region "060" the three listed codes are copied into Visite with the
                    // description as name. There is no continue, so they still reach the Ppips.Add
                    // below and end up in both lists.
                    if ("060".Equals(((IPdsUser)millewin.User).CodiceRegione))
                    {
                        if (((PPIP)ppip).Codice == "0000031" || ((PPIP)ppip).Codice == "0000032" || ((PPIP)ppip).Codice == "0000033")
                        {
                            ppip.NomePrestazione = ((PPIP)ppip).Descrizione;
                            assistito.Visite.Add(ppip);
                        }
                    }

                    // For region "070" the five listed codes become visits with a Tipologia set
                    // from the code, and continue skips Ppips, so they appear only in Visite.
                    if ("070".Equals(((IPdsUser)millewin.User).CodiceRegione))
                    {
                        if (((PPIP)ppip).Codice == "0000023" || ((PPIP)ppip).Codice == "0000024" || ((PPIP)ppip).Codice == "0000289" || ((PPIP)ppip).Codice == "0000290" || ((PPIP)ppip).Codice == "0000312")
                        {
                            ppip.NomePrestazione = ((PPIP)ppip).Descrizione;

                            if ("0000024".Equals(((PPIP)ppip).Codice) || "0000290".Equals(((PPIP)ppip).Codice))
                            {
                                ppip.Tipologia = Tipologia.DimissioniOspedaliere;
                            }
                            if ("0000023".Equals(((PPIP)ppip).Codice) || "0000289".Equals(((PPIP)ppip).Codice))
                            {
                                ppip.Tipologia = Tipologia.DimissioniSPDC;
                            }
                            if ("0000312".Equals(((PPIP)ppip).Codice))
                            {
                                ppip.Tipologia = Tipologia.FascicoloDigitale;
                            }
                            assistito.Visite.Add(ppip);
                            continue;
                        }
                    }

                    assistito.Ppips.Add(ppip as PPIP);
                }
                else
                {
                    assistito.Visite.Add(ppip);
                }
            }

            return Assistiti;
        }

        /// <summary>
        /// Fetches stays from DataDa to one month past DataA, then keeps those whose
        /// DataEffettuazione month number equals DataDa's. For example DataDa 1 March and DataA 31
        /// March fetch through 30 April (AddMonths clamps the day) and keep only March stays. Only
        /// the month is compared, not the year.
        /// </summary>
        private List<Assistito59Bis> ReadRicoveri(DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti, IdMwUser UserIdMw)
        {
            List<Ricovero> ricoveri = millewin.GetListaRicoveri(DataDa, DataA.AddMonths(1), UserIdMw);

            foreach (Ricovero ricovero in ricoveri)
            {
                if (ricovero.DataEffettuazione.Month == DataDa.Month)
                {
                    Assistito59Bis assistito = GetAssistito(ricovero.IdPaziente, Assistiti);
                    if (assistito == null)
                    {
                        assistito = CreaAssistito(ricovero.IdPaziente);
                        if (assistito == null) continue;
                        Assistiti.Add(assistito);
                    }

                    // Flags the patient when the ASL needs a reason and the stay has no ICD9 code,
                    // hypothesis or ICPC2 code; ricovero.Motivo must not be null. The stay is
                    // still added, and a later check can overwrite TipoErrore and DescErrore.
                    if (MotivoObbligatorioPerRicovero() && string.IsNullOrEmpty(ricovero.Motivo.CodiceICD9) && string.IsNullOrEmpty(ricovero.Motivo.Ipotesi) && string.IsNullOrEmpty(ricovero.Motivo.CodiceICPC2))
                    {
                        assistito.Errore = true;
                        assistito.TipoErrore = tipoErrore.ProblemaRicovero;
                        assistito.DescErrore = "Associare un problema al ricovero del giorno " + ricovero.DataEffettuazione.ToString("dd/MM/yyyy");
                    }

                    assistito.Ricoveri.Add(ricovero);
                }
            }

            return Assistiti;
        }

        /// <summary>
        /// Loads the patient by IdEsa and returns null for patients excluded from the flow, which
        /// makes every caller skip the event. Otherwise it copies identity data, with names
        /// upper-cased (Cognome and Nome must be non-null), and sets error flags. When several
        /// checks fail, the last one sets TipoErrore.
        /// </summary>
        public Assistito59Bis CreaAssistito(IIdMw IdPazienteMw)
        {
            Beans.Paziente p = millewin.GetPazientePerFlussi(IdPazienteMw.IdEsa);
            // Outside region "060" only patients with TipoConvenzione NonSanitario are kept. In
            // "060" the choice is made on DettaglioConvenzione instead, where four assistito types
            // are dropped and all others kept.
            if (((Beans.IPdsUser)millewin.User).CodiceRegione != "060")
            {
                if (p.TipoConvenzione != Beans.Convenzione.NonSanitario) return null;
            }
            else
            {
                if (p.DettaglioConvenzione == TipoAssistito.CasoOccasionale || p.DettaglioConvenzione == TipoAssistito.Europeo || p.DettaglioConvenzione == TipoAssistito.Nonassistito || p.DettaglioConvenzione == TipoAssistito.TurismoSociale) return null;
            }

            Assistito59Bis assistito = new Assistito59Bis(p);
            assistito.IdMw = new IdMwPatient(p.IdMw.IdStr);
            assistito.Cognome = p.Cognome.ToUpper();
            assistito.Nome = p.Nome.ToUpper();
            assistito.DataNascita = p.DataNascita;
            assistito.CodiceFiscale = p.CodiceFiscale;
            assistito.ComuneNascita = p.ComuneNascita;

            #region VENETO ARGUS
            if (!string.IsNullOrEmpty(assistito.ComuneNascita))
            {
                // Looks up the birth municipality by name and takes the first match for both
                // codes; with no match both codes stay unset.
                List<Comune> comuni = millewin.GetComuni(p.ComuneNascita);
                if (comuni.Count > 0)
                {
                    assistito.ComuneNascitaCodiceCatastale = comuni[0].CodiceCatastale;
                    assistito.ComuneNascitaCodiceIstat = comuni[0].CodiceIstat;
                }
            }
            #endregion

            assistito.Sesso = p.Sesso;
            assistito.LivelloPrivacy = p.LivelloPrivacy;
            assistito.ErrorMessage = p.ErrorMessage;

            // Empty or invalid tax codes flag CodiceFiscale. A missing birth date then overwrites
            // that with DataNascita, so a patient with both problems reports DataNascita.
            if (string.IsNullOrEmpty(assistito.CodiceFiscale) || !CodiceFiscaleUtils.Check(assistito.CodiceFiscale))
            {
                assistito.Errore = true;
                assistito.TipoErrore = tipoErrore.CodiceFiscale;
            }

            if (!assistito.DataNascita.HasValue)
            {
                assistito.Errore = true;
                assistito.TipoErrore = tipoErrore.DataNascita;
            }

            // Only these four ASLs need some birth-place data. The error fires only when the name
            // and both codes are all empty, so a name alone is enough.
            if (asl_veneto_pre_accorpamento.Equals(ASL_BASSANO)
                || asl_veneto_pre_accorpamento.Equals(ASL_MIRANO)
                || asl_veneto_pre_accorpamento.Equals(ASL_CHIOGGIA)
                || asl_veneto_pre_accorpamento.Equals(ASL_ROVIGO))
            {
                if (string.IsNullOrEmpty(assistito.ComuneNascita)
                    && string.IsNullOrEmpty(assistito.ComuneNascitaCodiceCatastale)
                    && string.IsNullOrEmpty(assistito.ComuneNascitaCodiceIstat))
                {
                    assistito.Errore = true;
                    assistito.TipoErrore = tipoErrore.ComuneNascita;
                }
            }

            return assistito;
        }

        /// <summary>
        /// Matches by IdEsa only; returns null when the patient is not yet in the list. The linear
        /// search runs once per event.
        /// </summary>
        private Assistito59Bis GetAssistito(IIdMw IdPaziente, List<Assistito59Bis> Assistiti)
        {
            return Assistiti.Find(a => a.IdMw.IdEsa == IdPaziente.IdEsa);
        }

        /// <summary>
        /// Region "050" picks by ASL. Six ASLs use the web service, with username/password except
        /// Ovest Vicentino, which uses none. Eight use X1V1. The remaining 050 ASLs (106, 112, 115,
        /// 116, 120, 122) fall through to File. Region "090" uses a web service without login, and
        /// every other region uses File.
        /// </summary>
        public SendMode GetSendMode()
        {
            if ("050".Equals(((IPdsUser)millewin.User).CodiceRegione))
            {
                if (ASL_TREVISO.Equals(asl_veneto_pre_accorpamento)) return new SendMode(SendModeType.WebService, LoginType.UsernamePassword);
                if (ASL_OVEST_VICENTINO.Equals(asl_veneto_pre_accorpamento)) return new SendMode(SendModeType.WebService, LoginType.None);
                if (ASL_ROVIGO.Equals(asl_veneto_pre_accorpamento)) return new SendMode(SendModeType.WebService, LoginType.UsernamePassword);
                if (ASL_CHIOGGIA.Equals(asl_veneto_pre_accorpamento)) return new SendMode(SendModeType.WebService, LoginType.UsernamePassword);
                if (ASL_BASSANO.Equals(asl_veneto_pre_accorpamento)) return new SendMode(SendModeType.WebService, LoginType.UsernamePassword);
                if (ASL_MIRANO.Equals(asl_veneto_pre_accorpamento)) return new SendMode(SendModeType.WebService, LoginType.UsernamePassword);
                if (ASL_BELLUNO.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
                if (ASL_FELTRE.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
                if (ASL_THIENE.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
                if (ASL_CONEGLIANO.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
                if (ASL_ASOLO.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
                if (ASL_VENETOORIENTALE.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
                if (ASL_ESTE.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
                if (ASL_LEGNAGO.Equals(asl_veneto_pre_accorpamento))
                {
                    LoginType loginType = GetX1V1LoginType();
                    return new SendMode(SendModeType.X1V1, loginType);
                }
            }
            if ("090".Equals(((IPdsUser)millewin.User).CodiceRegione))
            {
                return new SendMode(SendModeType.WebService, LoginType.None);
            }
            return new SendMode(SendModeType.File, LoginType.None);
        }

        /// <summary>
        /// Returns None in every case, so X1V1 modes built by GetSendMode never log on.
        /// </summary>
        private LoginType GetX1V1LoginType()
        {
            return LoginType.None;
        }

        /// <summary>
        /// Reason is required for every ASL except the six listed; this is read in ReadRicoveri for
        /// each stay in the month.
        /// </summary>
        private bool MotivoObbligatorioPerRicovero()
        {
            if (ASL_BASSANO.Equals(asl_veneto_pre_accorpamento)
                || ASL_MIRANO.Equals(asl_veneto_pre_accorpamento)
                || ASL_VERONA.Equals(asl_veneto_pre_accorpamento)
                || ASL_CHIOGGIA.Equals(asl_veneto_pre_accorpamento)
                || ASL_BUSSOLENGO.Equals(asl_veneto_pre_accorpamento)
                || ASL_ALTAPADOVANA.Equals(asl_veneto_pre_accorpamento))
                return false;
            return true;
        }

        /// <summary>
        /// Uses the configured ASL, not a parameter, so the manager picked matches the
        /// constructor's code.
        /// </summary>
        private XmlDocument GeneraXml(List<Assistito59Bis> assistiti, DateTime DataDa, DateTime DataA, User FlussiUser, SendMode sm)
        {
            IXmlManager manager = GetXmlManager(asl_veneto_pre_accorpamento, sm);
            return manager.CreateXml(FlussiUser, DataDa, DataA, assistiti);
        }

        /// <summary>
        /// Returns null for any code without a branch, for example 116 or a non-Veneto value, and
        /// CreateXml would then be called on null in GeneraXml. Alta Padovana, Vicenza and
        /// Veneziana all share XmlManager112.
        /// </summary>
        public IXmlManager GetXmlManager(string asl, SendMode sm)
        {
            IXmlManager manager = null;
            if (ASL_BELLUNO.Equals(asl)) manager = new XmlManager101();
            if (ASL_FELTRE.Equals(asl)) manager = new XmlManager102();
            if (ASL_BASSANO.Equals(asl)) manager = new XmlManager103();
            if (ASL_THIENE.Equals(asl)) manager = new XmlManager104();
            if (ASL_OVEST_VICENTINO.Equals(asl)) manager = new XmlManager105();
            if (ASL_ALTAPADOVANA.Equals(asl) || ASL_VICENZA.Equals(asl)) manager = new XmlManager112();
            if (ASL_VENEZIANA.Equals(asl)) manager = new XmlManager112();
            if (ASL_MIRANO.Equals(asl)) manager = new XmlManager113();
            if (ASL_ROVIGO.Equals(asl)) manager = new XmlManager118();
            // Chioggia's XML depends on the channel: XmlManager114 for the web service, otherwise
            // the same XmlManager118 used by Rovigo.
            if (ASL_CHIOGGIA.Equals(asl))
            {
                if (sm.Type == SendModeType.WebService) manager = new XmlManager114();
                else manager = new XmlManager118();
            }
            if (ASL_CONEGLIANO.Equals(asl)) manager = new XmlManager107();
            if (ASL_ASOLO.Equals(asl)) manager = new XmlManager108();
            if (ASL_TREVISO.Equals(asl)) manager = new XmlManager109();
            if (ASL_VENETOORIENTALE.Equals(asl)) manager = new XmlManager110();
            if (ASL_ESTE.Equals(asl)) manager = new XmlManager117();
            if (ASL_VERONA.Equals(asl)) manager = new XmlManager120();
            if (ASL_LEGNAGO.Equals(asl)) manager = new XmlManager121();
            if (ASL_BUSSOLENGO.Equals(asl)) manager = new XmlManager122();

            return manager;
        }

        /// <summary>
        /// Defers sending by writing a queue entry instead of calling a service. It builds the XML,
        /// asks X1V1 to create a metadata document and keep its file name, then stores the XML as
        /// Data and the encoded parameters as DataSend. The entry has status "N" under project
        /// "DOGE". The sender is the logged-in user and the owner is FlussiUser.
        /// </summary>
        public void SaveFlussi59BisToQueue(List<Assistito59Bis> assistiti, DateTime DataDa, DateTime DataA, string Username, string Password, User FlussiUser, SendMode sm)
        {
            logger.Debug("SaveFlussi59BisToQueue");
            XmlDocument doc = GeneraXml(assistiti, DataDa, DataA, FlussiUser, sm);

            X1V1.X1V1 x1v1 = new X1V1.X1V1();
            x1v1.Init(string.Empty, FlussiUser.CodiceRegione);
            X1V1.Medico medico = new X1V1.Medico();
            medico.CodiceFiscale = FlussiUser.CodiceFiscale;
            medico.CodiceRegionale = FlussiUser.CodiceRegionale;
            medico.Cognome = FlussiUser.Cognome;
            medico.Nome = FlussiUser.Nome;
            // The returned name is passed on as file_di_metadati, so this call must complete
            // before the queue parameters are built.
            string nomeFileMetadati = x1v1.CreateDocument(medico, "PATIENT_ACN", "rv_tc_200000");

            // The queue database connection comes from the program's main DSN string; the DAO is
            // disposed when the entry has been created.
            DBConnectionParams dbConnectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            logger.Debug("scrivo nel queue.db3");
            using (QueueConsumerDao queueConsumer = new QueueConsumerDao(dbConnectionParams))
            {
                List<Beans.Commons.QueueParameter> queueParams = new List<Beans.Commons.QueueParameter>();
                queueParams.Add(new Beans.Commons.QueueParameter("Servizio", "SAT59BIS"));
                queueParams.Add(new Beans.Commons.QueueParameter("user", Username));
                queueParams.Add(new Beans.Commons.QueueParameter("password", Password));
                queueParams.Add(new Beans.Commons.QueueParameter("file_di_metadati", nomeFileMetadati));
                queueParams.Add(new Beans.Commons.QueueParameter("Inviante_flusso", millewin.User.IdMw.IdEsa));
                queueParams.Add(new Beans.Commons.QueueParameter("Titolare_flusso", FlussiUser.IdMw.IdEsa));

                Beans.Commons.QueueEntry qe = new Beans.Commons.QueueEntry();
                qe.ProjectName = "DOGE";
                qe.Status = "N";
                qe.DataSend = queueParams.EncodeParameters();
                qe.Data = doc.InnerXml;
                qe.UserIdMw = millewin.User.IdMw;

                queueConsumer.Create(qe);
                logger.Debug("entry creata");
            }
        }

        /// <summary>
        /// File mode: writes the generated XML to Filename, overwriting any existing file.
        /// </summary>
        public void EstraiFlussi59Bis(List<Assistito59Bis> assistiti, DateTime DataDa, DateTime DataA, string Filename, User FlussiUser, SendMode sm)
        {
            XmlDocument doc = GeneraXml(assistiti, DataDa, DataA, FlussiUser, sm);
            doc.Save(Filename);
        }

        /// <summary>
        /// Sends by channel and region. For WebService, XML is generated only in region "050" and
        /// routed by ASL; regions "090", "070" and "060" pass the patient list to their own
        /// senders. The region here is FlussiUser's, not the logged-in user's used by GetSendMode.
        /// File mode and unknown types do nothing.
        /// </summary>
        public void EstraiFlussi59Bis(List<Assistito59Bis> assistiti, DateTime DataDa, DateTime DataA, string Username, string Password, User FlussiUser, SendMode sm)
        {
            switch (sm.Type)
            {
                case SendModeType.WebService:
                    if ("050".Equals(FlussiUser.CodiceRegione))
                    {
                        XmlDocument doc = GeneraXml(assistiti, DataDa, DataA, FlussiUser, sm);
                        if (ASL_TREVISO.Equals(asl_veneto_pre_accorpamento)) Asl109Send(doc, Username, Password, FlussiUser);
                        if (ASL_OVEST_VICENTINO.Equals(asl_veneto_pre_accorpamento)) Asl105Send(doc, FlussiUser);
                        if (ASL_BASSANO.Equals(asl_veneto_pre_accorpamento)) AslBassanoSend(doc, Username, Password, DataDa, FlussiUser);
                        if (ASL_MIRANO.Equals(asl_veneto_pre_accorpamento)) AslMiranoSend(doc, Username, Password, DataDa, FlussiUser);
                        // Rovigo and Chioggia go straight to the shared FlussoMMG sender; Bassano
                        // and Mirano reach it through their own wrappers.
                        if (ASL_ROVIGO.Equals(asl_veneto_pre_accorpamento) || ASL_CHIOGGIA.Equals(asl_veneto_pre_accorpamento)) Asl118_114Send(doc, Username, Password, DataDa, FlussiUser);
                    }
                    if ("090".Equals(FlussiUser.CodiceRegione))
                    {
                        ToscanaSend(assistiti, FlussiUser);
                    }
                    if ("070".Equals(FlussiUser.CodiceRegione))
                    {
                        LiguriaSend(assistiti, FlussiUser, DataDa, DataA);
                    }
                    if ("060".Equals(FlussiUser.CodiceRegione))
                    {
                        FVGSend(assistiti, FlussiUser, DataDa, DataA);
                    }

                    break;
                case SendModeType.X1V1:
                    X1v1Send(GeneraXml(assistiti, DataDa, DataA, FlussiUser, sm), sm, Username, Password, FlussiUser);
                    break;
                case SendModeType.File:
                default:
                    break;
            }
        }

        /// <summary>
        /// Like the web-service branch above, but only region "060" yields a result (the FVG
        /// sender's return value); every other mode or region returns an empty string.
        /// </summary>
        public string EstraiFlussi59BisConEsito(List<Assistito59Bis> assistiti, DateTime DataDa, DateTime DataA, string Username, string Password, User FlussiUser, SendMode sm)
        {
            string result = string.Empty;
            switch (sm.Type)
            {
                case SendModeType.WebService:
                    if ("060".Equals(FlussiUser.CodiceRegione))
                    {
                        result = FVGSend(assistiti, FlussiUser, DataDa, DataA);
                    }
                    break;
                case SendModeType.File:
                    break;
                case SendModeType.X1V1:
                    break;
            }
            return result;
        }

        #region toscana
        /// <summary>
        /// Invio bis ToscanaSend
        /// </summary>
        private void ToscanaSend(List<Assistito59Bis> assistiti, User FlussiUser)
        {
            // Loads the assembly and type by name at run time; a missing assembly makes
            // Assembly.Load throw, a missing type makes CreateInstance fail, and a type not
            // implementing I59BisSender fails the cast.
            Assembly assembly = Assembly.Load("ToscanaCom");
            Type type = assembly.GetType("ToscanaCom.Toscana59BisSender");
            I59BisSender sender = (I59BisSender)Activator.CreateInstance(type);
            sender.send(assistiti, FlussiUser, millewin);
        }
        #endregion

        #region LIGURIA
        /// <summary>
        /// Invio bis LiguriaSend
        /// </summary>
        private void LiguriaSend(List<Assistito59Bis> assistiti, User FlussiUser, DateTime DataDa, DateTime DataA)
        {
            // Same run-time loading as Toscana; the Liguria sender also receives the period
            // bounds.
            Assembly assembly = Assembly.Load("SalLiguria");
            Type type = assembly.GetType("SalLiguria.SAL59BisSender");
            I59BisSenderLiguria sender = (I59BisSenderLiguria)Activator.CreateInstance(type);
            sender.send(assistiti, FlussiUser, millewin, DataDa, DataA);
        }
        #endregion

        #region FVG
        /// <summary>
        /// Invio bis FVG
        /// </summary>
        private string FVGSend(List<Assistito59Bis> assistiti, User FlussiUser, DateTime DataDa, DateTime DataA)
        {
            // Same run-time loading; its string result is what EstraiFlussi59BisConEsito returns.
            Assembly assembly = Assembly.Load("SarFVG");
            Type type = assembly.GetType("SarFVG.Servizi");
            I59BisFVGSender sender = (I59BisFVGSender)Activator.CreateInstance(type);
            return sender.InvioFlussi59Bis(assistiti, FlussiUser, millewin, DataDa, DataA);
        }
        #endregion

        #region IL MIO ASSISTITO
        /// <summary>
        /// Invio bis Ovest Vicentino
        /// </summary>
        private void Asl105Send(XmlDocument doc, User FlussiUser)
        {
            // Requires the doctor's tax code, which is both an argument of sendMessageA and a
            // field of the log entries.
            if (string.IsNullOrEmpty(FlussiUser.CodiceFiscale)) throw new Exception("Codice Fiscale Medico NON impostato");

            OvestVicentino59BisServiceReference.MmgConnectorService wsUlss5 = new OvestVicentino59BisServiceReference.MmgConnectorService();
            // An option value, when set, replaces the built-in endpoint.
            string urlTest = millewin.GetOpzione(TipoOpzione.Altro, "mw_acn\\59bis_urltest_ovestvicentino");
            if (string.IsNullOrEmpty(urlTest)) urlTest = "http://connector.health-west.example:8080/axis/services/MmgConnector";
            wsUlss5.Url = urlTest;
            wsUlss5.Timeout = GetTimeoutFromRegistry();

            string dataToSend = doc.InnerXml;
            // Rewrites both self-closing spellings of MSH as an explicit open/close pair, so the
            // element is sent in one form whichever way it was serialized.
            dataToSend = dataToSend.Replace("<MSH/>", "<MSH></MSH>");
            dataToSend = dataToSend.Replace("<MSH />", "<MSH></MSH>");
            loggerRequest.Info(new LoggerObject(dataToSend, FlussiUser.CodiceFiscale, FlussiUser.CodiceRegione));

            string response = wsUlss5.sendMessageA("SA59BIS", FlussiUser.CodiceFiscale, dataToSend);
            loggerResponse.Info(new LoggerObject(response, FlussiUser.CodiceFiscale, FlussiUser.CodiceRegione));
            // An empty response counts as success. Otherwise the HL7 v2 XML ACK is parsed, and any
            // MSA.1 other than "AA" raises an exception with code and text from MSA.6. Missing
            // nodes would cause a null dereference instead.
            if (!string.IsNullOrEmpty(response))
            {
                XmlDocument responseDoc = new XmlDocument();
                responseDoc.LoadXml(response);
                XmlNamespaceManager nsManager = new XmlNamespaceManager(responseDoc.NameTable);
                nsManager.AddNamespace("hl7", "urn:hl7-org:v2xml");
                string statoRisposta = responseDoc.SelectSingleNode("hl7:ACK/hl7:MSA/hl7:MSA.1", nsManager).InnerText;
                if (!"AA".Equals(statoRisposta))
                {
                    string codiceErrore = responseDoc.SelectSingleNode("//hl7:ACK/hl7:MSA/hl7:MSA.6/hl7:CE.1", nsManager).InnerText;
                    string descrizioneErrore = responseDoc.SelectSingleNode("//hl7:ACK/hl7:MSA/hl7:MSA.6/hl7:CE.2", nsManager).InnerText;
                    throw new Exception("Errore nell'invio dei dati: [" + codiceErrore + "] " + descrizioneErrore);
                }
            }
            return;
        }

        /// <summary>
        /// Read timeout from option mw_acn\timeout_flussi_veneto_secondi;
        /// if not set or not valid defaults to 5 minutes or 1 hour for Asl Mirano
        /// </summary>
        private int GetTimeoutFromRegistry()
        {
            string timeoutSeconds = millewin.GetOpzione(TipoOpzione.Altro, "mw_acn\\timeout_flussi_veneto_secondi");
            if (!string.IsNullOrEmpty(timeoutSeconds)
                && !timeoutSeconds.Equals("0")
                && GenericUtils.IsNumeric(timeoutSeconds))
            {
                return Convert.ToInt32(timeoutSeconds) * 1000;
            }
            else
            {
                if (ASL_MIRANO.Equals(asl_veneto_pre_accorpamento)) return 3600000;
                return 300000;
            }

        }

        /// <summary>
        /// Invio bis Treviso
        /// </summary>
        private void Asl109Send(XmlDocument doc, string Username, string Password, User FlussiUser)
        {
            if (string.IsNullOrEmpty(FlussiUser.CodiceFiscale)) throw new Exception("Codice Fiscale Medico NON impostato");

            Treviso59BisServiceReference.Servizio59BISImplService wsMir = new Treviso59BisServiceReference.Servizio59BISImplService();
            string urlTest = millewin.GetOpzione(TipoOpzione.Altro, "mw_acn\\59bis_urltest_treviso");
            if (string.IsNullOrEmpty(urlTest)) {
                urlTest = "http://10.5.10.127:8080/MIR/services/servizio59BISWS"; 
            }
            wsMir.Url = urlTest;
            wsMir.Timeout = GetTimeoutFromRegistry();

            // Writes a fixed-name XML and zip in a folder under the application base directory,
            // overwriting the previous run's files; the folder must already exist for Save to
            // succeed.
            string dirSogei = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
            string xmlFileName = Path.Combine(dirSogei, "59bisTreviso.xml");
            string zipFileName = Path.Combine(dirSogei, "59bisTreviso.zip");
            doc.Save(xmlFileName);

            Zip.ZipFile(xmlFileName, zipFileName, false);

            // The zip is read whole into memory; its length is cast to int, which assumes it is
            // under 2 GB.
            BinaryReader binReader = new BinaryReader(new FileStream(zipFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read));
            long byteReaded = new FileInfo(zipFileName).Length;
            byte[] binFile = binReader.ReadBytes((int)byteReaded);
            binReader.Close();

            loggerRequest.Info(new LoggerObject(Encoding.Default.GetString(binFile), FlussiUser.CodiceFiscale, FlussiUser.CodiceRegione));
            byte[] response = wsMir.invioTracciato(FlussiUser.CodiceFiscale, Username, Password, ASL_TREVISO, binFile);
            string responseString = Encoding.Default.GetString(response);
            loggerResponse.Info(new LoggerObject(responseString, FlussiUser.CodiceFiscale, FlussiUser.CodiceRegione));

            XmlDocument resultDoc = new XmlDocument();
            resultDoc.LoadXml(responseString);
            string codiceErrore = resultDoc.SelectSingleNode("//result/codiceErrore").InnerText;
            string descrizioneErrore = resultDoc.SelectSingleNode("//result/descrizioneErrore").InnerText;
            // Only codiceErrore "000" is success; any other value throws with the service's
            // description, and a response without these nodes fails with a null dereference.
            if ("000".Equals(codiceErrore)) return;

            throw new Exception("Errore nell'invio del flusso: " + descrizioneErrore);
        }

        /// <summary>
        /// Invio bis Asi Bassano
        /// </summary>
        private void AslBassanoSend(XmlDocument doc, string Username, string Password, DateTime DataDa, User FlussiUser)
        {
            // Bassano uses the shared FlussoMMG sender unchanged; the ASL-specific endpoint and
            // certificate are picked inside it.
            Asl118_114Send(doc, Username, Password, DataDa, FlussiUser);
        }

        /// <summary>
        /// Invio bis Asi Mirano
        /// </summary>
        private void AslMiranoSend(XmlDocument doc, string Username, string Password, DateTime DataDa, User FlussiUser)
        {
            // When the debug manager supplies a forced exchange file, its XML replaces the
            // generated document entirely before the overrides below.
            string forceExchangeXml = ManagerProxy.getInstance().DebugMessageManager.GetForcedExchangeFile("ACN_59Bis_Mirano", "InvioFlussiMirano", false, 2);
            if (!string.IsNullOrEmpty(forceExchangeXml))
            {
                doc.LoadXml(forceExchangeXml);
            }

            // Each of four values under the mw_acn registry key, when non-empty, replaces the
            // matching doctor node in the XML; missing nodes are left alone. The registry is read
            // twice per value.
            if (!string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_codiceRegionale")))
            {
                System.Xml.XmlNode nodo = doc.SelectSingleNode("//records/medico/codiceregionalemedico");
                if (nodo != null)
                {
                    nodo.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_codiceRegionale");
                }

            }

            if (!string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_codiceFiscale")))
            {
                System.Xml.XmlNode nodo = doc.SelectSingleNode("//records/medico/codicefiscalemedico");
                if (nodo != null)
                {
                    nodo.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_codiceFiscale");
                }

            }

            if (!string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_cognome")))
            {
                System.Xml.XmlNode nodo = doc.SelectSingleNode("//records/medico/cognomemedico");
                if (nodo != null)
                {
                    nodo.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_cognome");
                }

            }

            if (!string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_nome")))
            {
                System.Xml.XmlNode nodo = doc.SelectSingleNode("//records/medico/nomemedico");
                if (nodo != null)
                {
                    nodo.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Mirano_test_nome");
                }

            }

            Asl118_114Send(doc, Username, Password, DataDa, FlussiUser);
        }

        /// <summary>
        /// Invio bis Asi Rovigo
        /// </summary>
        private void Asl118_114Send(XmlDocument doc, string Username, string Password, DateTime DataDa, User FlussiUser)
        {
            if (string.IsNullOrEmpty(FlussiUser.CodiceFiscale)) throw new Exception("Codice Fiscale Medico NON impostato");

            Rovigo59BisServiceReference.FlussoMMGWSImplService wsRov = new Rovigo59BisServiceReference.FlussoMMGWSImplService();
            string urlTest = "";

            //change endpoint address for Bassano
            if (ASL_BASSANO.Equals(asl_veneto_pre_accorpamento))
            {
                urlTest = millewin.GetOpzione(TipoOpzione.Altro, "mw_acn\\59bis_urlTest_Bassano");
                if (string.IsNullOrEmpty(urlTest)) urlTest = "https://flussi.health-north.example/FlussoContattiMMGws/services/FlussoMMGWSImplService.FlussoMMGWSPort";
                // For https endpoints it installs a process-wide certificate validation callback
                // and protocol set on ServicePointManager, which affects every later HTTP call in
                // the process, and adds a client certificate.
                if (urlTest.StartsWith("https"))
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    X509Certificate2 cert = Set_x509_Bassano_certificate();
                    wsRov.ClientCertificates.Add(cert);
                }
            }
            else if (ASL_MIRANO.Equals(asl_veneto_pre_accorpamento))
            {
                urlTest = millewin.GetOpzione(TipoOpzione.Altro, "mw_acn\\59bis_urlTest_Mirano");
                if (string.IsNullOrEmpty(urlTest)) urlTest = "https://flussi.health-east.example/FlussoContattiMMGws/services/FlussoMMGWSImplService.FlussoMMGWSPort";
                if (urlTest.StartsWith("https"))
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // Mirano uses the same certificate selection as Bassano, so both share the
                    // stored serial number.
                    X509Certificate2 cert = Set_x509_Bassano_certificate();
                    wsRov.ClientCertificates.Add(cert);
                }
            }

            else
            {
                // Rovigo may take its endpoint from an option; Chioggia always uses its built-in
                // address. Any other ASL reaching this branch gets an empty Url.
                if (ASL_ROVIGO.Equals(asl_veneto_pre_accorpamento))
                {
                    urlTest = millewin.GetOpzione(TipoOpzione.Altro, "mw_acn\\59bis_urlTest_Rovigo");
                }
                if (string.IsNullOrEmpty(urlTest))
                {
                    if (ASL_ROVIGO.Equals(asl_veneto_pre_accorpamento))
                    {
                        urlTest = "http://10.150.8.53/FlussoContattiMMGws/services/FlussoMMGWSImplService.FlussoMMGWSPort/";
                    }
                    if (ASL_CHIOGGIA.Equals(asl_veneto_pre_accorpamento))
                    {
                        urlTest = "http://10.10.16.39/FlussoContattiMMGws/services/FlussoMMGWSImplService.FlussoMMGWSPort/";
                    }
                }
            }

            wsRov.Url = urlTest;
            logger.Debug("ENDPOINT ADDRESS: " + wsRov.Url);
            wsRov.Timeout = GetTimeoutFromRegistry();

            string dirSogei = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOGEI");
            // Name is the regional code followed by DataDa as yyyyMM; for a March DataDa, code R
            // gives R + year + "03" + ".xml". Later sends for the same month overwrite the file.
            string fileNameOuput = FlussiUser.CodiceRegionale + DataDa.ToString("yyyyMM");
            string xmlFileName = Path.Combine(dirSogei, fileNameOuput + ".xml");

            doc.Save(xmlFileName);
            ManagerProxy.getInstance().DebugLogManager.LogRequest(doc.InnerXml, "59Bis", fileNameOuput, ".xml", false);

            Rovigo59BisServiceReference.flussoRequest request = new Rovigo59BisServiceReference.flussoRequest();
            request.password = Password;
            request.username = Username.ToUpper();
            request.zipped = false;

            byte[] buffer = GenericUtils.EncodeAsBinary(xmlFileName);
            request.data = buffer;
            request.fileName = fileNameOuput + ".xml";
            request.mimeType = "text/xml";
            request.tipoFlusso = Rovigo59BisServiceReference.tipoFlusso.MMG;

            try
            {
                Rovigo59BisServiceReference.flussoResponse response = wsRov.invioFlusso(request);

                logger.Debug("user: " + request.username);
                logger.Debug("Response codice: " + response.codice);
                logger.Debug("Response descrizione: " + response.descrizione);

                // Only "04" returns; "06" gets a hint about extracting a whole month prepended,
                // and every other code falls through to the throw below.
                if (response.codice == "04") return;

                if (response.codice == "06")
                {
                    response.descrizione = "Verificare di aver indicato come periodo di estrazione l'intero mese.\n" + response.descrizione;
                }

                // One error detail is used as the message itself for "03" and appended otherwise.
                // Several details are serialized to a separate "_Errori.xml" file beside the sent
                // XML, and the message points there.
                if (response.errori != null)
                {
                    if (response.errori.Length == 1)
                    {
                        if (response.codice == "03")
                        {
                            response.descrizione = response.errori[0].descrizioneErrore;
                        }
                        else
                        {
                            response.descrizione = response.descrizione + Environment.NewLine + response.errori[0].descrizioneErrore;
                        }
                    }
                    else
                    {
                        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(response.errori.GetType());
                        using (StringWriter textWriter = new StringWriter())
                        {
                            serializer.Serialize(textWriter, response.errori);
                            XmlReader reader = XmlReader.Create(new StringReader(textWriter.ToString()));
                            XmlDocument outDoc = new XmlDocument();
                            outDoc.Load(reader);
                            outDoc.Save(Path.Combine(dirSogei, fileNameOuput + "_Errori.xml"));
                        }
                        response.descrizione = "Per verificare il dettaglio degli errori consultare il file: '\n" + Path.Combine(dirSogei, fileNameOuput + "_Errori.xml") + "'\n" + "(" + response.descrizione + "):";
                    }
                }
                throw new Exception(response.descrizione);
            }
            catch (SoapException e1)
            {
                logger.Error(e1);
                throw e1;
            }
            catch (Exception e2)
            {
                logger.Error(e2);
                throw e2;
            }
            finally
            {
                if (TraceExtension.TraceExtension.XmlRequest != null)
                {
                    ManagerProxy.getInstance().DebugLogManager.LogRequest(TraceExtension.TraceExtension.XmlRequest.InnerXml, "59Bis", "59bis", ".xml", false);
                }
                if (TraceExtension.TraceExtension.XmlResponse != null)
                {
                    ManagerProxy.getInstance().DebugLogManager.LogResponse(TraceExtension.TraceExtension.XmlResponse.InnerXml, "59Bis", "59bis", ".xml", false);
                }
            }


        }

        /// <summary>
        /// Picks the client certificate and remembers it by serial number in a file relative to the
        /// current directory. With no file the user chooses through a dialog and the serial is
        /// written. With a file the certificate is looked up in the store by that serial. An
        /// unreadable or empty file makes the user choose again, without rewriting the file.
        /// </summary>
        private X509Certificate2 Set_x509_Bassano_certificate()
        {

            X509Certificate2 cert = null;
            string selectedCert = String.Empty;
            if (new FileInfo("PDS\\DOGE\\_aut.tmp").Exists == false)
            {
                // forzo la scelta del certificato da parte dell'utente
                cert = CertificateManager.GetCertificateWithGui(enTipoCertificato.Client);
                Directory.CreateDirectory("PDS\\DOGE\\");
                File.WriteAllText("PDS\\DOGE\\_aut.tmp", cert.SerialNumber);
            }
            else
            {
                try
                {
                    // prendo il serial number del certificato dal file
                    selectedCert = File.ReadAllText("PDS\\DOGE\\_aut.tmp");
                }
                catch (Exception)
                {

                }

                if (!string.IsNullOrEmpty(selectedCert))
                {
                    // cerco il certificato dato il serial number
                    cert = ManagerProxy.getInstance().CertManager.getResourceFromStore(selectedCert, false);
                }
                else
                {
                    // forzo la scelta del certificato da parte dell'utente
                    cert = CertificateManager.GetCertificateWithGui(enTipoCertificato.Client);
                }
            }
            return cert;
        }

        #endregion

        #region Veneto accorpate

        /// <summary>
        /// Opens an X1V1 session for FlussiUser's region, logs on according to sm.Login, optionally
        /// logs the XML, and sends it with the doctor's identity. The service, document type and
        /// response check are handled inside SendDocumentAndCheckResponse59bis. The session is
        /// disposed by the using block.
        /// </summary>
        private void X1v1Send(XmlDocument doc, SendMode sm, string Username, string Password, User FlussiUser)
        {
            using (X1V1.X1V1 X1V1Sender = new X1V1.X1V1())
            {
                X1V1Sender.Init(string.Empty, FlussiUser.CodiceRegione);
                X1V1Sender.Log = log;
                X1V1Sender.LogDir = logdir;

                // PasswordOnly and UsernamePassword log on before sending; None sends without
                // logon, which is what GetX1V1LoginType always yields.
                switch (sm.Login)
                {
                    case LoginType.PasswordOnly:
                        X1V1Sender.Logon(Password);
                        break;
                    case LoginType.UsernamePassword:
                        X1V1Sender.Logon(Username, Password);
                        break;
                    case LoginType.None:
                        break;
                }
                string xmlToSign = doc.InnerXml;
                if (log)
                {
                    loggerX1V1.Info(xmlToSign);
                }

                X1V1.Medico medico = new X1V1.Medico();
                medico.CodiceFiscale = FlussiUser.CodiceFiscale;
                medico.CodiceRegionale = FlussiUser.CodiceRegionale;
                medico.Cognome = FlussiUser.Cognome;
                medico.Nome = FlussiUser.Nome;
                X1V1Sender.SendDocumentAndCheckResponse59bis(medico, "PATIENT_ACN", "rv_tc_200000", xmlToSign);
            }
        }
        #endregion Veneto accorpate

        /// <summary>
        /// Static class logger, initialised with the type and usable by every method regardless of
        /// the constructor's named loggers.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(typeof(Estrazione59BisManager));
    }
}
