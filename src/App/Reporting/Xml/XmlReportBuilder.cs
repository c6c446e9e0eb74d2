/*
 * Builds an XML extraction document for one user and a list of assisted persons over a date range.
 * CreateXml creates the document and root, then writes the extraction timestamp, the period, the
 * region code and the user's identity under a mediche element. It then adds one assistito element
 * per list entry, each followed by its ricovero, visita and ppip children, in that order. Every
 * helper gets the same XmlDocument and returns an unattached element that the caller appends, so
 * output order follows call order. Enumerated values become fixed short codes through switch
 * statements and a string lookup.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Eu.Dedalus.MilleCommons.Utility;
using Logger;

namespace App.Reporting.Xml
{
    /// <summary>
    /// Has no fields, so each CreateXml call builds an independent document and one instance can
    /// serve repeated calls.
    /// </summary>
    internal class XmlReportBuilder : LACN.IXmlManager
    {

        /// <summary>
        /// Returns a new document on every call, with all timestamps written as 14-digit
        /// year-to-second strings. An empty assistiti list yields a mediche element holding only
        /// the four user fields. The start and end values are written as given, with no check on
        /// their order.
        /// </summary>
        public XmlDocument CreateXml(Beans.User u, DateTime start, DateTime end, List<Beans.Assistito59Bis> assistiti)
        {
            XmlDocument doc = new XmlDocument();
            // Parsing a literal gives both the declaration and an empty root, so DocumentElement
            // is non-null for the appends below.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><extraction-med-2></extraction-med-2>");

            XmlElement dataExtraction = doc.CreateElement("data-extraction");
            // Uses local time at the moment of building, so two builds from identical input differ
            // in this element.
            dataExtraction.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            doc.DocumentElement.AppendChild(dataExtraction);

            XmlElement periodoElement = doc.CreateElement("periodo");
            doc.DocumentElement.AppendChild(periodoElement);

            XmlElement start_elm = doc.CreateElement("start");
            start_elm.InnerText = start.ToString("yyyyMMddHHmmss");
            periodoElement.AppendChild(start_elm);

            XmlElement end_elm = doc.CreateElement("end");
            end_elm.InnerText = end.ToString("yyyyMMddHHmmss");
            periodoElement.AppendChild(end_elm);

            XmlElement regioneAsl_elm = doc.CreateElement("regione-asl");
            // Plain string concatenation with no separator; a null part counts as empty in C#
            // concatenation, so only the other code is written.
            regioneAsl_elm.InnerText = u.CodiceRegione + u.CodiceAsl;
            doc.DocumentElement.AppendChild(regioneAsl_elm);

            // MEDICHE 
            XmlElement Mediche = doc.CreateElement("mediche");
            // The user fields and every assistito element end up as siblings under mediche, with
            // the user fields first.
            doc.DocumentElement.AppendChild(Mediche);

            // LA CODIFICA CONSENTE SOLO 6 caratteri
            string cod_reg = "000000" + u.CodiceRegionale;
            // Left-pads with zeros and keeps the last 6 characters: "1234" becomes "001234",
            // "0012345678" becomes "345678" and null gives "000000".
            cod_reg = cod_reg.Substring(cod_reg.Length - 6);

            XmlElement codRegioneMedico = doc.CreateElement("codregione-medico");
            codRegioneMedico.InnerText = cod_reg;
            Mediche.AppendChild(codRegioneMedico);

            XmlElement codFisMedico = doc.CreateElement("codfiscale-medico");
            codFisMedico.InnerText = u.CodiceFiscale;
            Mediche.AppendChild(codFisMedico);

            XmlElement cognomeMedico = doc.CreateElement("cognome-medico");
            cognomeMedico.InnerText = u.Cognome;
            Mediche.AppendChild(cognomeMedico);

            XmlElement nomeMedico = doc.CreateElement("nome-medico");
            nomeMedico.InnerText = u.Nome;
            Mediche.AppendChild(nomeMedico);

            // Each assistito is attached to Mediche before its children are added. The children
            // still appear in the output because xmAssistito is already part of the tree. Children
            // are grouped by kind (all ricoveri, then all visite, then all ppip) rather than
            // interleaved by date.
            foreach (Beans.Assistito59Bis assistito in assistiti)
            {
                //Creo l'assistito 
                XmlElement xmAssistito = creaAssistito(doc, assistito);
                Mediche.AppendChild(xmAssistito);

                // Ricoveri, Visite and Ppips are enumerated directly, so each must be non-null for
                // the loop to run.
                foreach (Beans.Ricovero r in assistito.Ricoveri)
                {
                    XmlNode ricovero = CreateAdmissionElement(r, doc);
                    xmAssistito.AppendChild(ricovero);
                }
                foreach (Beans.Visita v in assistito.Visite)
                {
                    XmlNode visita = CreateVisitElement(v, doc);
                    xmAssistito.AppendChild(visita);
                }
                foreach (Beans.PPIP ppip in assistito.Ppips)
                {
                    XmlNode xnPpip = CreaPpip(ppip, doc);
                    xmAssistito.AppendChild(xnPpip);
                }
            }

            return doc;
        }

        /// <summary>
        /// Public helper that returns an unattached visita with data and tipologia children. The
        /// caller must pass the same document that will hold the element, because
        /// XmlNode.AppendChild rejects nodes created by a different document.
        /// </summary>
        public XmlElement CreateVisitElement(Beans.Visita v, XmlDocument doc)
        {
            XmlElement visita = doc.CreateElement("visita");

            XmlElement data_visita = doc.CreateElement("data");
            data_visita.InnerText = v.DataEffettuazione.ToString("yyyyMMddHHmmss");
            visita.AppendChild(data_visita);

            XmlElement tipologia = doc.CreateElement("tipologia");

            // Six enum members map to "1" through "6". Any other value leaves tipologia empty, but
            // it is still appended, so a visita always has both children.
            switch (v.Tipologia)
            {
                case Beans.Tipologia.SuccessivaPiuTardi:
                    tipologia.InnerText = "1";
                    break;
                case Beans.Tipologia.Chiusura:
                    tipologia.InnerText = "2";
                    break;
                case Beans.Tipologia.Oblazione:
                    tipologia.InnerText = "3";
                    break;
                case Beans.Tipologia.PromemoriaMancataVisita:
                    tipologia.InnerText = "4";
                    break;
                case Beans.Tipologia.Ridiscussione:
                    tipologia.InnerText = "5";
                    break;
                case Beans.Tipologia.CronicoNonAttivabile:
                    tipologia.InnerText = "6";
                    break;
                default:
                    break;
            }
            visita.AppendChild(tipologia);

            return visita;
        }

        /// <summary>
        /// Produces ricovero with data, then tipo, then an optional diagnosi, in that order.
        /// </summary>
        public XmlElement CreateAdmissionElement(Beans.Ricovero r, XmlDocument doc)
        {
            XmlElement ricovero = doc.CreateElement("ricovero");

            XmlElement data_ricovero = doc.CreateElement("data");
            data_ricovero.InnerText = r.DataEffettuazione.ToString("yyyyMMddHHmmss");

            ricovero.AppendChild(data_ricovero);

            XmlElement tipo_ricovero = doc.CreateElement("tipo");
            // Four members map to the letters O, U, D and L. An unmatched value leaves tipo as an
            // empty element that is still appended.
            switch (r.Tipo)
            {
                case Beans.TipoRicovero.Ordinario:
                    tipo_ricovero.InnerText = "O";
                    break;
                case Beans.TipoRicovero.Urgenza:
                    tipo_ricovero.InnerText = "U";
                    break;
                case Beans.TipoRicovero.DayHospital:
                    tipo_ricovero.InnerText = "D";
                    break;
                case Beans.TipoRicovero.LungoDegente:
                    tipo_ricovero.InnerText = "L";
                    break;
                default:
                    break;
            }
            ricovero.AppendChild(tipo_ricovero);
            // A null Motivo omits diagnosi entirely. A non-null Motivo with all three strings
            // empty still produces an empty diagnosi element.
            if (r.Motivo != null)
            {
                XmlElement xnDiagnosi = CreateDiagnosi(doc, r.Motivo);
                ricovero.AppendChild(xnDiagnosi);
            }

            return ricovero;
        }

        /// <summary>
        /// Each of the three children is added only when its string is non-empty, in the fixed
        /// order ipotesi, ICPC-2, ICD-9. Missing values are left out rather than written as empty
        /// elements.
        /// </summary>
        private XmlElement CreateDiagnosi(XmlDocument doc, Beans.MotivoRicovero m)
        {
            XmlElement diagnosi = doc.CreateElement("diagnosi");
            if (!string.IsNullOrEmpty(m.Ipotesi))
            {
                XmlElement ipotesi = doc.CreateElement("ipotesi-diagnostica");
                ipotesi.InnerText = m.Ipotesi;
                diagnosi.AppendChild(ipotesi);
            }

            if (!string.IsNullOrEmpty(m.CodiceICPC2))
            {
                XmlElement codiceICPC2 = doc.CreateElement("codice-icpc-ii");
                codiceICPC2.InnerText = m.CodiceICPC2;
                diagnosi.AppendChild(codiceICPC2);
            }

            if (!string.IsNullOrEmpty(m.CodiceICD9))
            {
                XmlElement codiceICD9 = doc.CreateElement("codice-icd-ix");
                codiceICD9.InnerText = m.CodiceICD9;
                diagnosi.AppendChild(codiceICD9);
            }
            return diagnosi;
        }

        /// <summary>
        /// Builds ppip with data, a translated code and the description copied unchanged.
        /// </summary>
        private XmlElement CreaPpip(Beans.PPIP p, XmlDocument doc)
        {
            XmlElement ppip = doc.CreateElement("ppip");

            XmlElement dataPpip = doc.CreateElement("data");
            dataPpip.InnerText = p.DataEffettuazione.ToString("yyyyMMddHHmmss");
            ppip.AppendChild(dataPpip);

            XmlElement codiceppip = doc.CreateElement("codice-ppip");
            codiceppip.InnerText = DecodificaPpip(p.Codice);
            ppip.AppendChild(codiceppip);

            XmlElement descrizione = doc.CreateElement("descrizione");
            descrizione.InnerText = p.Descrizione;
            ppip.AppendChild(descrizione);

            return ppip;
        }

        /// <summary>
        /// Matches with exact, case-sensitive string equality, testing each literal in turn.
        /// Calling Equals on the literal means a null codice simply compares false. For example,
        /// "190310" returns "33", while "999999", null or an empty string fall through to "50". The
        /// "8877000" branch returns the same value as the fallback.
        /// </summary>
        private string DecodificaPpip(string codice)
        {
            if ("180000".Equals(codice))
            {
                return "04";
            }
            if ("190090".Equals(codice))
            {
                return "13";
            }
            if ("190310".Equals(codice))
            {
                return "33";
            }
            if ("190410".Equals(codice))
            {
                return "43";
            }
            if ("190900".Equals(codice))
            {
                return "A0";
            }
            if ("190905".Equals(codice))
            {
                return "A5";
            }
            if ("191000".Equals(codice))
            {
                return "B0";
            }
            if ("191005".Equals(codice))
            {
                return "B5";
            }
            if ("191007".Equals(codice))
            {
                return "B7";
            }
            if ("191100".Equals(codice))
            {
                return "C0";
            }
            if ("191200".Equals(codice))
            {
                return "D0";
            }
            if ("191300".Equals(codice))
            {
                return "E0";
            }
            if ("191400".Equals(codice))
            {
                return "F0";
            }
            if ("191500".Equals(codice))
            {
                return "G0";
            }
            if ("191600".Equals(codice))
            {
                return "H0";
            }
            if ("191700".Equals(codice))
            {
                return "I0";
            }
            if ("191800".Equals(codice))
            {
                return "J0";
            }
            if ("191900".Equals(codice))
            {
                return "K0";
            }
            if ("192000".Equals(codice))
            {
                return "L0";
            }
            if ("192400".Equals(codice))
            {
                return "P0";
            }
            if ("192500".Equals(codice))
            {
                return "Q0";
            }
            if ("192600".Equals(codice))
            {
                return "R0";
            }
            if ("192700".Equals(codice))
            {
                return "S0";
            }
            if ("192800".Equals(codice))
            {
                return "T0";
            }
            if ("193000".Equals(codice))
            {
                return "V0";
            }
            if ("193100".Equals(codice))
            {
                return "W0";
            }
            if ("019000010".Equals(codice))
            {
                return "45";
            }
            if ("8877000".Equals(codice))
            {
                return "50";
            }
            return "50";
        }

        /// <summary>
        /// Virtual, so a subclass can change the list; this version returns a new one-element list
        /// on each call. Its only code, "180000", is the one DecodificaPpip turns into "04".
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            var retList = new List<string>();
            retList.Add("180000");
            return retList;
        }

        /// <summary>
        /// Writes codice-fiscale, cognome, nome, genere, data-di-nascita and luogo-di-nascita in
        /// that order. Every one of these elements is always present, even when its value is
        /// missing.
        /// </summary>
        private XmlElement creaAssistito(XmlDocument doc, Beans.Assistito59Bis assistito)
        {
            XmlElement xmAssistito = doc.CreateElement("assistito");

            XmlElement codiceFiscaleEl = doc.CreateElement("codice-fiscale");
            codiceFiscaleEl.InnerText = assistito.CodiceFiscale;
            xmAssistito.AppendChild(codiceFiscaleEl);

            XmlElement cognome = doc.CreateElement("cognome");
            cognome.InnerText = assistito.Cognome;
            xmAssistito.AppendChild(cognome);

            XmlElement nome = doc.CreateElement("nome");
            nome.InnerText = assistito.Nome;
            xmAssistito.AppendChild(nome);

            XmlElement genere = doc.CreateElement("genere");
            // Two independent checks rather than an else. A value that is neither member leaves
            // genere as an empty element.
            if (assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Maschile)
            {
                genere.InnerText = "M";
            }
            if (assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femminile)
            {
                genere.InnerText = "F";
            }
            xmAssistito.AppendChild(genere);

            XmlElement data_di_nascita = doc.CreateElement("data-di-nascita");
            // Birth dates use an 8-digit year-month-day form without time. A null date gives an
            // empty element.
            if (assistito.DataNascita.HasValue)
            {
                data_di_nascita.InnerText = assistito.DataNascita.Value.ToString("yyyyMMdd");
            }
            xmAssistito.AppendChild(data_di_nascita);

            XmlElement xnLuogoNascita = CreateElementLuogoNascita(doc, assistito);
            xmAssistito.AppendChild(xnLuogoNascita);
            return xmAssistito;
        }

        /// <summary>
        /// Always emits nome-citta, codice-catastale and codice-istat, leaving each empty when its
        /// source string is null or empty.
        /// </summary>
        private XmlElement CreateElementLuogoNascita(XmlDocument doc, Beans.Assistito59Bis assistito)
        {
            XmlElement luogoNascita = doc.CreateElement("luogo-di-nascita");
            XmlElement nomeCittaNascita = doc.CreateElement("nome-citta");
            if (!string.IsNullOrEmpty(assistito.ComuneNascita))
            {
                nomeCittaNascita.InnerText = assistito.ComuneNascita;
            }
            luogoNascita.AppendChild(nomeCittaNascita);

            XmlElement codiceCatastale = doc.CreateElement("codice-catastale");
            if (!string.IsNullOrEmpty(assistito.ComuneNascitaCodiceCatastale))
            {
                codiceCatastale.InnerText = assistito.ComuneNascitaCodiceCatastale;
            }
            luogoNascita.AppendChild(codiceCatastale);

            XmlElement istat = doc.CreateElement("codice-istat");
            // Padding happens only for a non-empty code, so a missing ISTAT code stays empty. This
            // differs from codregione-medico above, where a null code becomes "000000".
            if (!string.IsNullOrEmpty(assistito.ComuneNascitaCodiceIstat))
            {
                string istat_str = assistito.ComuneNascitaCodiceIstat;
                istat_str = "000000" + istat_str;
                // Left-pads with zeros and keeps the last 6 characters: "1146" becomes "001146", a
                // 6-digit "015146" stays "015146". A code longer than 6 characters is cut from the
                // left.
                istat_str = istat_str.Substring(istat_str.Length - 6);
                istat.InnerText = istat_str;
            }
            luogoNascita.AppendChild(istat);
            return luogoNascita;
        }
    }
}
