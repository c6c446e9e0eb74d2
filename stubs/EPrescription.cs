// Stand-in for the host's electronic prescription bean (Eu.Teltaza.MilleCommons.Beans.Beans): a
// prescription's upload XML with its patient and prescription ids, as the host hands it to LACN.
namespace Eu.Teltaza.MilleCommons.Beans.Beans
{
    public class ePrescription
    {
        public string Data { get; set; }
        public string IdPaziente { get; set; }
        public string IdPrescription { get; set; }
    }
}
