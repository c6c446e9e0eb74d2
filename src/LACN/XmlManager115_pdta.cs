/*
 * Turns one doctor's patient list into an XML document of care-pathway records. CreateXml writes a
 * fixed header: a production timestamp, a period, a combined region and ASL code, and a doctor
 * element. It then appends one patient element per valid dictionary entry inside the doctor
 * element. CreaNodeAssistitoPerPDTA builds each patient's personal data and gets the clinical
 * subtree from CreaNodPDTA. All elements are created from the one XmlDocument passed down, so they
 * can be appended to each other.
 */
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using System;
using System.Collections.Generic;
using System.Xml;
using Utility;

namespace LACN
{
	/// <summary>
	/// Holds no fields, so one instance can build any number of documents. Every node must come
	/// from the XmlDocument it will join, because XmlDocument.AppendChild throws if given a node
	/// created by another document.
	/// </summary>
	public class XmlManager115_pdta
	{
		/// <summary>
		/// Assembles the whole document and returns it without saving or validating it. User is
		/// dereferenced unconditionally, so it must not be null. DataA only sets the end of the
		/// period.
		/// </summary>
		public XmlDocument CreateXml(IUser User, DateTime DataA, Dictionary<Assistito59Bis, PDTA15> Assistiti)
		{
			XmlDocument xmlDocument = new XmlDocument();
			// The root "records" starts empty. Children are appended in this order:
			// dataoraproduzione, periodo, codiceasl, medico. Consumers that read by position
			// depend on that order.
			xmlDocument.LoadXml("<records />");
			XmlElement nodeDataOraProduzione = xmlDocument.CreateElement("dataoraproduzione");
			// Read from the local clock at the moment of the call and written as 14 digits, year
			// down to second, on a 24-hour clock. Two calls in the same second produce identical
			// timestamps.
			nodeDataOraProduzione.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
			xmlDocument.DocumentElement.AppendChild(nodeDataOraProduzione);
			XmlElement nodePeriodo = xmlDocument.CreateElement("periodo");
			xmlDocument.DocumentElement.AppendChild(nodePeriodo);
			XmlElement nodeDataInizio = xmlDocument.CreateElement("datainizio");
			// The start of the period is a fixed literal that no parameter changes. Only the end
			// date moves with DataA.
			nodeDataInizio.InnerText = "20150101";
			nodePeriodo.AppendChild(nodeDataInizio);
			XmlElement nodeDataFine = xmlDocument.CreateElement("datafine");
			// Only the date part of DataA is written. Its time of day is dropped.
			nodeDataFine.InnerText = DataA.ToString("yyyyMMdd");
			nodePeriodo.AppendChild(nodeDataFine);
			XmlElement nodeCodiceAsl = xmlDocument.CreateElement("codiceasl");
			// The two codes are joined with no separator, so the output does not show where one
			// ends. A null part adds nothing, because C# string concatenation treats null as
			// empty.
			nodeCodiceAsl.InnerText = User.CodiceRegione + User.CodiceAsl;
			xmlDocument.DocumentElement.AppendChild(nodeCodiceAsl);
			XmlElement nodeMedico = xmlDocument.CreateElement("medico");
			xmlDocument.DocumentElement.AppendChild(nodeMedico);
			XmlElement nodeCodiceRegionale = xmlDocument.CreateElement("codiceregionalemedico");
			// The code is left-padded to exactly six characters by prefixing zeros and keeping the
			// last six. For example, "1234" becomes "0000001234" and then "001234". A longer code
			// such as "12345678" loses its leading characters and gives "345678". A null code
			// gives "000000".
			string codiceRegionale = "000000" + User.CodiceRegionale;
			codiceRegionale = codiceRegionale.Substring(codiceRegionale.Length - 6);
			// A non-empty registry value under HKLM overrides the computed code. It is written
			// verbatim, without the six-character padding. The registry is read a second time to
			// fetch that value.
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceRegionale")))
			{
				nodeCodiceRegionale.InnerText = codiceRegionale;
			}
			else
			{
				nodeCodiceRegionale.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceRegionale");
			}
			nodeMedico.AppendChild(nodeCodiceRegionale);
			XmlElement nodeCodiceFiscale = xmlDocument.CreateElement("codicefiscalemedico");
			// The same registry override applies to the doctor's fiscal code. When the value is
			// absent or empty, User.CodiceFiscale is used unchanged.
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceFiscale")))
			{
				nodeCodiceFiscale.InnerText = User.CodiceFiscale;
			}
			else
			{
				nodeCodiceFiscale.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceFiscale");
			}
			nodeMedico.AppendChild(nodeCodiceFiscale);
			// A null dictionary is not an error. The document is still returned, and its doctor
			// element holds only the two doctor codes.
			if (Assistiti != null)
			{
				// Patient elements follow the dictionary's enumeration order, which Dictionary
				// does not tie to insertion or key order.
				foreach (KeyValuePair<Assistito59Bis, PDTA15> keyValuePair in Assistiti)
				{
					// Pairs with a null key or a null value are skipped silently, so the number of
					// patient elements can be smaller than the dictionary's count.
					if (keyValuePair.Key != null && keyValuePair.Value != null)
					{
						// This passes User.CodiceFiscale, not the registry override written into
						// codicefiscalemedico.
						XmlElement nodeAssistito = this.CreaNodeAssistitoPerPDTA(xmlDocument, keyValuePair.Key, keyValuePair.Value, User.CodiceFiscale);
						nodeMedico.AppendChild(nodeAssistito);
					}
				}
			}
			return xmlDocument;
		}

		/// <summary>
		/// Builds one patient's element. Text fields are copied as they are, so a null value
		/// produces an empty element rather than an omitted one. The cfMedico parameter is not used.
		/// </summary>
		public XmlElement CreaNodeAssistitoPerPDTA(XmlDocument Doc, Assistito59Bis Assistito, PDTA15 PDTAassistito, string cfMedico)
		{
			XmlElement nodeAssistito = Doc.CreateElement("assistito");
			XmlElement nodeCF = Doc.CreateElement("codicefiscale");
			nodeCF.InnerText = Assistito.CodiceFiscale;
			nodeAssistito.AppendChild(nodeCF);
			XmlElement nodeCognome = Doc.CreateElement("cognome");
			nodeCognome.InnerText = Assistito.Cognome;
			nodeAssistito.AppendChild(nodeCognome);
			XmlElement nodeNome = Doc.CreateElement("nome");
			nodeNome.InnerText = Assistito.Nome;
			nodeAssistito.AppendChild(nodeNome);
			XmlElement nodeSesso = Doc.CreateElement("sesso");
			// Any Sesso value other than M or F leaves the element present but empty.
			if (Assistito.Sesso == Sesso.M)
			{
				nodeSesso.InnerText = "M";
			}
			if (Assistito.Sesso == Sesso.F)
			{
				nodeSesso.InnerText = "F";
			}
			nodeAssistito.AppendChild(nodeSesso);
			XmlElement nodeDataNascita = Doc.CreateElement("datanascita");
			// A null birth date also yields an empty but present element, which keeps the element
			// sequence the same for every patient.
			if (Assistito.DataNascita != null)
			{
				nodeDataNascita.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
			}
			nodeAssistito.AppendChild(nodeDataNascita);
			// The birthplace is nested: name, then codiceCatastale, then codiceIstat, each copied
			// from the patient unchanged.
			XmlElement nodeComuneNascita = Doc.CreateElement("comuneNascita");
			XmlElement nodeNomeComune = Doc.CreateElement("nome");
			nodeNomeComune.InnerText = Assistito.ComuneNascita;
			nodeComuneNascita.AppendChild(nodeNomeComune);
			XmlElement nodeCodiceCatastale = Doc.CreateElement("codiceCatastale");
			nodeCodiceCatastale.InnerText = Assistito.ComuneNascitaCodiceCatastale;
			nodeComuneNascita.AppendChild(nodeCodiceCatastale);
			XmlElement nodeCodiceIstat = Doc.CreateElement("codiceIstat");
			nodeCodiceIstat.InnerText = Assistito.ComuneNascitaCodiceIstat;
			nodeComuneNascita.AppendChild(nodeCodiceIstat);
			nodeAssistito.AppendChild(nodeComuneNascita);
			// CreaNodPDTA always returns an element. The null check only keeps the
			// patient node valid if that method ever returns null.
			XmlNode nodePDTA = this.CreaNodPDTA(PDTAassistito, Doc);
			if (nodePDTA != null)
			{
				nodeAssistito.AppendChild(nodePDTA);
			}
			return nodeAssistito;
		}

		/// <summary>
		/// Builds the PDTA element in a fixed order. The single-valued summary fields come first.
		/// Then come one child per entry of TaoList, DiabeteList, BpcoList and ScompensoList, in
		/// that list order. Pdta and all four lists must be non-null, since they are dereferenced
		/// and enumerated. An empty list simply adds no children.
		/// </summary>
		public XmlElement CreaNodPDTA(PDTA15 Pdta, XmlDocument Doc)
		{
			XmlElement xmlNodoPdta = Doc.CreateElement("PDTA");
			XmlElement xmlNodo = Doc.CreateElement("bmi");
			// Every dot is replaced by a comma, so "24.7" becomes "24,7". Null or empty input
			// yields an empty element.
			xmlNodo.InnerText = (string.IsNullOrEmpty(Pdta.Bmi) ? string.Empty : Pdta.Bmi.Replace(".", ","));
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("dataultimaregbmi");
			// A missing date still emits its element, empty. Each value element is therefore
			// always followed by its date element, whatever data exists.
			if (Pdta.DateBmi != null)
			{
				xmlNodo.InnerText = Pdta.DateBmi.Value.ToString("yyyyMMdd");
			}
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regabitudinefumo");
			// Boolean flags are rendered as "SI" or "NO" and are never empty.
			xmlNodo.InnerText = (Pdta.RegAbitudineFumo ? "SI" : "NO");
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("dataultimaregfumo");
			if (Pdta.DateFumo != null)
			{
				xmlNodo.InnerText = Pdta.DateFumo.Value.ToString("yyyyMMdd");
			}
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regcosumoalcool");
			xmlNodo.InnerText = (Pdta.RegConsumoAlcool ? "SI" : "NO");
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("dataultimaregalcool");
			if (Pdta.DateAlcool != null)
			{
				xmlNodo.InnerText = Pdta.DateAlcool.Value.ToString("yyyyMMdd");
			}
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regattfisica");
			xmlNodo.InnerText = (Pdta.RegAttivitaFisica ? "SI" : "NO");
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("dataultimaregattfisica");
			if (Pdta.DateAttivitaFisica != null)
			{
				xmlNodo.InnerText = Pdta.DateAttivitaFisica.Value.ToString("yyyyMMdd");
			}
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regcounsellingtabagismo");
			// The counselling strings are copied unchanged, with no decimal-separator conversion.
			// A null value gives an empty element.
			xmlNodo.InnerText = Pdta.RegCounsellingTabagismo;
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regcounsellingalcool");
			xmlNodo.InnerText = Pdta.RegCounsellingAlcool;
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regcounsellingalimentazione");
			xmlNodo.InnerText = Pdta.RegCounselingAlimentazione;
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regcounsellingattfisica");
			xmlNodo.InnerText = Pdta.RegCounselingAttfisica;
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("regMCV10anni");
			// Two steps are applied in order: dots become commas, then every "%" is removed. For
			// example, "12.5%" becomes "12,5" and "8%" becomes "8". Null or empty input yields an
			// empty string, and removing "%" from it has no effect.
			xmlNodo.InnerText = (string.IsNullOrEmpty(Pdta.RegMCV10Anni) ? string.Empty : Pdta.RegMCV10Anni.Replace(".", ",")).Replace("%", string.Empty);
			xmlNodoPdta.AppendChild(xmlNodo);
			xmlNodo = Doc.CreateElement("dataultimaregMCV10");
			if (Pdta.DateMCV10Anni != null)
			{
				xmlNodo.InnerText = Pdta.DateMCV10Anni.Value.ToString("yyyyMMdd");
			}
			xmlNodoPdta.AppendChild(xmlNodo);
			// Each TAO entry becomes one TAOpdta element holding four children: the code, the
			// diagnosis date, the INR value and the INR date.
			foreach (TaoPdta taoPdta in Pdta.TaoList)
			{
				XmlElement xmlNodoEpis = Doc.CreateElement("TAOpdta");
				xmlNodo = Doc.CreateElement("regICDIX_TAO");
				xmlNodo.InnerText = (string.IsNullOrEmpty(taoPdta.CodiceTao) ? string.Empty : taoPdta.CodiceTao);
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datadiagnosiICDIX_TAO");
				if (taoPdta.DateDiagnosiTao != null)
				{
					xmlNodo.InnerText = taoPdta.DateDiagnosiTao.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regINR");
				// The INR value gets the same dot-to-comma conversion, so "2.5" becomes "2,5".
				xmlNodo.InnerText = (string.IsNullOrEmpty(taoPdta.RegINR) ? string.Empty : taoPdta.RegINR.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregINR");
				if (taoPdta.DateINR != null)
				{
					xmlNodo.InnerText = taoPdta.DateINR.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodoPdta.AppendChild(xmlNodoEpis);
			}
			// Each diabetes entry becomes one diabetepdta element. Its children come in value/date
			// pairs, except the two blood-pressure values, which share a single date.
			foreach (DiabetePDTA15 diabetePDTA in Pdta.DiabeteList)
			{
				XmlElement xmlNodoEpis = Doc.CreateElement("diabetepdta");
				xmlNodo = Doc.CreateElement("regICDIX_diabete");
				// Only the exact string "250.0" is rewritten, to "250.00". Values such as "250.01"
				// or "250.00" pass through unchanged. No dot-to-comma conversion happens here, so
				// the code keeps its dot.
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegICDIXdiabete) ? string.Empty : ((diabetePDTA.RegICDIXdiabete == "250.0") ? "250.00" : diabetePDTA.RegICDIXdiabete));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datadiagnosiICDIX_diabete");
				if (diabetePDTA.DataDiagnosi != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataDiagnosi.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regglicata");
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegGlicata) ? string.Empty : diabetePDTA.RegGlicata.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregglicata");
				if (diabetePDTA.DataRegGlicata != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegGlicata.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regPAOmin");
				// Both blood-pressure readings are copied verbatim, without comma conversion, and
				// are followed by one shared dataregPAO.
				xmlNodo.InnerText = diabetePDTA.RegPAOmin;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regPAOmax");
				xmlNodo.InnerText = diabetePDTA.RegPAOmax;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregPAO");
				if (diabetePDTA.DataRegPao != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegPao.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regGlicemia");
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegGlicemia) ? string.Empty : diabetePDTA.RegGlicemia.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregGlicemia");
				if (diabetePDTA.DateRegGlicemia != null)
				{
					xmlNodo.InnerText = diabetePDTA.DateRegGlicemia.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regUrine");
				// The urine entry is a flag rendered as SI/NO, not a measured value.
				xmlNodo.InnerText = (diabetePDTA.RegUrine ? "SI" : "NO");
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregUrine");
				if (diabetePDTA.DateRegUrine != null)
				{
					xmlNodo.InnerText = diabetePDTA.DateRegUrine.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regCREATININA");
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegCreatinina) ? string.Empty : diabetePDTA.RegCreatinina.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregCREATININA");
				if (diabetePDTA.DataRegCreatinina != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegCreatinina.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regmicroalbuminuria");
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegMicroAlbuminuria) ? string.Empty : diabetePDTA.RegMicroAlbuminuria.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregmicroalb");
				if (diabetePDTA.DataRegMicroAlbuminuria != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegMicroAlbuminuria.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regColesteroloTOT");
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegColesteroloTOT) ? string.Empty : diabetePDTA.RegColesteroloTOT.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregColesteroloTOT");
				if (diabetePDTA.DataRegColesteroloTot != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegColesteroloTot.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regCOLESTEROLOLDL");
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegColesteroloLDL) ? string.Empty : diabetePDTA.RegColesteroloLDL.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregLDL");
				if (diabetePDTA.DataRegColesteroloLDL != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegColesteroloLDL.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regColesteroloHDL");
				xmlNodo.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegColesteroloHDL) ? string.Empty : diabetePDTA.RegColesteroloHDL.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregHDL");
				if (diabetePDTA.DataRegHDL != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegHDL.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regTRIGLICERIDI");
				// Triglycerides are copied as stored. Unlike the other lab values in this block,
				// any dot in them is kept.
				xmlNodo.InnerText = diabetePDTA.RegTrigliceridi;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregTRIGLICERIDI");
				if (diabetePDTA.DataRegTrigliceridi != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataRegTrigliceridi.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regfundus");
				xmlNodo.InnerText = diabetePDTA.RegFundus;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregfundus");
				if (diabetePDTA.DataFundus != null)
				{
					xmlNodo.InnerText = diabetePDTA.DataFundus.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodoPdta.AppendChild(xmlNodoEpis);
			}
			// Each BPCO entry becomes one BPCOpdta element. The code, FEV1 percentage, saturation
			// and MRC are copied verbatim. Only the stage value is converted from dot to comma.
			foreach (BPCOpdta15 bpcopdta in Pdta.BpcoList)
			{
				XmlElement xmlNodoEpis = Doc.CreateElement("BPCOpdta");
				xmlNodo = Doc.CreateElement("regICDIX_BPCO");
				xmlNodo.InnerText = bpcopdta.RegICDIXbpco;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datadiagnosiICDIX_BPCO");
				if (bpcopdta.DataDiagnosi != null)
				{
					xmlNodo.InnerText = bpcopdta.DataDiagnosi.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("per100FEV1");
				xmlNodo.InnerText = bpcopdta.Per100FEV1;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataspirometria");
				if (bpcopdta.DataSpirometria != null)
				{
					xmlNodo.InnerText = bpcopdta.DataSpirometria.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regstadioagenas");
				// The stage uses the same dot-to-comma rule, so "2.1" becomes "2,1". Empty input
				// stays empty.
				xmlNodo.InnerText = (string.IsNullOrEmpty(bpcopdta.RegStadioAgenas) ? string.Empty : bpcopdta.RegStadioAgenas.Replace(".", ","));
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datadiagnosistadio");
				if (bpcopdta.DataRegStadio != null)
				{
					xmlNodo.InnerText = bpcopdta.DataRegStadio.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("vaccantinfluenzale");
				// The vaccination flag is always SI or NO. Its date may still be empty when
				// DataVaccinoInfluenza is null.
				xmlNodo.InnerText = (bpcopdta.VaccInfluenza ? "SI" : "NO");
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datavacc");
				if (bpcopdta.DataVaccinoInfluenza != null)
				{
					xmlNodo.InnerText = bpcopdta.DataVaccinoInfluenza.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regSaturazione");
				xmlNodo.InnerText = bpcopdta.RegSaturazione;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregSaturazione");
				if (bpcopdta.DataRegSaturazione != null)
				{
					xmlNodo.InnerText = bpcopdta.DataRegSaturazione.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regMRC");
				xmlNodo.InnerText = bpcopdta.RegMRC;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregMRC");
				if (bpcopdta.DataRegMRC != null)
				{
					xmlNodo.InnerText = bpcopdta.DataRegMRC.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodoPdta.AppendChild(xmlNodoEpis);
			}
			// Each SCOMP entry becomes one SCOMPpdta element. No value in this block gets comma
			// conversion. RegEmocromo and RegECG are flags rendered as SI/NO.
			foreach (SCOMPpdta scompPDTA in Pdta.ScompensoList)
			{
				XmlElement xmlNodoEpis = Doc.CreateElement("SCOMPpdta");
				xmlNodo = Doc.CreateElement("regICDIX_SCOMP");
				xmlNodo.InnerText = scompPDTA.RegICDIX_SCOMP;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datadiagnosiICDIX_SCOMP");
				if (scompPDTA.DatadiagnosiICDIX_SCOMP != null)
				{
					xmlNodo.InnerText = scompPDTA.DatadiagnosiICDIX_SCOMP.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regpeso");
				xmlNodo.InnerText = scompPDTA.RegPeso;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregpeso");
				if (scompPDTA.DataRegPeso != null)
				{
					xmlNodo.InnerText = scompPDTA.DataRegPeso.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regEmocromo");
				xmlNodo.InnerText = (scompPDTA.RegEmocromo ? "SI" : "NO");
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregEmocromo");
				if (scompPDTA.DataRegEmocromo != null)
				{
					xmlNodo.InnerText = scompPDTA.DataRegEmocromo.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				// regCREATININA and dataregCREATININA reuse the element names found under
				// diabetepdta. Only the parent element tells the two apart.
				xmlNodo = Doc.CreateElement("regCREATININA");
				xmlNodo.InnerText = scompPDTA.RegCreatinina;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregCREATININA");
				if (scompPDTA.DataRegCreatinina != null)
				{
					xmlNodo.InnerText = scompPDTA.DataRegCreatinina.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("Frequenza_Cardiaca");
				xmlNodo.InnerText = scompPDTA.FrequenzaCardiaca;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataFrequenza_Cardiaca");
				if (scompPDTA.DataFrequenza_Cardiaca != null)
				{
					xmlNodo.InnerText = scompPDTA.DataFrequenza_Cardiaca.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				// FE is written as stored. Its paired date element is dataecocardiogramma, not
				// dataFE.
				xmlNodo = Doc.CreateElement("FE");
				xmlNodo.InnerText = scompPDTA.FE;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataecocardiogramma");
				if (scompPDTA.DataEcoCardiogramma != null)
				{
					xmlNodo.InnerText = scompPDTA.DataEcoCardiogramma.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regstNYHA");
				xmlNodo.InnerText = scompPDTA.RegstNYHA;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datavalutazioneNYHA");
				if (scompPDTA.DataValutazioneNYHA != null)
				{
					xmlNodo.InnerText = scompPDTA.DataValutazioneNYHA.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regBNP");
				xmlNodo.InnerText = scompPDTA.RegBNP;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregBNP");
				if (scompPDTA.DataRegBNP != null)
				{
					xmlNodo.InnerText = scompPDTA.DataRegBNP.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regECG");
				xmlNodo.InnerText = (scompPDTA.RegECG ? "SI" : "NO");
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("dataregECG");
				if (scompPDTA.DataRegECG != null)
				{
					xmlNodo.InnerText = scompPDTA.DataRegECG.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("regICDIX_FANV");
				xmlNodo.InnerText = scompPDTA.RegICDIX_FANV;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodo = Doc.CreateElement("datadiagnosiICDIX_FANV");
				if (scompPDTA.DataDiagnosiICDIX_FANV != null)
				{
					xmlNodo.InnerText = scompPDTA.DataDiagnosiICDIX_FANV.Value.ToString("yyyyMMdd");
				}
				xmlNodoEpis.AppendChild(xmlNodo);
				// Counselling is the only SCOMP field with no date element, and it is the last
				// child.
				xmlNodo = Doc.CreateElement("regcounsellingscompenso");
				xmlNodo.InnerText = scompPDTA.RegCounsellingScompenso;
				xmlNodoEpis.AppendChild(xmlNodo);
				xmlNodoPdta.AppendChild(xmlNodoEpis);
			}
			// The PDTA element is returned unattached. The caller must append it, as
			// CreaNodeAssistitoPerPDTA does.
			return xmlNodoPdta;
		}
	}
}
