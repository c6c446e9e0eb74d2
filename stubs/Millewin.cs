// Stand-in for the host program's contract (Millennium.Millewin.Contract): the interface through
// which LACN reaches the host's records.
using System;
using System.Collections.Generic;
using Beans;

namespace Millennium.Millewin.Contract
{
    public interface IMillewin
    {
        User User { get; }
    }
}
