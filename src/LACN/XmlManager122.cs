/*
 * Builds an XML document with a records root holding one medico element, whose children are flat
 * record entries, one for each admission, visit or PPIP entry of each patient. CreateXml writes
 * the doctor's padded regional code and fiscal code, then walks every patient and hands each event
 * to BuildNode. BuildNode repeats the patient's fiscal code and birth date inside every record and
 * adds date, type, code and admission kind. When it cannot produce a code for an event it returns
 * null, and CreateXml leaves that event out.
 */
using Beans;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LACN
{
    public class XmlManager122 :  IXmlManager
    {
        /// <summary>
        /// Records are written patient by patient, and within a patient as admissions, then visits,
        /// then PPIP entries, each in source order. An empty patient list gives a medico element
        /// with just the two doctor fields.
        /// </summary>
        public XmlDocument CreateXml(User User, DateTime DataDa, DateTime DataA, List<Assistito59Bis> Assistiti)
        {
            // Creazione del file
            XmlDocument Doc = new XmlDocument();

            // Carica XML
            Doc.LoadXml("<records />");

            // Medico
            XmlElement NodoMedico = Doc.CreateElement("medico");
            Doc.DocumentElement.AppendChild(NodoMedico);

            // Codice regionale Medico
            XmlElement NodoCodiceRegionaleMedico = Doc.CreateElement("codiceregionalemedico");
            // Left-pads with zeros to six characters: 987 becomes 000000987, and the last six,
            // 000987, are kept. A longer code loses its leading characters.
            string s = "000000" + User.CodiceRegionale;
            s = s.Substring(s.Length - 6);
            NodoCodiceRegionaleMedico.InnerText = s;
            NodoMedico.AppendChild(NodoCodiceRegionaleMedico);

            // Codice fiscale Medico
            XmlElement NodoCodiceFiscaleMedico = Doc.CreateElement("codicefiscalemedico");
            NodoCodiceFiscaleMedico.InnerText = User.CodiceFiscale;
            NodoMedico.AppendChild(NodoCodiceFiscaleMedico);

            // Each patient's Ricoveri, Visite and Ppips are enumerated without null checks, so
            // they must exist, even if empty.
            foreach (Assistito59Bis Assistito in Assistiti)
            {
                // Assistito ricoveri
                foreach (Ricovero Ricovero in Assistito.Ricoveri)
                {
                    // Nodo ricovero
                    XmlNode n = BuildNode(Assistito, Ricovero, Doc);
                    // A null from BuildNode marks an event with no codice, so only records with a
                    // non-empty code are attached.
                    if (n != null) NodoMedico.AppendChild(n);
                }

                // Assistito visite
                foreach (Visita Visita in Assistito.Visite)
                {
                    // Nodo visita
                    XmlNode n = BuildNode(Assistito, Visita, Doc);
                    if (n != null) NodoMedico.AppendChild(n);
                }

                // Assistito ppip
                foreach (PPIP Ppip in Assistito.Ppips)
                {
                    // Nodo Ppip
                    XmlNode n = BuildNode(Assistito, Ppip, Doc);
                    if (n != null) NodoMedico.AppendChild(n);
                }

                
            }

            // File creato
            return Doc;
        }



        /// <summary>
        /// Ricovero and PPIP objects are passed in as Visita, and type tests tell them apart.
        /// Ricovero is checked first, then PPIP, then any other visit, and this same order drives
        /// tipo, codice and tiporicovero.
        /// </summary>
        private XmlNode BuildNode(Assistito59Bis Assistito, Visita Visita, XmlDocument Doc)
        {
            XmlElement NodoMedico = Doc.CreateElement("record");

            // Codice fiscale assistito
			XmlElement NodoCodiceFiscaleAssistito = Doc.CreateElement("codicefiscaleassistito");
            NodoCodiceFiscaleAssistito.InnerText = Assistito.CodiceFiscale;
            NodoMedico.AppendChild(NodoCodiceFiscaleAssistito);

            // Data nascita assistito
            XmlElement NodoDataNascita = Doc.CreateElement("datanascitaassistito");
            // A missing birth date leaves the element empty but present.
            if (Assistito.DataNascita.HasValue) NodoDataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
            NodoMedico.AppendChild(NodoDataNascita);


            // Data
            XmlElement NodoData = Doc.CreateElement("data");
            // Only the date part is written, as eight digits: year, month, day.
            NodoData.InnerText = Visita.DataEffettuazione.ToString("yyyyMMdd");
            NodoMedico.AppendChild(NodoData);

            // Tipo
            XmlElement NodoTipo = Doc.CreateElement("tipo");
            // The specific type tests must come before the non-null branch, because a Ricovero or
            // PPIP is also passed as a Visita and would otherwise be given 02.
            if (Visita is Ricovero) NodoTipo.InnerText = "01";
            else if (Visita is PPIP) NodoTipo.InnerText = "03";
            else if (Visita !=null) NodoTipo.InnerText = "02";
            NodoMedico.AppendChild(NodoTipo);

            // Codice
            XmlElement NodoCodice = Doc.CreateElement("codice");

            // For admissions the code comes from TipoDiagnosi. A value outside the three cases
            // leaves codice empty, and the final check then drops the record.
            if (Visita is Ricovero) switch ((Visita as Ricovero).TipoDiagnosi)
            {
                case TipoDiagnosi.Principale: NodoCodice.InnerText = "002"; break;
                case TipoDiagnosi.Concomitante: NodoCodice.InnerText = "001"; break;
                case TipoDiagnosi.DaEscludere: NodoCodice.InnerText = "003"; break;
            }
            else if (Visita is PPIP)
                NodoCodice.InnerText = DecodeCodiceMwPpip((Visita as PPIP).Codice);

            else if (Visita != null) switch (Visita.Tipologia)
                {
                    case Tipologia.Ambulatoriale: NodoCodice.InnerText = "001"; break;
                    case Tipologia.HSP: NodoCodice.InnerText = "002"; break;
                    case Tipologia.Consulenza: NodoCodice.InnerText = "003"; break;
                    case Tipologia.ADI: NodoCodice.InnerText = "004"; break;
                    case Tipologia.Day_Service: NodoCodice.InnerText = "006"; break;
                    case Tipologia.Altro: NodoCodice.InnerText = "005"; break;
                }


            NodoMedico.AppendChild(NodoCodice);

            // Tipo
            XmlElement NodoTipoRicovero = Doc.CreateElement("tiporicovero");
            // For admissions the letter follows Tipo, and an unmatched Tipo leaves tiporicovero
            // empty. Every other event gets a single space instead.
            if (Visita is Ricovero) switch ((Visita as Ricovero).Tipo)
                {
                    case TipoRicovero.Preospedaliero: NodoTipoRicovero.InnerText = "P"; break;
                    case TipoRicovero.Ordinario: NodoTipoRicovero.InnerText = "S"; break;
                    case TipoRicovero.DayHospital: NodoTipoRicovero.InnerText = "S"; break;
                    case TipoRicovero.Urgente: NodoTipoRicovero.InnerText = "U"; break;
                }
            else NodoTipoRicovero.InnerText = " "; // Codice vuoto xsd disallow
            NodoMedico.AppendChild(NodoTipoRicovero);

            // An empty codice is the only reason a record is dropped. An unknown PPIP code
            // (decoded to an empty string), an unmatched TipoDiagnosi or an unmatched Tipologia
            // all make this return null.
            if (string.IsNullOrEmpty(NodoCodice.InnerText)) return null;
            return NodoMedico;
        }
        /// <summary>
        /// Exact, case-sensitive lookup from the seven-character code to a three-digit code; the
        /// first match wins. Codice must not be null, since Equals is called on it. Several inputs
        /// share one output: 0000018, 0000019 and 0000020 all give 124.
        /// </summary>
        private string DecodeCodiceMwPpip(string Codice)
        {
            // Decodifica codici Ppip
            if (Codice.Equals("0000001")) return "001";
            if (Codice.Equals("0000002")) return "002";
            if (Codice.Equals("0000003")) return "003";
            if (Codice.Equals("0000004")) return "004";
            if (Codice.Equals("0000005")) return "005";
            if (Codice.Equals("0000006")) return "006";
            if (Codice.Equals("0000007")) return "007";
            if (Codice.Equals("0000008")) return "008";
            if (Codice.Equals("0000009")) return "009";
            if (Codice.Equals("0000011")) return "010";
            if (Codice.Equals("0000012")) return "011";
            if (Codice.Equals("0000013")) return "012";
            if (Codice.Equals("0000015")) return "013";
            if (Codice.Equals("0000016")) return "014";
            if (Codice.Equals("0000017")) return "015";
            if (Codice.Equals("0000018")) return "124";
            if (Codice.Equals("0000019")) return "124";
            if (Codice.Equals("0000020")) return "124";
            if (Codice.Equals("0000139")) return "051"; // Trattamento TAO primo ciclo
            if (Codice.Equals("0000140")) return "082"; // Anticoag ORALI
            if (Codice.Equals("0000141")) return "083"; // Anticoag orali fattore x
            if (Codice.Equals("0000142")) return "054"; // TAO in mantenimento
            if (Codice.Equals("0000143")) return "057"; // Aderenza anticoagulante
            if (Codice.Equals("0000144")) return "058"; // Protocollo diagnostico TAO
            if (Codice.Equals("0000145")) return "059"; // TAO - Diagnosi
            if (Codice.Equals("0000146")) return "060"; // TAO - Prima visita TAO
            if (Codice.Equals("0000147")) return "061"; // TAO - Modifica Stp
            if (Codice.Equals("0000148")) return "062"; // TAO - Inr
            if (Codice.Equals("0000149")) return "063"; // TAO - Prescrizione Tap/mentenimento
            if (Codice.Equals("0000150")) return "064"; // TAO - Prescrizione Tap 1 ciclo
            if (Codice.Equals("0000152")) return "065"; // Tao - Consulenza
            if (Codice.Equals("0000153")) return "070"; // Tao - Sospensione TAO
            if (Codice.Equals("0000154")) return "123"; // Tao - Case manager
            if (Codice.Equals("0000157")) return "066"; // TAO - Parere
            if (Codice.Equals("0000158")) return "067"; // TAO - Follow up
            if (Codice.Equals("0000159")) return "068"; // TAO - Variazione dose TAO
            if (Codice.Equals("0000160")) return "055"; // Prescrizione programmata laboratorio e parere TAO
            if (Codice.Equals("0000161")) return "056"; // Prescrizione programmata laboratorio coagulazione
            if (Codice.Equals("0000162")) return "124"; // TAO - Screening PPS TAO
            if (Codice.Equals("0000163")) return "073"; // Monitoraggio Tap e INR
            if (Codice.Equals("0000168")) return "109"; // Rendicontazione infezione PO
            if (Codice.Equals("0000172")) return "122"; // Purpura trombocitopenica immune - case manager (autoanticorpi anti piastrine)
            if (Codice.Equals("0000176")) return "110"; // Richiesta sala operatoria urgenza
            if (Codice.Equals("0000178")) return "119"; // Anticoag orali tao case manager
            if (Codice.Equals("0000184")) return "084"; // Anticoagulanti diretti orali - Parere TAO specialistico
            if (Codice.Equals("0000185")) return "078"; // Anticoagulanti diretti orali - Presa in carico
            if (Codice.Equals("0000187")) return "079"; // Anticoagulanti diretti orali - Follow up
            if (Codice.Equals("0000188")) return "111"; // Richiesta sala operatoria ordinaria
            if (Codice.Equals("0000189")) return "077"; // ABI - Presa in carico
            if (Codice.Equals("0000190")) return "108"; // Prescrizione privata a carico CUP
            if (Codice.Equals("0000191")) return "072"; // Prenotazione a cup ad accesso diretto
            if (Codice.Equals("0000192")) return "075"; // ABI - Follow up
            if (Codice.Equals("0000193")) return "074"; // ABI - Presa in carico TAO
            if (Codice.Equals("0000194")) return "076";
            // Every unlisted code ends here, and BuildNode then drops its record.
            return "";
        }

        /// <summary>
        /// Returns a new list of raw seven-character codes on each call and is virtual, so a
        /// subclass can replace it. Every listed code also has a mapping in DecodeCodiceMwPpip,
        /// while some mapped codes, such as 0000139, are not in the list.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            return new List<string> { "0000001", "0000002", "0000003", "0000004", "0000005", "0000006", "0000007", "0000008", "0000009", "0000011", "0000012", "0000013", "0000015", "0000016", "0000017", "0000018", "0000019", "0000020", "0000145", "0000146", "0000147", "0000148", "0000149", "0000150", "0000153", "0000154", "0000157", "0000158", "0000159", "0000160", "0000161", "0000162", "0000168", "0000172", "0000176", "0000178", "0000185", "0000187", "0000188", "0000189", "0000190", "0000191", "0000192", "0000193", "0000194" };
        }

    }
}
