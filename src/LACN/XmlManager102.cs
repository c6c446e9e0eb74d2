/*
 * Subclasses XmlManagerBase like XmlManager101, overriding only CustomDecodePpip, which returns
 * null whatever Codice holds.
 */
using System.Net.Cache;
using System.Web;
using Utility_2._0;
using Eu.Dedalus.MilleCommons.Utility;

namespace LACN
{
    public class XmlManager102 : XmlManagerBase
    {
        protected override string CustomDecodePpip(string Codice)
        {
            return null;
        }
    }
}
