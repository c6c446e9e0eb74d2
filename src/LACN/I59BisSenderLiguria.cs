/*
 * Declares one send operation over a list of Assistito59Bis records, given the user, the Millewin
 * instance and the DataDa to DataA date range.
 */
using System;
using System.Collections.Generic;
using Millennium.Millewin.Contract;
using Beans;
using Millennium.Security;
using Utility;
using System.Security.Cryptography.X509Certificates;
using Millennium.Security.SmartcardLibrary;

namespace LACN
{
    public interface I59BisSenderLiguria
    {
        void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin, DateTime DataDa, DateTime DataA);
    }
}
