/*
 * Builds an XML export document for a doctor and their patients over a date range, starting from a
 * template loaded from resources. CreateXml appends the extraction date, the period and a Medici
 * block holding the doctor's codes. For each patient it then nests a patient element and that
 * patient's hospitalizations, PPIP entries and visits. The static and private helpers each create
 * one element type from the same XmlDocument, so every node belongs to the document that is
 * returned. Dates are written with the pattern dd/MM/yyyy, and enum values and PPIP codes are
 * mapped to short text codes.
 */
using System;
using System.Xml;
using Beans;
using Beans.Beans;
using System.Collections.Generic;
using XmlExport;

namespace XmlExport
{
	/// <summary>
	/// Implements LACN.IXmlManager; it holds no fields, so each call works only on its arguments
	/// and the document it creates.
	/// </summary>
	internal class HealthXmlExporter : LACN.IXmlManager
	{
	    /// <summary>
	    /// Returns a new document on each call; patients must not be null, and neither may each
	    /// patient's Ricoveri, Ppips and Visite collections, since all are enumerated.
	    /// </summary>
	    public XmlDocument CreateXml(User user, DateTime startDate, DateTime endDate, List<Assistito59Bis> patients)
        {
            XmlDocument document = new XmlDocument();
            // The new elements are appended after whatever the template root already contains, so
            // their position depends on that template.
            document.LoadXml(Resources.TheXml);
            XmlElement extractionDate = document.CreateElement("DataEstrazione");
            // DateTime.Now is the local time of the call; in a custom format, "/" becomes the
            // current culture's date separator, so output can vary by culture.
            extractionDate.InnerText = DateTime.Now.ToString("dd/MM/yyyy");
            document.DocumentElement.AppendChild(extractionDate);
            XmlElement period = document.CreateElement("PeriodoEstrazione");
            document.DocumentElement.AppendChild(period);
            XmlElement startElement = document.CreateElement("DataInizio");
            startElement.InnerText = startDate.ToString("dd/MM/yyyy");
            period.AppendChild(startElement);
            XmlElement endElement = document.CreateElement("DataFine");
            endElement.InnerText = endDate.ToString("dd/MM/yyyy");
            period.AppendChild(endElement);
            XmlElement doctors = document.CreateElement("Medici");
            document.DocumentElement.AppendChild(doctors);
            XmlElement codeElement = document.CreateElement("Codice");
            // Pads on the left and keeps the last six characters: "1234" becomes "xxxxxx1234" and
            // then "xx1234"; "12345678" becomes "345678". A null code concatenates as empty and
            // gives "xxxxxx".
            string regionalCode = "xxxxxx" + user.CodiceRegionale;
            regionalCode = regionalCode.Substring(regionalCode.Length - 6);
            codeElement.InnerText = regionalCode;
            doctors.AppendChild(codeElement);
            XmlElement taxCode = document.CreateElement("CodiceFiscale");
            taxCode.InnerText = user.CodiceFiscale;
            doctors.AppendChild(taxCode);
            // Inside each patient element, the child order is fixed: personal data first, then
            // every hospitalization, then every PPIP, then every visit.
            foreach (Assistito59Bis patient in patients)
            {
                XmlElement patientElement = PatientElement(document, patient);
                doctors.AppendChild(patientElement);
                foreach (Ricovero hospitalization in patient.Ricoveri)
                {
                    XmlNode hospitalizationNode = HospitalizationElement(hospitalization, document);
                    patientElement.AppendChild(hospitalizationNode);
                }
                foreach (PPIP ppip in patient.Ppips)
                {
                    XmlNode ppipNode = PpipElement(ppip, document);
                    patientElement.AppendChild(ppipNode);
                }
                foreach (Visita visit in patient.Visite)
                {
                    XmlNode visitNode = VisitElement(visit, document);
                    patientElement.AppendChild(visitNode);
                }
            }
            return document;
        }

        /// <summary>
        /// Creates a Visita element with the date performed and a three-letter type code.
        /// </summary>
        public static XmlElement VisitElement(Visita visit, XmlDocument document)
        {
            XmlElement visitElement = document.CreateElement("Visita");
            XmlElement dateElement = document.CreateElement("Data");
            dateElement.InnerText = visit.DataEffettuazione.ToString("dd/MM/yyyy");
            visitElement.AppendChild(dateElement);
            XmlElement typeElement = document.CreateElement("Tipologia");
            // A Tipologia value not listed below leaves the Tipologia element empty, but it is
            // still appended.
            switch (visit.Tipologia)
            {
                case Tipologia.Terapeutica:
                    typeElement.InnerText = "TRP";
                    break;
                case Tipologia.PrestazioneAmbulatoriale:
                    typeElement.InnerText = "PAM";
                    break;
                case Tipologia.MedicoGenerica:
                    typeElement.InnerText = "VMG";
                    break;
                case Tipologia.VisitaSpecialisticaAmbulatoriale:
                    typeElement.InnerText = "VSA";
                    break;
                case Tipologia.VisitaSpecialisticaDomiciliare:
                    typeElement.InnerText = "VSD";
                    break;
                case Tipologia.VisitaSpecialisticaHospice:
                    typeElement.InnerText = "VSH";
                    break;
            }
            visitElement.AppendChild(typeElement);
            return visitElement;
        }

        /// <summary>
        /// Writes the date through the Visita cast, the code translated by TranslateCode, and the
        /// description as given.
        /// </summary>
        private XmlElement PpipElement(PPIP ppip, XmlDocument document)
        {
            XmlElement ppipElement = document.CreateElement("PPIP");
            XmlElement dateElement = document.CreateElement("Data");
            dateElement.InnerText = ((Visita)ppip).DataEffettuazione.ToString("dd/MM/yyyy");
            ppipElement.AppendChild(dateElement);
            XmlElement codeElement = document.CreateElement("Codice");
            // An unmapped code yields an empty Codice element rather than an error.
            codeElement.InnerText = TranslateCode(ppip.Codice);
            ppipElement.AppendChild(codeElement);
            XmlElement typeElement = document.CreateElement("CodificaTipologiaPrestazione");
            typeElement.InnerText = ppip.Descrizione;
            ppipElement.AppendChild(typeElement);
            return ppipElement;
        }

        /// <summary>
        /// Maps internal PRM codes to two-digit output codes by exact, case-sensitive string
        /// comparison; for example, "PRM3" gives "09" and "PRMA" gives "10". A null code throws
        /// NullReferenceException at the first Equals call.
        /// </summary>
        public static string TranslateCode(string code)
        {
            if (code.Equals("PRM0"))
            {
                return "01";
            }
            else if (code.Equals("PRM1"))
            {
                return "02";
            }
            else if (code.Equals("PRM2"))
            {
                return "04";
            }
            else if (code.Equals("PRM3"))
            {
                return "09";
            }
            else if (code.Equals("PRM4"))
            {
                return "13";
            }
            else if (code.Equals("PRM5"))
            {
                return "03";
            }
            else if (code.Equals("PRM7"))
            {
                return "05";
            }
            else if (code.Equals("PRM8"))
            {
                return "06";
            }
            else if (code.Equals("PRM9"))
            {
                return "07";
            }
            else if (code.Equals("PRMA"))
            {
                return "10";
            }
            else if (code.Equals("PRMB"))
            {
                return "11";
            }
            else if (code.Equals("PRMC"))
            {
                return "12";
            }
            else if (code.Equals("PRMD"))
            {
                return "16";
            }
            else if (code.Equals("PRME"))
            {
                return "19";
            }
            else if (code.Equals("PRMF"))
            {
                return "15";
            }
            else if (code.Equals("PRMG"))
            {
                return "14";
            }
            else if (code.Equals("PRMI"))
            {
                // PRMI and PRMJ both map to "18", so the output cannot tell them apart.
                return "18";
            }
            else if (code.Equals("PRMJ"))
            {
                return "18";
            }
            else if (code.Equals("PRMK"))
            {
                return "17";
            }
            else if (code.Equals("PRML"))
            {
                return "99";
            }

            // Any other input, including lowercase forms such as "prm0", returns the empty string.
            return "";
        }

        /// <summary>
        /// Each call builds a new list holding one code, so callers may change it without affecting
        /// later calls; being virtual, a subclass can override the list.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            List<string> list = new List<string>();
            list.Add("MNI9");
            return list;
        }

        /// <summary>
        /// Creates a Ricovero element with the date, a three-letter type and, when a reason exists,
        /// a MotivoRicovero child.
        /// </summary>
        public static XmlElement HospitalizationElement(Ricovero hospitalization, XmlDocument document)
        {
            XmlElement hospitalizationElement = document.CreateElement("Ricovero");
            XmlElement dateElement = document.CreateElement("Data");
            dateElement.InnerText = ((Visita)hospitalization).DataEffettuazione.ToString("dd/MM/yyyy");
            hospitalizationElement.AppendChild(dateElement);
            XmlElement typeElement = document.CreateElement("Tipologia");
            // As in VisitElement, a TipoRicovero value not listed leaves Tipologia empty but still
            // present.
            switch (hospitalization.Tipo)
            {
                case TipoRicovero.Ordinario:
                    typeElement.InnerText = "ORD";
                    break;
                case TipoRicovero.Urgenza:
                    typeElement.InnerText = "URG";
                    break;
                case TipoRicovero.Parto:
                    typeElement.InnerText = "PAR";
                    break;
                case TipoRicovero.St:
                    typeElement.InnerText = "DSO";
                    break;
            }
            hospitalizationElement.AppendChild(typeElement);
            // A null Motivo omits the whole MotivoRicovero element instead of writing an empty
            // one.
            if (hospitalization.Motivo != null)
            {
                XmlElement reasonElement = HospitalizationReasonElement(document, hospitalization.Motivo);
                hospitalizationElement.AppendChild(reasonElement);
            }
            return hospitalizationElement;
        }

        /// <summary>
        /// Unlike the birth-place fields, each child here is added only when its value is
        /// non-empty, so the result can be an empty MotivoRicovero element when all three values
        /// are missing.
        /// </summary>
        private static XmlElement HospitalizationReasonElement(XmlDocument document, MotivoRicovero reason)
        {
            XmlElement reasonElement = document.CreateElement("MotivoRicovero");
            if (!string.IsNullOrEmpty(reason.Ipotesi))
            {
                XmlElement descriptionElement = document.CreateElement("Descrizione");
                descriptionElement.InnerText = reason.Ipotesi;
                reasonElement.AppendChild(descriptionElement);
            }
            if (!string.IsNullOrEmpty(reason.CodiceICPC2))
            {
                XmlElement icpcElement = document.CreateElement("CodificaIPotesi-ICPC-2");
                icpcElement.InnerText = reason.CodiceICPC2;
                reasonElement.AppendChild(icpcElement);
            }
            if (!string.IsNullOrEmpty(reason.CodiceICD9))
            {
                XmlElement icdElement = document.CreateElement("CodificaIPotesi-ICD9");
                icdElement.InnerText = reason.CodiceICD9;
                reasonElement.AppendChild(icdElement);
            }
            return reasonElement;
        }

        /// <summary>
        /// Writes the tax code, surname and name as given, then sex, birth date and birth place.
        /// Sex, birth date and birth place are always present as elements, even when they have no
        /// value.
        /// </summary>
        private XmlElement PatientElement(XmlDocument document, Assistito59Bis patient)
        {
            XmlElement patientElement = document.CreateElement("Assistito");
            XmlElement taxCodeElement = document.CreateElement("CodiceFiscale");
            taxCodeElement.InnerText = ((PazienteBase)patient).CodiceFiscale;
            patientElement.AppendChild(taxCodeElement);
            XmlElement surnameElement = document.CreateElement("Cognome");
            surnameElement.InnerText = ((PazienteBase)patient).Cognome;
            patientElement.AppendChild(surnameElement);
            XmlElement nameElement = document.CreateElement("Nome");
            nameElement.InnerText = ((PazienteBase)patient).Nome;
            patientElement.AppendChild(nameElement);
            XmlElement sexElement = document.CreateElement("Sesso");
            // The two checks are independent; a Sesso value other than Maschile or Femminile
            // leaves the Sesso element empty.
            if (((PazienteBase)patient).Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Maschile)
            {
                sexElement.InnerText = "M";
            }
            if (((PazienteBase)patient).Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femminile)
            {
                sexElement.InnerText = "F";
            }
            patientElement.AppendChild(sexElement);
            XmlElement birthDateElement = document.CreateElement("DataNascita");
            // A missing birth date gives an empty DataNascita element, which keeps the element
            // order the same for every patient.
            if (((PazienteBase)patient).DataNascita.HasValue)
            {
                birthDateElement.InnerText = ((PazienteBase)patient).DataNascita.Value.ToString("dd/MM/yyyy");
            }
            patientElement.AppendChild(birthDateElement);
            XmlElement birthPlaceElement = BirthPlaceElement(document, patient);
            patientElement.AppendChild(birthPlaceElement);
            return patientElement;
        }

        /// <summary>
        /// Always appends all three children in the same order, leaving a child empty when its
        /// source string is null or empty.
        /// </summary>
        private XmlElement BirthPlaceElement(XmlDocument document, Assistito59Bis patient)
        {
            XmlElement birthPlaceElement = document.CreateElement("LuogoNascita");
            XmlElement townElement = document.CreateElement("Comune");
            if (!string.IsNullOrEmpty(((PazienteBase)patient).ComuneNascita))
            {
                townElement.InnerText = ((PazienteBase)patient).ComuneNascita;
            }
            birthPlaceElement.AppendChild(townElement);
            XmlElement cadastralElement = document.CreateElement("CodificaComune-DatoCatastale");
            if (!string.IsNullOrEmpty(patient.ComuneNascitaCodiceCatastale))
            {
                cadastralElement.InnerText = patient.ComuneNascitaCodiceCatastale;
            }
            birthPlaceElement.AppendChild(cadastralElement);
            XmlElement istatElement = document.CreateElement("CodificaComune-ISTAT");
            if (!string.IsNullOrEmpty(patient.ComuneNascitaCodiceIstat))
            {
                istatElement.InnerText = patient.ComuneNascitaCodiceIstat;
            }
            birthPlaceElement.AppendChild(istatElement);
            return birthPlaceElement;
        }

	}
}
