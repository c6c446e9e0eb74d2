using System.Collections.Generic;
using Millennium.Millewin.Contract;
using Beans;

namespace LACN
{
    /// <summary>
    /// Sends the 59-bis patient list as the given user.
    /// </summary>
    public interface I59BisSender
    {
        void send(List<Assistito59Bis> assistiti, User User, IMillewin Millewin);
    }
}
