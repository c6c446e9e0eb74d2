using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using System;
using System.Collections.Generic;
using System.Xml;
using Utility;

namespace LACN
{
	public class XmlManager115_pdta
	{
		/// <summary>
		/// Builds the whole report document. The root holds the production timestamp, the period,
		/// the ASL code, and a medico element; each patient's assistito element is nested inside
		/// medico. User must be non-null, while Assistiti may be null, which yields a report with
		/// no patients.
		/// </summary>
		public XmlDocument CreateXml(IUser User, DateTime DataA, Dictionary<Assistito59Bis, PDTA15> Assistiti)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml("<records />");
			XmlElement xmlElement = xmlDocument.CreateElement("dataoraproduzione");
			// Uses local time with a 24-hour clock, for example 2:05:09 PM becomes "...140509". No
			// time zone is recorded.
			xmlElement.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
			xmlDocument.DocumentElement.AppendChild(xmlElement);
			XmlElement xmlElement2 = xmlDocument.CreateElement("periodo");
			xmlDocument.DocumentElement.AppendChild(xmlElement2);
			XmlElement xmlElement3 = xmlDocument.CreateElement("datainizio");
			// The period start is fixed and does not depend on DataA. Only the period end follows
			// the caller's date.
			xmlElement3.InnerText = "20150101";
			xmlElement2.AppendChild(xmlElement3);
			XmlElement xmlElement4 = xmlDocument.CreateElement("datafine");
			xmlElement4.InnerText = DataA.ToString("yyyyMMdd");
			xmlElement2.AppendChild(xmlElement4);
			XmlElement xmlElement5 = xmlDocument.CreateElement("codiceasl");
			// Region and ASL codes are joined with no separator. A null part contributes nothing
			// to the result.
			xmlElement5.InnerText = User.CodiceRegione + User.CodiceAsl;
			xmlDocument.DocumentElement.AppendChild(xmlElement5);
			XmlElement xmlElement6 = xmlDocument.CreateElement("medico");
			xmlDocument.DocumentElement.AppendChild(xmlElement6);
			XmlElement xmlElement7 = xmlDocument.CreateElement("codiceregionalemedico");
			string innerText = "000000" + User.CodiceRegionale;
			// Left-pads the regional code with zeros and keeps the last six characters, so "123"
			// becomes "000123". A code longer than six characters loses its leading characters,
			// for example "12345678" becomes "345678".
			innerText = innerText.Substring(innerText.Length - 6);
			// A non-empty registry value under HKLM replaces the padded regional code as it
			// stands, with no padding or trimming. An absent or empty value falls back to the code
			// taken from the user.
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceRegionale")))
			{
				xmlElement7.InnerText = innerText;
			}
			else
			{
				// The registry is read a second time here rather than reusing the value from the
				// check. If the key changes between the two reads, the emitted value may differ
				// from the one that was tested.
				xmlElement7.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceRegionale");
			}
			xmlElement6.AppendChild(xmlElement7);
			XmlElement xmlElement8 = xmlDocument.CreateElement("codicefiscalemedico");
			// The same registry override applies to the doctor's fiscal code. An absent or empty
			// value keeps User.CodiceFiscale.
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceFiscale")))
			{
				xmlElement8.InnerText = User.CodiceFiscale;
			}
			else
			{
				xmlElement8.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Teltaza\\mw_acn", "Elroria_test_codiceFiscale");
			}
			xmlElement6.AppendChild(xmlElement8);
			if (Assistiti != null)
			{
				foreach (KeyValuePair<Assistito59Bis, PDTA15> keyValuePair in Assistiti)
				{
					// Entries with a null patient or a null PDTA are skipped without notice, so
					// the report can list fewer patients than the dictionary holds. Patients
					// appear in the dictionary's enumeration order.
					if (keyValuePair.Key != null && keyValuePair.Value != null)
					{
						// The user's own fiscal code is passed in here even when the registry
						// override has replaced it in codicefiscalemedico.
						XmlElement xmlElement9 = this.CreaNodeAssistitoPerPDTA(xmlDocument, keyValuePair.Key, keyValuePair.Value, User.CodiceFiscale);
						xmlElement6.AppendChild(xmlElement9);
					}
				}
			}
			return xmlDocument;
		}

		/// <summary>
		/// Builds one patient's element. Text fields are copied as they are, so a null value
		/// produces an empty element rather than an omitted one. The cfMedico parameter is not used
		/// by the code shown here.
		/// </summary>
		public XmlElement CreaNodeAssistitoPerPDTA(XmlDocument Doc, Assistito59Bis Assistito, PDTA15 PDTAassistito, string cfMedico)
		{
			XmlElement xmlElement = Doc.CreateElement("assistito");
			XmlElement xmlElement2 = Doc.CreateElement("codicefiscale");
			xmlElement2.InnerText = Assistito.CodiceFiscale;
			xmlElement.AppendChild(xmlElement2);
			XmlElement xmlElement3 = Doc.CreateElement("cognome");
			xmlElement3.InnerText = Assistito.Cognome;
			xmlElement.AppendChild(xmlElement3);
			XmlElement xmlElement4 = Doc.CreateElement("nome");
			xmlElement4.InnerText = Assistito.Nome;
			xmlElement.AppendChild(xmlElement4);
			XmlElement xmlElement5 = Doc.CreateElement("sesso");
			// Only M and F set a value. Any other Sesso leaves the element present but empty.
			if (Assistito.Sesso == Sesso.M)
			{
				xmlElement5.InnerText = "M";
			}
			if (Assistito.Sesso == Sesso.F)
			{
				xmlElement5.InnerText = "F";
			}
			xmlElement.AppendChild(xmlElement5);
			XmlElement xmlElement6 = Doc.CreateElement("datanascita");
			// A missing birth date still emits an empty datanascita element. The date fields
			// throughout this class follow the same rule: the element is always present and stays
			// empty when the date is null.
			if (Assistito.DataNascita != null)
			{
				xmlElement6.InnerText = Assistito.DataNascita.Value.ToString("yyyyMMdd");
			}
			xmlElement.AppendChild(xmlElement6);
			XmlElement xmlElement7 = Doc.CreateElement("comuneNascita");
			XmlElement xmlElement8 = Doc.CreateElement("nome");
			xmlElement8.InnerText = Assistito.ComuneNascita;
			xmlElement7.AppendChild(xmlElement8);
			XmlElement xmlElement9 = Doc.CreateElement("codiceCatastale");
			xmlElement9.InnerText = Assistito.ComuneNascitaCodiceCatastale;
			xmlElement7.AppendChild(xmlElement9);
			XmlElement xmlElement10 = Doc.CreateElement("codiceIstat");
			xmlElement10.InnerText = Assistito.ComuneNascitaCodiceIstat;
			xmlElement7.AppendChild(xmlElement10);
			xmlElement.AppendChild(xmlElement7);
			// CreaNodPDTA as shown always returns an element. The null check only keeps the
			// patient node valid if that method ever returns null.
			XmlNode xmlNode = this.CreaNodPDTA(PDTAassistito, Doc);
			if (xmlNode != null)
			{
				xmlElement.AppendChild(xmlNode);
			}
			return xmlElement;
		}

		/// <summary>
		/// Emits the lifestyle fields first and then one repeated block per entry in each list, in
		/// this order: TAO, diabetes, BPCO and SCOMP. Each list must be non-null, because iterating
		/// a null list throws. An empty list adds no blocks of that kind. Element order follows the
		/// order of the appends, so reordering the appends changes the output.
		/// </summary>
		public XmlElement CreaNodPDTA(PDTA15 Pdta, XmlDocument Doc)
		{
			XmlElement xmlElement = Doc.CreateElement("PDTA");
			XmlElement xmlElement2 = Doc.CreateElement("bmi");
			// Decimal points become commas, so "27.5" is sent as "27,5". Values that already use a
			// comma are left untouched. Null becomes an empty element.
			xmlElement2.InnerText = (string.IsNullOrEmpty(Pdta.Bmi) ? string.Empty : Pdta.Bmi.Replace(".", ","));
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("dataultimaregbmi");
			if (Pdta.DateBmi != null)
			{
				xmlElement2.InnerText = Pdta.DateBmi.Value.ToString("yyyyMMdd");
			}
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regabitudinefumo");
			// Booleans are written as "SI" or "NO". The fields that use this rule are always
			// populated.
			xmlElement2.InnerText = (Pdta.RegAbitudineFumo ? "SI" : "NO");
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("dataultimaregfumo");
			if (Pdta.DateFumo != null)
			{
				xmlElement2.InnerText = Pdta.DateFumo.Value.ToString("yyyyMMdd");
			}
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regcosumoalcool");
			xmlElement2.InnerText = (Pdta.RegConsumoAlcool ? "SI" : "NO");
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("dataultimaregalcool");
			if (Pdta.DateAlcool != null)
			{
				xmlElement2.InnerText = Pdta.DateAlcool.Value.ToString("yyyyMMdd");
			}
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regattfisica");
			xmlElement2.InnerText = (Pdta.RegAttivitaFisica ? "SI" : "NO");
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("dataultimaregattfisica");
			if (Pdta.DateAttivitaFisica != null)
			{
				xmlElement2.InnerText = Pdta.DateAttivitaFisica.Value.ToString("yyyyMMdd");
			}
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regcounsellingtabagismo");
			// Counselling fields are copied raw, with no decimal conversion.
			xmlElement2.InnerText = Pdta.RegCounsellingTabagismo;
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regcounsellingalcool");
			xmlElement2.InnerText = Pdta.RegCounsellingAlcool;
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regcounsellingalimentazione");
			xmlElement2.InnerText = Pdta.RegCounselingAlimentazione;
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regcounsellingattfisica");
			xmlElement2.InnerText = Pdta.RegCounselingAttfisica;
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("regMCV10anni");
			// Drops the percent sign after converting the decimal point, so "12.5%" becomes
			// "12,5". The Replace is applied to the conditional's result, so a null value is safe
			// here.
			xmlElement2.InnerText = (string.IsNullOrEmpty(Pdta.RegMCV10Anni) ? string.Empty : Pdta.RegMCV10Anni.Replace(".", ",")).Replace("%", string.Empty);
			xmlElement.AppendChild(xmlElement2);
			xmlElement2 = Doc.CreateElement("dataultimaregMCV10");
			if (Pdta.DateMCV10Anni != null)
			{
				xmlElement2.InnerText = Pdta.DateMCV10Anni.Value.ToString("yyyyMMdd");
			}
			xmlElement.AppendChild(xmlElement2);
			foreach (TaoPdta taoPdta in Pdta.TaoList)
			{
				XmlElement xmlElement3 = Doc.CreateElement("TAOpdta");
				xmlElement2 = Doc.CreateElement("regICDIX_TAO");
				xmlElement2.InnerText = (string.IsNullOrEmpty(taoPdta.CodiceTao) ? string.Empty : taoPdta.CodiceTao);
				xmlElement3.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datadiagnosiICDIX_TAO");
				if (taoPdta.DateDiagnosiTao != null)
				{
					xmlElement2.InnerText = taoPdta.DateDiagnosiTao.Value.ToString("yyyyMMdd");
				}
				xmlElement3.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regINR");
				xmlElement2.InnerText = (string.IsNullOrEmpty(taoPdta.RegINR) ? string.Empty : taoPdta.RegINR.Replace(".", ","));
				xmlElement3.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregINR");
				if (taoPdta.DateINR != null)
				{
					xmlElement2.InnerText = taoPdta.DateINR.Value.ToString("yyyyMMdd");
				}
				xmlElement3.AppendChild(xmlElement2);
				xmlElement.AppendChild(xmlElement3);
			}
			foreach (DiabetePDTA15 diabetePDTA in Pdta.DiabeteList)
			{
				XmlElement xmlElement4 = Doc.CreateElement("diabetepdta");
				xmlElement2 = Doc.CreateElement("regICDIX_diabete");
				// "250.0" is widened to "250.00". Every other diagnosis code passes through
				// unchanged, and a null or empty code becomes an empty element.
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegICDIXdiabete) ? string.Empty : ((diabetePDTA.RegICDIXdiabete == "250.0") ? "250.00" : diabetePDTA.RegICDIXdiabete));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datadiagnosiICDIX_diabete");
				if (diabetePDTA.DataDiagnosi != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataDiagnosi.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regglicata");
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegGlicata) ? string.Empty : diabetePDTA.RegGlicata.Replace(".", ","));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregglicata");
				if (diabetePDTA.DataRegGlicata != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegGlicata.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regPAOmin");
				// Blood pressure minimum and maximum, along with triglycerides and fundus below,
				// are copied without converting the decimal point, unlike the other lab values in
				// this block.
				xmlElement2.InnerText = diabetePDTA.RegPAOmin;
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regPAOmax");
				xmlElement2.InnerText = diabetePDTA.RegPAOmax;
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregPAO");
				if (diabetePDTA.DataRegPao != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegPao.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regGlicemia");
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegGlicemia) ? string.Empty : diabetePDTA.RegGlicemia.Replace(".", ","));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregGlicemia");
				if (diabetePDTA.DateRegGlicemia != null)
				{
					xmlElement2.InnerText = diabetePDTA.DateRegGlicemia.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regUrine");
				xmlElement2.InnerText = (diabetePDTA.RegUrine ? "SI" : "NO");
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregUrine");
				if (diabetePDTA.DateRegUrine != null)
				{
					xmlElement2.InnerText = diabetePDTA.DateRegUrine.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regCREATININA");
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegCreatinina) ? string.Empty : diabetePDTA.RegCreatinina.Replace(".", ","));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregCREATININA");
				if (diabetePDTA.DataRegCreatinina != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegCreatinina.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regmicroalbuminuria");
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegMicroAlbuminuria) ? string.Empty : diabetePDTA.RegMicroAlbuminuria.Replace(".", ","));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregmicroalb");
				if (diabetePDTA.DataRegMicroAlbuminuria != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegMicroAlbuminuria.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regColesteroloTOT");
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegColesteroloTOT) ? string.Empty : diabetePDTA.RegColesteroloTOT.Replace(".", ","));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregColesteroloTOT");
				if (diabetePDTA.DataRegColesteroloTot != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegColesteroloTot.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regCOLESTEROLOLDL");
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegColesteroloLDL) ? string.Empty : diabetePDTA.RegColesteroloLDL.Replace(".", ","));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregLDL");
				if (diabetePDTA.DataRegColesteroloLDL != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegColesteroloLDL.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regColesteroloHDL");
				xmlElement2.InnerText = (string.IsNullOrEmpty(diabetePDTA.RegColesteroloHDL) ? string.Empty : diabetePDTA.RegColesteroloHDL.Replace(".", ","));
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregHDL");
				if (diabetePDTA.DataRegHDL != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegHDL.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regTRIGLICERIDI");
				xmlElement2.InnerText = diabetePDTA.RegTrigliceridi;
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregTRIGLICERIDI");
				if (diabetePDTA.DataRegTrigliceridi != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataRegTrigliceridi.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regfundus");
				xmlElement2.InnerText = diabetePDTA.RegFundus;
				xmlElement4.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregfundus");
				if (diabetePDTA.DataFundus != null)
				{
					xmlElement2.InnerText = diabetePDTA.DataFundus.Value.ToString("yyyyMMdd");
				}
				xmlElement4.AppendChild(xmlElement2);
				xmlElement.AppendChild(xmlElement4);
			}
			foreach (BPCOpdta15 bpcopdta in Pdta.BpcoList)
			{
				XmlElement xmlElement5 = Doc.CreateElement("BPCOpdta");
				xmlElement2 = Doc.CreateElement("regICDIX_BPCO");
				xmlElement2.InnerText = bpcopdta.RegICDIXbpco;
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datadiagnosiICDIX_BPCO");
				if (bpcopdta.DataDiagnosi != null)
				{
					xmlElement2.InnerText = bpcopdta.DataDiagnosi.Value.ToString("yyyyMMdd");
				}
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("per100FEV1");
				// The FEV1 percentage is copied as it is. Neither the decimal point nor a percent
				// sign is converted, unlike regMCV10anni.
				xmlElement2.InnerText = bpcopdta.Per100FEV1;
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataspirometria");
				if (bpcopdta.DataSpirometria != null)
				{
					xmlElement2.InnerText = bpcopdta.DataSpirometria.Value.ToString("yyyyMMdd");
				}
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regstadioagenas");
				// The stage value has its decimal point converted to a comma, while the other BPCO
				// measures are copied raw.
				xmlElement2.InnerText = (string.IsNullOrEmpty(bpcopdta.RegStadioAgenas) ? string.Empty : bpcopdta.RegStadioAgenas.Replace(".", ","));
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datadiagnosistadio");
				if (bpcopdta.DataRegStadio != null)
				{
					xmlElement2.InnerText = bpcopdta.DataRegStadio.Value.ToString("yyyyMMdd");
				}
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("vaccantinfluenzale");
				xmlElement2.InnerText = (bpcopdta.VaccInfluenza ? "SI" : "NO");
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datavacc");
				if (bpcopdta.DataVaccinoInfluenza != null)
				{
					xmlElement2.InnerText = bpcopdta.DataVaccinoInfluenza.Value.ToString("yyyyMMdd");
				}
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regSaturazione");
				xmlElement2.InnerText = bpcopdta.RegSaturazione;
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregSaturazione");
				if (bpcopdta.DataRegSaturazione != null)
				{
					xmlElement2.InnerText = bpcopdta.DataRegSaturazione.Value.ToString("yyyyMMdd");
				}
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regMRC");
				xmlElement2.InnerText = bpcopdta.RegMRC;
				xmlElement5.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregMRC");
				if (bpcopdta.DataRegMRC != null)
				{
					xmlElement2.InnerText = bpcopdta.DataRegMRC.Value.ToString("yyyyMMdd");
				}
				xmlElement5.AppendChild(xmlElement2);
				xmlElement.AppendChild(xmlElement5);
			}
			foreach (SCOMPpdta scompPDTA in Pdta.ScompensoList)
			{
				XmlElement xmlElement6 = Doc.CreateElement("SCOMPpdta");
				xmlElement2 = Doc.CreateElement("regICDIX_SCOMP");
				xmlElement2.InnerText = scompPDTA.RegICDIX_SCOMP;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datadiagnosiICDIX_SCOMP");
				if (scompPDTA.DatadiagnosiICDIX_SCOMP != null)
				{
					xmlElement2.InnerText = scompPDTA.DatadiagnosiICDIX_SCOMP.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				// All SCOMP numeric fields are copied raw, including creatinine, which the
				// diabetes block converts to a comma decimal. The same value can therefore appear
				// with different separators in the two blocks.
				xmlElement2 = Doc.CreateElement("regpeso");
				xmlElement2.InnerText = scompPDTA.RegPeso;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregpeso");
				if (scompPDTA.DataRegPeso != null)
				{
					xmlElement2.InnerText = scompPDTA.DataRegPeso.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regEmocromo");
				xmlElement2.InnerText = (scompPDTA.RegEmocromo ? "SI" : "NO");
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregEmocromo");
				if (scompPDTA.DataRegEmocromo != null)
				{
					xmlElement2.InnerText = scompPDTA.DataRegEmocromo.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regCREATININA");
				xmlElement2.InnerText = scompPDTA.RegCreatinina;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregCREATININA");
				if (scompPDTA.DataRegCreatinina != null)
				{
					xmlElement2.InnerText = scompPDTA.DataRegCreatinina.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("Frequenza_Cardiaca");
				xmlElement2.InnerText = scompPDTA.FrequenzaCardiaca;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataFrequenza_Cardiaca");
				if (scompPDTA.DataFrequenza_Cardiaca != null)
				{
					xmlElement2.InnerText = scompPDTA.DataFrequenza_Cardiaca.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("FE");
				xmlElement2.InnerText = scompPDTA.FE;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataecocardiogramma");
				if (scompPDTA.DataEcoCardiogramma != null)
				{
					xmlElement2.InnerText = scompPDTA.DataEcoCardiogramma.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regstNYHA");
				xmlElement2.InnerText = scompPDTA.RegstNYHA;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datavalutazioneNYHA");
				if (scompPDTA.DataValutazioneNYHA != null)
				{
					xmlElement2.InnerText = scompPDTA.DataValutazioneNYHA.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regBNP");
				xmlElement2.InnerText = scompPDTA.RegBNP;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregBNP");
				if (scompPDTA.DataRegBNP != null)
				{
					xmlElement2.InnerText = scompPDTA.DataRegBNP.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regECG");
				xmlElement2.InnerText = (scompPDTA.RegECG ? "SI" : "NO");
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("dataregECG");
				if (scompPDTA.DataRegECG != null)
				{
					xmlElement2.InnerText = scompPDTA.DataRegECG.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regICDIX_FANV");
				xmlElement2.InnerText = scompPDTA.RegICDIX_FANV;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("datadiagnosiICDIX_FANV");
				if (scompPDTA.DataDiagnosiICDIX_FANV != null)
				{
					xmlElement2.InnerText = scompPDTA.DataDiagnosiICDIX_FANV.Value.ToString("yyyyMMdd");
				}
				xmlElement6.AppendChild(xmlElement2);
				xmlElement2 = Doc.CreateElement("regcounsellingscompenso");
				xmlElement2.InnerText = scompPDTA.RegCounsellingScompenso;
				xmlElement6.AppendChild(xmlElement2);
				xmlElement.AppendChild(xmlElement6);
			}
			return xmlElement;
		}
	}
}
