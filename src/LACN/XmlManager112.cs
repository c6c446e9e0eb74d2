/*
 * Builds the records report for one doctor and one period, nesting under each assistito the
 * admission requests, then the ppip entries, then the visits. CreateXml drives the walk. The
 * static builders CreaNodoRichiestaRicovero and CreaNodoVisita take the target document as an
 * argument, so they need no instance, and XmlManager109 calls them as well.
 * CreaNodoRichiestaRicovero calls CreateNodeMotivo only when a reason is present. All elements
 * come from the document passed in, so they can be appended to it directly. Optional motivo
 * children are omitted when empty, whereas the comuneNascita children here are always emitted.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Utility.CN;
using Beans.Beans;
using Beans;

namespace LACN
{
    /// <summary>
    /// Internal, so only code in the same assembly can reach this class and its public static
    /// builders.
    /// </summary>
    internal class XmlManager112 : IXmlManager
    {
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
            // Each call builds a new document, and the class has no fields, so every report is
            // independent.
            XmlDocument res = new XmlDocument();
            res.LoadXml(@"<records />");

            // Creo nodo data/ora produzione
            XmlElement nData = res.CreateElement("dataOraProduzione");
            // The production stamp uses local time to the second, as fourteen digits without
            // separators.
            nData.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            res.DocumentElement.AppendChild(nData);

            // Creo nodo periodo
            XmlElement nPeriodo = res.CreateElement("periodo");
            res.DocumentElement.AppendChild(nPeriodo);

            // Creo nodo data inizio
            XmlElement nDataDa = res.CreateElement("dataInizio");
            // Period bounds are written date-only, and any time part is dropped.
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
            // Six-character left padding: "1234" gives "0000001234" and then its last six
            // characters, "001234". Longer codes are cut to their last six characters, and a null
            // code gives "000000".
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
                // The patient element goes under medico first; its events are appended after its
                // demographic children.
                XmlElement nAssistito = CreaNodeAssistito(res, assistito);
                nMedico.AppendChild(nAssistito);
                // Events are appended as admissions, then ppip, then visits. Each collection must
                // be non-null or foreach throws, while an empty one adds nothing.
                foreach (Ricovero r in assistito.Ricoveri)
                {
                    XmlNode RichiestaRicoveroNode = CreaNodoRichiestaRicovero(r, res);
                    nAssistito.AppendChild(RichiestaRicoveroNode);
                }
                foreach (PPIP p in assistito.Ppips)
                {
                    XmlNode Ppip = CreaNodoPpip(p, res);
                    nAssistito.AppendChild(Ppip);
                }
                foreach (Visita v in assistito.Visite)
                {
                    XmlNode Visita = CreaNodoVisita(v, res);
                    nAssistito.AppendChild(Visita);
                }
            }

            return res;
        }

        /// <summary>
        /// Crea Nodo Visita
        /// </summary>
        /// <param name="Visita"></param>
        /// <param name="Doc"></param>
        /// <returns></returns>
        public static XmlElement CreaNodoVisita(Visita Visita, XmlDocument Doc)
        {
            // Crea radice visita
            XmlElement nAccesso = Doc.CreateElement("accesso");

            // Crea data visita
            XmlElement nData = Doc.CreateElement("data");
            nData.InnerText = Visita.DataEffettuazione.ToString("yyyyMMdd");
            nAccesso.AppendChild(nData);

            // Crea nodo tipologia visita
            XmlElement nTipologia = Doc.CreateElement("tipologia");

            // Maps the visit type to a two-digit code, with each pairing set case by case: Altro
            // gets "05" and Pronta_disponibilit gets "06". Any value without a case reaches
            // default and leaves tipologia present but empty.
            switch (Visita.Tipologia)
            {
                case Tipologia.Domicilio:
                    nTipologia.InnerText = "01";
                    break;
                case Tipologia.Ambulatorio:
                    nTipologia.InnerText = "02";
                    break;
                case Tipologia.Punto_di_primo_intervento:
                    nTipologia.InnerText = "03";
                    break;
                case Tipologia.Pronto_Soccorso:
                    nTipologia.InnerText = "04";
                    break;
                case Tipologia.Pronta_disponibilit:
                    nTipologia.InnerText = "06";
                    break;
                case Tipologia.Altro:
                    nTipologia.InnerText = "05";
                    break;
                default:
                    break;
            }

            // tipologia is appended even when the switch set no text.
            nAccesso.AppendChild(nTipologia);


            return nAccesso;
        }

        /// <summary>
        /// Builds a ppip element with data, tipologia and descrizione children in that order,
        /// mapping Codice through this class's DecodeCodiceMwPpip.
        /// </summary>
        private XmlElement CreaNodoPpip(PPIP Ppip, XmlDocument Doc)
        {
            // Crea radice Ppip
            XmlElement nPpip = Doc.CreateElement("ppip");

            // Crea nodo data
            XmlElement nData = Doc.CreateElement("data");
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
        /// Looks up a seven-character code by exact, case-sensitive comparison; tests run in order
        /// and the first match returns. Several codes share a result, for example "0000018",
        /// "0000019" and "0000020" all give "B04". Anything unlisted, including a differently
        /// padded code, returns "Y99". Being public and static, it needs no instance. A null Codice
        /// throws NullReferenceException at the first Equals.
        /// </summary>
        public static string DecodeCodiceMwPpip(string Codice)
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
            if (Codice.Equals("0000013")) return "A13";
            if (Codice.Equals("0000015")) return "B01";
            if (Codice.Equals("0000016")) return "B02";
            if (Codice.Equals("0000017")) return "B03";
            if (Codice.Equals("0000018")) return "B04";
            if (Codice.Equals("0000019")) return "B04";
            if (Codice.Equals("0000020")) return "B04";
            if (Codice.Equals("0000185")) return "B05";
            // Fallback for every unlisted code.
            return "Y99";
        }

        /// <summary>
        /// Returns a new single-item list holding "ALL" on each call; because it is virtual, a
        /// subclass can override it.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            return new List<string> { "ALL" };
        }

        /// <summary>
        /// Crea Nodo Richiesta Ricovero
        /// </summary>
        /// <param name="Ricovero"></param>
        /// <param name="Doc"></param>
        /// <returns></returns>
        public static XmlElement CreaNodoRichiestaRicovero(Ricovero Ricovero, XmlDocument Doc)
        {
            // Crea radice richiesta ricovero
            XmlElement nRirichiestaRicovero = Doc.CreateElement("richiestaRicovero");

            // Crea data ricovero
            XmlElement nData = Doc.CreateElement("data");
            nData.InnerText = Ricovero.DataEffettuazione.ToString("yyyyMMdd");
            nRirichiestaRicovero.AppendChild(nData);

            //Crea tipo ricovero
            XmlElement nTipoAccesso = Doc.CreateElement("tipologia");
            // An admission type without a case reaches default and leaves tipologia empty, but
            // tipologia is still appended right after data.
            switch (Ricovero.Tipo)
            {
                case TipoRicovero.Programmato:
                    nTipoAccesso.InnerText = "P";
                    break;
                case TipoRicovero.Urgenza:
                    nTipoAccesso.InnerText = "S";
                    break;
                case TipoRicovero.Aggiornamento:
                    nTipoAccesso.InnerText = "Y";
                    break;
                case TipoRicovero.Revoca:
                    nTipoAccesso.InnerText = "U";
                    break;
                default:
                    break;
            }
            nRirichiestaRicovero.AppendChild(nTipoAccesso);

            // Crea nodo motivo
            if (Ricovero.Motivo != null)
            {
                // motivo is added only when Motivo is non-null, so a request can carry just data
                // and tipologia; when motivo is present it comes last.
                XmlElement nMotivo = CreateNodeMotivo(Doc, Ricovero.Motivo);
                nRirichiestaRicovero.AppendChild(nMotivo);
            }

            return nRirichiestaRicovero;
        }

        /// <summary>
        /// Crea nodo Motivo
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="Motivo"></param>
        /// <returns></returns>
        private static XmlElement CreateNodeMotivo(XmlDocument Doc, MotivoRicovero Motivo)
        {
            // Nodo motivo
            XmlElement nMotivo = Doc.CreateElement("motivo");

            // ipotesi, codiceIcpc2 and codiceIcd9 are each appended only when non-empty, in that
            // order. A non-null Motivo with all three empty therefore yields an empty motivo
            // element.
            if (!string.IsNullOrEmpty(Motivo.Ipotesi))
            {
                XmlElement nIpotesi = Doc.CreateElement("ipotesi");
                nIpotesi.InnerText = Motivo.Ipotesi;
                nMotivo.AppendChild(nIpotesi);
            }

            if (!string.IsNullOrEmpty(Motivo.CodiceICPC2))
            {
                XmlElement nIcpc2 = Doc.CreateElement("codiceIcpc2");
                nIcpc2.InnerText = Motivo.CodiceICPC2;
                nMotivo.AppendChild(nIcpc2);
            }

            if (!string.IsNullOrEmpty(Motivo.CodiceICD9))
            {
                XmlElement nIcd9 = Doc.CreateElement("codiceIcd9");
                nIcd9.InnerText = Motivo.CodiceICD9;
                nMotivo.AppendChild(nIcd9);
            }

            return nMotivo;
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
            // Only Maschio and Femmina set a value; any other Sesso leaves sesso present but
            // empty.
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
            // DataNascita is nullable; when it is null, dataNascita is still emitted, empty.
            if (Assistito.DataNascita != null)
            {
                nDataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
            }
            nAssistito.AppendChild(nDataNascita);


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
            // nome, codiceCatastale and codiceIstat are always appended, each empty when its
            // source is null or empty, so comuneNascita always has the same three children.
            XmlElement nComuneNascita = Doc.CreateElement("comuneNascita");

            XmlElement nComuneNascitaNome = Doc.CreateElement("nome");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascita))
            {
                nComuneNascitaNome.InnerText = Assistito.ComuneNascita;
            }
            nComuneNascita.AppendChild(nComuneNascitaNome);

            XmlElement nComuneNascitaCodiceCatastale = Doc.CreateElement("codiceCatastale");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceCatastale))
            {
                nComuneNascitaCodiceCatastale.InnerText = Assistito.ComuneNascitaCodiceCatastale;
            }
            nComuneNascita.AppendChild(nComuneNascitaCodiceCatastale);

            XmlElement nCodiceIstat = Doc.CreateElement("codiceIstat");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceIstat))
            {
                // The ISTAT code is copied as is, with no zero padding and no change in length.
                nCodiceIstat.InnerText = Assistito.ComuneNascitaCodiceIstat;
            }            
            nComuneNascita.AppendChild(nCodiceIstat);



            return nComuneNascita;
        }
    }
}
