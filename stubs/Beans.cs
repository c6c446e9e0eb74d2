// Stand-in for the host program's beans library (namespaces Beans, Beans.Beans, Beans.Interface,
// Eu.Dedalus.MilleCommons.Beans, Eu.Teltaza.MilleCommons.Beans): the data classes the host hands to
// LACN, with only the members LACN uses.
using System;
using System.Collections.Generic;
using System.IO;
using Beans.Interface;

namespace Beans.Interface
{
    public interface IIdMw
    {
        string IdStr { get; }
        string IdEsa { get; }
    }
}

namespace Beans
{
    /// <summary>An id of the host's records.</summary>
    public class IdMwGeneric : IIdMw
    {
        public IdMwGeneric(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            IdStr = id;
        }
        public string IdStr { get; }
        /// <summary>The id in the host's hexadecimal form.</summary>
        public string IdEsa => Utility.StringExtensions.StringToHex(IdStr);
        public override string ToString() => IdStr;
        public override bool Equals(object obj) => obj is IIdMw o && o.IdStr == IdStr;
        public override int GetHashCode() => IdStr.GetHashCode();
    }

    public class IdMwPatient : IdMwGeneric { public IdMwPatient(string id) : base(id) { } }

    public class IdMwUser : IdMwGeneric { public IdMwUser(string id) : base(id) { } }

    public interface IUser
    {
        string CodiceRegione { get; }
        string CodiceAsl { get; }
        string CodiceRegionale { get; }
        string CodiceFiscale { get; }
        string Cognome { get; }
        string Nome { get; }
    }

    public interface IPdsUser
    {
        string CodiceRegione { get; }
        string CodiceAsl { get; }
        string CodiceFiscale { get; }
    }

    public class User : IUser, IPdsUser
    {
        public IdMwUser IdMw { get; set; }
        public string CodiceRegione { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceRegionale { get; set; }
        public string CodiceFiscale { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public bool IsSostitutoCensitoAsl { get; set; }
    }

    public enum Convenzione { Sanitario, NonSanitario }

    public enum TipoAssistito { Residente, CasoOccasionale, Europeo, Nonassistito, TurismoSociale }

    public enum LivelloPrivacy { Appieno, Parziale, Nessuno }

    public enum tipoErrore { Nessuno, ProblemaRicovero, CodiceFiscale, DataNascita, ComuneNascita }

    public enum Tipologia
    {
        V001, V002, V003, V004, VZ01, VZ02,
        Domicilio, Ambulatorio, Punto_di_primo_intervento, Pronto_Soccorso, Pronta_disponibilit, Altro,
        PrimaVisita, VisitaDiControllo, Bilancio, PrescrizioneICP, PedInsenzionePreEvidente, PrevenzioneCitoMammo,
        Ambulatoriale, HSP, Consulenza, ADI, Day_Service,
        AmbulatoriataleBreve, AssistenzaPrimariaEmergenza, MedicinaGenerale, Ospedaliera, AssistenzaProtesica,
        DimissioniOspedaliere, DimissioniSPDC, FascicoloDigitale,
        SuccessivaPiuTardi, Chiusura, Oblazione, PromemoriaMancataVisita, Ridiscussione, CronicoNonAttivabile
    }

    public enum TipoRicovero
    {
        Pronto_Soccorso, Specialistico, Ostetrico, Urgenza, Programmato, Aggiornamento, Revoca,
        Urgente, Ottocinque, Ordinario, Preospedaliero, DayHospital, Day_Surgery, Day_Hospital, LungoDegente
    }

    public enum TipoDiagnosi { Principale, Secondaria, Sconosciuta, Concomitante, DaEscludere }

    public class Comune
    {
        public string Descrizione { get; set; }
        public string CodiceCatastale { get; set; }
        public string CodiceIstat { get; set; }
    }

    public class Paziente : Beans.PazienteBase
    {
        public IdMwPatient IdMw { get; set; }
        public string ComuneNascita { get; set; }
        public LivelloPrivacy LivelloPrivacy { get; set; }
        public string ErrorMessage { get; set; }
        public Convenzione TipoConvenzione { get; set; }
        public TipoAssistito DettaglioConvenzione { get; set; }
        /// <summary>The id of the doctor whose patient this is.</summary>
        public string Titolare { get; set; }
        /// <summary>The doctor asked that the import leave this patient's records alone.</summary>
        public bool NonModificare { get; set; }
        public List<Esenzione> Esenzioni { get; } = new List<Esenzione>();
        public List<string> Avvisi { get; } = new List<string>();
    }

    public class Assistito59Bis : Beans.PazienteBase
    {
        public Assistito59Bis() { }
        public Assistito59Bis(Paziente p) { }
        public IIdMw IdMw { get; set; }
        public string ComuneNascita { get; set; }
        public string ComuneNascitaCodiceCatastale { get; set; }
        public string ComuneNascitaCodiceIstat { get; set; }
        public LivelloPrivacy LivelloPrivacy { get; set; }
        public string ErrorMessage { get; set; }
        public bool Errore { get; set; }
        public tipoErrore TipoErrore { get; set; }
        public string DescErrore { get; set; }
        public List<Ricovero> Ricoveri { get; } = new List<Ricovero>();
        public List<Visita> Visite { get; } = new List<Visita>();
        public List<PPIP> Ppips { get; } = new List<PPIP>();
        public PDTA PDTA { get; set; }
    }

    public class Visita
    {
        public IIdMw IdPaziente { get; set; }
        public string IdPrestazioneOvisita { get; set; }
        public string NomePrestazione { get; set; }
        public Tipologia Tipologia { get; set; }
        public DateTime DataEffettuazione { get; set; }
        public string Medico { get; set; }
    }

    public class PPIP : Visita
    {
        public string Codice { get; set; }
        public string Descrizione { get; set; }
        public string Esecutore { get; set; }
    }

    public class Ricovero : Visita
    {
        public MotivoRicovero Motivo { get; set; }
        public TipoRicovero Tipo { get; set; }
        public TipoDiagnosi TipoDiagnosi { get; set; }
    }

    public class MotivoRicovero
    {
        public string Ipotesi { get; set; }
        public string CodiceICPC2 { get; set; }
        public string CodiceICD9 { get; set; }
    }

    /// <summary>A prescription held by the host.</summary>
    public class Impegnativa
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public DateTime Data { get; set; }
        /// <summary>The scanned barcodes (Bar1 + Bar2, 15 characters), when printed on a pre-numbered form.</summary>
        public string IdAggiuntivo { get; set; } = "";
        public string Commento { get; set; } = "";
        /// <summary>The prescriber, for GetImpegnativeByPrescriptorId.</summary>
        public string IdPrescrittore { get; set; }
        public bool Scansionata { get; set; }
        public string CodiceMinsan { get; set; }
        public string Descrizione { get; set; }
        public int Quantita { get; set; } = 1;
    }

    /// <summary>An exemption held on a patient's record.</summary>
    public class Esenzione
    {
        public string Codice { get; set; }
        public string Nome { get; set; }
        public DateTime? DataRilascio { get; set; }
        public DateTime? DataScadenza { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        /// <summary>"B" active, "b" no longer active.</summary>
        public string Sigla { get; set; }
    }

    public class PazienteEsenteReddito
    {
        public string IdPaziente { get; set; }
        public string CodiceFiscale { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public string CodiceEsenzione { get; set; }
        public DateTime DataDa { get; set; }
        public DateTime DataA { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceRegione { get; set; }
    }

    public class ListaPazientiPerRedditoResponse
    {
        public string CodiceAsl { get; set; }
        public string CodiceErrore { get; set; }
        public string CodiceRegione { get; set; }
        public string DescrizioneErrore { get; set; }
        public string CodiceFiscaleMedico { get; set; }
        public string UserId { get; set; }
        public List<PazienteEsenteReddito> Assistiti { get; set; }
    }

    public enum ePrescriptionErrorType
    {
        GenericError, HTTPError, CredenzialiInvalide, CredenzialiNonValide, PasswordScaduta, UtenteScaduto, UtenteDisabilitato,
        ServerNonRaggiungibile, AUTHENTICATION_ERROR, PASSWORD_EXPIRED, WRONG_CREDENTIAL_FORMAT, WRONG_PASSWORD
    }

    public class ePrescriptionException : Exception
    {
        public ePrescriptionException(ePrescriptionErrorType type, string message, Exception inner = null) : base(message, inner)
        {
            Type = type;
        }
        public ePrescriptionErrorType Type { get; }
    }

    public class Cap
    {
        public Cap(string cap, string comune, string provincia)
        {
            Id = cap; Comune = comune; Provincia = provincia;
        }
        public string Id { get; }
        public string Comune { get; }
        public string Provincia { get; }
    }

    public class PromemeoriaMailToken
    {
        public string Entry { get; set; }
        public Stream PromemmoriaStream { get; set; }
    }
}

namespace Beans.Beans
{
    public class PazienteBase
    {
        public string CodiceFiscale { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public Eu.Dedalus.MilleCommons.Beans.Sesso Sesso { get; set; }
        public DateTime? DataNascita { get; set; }
    }
}

namespace Eu.Dedalus.MilleCommons.Beans
{
    /// <summary>The host's sex enum; its generations' names for one value share that value.</summary>
    public enum Sesso
    {
        NonDefinito = 0,
        Maschile = 1, Maschio = 1, MASCHILE = 1, M = 1,
        Femminile = 2, Femmina = 2, FEMMINILE = 2, F = 2
    }
}

namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>The other generation's names for the same values.</summary>
    public static class Sesso
    {
        public const Eu.Dedalus.MilleCommons.Beans.Sesso M = Eu.Dedalus.MilleCommons.Beans.Sesso.M;
        public const Eu.Dedalus.MilleCommons.Beans.Sesso F = Eu.Dedalus.MilleCommons.Beans.Sesso.F;
    }
}
