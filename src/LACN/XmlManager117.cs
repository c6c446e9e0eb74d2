/*
 * Overrides the PPIP decoding hook so that it returns null for every code.
 */
namespace LACN
{
    public class XmlManager117:XmlManagerBase
    {
        #region DecodePpip
        override protected string CustomDecodePpip(string Codice)
        {
                return null;
        }
        #endregion
    }
}
