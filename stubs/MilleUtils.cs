// Stand-in for the host's common utilities (Eu.Dedalus.MilleCommons.Utility and
// Eu.Teltaza.MilleCommons.Utility MilleUtils): RSA encryption for the national service, XSLT
// transforms, XML serialization and cleaning.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace Eu.Dedalus.MilleCommons.Utility
{
    public static class MilleUtils
    {
        /// <summary>Encrypts the UTF-8 text with the key (PKCS#1 v1.5) and returns it as Base64.</summary>
        public static string EncryptBase64(RSACryptoServiceProvider key, string plain)
        {
            return Convert.ToBase64String(key.Encrypt(Encoding.UTF8.GetBytes(plain ?? string.Empty), false));
        }

        /// <summary>Applies the stylesheet to the XML text and returns the result.</summary>
        public static string TransformXml(string xml, string xslt, XmlResolver resolver)
        {
            var transform = new XslCompiledTransform();
            using (var xr = XmlReader.Create(new StringReader(xslt)))
                transform.Load(xr, XsltSettings.Default, resolver);
            using (var input = XmlReader.Create(new StringReader(xml)))
            using (var sw = new StringWriter())
            {
                using (var xw = XmlWriter.Create(sw, transform.OutputSettings))
                    transform.Transform(input, null, xw, resolver);
                return sw.ToString();
            }
        }
    }
}

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class MilleUtils
    {
        public static string EncryptBase64(RSACryptoServiceProvider key, string plain)
        {
            return Eu.Dedalus.MilleCommons.Utility.MilleUtils.EncryptBase64(key, plain);
        }

        public static string Serialize(object value)
        {
            using (var sw = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(sw, value);
                return sw.ToString();
            }
        }

        /// <summary>Drops the characters that XML 1.0 does not allow.</summary>
        public static string RemoveXmlInvalidChar(string text)
        {
            if (text == null) return null;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                if (XmlConvert.IsXmlChar(c)) sb.Append(c);
            return sb.ToString();
        }
    }
}
