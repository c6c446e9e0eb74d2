// Stand-in for the host's PDTA (care pathway) beans read by the PDTA report builders.
using System;
using System.Collections.Generic;

namespace Beans
{
    /// <summary>The values every PDTA generation records.</summary>
    public class PdtaValori
    {
        public string Bmi { get; set; }
        public DateTime? DateBmi { get; set; }
        public bool RegAbitudineFumo { get; set; }
        public DateTime? DateFumo { get; set; }
        public bool RegConsumoAlcool { get; set; }
        public DateTime? DateAlcool { get; set; }
        public bool RegAttivitaFisica { get; set; }
        public DateTime? DateAttivitaFisica { get; set; }
        public string RegCounsellingTabagismo { get; set; }
        public string RegCounsellingAlcool { get; set; }
        public string RegMCV10Anni { get; set; }
        public DateTime? DateMCV10Anni { get; set; }
    }

    public class PDTA : PdtaValori
    {

        public IEnumerable<DiabetePDTA> ListDiabete { get; set; } = new List<DiabetePDTA>();
        public IEnumerable<BPCOpdta> ListBPCO { get; set; } = new List<BPCOpdta>();
    }

    public class PdtaValoriCounseling : PdtaValori
    {
        public string RegCounselingAlimentazione { get; set; }
        public string RegCounselingAttfisica { get; set; }
    }

    public class PDTA3 : PdtaValoriCounseling
    {
        public bool VaccAntInfluenzale { get; set; }
        public DateTime? DataVaccinoInfluenza { get; set; }
        public bool VitaminaD { get; set; }
        public IEnumerable<SCOMPpdta> ScompensiList { get; set; } = new List<SCOMPpdta>();
        public IEnumerable<DiabetePDTA> DiabetePdtaList { get; set; } = new List<DiabetePDTA>();
        public IEnumerable<BPCOpdta> BpcoPdtaList { get; set; } = new List<BPCOpdta>();
        public IEnumerable<TaoPdta> TaoNaoList { get; set; } = new List<TaoPdta>();
    }

    public class PDTA15 : PdtaValoriCounseling
    {

        public IEnumerable<TaoPdta> TaoList { get; set; } = new List<TaoPdta>();
        public IEnumerable<DiabetePDTA15> DiabeteList { get; set; } = new List<DiabetePDTA15>();
        public IEnumerable<BPCOpdta15> BpcoList { get; set; } = new List<BPCOpdta15>();
        public IEnumerable<SCOMPpdta> ScompensoList { get; set; } = new List<SCOMPpdta>();
    }

    public class DiabetePDTA
    {
        public string RegICDIXdiabete { get; set; }
        public DateTime? DataDiagnosi { get; set; }
        public string RegSenPressoria { get; set; }
        public string RegGlicata { get; set; }
        public DateTime? DataRegGlicata { get; set; }
        public bool RegPao { get; set; }
        public DateTime? DataRegPao { get; set; }
        public string RegCreatinina { get; set; }
        public DateTime? DataRegCreatinina { get; set; }
        public string RegMicroAlbuminuria { get; set; }
        public DateTime? DataRegMicroAlbuminuria { get; set; }
        public string RegColesteroloLDL { get; set; }
        public DateTime? DataRegColesteroloLDL { get; set; }
        public string RegFundus { get; set; }
        public DateTime? DataFundus { get; set; }
    }

    public class DiabetePDTA15 : DiabetePDTA
    {
        public string RegPAOmin { get; set; }
        public string RegPAOmax { get; set; }
        public string RegGlicemia { get; set; }
        public DateTime? DateRegGlicemia { get; set; }
        public bool RegUrine { get; set; }
        public DateTime? DateRegUrine { get; set; }
        public string RegColesteroloTOT { get; set; }
        public DateTime? DataRegColesteroloTot { get; set; }
        public string RegColesteroloHDL { get; set; }
        public DateTime? DataRegHDL { get; set; }
        public string RegTrigliceridi { get; set; }
        public DateTime? DataRegTrigliceridi { get; set; }
    }

    public class BPCOpdta
    {
        public string RegICDIXbpco { get; set; }
        public DateTime? DataDiagnosi { get; set; }
        public string Per100FEV1 { get; set; }
        public DateTime? DataSpirometria { get; set; }
        public string RegStadioAgenas { get; set; }
        public DateTime? DataRegStadio { get; set; }
        public bool VaccInfluenza { get; set; }
        public DateTime? DataVaccinoInfluenza { get; set; }
        public bool BroncoDilatatoreATCR03 { get; set; }
        public DateTime? DataATCR03 { get; set; }
    }

    public class BPCOpdta15 : BPCOpdta
    {
        public string RegSaturazione { get; set; }
        public DateTime? DataRegSaturazione { get; set; }
        public string RegMRC { get; set; }
        public DateTime? DataRegMRC { get; set; }
    }

    public class TaoPdta
    {
        public string CodiceTao { get; set; }
        public DateTime? DateDiagnosiTao { get; set; }
        public string RegINR { get; set; }
        public DateTime? DateINR { get; set; }
        public Dictionary<string, int> CoperturaTerapeuticaB01AF02 { get; set; }
        public Dictionary<string, int> CoperturaTerapeuticaB01AA03 { get; set; }
        public Dictionary<string, int> CoperturaTerapeuticaB01AE07 { get; set; }
        public Dictionary<string, int> CoperturaTerapeuticaB01AF01 { get; set; }
    }

    public class SCOMPpdta
    {
        public string RegICDIX_SCOMP { get; set; }
        public DateTime? DatadiagnosiICDIX_SCOMP { get; set; }
        public string RegPeso { get; set; }
        public DateTime? DataRegPeso { get; set; }
        public bool RegEmocromo { get; set; }
        public DateTime? DataRegEmocromo { get; set; }
        public string RegCreatinina { get; set; }
        public DateTime? DataRegCreatinina { get; set; }
        public string FrequenzaCardiaca { get; set; }
        public DateTime? DataFrequenza_Cardiaca { get; set; }
        public string FE { get; set; }
        public DateTime? DataEcoCardiogramma { get; set; }
        public string RegstNYHA { get; set; }
        public DateTime? DataValutazioneNYHA { get; set; }
        public string RegBNP { get; set; }
        public DateTime? DataRegBNP { get; set; }
        public bool RegECG { get; set; }
        public DateTime? DataRegECG { get; set; }
        public string RegICDIX_FANV { get; set; }
        public DateTime? DataDiagnosiICDIX_FANV { get; set; }
        public string RegCounsellingScompenso { get; set; }
        public DateTime? DataRegACE { get; set; }
    }
}
