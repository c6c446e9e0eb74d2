/*
 * Builds the XML message for the IXmlManager contract. CreateXml loads a root from a configured
 * header string and stamps it with the build time and the period dates. It then adds the doctor's
 * identifiers and one Paziente element per patient. Each helper creates one element from a record
 * and returns it unattached, so the caller decides where it goes. Every element must be created by
 * the same XmlDocument it is later appended to.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Beans;
using System.Web;
using LACN;

namespace Reporting.Xml
{
    /// <summary>
    /// Has no fields, so each CreateXml call builds an independent document.
    /// </summary>
    internal class XmlReportBuilder : IXmlManager
    {
        /// <summary>
        /// After whatever the header already holds, the root gets DT_MSG, Msg_Body and MTPP as
        /// siblings in that order. Msg_Body carries only the period dates, while MTPP carries the
        /// doctor and every patient.
        /// </summary>
        public XmlDocument CreateXml(User user, DateTime inizioTappa, DateTime fineTappa, List<Assistito59Bis> assistiti)
        {
            var xDoc= new XmlDocument();
            // The configured header must be well-formed XML with a root element, because LoadXml
            // throws otherwise and every later element hangs off DocumentElement.
            xDoc.LoadXml(Settings.Default.XmlLAHeader);
            var dataMessaggio = xDoc.CreateElement("DT_MSG");
            // Local clock time of the build, not of the period: fourteen digits from year down to
            // seconds, with a 24-hour clock.
            dataMessaggio.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            xDoc.DocumentElement.AppendChild(dataMessaggio);
            var descrizioneMessaggio = xDoc.CreateElement("Msg_Body");
            xDoc.DocumentElement.AppendChild(descrizioneMessaggio);
            var mtinizio = xDoc.CreateElement("DA_MTIN");           
            // Only the date part of each period bound is written, so any time of day in
            // inizioTappa or fineTappa is dropped.
            mtinizio.InnerText = inizioTappa.ToString("yyyyMMdd");
            descrizioneMessaggio.AppendChild(mtinizio);
            var mtfine = xDoc.CreateElement("DA_MTFI");
            mtfine.InnerText = fineTappa.ToString("yyyyMMdd");
            descrizioneMessaggio.AppendChild(mtfine);
            var trasmissioneContenuti = xDoc.CreateElement("MTPP");                 
            xDoc.DocumentElement.AppendChild(trasmissioneContenuti);
            var idMedico = xDoc.CreateElement("ID_MED");
            // Left-pads the regional code with zeros, then keeps the last six characters,
            // e.g. "42" becomes "000042"; a code longer than six keeps only its last six digits.
            string codice = "000000" + user.CodiceRegionale;
            // Needs at least six characters, which the six-digit padding always guarantees, so
            // Substring cannot go out of range.
            codice = codice.Substring(codice.Length - 6);
            idMedico.InnerText = codice;
            trasmissioneContenuti.AppendChild(idMedico);
            var codiceFiscaleMedico = xDoc.CreateElement("COD_FIS_MED");
            codiceFiscaleMedico.InnerText = user.CodiceFiscale;
            trasmissioneContenuti.AppendChild(codiceFiscaleMedico);
            // assistiti and each patient's Ricoveri, Ppips and Visite must be non-null, while an
            // empty list just adds nothing. A patient's children come in a fixed order: personal
            // data from CreatePaziente, then all hospital stays, then all PPIPs, then all visits.
            foreach (var assistito in assistiti)
            {
                var paziente = CreatePaziente(xDoc, assistito);
                trasmissioneContenuti.AppendChild(paziente);
                foreach (var ricovero in assistito.Ricoveri)
                {
                    var visita =  CreateRicoveroElement(ricovero,xDoc);
                    paziente.AppendChild(visita);
                }
                foreach (var ppip in assistito.Ppips)
                {
                    var visita = ArrangePpip(ppip, xDoc);
                    paziente.AppendChild(visita);
                }
                foreach (var visitaMedica in assistito.Visite)
                {
                    var visita = CreateVisitElement(visitaMedica, xDoc);
                    paziente.AppendChild(visita);
                }
                
            }
            return xDoc;
        }
        /// <summary>
        /// Builds a PhysicianMeasurement from the visit time and a fixed code chosen by Tipologia.
        /// Being public and static, it needs no builder instance.
        /// </summary>
        public static XmlElement CreateVisitElement(Visita visita, XmlDocument xDoc)
        {
            var physicianMeasurement = xDoc.CreateElement("PhysicianMeasurement");
            var effectiveTime = xDoc.CreateElement("effectiveTime");
            // The zzz suffix appends a signed hours:minutes UTC offset, so 09:30:00 with offset
            // +01:00 ends in "093000+01:00".
            effectiveTime.InnerText = visita.DataEffettuazione.ToString("yyyyMMddHHmmsszzz");
            physicianMeasurement.AppendChild(effectiveTime);
            var code = xDoc.CreateElement("code");
            // A Tipologia with no case here leaves code empty, but the element is still appended.
            // The two educational first-visit kinds share one code.
            switch (visita.Tipologia)
            {
                case Tipologia.PrimoContatto:
                    code.InnerText = "351494003";
                    break;
                case Tipologia.PrimaVisitaEducativaRegionale:
                    code.InnerText = "162295";
                    break;
                case Tipologia.Visita:
                    code.InnerText = "162009";
                    break;
                case Tipologia.FollowUpTelefonico:
                    code.InnerText = "91251008";
                    break;
                case Tipologia.FollowUpVideo:
                    code.InnerText = "448337001";
                    break;
                case Tipologia.PrimaVisitaEducativaContenuti:
                    code.InnerText = "162295";
                    break;
            }
            physicianMeasurement.AppendChild(code);
            return physicianMeasurement;
        }
        /// <summary>
        /// Creates Paziente with identity fields and birth place only; CreateXml appends the stay,
        /// PPIP and visit elements afterwards.
        /// </summary>
        private XmlElement CreatePaziente(XmlDocument xDoc, Assistito59Bis assistito)
        {
            var paziente = xDoc.CreateElement("Paziente");
            var codFisPaziente = xDoc.CreateElement("COD_FIS_PAZ");
            codFisPaziente.InnerText = assistito.CodiceFiscale;
            paziente.AppendChild(codFisPaziente);
            var cognome = xDoc.CreateElement("COGNOME");
            cognome.InnerText = assistito.Cognome;
            paziente.AppendChild(cognome);
            var nome = xDoc.CreateElement("NOME");
            nome.InnerText = assistito.Nome;
            paziente.AppendChild(nome);
            // SESSO is always emitted and stays empty when Sesso is neither of the two values
            // checked.
            var sesso = xDoc.CreateElement("SESSO");
            if (assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Maschio)
            {
                sesso.InnerText = "M";
            }
            if (assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femmina)
            {
                sesso.InnerText = "F";
            }
            paziente.AppendChild(sesso);
            var dataNascita = xDoc.CreateElement("DT_NAS_PAZ");
            // A missing birth date still yields an empty DT_NAS_PAZ element rather than leaving it
            // out.
            if (assistito.DataNascita != null)
            {
                dataNascita.InnerText = assistito.DataNascita.Value.ToString("yyyyMMdd");
            }
                paziente.AppendChild(dataNascita);
            var locNas =  CreateLocNas(xDoc,assistito);
            paziente.AppendChild(locNas);
            return paziente;
        }

        /// <summary>
        /// LOC_NAS always holds COM_NAS, COD_BELFIS and COD_ISTAT in that order. Each child is left
        /// empty when its source string is null or empty, so the structure never varies.
        /// </summary>
        private XmlElement CreateLocNas(XmlDocument xDoc, Assistito59Bis assistito)
        {
            var locNas = xDoc.CreateElement("LOC_NAS");
            var comuneNascita = xDoc.CreateElement("COM_NAS");
            if (!String.IsNullOrEmpty(assistito.ComuneNascita))
            {
                comuneNascita.InnerText = assistito.ComuneNascita;
            }
            locNas.AppendChild(comuneNascita);
            var codComuneNascita = xDoc.CreateElement("COD_BELFIS");
            if (!String.IsNullOrEmpty(assistito.ComuneNascitaCodiceCatastale))
            {
                codComuneNascita.InnerText = assistito.ComuneNascitaCodiceCatastale;
            }
            locNas.AppendChild(codComuneNascita);
            var codIstatComuneNascita = xDoc.CreateElement("COD_ISTAT");
            if (!String.IsNullOrEmpty(assistito.ComuneNascitaCodiceIstat))
            {
                codIstatComuneNascita.InnerText = assistito.ComuneNascitaCodiceIstat;
            }
            locNas.AppendChild(codIstatComuneNascita);
            return locNas;
        }

        /// <summary>
        /// Wraps a PPIP as a ProcedureActivity with the same time format as visits and a code
        /// passed through TranslateCode. The PPIP description goes into codeSystemName.
        /// </summary>
        private XmlElement ArrangePpip(PPIP ppip, XmlDocument xDoc)
        {
            var procedureActivity = xDoc.CreateElement("ProcedureActivity");
            var effectiveTime = xDoc.CreateElement("effectiveTime");
            effectiveTime.InnerText = ppip.DataEffettuazione.ToString("yyyyMMddHHmmsszzz");
            procedureActivity.AppendChild(effectiveTime);
            var code = xDoc.CreateElement("code");
            code.InnerText =  TranslateCode(ppip.Codice);
            procedureActivity.AppendChild(code);
            var codeSystemName = xDoc.CreateElement("codeSystemName");
            codeSystemName.InnerText = ppip.Descrizione;
            procedureActivity.AppendChild(codeSystemName);
            return procedureActivity;
        }

        /// <summary>
        /// Maps known PPIP codes to output labels by exact, case-sensitive comparison, so
        /// "PPIP_MAP" gives "ppip_smac". Anything else comes back unchanged, such as "ppip_006" in
        /// lower case. pCod must not be null, since Equals is called on it.
        /// </summary>
        public static string TranslateCode(string pCod)
        {
            if (pCod.Equals("NO-PPIP"))
            {
                return "not_executed";
            }
            if (pCod.Equals("PPIP_006"))
            {
                return "ppip_006_smcc";
            }
            if (pCod.Equals("PPIP_022"))
            {
                return "ppip_022_colon";
            }
            if (pCod.Equals("PPIP_023"))
            {
                return "ppip_023_mammo";
            }
            if (pCod.Equals("PPIP_076"))
            {
                return "ppip_076_ecg";
            }
            if (pCod.Equals("PPIP_077"))
            {
                return "ppip_077_spiro";
            }
            if (pCod.Equals("PPIP_ANALIT"))
            {
                return "ppip_analit";
            }
            if (pCod.Equals("PPIP_MAP"))
            {
                return "ppip_smac";
            }
            return pCod;
        }
        /// <summary>
        /// Returns a new one-item list holding the configured PPIP code on each call. Being
        /// virtual, a subclass can change the set.
        /// </summary>
        public virtual List<string> RequiredPpip()
        {
            return new List<string>() {Settings.Default.MAPPPIP};
        }

        /// <summary>
        /// Builds a Ricovero element from the stay time, a class_code text per TipoRicovero and,
        /// only when Motivo is set, a Reason child.
        /// </summary>
        public static XmlElement CreateRicoveroElement(Ricovero ricovero, XmlDocument xDoc)
        {
            var procedureActivity= xDoc.CreateElement("Ricovero");
            var effectiveTime = xDoc.CreateElement("effectiveTime");
            effectiveTime.InnerText =  ricovero.DataEffettuazione.ToString("yyyyMMddHHmmsszzz");
            procedureActivity.AppendChild(effectiveTime);
            var class_code = xDoc.CreateElement("class_code");
            // An unmatched Tipo leaves class_code empty, but the element is still appended.
            switch (ricovero.Tipo)
            {
                case TipoRicovero.Ordinario:
                    class_code.InnerText = "ORDINARIO";
                    break;
                case TipoRicovero.PS:
                    class_code.InnerText = "PS";
                    break;
                case TipoRicovero.DayHospital:
                    class_code.InnerText = "DAY_HOSPITAL";
                    break;
                case TipoRicovero.DayService:
                    class_code.InnerText = "DAY_SERVICE";
                    break;
            }
            procedureActivity.AppendChild(class_code);
            if (ricovero.Motivo != null)
            {
                var reason = ArrangeRagione(xDoc, ricovero.Motivo);
                procedureActivity.AppendChild(reason);
            }
            
            return procedureActivity;
        }
        /// <summary>
        /// Adds Hypothesis, ICPC2 and ICD9 in that order, each only when its text is non-empty.
        /// With all three empty, Reason is returned as an empty element.
        /// </summary>
        private static XmlElement ArrangeRagione(XmlDocument xDoc, MotivoRicovero motivo)
        {
            var reason = xDoc.CreateElement("Reason");
            if (!string.IsNullOrEmpty(motivo.Ipotesi))
            {
                var hypotesis = xDoc.CreateElement("Hypothesis");
                hypotesis.InnerText = motivo.Ipotesi;
                reason.AppendChild(hypotesis);
            }
            if (!string.IsNullOrEmpty(motivo.CodiceICPC2))
            {
                var icpc = xDoc.CreateElement("ICPC2");
                icpc.InnerText = motivo.CodiceICPC2;
                reason.AppendChild(icpc);
            }
            if (!String.IsNullOrEmpty(motivo.CodiceICD9))
            {
                var icd9 = xDoc.CreateElement("ICD9");
                icd9.InnerText = motivo.CodiceICD9;
                reason.AppendChild(icd9);
            }
            return reason;
        }
    }
}
