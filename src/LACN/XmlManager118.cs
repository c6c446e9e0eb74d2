/*
 * Supplies the version-specific PPIP rules for XmlManagerBase through two overrides.
 * CustomDecodePpip turns a raw PPIP code into an "A1xx" code by exact string comparison, and it
 * gives null when nothing matches. RequiredPpip gives the list of raw codes for this manager. That
 * list holds the numeric "00000xx" codes and, after them, the codes that CustomDecodePpip can
 * decode.
 */
using System;
using System.Collections.Generic;

namespace LACN
{
    /// <summary>
    /// XmlManager per la vecchia versione dei protoccolli (v. 1.1.8)
    /// </summary>
    public class XmlManager118:XmlManagerBase
    {
        #region DecodePpip
        /// <summary>
        /// Tests each literal against the input with ordinal, case-sensitive equality, so the
        /// leading spaces in codes such as " 703" and "  40" must match exactly. Several inputs
        /// share one output: "1855", "CV89.37.1_3" and "ACC1855" all give "A107". A null Codice
        /// matches no literal and falls through to null.
        /// </summary>
        override protected string CustomDecodePpip(string Codice)
        {
            if ("CV7AB1B01_0".Equals(Codice)) return "A101";
            if ("3928".Equals(Codice)) return "A103";
            if (" 703".Equals(Codice)) return "A102";
            if ("1875".Equals(Codice)) return "A104";
            if (" 961".Equals(Codice)) return "A106";
            if ("1855".Equals(Codice)) return "A107";
            if ("CV89.37.1_3".Equals(Codice))  return "A107";
            if ("CV89.52_3".Equals(Codice)) return "A108";
            if ("  40".Equals(Codice)) return "A108";
            if (" 882".Equals(Codice)) return "A105";
            if ("0000296".Equals(Codice)) return "A115";
            if ("0000293".Equals(Codice)) return "A110";
            if ("0000294".Equals(Codice)) return "A111";
            if ("0000295".Equals(Codice)) return "A112";
            if ("ACC39".Equals(Codice)) return "A114";
            if ("ACC1855".Equals(Codice)) return "A107";
            if ("0000176".Equals(Codice)) return "A108";
            // Any code not listed above, for example "0000001", gives null here.
            return null;
        }
        #endregion
        #region RequiredPpip
        /// <summary>
        /// Builds a new list on each call, so callers may change it without affecting later calls.
        /// </summary>
        public override List<string> RequiredPpip()
        {
            List<string> Retval = new List<string>();
            Retval.Add("0000001");
            Retval.Add("0000002");
            Retval.Add("0000003");
            Retval.Add("0000004");
            Retval.Add("0000005");
            Retval.Add("0000006");
            Retval.Add("0000007");
            Retval.Add("0000008");
            Retval.Add("0000009");
            Retval.Add("0000011");
            Retval.Add("0000012");
            Retval.Add("0000013");
            Retval.Add("0000015");
            Retval.Add("0000016");
            Retval.Add("0000017");
            Retval.Add("0000018");
            Retval.Add("0000019");
            Retval.Add("0000020");
            Retval.Add("0000145");
            Retval.Add("0000146");
            Retval.Add("0000147");
            Retval.Add("0000148");
            Retval.Add("0000149");
            Retval.Add("0000150");
            Retval.Add("0000153");
            Retval.Add("0000154");
            Retval.Add("0000157");
            Retval.Add("0000158");
            Retval.Add("0000159");
            Retval.Add("0000160");
            Retval.Add("0000161");
            Retval.Add("0000162");
            Retval.Add("0000168");
            Retval.Add("0000172");
            Retval.Add("0000176");
            Retval.Add("0000178");
            Retval.Add("0000185");
            Retval.Add("0000187");
            Retval.Add("0000188");
            Retval.Add("0000189");
            Retval.Add("0000190");
            Retval.Add("0000191");
            Retval.Add("0000192");
            Retval.Add("0000193");
            Retval.Add("0000194");

            // From this point the list repeats the codes that CustomDecodePpip maps to "A1xx"
            // values.
            Retval.Add("3928");
            Retval.Add(" 703");
            Retval.Add("1875");
            Retval.Add(" 961");
            Retval.Add(" 882");
            Retval.Add("CV7AB1B01_0");
            Retval.Add("1855");
            Retval.Add("CV89.37.1_3");
            Retval.Add("CV89.52_3");
            Retval.Add("  40");
            Retval.Add("0000296");
            Retval.Add("0000293");
            Retval.Add("0000294");
            Retval.Add("0000295");
            Retval.Add("ACC39");
            Retval.Add("ACC1855");
            Retval.Add("0000176");
            return Retval;
        }
#endregion
    }
}
