/*
 * Builds a report XmlDocument rooted at records for one doctor and one period, with one assistito
 * element per patient nested under the medico element. CreateXml writes the header nodes first.
 * For each patient it then calls CreaNodeAssistito, which calls CreateNodeComuneNascita, and
 * appends that patient's event nodes beneath the result. Every node is created from the same
 * document that is passed down the calls, so nodes can be appended to it without importing. Child
 * order follows call order, so moving an AppendChild changes the order of the emitted elements.
 */
using System;
using System.Collections.Generic;
using Utility.CN;
using Beans.Beans;
using System.Xml;
using Beans;

namespace LACN
{
    /// <summary>
    /// Builds the activity report as an XmlDocument. For each patient it adds admissions, then
    /// visits, then ppip entries, in that order. Admissions and visits use the XmlManager112
    /// builders; ppip entries use this class's own code table.
    /// </summary>
    public class XmlManager109 : IXmlManager
    {
        #region IXmlManager Membri di

        /// <summary>
        /// Creazione XML
        /// </summary>
        /// <param name="User"></param>
        /// <param name="DataDa"></param>
        /// <param name="DataA"></param>
        /// <param name="Assistiti"></param>
        /// <returns></returns>
        public XmlDocument CreateXml(User User, DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti)
        {
            // Each call builds a new document, and the class holds no fields, so repeated calls
            // share nothing.
            XmlDocument res = new XmlDocument();
            res.LoadXml(@"<records />");

            // Creo nodo data/ora produzione
            XmlElement nData = res.CreateElement("dataOraProduzione");
            // The production stamp uses the local clock, to the second, as fourteen digits with no
            // separators.
            nData.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            res.DocumentElement.AppendChild(nData);

            // Creo nodo periodo
            XmlElement nPeriodo = res.CreateElement("periodo");
            res.DocumentElement.AppendChild(nPeriodo);

            // Creo nodo data inizio
            XmlElement nDataDa = res.CreateElement("dataInizio");
            // Both period bounds are written date-only, so any time part of DataDa or DataA is
            // dropped.
            nDataDa.InnerText = DataDa.ToString("yyyyMMdd");
            nPeriodo.AppendChild(nDataDa);


            XmlElement nDataA = res.CreateElement("dataFine");
            nDataA.InnerText = DataA.ToString("yyyyMMdd");
            nPeriodo.AppendChild(nDataA);


            // Creo nodo dati medico
            XmlElement nMedico = res.CreateElement("medico");
            res.DocumentElement.AppendChild(nMedico);

            // Creo nodo codice regionale medico
            XmlElement nCodRegMedico = res.CreateElement("codiceRegionaleMedico");
            // Left-pads the regional code to six characters by prefixing six zeros and keeping the
            // last six: "1234" becomes "0000001234" and then "001234". A code longer than six
            // keeps only its last six characters, so "1234567" gives "234567". A null code yields
            // "000000" because string concatenation treats null as empty.
            string codreg = "000000" + User.CodiceRegionale;
            codreg = codreg.Substring(codreg.Length - 6);
            nCodRegMedico.InnerText = codreg;
            nMedico.AppendChild(nCodRegMedico);

            // Creo nodo codice fiscale medico
            XmlElement nCodFisMedico = res.CreateElement("codiceFiscaleMedico");
            nCodFisMedico.InnerText = User.CodiceFiscale;
            nMedico.AppendChild(nCodFisMedico);

            // Inserisco i nodi Assistiti
            foreach (Assistito59Bis assistito in Assistiti)
            {
                // The patient element goes under medico before its events are added, and its
                // demographic children are already in place, so events always follow them inside
                // assistito.
                XmlElement nAssistito = CreaNodeAssistito(res, assistito);
                nMedico.AppendChild(nAssistito);
                // Ricoveri, Visite and Ppips are enumerated directly, so each must be non-null or
                // foreach throws; an empty list simply adds no elements.
                foreach (Ricovero r in assistito.Ricoveri)
                {
                    XmlNode RichiestaRicoveroNode = XmlManager112.CreaNodoRichiestaRicovero(r, res);
                    nAssistito.AppendChild(RichiestaRicoveroNode);
                }
                foreach (Visita v in assistito.Visite)
                {
                    XmlNode Visita = XmlManager112.CreaNodoVisita(v, res);
                    nAssistito.AppendChild(Visita);
                }
                foreach (PPIP p in assistito.Ppips)
                {
                    XmlNode Ppip = CreaNodoPpip(p, res);
                    nAssistito.AppendChild(Ppip);
                }
            }

            return res;
        }

        /// <summary>
        /// Builds one ppip element with data, tipologia and descrizione children in that order;
        /// tipologia holds the category from DecodeCodiceMwPpip, not the raw Codice.
        /// </summary>
        private XmlElement CreaNodoPpip(PPIP Ppip, XmlDocument Doc)
        {
            // Crea radice Ppip
            XmlElement nPpip = Doc.CreateElement("ppip");

            // Crea nodo data
            XmlElement nData = Doc.CreateElement("data");
            // Date-only, as eight digits in year, month, day order.
            nData.InnerText = Ppip.DataEffettuazione.ToString("yyyyMMdd");
            nPpip.AppendChild(nData);

            // Crea nodo tipologia accesso
            XmlElement nTipologia = Doc.CreateElement("tipologia");
            nTipologia.InnerText = DecodeCodiceMwPpip(Ppip.Codice);
            nPpip.AppendChild(nTipologia);

            // Crea nodo descrizione
            XmlElement nDescrizione = Doc.CreateElement("descrizione");
            nDescrizione.InnerText = Ppip.Descrizione;
            nPpip.AppendChild(nDescrizione);

            return nPpip;
        }

        /// <summary>
        /// Maps a seven-character code to a three-character category by exact, case-sensitive
        /// comparison; tests run top to bottom and the first match returns. Several inputs share an
        /// output, so the mapping cannot be reversed. Any unlisted code falls through to "Y99",
        /// including one with different padding such as "1". A null Codice throws
        /// NullReferenceException at the first Equals call.
        /// </summary>
        private string DecodeCodiceMwPpip(string Codice)
        {
            if (Codice.Equals("0000001")) return "A01";
            if (Codice.Equals("0000002")) return "A02";
            if (Codice.Equals("0000003")) return "A03";
            if (Codice.Equals("0000004")) return "A04";
            if (Codice.Equals("0000005")) return "A05";
            if (Codice.Equals("0000006")) return "A06";
            if (Codice.Equals("0000007")) return "A07";
            if (Codice.Equals("0000008")) return "A08";
            if (Codice.Equals("0000009")) return "A09";
            if (Codice.Equals("0000010")) return "A10";
            if (Codice.Equals("0000011")) return "A10";
            if (Codice.Equals("0000012")) return "A11";
            if (Codice.Equals("0000013")) return "A12";
            if (Codice.Equals("0000014")) return "Y99"; // Assente
            if (Codice.Equals("0000015")) return "B01";
            if (Codice.Equals("0000016")) return "B03";
            if (Codice.Equals("0000017")) return "B02";
            if (Codice.Equals("0000018")) return "B04";
            if (Codice.Equals("0000019")) return "B05";
            if (Codice.Equals("0000020")) return "B04";
            if (Codice.Equals("0000021")) return "C03";
            if (Codice.Equals("0000022")) return "C04";
            if (Codice.Equals("0000023")) return "Y99"; // Assente
            if (Codice.Equals("0000024")) return "Y99"; // Assente
            if (Codice.Equals("0000185")) return "C02";

            if (Codice.Equals("0000187")) return "Y99"; // Assente
            if (Codice.Equals("0000189")) return "Y99"; // Assente
            if (Codice.Equals("0000191")) return "Y99"; // Assente
            if (Codice.Equals("0000192")) return "Y99"; // Assente
            if (Codice.Equals("0000247")) return "C01";

            // Fallback for every code not listed above.
            return "Y99";
        }

        /// <summary>
        /// Returns a new single-item list holding "ALL" on each call; because it is virtual, a
        /// subclass can replace it.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            return new List<string> { "ALL" };
        }

        /// <summary>
        /// Crea nodo Assistito
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="Assistito"></param>
        /// <returns></returns>
        private XmlElement CreaNodeAssistito(XmlDocument Doc, Assistito59Bis Assistito)
        {
            // Children are appended in a fixed order: codiceFiscale, cognome, nome, sesso,
            // dataNascita, comuneNascita.
            XmlElement nAssistito = Doc.CreateElement("assistito");

            XmlElement nCF = Doc.CreateElement("codiceFiscale");
            nCF.InnerText = Assistito.CodiceFiscale;
            nAssistito.AppendChild(nCF);

            XmlElement nCognome = Doc.CreateElement("cognome");
            nCognome.InnerText = Assistito.Cognome;
            nAssistito.AppendChild(nCognome);

            XmlElement nNome = Doc.CreateElement("nome");
            nNome.InnerText = Assistito.Nome;
            nAssistito.AppendChild(nNome);

            XmlElement nSesso = Doc.CreateElement("sesso");
            // Only Maschio and Femmina set a value; any other Sesso leaves the sesso element
            // present but empty.
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Maschio)
            {
                nSesso.InnerText = "M";

            }
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femmina)
            {
                nSesso.InnerText = "F";
            }

            nAssistito.AppendChild(nSesso);

            XmlElement nDataNascita = Doc.CreateElement("dataNascita");
            // A missing birth date still emits an empty dataNascita element rather than omitting
            // it.
            if (Assistito.DataNascita != null)
            {
                nDataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
            }
            nAssistito.AppendChild(nDataNascita);


            // comuneNascita is always appended, even when none of its children are added.
            XmlElement nComuneNascita = CreateNodeComuneNascita(Doc, Assistito);
            nAssistito.AppendChild(nComuneNascita);

            return nAssistito;
        }

        /// <summary>
        /// Crea nodo Comune di nascita
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="Assistito"></param>
        /// <returns></returns>
        private XmlElement CreateNodeComuneNascita(XmlDocument Doc, Assistito59Bis Assistito)
        {
            // Each child is added only when its source value is non-empty, so this can return an
            // empty comuneNascita element. Children that are present appear in the order nome,
            // codiceCatastale, codiceIstat.
            XmlElement nComuneNascita = Doc.CreateElement("comuneNascita");

            if (!string.IsNullOrEmpty(Assistito.ComuneNascita))
            {
                XmlElement nComuneNascitaNome = Doc.CreateElement("nome");
                nComuneNascitaNome.InnerText = Assistito.ComuneNascita;
                nComuneNascita.AppendChild(nComuneNascitaNome);
            }

            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceCatastale))
            {
                XmlElement nComuneNascitaCodiceCatastale = Doc.CreateElement("codiceCatastale");
                nComuneNascitaCodiceCatastale.InnerText = Assistito.ComuneNascitaCodiceCatastale;
                nComuneNascita.AppendChild(nComuneNascitaCodiceCatastale);
            }
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceIstat))
            {
                // Pads the ISTAT code to six characters the same way as the regional code: "12345"
                // becomes "00000012345" and then "012345". Longer values keep only their last six
                // characters.
                string codIstat = Assistito.ComuneNascitaCodiceIstat;
                codIstat = "000000" + codIstat;
                codIstat = codIstat.Substring(codIstat.Length - 6);

                XmlElement nCodiceIstat = Doc.CreateElement("codiceIstat");
                nCodiceIstat.InnerText =codIstat;
                nComuneNascita.AppendChild(nCodiceIstat);
            }
            return nComuneNascita;
        }




        #endregion
    }
}
