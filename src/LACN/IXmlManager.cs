/*
 * Contract for building an XML document from a user, a date range and patients, and for listing
 * required PPIP codes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Beans;

namespace LACN
{
    public interface IXmlManager
    {
        XmlDocument CreateXml(User user, DateTime inizioTappa, DateTime fineTappa, List<Assistito59Bis> assistiti);
        List<string> RequiredPpip();
    }
}
