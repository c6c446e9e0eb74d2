using System;
using System.Collections.Generic;

namespace LACN
{
    /// <summary>
    /// The outcome the national service gives for a prescription or an upload.
    /// </summary>
    public class EsitoRicetta
    {
        public string Ricetta { get; set; }

        public DateTime DataAccoglienza { get; set; }

        public string ProtocolloSac { get; set; }

        public List<ErroreEsito> Errori { get; } = new List<ErroreEsito>();
    }

    /// <summary>
    /// One error or state of an outcome.
    /// </summary>
    public class ErroreEsito
    {
        public string Codice { get; set; }

        public string Descrizione { get; set; }
    }
}
