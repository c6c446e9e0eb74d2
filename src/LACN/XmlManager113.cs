/*
 * Builds an XML report for one doctor and a date range, turning the doctor's data and a list of
 * patients into nested elements under a records root. CreateXml is the entry point: it writes the
 * production timestamp, the period, the ASL code and a medico element, then appends an assistito
 * element for each patient, filled by the builders for admission requests, visits and PPIP
 * services. A patient with a PDTA also gets a second assistito element whose fiscal code is
 * enciphered with the doctor's fiscal code and whose other personal fields are blank or cut down
 * to the birth year. Every builder creates its elements through the XmlDocument passed in, which
 * is the only state they share. Most dates are written as yyyyMMdd, and several measurement fields
 * have their decimal point turned into a comma.
 */
using System;
using System.Collections.Generic;
using Beans;
using System.Xml;
using Utility;
using Eu.Dedalus.MilleCommons.Utility;

namespace LACN
{
    /// <summary>
    /// Holds no fields, so each CreateXml call works only on the document it creates, and one
    /// instance can be reused.
    /// </summary>
    public class XmlManager113 : IXmlManager
    {


        #region IXmlManager Members

        /// <summary>
        /// DataDa and DataA are written as dates only, with their time of day dropped. A null
        /// Assistiti list still yields a full header and a medico element with no patients.
        /// </summary>
        public XmlDocument CreateXml(User User, DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti)
        {
            XmlDocument doc = new XmlDocument();
            // The empty records root is the DocumentElement that the header elements and medico
            // are appended to, in the order they are created.
            doc.LoadXml("<records />");

            XmlElement xmlNode;
            XmlNode rootNode;
            XmlNode rootDataOraProd;
            xmlNode = doc.CreateElement("dataoraproduzione");
            // Local time down to the second, as 14 digits with no separators.
            xmlNode.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            doc.DocumentElement.AppendChild(xmlNode);
            rootDataOraProd = doc.CreateElement("periodo");
            doc.DocumentElement.AppendChild(rootDataOraProd);
            XmlElement xmlDataInizio;
            XmlElement xmlDataFine;
            xmlDataInizio = doc.CreateElement("datainizio");
            xmlDataInizio.InnerText = DataDa.ToString("yyyyMMdd");
            rootDataOraProd.AppendChild(xmlDataInizio);
            xmlDataFine = doc.CreateElement("datafine");
            xmlDataFine.InnerText = DataA.ToString("yyyyMMdd");
            rootDataOraProd.AppendChild(xmlDataFine);
            XmlNode assistitoNode;
            XmlElement xmlNodeLacn;
            xmlNode = doc.CreateElement("codiceasl");
            // Region and ASL codes are joined with no separator, so their own lengths decide the
            // split.
            xmlNode.InnerText = User.CodiceRegione + User.CodiceAsl;
            doc.DocumentElement.AppendChild(xmlNode);
            rootNode = doc.CreateElement("medico");
            doc.DocumentElement.AppendChild(rootNode);
            xmlNodeLacn = doc.CreateElement("codiceregionalemedico");
            // Left-pads to exactly six characters: "1234" becomes "0000001234" and the last six
            // give "001234". A code longer than six keeps only its last six, so "1234567" gives
            // "234567".
            string CodiceRegionale = "000000" + User.CodiceRegionale;
            CodiceRegionale = CodiceRegionale.Substring(CodiceRegionale.Length - 6);
            // Each of the four doctor fields reads its own value under the same HKLM key. A
            // non-empty value replaces the User field, and an empty or missing one keeps it. The
            // registry is read a second time to take the value.
            if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceRegionale")))
                xmlNodeLacn.InnerText = CodiceRegionale;
            else
                xmlNodeLacn.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceRegionale");
            rootNode.AppendChild(xmlNodeLacn);
            xmlNodeLacn = doc.CreateElement("codicefiscalemedico");
            if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceFiscale")))
                xmlNodeLacn.InnerText = User.CodiceFiscale;
            else
                xmlNodeLacn.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceFiscale");
            rootNode.AppendChild(xmlNodeLacn);
            xmlNodeLacn = doc.CreateElement("cognomemedico");
            if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_cognome")))
                xmlNodeLacn.InnerText = User.Cognome;
            else
                xmlNodeLacn.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_cognome");
            rootNode.AppendChild(xmlNodeLacn);
            xmlNodeLacn = doc.CreateElement("nomemedico");
            if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_nome")))
                xmlNodeLacn.InnerText = User.Nome;
            else
                xmlNodeLacn.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_nome");
            rootNode.AppendChild(xmlNodeLacn);

            // Inside the loop, assistitoNode is reused for both the full node and the PDTA node of
            // the same patient.
            if (Assistiti != null)
            {
                foreach (Assistito59Bis Ass in Assistiti)
                {
                    // The identified node is written only when the patient has at least one
                    // admission request, visit or PPIP. A patient with only a PDTA gets just the
                    // pseudonymised node further down.
                    if (Ass.Ricoveri.Count > 0 || Ass.Visite.Count > 0 || Ass.Ppips.Count > 0)
                    {
                        assistitoNode = CreaNodeAssistito(doc, Ass);
                        // The node is attached to medico before its children are added. Children
                        // then go in the order admission requests, visits, PPIPs, each in list
                        // order.
                        rootNode.AppendChild(assistitoNode);

                        foreach (Ricovero Ric in Ass.Ricoveri)
                        {
                            XmlNode nodeRichiestaRicovero = this.CreaNodoRichiestaRicovero(Ric, doc);
                            assistitoNode.AppendChild(nodeRichiestaRicovero);
                        }

                        foreach (Visita Visita in Ass.Visite)
                        {
                            XmlNode nodeAccesso = CreaNodoVisita(Visita, doc);
                            assistitoNode.AppendChild(nodeAccesso);
                        }

                        foreach (PPIP Ppip in Ass.Ppips)
                        {
                            XmlNode Node = CreaNodoPpip(Ppip, doc);
                            // A PPIP whose code has no mapping yields null and is left out, so the
                            // element count can be lower than Ppips.Count.
                            if (Node != null)
                                assistitoNode.AppendChild(Node);
                        }
                    }

                    // This check does not depend on the one above, so the same patient can appear
                    // twice under medico: once with real identity data and once pseudonymised.
                    if (Ass.PDTA != null)
                    {
                        // The encryption key is User.CodiceFiscale even when a registry value
                        // replaced the codicefiscalemedico text. decodeCfPaziente needs that same
                        // key to get back the patient code.
                        assistitoNode = CreaNodeAssistitoPerPDTA(doc, Ass, User.CodiceFiscale);
                        rootNode.AppendChild(assistitoNode);
                    }
                }
            }

            return doc;
        }

        private XmlElement CreaNodoPpip(PPIP Ppip, XmlDocument Doc)
        {
            // Mapping comes first: an empty result means no element at all is built for this PPIP.
            string Codice = this.DecodeCodiceMwPpip(Ppip.Codice);
            if (string.IsNullOrEmpty(Codice))
                return null;

            XmlElement PpipNode = Doc.CreateElement("ppip");

            XmlElement NodeData = Doc.CreateElement("data");
            NodeData.InnerText = Ppip.DataEffettuazione.ToString("yyyyMMdd");
            PpipNode.AppendChild(NodeData);

            XmlElement NodeTipologia = Doc.CreateElement("tipologia");
            NodeTipologia.InnerText = Codice;
            PpipNode.AppendChild(NodeTipologia);

            XmlElement NodeDesc = Doc.CreateElement("descrizione");
            NodeDesc.InnerText = Ppip.Descrizione;
            PpipNode.AppendChild(NodeDesc);

            return PpipNode;
        }

        /// <summary>
        /// Writes the patient's real identity fields in a fixed order. Elements with no data stay
        /// in place but are empty, so every assistito has the same layout.
        /// </summary>
        private XmlElement CreaNodeAssistito(XmlDocument Doc, Assistito59Bis Assistito)
        {
            XmlElement NodeAssistito = Doc.CreateElement("assistito");
            XmlElement NodeCF = Doc.CreateElement("codicefiscale");
            NodeCF.InnerText = Assistito.CodiceFiscale;
            NodeAssistito.AppendChild(NodeCF);

            XmlElement NodeCognome = Doc.CreateElement("cognome");
            NodeCognome.InnerText = Assistito.Cognome;
            NodeAssistito.AppendChild(NodeCognome);

            XmlElement NodeNome = Doc.CreateElement("nome");
            NodeNome.InnerText = Assistito.Nome;
            NodeAssistito.AppendChild(NodeNome);

            XmlElement NodeSesso = Doc.CreateElement("sesso");
            // A Sesso other than the two handled values leaves the element empty rather than
            // leaving it out.
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.MASCHILE)
                NodeSesso.InnerText = "M";
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.FEMMINILE)
                NodeSesso.InnerText = "F";
            NodeAssistito.AppendChild(NodeSesso);

            XmlElement NodeDataNascita = Doc.CreateElement("datanascita");
            // A missing birth date gives an empty datanascita element.
            if (Assistito.DataNascita.HasValue)
                NodeDataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
            NodeAssistito.AppendChild(NodeDataNascita);

            XmlElement NodeComuneNascita = this.CreateNodeComuneNascita(Doc, Assistito);
            NodeAssistito.AppendChild(NodeComuneNascita);

            return NodeAssistito;
        }

        /// <summary>
        /// Always emits nome, codiceCatastale and codiceIstat, each empty when the patient field is
        /// null or empty.
        /// </summary>
        private XmlElement CreateNodeComuneNascita(XmlDocument Doc, Assistito59Bis Assistito)
        {
            XmlElement NodeComuneNascita = Doc.CreateElement("comuneNascita");

            XmlElement NodeComune = Doc.CreateElement("nome");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascita))
                NodeComune.InnerText = Assistito.ComuneNascita;
            NodeComuneNascita.AppendChild(NodeComune);

            XmlElement NodeCodCatastale = Doc.CreateElement("codiceCatastale");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceCatastale))
                NodeCodCatastale.InnerText = Assistito.ComuneNascitaCodiceCatastale;
            NodeComuneNascita.AppendChild(NodeCodCatastale);

            XmlElement NodeCodIstat = Doc.CreateElement("codiceIstat");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceIstat))
            {
                string CodiceIstat = Assistito.ComuneNascitaCodiceIstat;
                // The same six-character left-padding as the doctor code: "24027" becomes
                // "00000024027" and then "024027".
                CodiceIstat = "000000" + CodiceIstat;
                CodiceIstat = CodiceIstat.Substring(CodiceIstat.Length - 6);
                NodeCodIstat.InnerText = CodiceIstat;
            }
            NodeComuneNascita.AppendChild(NodeCodIstat);

            return NodeComuneNascita;
        }

        #region Nodo visita
        /// <summary>
        /// Crea il nodo Visita da aggiungere al documento xml
        /// </summary>
        /// <param name="Visita">Visita da aggiungere</param>
        /// <param name="Doc">Documento a cui aggiungere il nodo</param>
        /// <returns>Il nodo creato</returns>
        public XmlElement CreaNodoVisita(Visita Visita, XmlDocument Doc)
        {
            // Produces accesso with the visit date and a two-digit tipologia code.
            XmlElement node = Doc.CreateElement("accesso");

            XmlElement nodeData = Doc.CreateElement("data");
            nodeData.InnerText = Visita.DataEffettuazione.ToString("yyyyMMdd");
            node.AppendChild(nodeData);

            XmlElement nodeTipologia = Doc.CreateElement("tipologia");

            // The output codes follow the mapping below, not the order of the cases:
            // PedInsenzionePreEvidente gives "06" and PrevenzioneCitoMammo gives "05". Any other
            // Tipologia value leaves tipologia empty.
            switch (Visita.Tipologia)
            {
                case Tipologia.PrimaVisita:
                    nodeTipologia.InnerText = "01";
                    break;
                case Tipologia.VisitaDiControllo:
                    nodeTipologia.InnerText = "02";
                    break;
                case Tipologia.Bilancio:
                    nodeTipologia.InnerText = "03";
                    break;
                case Tipologia.PrescrizioneICP:
                    nodeTipologia.InnerText = "04";
                    break;
                case Tipologia.PedInsenzionePreEvidente:
                    nodeTipologia.InnerText = "06";
                    break;
                case Tipologia.PrevenzioneCitoMammo:
                    nodeTipologia.InnerText = "05";
                    break;
            }

            node.AppendChild(nodeTipologia);

            return node;
        }
        #endregion

        #region Nodo Richiesta Ricovero
        /// <summary>
        /// Crea il nodo RichiestaRicovero da aggiungere al documento xml
        /// </summary>
        /// <param name="Ricovero">Ricovero da aggiungere</param>
        /// <param name="Doc">Documento a cui aggiungere il nodo</param>
        /// <returns>Il nodo creato</returns>
        public XmlElement CreaNodoRichiestaRicovero(Ricovero Ricovero, XmlDocument Doc)
        {
            // Produces richiestaRicovero with date, a one-letter tipologia and, when present, a
            // motivo.
            XmlElement node = Doc.CreateElement("richiestaRicovero");

            XmlElement nodeData = Doc.CreateElement("data");
            nodeData.InnerText = Ricovero.DataEffettuazione.ToString("yyyyMMdd");
            node.AppendChild(nodeData);

            XmlElement nodeTipologia = Doc.CreateElement("tipologia");

            // The letters are a fixed mapping, for example Urgente gives "S" and Ordinario gives
            // "U". Any Tipo not listed leaves tipologia empty.
            switch (Ricovero.Tipo)
            {
                case TipoRicovero.Programmato:
                    nodeTipologia.InnerText = "P";
                    break;
                case TipoRicovero.Urgente:
                    nodeTipologia.InnerText = "S";
                    break;
                case TipoRicovero.Ottocinque:
                    nodeTipologia.InnerText = "Y";
                    break;
                case TipoRicovero.Ordinario:
                    nodeTipologia.InnerText = "U";
                    break;
            }

            node.AppendChild(nodeTipologia);

            // With a null Motivo the element has only data and tipologia.
            if (Ricovero.Motivo != null)
            {
                XmlElement nodeMotivo = this.CreateNodeMotivo(Doc, Ricovero.Motivo);
                node.AppendChild(nodeMotivo);
            }

            return node;
        }

        /// <summary>
        /// Each of ipotesi, codiceIcpc2 and codiceIcd9 is added only when its source string is
        /// non-empty. If all three are empty, the result is an empty motivo element, which is still
        /// appended.
        /// </summary>
        private XmlElement CreateNodeMotivo(XmlDocument Doc, MotivoRicovero Motivo)
        {
            XmlElement nodeMotivo = Doc.CreateElement("motivo");

            if (!string.IsNullOrEmpty(Motivo.Ipotesi))
            {
                XmlElement child = Doc.CreateElement("ipotesi");
                child.InnerText = Motivo.Ipotesi;
                nodeMotivo.AppendChild(child);
            }

            if (!string.IsNullOrEmpty(Motivo.CodiceICPC2))
            {
                XmlElement child = Doc.CreateElement("codiceIcpc2");
                child.InnerText = Motivo.CodiceICPC2;
                nodeMotivo.AppendChild(child);
            }

            if (!string.IsNullOrEmpty(Motivo.CodiceICD9))
            {
                XmlElement child = Doc.CreateElement("codiceIcd9");
                child.InnerText = Motivo.CodiceICD9;
                nodeMotivo.AppendChild(child);
            }

            return nodeMotivo;
        }
        #endregion

        /// <summary>
        /// Restituisce l'elenco dei codici PPIP necessari, si valuta se inviarli
        /// </summary>
        public List<string> RequiredPpip()
        {
            // A new list on each call, so callers can change it freely. Each of its 21 codes has a
            // mapping in DecodeCodiceMwPpip, so none of them is dropped by CreaNodoPpip.
            List<string> Required = new List<string>()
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
                "0000291",
                "0000012",
                "0000013",
                "0000015",
                "0000016",
                "0000017",
                "0000018",
                "0000019",
                "0000021",
                "0000022",
                "0000292",
                "0000247"
            };

            return Required;
        }

        /// <summary>
        /// Restituisce il codice PPIP corrispondente al codice registrato in Millewin
        /// </summary>
        /// <param name="Codice">Codice di Millewin</param>
        /// <returns>Codice PPIP</returns>
        public string DecodeCodiceMwPpip(string Codice)
        {
            // Exact, case-sensitive matches; a null Codice throws NullReferenceException at the
            // first check. The groups do not map in input order: "0000016" gives "B03" and
            // "0000017" gives "B02".
            if (Codice.Equals("0000001"))
                return "A01";
            if (Codice.Equals("0000002"))
                return "A02";
            if (Codice.Equals("0000003"))
                return "A03";
            if (Codice.Equals("0000004"))
                return "A04";
            if (Codice.Equals("0000005"))
                return "A05";
            if (Codice.Equals("0000006"))
                return "A06";
            if (Codice.Equals("0000007"))
                return "A07";
            if (Codice.Equals("0000008"))
                return "A08";
            if (Codice.Equals("0000009"))
                return "A09";
            if (Codice.Equals("0000291"))
                return "A10";
            if (Codice.Equals("0000012"))
                return "A11";
            if (Codice.Equals("0000013"))
                return "A12";

            if (Codice.Equals("0000015"))
                return "B01";
            if (Codice.Equals("0000016"))
                return "B03";
            if (Codice.Equals("0000017"))
                return "B02";
            if (Codice.Equals("0000018"))
                return "B04";
            if (Codice.Equals("0000019"))
                return "B05";

            if (Codice.Equals("0000021"))
                return "C03";
            if (Codice.Equals("0000022"))
                return "C04";
            if (Codice.Equals("0000292"))
                return "C02";
            if (Codice.Equals("0000247"))
                return "C01";

            // Empty string is the "no mapping" signal that CreaNodoPpip checks for.
            return string.Empty;
        }

        /// <summary>
        /// Crea il nodo Assistito da aggiungere al documento
        /// </summary>
        /// <param name="Doc">Documento a cui aggiungere l'assistito</param>
        /// <param name="Assistito">Assistito da aggiungere</param>
        /// <param name="cfMedico">Codice fiscale del medico</param>
        /// <returns>Il nodo creato</returns>
        public XmlElement CreaNodeAssistitoPerPDTA(XmlDocument Doc, Assistito59Bis Assistito, string cfMedico)
        {
            // Keeps the same child layout as CreaNodeAssistito, so readers see one structure. Only
            // sex, the birth year and the enciphered fiscal code carry data, and the PDTA block is
            // added at the end.
            XmlElement NodeAssistito = Doc.CreateElement("assistito");
            XmlElement NodeCF = Doc.CreateElement("codicefiscale");
            // The patient code must be at least seven characters long, or encodeCfPaziente throws
            // in Substring.
            string cfCifrato = encodeCfPaziente(Assistito.CodiceFiscale, cfMedico);
            NodeCF.InnerText = cfCifrato;
            NodeAssistito.AppendChild(NodeCF);

            /*--- RESTANTI DATI SET NULLO */
            XmlElement nodeCognome = Doc.CreateElement("cognome");
            NodeAssistito.AppendChild(nodeCognome);

            XmlElement nodeNome = Doc.CreateElement("nome");
            NodeAssistito.AppendChild(nodeNome);

            XmlElement nodeSesso = Doc.CreateElement("sesso");
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.MASCHILE)
                nodeSesso.InnerText = "M";
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.FEMMINILE)
                nodeSesso.InnerText = "F";
            NodeAssistito.AppendChild(nodeSesso);

            XmlElement nodeDataNascita = Doc.CreateElement("datanascita");
            if (Assistito.DataNascita.HasValue)
                nodeDataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyy0101");
            NodeAssistito.AppendChild(nodeDataNascita);

            XmlElement nodeComuneNascita = Doc.CreateElement("comuneNascita");

            XmlElement child = Doc.CreateElement("nome");
            nodeComuneNascita.AppendChild(child);

            child = Doc.CreateElement("codiceCatastale");
            nodeComuneNascita.AppendChild(child);

            child = Doc.CreateElement("codiceIstat");
            nodeComuneNascita.AppendChild(child);

            NodeAssistito.AppendChild(nodeComuneNascita);
            XmlNode NodePDTA = this.CreaNodPDTA(Assistito.PDTA, Doc);
            if (NodePDTA != null)
                NodeAssistito.AppendChild(NodePDTA);

            return NodeAssistito;
        }

        /// <summary>
        /// Crea il nodo contenente i dati per il PDTA
        /// </summary>
        /// <param name="Pdta">Bean PDTA</param>
        /// <param name="Doc">Documento a cui aggiungere l'assistito</param>
        /// <returns>Il nodo creato</returns>
        public XmlElement CreaNodPDTA(PDTA Pdta, XmlDocument Doc)
        {
            // Writes a fixed sequence of child elements. Boolean flags become "SI" or "NO", and a
            // null date gives an empty element rather than none.
            XmlElement xmlNodoPdta = Doc.CreateElement("PDTA");

            XmlElement xmlNodo = Doc.CreateElement("bmi");
            // Decimal point becomes a comma, so "24.5" is written as "24,5". A null or empty value
            // gives an empty element.
            xmlNodo.InnerText = string.IsNullOrEmpty(Pdta.Bmi) ? string.Empty : Pdta.Bmi.Replace(".", ",");
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("dataultimaregbmi");
            if (Pdta.DateBmi.HasValue)
                xmlNodo.InnerText = Pdta.DateBmi.Value.ToString("yyyyMMdd");
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("regabitudinefumo");
            xmlNodo.InnerText = Pdta.RegAbitudineFumo ? "SI" : "NO";
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("dataultimaregfumo");
            if (Pdta.DateFumo.HasValue)
                xmlNodo.InnerText = Pdta.DateFumo.Value.ToString("yyyyMMdd");
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("regcosumoalcool");
            xmlNodo.InnerText = Pdta.RegConsumoAlcool ? "SI" : "NO";
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("dataultimaregalcool");
            if (Pdta.DateAlcool.HasValue)
                xmlNodo.InnerText = Pdta.DateAlcool.Value.ToString("yyyyMMdd");
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("regattfisica");
            xmlNodo.InnerText = Pdta.RegAttivitaFisica ? "SI" : "NO";
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("dataultimaregattfisica");
            if (Pdta.DateAttivitaFisica.HasValue)
                xmlNodo.InnerText = Pdta.DateAttivitaFisica.Value.ToString("yyyyMMdd");
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("regcounsellingtabagismo");
            // The two counselling values are copied unchanged, with no SI/NO conversion.
            xmlNodo.InnerText = Pdta.RegCounsellingTabagismo;
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("regcounsellingalcool");
            xmlNodo.InnerText = Pdta.RegCounsellingAlcool;
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("regMCV10anni");
            // A comma for the point, then the percent sign is stripped, so "12.5%" becomes "12,5".
            // The second Replace runs on the empty string when there is no value, so it needs no
            // null check.
            xmlNodo.InnerText = (string.IsNullOrEmpty(Pdta.RegMCV10Anni) ? string.Empty : Pdta.RegMCV10Anni.Replace(".", ",")).Replace("%",string.Empty);
            xmlNodoPdta.AppendChild(xmlNodo);

            xmlNodo = Doc.CreateElement("dataultimaregMCV10");
            if (Pdta.DateMCV10Anni.HasValue)
                xmlNodo.InnerText = Pdta.DateMCV10Anni.Value.ToString("yyyyMMdd");
            xmlNodoPdta.AppendChild(xmlNodo);

            // One diabetepdta element for each entry, in list order, all appended after the
            // general PDTA fields.
            foreach (DiabetePDTA diabete in Pdta.ListDiabete)
            {
                XmlElement xmlNodoEpis = Doc.CreateElement("diabetepdta");

                xmlNodo = Doc.CreateElement("regICDIX_diabete");
                // Only the exact value "250.0" is widened to "250.00". Any other code is copied
                // as-is, and null or empty gives an empty element.
                xmlNodo.InnerText = string.IsNullOrEmpty(diabete.RegICDIXdiabete) ? string.Empty : diabete.RegICDIXdiabete == "250.0" ? "250.00" : diabete.RegICDIXdiabete;
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("datadiagnosiICDIX_diabete");
                if (diabete.DataDiagnosi.HasValue)
                    xmlNodo.InnerText = diabete.DataDiagnosi.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("regglicata");
                xmlNodo.InnerText = string.IsNullOrEmpty(diabete.RegGlicata) ? string.Empty : diabete.RegGlicata.Replace(".", ",");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataregglicata");
                if (diabete.DataRegGlicata.HasValue)
                    xmlNodo.InnerText = diabete.DataRegGlicata.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("regPAO");
                xmlNodo.InnerText = diabete.RegPao? "SI" : "NO";
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataregPAO");
                if (diabete.DataRegPao.HasValue)
                    xmlNodo.InnerText = diabete.DataRegPao.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("regCREATININA");
                xmlNodo.InnerText = string.IsNullOrEmpty(diabete.RegCreatinina) ? string.Empty : diabete.RegCreatinina.Replace(".", ",");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataregCREATININA");
                if (diabete.DataRegCreatinina.HasValue)
                    xmlNodo.InnerText = diabete.DataRegCreatinina.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("regmicroalbuminuria");
                xmlNodo.InnerText = string.IsNullOrEmpty(diabete.RegMicroAlbuminuria) ? string.Empty : diabete.RegMicroAlbuminuria.Replace(".", ",");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataregmicroalb");
                if (diabete.DataRegMicroAlbuminuria.HasValue)
                    xmlNodo.InnerText = diabete.DataRegMicroAlbuminuria.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("regCOLESTEROLOLDL");
                xmlNodo.InnerText = string.IsNullOrEmpty(diabete.RegColesteroloLDL) ? string.Empty : diabete.RegColesteroloLDL.Replace(".", ",");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataregLDL");
                if (diabete.DataRegColesteroloLDL.HasValue)
                    xmlNodo.InnerText = diabete.DataRegColesteroloLDL.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("regfundus");
                // Copied as-is with no formatting.
                xmlNodo.InnerText = diabete.RegFundus;
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataregfundus");
                if (diabete.DataFundus.HasValue)
                    xmlNodo.InnerText = diabete.DataFundus.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);
                
                xmlNodoPdta.AppendChild(xmlNodoEpis);
            }

            // One BPCOpdta element for each entry, after all diabetepdta elements. The ICD-IX code
            // and FEV1 value are copied unchanged, while the stadio value gets the point-to-comma
            // change.
            foreach (BPCOpdta bpco in Pdta.ListBPCO)
            {
                XmlElement xmlNodoEpis = Doc.CreateElement("BPCOpdta");

                xmlNodo = Doc.CreateElement("regICDIX_BPCO");
                xmlNodo.InnerText = bpco.RegICDIXbpco;
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("datadiagnosiICDIX_BPCO");
                if (bpco.DataDiagnosi.HasValue)
                    xmlNodo.InnerText = bpco.DataDiagnosi.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("per100FEV1");
                xmlNodo.InnerText = bpco.Per100FEV1;
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataspirometria");
                if (bpco.DataSpirometria.HasValue)
                    xmlNodo.InnerText = bpco.DataSpirometria.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("regstadioagenas");
                xmlNodo.InnerText = string.IsNullOrEmpty(bpco.RegStadioAgenas) ? string.Empty : bpco.RegStadioAgenas.Replace(".", ",");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("datadiagnosistadio");
                if (bpco.DataRegStadio.HasValue)
                    xmlNodo.InnerText = bpco.DataRegStadio.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("vaccantinfluenzale");
                xmlNodo.InnerText = bpco.VaccInfluenza ? "SI" : "NO";
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("datavacc");
                if (bpco.DataVaccinoInfluenza.HasValue)
                    xmlNodo.InnerText = bpco.DataVaccinoInfluenza.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("broncodilatatoreATCR03");
                xmlNodo.InnerText = bpco.BroncoDilatatoreATCR03 ? "SI" : "NO";
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodo = Doc.CreateElement("dataprescrizioneATCR03");
                if (bpco.DataATCR03.HasValue)
                    xmlNodo.InnerText = bpco.DataATCR03.Value.ToString("yyyyMMdd");
                xmlNodoEpis.AppendChild(xmlNodo);

                xmlNodoPdta.AppendChild(xmlNodoEpis);
            }

            return xmlNodoPdta;
        }
        #endregion

        /// <summary>
        /// cfPaziente: cf_assistito
        /// cfMedico: cf_medico
        /// </summary>
        private string encodeCfPaziente(string cfPaziente, string cfMedico)
        {
            string cfCifrato;
            // Takes the seventh character (index 6) and uses "1" instead when it is not numeric.
            // It enciphers the other characters with the doctor's fiscal code and puts the kept
            // character in front of the result.
            string settimoCarattere = cfPaziente.Substring(6, 1);
            if (!GenericUtils.IsNumeric(settimoCarattere)) settimoCarattere = "1";
            cfCifrato = cfPaziente.Remove(6, 1); //droppa la lettera
            cfCifrato = Tools.Encipher(cfCifrato, cfMedico);
            cfCifrato = settimoCarattere + cfCifrato;

            // A check that the encoding can be reversed: on a mismatch it shows a message box but
            // still returns the enciphered value, so the build goes on.
            if (!decodeCfPaziente(cfCifrato, cfMedico).Equals(cfPaziente))
                TopMostMessageBox.Show("errore decifrando il codice fiscale");

            return cfCifrato;
        }

        public static string decodeCfPaziente(string cfPaziente, string cfMedico)
        {
            // Reverses encodeCfPaziente: the first character is the kept seventh character, the
            // rest is deciphered with the same doctor code, and that character is put back at
            // index 6.
            string settimoCarattere = cfPaziente.Substring(0, 1);
            string cfDecifrato = Tools.Decipher(cfPaziente.Remove(0, 1), cfMedico);
            return cfDecifrato.Insert(6, settimoCarattere);
        }
    }
}
