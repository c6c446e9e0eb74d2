namespace LACN
{
    /// <summary>
    /// The two barcodes of a prescription.
    /// </summary>
    public class Barcode
    {
        public string Bar1 { get; set; }

        public string Bar2 { get; set; }
    }
}
