/*
 * Builds an XML report for one doctor and one date range: a `records` root holds a header block,
 * then a `medico` element with one `assistito` child per patient. Each patient element carries the
 * patient's details, then the hospital admission requests, visits and PPIP items. `CreateXml` is
 * the only entry point that puts it together, and it calls the node builders in a fixed order.
 * PPIP codes go through a built-in table; unknown codes go to a per-ASL override that subclasses
 * supply, and codes that decode to nothing are left out. `SendMode` is a small holder pairing a
 * send type with a login type.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Beans;
using log4net;

namespace LACN
{
    /// <summary>
    /// Base class for the report builder; subclasses must supply `CustomDecodePpip`, and may
    /// override `RequiredPpip` and `DecodeCodiceMwPpip`.
    /// </summary>
    public abstract class XmlManagerBase : IXmlManager
    {
        /// <summary>
        /// Permette di decodificare codici PPIP specifici per la ASL.
        /// In caso il codice non rientri tra quelli gestiti dovrà restituire null
        /// </summary>
        /// <param name="Codice"></param>
        /// <returns></returns>
        protected abstract string CustomDecodePpip(string Codice);

        /// <summary>
        /// Returns a new list on every call. Its codes are exactly the codes that
        /// `DecodeCodiceMwPpip` handles in its own branches, so an override of one should be kept
        /// in step with the other.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            return new List<string>()
            {
                "0000001",
                "0000002",
                "0000003",
                "0000004",
                "0000005",
                "0000006",
                "0000007",
                "0000008",
                "0000009",

                "0000011",
                "0000012",
                "0000013",
                "0000015",
                "0000016",
                "0000017",
                "0000018",
                "0000019",
                "0000020",

                "0000145",
                "0000146",
                "0000147",
                "0000148",
                "0000149",
                "0000150",

                "0000153",
                "0000154",

                "0000157",
                "0000158",
                "0000159",
                "0000160",
                "0000161",
                "0000162",


                "0000168",

                "0000172",

                "0000176",
                "0000178",
                "0000185",
                "0000187",
                "0000188",
                "0000189",
                "0000190",
                "0000191",
                "0000192",
                "0000193",
                "0000194"
            };
        }
        /// <summary>
        /// The order of the appends fixes the element order in the output: MSH, dataoraproduzione,
        /// periodo, codiceasl, medico. Inside each assistito the order is admission requests, then
        /// visits, then PPIPs. `User`, `Assistiti` and each patient's `Ricoveri`, `Visite` and
        /// `Ppips` are dereferenced, so none may be null.
        /// </summary>
        public XmlDocument CreateXml(User User, DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti)
        {
            XmlDocument doc = new XmlDocument();

            // The empty `records` root gives `DocumentElement` a value, so the header elements
            // below have something to append to.
            doc.LoadXml("<records />");

            //struttura dell'header del messaggio 
            doc.DocumentElement.AppendChild(
                doc.CreateElement("MSH"));

            XmlElement dataora = doc.CreateElement("dataoraproduzione");
            // The production timestamp is the local clock at build time, to the second, so two
            // builds of the same data differ here.
            dataora.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            doc.DocumentElement.AppendChild(dataora);

            XmlElement periodo = doc.CreateElement("periodo");
            doc.DocumentElement.AppendChild(periodo);

            XmlElement datainizio = doc.CreateElement("datainizio");
            datainizio.InnerText = DataDa.ToString("yyyyMMdd");
            periodo.AppendChild(datainizio);

            XmlElement datafine = doc.CreateElement("datafine");
            datafine.InnerText = DataA.ToString("yyyyMMdd");
            periodo.AppendChild(datafine);

            XmlElement codiceasl = doc.CreateElement("codiceasl");
            // The ASL element joins the region code and the ASL code. Only `User.CodiceAsl` on its
            // own is passed to the PPIP decoding later.
            codiceasl.InnerText = User.CodiceRegione + User.CodiceAsl;
            doc.DocumentElement.AppendChild(codiceasl);

            XmlElement medico = doc.CreateElement("medico");
            doc.DocumentElement.AppendChild(medico);

            XmlElement codiceregionalemedico = doc.CreateElement("codiceregionalemedico");
            // Left-pads to exactly six characters by adding six zeros and keeping the last six.
            // For example, "123" becomes "000000123" and then "000123". A null code gives
            // "000000". A code longer than six, such as "1234567", keeps only its last six
            // characters, "234567".
            string codiceMedico = "000000" + User.CodiceRegionale;
            codiceMedico = codiceMedico.Substring(codiceMedico.Length - 6);
            codiceregionalemedico.InnerText = codiceMedico;
            medico.AppendChild(codiceregionalemedico);

            XmlElement codicefiscalemedico = doc.CreateElement("codicefiscalemedico");
            codicefiscalemedico.InnerText = User.CodiceFiscale;
            medico.AppendChild(codicefiscalemedico);

            XmlElement cognomemedico = doc.CreateElement("cognomemedico");
            cognomemedico.InnerText = User.Cognome;
            medico.AppendChild(cognomemedico);

            XmlElement nomemedico = doc.CreateElement("nomemedico");
            nomemedico.InnerText = User.Nome;
            medico.AppendChild(nomemedico);


            // Each patient element is attached to `medico` before its children are added. This
            // works because `XmlElement` children can be appended after the parent is in the tree.
            foreach (Assistito59Bis assistito in Assistiti)
            {
                XmlElement assistitoNode = CreaNodeAssistito(doc, assistito);

                medico.AppendChild(assistitoNode);





                foreach (Ricovero ricovero in assistito.Ricoveri)
                {
                    XmlNode rrNode = CreaNodoRichiestaRicovero(ricovero, doc);

                    assistitoNode.AppendChild(rrNode);
                }

                foreach (Visita visita in assistito.Visite)
                {
                    XmlNode visitaNode = this.CreaNodoVisita(visita, doc);
                    assistitoNode.AppendChild(visitaNode);
                }

                foreach (PPIP ppip in assistito.Ppips)
                {
                    // `CreaNodoPpip` returns null when the code cannot be decoded, and such items
                    // are silently dropped from the output.
                    XmlNode ppipNode = CreaNodoPpip(ppip, doc, User.CodiceAsl);

                    if (ppipNode != null)
                    {
                        assistitoNode.AppendChild(ppipNode);
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Maps the visit type to a two-digit code. VZ01 and VZ02 map to "06" and "05", not in
        /// declaration order. Any other value hits the default branch and leaves `tipologia`
        /// present but empty.
        /// </summary>
        public XmlElement CreaNodoVisita(Visita Visita, XmlDocument Doc)
        {
            XmlElement node = Doc.CreateElement("accesso");

            XmlElement dataNode = Doc.CreateElement("data");
            dataNode.InnerText = Visita.DataEffettuazione.ToString("yyyyMMdd");
            node.AppendChild(dataNode);
            
            XmlElement tipoNode = Doc.CreateElement("tipologia");
            switch (Visita.Tipologia)
            {
                case Tipologia.V001:
                    tipoNode.InnerText = "01";
                    break;
                case Tipologia.V002:
                    tipoNode.InnerText = "02";
                    break;
                case Tipologia.V003:
                    tipoNode.InnerText = "03";
                    break;
                case Tipologia.V004:
                    tipoNode.InnerText = "04";
                    break;
                case Tipologia.VZ01:
                    tipoNode.InnerText = "06";
                    break;
                case Tipologia.VZ02:
                    tipoNode.InnerText = "05";
                    break;
                default:
                    break;
            }
            
            node.AppendChild(tipoNode);
            
            return node;
        }

        /// <summary>
        /// Produces `richiestaRicovero` with a date, a one-letter type and an optional `motivo`.
        /// The switch has no default, so a type outside the four cases gives an empty `tipologia`
        /// element.
        /// </summary>
        public XmlElement CreaNodoRichiestaRicovero(Ricovero Ricovero, XmlDocument Doc)
        {
            XmlElement node = Doc.CreateElement("richiestaRicovero");

            XmlElement dataNode = Doc.CreateElement("data");
            dataNode.InnerText = Ricovero.DataEffettuazione.ToString("yyyyMMdd");
            node.AppendChild(dataNode);

            XmlElement tipoNode = Doc.CreateElement("tipologia");
            switch (Ricovero.Tipo)
            {
                case TipoRicovero.Pronto_Soccorso:
                    tipoNode.InnerText = "P";
                    break;
                case TipoRicovero.Specialistico:
                    tipoNode.InnerText = "S";
                    break;
                case TipoRicovero.Ostetrico:
                    tipoNode.InnerText = "Y";
                    break;
                case TipoRicovero.Urgenza:
                    tipoNode.InnerText = "U";
                    break;
            }
            node.AppendChild(tipoNode);

            // When there is no reason object, no `motivo` element is written at all. This differs
            // from the empty-but-present elements used elsewhere.
            if (Ricovero.Motivo != null)
            {
                XmlElement motivoNode = CreateNodeMotivo(Doc, Ricovero.Motivo);
                node.AppendChild(motivoNode);
            }
            return node;
        }

        /// <summary>
        /// Each of the three children is written only when its string is non-empty. A reason with
        /// all fields empty still produces an empty `motivo` element.
        /// </summary>
        private XmlElement CreateNodeMotivo(XmlDocument Doc, MotivoRicovero Motivo)
        {
            XmlElement node = Doc.CreateElement("motivo");

            if (!string.IsNullOrEmpty(Motivo.Ipotesi))
            {
                XmlElement ipotesiNode = Doc.CreateElement("ipotesi");
                ipotesiNode.InnerText = Motivo.Ipotesi;
                node.AppendChild(ipotesiNode);
            }

            if (!string.IsNullOrEmpty(Motivo.CodiceICPC2))
            {
                XmlElement icpcNode = Doc.CreateElement("codiceIcpc2");
                icpcNode.InnerText = Motivo.CodiceICPC2;
                node.AppendChild(icpcNode);
            }

            if (!string.IsNullOrEmpty(Motivo.CodiceICD9))
            {
                XmlElement icdNode = Doc.CreateElement("codiceIcd9");
                icdNode.InnerText = Motivo.CodiceICD9;
                node.AppendChild(icdNode);
            }

            return node;
        }

        /// <summary>
        /// The decoded code goes into `tipologia`. The description comes from `Ppip.Descrizione`,
        /// except for the codes A101 to A108, where fixed text replaces it.
        /// </summary>
        private XmlElement CreaNodoPpip(PPIP Ppip, XmlDocument Doc, string codiceAsl)
        {
            string codiceMwPpip = DecodeCodiceMwPpip(Ppip.Codice, codiceAsl);

            // A null or empty decode, typically from `CustomDecodePpip` for an unhandled code,
            // makes the caller skip this item entirely.
            if (string.IsNullOrEmpty(codiceMwPpip)) return null;

            XmlElement ppipNode = Doc.CreateElement("ppip");

            XmlElement dataNode = Doc.CreateElement("data");
            dataNode.InnerText = Ppip.DataEffettuazione.ToString("yyyyMMdd");
            ppipNode.AppendChild(dataNode);

            XmlElement tipoNode = Doc.CreateElement("tipologia");
            tipoNode.InnerText = codiceMwPpip;
            ppipNode.AppendChild(tipoNode);

            // Starts from the item's own description so that codes not listed in the switch keep
            // it unchanged.
            string decodificataMw = Ppip.Descrizione;

            // The listed A-codes can only arrive here from this class's 0000176 branch, which
            // gives A108, or from a subclass's `CustomDecodePpip`.
            switch (codiceMwPpip)
            {
                case "A101":
                    decodificataMw = "STICK GLICEMICO (90.27.1)";
                    break;
                case "A102":
                    decodificataMw = "HB GLICATA (90.28.1)";
                    break;
                case "A103":
                    decodificataMw = "STICK URINE (90.44.3)";
                    break;
                case "A104":
                    decodificataMw = "SATURIMETRIA DIGITALE (89.65.5)";
                    break;
                case "A105":
                    decodificataMw = "EMOCROMO (90.62.2)";
                    break;
                case "A106":
                    decodificataMw = "INR (90.75.4)";
                    break;
                case "A107":
                    decodificataMw = "SPIROMETRIA (89.37.1)";
                    break;
                case "A108":
                    decodificataMw = "ECG (89.52)";
                    break;

            }

            XmlElement descrizioneNode = Doc.CreateElement("descrizione");
            descrizioneNode.InnerText = decodificataMw;
            ppipNode.AppendChild(descrizioneNode);

            return ppipNode;
        }

        /// <summary>
        /// A linear chain of exact, case-sensitive string matches from the input code to the output
        /// code. A null `Codice` matches nothing and falls through to `CustomDecodePpip`. Several
        /// inputs can share one output: 0000018, 0000019 and 0000020 all give R116.
        /// </summary>
        public virtual string DecodeCodiceMwPpip(string Codice, string codiceAsl)
        {
            if ("0000001".Equals(Codice)) return "R101";
            else if ("0000002".Equals(Codice)) return "R102";
            else if ("0000003".Equals(Codice)) return "R103";
            else if ("0000004".Equals(Codice)) return "R104";
            else if ("0000005".Equals(Codice)) return "R105";
            else if ("0000006".Equals(Codice)) return "R106";
            else if ("0000007".Equals(Codice)) return "R107";
            else if ("0000008".Equals(Codice)) return "R108";
            else if ("0000009".Equals(Codice)) return "R109";

            else if ("0000011".Equals(Codice)) return "R110";
            else if ("0000012".Equals(Codice)) return "R111";
            else if ("0000013".Equals(Codice)) return "R112";
            else if ("0000015".Equals(Codice)) return "R113";
            else if ("0000016".Equals(Codice)) return "R114";
            else if ("0000017".Equals(Codice)) return "R115";
            else if ("0000018".Equals(Codice)) return "R116";
            else if ("0000019".Equals(Codice)) return "R116";
            else if ("0000020".Equals(Codice)) return "R116";

            else if ("0000145".Equals(Codice)) return "N009";
            else if ("0000146".Equals(Codice)) return "N010";
            else if ("0000147".Equals(Codice)) return "N011";
            else if ("0000148".Equals(Codice)) return "N012";
            else if ("0000149".Equals(Codice)) return "N013";
            else if ("0000150".Equals(Codice)) return "N014";

            else if ("0000153".Equals(Codice)) return "R040";
            else if ("0000154".Equals(Codice)) return "R042";
            else if ("0000157".Equals(Codice)) return "N017";
            else if ("0000158".Equals(Codice)) return "N018";
            else if ("0000159".Equals(Codice)) return "N019";
            else if ("0000160".Equals(Codice)) return "N005";
            else if ("0000161".Equals(Codice)) return "N006";
            else if ("0000162".Equals(Codice)) return "R043";

            else if ("0000168".Equals(Codice)) return "R028";

            else if ("0000172".Equals(Codice)) return "R041";
            else if ("0000176".Equals(Codice))
            {
                // Only this branch looks at the ASL code, so `codiceAsl` must be non-null when
                // `Codice` is 0000176, because `Equals` is called on it. For example, ASL "118"
                // gives "A108" and any other ASL gives "R029".
                if (!codiceAsl.Equals("118"))
                    return "R029";
                else
                    return "A108";
            }
            else if ("0000178".Equals(Codice)) return "R038";
            else if ("0000185".Equals(Codice)) return "R031";
            else if ("0000187".Equals(Codice)) return "R032";
            else if ("0000188".Equals(Codice)) return "R030";
            else if ("0000189".Equals(Codice)) return "R026";
            else if ("0000190".Equals(Codice)) return "R027";
            else if ("0000191".Equals(Codice)) return "R022";
            else if ("0000192".Equals(Codice)) return "R023";
            else if ("0000193".Equals(Codice)) return "R024";
            else if ("0000194".Equals(Codice)) return "R025";

            else
            {
                // Codes not in the table are handed to the subclass, which returns null for codes
                // it does not handle. That null then removes the item from the report.
                return this.CustomDecodePpip(Codice);
            }
        }
        /// <summary>
        /// Writes the patient's demographic children. `codicefiscale`, `cognome`, `nome`, `sesso`,
        /// `datanascita` and `comuneNascita` are always present, even when their values are
        /// missing.
        /// </summary>
        private XmlElement CreaNodeAssistito(XmlDocument Doc, Assistito59Bis Assistito)
        {
            XmlElement assistitoNode;
            assistitoNode = Doc.CreateElement("assistito");

            XmlElement codiceFiscale;
            codiceFiscale = Doc.CreateElement("codicefiscale");
            codiceFiscale.InnerText = Assistito.CodiceFiscale;
            assistitoNode.AppendChild(codiceFiscale);

            XmlElement cognomeNode = Doc.CreateElement("cognome");
            cognomeNode.InnerText = Assistito.Cognome;
            assistitoNode.AppendChild(cognomeNode);

            XmlElement nomeNode = Doc.CreateElement("nome");
            nomeNode.InnerText = Assistito.Nome;
            assistitoNode.AppendChild(nomeNode);

            XmlElement sessoNode = Doc.CreateElement("sesso");
            // Two separate checks, not an if/else. A sex value that is neither of the two leaves
            // `sesso` empty.
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Maschile) sessoNode.InnerText = "M";
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femminile) sessoNode.InnerText = "F";
            assistitoNode.AppendChild(sessoNode);

            XmlElement dataNascitaNode = Doc.CreateElement("datanascita");
            // With no birth date, the element is still appended but left empty, so the element
            // layout stays the same for every patient.
            if (Assistito.DataNascita.HasValue)
            {
                dataNascitaNode.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
            }
            assistitoNode.AppendChild(dataNascitaNode);

            XmlElement comuneNascitaNode = CreateNodeComuneNascita(Doc, Assistito);
            assistitoNode.AppendChild(comuneNascitaNode);


            return assistitoNode;
        }

        /// <summary>
        /// Builds `comuneNascita` with optional name, cadastral-code and ISTAT-code children. Each
        /// child is omitted when its source string is null or empty, and the parent is returned
        /// even if it has no children.
        /// </summary>
        private XmlElement CreateNodeComuneNascita(XmlDocument Doc, Assistito59Bis Assistito)
        {
            XmlElement node = Doc.CreateElement("comuneNascita");

            if (!string.IsNullOrEmpty(Assistito.ComuneNascita))
            {
                XmlElement nomeNode = Doc.CreateElement("nome");
                nomeNode.InnerText = Assistito.ComuneNascita;
                node.AppendChild(nomeNode);
            }

            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceCatastale))
            {
                XmlElement catastaleNode = Doc.CreateElement("codiceCatastale");
                catastaleNode.InnerText = Assistito.ComuneNascitaCodiceCatastale;
                node.AppendChild(catastaleNode);
            }

            //Valorizzazione codice ISTAT secondo specifica (riempimento a sinistra con zeri)
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceIstat))
            {
                string comuneNascitaCodiceIstat = Assistito.ComuneNascitaCodiceIstat;

                // Same six-character left-padding as the doctor code. For example, "1234" becomes
                // "001234", and a value longer than six keeps only its last six characters.
                comuneNascitaCodiceIstat = "000000" + comuneNascitaCodiceIstat;
                comuneNascitaCodiceIstat = comuneNascitaCodiceIstat.Substring(comuneNascitaCodiceIstat.Length - 6);

                XmlElement istatNode = Doc.CreateElement("codiceIstat");
                istatNode.InnerText = comuneNascitaCodiceIstat;
                node.AppendChild(istatNode);
            }

            return node;
        }
    }
    /// <summary>
    /// Plain holder for a send type and a login type. The constructor sets both, and the properties
    /// allow them to be changed later.
    /// </summary>
    public class SendMode
    {
        private SendModeType type;

        public SendModeType Type
        {
            get { return type; }
            set { type = value; }
        }
        private LoginType login;

        public LoginType Login
        {
            get { return login; }
            set { login = value; }
        }

        public SendMode(SendModeType Type, LoginType Login)
        {
            this.type = Type;
            this.login = Login;
        }


    }
}
