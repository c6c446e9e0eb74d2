/*
 * Builds one XML report of a physician's patients and their care-pathway (PDTA) data with
 * System.Xml. CreateXml makes a document rooted at records and adds a production timestamp, a
 * reporting period, the region and ASL code and a medico element. For each dictionary entry it
 * calls CreaNodeAssistito for the patient's personal data and, when a PDTA3 value is present,
 * CreaNodeAssistitoPerPDTA for the clinical block, then nests both under medico. Every element is
 * created from the one XmlDocument passed down, because XmlDocument refuses to append a node
 * created by a different document. Dates are written as yyyyMMdd, decimal dots become commas and
 * booleans become SI or NO.
 */
using System.Xml;
using Beans;
using System.Collections.Generic;
using System;
using Utility;

namespace LACN
{
	/// <summary>
	/// Has no fields, so each call builds its document from its arguments alone.
	/// </summary>
	public class XmlManager103_pdta
	{
		/// <summary>
		/// DataA sets only the end of the period. If Assistiti is null, the result still holds the
		/// header and the physician data but no assistito element.
		/// </summary>
		public XmlDocument CreateXml(IUser User, DateTime DataA, Dictionary<Assistito59Bis, PDTA3> Assistiti)
		{
			XmlDocument doc = new XmlDocument();
			// Loading a root element first gives DocumentElement a value, so the AppendChild calls
			// below have a parent.
			doc.LoadXml("<records />");

			XmlElement node = doc.CreateElement("dataoraproduzione");
			// Uses the local clock at build time. The text is year, month, day, 24-hour hour,
			// minute and second with no separators, 14 digits in all.
			node.InnerText = System.DateTime.Now.ToString("yyyyMMddHHmmss");
			doc.DocumentElement.AppendChild(node);

			XmlElement periodoNode = doc.CreateElement("periodo");
			doc.DocumentElement.AppendChild(periodoNode);

			XmlElement datainiziotNode = doc.CreateElement("datainizio");
			// The period start is a fixed literal and does not depend on DataA or any other input.
			datainiziotNode.InnerText = "20150101";
			periodoNode.AppendChild(datainiziotNode);

			XmlElement datafinetNode = doc.CreateElement("datafine");
			// Only the date part of DataA is written. Its time of day is dropped.
			datafinetNode.InnerText = DataA.ToString("yyyyMMdd");
			periodoNode.AppendChild(datafinetNode);

			XmlElement aslNode = doc.CreateElement("codiceasl");
			// The two codes are joined with no separator: "050" and "101" give "050101".
			aslNode.InnerText = User.CodiceRegione + User.CodiceAsl;
			doc.DocumentElement.AppendChild(aslNode);

			XmlElement medicoNode = doc.CreateElement("medico");
			doc.DocumentElement.AppendChild(medicoNode);

			XmlElement regionaleNode = doc.CreateElement("codiceregionalemedico");
			// Left-pads the regional code to exactly six characters. "1234" becomes "0000001234"
			// and then "001234". A longer code keeps only its last six characters: "1234567" gives
			// "234567". A null code gives "000000".
			string a = "000000" + User.CodiceRegionale;
			a = a.Substring(a.Length - 6);
			// A non-empty value at this key under HKLM replaces the computed code. The override is
			// written as read, without the six-character padding. The registry is read twice, once
			// for the test and once for the value.
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceRegionale")))
				regionaleNode.InnerText = a;
			else
				regionaleNode.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceRegionale");
			medicoNode.AppendChild(regionaleNode);

			XmlElement medicoFiscaleNode = doc.CreateElement("codicefiscalemedico");
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceFiscale")))
				medicoFiscaleNode.InnerText = User.CodiceFiscale;
			else
				medicoFiscaleNode.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_codiceFiscale");
			medicoNode.AppendChild(medicoFiscaleNode);

			XmlElement medicocognomeNode = doc.CreateElement("cognomemedico");
			// Same registry override pattern, here for the physician's surname.
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_cognome")))
				medicocognomeNode.InnerText = User.Cognome;
			else
				medicocognomeNode.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_cognome");
			medicoNode.AppendChild(medicocognomeNode);

			XmlElement medicoNomeNode = doc.CreateElement("nomemedico");
			// Same registry override pattern for the first name. It is the last child written
			// before the patient elements.
			if (string.IsNullOrEmpty(Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_nome")))
				medicoNomeNode.InnerText = User.Nome;
			else
				medicoNomeNode.InnerText = Tools.RegistryGet(Tools.HKLM(), "SOFTWARE\\Millennium-Dedalus\\mw_acn", "Bassano_test_nome");
			medicoNode.AppendChild(medicoNomeNode);

			// A null dictionary is allowed and simply adds no patients.
			if (Assistiti != null)
			{
				foreach (KeyValuePair<Assistito59Bis, PDTA3> PDTA in Assistiti)
				{
					// The Assistito59Bis key is accepted where a PazienteBase is expected, so it
					// must derive from or convert to that type.
					XmlElement paz = this.CreaNodeAssistito(doc, PDTA.Key);
					// A null value still lists the patient, with personal data only and no PDTA
					// child.
					if (PDTA.Value != null)
					{
						// cfMedico receives the fiscal code from User, never the registry
						// override.
						XmlElement INodPDTA = this.CreaNodeAssistitoPerPDTA(doc, PDTA.Value, User.CodiceFiscale);
						paz.AppendChild(INodPDTA);
					}
					// Patients appear in the dictionary's enumeration order, each one after the
					// physician's own four child elements.
					medicoNode.AppendChild(paz);
				}
			}

			return doc;
		}

		/// <summary>
		/// Returns a detached element that the caller must append. Its children always come in the
		/// same order: fiscal code, surname, name, sex, birth date.
		/// </summary>
		private XmlElement CreaNodeAssistito(XmlDocument Doc, Beans.Beans.PazienteBase Assistito)
		{
			XmlElement pazienteNode = Doc.CreateElement("assistito");

			XmlElement IDcfNode = Doc.CreateElement("codicefiscale");
			IDcfNode.InnerText = Assistito.CodiceFiscale;
			pazienteNode.AppendChild(IDcfNode);

			XmlElement cognomeNode = Doc.CreateElement("cognome");
			cognomeNode.InnerText = Assistito.Cognome;
			pazienteNode.AppendChild(cognomeNode);

			XmlElement nomeNode = Doc.CreateElement("nome");
			nomeNode.InnerText = Assistito.Nome;
			pazienteNode.AppendChild(nomeNode);

			// Only Maschio and Femmina are mapped, to M and F. Any other value leaves sesso
			// present but empty.
			XmlElement sessoNode = Doc.CreateElement("sesso");
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Maschio)
                sessoNode.InnerText = "M";
            if (Assistito.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femmina)
                sessoNode.InnerText = "F";
			pazienteNode.AppendChild(sessoNode);

			XmlElement dataNascitaNode = Doc.CreateElement("datanascita");
			// A null birth date leaves datanascita empty instead of leaving the element out, so
			// every record has the same elements.
			if (Assistito.DataNascita != null)
				dataNascitaNode.InnerText = ((DateTime)Assistito.DataNascita).ToString("yyyyMMdd");
			pazienteNode.AppendChild(dataNascitaNode);

			return pazienteNode;
		}

		/// <summary>
		/// Virtual, so a subclass can replace the clinical block. The element it returns is not yet
		/// attached. Pdta must be non-null; CreateXml checks this before calling. Each of the four
		/// lists is enumerated directly, so none of them may be null.
		/// </summary>
		public virtual XmlElement CreaNodeAssistitoPerPDTA(XmlDocument Doc, PDTA3 Pdta, string cfMedico)
		{
            //PDTA List
            XmlElement PDTA = Doc.CreateElement("PDTA");

            // Null or empty BMI gives an empty element. Otherwise dots become commas, so "24.5"
            // becomes "24,5".
            XmlElement node = Doc.CreateElement("bmi");
            node.InnerText = string.IsNullOrEmpty(Pdta.Bmi) ? string.Empty : Pdta.Bmi.Replace(".",",");
            PDTA.AppendChild(node);

            node = Doc.CreateElement("dataultimaregbmi");
            if (Pdta.DateBmi != null)
                node.InnerText = ((DateTime)Pdta.DateBmi).ToString("yyyyMMdd");
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regabitudinefumo");
            // Boolean flags are written as SI for true and NO for false. The same mapping is used
            // for alcohol, physical activity, flu vaccine and vitamin D.
            node.InnerText = Pdta.RegAbitudineFumo ? "SI" : "NO";
            PDTA.AppendChild(node);

            node = Doc.CreateElement("dataultimaregfumo");
            // Each registration date follows its value. A null date leaves the element present but
            // empty.
            if (Pdta.DateFumo != null)
                node.InnerText = ((DateTime)Pdta.DateFumo).ToString("yyyyMMdd");
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regcosumoalcool");
            node.InnerText = Pdta.RegConsumoAlcool ? "SI" : "NO";
            PDTA.AppendChild(node);

            node = Doc.CreateElement("dataultimaregalcool");
            if (Pdta.DateAlcool != null)
                node.InnerText = ((DateTime)Pdta.DateAlcool).ToString("yyyyMMdd");
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regattfisica");
            node.InnerText = Pdta.RegAttivitaFisica ? "SI" : "NO";
            PDTA.AppendChild(node);

            node = Doc.CreateElement("dataultimaregattfisica");
            if (Pdta.DateAttivitaFisica != null)
                node.InnerText = ((DateTime)Pdta.DateAttivitaFisica).ToString("yyyyMMdd");
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regcounsellingtabagismo");
            // The four counselling values are copied verbatim, with no comma conversion or
            // empty-string check.
            node.InnerText = Pdta.RegCounsellingTabagismo;
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regcounsellingalcool");
            node.InnerText = Pdta.RegCounsellingAlcool;
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regcounsellingalimentare");
            node.InnerText = Pdta.RegCounselingAlimentazione;
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regcounsellingattfisica");
            node.InnerText = Pdta.RegCounselingAttfisica;
            PDTA.AppendChild(node);

            node = Doc.CreateElement("regMCV10anni");
            // Dots are swapped for commas first, then any percent sign is removed: "12.5%" becomes
            // "12,5". The Replace calls run on the result of the conditional, so a null or empty
            // value still gives an empty string.
            node.InnerText = (string.IsNullOrEmpty(Pdta.RegMCV10Anni) ? string.Empty : Pdta.RegMCV10Anni.Replace(".",",")).Replace("%", string.Empty);
            PDTA.AppendChild(node);

            node = Doc.CreateElement("dataultimaregMCV10");
            if (Pdta.DateMCV10Anni != null)
                node.InnerText = ((DateTime)Pdta.DateMCV10Anni).ToString("yyyyMMdd");
            PDTA.AppendChild(node);

            node = Doc.CreateElement("vaccantinfluenzale");
            node.InnerText = Pdta.VaccAntInfluenzale ? "SI" : "NO";
            PDTA.AppendChild(node);

            node = Doc.CreateElement("datavacc");
            if (Pdta.DataVaccinoInfluenza != null)
                node.InnerText = ((DateTime)Pdta.DataVaccinoInfluenza).ToString("yyyyMMdd");
            PDTA.AppendChild(node);

            node = Doc.CreateElement("vitaminaD");
            node.InnerText = Pdta.VitaminaD ? "SI" : "NO";
            PDTA.AppendChild(node);

            // Writes one SCOMPpdta element per item, in list order, each with six children. An
            // empty list adds nothing.
            foreach (var item in Pdta.ScompensiList)
            {
                XmlElement Scompensipdta = Doc.CreateElement("SCOMPpdta");

                node = Doc.CreateElement("regICDIX_SCOMP");
                // The code, FE and the dates are written as stored. Unlike the lab values, FE gets
                // no comma conversion.
                node.InnerText = item.RegICDIX_SCOMP;
                Scompensipdta.AppendChild(node);

                node = Doc.CreateElement("datadiagnosiICDIX_SCOMP");
                if (item.DatadiagnosiICDIX_SCOMP != null)
                    node.InnerText = ((DateTime)item.DatadiagnosiICDIX_SCOMP).ToString("yyyyMMdd");
                Scompensipdta.AppendChild(node);

                node = Doc.CreateElement("FE");
                node.InnerText = item.FE;
                Scompensipdta.AppendChild(node);

                node = Doc.CreateElement("dataecocardiogramma");
                if (item.DataEcoCardiogramma != null)
                    node.InnerText = ((DateTime)item.DataEcoCardiogramma).ToString("yyyyMMdd");
                Scompensipdta.AppendChild(node);

                node = Doc.CreateElement("dataprescrizACE");
                if (item.DataRegACE != null)
                    node.InnerText = ((DateTime)item.DataRegACE).ToString("yyyyMMdd");
                Scompensipdta.AppendChild(node);

                node = Doc.CreateElement("dataregECG");
                if (item.DataRegECG != null)
                    node.InnerText = ((DateTime)item.DataRegECG).ToString("yyyyMMdd");
                Scompensipdta.AppendChild(node);

                PDTA.AppendChild(Scompensipdta);
            }

            // Writes one diabetepdta element per item, with fourteen children in fixed pairs of
            // value and date.
            foreach (var item in Pdta.DiabetePdtaList)
            {
                XmlElement DiabetItem = Doc.CreateElement("diabetepdta");

                node = Doc.CreateElement("regICDIX_diabete");
                // Changes only the exact code "250.0" to "250.00". Every other code is written
                // unchanged, with no comma conversion. Null or empty gives an empty element.
                node.InnerText = string.IsNullOrEmpty(item.RegICDIXdiabete) ? string.Empty : item.RegICDIXdiabete == "250.0" ? "250.00" : item.RegICDIXdiabete;
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("datadiagnosiICDIX_diabete");
                if (item.DataDiagnosi != null)
                    node.InnerText = ((DateTime)item.DataDiagnosi).ToString("yyyyMMdd");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("regSenPressoria");
                node.InnerText = item.RegSenPressoria;
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("dataSenPress");
                if (item.DataRegPao != null)
                    node.InnerText = ((DateTime)item.DataRegPao).ToString("yyyyMMdd");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("regglicata");
                // Glycated haemoglobin, creatinine, microalbuminuria and LDL get the same
                // null-safe dot-to-comma conversion: "7.2" becomes "7,2".
                node.InnerText = string.IsNullOrEmpty(item.RegGlicata) ? string.Empty : item.RegGlicata.Replace(".",",");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("dataregglicata");
                if (item.DataRegGlicata != null)
                    node.InnerText = ((DateTime)item.DataRegGlicata).ToString("yyyyMMdd");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("regCREATININA");
                node.InnerText = string.IsNullOrEmpty(item.RegCreatinina) ? string.Empty : item.RegCreatinina.Replace(".",",");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("dataregCREATININA");
                if (item.DataRegCreatinina != null)
                    node.InnerText = ((DateTime)item.DataRegCreatinina).ToString("yyyyMMdd");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("regmicroalbuminuria");
                node.InnerText = string.IsNullOrEmpty(item.RegMicroAlbuminuria) ? string.Empty : item.RegMicroAlbuminuria.Replace(".",",");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("dataregmicroalb");
                if (item.DataRegMicroAlbuminuria != null)
                    node.InnerText = ((DateTime)item.DataRegMicroAlbuminuria).ToString("yyyyMMdd");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("regCOLESTEROLOLDL");
                node.InnerText = string.IsNullOrEmpty(item.RegColesteroloLDL) ? string.Empty : item.RegColesteroloLDL.Replace(".",",");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("dataregLDL");
                if (item.DataRegColesteroloLDL != null)
                    node.InnerText = ((DateTime)item.DataRegColesteroloLDL).ToString("yyyyMMdd");
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("regfundus");
                // The fundus result is copied verbatim, and its date follows in dataregfundus.
                node.InnerText = item.RegFundus;
                DiabetItem.AppendChild(node);

                node = Doc.CreateElement("dataregfundus");
                if (item.DataFundus != null)
                    node.InnerText = ((DateTime)item.DataFundus).ToString("yyyyMMdd");
                DiabetItem.AppendChild(node);

                PDTA.AppendChild(DiabetItem);
            }

            // Writes one BPCOpdta element per item with seven children: a diagnosis code and date,
            // a stage and date, FEV1 and the spirometry and bronchodilator dates.
            foreach (var item in Pdta.BpcoPdtaList)
            {
                XmlElement BPCOpdtaItem = Doc.CreateElement("BPCOpdta");

                node = Doc.CreateElement("regICDIX_BPCO");
                node.InnerText = item.RegICDIXbpco;
                BPCOpdtaItem.AppendChild(node);

                node = Doc.CreateElement("datadiagnosiICDIX_BPCO");
                if (item.DataDiagnosi != null)
                    node.InnerText = ((DateTime)item.DataDiagnosi).ToString("yyyyMMdd");
                BPCOpdtaItem.AppendChild(node);

                node = Doc.CreateElement("regstadioagenas");
                // Only the stage value gets the dot-to-comma conversion. The diagnosis code and
                // Per100FEV1 are copied verbatim.
                node.InnerText = string.IsNullOrEmpty(item.RegStadioAgenas) ? string.Empty : item.RegStadioAgenas.Replace(".",",");
                BPCOpdtaItem.AppendChild(node);

                node = Doc.CreateElement("datadiagnosistadio");
                if (item.DataRegStadio != null)
                    node.InnerText = ((DateTime)item.DataRegStadio).ToString("yyyyMMdd");
                BPCOpdtaItem.AppendChild(node);

                node = Doc.CreateElement("per100FEV1");
                node.InnerText = item.Per100FEV1;
                BPCOpdtaItem.AppendChild(node);

                node = Doc.CreateElement("dataspirometria");
                if (item.DataSpirometria != null)
                    node.InnerText = ((DateTime)item.DataSpirometria).ToString("yyyyMMdd");
                BPCOpdtaItem.AppendChild(node);

                node = Doc.CreateElement("dataprescrizBroncodil");
                if (item.DataATCR03 != null)
                    node.InnerText = ((DateTime)item.DataATCR03).ToString("yyyyMMdd");
                BPCOpdtaItem.AppendChild(node);

                PDTA.AppendChild(BPCOpdtaItem);
            }

            // Writes one TAOpdta element per item. It holds a code and a diagnosis date, then up
            // to four optional groups of drug boxes.
            foreach (var item in Pdta.TaoNaoList)
            {
                XmlElement TaoNAOitem = Doc.CreateElement("TAOpdta");

                node = Doc.CreateElement("regICDIX_TAONAO");
                // Null or empty becomes an empty string. Any other code is copied as is.
                node.InnerText = string.IsNullOrEmpty(item.CodiceTao) ? string.Empty : item.CodiceTao;
                TaoNAOitem.AppendChild(node);

                node = Doc.CreateElement("datadiagnosiICDIX_TAONAO");
                if (item.DateDiagnosiTao != null)
                    node.InnerText = ((DateTime)item.DateDiagnosiTao).ToString("yyyyMMdd");
                TaoNAOitem.AppendChild(node);

                // Each coverage dictionary is optional. A null one leaves out its whole atc_
                // group, while an empty one writes an empty group element.
                if (item.CoperturaTerapeuticaB01AF02 != null)
                {
                    XmlElement atc_B01AF02 = Doc.CreateElement("atc_B01AF02");

                    // Each entry writes two siblings: MINSAN with the key as text, then numScatola
                    // with the value and a MINSAN attribute holding the same key. Key "A" with
                    // value 3 gives <MINSAN>A</MINSAN><numScatola MINSAN="A">3</numScatola>.
                    foreach (var scatole in item.CoperturaTerapeuticaB01AF02)
                    {
                        node = Doc.CreateElement("MINSAN");
                        node.InnerText = scatole.Key;
                        atc_B01AF02.AppendChild(node);
                        node = Doc.CreateElement("numScatola");
                        node.InnerText = scatole.Value.ToString();
                        XmlAttribute MINSAN = Doc.CreateAttribute("MINSAN");
                        MINSAN.InnerText = scatole.Key;
                        node.Attributes.Append(MINSAN);
                        atc_B01AF02.AppendChild(node);
                    }

                    TaoNAOitem.AppendChild(atc_B01AF02);
                }

                // Same structure for the second group. The groups always appear in the order
                // B01AF02, B01AA03, B01AE07, B01AF01.
                if (item.CoperturaTerapeuticaB01AA03 != null)
                {
                    XmlElement atc_B01AA03 = Doc.CreateElement("atc_B01AA03");

                    foreach (var scatole in item.CoperturaTerapeuticaB01AA03)
                    {
                        node = Doc.CreateElement("MINSAN");
                        node.InnerText = scatole.Key;
                        atc_B01AA03.AppendChild(node);
                        node = Doc.CreateElement("numScatola");
                        node.InnerText = scatole.Value.ToString();
                        XmlAttribute MINSAN = Doc.CreateAttribute("MINSAN");
                        MINSAN.InnerText = scatole.Key;
                        node.Attributes.Append(MINSAN);
                        atc_B01AA03.AppendChild(node);
                    }

                    TaoNAOitem.AppendChild(atc_B01AA03);
                }

                // Same pair-per-entry pattern, written under atc_B01AE07.
                if (item.CoperturaTerapeuticaB01AE07 != null)
                {
                    XmlElement atc_B01AE07 = Doc.CreateElement("atc_B01AE07");

                    foreach (var scatole in item.CoperturaTerapeuticaB01AE07)
                    {
                        node = Doc.CreateElement("MINSAN");
                        node.InnerText = scatole.Key;
                        atc_B01AE07.AppendChild(node);
                        node = Doc.CreateElement("numScatola");
                        node.InnerText = scatole.Value.ToString();
                        XmlAttribute MINSAN = Doc.CreateAttribute("MINSAN");
                        MINSAN.InnerText = scatole.Key;
                        node.Attributes.Append(MINSAN);
                        atc_B01AE07.AppendChild(node);
                    }

                    TaoNAOitem.AppendChild(atc_B01AE07);
                }

                // Last group, same pattern. A TAOpdta item with all four dictionaries null holds
                // only its code and diagnosis date.
                if (item.CoperturaTerapeuticaB01AF01 != null)
                {
                    XmlElement atc_B01AF01 = Doc.CreateElement("atc_B01AF01");

                    foreach (var scatole in item.CoperturaTerapeuticaB01AF01)
                    {
                        node = Doc.CreateElement("MINSAN");
                        node.InnerText = scatole.Key;
                        atc_B01AF01.AppendChild(node);

                        node = Doc.CreateElement("numScatola");
                        node.InnerText = scatole.Value.ToString();
                        XmlAttribute MINSAN = Doc.CreateAttribute("MINSAN");
                        MINSAN.InnerText = scatole.Key;
                        node.Attributes.Append(MINSAN);
                        atc_B01AF01.AppendChild(node);
                    }
                    TaoNAOitem.AppendChild(atc_B01AF01);
                }

                // The item is appended even when no coverage group was added.
                PDTA.AppendChild(TaoNAOitem);
            }

            return PDTA;
        }

		/// <summary>
		/// Takes a PDTA rather than a PDTA3, returns null and is not called by the other methods
		/// here.
		/// </summary>
		public virtual XmlElement CreaNodPDTA(PDTA Ppip, XmlDocument Doc)
		{
			return null;
		}
	}
}
