/*
 * Holds one referral together with its barcode and two boolean flags. It has no behaviour, so
 * callers set and read each property directly.
 */
namespace ReferralModel
{
    internal class ReferralRecord
    {
        public Beans.Impegnativa Referral
        {
            get;
            set;
        }

        public LACN.Barcode Barcode
        {
            get;
            set;
        }

        public bool Pa
        {
            get;
            set;
        }

        public bool IsArchived
        {
            get;
            set;
        }
    }
}
