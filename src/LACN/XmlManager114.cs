/*
 * Builds an XML document with a records root that reports, for one doctor and one period, each
 * patient's richiestaRicovero, accesso and ppip entries. CreateXml writes the production
 * timestamp, the period, the ASL code and a medico block, then nests one assistito element per
 * patient inside medico. Each patient element gets its personal data and birth place first, then
 * all admission requests, then all visits, then all PPIP entries. Every helper receives the same
 * XmlDocument and creates its nodes through it, because XmlNode.AppendChild rejects nodes created
 * by a different document.
 */
using Beans;
using Eu.Dedalus.MilleCommons.Beans;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LACN
{
    /// <summary>
    ///  Invio a CoreCNS2 secondo
    ///  Regione filecsv openhimweb.docx
    ///  regole tag non obbligatori naming alfabetico
    /// </summary>
    class XmlManager114 : IXmlManager
    {
        /// <summary>
        /// User and Assistiti must be non-null, since their members are read and the list is
        /// enumerated with no checks. An empty patient list still yields the timestamp, period, ASL
        /// code and a medico block holding only the four doctor fields. DataDa and DataA are
        /// formatted as given.
        /// </summary>
        public XmlDocument CreateXml(User User, DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti)
        {
            // Creazione del file
            XmlDocument Doc = new XmlDocument();

            // Carica XML
            Doc.LoadXml("<records />");

            // Dichiarazione data e ora produzione 
            
            // Creazione del nodo principale produzione
            XmlElement NodoOraProduzione = Doc.CreateElement("dataOraProduzione");

            // Impostazione del valore del nodo
            NodoOraProduzione.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");

            // Aggiunta del nodo al record
            Doc.DocumentElement.AppendChild(NodoOraProduzione);

            // Periodo
            // Creazione del nodo periodo
            XmlElement NodoPeriodo = Doc.CreateElement("periodo");
            // Aggiunta del nodo al record
            Doc.DocumentElement.AppendChild(NodoPeriodo);

            // Data inizio
            XmlElement NodoDataDa = Doc.CreateElement("dataInizio");
            // The yyyyMMdd pattern keeps only the date as eight digits (four for the year, then
            // two for the month and two for the day, with no separators), so any time of day in
            // DataDa is dropped.
            NodoDataDa.InnerText = DataDa.ToString("yyyyMMdd");
            NodoPeriodo.AppendChild(NodoDataDa);

            // Data fine
            XmlElement NodoDataA = Doc.CreateElement("dataFine");
            // DataA uses the same eight-digit pattern, and its time of day is discarded as well.
            NodoDataA.InnerText = DataA.ToString("yyyyMMdd");
            NodoPeriodo.AppendChild(NodoDataA);

            // Codice ASL
            XmlElement NodoCodiceAsl = Doc.CreateElement("codiceAsl");
            NodoCodiceAsl.InnerText = User.CodiceRegione + User.CodiceAsl;
            Doc.DocumentElement.AppendChild(NodoCodiceAsl);

            // Medico
            XmlElement NodoMedico = Doc.CreateElement("medico");
            // The medico element is attached to the root while still empty; the later AppendChild
            // calls fill that same live node, so its children still end up in the tree.
            Doc.DocumentElement.AppendChild(NodoMedico);

            // Codice regionale Medico
            XmlElement NodoCodiceRegionaleMedico = Doc.CreateElement("codiceRegionaleMedico");
            // Left-pads the regional code with zeros: a code 4521 becomes 0000004521, and the next
            // step keeps 004521.
            string s = "000000" + User.CodiceRegionale;
            // Keeping the last six characters also cuts longer codes from the left, so 12345678
            // becomes 345678.
            s = s.Substring(s.Length - 6);
            NodoCodiceRegionaleMedico.InnerText = s;
            NodoMedico.AppendChild(NodoCodiceRegionaleMedico);

            // Codice fiscale Medico
            XmlElement NodoCodiceFiscaleMedico = Doc.CreateElement("codiceFiscaleMedico");
            NodoCodiceFiscaleMedico.InnerText = User.CodiceFiscale;
            NodoMedico.AppendChild(NodoCodiceFiscaleMedico);

            // Cognome Medico
            XmlElement NodoCognomeMedico = Doc.CreateElement("cognomemedico");
            NodoCognomeMedico.InnerText = User.Cognome;
            NodoMedico.AppendChild(NodoCognomeMedico);

            // Nome Medico
            XmlElement NodoNomeMedico = Doc.CreateElement("nomemedico");
            NodoNomeMedico.InnerText = User.Nome;
            NodoMedico.AppendChild(NodoNomeMedico);

            // Patients are written in list order. Ricoveri, Visite and Ppips are enumerated
            // directly, so each must be non-null; an empty collection simply adds no child.
            foreach (Assistito59Bis Assistito in Assistiti)
            {
                // The patient element is appended before its events, so its six personal-data
                // children come first and the event elements follow them.
                XmlElement NodoAssistito = CreaNodeAssistito(Doc, Assistito);
                NodoMedico.AppendChild(NodoAssistito);

                // Assistito ricoveri
                foreach (Ricovero Ricovero in Assistito.Ricoveri)
                {
                    // Nodo ricovero
                    XmlNode NodoVisita = CreaNodoRichiestaRicovero(Ricovero, Doc);
                    // Admission requests go in before visits and PPIP entries, so each kind stays
                    // grouped within the patient and keeps its source order.
                    NodoAssistito.AppendChild(NodoVisita);
                }
                // Assistito visite
                foreach (Visita Visita in Assistito.Visite)
                {
                    // Nodo visita
                    XmlNode NodoVisita = CreaNodoVisita(Visita, Doc);
                    // Visits follow every admission request of the same patient.
                    NodoAssistito.AppendChild(NodoVisita);
                }
               
                // Assistito ppip
                foreach (PPIP Ppip in Assistito.Ppips)
                {
                    // PPIP entries come last, each carrying its code as mapped by
                    // DecodeCodiceMwPpip.
                    XmlNode NodoPpip = CreaNodoPpip(Ppip, Doc);
                    NodoAssistito.AppendChild(NodoPpip);
                }
            }

            // File creato
            return Doc;
        }

        // Creazione di un nodo visita ambulatoriale
        public XmlElement CreaNodoVisita(Visita Visita, XmlDocument Doc)
        {
            // Creazione   nodo Visita
            XmlElement NodoVisita = Doc.CreateElement("accesso");

            // Creazione del nodo data
            XmlElement NodoDataVisita = Doc.CreateElement("data");

            // Formattazione della data
            NodoDataVisita.InnerText = Visita.DataEffettuazione.ToString("yyyyMMdd");
            NodoVisita.AppendChild(NodoDataVisita);

            // Creazione del nodo tipologia
            XmlElement NodoTipologiaVisita = Doc.CreateElement("tipologia");


            // A Tipologia value that matches none of the six cases leaves tipologia empty, and the
            // empty element is still appended below.
            switch (Visita.Tipologia)
            {
                case Tipologia.Ambulatoriale: NodoTipologiaVisita.InnerText = "01"; break;
                case Tipologia.HSP: NodoTipologiaVisita.InnerText = "02"; break;
                case Tipologia.Consulenza: NodoTipologiaVisita.InnerText = "03"; break;
                case Tipologia.ADI: NodoTipologiaVisita.InnerText = "04"; break;
                case Tipologia.Day_Service: NodoTipologiaVisita.InnerText = "06"; break;
                case Tipologia.Altro: NodoTipologiaVisita.InnerText = "05"; break;
            }

            NodoVisita.AppendChild(NodoTipologiaVisita);

            return NodoVisita;
        }

        // Creazione di un nodo RichiestaRicovero
        public XmlElement CreaNodoRichiestaRicovero(Ricovero Ricovero, XmlDocument Doc)
        {
            // Creazione   nodo RichiestaRicovero
            XmlElement NodoRichiestaRicovero = Doc.CreateElement("richiestaRicovero");

            // Creazione del nodo data
            XmlElement NodoDataRichiestaRicovero = Doc.CreateElement("data");

            // Formattazione della data
            NodoDataRichiestaRicovero.InnerText = Ricovero.DataEffettuazione.ToString("yyyyMMdd");
            NodoRichiestaRicovero.AppendChild(NodoDataRichiestaRicovero);

            // Creazione del nodo tipologia
            XmlElement NodoTipologiaRicovero = Doc.CreateElement("tipologia");

            // Any TipoRicovero outside these four cases leaves tipologia empty, yet it is still
            // appended, so the element is always present.
            switch (Ricovero.Tipo)
            {
                case TipoRicovero.Preospedaliero: NodoTipologiaRicovero.InnerText = "P"; break;
                case TipoRicovero.Ordinario: NodoTipologiaRicovero.InnerText = "S"; break;
                case TipoRicovero.DayHospital: NodoTipologiaRicovero.InnerText = "Y"; break;
                case TipoRicovero.Urgente: NodoTipologiaRicovero.InnerText = "U"; break;
            }

            NodoRichiestaRicovero.AppendChild(NodoTipologiaRicovero);

            // The motivo element is optional. It is written only when a reason object exists, and
            // then after data and tipologia.
            if (Ricovero.Motivo != null)
            {
                XmlElement NodoMotivoRicovero = CreateNodeMotivo(Doc, Ricovero.Motivo);
                NodoRichiestaRicovero.AppendChild(NodoMotivoRicovero);
            }
         
            return NodoRichiestaRicovero;
        }
        /// <summary>
        /// Builds motivo with up to three children in the fixed order ipotesi, codiceIcpc2,
        /// codiceIcd9, adding each one only when its text is non-null and non-empty. If all three
        /// are missing, the result is an empty motivo element, which the caller still appends.
        /// </summary>
        private XmlElement CreateNodeMotivo(XmlDocument Doc, MotivoRicovero Motivo)
        {
            // Creazione   nodo motivo
            XmlElement NodoMotivoRicovero = Doc.CreateElement("motivo");

            if (!string.IsNullOrEmpty(Motivo.Ipotesi))
            {
                XmlElement NodoIpotesi = Doc.CreateElement("ipotesi");
                NodoIpotesi.InnerText = Motivo.Ipotesi;
                NodoMotivoRicovero.AppendChild(NodoIpotesi);
            }
            if (!string.IsNullOrEmpty(Motivo.CodiceICPC2))
            {
                XmlElement NodoCodiceICPC2 = Doc.CreateElement("codiceIcpc2");
                NodoCodiceICPC2.InnerText = Motivo.CodiceICPC2;
                NodoMotivoRicovero.AppendChild(NodoCodiceICPC2);
            }
            if (!string.IsNullOrEmpty(Motivo.CodiceICD9))
            {
                XmlElement NodoCodiceICD9 = Doc.CreateElement("codiceIcd9");
                NodoCodiceICD9.InnerText = Motivo.CodiceICD9;
                NodoMotivoRicovero.AppendChild(NodoCodiceICD9);
            }

            return NodoMotivoRicovero;

        }

        /// <summary>
        /// Creazione di un nodo Ppip
        /// </summary>
        private XmlElement CreaNodoPpip(PPIP Ppip, XmlDocument Doc)
        {
            // Creazione   nodo Ppip
            XmlElement NodoPpip = Doc.CreateElement("ppip");

            // Creazione del nodo data
            XmlElement NodoDataPpip = Doc.CreateElement("data");

            // Formattazione della data
            NodoDataPpip.InnerText = Ppip.DataEffettuazione.ToString("yyyyMMdd");
            NodoPpip.AppendChild(NodoDataPpip);

            // Creazione del nodo tipologia
            XmlElement NodoTipologiaPpip = Doc.CreateElement("tipologia");
            // The raw PPIP code is not written, only its mapped class code, so an unrecognised
            // code appears as Y99.
            NodoTipologiaPpip.InnerText = DecodeCodiceMwPpip(Ppip.Codice);
            NodoPpip.AppendChild(NodoTipologiaPpip);

            // Creazione del nodo descrizione
            XmlElement NodoDescrizione = Doc.CreateElement("descrizione");
            // Descrizione is copied as text; setting InnerText escapes XML special characters, so
            // a value such as A & B is stored as content rather than markup.
            NodoDescrizione.InnerText = Ppip.Descrizione;
            NodoPpip.AppendChild(NodoDescrizione);

            return NodoPpip;
        }

        /// <summary>
        /// Maps the seven-character code by exact, case-sensitive comparison, top to bottom, and
        /// the first match wins. Each literal is the receiver of Equals, so a null Codice matches
        /// nothing and reaches the Y99 fallback instead of throwing. A code with different padding,
        /// such as 1 instead of 0000001, also falls through to Y99.
        /// </summary>
        private string DecodeCodiceMwPpip(string Codice)
        {
            // Decodifica codici Ppip
            //     <tipologia>
            //           <codice>A01</codice>
            //           <descrizione>Esami ematochimici</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A02</codice>
            //           <descrizione>Esami strumentali di base</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A03</codice>
            //           <descrizione>Immunizzazioni</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A04</codice>
            //           <descrizione>Controlli pregressi intervento</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A05</codice>
            //           <descrizione>Controlli farmacologici</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A06</codice>
            //           <descrizione>Programmata di controllo</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A07</codice>
            //           <descrizione>Programmata laborat.coagulaz.</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A08</codice>
            //           <descrizione>Riabilitazione</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A09</codice>
            //           <descrizione>ADI Assist.domiciliare integr</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A10</codice>
            //           <descrizione>ADI Assist.domiciliare integr</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A11</codice>
            //           <descrizione>Cure palliative</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>A12</codice>
            //           <descrizione>Controlli recupero funzion.legate soggetto fragile</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>B01</codice>
            //           <descrizione>Visite e accesso</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>B02</codice>
            //           <descrizione>Gestione cardiopatico</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>B03</codice>
            //           <descrizione>Partecipazione PDTA</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>B04</codice>
            //           <descrizione>Counselling malattia cronica</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>B05</codice>
            //           <descrizione>Generico pianificazione assistenza</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>B07</codice>
            //           <descrizione>Presa in carico cure domiciliari</descrizione>
            //       </tipologia>
            //       <tipologia>
            //           <codice>Y99</codice>
            //           <descrizione>Generico PPIP</descrizione>

            if ("0000001".Equals(Codice)) return "A01";
            if ("0000002".Equals(Codice)) return "A02";
            if ("0000003".Equals(Codice)) return "A03";
            if ("0000004".Equals(Codice)) return "A04";
            if ("0000005".Equals(Codice)) return "A05";
            if ("0000006".Equals(Codice)) return "A06";
            if ("0000007".Equals(Codice)) return "A07";
            if ("0000008".Equals(Codice)) return "A08";
            if ("0000009".Equals(Codice)) return "A09";
            if ("0000010".Equals(Codice)) return "A10";
            if ("0000011".Equals(Codice)) return "A10";
            if ("0000012".Equals(Codice)) return "A11";
            if ("0000013".Equals(Codice)) return "A12";
            // The B range starts at 0000015, and 0000014 has no entry, so it falls through to Y99.
            if ("0000015".Equals(Codice)) return "B01";
            if ("0000016".Equals(Codice)) return "B02";
            if ("0000017".Equals(Codice)) return "B03";
            if ("0000018".Equals(Codice)) return "B04";
            if ("0000185".Equals(Codice)) return "B05";
            if ("0000247".Equals(Codice)) return "B07";
            // Any code not matched above, null included, ends here.
            return "Y99";
        }

        /// <summary>
        /// Returns a new list on each call holding the single marker ALL rather than a list of
        /// codes. The method is virtual, so a subclass can return specific codes instead.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            // Obbligo Tutti i PPIP secondo regole regionali
            return new List<string> { "ALL" };

        }

        /// <summary>
        /// Builds the patient's personal data in a fixed order ending with the birth place. Every
        /// child is appended whether or not its value is present, so the element always has the
        /// same six children, some possibly empty.
        /// </summary>
        private XmlElement CreaNodeAssistito(XmlDocument Doc, Assistito59Bis Assistito)
        {
            // Assistito
            XmlElement NodoAssistito = Doc.CreateElement("assistito");

            // Codice fiscale
            XmlElement NodoCodiceFiscaleAssistito = Doc.CreateElement("codiceFiscale");
            NodoCodiceFiscaleAssistito.InnerText = Assistito.CodiceFiscale;
            NodoAssistito.AppendChild(NodoCodiceFiscaleAssistito);

            // Cognome
            XmlElement NodoCognomeAssistito = Doc.CreateElement("cognome");
            NodoCognomeAssistito.InnerText = Assistito.Cognome;
            NodoAssistito.AppendChild(NodoCognomeAssistito);

            // Nome
            XmlElement NodoNomeAssistito = Doc.CreateElement("nome");
            NodoNomeAssistito.InnerText = Assistito.Nome;
            NodoAssistito.AppendChild(NodoNomeAssistito);

            // Sesso
            XmlElement NodoSessoAssistito = Doc.CreateElement("sesso");
            // The two checks are independent; a Sesso that is neither Maschio nor Femmina leaves
            // sesso empty.
            if (Assistito.Sesso == Sesso.Maschio) NodoSessoAssistito.InnerText = "M";
            if (Assistito.Sesso == Sesso.Femmina) NodoSessoAssistito.InnerText = "F";
            NodoAssistito.AppendChild(NodoSessoAssistito);

            // Data nascita
            XmlElement NodoDataNascita = Doc.CreateElement("dataNascita");
            // A null birth date leaves dataNascita empty instead of failing, because Value is read
            // only when HasValue is true.
            if (Assistito.DataNascita.HasValue) NodoDataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
            NodoAssistito.AppendChild(NodoDataNascita);

            // Comune Nascita
            XmlElement NodoComuneNascita = CreateNodeComuneNascita(Doc, Assistito);
            NodoAssistito.AppendChild(NodoComuneNascita);

            return NodoAssistito;
        }

        /// <summary>
        /// Builds comuneNascita with nome, codiceCatastale and codiceIstat in that order. Each
        /// child is appended even when its source is null or empty, and in that case it stays an
        /// empty element.
        /// </summary>
        private XmlElement CreateNodeComuneNascita(XmlDocument Doc, Assistito59Bis Assistito)
        {
            // Comune Nascita
            XmlElement NodoComuneNascita = Doc.CreateElement("comuneNascita");

            // Nome comune nascita
            XmlElement NodoNomeComuneNascita = Doc.CreateElement("nome");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascita)) NodoNomeComuneNascita.InnerText = Assistito.ComuneNascita;
            NodoComuneNascita.AppendChild(NodoNomeComuneNascita);

            // Codice Catastale
            XmlElement NodoCodiceCatastale = Doc.CreateElement("codiceCatastale");
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceCatastale)) NodoCodiceCatastale.InnerText = Assistito.ComuneNascitaCodiceCatastale;
            NodoComuneNascita.AppendChild(NodoCodiceCatastale);

            // Codice Istat
            XmlElement NodoCodiceIstat = Doc.CreateElement("codiceIstat");
            // Only a non-empty ISTAT code is padded; a missing one leaves the element empty rather
            // than turning it into zeros.
            if (!string.IsNullOrEmpty(Assistito.ComuneNascitaCodiceIstat))
            {
                string s = Assistito.ComuneNascitaCodiceIstat;
                s = "000000" + s;
                // Keeps the last six characters: 12345 becomes 00000012345 and then 012345. A
                // longer code loses its leading characters.
                s = s.Substring(s.Length - 6);
                NodoCodiceIstat.InnerText = s;
            }
            NodoComuneNascita.AppendChild(NodoCodiceIstat);

            // Aggiunta nodo comune nascita
            return NodoComuneNascita;
        }

    }
}
