/*
 * Specialises XmlManagerBase by overriding only CustomDecodePpip; every other member is inherited
 * unchanged.
 */
using RemoteATFPDS;
using Requests.SaveIllnessCertificate;
using System.Net.Cache;
using System.Resources;
using System.Web;
using Utility_2._0;
using X1V1Common;
using Eu.Dedalus.MilleCommons.Utility;

namespace LACN
{
    public class XmlManager101 : XmlManagerBase
    {

        protected override string CustomDecodePpip(string Codice)
        {
            // Codice is ignored, so the result is null for any input.
            return null;
        }
    }
}
