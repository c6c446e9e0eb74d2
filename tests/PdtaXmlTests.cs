/*
 * Builds patient PDTA records, passes them with a doctor and an end date to the two XML writers,
 * and checks the resulting document through XPath. The assertions cover the header period, number
 * and date formats, the child elements of each pathway, and a patient that has no data. Patient,
 * Doctor and Text come from TestData.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Beans;
using Xunit;
using static LACN.Tests.TestData;

namespace LACN.Tests
{
    public class PdtaXmlTests
    {
        [Fact]
        public void Bassano103PdtaWritesHeaderValuesAndLists()
        {
            var pdta = new PDTA3
            {
                Bmi = "24.7",
                DateBmi = new DateTime(2024, 2, 1),
                RegAbitudineFumo = true,
                TaoNaoList = new List<TaoPdta>
                {
                    new TaoPdta
                    {
                        CodiceTao = "427.31",
                        DateDiagnosiTao = new DateTime(2020, 5, 4),
                        CoperturaTerapeuticaB01AF02 = new Dictionary<string, int> { { "012345678", 3 } }
                    }
                },
                DiabetePdtaList = new List<DiabetePDTA> { new DiabetePDTA { RegICDIXdiabete = "250.00", DataDiagnosi = new DateTime(2019, 1, 2) } }
            };
            // Each patient maps to its PDTA object, which the writer places under
            // /records/medico/assistito/PDTA.
            var patients = new Dictionary<Assistito59Bis, PDTA3> { { Patient(), pdta } };
            XmlDocument doc = new XmlManager103_pdta().CreateXml(Doctor("103"), new DateTime(2024, 3, 31), patients);
            // The period start is fixed at 20150101 whatever the end date, and the end date is
            // written as yyyyMMdd.
            Assert.Equal("20150101", Text(doc, "/records/periodo/datainizio"));
            Assert.Equal("20240331", Text(doc, "/records/periodo/datafine"));
            XmlNode p = doc.SelectSingleNode("/records/medico/assistito/PDTA");
            // Decimals are written with a comma, so 24.7 becomes 24,7. Dates are written as
            // yyyyMMdd.
            Assert.Equal("24,7", p["bmi"].InnerText);
            Assert.Equal("20240201", p["dataultimaregbmi"].InnerText);
            XmlNode tao = p.SelectSingleNode("TAOpdta");
            Assert.Equal("427.31", tao["regICDIX_TAONAO"].InnerText);
            Assert.Equal("20200504", tao["datadiagnosiICDIX_TAONAO"].InnerText);
            // Each TAO entry yields one regICDIX_TAONAO element, and the keys of the B01AF02
            // coverage map appear inside its TAOpdta node.
            Assert.Single(tao.SelectNodes("regICDIX_TAONAO"));
            Assert.Contains("012345678", tao.InnerXml);
            Assert.NotNull(p.SelectSingleNode("diabetepdta"));
        }

        [Fact]
        public void Elroria115PdtaWritesEveryPathway()
        {
            var pdta = new PDTA15
            {
                Bmi = "30",
                TaoList = new List<TaoPdta> { new TaoPdta { CodiceTao = "V58.61", RegINR = "2.5", DateINR = new DateTime(2024, 1, 3) } },
                DiabeteList = new List<DiabetePDTA15> { new DiabetePDTA15 { RegICDIXdiabete = "250.0" } },
                BpcoList = new List<BPCOpdta15> { new BPCOpdta15 { RegICDIXbpco = "496" } },
                ScompensoList = new List<SCOMPpdta> { new SCOMPpdta { RegICDIX_SCOMP = "428.0" } }
            };
            var p = Patient();
            // The second patient has a null PDTA and is left out, so only one assistito element is
            // expected.
            var patients = new Dictionary<Assistito59Bis, PDTA15> { { p, pdta }, { Patient("XXXYYY80A01H501Z", "P2"), null } };
            XmlDocument doc = new XmlManager115_pdta().CreateXml(Doctor("115"), new DateTime(2024, 3, 31), patients);
            XmlNodeList pts = doc.SelectNodes("/records/medico/assistito");
            Assert.Single(pts);
            Assert.Equal("F", pts[0]["sesso"].InnerText);
            XmlNode tao = pts[0].SelectSingleNode(".//TAOpdta");
            Assert.Equal("2,5", tao["regINR"].InnerText);
            // The diabetes code 250.0 is written as 250.00.
            Assert.Equal("250.00", pts[0].SelectSingleNode(".//diabetepdta/regICDIX_diabete").InnerText);
            Assert.Contains("496", pts[0].InnerXml);
            Assert.Contains("428.0", pts[0].InnerXml);
        }
    }
}
