/*
 * Builds the sample doctor and patient beans that the layout tests pass to an XML manager. It runs
 * a manager over a fixed March 2024 period and reads single values back by XPath. The tests change
 * these objects after creating them, so each call returns new instances.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Beans;
using Sesso = Eu.Dedalus.MilleCommons.Beans.Sesso;

namespace LACN.Tests
{
    /// <summary>Doctors, patients and activities that the tests hand to the library.</summary>
    internal static class TestData
    {
        /// <summary>
        /// Region and ASL stay separate because the expected codiceasl joins them: the default
        /// region "050" with asl "101" gives "050101". CodiceRegionale "1234" is what the layouts
        /// pad to six characters.
        /// </summary>
        public static User Doctor(string asl = "118", string regione = "050")
        {
            return new User
            {
                IdMw = new IdMwUser("MED1"),
                CodiceRegione = regione,
                CodiceAsl = asl,
                CodiceRegionale = "1234",
                CodiceFiscale = "RSSMRA70A01H501U",
                Cognome = "ROSSI",
                Nome = "MARIO"
            };
        }

        public static Assistito59Bis Patient(string cf = "BNCLRA80A41L736X", string id = "P1")
        {
            // The patient gets one admission, one visit and one PPIP, all dated in March 2024.
            // This gives each layout one activity of each kind to write.
            var a = new Assistito59Bis
            {
                IdMw = new IdMwPatient(id),
                CodiceFiscale = cf,
                Cognome = "BIANCHI",
                Nome = "LAURA",
                Sesso = Sesso.Femmina,
                DataNascita = new DateTime(1980, 1, 1),
                ComuneNascita = "VENEZIA",
                ComuneNascitaCodiceCatastale = "L736",
                ComuneNascitaCodiceIstat = "27042"
            };
            a.Ricoveri.Add(new Ricovero
            {
                DataEffettuazione = new DateTime(2024, 3, 5),
                Tipo = TipoRicovero.Urgenza,
                Motivo = new MotivoRicovero { Ipotesi = "polmonite", CodiceICD9 = "486" }
            });
            a.Visite.Add(new Visita { DataEffettuazione = new DateTime(2024, 3, 6), Tipologia = Tipologia.V002 });
            a.Ppips.Add(new PPIP { DataEffettuazione = new DateTime(2024, 3, 7), Codice = "0000001", Descrizione = "vaccino" });
            return a;
        }

        /// <summary>
        /// The period always runs from midnight on 1 March to midnight on 31 March 2024. The
        /// patients array is copied into a new list, and with no patients the list is empty.
        /// </summary>
        public static XmlDocument Build(IXmlManager m, User u, params Assistito59Bis[] patients)
        {
            return m.CreateXml(u, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), new List<Assistito59Bis>(patients));
        }

        /// <summary>
        /// Returns null when the XPath matches nothing, so an Assert.Equal on a missing element
        /// fails instead of throwing NullReferenceException.
        /// </summary>
        public static string Text(XmlDocument doc, string xpath)
        {
            return doc.SelectSingleNode(xpath)?.InnerText;
        }
    }
}
