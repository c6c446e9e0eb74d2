using System;
using Beans;

namespace LACN
{
    /// <summary>
    /// A prescription as the send screen lists it: ids in the host's hexadecimal form, the
    /// patient's fiscal code, the barcodes and the protocol of an earlier send.
    /// </summary>
    public class ImpegnativaMef
    {
        public string Id { get; set; }

        public string IdPaziente { get; set; }

        public string CfPaziente { get; set; }

        public DateTime Data { get; set; }

        public string Bar1 { get; set; }

        public string Bar2 { get; set; }

        public string Protocollo { get; set; }

        public Impegnativa Impegnativa { get; set; }
    }
}
