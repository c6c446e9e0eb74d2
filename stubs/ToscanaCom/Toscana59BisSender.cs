// Stand-in for the Tuscany 59-bis sender plug-in: keeps what it is sent.
using System.Collections.Generic;
using Beans;
using LACN;
using Millennium.Millewin.Contract;

namespace ToscanaCom
{
    public class Toscana59BisSender : I59BisSender
    {
        public static List<KeyValuePair<User, List<Assistito59Bis>>> Sent { get; } = new List<KeyValuePair<User, List<Assistito59Bis>>>();

        public void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin)
        {
            Sent.Add(new KeyValuePair<User, List<Assistito59Bis>>(User, assistiti));
        }
    }
}
