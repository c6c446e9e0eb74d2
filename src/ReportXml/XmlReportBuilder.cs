/*
 * Builds an XmlDocument report for one user, a date range and a list of assisted people. CreateXml
 * parses a root from markup, then appends a generation timestamp, a period element with the start
 * and end dates, and a request element. The request element holds a six-character regional code,
 * the user's fiscal code and one element per person. Each person element carries personal data and
 * birthplace, followed by child elements for every hospital stay, PPIP entry and visit, in that
 * order. All element names, date formats and code values come from StringDecoder.Decode at run
 * time. Every helper receives the same XmlDocument because nodes can only be appended into the
 * document that created them.
 */
#region 

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using StringProtection;

#endregion

namespace ReportXml
{
    /// <summary>
    /// The class has no fields, so each CreateXml call builds an independent document, and
    /// concurrent calls share no state.
    /// </summary>
    internal class XmlReportBuilder : LACN.IXmlManager
    {
        #region operazioni da ereditarietŕ

        /// <summary>
        /// Sibling order in the output follows the order of the AppendChild calls: timestamp,
        /// period, then request. A null user or list makes the method throw a
        /// NullReferenceException before any document is returned.
        /// </summary>
        public XmlDocument CreateXml(Beans.User o, DateTime data, DateTime dataFine, List<Beans.Assistito59Bis> lista)
        {
            var doc = new XmlDocument();
            // The decoded markup must parse to a document with a root element, because every later
            // step appends to DocumentElement. LoadXml throws XmlException if the markup is not
            // well-formed.
            doc.LoadXml(
                StringDecoder.Decode(-1129728697 ^ -1129727913));

            var nomeElem = doc.CreateElement(
                StringDecoder.Decode(-1015003981 << 1 ^ -2030005320));
            // The timestamp uses DateTime.Now in local time, so two calls with identical inputs
            // still produce different documents.
            nomeElem.InnerText = DateTime.Now.ToString(
                StringDecoder.Decode(1036386037 ^ 1036383141));
            doc.DocumentElement.AppendChild(nomeElem);

            // This element groups the period bounds. It is attached to the root first, and the
            // start and end dates are nested inside it afterwards.
            var var = doc.CreateElement(
                StringDecoder.Decode(1043090857 ^ 1379091640 ^ 1813972065));
            doc.DocumentElement.AppendChild(var);

            var data1 = doc.CreateElement(
                StringDecoder.Decode(unchecked(1838997652 + -1224688124) ^ 614303132));
            // Both bounds are formatted independently, and nothing checks that data comes before
            // dataFine.
            data1.InnerText = data.ToString(
                StringDecoder.Decode(unchecked(-(1375870551)) ^ -1375867797));
            var.AppendChild(data1);

            var nomeElem1 = doc.CreateElement(
                StringDecoder.Decode(-61761662 ^ -61764450));
            nomeElem1.InnerText = dataFine.ToString(
                StringDecoder.Decode(-1983179965 ^ -1983177087));
            var.AppendChild(nomeElem1);

            var elemdownloadrequest = doc.CreateElement(
                StringDecoder.Decode(unchecked(1838997652 + -1224688124) ^ 614306676));

            // The request element is attached before it is filled. Because XmlNode trees are live,
            // children added later still appear in the output.
            doc.DocumentElement.AppendChild(elemdownloadrequest);

            var elemregione = doc.CreateElement(
                StringDecoder.Decode(1558060008 ^ 1558053080));
            // A null CodiceRegionale concatenates as an empty string, leaving only the decoded
            // prefix.
            string codReg = StringDecoder.Decode(
                796756149 ^ 796755615) + o.CodiceRegionale;
            // Only the last six characters are kept. For example, a code "12345678" yields
            // "345678" whatever the prefix is. Shorter codes are left-filled from the end of the
            // decoded prefix. If the combined length is under six, Substring throws
            // ArgumentOutOfRangeException.
            codReg = codReg.Substring(codReg.Length - 6);
            elemregione.InnerText = codReg;
            elemdownloadrequest.AppendChild(elemregione);

            var t6 = doc.CreateElement(
                StringDecoder.Decode(-1653501647 ^ -1653503377));
            t6.InnerText = o.CodiceFiscale;
            elemdownloadrequest.AppendChild(t6);

            // Each person element is appended to the request before its child lists are added
            // beneath it.
            foreach (Beans.Assistito59Bis v in lista)
            {
                XmlElement t1 = manageRequestAssistito(doc, v);
                elemdownloadrequest.AppendChild(t1);

                // Stays, PPIP entries and visits are appended in this fixed order. Changing the
                // order of the three loops changes the element order in the output. A null
                // collection on a person throws in its foreach.
                foreach (Beans.Ricovero v1 in v.Ricoveri)
                {
                    XmlNode t7 = CreateRicoveroElement(v1, doc);
                    t1.AppendChild(t7);
                }

                foreach (Beans.PPIP p in v.Ppips)
                {
                    XmlNode t7 = CreatePpipElement(p, doc);
                    t1.AppendChild(t7);
                }


                foreach (Beans.Visita v2 in v.Visite)
                {
                    XmlNode t3 = CreateVisitaElement(v2, doc);
                    t1.AppendChild(t3);
                }
            }

            return doc;
        }

        /// <summary>
        /// Produces one visit element with the formatted execution date and a type label. It is
        /// public and static, so other builders can reuse it with their own document.
        /// </summary>
        public static XmlElement CreateVisitaElement(Beans.Visita obj2, XmlDocument doc1)
        {
            var j = doc1.CreateElement(
                StringDecoder.Decode(-1885876842 ^ -1885874926));
            var data = doc1.CreateElement(
                StringDecoder.Decode(1744504402 << 4 ^ 2142270172));
            data.InnerText = obj2.DataEffettuazione.ToString(
                StringDecoder.Decode(-367883802 << 4 ^ -1591176286));
            j.AppendChild(data);

            var tipologia = doc1.CreateElement(
                StringDecoder.Decode(~2110482309 ^ -2110488462));
            // Only the six listed Tipologia values set a label. Any other value leaves the type
            // element empty, but it is still appended, so every visit keeps the same shape.
            switch (obj2.Tipologia)

            {
                case Beans.Tipologia.Mammografia:
                    tipologia.InnerText = StringDecoder.Decode(-2022075756 ^ -2022077950);
                    break;
                case Beans.Tipologia.VisitaSpecialistica:
                    tipologia.InnerText =
                        StringDecoder.Decode(unchecked(-(1375870551)) ^ -1375864521);
                    break;
                case Beans.Tipologia.Esenzione:
                    tipologia.InnerText =
                        StringDecoder.Decode(unchecked(-(-397264689)) ^ 397270935);
                    break;
                case Beans.Tipologia.Servizio:
                    tipologia.InnerText =
                        StringDecoder.Decode(1925303847 ^ 1925305993);
                    break;
                case Beans.Tipologia.ScreeningDistrettuale:
                    tipologia.InnerText = StringDecoder.Decode(-1296978310 ^ -1296976180);
                    break;
                case Beans.Tipologia.RMN:
                    tipologia.InnerText = StringDecoder.Decode(-659318389 ^ -659324619);
                    break;
            }

            j.AppendChild(tipologia);

            return j;
        }

        /// <summary>
        /// Builds one PPIP element from three children in fixed order: the execution date, the
        /// translated code and the free-text description.
        /// </summary>
        private System.Xml.XmlElement CreatePpipElement(Beans.PPIP p1, XmlDocument doc1)
        {
            XmlElement ris = doc1.CreateElement(
                StringDecoder.Decode(~-1833385993 ^ 1833392334));


            var data = doc1.CreateElement(
                StringDecoder.Decode(unchecked(-156332829 - -650421316) ^ 494085851));
            data.InnerText =
                p1.DataEffettuazione.ToString(StringDecoder.Decode(
                    -61761662 ^ -61760960));
            ris.AppendChild(data);

            var codice = doc1.CreateElement(
                StringDecoder.Decode(unchecked(-(-531782986)) ^ 531776834));
            // The raw code is not written directly. It is mapped through TranslatePpipCode, which
            // always returns some value, including for unknown codes.
            codice.InnerText = TranslatePpipCode(p1.Codice);
            ris.AppendChild(codice);

            var descrizione = doc1.CreateElement(
                StringDecoder.Decode(2105399026 ^ 2105396768));
            descrizione.InnerText = p1.Descrizione;

            ris.AppendChild(descrizione);

            return ris;
        }

        /// <summary>
        /// Compares the input against twenty decoded values in turn and returns the paired decoded
        /// value for the first match. String.Equals here is ordinal and case-sensitive, so case
        /// variants fall through to the default. A null codice throws NullReferenceException on the
        /// first comparison. Each call decodes the candidates again rather than caching them.
        /// </summary>
        public static string TranslatePpipCode(string codice)
        {
            if (codice.Equals(StringDecoder.Decode(-2138920190 << 1 ^ 17125096)))
            {
                return StringDecoder.Decode(1825644555 >> 3 ^ 228212617);
            }
            if (codice.Equals(StringDecoder.Decode(-470695185 ^ -1455323096 ^ 1253069773)))
            {
                return StringDecoder.Decode(-1466087514 >> 6 ^ -22909300);
            }
            if (codice.Equals(StringDecoder.Decode(766139767 ^ 766133343)))
            {
                return StringDecoder.Decode(1015160526 ^ 1015154002);
            }
            if (codice.Equals(
                StringDecoder.Decode(unchecked(-(-1474079581)) ^ 1474081307)))
            {
                return StringDecoder.Decode(-1983179965 ^ -1983182619);
            }
            if (codice.Equals(StringDecoder.Decode(-1466087514 >> 6 ^ -22909830)))
            {
                return StringDecoder.Decode(1043090857 ^ 1379091640 ^ 1813975713);
            }
            if (codice.Equals(
                StringDecoder.Decode(unchecked(1172306197 + -4951679) ^ 1167356692)))
            {
                return StringDecoder.Decode(unchecked(-(-531782986)) ^ 531777264);
            }
            if (codice.Equals(StringDecoder.Decode(unchecked(-624639324 - -794187930) ^ 169542302)))
            {
                return StringDecoder.Decode(433724863 ^ 433718907);
            }
            if (codice.Equals(
                StringDecoder.Decode(1898705379 ^ 1898702941)))
            {
                return StringDecoder.Decode(896430868 ^ 896428250);
            }
            if (codice.Equals(StringDecoder.Decode(-1312103111 ^ -1312097051)))
            {
                return StringDecoder.Decode(-374010788 ^ 2030334868 ^ -1867422704);
            }
            if (codice.Equals(
                StringDecoder.Decode(-659318389 ^ -659324815)))
            {
                return StringDecoder.Decode(-189598401 ^ -189600035);
            }
            if (codice.Equals(StringDecoder.Decode(
                unchecked(678246829 + -1230319321) ^ -552070964)))
            {
                return StringDecoder.Decode(1770596198 ^ 756306431 ^ 1151167867);
            }
            if (codice.Equals(
                StringDecoder.Decode(-2012038733 ^ -2012044391)))
            {
                return StringDecoder.Decode(-1812213243 ^ -1812215319);
            }
            if (codice.Equals(
                StringDecoder.Decode(1558060008 ^ 1558053280)))
            {
                return StringDecoder.Decode(~2110482309 ^ -2110487668);
            }
            if (codice.Equals(
                StringDecoder.Decode(unchecked(-156332829 - -650421316) ^ 494086977)))
            {
                return StringDecoder.Decode(977149300 ^ 977142132);
            }
            if (codice.Equals(
                StringDecoder.Decode(1598361996 ^ 1598360328)))
            {
                return StringDecoder.Decode(unchecked(-(1797116424)) ^ -1797115406);
            }
            if (codice.Equals(
                StringDecoder.Decode(-2129028994 ^ -2129034532)))
            {
                return StringDecoder.Decode(-1466087514 >> 6 ^ -22910710);
            }
            if (codice.Equals(
                StringDecoder.Decode(-1129728697 ^ -1129730169)))
            {
                return StringDecoder.Decode(-1015003981 << 1 ^ -2030004872);
            }
            if (codice.Equals(
                StringDecoder.Decode(-2022075756 ^ -2022076740)))
            {
                return StringDecoder.Decode(2105399026 ^ 2105395948);
            }
            if (codice.Equals(
                StringDecoder.Decode(unchecked(-(-397264689)) ^ 397269771)))
            {
                return StringDecoder.Decode(unchecked(-1805299064 + -82096958) ^ -1887403180);
            }
            if (codice.Equals(
                StringDecoder.Decode(unchecked(2094604903 - -410633804) ^ -1789725573)))
            {
                return StringDecoder.Decode(unchecked(-(276699216)) ^ -276694254);
            }
            // Any code matching none of the twenty candidates gets this single fallback value, so
            // the code element is never left empty.
            return StringDecoder.Decode(
                1342807558 ^ 1342800458);
        }

        /// <summary>
        /// Returns a new single-entry list on every call, so a caller may modify the result without
        /// affecting later calls. Because the method is virtual, a subclass can supply a different
        /// set.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            return new List<string>()
            {
                StringDecoder.Decode(-1542962733 ^ -1542955643)
            };
        }

        /// <summary>
        /// Produces one hospital-stay element holding the formatted date, a type label and an
        /// optional reason element.
        /// </summary>
        public static XmlElement CreateRicoveroElement(Beans.Ricovero ricovero, XmlDocument doc)
        {
            XmlElement ris = doc.CreateElement(
                StringDecoder.Decode(1959579323 ^ 1959582061));

            var data = doc.CreateElement(StringDecoder.Decode(1314330817 ^ 1314328381));
            data.InnerText =
                ricovero.DataEffettuazione.ToString(StringDecoder.Decode(
                    352000675 ^ 351999841));
            ris.AppendChild(data);

            var tipo = doc.CreateElement(StringDecoder.Decode(1650037376 ^ 1650035336));
            // Only the four listed TipoRicovero values set text. Any other value leaves the type
            // element empty but still present.
            switch (ricovero.Tipo)
            {
                case Beans.TipoRicovero.Ordinario:
                    tipo.InnerText = StringDecoder.Decode(unchecked(-1194868946 - 618417747) ^ -1813283729);
                    break;
                case Beans.TipoRicovero.DayHospital:
                    tipo.InnerText = StringDecoder.Decode(unchecked(572821742 + -121850664) ^ 450977240);
                    break;
                case Beans.TipoRicovero.DayService:
                    tipo.InnerText = StringDecoder.Decode(977149300 ^ 977143120);
                    break;
                case Beans.TipoRicovero.Urgenza:
                    tipo.InnerText = StringDecoder.Decode(1831446827 ^ 1831448833);
                    break;
            }

            ris.AppendChild(tipo);

            // Unlike the type, the reason element is omitted entirely when Motivo is null, so a
            // consumer must treat it as optional.
            if (ricovero.Motivo != null)
            {
                XmlElement motivo = CreateMotivoElement(doc, ricovero.Motivo);

                ris.AppendChild(motivo);
            }

            return ris;
        }

        /// <summary>
        /// Each of the three subfields is added only when it is neither null nor empty. A reason
        /// with all three empty still yields an empty reason element, because the caller has
        /// already checked only that Motivo exists.
        /// </summary>
        private static XmlElement CreateMotivoElement(XmlDocument doc, Beans.MotivoRicovero x)
        {
            XmlElement motivo = doc.CreateElement(
                StringDecoder.Decode(~-996172155 ^ 996178250));
            if (!string.IsNullOrEmpty(x.Ipotesi))
            {
                XmlElement ipotesi = doc.CreateElement(
                    StringDecoder.Decode(-1012464251 ^ -1012458043));
                ipotesi.InnerText = x.Ipotesi;
                motivo.AppendChild(ipotesi);
            }

            if (!string.IsNullOrEmpty(x.CodiceICPC2))
            {
                XmlElement codiceICPC2 = doc.CreateElement(
                    StringDecoder.Decode(-245129631 ^ -245135821));
                codiceICPC2.InnerText = x.CodiceICPC2;
                motivo.AppendChild(codiceICPC2);
            }

            if (!string.IsNullOrEmpty(x.CodiceICD9))
            {
                XmlElement codiceICD9 = doc.CreateElement(
                    StringDecoder.Decode(-1022511008 ^ -1022517236));
                codiceICD9.InnerText = x.CodiceICD9;
                motivo.AppendChild(codiceICD9);
            }

            return motivo;
        }

        /// <summary>
        /// Writes the person's identity in fixed order: fiscal code, surname, name, sex, birth
        /// date, then birthplace. Every child is appended even when its value is missing.
        /// </summary>
        private XmlElement manageRequestAssistito(XmlDocument doc, Beans.Assistito59Bis p)
        {
            XmlElement t2 = doc.CreateElement(
                StringDecoder.Decode(-1757574088 << 4 ^ 1943587880));
            XmlElement codicefiscale = doc.CreateElement(
                StringDecoder.Decode(unchecked(2094604903 - -410633804) ^ -1789725485));
            codicefiscale.InnerText = p.CodiceFiscale;
            t2.AppendChild(codicefiscale);
            XmlElement cognome = doc.CreateElement(
                StringDecoder.Decode(214529222 ^ 214530842));
            cognome.InnerText = p.Cognome;
            t2.AppendChild(cognome);
            XmlElement nome = doc.CreateElement(
                StringDecoder.Decode(unchecked(-1591429835 + -653586667) ^ 2049952676));
            nome.InnerText = p.Nome;
            t2.AppendChild(nome);
            XmlElement sesso = doc.CreateElement(
                StringDecoder.Decode(17179184 >> 4 ^ 1076697));
            // The two checks are independent. Any Sesso value other than these two leaves the sex
            // element empty, but it is still appended.
            if (p.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Maschio) sesso.InnerText = StringDecoder.Decode(unchecked(-(1797116424)) ^ -1797112336);
            if (p.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femmina) sesso.InnerText =
                StringDecoder.Decode(1406357279 ^ 1406361361);
            t2.AppendChild(sesso);
            XmlElement dataNascita = doc.CreateElement(
                StringDecoder.Decode(-1015003981 << 1 ^ -2030004968));
            // A null birth date leaves the element present but empty rather than dropping it,
            // which keeps the person structure constant.
            if (p.DataNascita != null)
            {
                dataNascita.InnerText = p.DataNascita.Value.ToString(
                    StringDecoder.Decode(-1885876842 ^ -1885880236));
            }
            t2.AppendChild(dataNascita);

            XmlElement luogonascita = CreateLuogoNascitaElement(doc, p);
            t2.AppendChild(luogonascita);

            return t2;
        }

        /// <summary>
        /// Always emits all three birthplace children: municipality name, cadastral code and ISTAT
        /// code. Each is filled only when its source string is non-empty. This differs from
        /// CreateMotivoElement, which omits empty subfields instead of leaving them blank.
        /// </summary>
        private XmlElement CreateLuogoNascitaElement(XmlDocument doc, Beans.Assistito59Bis sql)
        {
            XmlElement luogo = doc.CreateElement(
                StringDecoder.Decode(433724863 ^ 433720003));
            XmlElement luogonascita = doc.CreateElement(
                StringDecoder.Decode(572250133 ^ 572250107));
            if (string.IsNullOrEmpty(sql.ComuneNascita) == false)
            {
                luogonascita.InnerText = sql.ComuneNascita;
            }
            luogo.AppendChild(luogonascita);


            XmlElement codicecatastale = doc.CreateElement(
                StringDecoder.Decode(unchecked(399311505 - 1542894389) ^ -1143580474));
            if (string.IsNullOrEmpty(sql.ComuneNascitaCodiceCatastale) == false)
            {
                codicecatastale.InnerText = sql.ComuneNascitaCodiceCatastale;
            }
            luogo.AppendChild(codicecatastale);


            XmlElement codiceistat = doc.CreateElement(
                StringDecoder.Decode(~-2060608024 ^ 2060613035));
            if (string.IsNullOrEmpty(sql.ComuneNascitaCodiceIstat) == false)
            {
                codiceistat.InnerText = sql.ComuneNascitaCodiceIstat;
            }
            luogo.AppendChild(codiceistat);

            return luogo;
        }

        #endregion
    }
}
