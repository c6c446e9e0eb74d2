using System;
using System.Collections.Generic;
using Millennium.Millewin.Contract;
using Beans;

namespace LACN
{
    /// <summary>
    /// Sends the 59-bis patient list for the period from DataDa to DataA, as the given user, and
    /// returns the outcome.
    /// </summary>
    public interface I59BisFVGSender
    {
        string InvioFlussi59Bis(List<Assistito59Bis> assistiti, User User, IMillewin Millewin, DateTime DataDa, DateTime DataA);
    }
}
