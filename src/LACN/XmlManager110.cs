/*
 * Takes all XML building from XmlManagerBase and overrides CustomDecodePpip to return null for
 * every code.
 */
using Utility.CN;
using Beans.Beans;
using Beans;

namespace LACN
{
    public class XmlManager110 : XmlManagerBase
    {
        #region Metodi Protetti
        protected override string CustomDecodePpip(string Codice)
        {
            return null;
        }
        #endregion
    }
}
