/*
 * Inherits from XmlManagerBase and overrides only CustomDecodePpip, which returns null for every
 * code.
 */
namespace LACN
{
    public class XmlManager121 : XmlManagerBase
    {
        protected override string CustomDecodePpip(string Codice)
        {
            return null;
        } 
    }
}
