using Eu.Dedalus.MilleCommons.Utility;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LACN
{
    /// <summary>
    /// Builds the extraction document for one doctor, a period and its patients.
    /// </summary>
    public interface IXmlManager
    {
        XmlDocument CreateXml(Beans.User u, DateTime start, DateTime end, List<Beans.Assistito59Bis> assistiti);
    }
}
