/*
 * A plain data holder pairing a Beans.Impegnativa with a Barcode and two settable flags, Printed
 * and Dispatched.
 */
using System;
using LACN;

namespace ImpegnativaModels
{
    internal class ReferralRecord
    {
        public Beans.Impegnativa Impegnativa { get; set; }

        public Barcode Barcode { get; set; }

        public Boolean Printed { get; set; }

        public Boolean Dispatched { get; set; }
    }
}
