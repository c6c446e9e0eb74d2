// Stand-in for the Friuli Venezia Giulia 59-bis sender plug-in: keeps what it is sent and returns
// its outcome text.
using System;
using System.Collections.Generic;
using Beans;
using LACN;
using Millennium.Millewin.Contract;

namespace SarFVG
{
    public class Servizi : I59BisFVGSender
    {
        public static List<Tuple<User, List<Assistito59Bis>, DateTime, DateTime>> Sent { get; } = new List<Tuple<User, List<Assistito59Bis>, DateTime, DateTime>>();

        public string InvioFlussi59Bis(List<Assistito59Bis> assistiti, User User, IMillewin Millewin, DateTime DataDa, DateTime DataA)
        {
            Sent.Add(Tuple.Create(User, assistiti, DataDa, DataA));
            return "Inviati " + assistiti.Count + " assistiti del medico " + User.CodiceFiscale
                + " per il periodo " + DataDa.ToString("dd/MM/yyyy") + " - " + DataA.ToString("dd/MM/yyyy");
        }
    }
}
