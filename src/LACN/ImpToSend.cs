using Beans;

namespace LACN
{
    /// <summary>
    /// A prescription going into one upload, with its barcode, whether that barcode must be
    /// stored, and whether the service discarded it.
    /// </summary>
    public class ImpToSend
    {
        public Impegnativa Impegnativa { get; set; }

        public Barcode Barcode { get; set; }

        public bool MustSaveBarcode { get; set; }

        public bool Scartata { get; set; }
    }
}
