/*
 * Builds an XmlDocument for a batch of patients over a date range, starting from a base document
 * parsed from a fixed string. CreateXml appends three elements to the root: a build timestamp, a
 * period element holding both dates, and a container element. The container takes the user's
 * regional and fiscal codes, then one element per patient. Each patient element gets child
 * elements for its hospitalizations, PPIPs and visits, built by the static and instance helpers
 * below. Element names, date formats and output codes all come from mcBwBMBB1D calls with inline
 * integer keys. Every node is created from the same XmlDocument, since nodes from another document
 * could not be appended to it.
 */
using System;
using System.Xml;
using Beans;
using System.Collections.Generic;
using LACN;
using Sesso = Eu.Teltaza.MilleCommons.Beans.Sesso;

namespace HealthXmlExport
{
    /// <summary>
    /// Classe contenente i metodi per generare il file xml da inviare alla regione
    /// </summary>
    internal class PatientXmlBuilder : IXmlManager
    {
        /// <summary>
        /// Genera il documento xml contenente le informaizoni per regione
        /// </summary>
        /// <param name="user">utente che sta inviando i dati</param>
        /// <param name="da">data inizio</param>
        /// <param name="a">data fine</param>
        /// <param name="listaAssistiti">assistiti da considerare</param>
        /// <returns>documento xml generato</returns>
        public XmlDocument CreateXml(User user, DateTime da, DateTime a, List<Assistito59Bis> listaAssistiti)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // The parsed string must yield a root element, because every later top-level append
            // goes through DocumentElement; malformed XML makes LoadXml throw XmlException before
            // anything is built.
            xmlDoc.LoadXml(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(42500283 ^ 42503595));

            #region st
            XmlElement st = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(616907133 ^ 616913827));
            // The timestamp is the local clock at build time, formatted with a fixed pattern, so
            // two builds from the same input differ in this element.
            st.InnerText = DateTime.Now.ToString(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(59574781 - 78555539) ^ -18977478));
            xmlDoc.DocumentElement.AppendChild(st);
            #endregion

            #region a
            // Root children end up in the order timestamp, period, container, because each is
            // appended right after it is created.
            XmlElement an = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~-1998541594 ^ 1998544489));
            // The element is attached to the root before its children exist; appending by
            // reference means children added afterwards still appear under it in the output.
            xmlDoc.DocumentElement.AppendChild(an);
            #endregion

            #region durata
            XmlElement durata = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(2132390838 << 2 ^ -60369444));
            // This element receives the start date da, while the element named da2 below receives
            // the end date a; both use the same kind of fixed format string.
            durata.InnerText = da.ToString(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1223661827 ^ 1223660737));
            an.AppendChild(durata);

            XmlElement da2 = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1306951274 ^ 1306944886));
            da2.InnerText = a.ToString(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~-251593535 ^ 251596540));
            an.AppendChild(da2);

            #endregion

            #region assistiti
            XmlElement ats = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1465086693 ^ 1465089801));
            xmlDoc.DocumentElement.AppendChild(ats);
            #endregion

            #region medico
            XmlElement medico = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~-1439073283 ^ 1439080242));

            // The user's regional code is prefixed before trimming, so the element can be built
            // from the prefix's tail plus the code; a null CodiceRegionale concatenates as empty
            // and leaves only the prefix.
            string sRegioneAtt = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(58116776 + -796933390) ^ -738819152) + user.CodiceRegionale;
            // Keeps the last six characters. For a combined string of length 9, Substring(3)
            // returns characters 3 to 8. A code of six or more characters is therefore cut to its
            // last six, while a shorter code keeps the prefix's tail in front of it. A combined
            // length under 6 makes Substring throw ArgumentOutOfRangeException.
            sRegioneAtt = sRegioneAtt.Substring(sRegioneAtt.Length - 6);

            medico.InnerText = sRegioneAtt;
            ats.AppendChild(medico);

            XmlElement cf = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(645264133 ^ 645261403));
            cf.InnerText = user.CodiceFiscale;
            ats.AppendChild(cf);
            #endregion

            // A null list throws NullReferenceException here, while an empty list produces a
            // document with only the header elements; patients are written in list order after the
            // two user elements.
            foreach (Assistito59Bis ass in listaAssistiti)
            {
                // The patient element is appended to the container before its activities are
                // added, which works because the appended node is the same object later filled in.
                XmlElement xmlAssistito = GetXmlAssistito(xmlDoc, ass);
                ats.AppendChild(xmlAssistito);

                #region attività
                // Activities are grouped by kind rather than by date: all hospitalizations first,
                // then PPIPs, then visits, each in its collection's order. A null collection
                // throws here or in the following loops.
                foreach (Ricovero ric in ass.Ricoveri)
                {
                    XmlNode xmlRicovero = CreateRicoveroElement(ric, xmlDoc);
                    xmlAssistito.AppendChild(xmlRicovero);
                }

                foreach (PPIP ppip in ass.Ppips)
                {
                    XmlNode xmlPpip = GetXmlPPIP(ppip, xmlDoc);
                    xmlAssistito.AppendChild(xmlPpip);
                }

                foreach (Visita visita in ass.Visite)
                {
                    XmlNode xmlVisita = CreateVisitaElement(visita, xmlDoc);
                    xmlAssistito.AppendChild(xmlVisita);
                }
                #endregion
            }

            return xmlDoc;
        }

        /// <summary>
        /// Genera il tag visita
        /// </summary>
        /// <param name="visita">visita da renderizzare in xml</param>
        /// <param name="xmlDoc">documento su cui aggiungere il tag</param>
        /// <returns>tag xml renderizzato</returns>
        public static XmlElement CreateVisitaElement(Visita visita, XmlDocument xmlDoc)
        {
            // Builds a detached element for one visit; the caller decides where to append it, and
            // it must be attached to the same xmlDoc that created it.
            XmlElement visitaElement = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(1185013855 - -1786298026) ^ -1323661427));

            XmlElement actDate = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(466177461 ^ 466180681));
            actDate.InnerText = visita.DataEffettuazione.ToString(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~1279093277 ^ -1279092704));
            visitaElement.AppendChild(actDate);

            XmlElement actType = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-766887503 ^ -766893639));
            // The switch has no default branch, so a Tipologia value outside the six handled cases
            // leaves the type element empty but still appends it.
            switch (visita.Tipologia)
            {
                case Tipologia.Ambulatoriale:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(995879241 ^ 995881439);
                    break;
                case Tipologia.Domiciliare:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~2022504066 ^ -2022501917);
                    break;
                case Tipologia.Telefonica:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-624782429 ^ -624784635);
                    break;
                case Tipologia.TelevisitaDataDiCura:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-2084442109 + 505396963) ^ -1579043256);
                    break;
                case Tipologia.Convenzionale:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~-1439073283 ^ 1439079604);
                    break;
                case Tipologia.Urgenza:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1223661827 ^ 1223655869);
                    break;
            }
            visitaElement.AppendChild(actType);

            return visitaElement;
        }

        /// <summary>
        /// Builds one PPIP element with, in order, the date, the code translated by
        /// GetCodiciPpipPerRegione, and the raw description.
        /// </summary>
        XmlElement GetXmlPPIP(PPIP ppip, XmlDocument xmlDoc)
        {
            XmlElement ppipElement = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(2089824751 ^ 2089822505));

            XmlElement actDate = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(31194291 ^ 31189839));
            actDate.InnerText = ppip.DataEffettuazione.ToString(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1743511142 ^ -1743508392));
            ppipElement.AppendChild(actDate);

            XmlElement code = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1002262486 ^ -1002264542));
            // Translation happens at build time. A code not found in the lookup is replaced by the
            // lookup's fallback value rather than passed through, and a null Codice throws inside
            // the lookup.
            code.InnerText = GetCodiciPpipPerRegione(ppip.Codice);
            ppipElement.AppendChild(code);

            XmlElement description = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1885140165 << 2 ^ 1049375806));
            // Setting InnerText stores the description as a text node, so characters such as < or
            // & are escaped when the document is written rather than parsed as markup.
            description.InnerText = ppip.Descrizione;
            ppipElement.AppendChild(description);


            return ppipElement;
        }


        /// <summary>
        /// Ritorna il codice di regione corrispondente al codice ppip passato come parametro
        /// </summary>
        /// <param name="codicePpip">codice ppip</param>
        /// <returns>codice di regione</returns>
        public static string GetCodiciPpipPerRegione(string codicePpip)
        {
            // Checks run one after another and the first match returns its paired value.
            // string.Equals(string) compares ordinally and is case-sensitive, so a code differing
            // only in case or surrounding spaces falls through to the fallback. Calling Equals on
            // a null codicePpip throws NullReferenceException.
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(42500283 ^ 42506327)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-(2119911116)) ^ -2119916868);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-1348549705 - 661222760) ^ -2009770171)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1766162981 << 1 ^ -762634280);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1154628763 ^ -1154622899)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(530904891 >> 4 ^ 33182959);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1306951274 ^ 1306945324)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1994471510 ^ 1994466288);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(994238853 << 3 ^ -636021428)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(530904891 >> 4 ^ 33182915);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1344573383 ^ -1344575045)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1872827265 << 1 ^ 549307204);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(391019683 - 1150459249) ^ -759445870)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(323490733 << 2 ^ 1293964656);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~1279093277 ^ -1279095716)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1970149451 ^ 1970144133);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-(999537169)) ^ -999531469)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~842925383 ^ -842931872);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(585627147 >> 3 ^ 73197371)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(742973570 ^ 742980448);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1554348479 ^ -1554342823)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(31194291 ^ 31188817);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1462210331 ^ -1462211889)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-890990410 ^ -1184453430 ^ 1937909648);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1899493354 ^ 1899490722)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(323863520 ^ 323868694);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(988758784 ^ 988764518)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(58116776 + -796933390) ^ -738815590);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1293325448 ^ -1293323780)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(31194291 ^ 31187129);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(59574781 - 78555539) ^ -18974008)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1136248637 ^ -1136253737);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(~-975955512 ^ 975961335)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1002262486 ^ -1002263500);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(517097108 - -1595335684) ^ 2112435888)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-396279516 ^ -396272326);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-(1912331504)) ^ -1912324310)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1992903638 ^ 1992906696);
            }
            if (codicePpip.Equals(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(323490733 << 2 ^ 1293963900)))
            {
                return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1885140165 << 2 ^ 1049374798);
            }
            // Reached when no check matches. Every unknown input maps to this one value, so
            // distinct unknown codes become indistinguishable in the output.
            return BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-1191550732 - -833319511) ^ -358232313);
        }

        /// <summary>
        /// Ritorna la lista di codici ppip obbligatori
        /// </summary>
        /// <returns></returns>
        public virtual List<string> RequiredPpip()
        {
            // A new list is created on each call, so a caller that adds to or removes from the
            // result does not change what later calls return; being virtual, a derived class can
            // supply a different set.
            return new List<string>() { BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1885140165 << 2 ^ 1049374906) };
        }

        /// <summary>
        /// Genera il tag ricovero
        /// </summary>
        /// <param name="ricovero">ricovero da renderizzare in xml</param>
        /// <param name="xmlDoc">documento su cui aggiungere il tag</param>
        /// <returns>tag xml renderizzato</returns>
        public static XmlElement CreateRicoveroElement(Ricovero ricovero, XmlDocument xmlDoc)
        {
            // Builds a detached hospitalization element whose children are the date, the type, and
            // optionally a reason element.
            XmlElement ricoveroElement = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1770306286 ^ -1770302780));

            XmlElement actDate = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-133943176 ^ 1051887510 ^ -961109998));
            actDate.InnerText = ricovero.DataEffettuazione.ToString(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1306951274 ^ 1306948520));
            ricoveroElement.AppendChild(actDate);

            XmlElement actType = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-712022347 ^ -712016195));
            // With no default branch, any TipoRicovero value other than the four handled leaves
            // the type element empty while still appending it.
            switch (ricovero.Tipo)
            {
                case TipoRicovero.UnGiorno:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(2058610867 ^ 2058609671);
                    break;
                case TipoRicovero.Ordinario:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(645264133 ^ 645262107);
                    break;
                case TipoRicovero.DayHospital:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1885140165 << 2 ^ 1049375944);
                    break;
                case TipoRicovero.CoaAdmissionOrder:
                    actType.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(1963011219 + -1278693606) ^ 684311431);
                    break;
            }
            ricoveroElement.AppendChild(actType);

            // The reason element is added only when Motivo exists, so hospitalizations without one
            // have just two children.
            if (ricovero.Motivo != null)
            {
                XmlElement reason = GetXmlMotivo(xmlDoc, ricovero.Motivo);
                ricoveroElement.AppendChild(reason);
            }

            return ricoveroElement;
        }

        /// <summary>
        /// Builds a reason element whose children appear only for non-empty fields, in the order
        /// hypothesis, ICPC2 code, ICD9 code. If all three are null or empty, the element is still
        /// returned, with no children.
        /// </summary>
        static XmlElement GetXmlMotivo(XmlDocument xmlDoc, MotivoRicovero motivo)
        {
            XmlElement reason = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1793722680 ^ -1793724680));
            if (!string.IsNullOrEmpty(motivo.Ipotesi)) 
            {
                XmlElement desc = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1510346530 ^ -1510348642));
                desc.InnerText = motivo.Ipotesi;
                reason.AppendChild(desc);
            }
            if (!string.IsNullOrEmpty(motivo.CodiceICPC2))
            {
                XmlElement code = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-1549217732 - -1380584015) ^ -168639783));
                code.InnerText = motivo.CodiceICPC2;
                reason.AppendChild(code);
            }
            if (!string.IsNullOrEmpty(motivo.CodiceICD9))
            {
                XmlElement code09 = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(616907133 ^ 616913169));
                code09.InnerText = motivo.CodiceICD9;
                reason.AppendChild(code09);
            }
            return reason;
        }

        /// <summary>
        /// Genera il tag assistito
        /// </summary>
        /// <param name="assistito">assistito da renderizzare in xml</param>
        /// <param name="xmlDoc">documento su cui aggiungere il tag</param>
        /// <returns>tag xml renderizzato</returns>
        XmlElement GetXmlAssistito(XmlDocument xmlDoc, Assistito59Bis assistito)
        {
            // Builds the patient element with children in a fixed order: fiscal code, surname,
            // name, sex, birth date, birth place. Unlike the reason element, the sex, birth-date
            // and birth-place children are always present even when their data is missing.
            XmlElement assistitoElement = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(894941058 - -1681049558) ^ -1718980368));

            XmlElement cf = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(42500283 ^ 42507483));
            cf.InnerText = assistito.CodiceFiscale;
            assistitoElement.AppendChild(cf);

            XmlElement cognome = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1885140165 << 2 ^ 1049371440));
            cognome.InnerText = assistito.Cognome;
            assistitoElement.AppendChild(cognome);

            XmlElement nome = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(517097108 - -1595335684) ^ 2112431478));
            nome.InnerText = assistito.Nome;
            assistitoElement.AppendChild(nome);

            XmlElement sex = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-896142113 ^ 1897830247 ^ -1148490686));

            // Two independent checks set the sex text; any Sesso value other than these two leaves
            // the element empty but present.
            if (assistito.Sesso == Sesso.Maschio)
            {
                sex.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(unchecked(-20438765 + -234770956) ^ -255205617);
            }
            if (assistito.Sesso == Sesso.Femmina)
            {
                sex.InnerText = BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1782460864 ^ 1782456782);
            }
            assistitoElement.AppendChild(sex);

            XmlElement birth = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-396279516 ^ -396272294));
            // DataNascita is nullable. When it has no value, the birth element is appended with no
            // text instead of being omitted, and Value is read only after the null check, so no
            // InvalidOperationException can occur.
            if (assistito.DataNascita != null)
            {
                birth.InnerText = assistito.DataNascita.Value.ToString(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-712022347 ^ -712021129));
            }
            assistitoElement.AppendChild(birth);


            XmlElement birthPlaceElement = GetXmlBirthPlace(xmlDoc, assistito);
            assistitoElement.AppendChild(birthPlaceElement);

            return assistitoElement;
        }

        /// <summary>
        /// Returns a birth-place element that always carries three children: place name, cadastral
        /// code and ISTAT code. Each child stays empty when its source string is null or empty, so
        /// the element's shape is fixed regardless of the data.
        /// </summary>
        private XmlElement GetXmlBirthPlace(XmlDocument xmlDoc, Assistito59Bis assistito)
        {
            XmlElement birthPlaceElement = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(994238853 << 3 ^ -636019884));

            XmlElement desc = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-1945306442 ^ -1945307816));
            if (!string.IsNullOrEmpty(assistito.ComuneNascita))
                desc.InnerText = assistito.ComuneNascita;
            birthPlaceElement.AppendChild(desc);

            XmlElement birthPlaceCodeMIN = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(-169222819 ^ 1155642853 ^ -1324843230));
            if (!string.IsNullOrEmpty(assistito.ComuneNascitaCodiceCatastale))
                birthPlaceCodeMIN.InnerText = assistito.ComuneNascitaCodiceCatastale;
            birthPlaceElement.AppendChild(birthPlaceCodeMIN);

            XmlElement birthPlaceCodeISTAT = xmlDoc.CreateElement(BOI60owRygQl6bg5qmu.pAL7NIwtsv4hM8K1yBI.mcBwBMBB1D(1765485699 ^ 1765489471));
            if (!string.IsNullOrEmpty(assistito.ComuneNascitaCodiceIstat))
                birthPlaceCodeISTAT.InnerText = assistito.ComuneNascitaCodiceIstat;
            birthPlaceElement.AppendChild(birthPlaceCodeISTAT);
            return birthPlaceElement;
        }



    }
}
