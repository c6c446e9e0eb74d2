/*
 * Builds the records XML document by itself through IXmlManager, without XmlManagerBase. CreateXml
 * writes a root "records" element with one "medico" child, which holds the doctor's regional code
 * and fiscal code. After those come one "record" per hospital stay, visit and PPIP of each
 * patient. BuildNode fills a record and picks its "tipo", "codice" and "tiporicovero" values from
 * the runtime type of the item. DecodeCodiceMwPpip maps PPIP codes to three-digit codes.
 * RequiredPpip lists exactly the codes that mapping knows.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Beans;

namespace LACN
{
    public class XmlManager120 : IXmlManager
    {
        #region IXmlManager Members

        public XmlDocument CreateXml(User User, DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti)
        {
            XmlDocument Retval = new XmlDocument();
            Retval.LoadXml("<records />");
            XmlElement Medico = Retval.CreateElement("medico");
            Retval.DocumentElement.AppendChild(Medico);
            XmlElement CodiceRegionaleMedico = Retval.CreateElement("codiceregionalemedico");
            // Left-pads the regional code with zeros and keeps its last six characters. For
            // example, "1234" becomes "0000001234" and then "001234". A code longer than six
            // characters loses its leading characters, and a null code gives "000000".
            string CodiceRegionale = "000000" + User.CodiceRegionale;
            CodiceRegionale = CodiceRegionale.Substring(CodiceRegionale.Length - 6);
            CodiceRegionaleMedico.InnerText = CodiceRegionale;
            Medico.AppendChild(CodiceRegionaleMedico);
            XmlElement CodiceFiscaleMedico = Retval.CreateElement("codicefiscalemedico");
            CodiceFiscaleMedico.InnerText = User.CodiceFiscale;
            Medico.AppendChild(CodiceFiscaleMedico);
            // For each patient, records are appended in a fixed order: first the hospital stays,
            // then the visits, then the PPIPs. All of them are siblings under the single "medico"
            // element.
            foreach (Assistito59Bis a in Assistiti)
            {
                foreach (Ricovero r in a.Ricoveri)
                {
                    XmlNode r1 = BuildNode(a, r, Retval);
                    Medico.AppendChild(r1);
                }
                foreach (Visita v in a.Visite)
                {
                    XmlNode r1 = BuildNode(a, v, Retval);
                    Medico.AppendChild(r1);
                }
                foreach (PPIP ppip in a.Ppips)
                {
                    XmlNode r1 = BuildNode(a, ppip, Retval);
                    Medico.AppendChild(r1);
                }
            }
            return Retval;
        }

        /// <summary>
        /// Ricovero and PPIP items are passed in as Visita too, so the type checks below choose the
        /// encoding. Ricovero and PPIP are tested before the generic visit branch, and every record
        /// gets all six child elements even when some of them stay empty.
        /// </summary>
        private XmlNode BuildNode(Beans.Assistito59Bis Assistito, Beans.Visita Visita, XmlDocument Doc)
        {
            XmlElement Retval = Doc.CreateElement("record");
            XmlElement CodiceFiscale = Doc.CreateElement("codicefiscaleassistito");
            CodiceFiscale.InnerText = Assistito.CodiceFiscale;
            Retval.AppendChild(CodiceFiscale);
            XmlElement DataNascita = Doc.CreateElement("datanascitaassistito");
            // A missing birth date leaves the element present but empty.
            if (Assistito.DataNascita.HasValue)DataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
            Retval.AppendChild(DataNascita);
            XmlElement Data = Doc.CreateElement("data");
            Data.InnerText = Visita.DataEffettuazione.ToString("yyyyMMdd");
            Retval.AppendChild(Data);
            XmlElement Tipo = Doc.CreateElement("tipo");
            if (Visita is Ricovero) Tipo.InnerText = "01";
            else if (Visita is PPIP) Tipo.InnerText = "03";
            else if (Visita != null) Tipo.InnerText = "02";
            Retval.AppendChild(Tipo);
            XmlElement Codice = Doc.CreateElement("codice");
            if (Visita is Ricovero)
            {
                // This switch has no default, so any other TipoDiagnosi value leaves "codice"
                // empty.
                switch ((Visita as Ricovero).TipoDiagnosi)
                {
                    case TipoDiagnosi.Principale:
                        Codice.InnerText = "002";
                        break;
                    case TipoDiagnosi.Secondaria:
                        Codice.InnerText = "001";
                        break;
                    case TipoDiagnosi.Sconosciuta:
                        Codice.InnerText = "003";
                        break;
                }
            }
            else if (Visita is PPIP)
            {
                // Codes that DecodeCodiceMwPpip does not know give an empty "codice".
                Codice.InnerText = DecodeCodiceMwPpip((Visita as PPIP).Codice);
            }
            else if (Visita != null)
            {
                // Any Tipologia not listed here, including values added to the enum later, is
                // written as "005".
                switch (Visita.Tipologia)
                {
                    case Tipologia.AmbulatoriataleBreve:
                        Codice.InnerText = "001";
                        break;
                    case Tipologia.AssistenzaPrimariaEmergenza:
                        Codice.InnerText = "002";
                        break;
                    case Tipologia.MedicinaGenerale:
                        Codice.InnerText = "003";
                        break;
                    case Tipologia.Ospedaliera:
                        Codice.InnerText = "004";
                        break;
                    case Tipologia.AssistenzaProtesica:
                        Codice.InnerText = "006";
                        break;
                    default:
                        Codice.InnerText = "005";
                        break;
                }
            }
            Retval.AppendChild(Codice);
            // The "tiporicovero" element is appended for every record but is filled only for
            // hospital stays. Day_Surgery and Day_Hospital both give "S", Ordinario gives "P" and
            // any other type gives "U".
            XmlElement TipoRicoveroElement = Doc.CreateElement("tiporicovero");
            if (Visita is Ricovero)
            {
                switch ((Visita as Ricovero).Tipo)
                {
                    case TipoRicovero.Ordinario:
                        TipoRicoveroElement.InnerText = "P";
                        break;
                    case TipoRicovero.Day_Surgery:
                        TipoRicoveroElement.InnerText = "S";
                        break;
                    case TipoRicovero.Day_Hospital:
                        TipoRicoveroElement.InnerText = "S";
                        break;
                    default:
                        TipoRicoveroElement.InnerText = "U";
                        break;
                }
            }
            Retval.AppendChild(TipoRicoveroElement);
            return Retval;
        }

        /// <summary>
        /// Maps raw PPIP codes to output codes by exact comparison. The mapping is not a plain
        /// renumbering: "0000010" and "0000011" both give "010", and later codes shift down by one,
        /// so "0000013" gives "012". There is no entry for "0000014", so "0000015" gives "013".
        /// Codes "0000018" to "0000020" all give "124", and any other code gives "".
        /// </summary>
        private string DecodeCodiceMwPpip(string Codice)
        {
            if (Codice.Equals("0000001")) return "001";
            if (Codice.Equals("0000002")) return "002";
            if (Codice.Equals("0000003")) return "003";
            if (Codice.Equals("0000004")) return "004";
            if (Codice.Equals("0000005")) return "005";
            if (Codice.Equals("0000006")) return "006";
            if (Codice.Equals("0000007")) return "007";
            if (Codice.Equals("0000008")) return "008";
            if (Codice.Equals("0000009")) return "009";
            if (Codice.Equals("0000010")) return "010";
            if (Codice.Equals("0000011")) return "010";
            if (Codice.Equals("0000012")) return "011";
            if (Codice.Equals("0000013")) return "012";
            if (Codice.Equals("0000015")) return "013";
            if (Codice.Equals("0000016")) return "014";
            if (Codice.Equals("0000017")) return "015";
            if (Codice.Equals("0000018")) return "124";
            if (Codice.Equals("0000019")) return "124";
            if (Codice.Equals("0000020")) return "124";
            return "";
        }
        /// <summary>
        /// Returns the same 19 codes that DecodeCodiceMwPpip maps, so each listed code has a
        /// non-empty output code. The list is built fresh on each call.
        /// </summary>
        public virtual List<string> RequiredPpip()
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
            Retval.Add("0000010");
            Retval.Add("0000011");
            Retval.Add("0000012");
            Retval.Add("0000013");
            Retval.Add("0000015");
            Retval.Add("0000016");
            Retval.Add("0000017");
            Retval.Add("0000018");
            Retval.Add("0000019");
            Retval.Add("0000020");
            return Retval;
        }
        #endregion
    }
}
