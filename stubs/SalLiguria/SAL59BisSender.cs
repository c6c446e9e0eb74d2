// Stand-in for the Liguria 59-bis sender plug-in: keeps what it is sent and the period.
using System;
using System.Collections.Generic;
using Beans;
using LACN;
using Millennium.Millewin.Contract;

namespace SalLiguria
{
    public class SAL59BisSender : I59BisSenderLiguria
    {
        public static List<Tuple<User, List<Assistito59Bis>, DateTime, DateTime>> Sent { get; } = new List<Tuple<User, List<Assistito59Bis>, DateTime, DateTime>>();

        public void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin, DateTime DataDa, DateTime DataA)
        {
            Sent.Add(Tuple.Create(User, assistiti, DataDa, DataA));
        }
    }
}
