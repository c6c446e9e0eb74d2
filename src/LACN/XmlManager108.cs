namespace LACN
{
    public class XmlManager108 : XmlManagerBase
    {
        /// <summary>
        /// Every code, null included, gives null: this manager decodes no PPIP code itself.
        /// </summary>
        protected override string CustomDecodePpip(string Codice)
        {
            return null;
        }
    }
}
