// Stand-in for the host's credential store (Beans.Credenziali, DAO.CredenzialiManager): the
// doctor's credentials for the national service, kept on the stand-in host, and the host's yes/no
// option text.
using Millennium.Millewin.Contract;

namespace Beans
{
    public class Credenziali
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Pincode { get; set; } = "";
        public bool ProxyEnabled { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public string DataRinnovo { get; set; }
        public string GiorniAllaScadenza { get; set; }
        public bool UseSmartCard { get; set; }

        public Credenziali Copy() => (Credenziali)MemberwiseClone();
    }
}

namespace DAO
{
    public class CredenzialiManager
    {
        private readonly IMillewin millewin;

        public CredenzialiManager(IMillewin millewin)
        {
            this.millewin = millewin;
        }

        /// <summary>The credentials for the national service (Sistema TS), or, with false, the regional ones.</summary>
        public Beans.Credenziali GetCredenziali(bool sistemaTS = true)
        {
            Beans.Credenziali held = sistemaTS ? millewin.BackEnd.CredenzialiTS : millewin.BackEnd.CredenzialiRegionali;
            return (held ?? new Beans.Credenziali()).Copy();
        }

        public void SetCredenzialiTS(Beans.Credenziali credenziali)
        {
            millewin.BackEnd.CredenzialiTS = credenziali.Copy();
        }

        /// <summary>Whether the host has locked the national service's credentials.</summary>
        public bool CredenzialiTSLocked() => millewin.BackEnd.CredenzialiTSBloccate;
    }
}

namespace Millennium.Millewin.Contract
{
    public static class Utils
    {
        public static string YesNoToStr(bool value) => value ? "S" : "N";
    }
}
