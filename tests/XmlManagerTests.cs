/*
 * Checks the XML that each ASL-specific manager writes for one doctor and one patient. The cases
 * cover the shared records layout, its per-ASL variants, the extraction-med-2 report layout, and
 * the flat layouts that write one record per activity. Each test builds a document through
 * TestData.Build or the report builder and asserts on values found by XPath. The expected strings
 * therefore fix padding, code mapping, element names and element order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Beans;
using Xunit;
using static LACN.Tests.TestData;

namespace LACN.Tests
{
    public class XmlManagerTests
    {
        [Fact]
        public void BaseLayoutWritesHeaderDoctorAndActivities()
        {
            // The expected values show the base layout's rules. "050" and "101" join into
            // "050101", doctor code "1234" becomes "001234", and ISTAT "27042" is padded to
            // "027042". Femmina is written as "F", the Urgenza admission as "U" and visit V002 as
            // "02". Only an ICD-9 reason is set, so no codiceIcpc2 element may appear.
            XmlDocument doc = Build(new XmlManager101(), Doctor("101"), Patient());
            Assert.NotNull(doc.SelectSingleNode("/records/MSH"));
            Assert.Equal("20240301", Text(doc, "/records/periodo/datainizio"));
            Assert.Equal("050101", Text(doc, "/records/codiceasl"));
            Assert.Equal("001234", Text(doc, "/records/medico/codiceregionalemedico"));
            XmlNode a = doc.SelectSingleNode("/records/medico/assistito");
            Assert.Equal("F", a["sesso"].InnerText);
            Assert.Equal("027042", a.SelectSingleNode("comuneNascita/codiceIstat").InnerText);
            Assert.Equal("U", a.SelectSingleNode("richiestaRicovero/tipologia").InnerText);
            Assert.Equal("486", a.SelectSingleNode("richiestaRicovero/motivo/codiceIcd9").InnerText);
            Assert.Null(a.SelectSingleNode("richiestaRicovero/motivo/codiceIcpc2"));
            Assert.Equal("02", a.SelectSingleNode("accesso/tipologia").InnerText);
            Assert.Single(a.SelectNodes("ppip"));
        }

        [Fact]
        public void BaseLayoutDropsUnknownPpipAndOptionalElements()
        {
            var p = Patient();
            // The added PPIP "9999999" must not be written: one ppip still means only the original
            // "0000001" survives. With a null reason and a missing town name or cadastral code,
            // each element is left out rather than written empty.
            p.Ppips.Add(new PPIP { DataEffettuazione = new DateTime(2024, 3, 8), Codice = "9999999" });
            p.Ricoveri[0].Motivo = null;
            p.ComuneNascita = null;
            p.ComuneNascitaCodiceCatastale = "";
            XmlDocument doc = Build(new XmlManager104(), Doctor("104"), p);
            XmlNode a = doc.SelectSingleNode("/records/medico/assistito");
            Assert.Single(a.SelectNodes("ppip"));
            Assert.Null(a.SelectSingleNode("richiestaRicovero/motivo"));
            Assert.Null(a.SelectSingleNode("comuneNascita/nome"));
            Assert.Null(a.SelectSingleNode("comuneNascita/codiceCatastale"));
        }

        [Fact]
        public void DoctorCodeIsPaddedOrCutToSixCharacters()
        {
            User u = Doctor("101");
            // Seven characters are cut to the last six, "1234567" to "234567", and a null code
            // becomes six zeros. The null case is checked on the 120 layout.
            u.CodiceRegionale = "1234567";
            Assert.Equal("234567", Text(Build(new XmlManager101(), u), "/records/medico/codiceregionalemedico"));
            u.CodiceRegionale = null;
            Assert.Equal("000000", Text(Build(new XmlManager120(), u), "/records/medico/codiceregionalemedico"));
        }

        [Fact]
        public void ExtractionLayoutWritesAfternoonTimesAndPadsCodes()
        {
            var p = Patient();
            p.Visite[0].DataEffettuazione = new DateTime(2024, 3, 6, 15, 30, 0);
            p.ComuneNascitaCodiceIstat = "1146";
            // The report builder writes times as yyyyMMddHHmmss on a 24-hour clock: a 14:00 start
            // gives "20240301140000" and the 15:30 visit gives "20240306153000". ISTAT "1146" is
            // padded to "001146".
            XmlDocument doc = new App.Reporting.Xml.XmlReportBuilder().CreateXml(Doctor("101"), new DateTime(2024, 3, 1, 14, 0, 0), new DateTime(2024, 3, 31, 23, 59, 59), new List<Assistito59Bis> { p });
            Assert.Equal("20240301140000", Text(doc, "/extraction-med-2/periodo/start"));
            Assert.Equal("20240331235959", Text(doc, "/extraction-med-2/periodo/end"));
            Assert.Equal("001234", Text(doc, "//mediche/codregione-medico"));
            Assert.Equal("20240306153000", Text(doc, "//assistito/visita/data"));
            Assert.Equal("001146", Text(doc, "//luogo-di-nascita/codice-istat"));
        }

        [Fact]
        public void Asl118DecodesItsOwnCodesAnd0000176()
        {
            var m = new XmlManager118();
            var p = Patient();
            p.Ppips.Clear();
            // The same PPIP code "0000176" must map to "A108" under 118 and to "R029" under 101.
            // 118 must also require more PPIP codes than 101.
            p.Ppips.Add(new PPIP { DataEffettuazione = new DateTime(2024, 3, 7), Codice = "0000176" });
            XmlDocument doc118 = Build(m, Doctor("118"), p);
            Assert.Equal("A108", Text(doc118, "//ppip/tipologia"));
            XmlDocument doc101 = Build(new XmlManager101(), Doctor("101"), p);
            Assert.Equal("R029", Text(doc101, "//ppip/tipologia"));
            Assert.True(m.RequiredPpip().Count > new XmlManager101().RequiredPpip().Count);
        }

        [Fact]
        public void Treviso109UsesTheVeneziaBuildersAndY99()
        {
            var p = Patient();
            // Unlike the base layout, which drops an unknown code, 109 keeps "1234567" and writes
            // "Y99" for it. The known "0000001" comes first as "A01".
            p.Ppips.Add(new PPIP { DataEffettuazione = new DateTime(2024, 3, 8), Codice = "1234567" });
            XmlDocument doc = Build(new XmlManager109(), Doctor("109"), p);
            XmlNode a = doc.SelectSingleNode("/records/medico/assistito");
            Assert.Equal("BNCLRA80A41L736X", a["codiceFiscale"].InnerText);
            Assert.NotNull(a.SelectSingleNode("richiestaRicovero"));
            Assert.NotNull(a.SelectSingleNode("accesso"));
            XmlNodeList ppips = a.SelectNodes("ppip/tipologia");
            Assert.Equal("A01", ppips[0].InnerText);
            Assert.Equal("Y99", ppips[1].InnerText);
        }

        [Fact]
        public void Venezia112PutsPpipBeforeVisits()
        {
            XmlDocument doc = Build(new XmlManager112(), Doctor("112"), Patient());
            XmlNode a = doc.SelectSingleNode("/records/medico/assistito");
            // 112 uses the camel-case name codiceRegionaleMedico and leaves ISTAT unpadded as
            // "27042". The sibling check requires accesso to come straight after ppip.
            Assert.Equal("001234", Text(doc, "/records/medico/codiceRegionaleMedico"));
            Assert.Equal("27042", a.SelectSingleNode("comuneNascita/codiceIstat").InnerText);
            Assert.Equal("accesso", a.SelectSingleNode("ppip/following-sibling::*[1]").Name);
        }

        [Fact]
        public void Mirano113AddsPdtaPatientWithEncipheredFiscalCode()
        {
            var p = Patient();
            // A patient with PDTA data makes 113 write a second assistito element. Its
            // codicefiscale differs from the real one, and decodeCfPaziente recovers it with the
            // doctor's fiscal code. That record has an empty surname and the birth date as
            // "19800101".
            p.PDTA = new PDTA { Bmi = "24", DateBmi = new DateTime(2024, 1, 10), ListDiabete = new List<DiabetePDTA>(), ListBPCO = new List<BPCOpdta>() };
            User doctor = Doctor("113");
            XmlDocument doc = Build(new XmlManager113(), doctor, p);
            XmlNodeList pts = doc.SelectNodes("/records/medico/assistito");
            Assert.Equal(2, pts.Count);
            string hidden = pts[1]["codicefiscale"].InnerText;
            Assert.NotEqual(p.CodiceFiscale, hidden);
            Assert.Equal(p.CodiceFiscale, XmlManager113.decodeCfPaziente(hidden, doctor.CodiceFiscale));
            Assert.Equal("19800101", pts[1]["datanascita"].InnerText);
            Assert.Equal("", pts[1]["cognome"].InnerText);
            Assert.NotNull(pts[1].SelectSingleNode("PDTA"));
        }

        [Fact]
        public void Chioggia114WritesAslAndMapsAdmissionTypes()
        {
            var p = Patient();
            // For DayHospital and HSP the test checks only that 114 writes some non-empty type,
            // not which one.
            p.Ricoveri[0].Tipo = TipoRicovero.DayHospital;
            p.Visite[0].Tipologia = Tipologia.HSP;
            XmlDocument doc = Build(new XmlManager114(), Doctor("114"), p);
            // 114 writes codiceAsl in camel case, unlike codiceasl in the base layout.
            Assert.Equal("050114", Text(doc, "/records/codiceAsl"));
            Assert.NotEmpty(Text(doc, "//richiestaRicovero/tipologia"));
            Assert.NotEmpty(Text(doc, "//accesso/tipologia"));
        }

        [Fact]
        public void FlatLayouts120And122WriteOneRecordPerActivity()
        {
            var p = Patient();
            // 120 must write three records in a fixed order: the admission (tipo "01", with "P"
            // for an ordinary admission with a principal diagnosis), then the visit ("02"), then
            // the PPIP ("03").
            p.Ricoveri[0].Tipo = TipoRicovero.Ordinario;
            p.Ricoveri[0].TipoDiagnosi = TipoDiagnosi.Principale;
            p.Visite[0].Tipologia = Tipologia.MedicinaGenerale;
            XmlDocument d120 = Build(new XmlManager120(), Doctor("120"), p);
            XmlNodeList r = d120.SelectNodes("/records/medico/record");
            Assert.Equal(3, r.Count);
            Assert.Equal("01|002|P", r[0]["tipo"].InnerText + "|" + r[0]["codice"].InnerText + "|" + r[0]["tiporicovero"].InnerText);
            Assert.Equal("02|003", r[1]["tipo"].InnerText + "|" + r[1]["codice"].InnerText);
            Assert.Equal("03|001", r[2]["tipo"].InnerText + "|" + r[2]["codice"].InnerText);

            p.Ppips.Add(new PPIP { DataEffettuazione = new DateTime(2024, 3, 9), Codice = "0000999" });
            XmlDocument d122 = Build(new XmlManager122(), Doctor("122"), p);
            XmlNodeList r2 = d122.SelectNodes("/records/medico/record");
            // The visit has no 122 code and the unknown PPIP decodes to nothing: both are dropped.
            Assert.Equal(2, r2.Count);
            // The remaining records are the admission and the known PPIP. On the PPIP record
            // tiporicovero is a single space, not empty.
            Assert.Equal("03", r2[1]["tipo"].InnerText);
            Assert.Equal(" ", r2[1]["tiporicovero"].InnerText);
        }
    }
}
