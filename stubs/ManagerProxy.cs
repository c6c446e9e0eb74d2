// Stand-in for the host's service locator (DAO.Millewin.ManagerProxy) and its managers: debug
// messages and forced exchange files, debug logs written as real files, certificates from files and
// from the X509 store, properties, and stylesheets. Files live under ManagerProxy.Folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DAO.Millewin
{
    public class ManagerProxy
    {
        private static readonly ManagerProxy Instance = new ManagerProxy();

        /// <summary>Where the debug files and the forced exchange files are.</summary>
        public static string Folder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MilleDebug");

        public static ManagerProxy getInstance() => Instance;

        public DebugMessageManager DebugMessageManager { get; } = new DebugMessageManager();
        public DebugLogManager DebugLogManager { get; } = new DebugLogManager();
        public CertManager CertManager { get; } = new CertManager();
        public PropertiesManager PropertiesManager { get; } = new PropertiesManager();
        public XsltManager XsltManager { get; } = new XsltManager();
        public System.Xml.XmlResolver XmlResolver { get; } = new System.Xml.XmlUrlResolver();

        internal static string PathOf(string relative)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative.Replace('\\', Path.DirectorySeparatorChar));
        }
    }

    public class DebugMessageManager
    {
        /// <summary>Whether the gate's comparison logging is on; the host's debug settings set it.</summary>
        public static bool GateLogging { get; set; }

        /// <summary>The answer the person gives to the warning; the host's dialog stands here.</summary>
        public static bool ConfirmExit { get; set; } = true;

        public static List<string> Messages { get; } = new List<string>();

        /// <summary>The content of Folder/Forced/area/name when that file is present, or null.</summary>
        public string GetForcedExchangeFile(string area, string name, bool isResponse, int level)
        {
            string path = Path.Combine(ManagerProxy.Folder, "Forced", area, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public bool IsGateLogging() => GateLogging;

        public void MsgDbg(string title, string text, Eu.Teltaza.MilleCommons.Beans.LogLevel level)
        {
            lock (Messages) Messages.Add(title + ": " + text);
        }

        public bool ShowWarningAndAskConfirmationToExit(string message, string detail, string title, bool topMost)
        {
            lock (Messages) Messages.Add(message);
            return ConfirmExit;
        }
    }

    public class DebugLogManager
    {
        private static void Write(string folder, string name, string content)
        {
            string dir = Path.Combine(ManagerProxy.Folder, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), content ?? string.Empty, Encoding.UTF8);
        }

        public void LogRequest(string xml, string area, string name, string ext = ".xml", bool forced = false)
        {
            Write(Path.Combine("Log", area), name + "_request" + ext, xml);
        }

        public void LogResponse(string xml, string area, string name, string ext = ".xml", bool forced = false)
        {
            Write(Path.Combine("Log", area), name + "_response" + ext, xml);
        }

        public void LogFile(string content, string name, bool forced = false)
        {
            Write("Log", name, content);
        }

        public void LogFileForced(string content, string name, bool forced)
        {
            Write("Log", name, content);
        }
    }

    public class CertManager
    {
        /// <summary>The certificate of the file at the given path beside the executable.</summary>
        public X509Certificate2 getResourceForNation(string path)
        {
            return new X509Certificate2(ManagerProxy.PathOf(path));
        }

        /// <summary>The current user's certificate with that serial number, or null.</summary>
        public X509Certificate2 getResourceFromStore(string serialNumber, bool validOnly = false)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, validOnly);
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }

    public class PropertiesManager
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        /// <summary>Sets a property; a null region sets the national value.</summary>
        public static void Set(string section, string key, string region, string value)
        {
            lock (Values) Values[section + "|" + key + "|" + region] = value;
        }

        /// <summary>The region's value, else the national one, else empty.</summary>
        public string getResourceForRegion(string section, string key, string region)
        {
            lock (Values)
            {
                if (Values.TryGetValue(section + "|" + key + "|" + region, out string v)) return v;
                return Values.TryGetValue(section + "|" + key + "|", out v) ? v : string.Empty;
            }
        }

        public object getResourceForNation(string section, string key)
        {
            return getResourceForRegion(section, key, null);
        }
    }

    public class XsltManager
    {
        /// <summary>The stylesheet of that name in the XSLT folder beside the executable.</summary>
        public string getResource(string name)
        {
            return File.ReadAllText(ManagerProxy.PathOf(Path.Combine("XSLT", name)));
        }
    }
}

namespace DAO.Millewin
{
    /// <summary>
    /// Turns the national service's refusals into the host's exception with a message for the
    /// person; any other exception is left to the caller.
    /// </summary>
    public static class MefErrorMessage
    {
        public static void ManageExceptionMessage(Exception ex)
        {
            string text = (ex.Message ?? "").ToLower();
            if (text.Contains("rejected by policy") || text.Contains("credenziali invalide") || text.Contains("nome utente non può essere vuoto"))
                throw new Beans.ePrescriptionException(Beans.ePrescriptionErrorType.CredenzialiNonValide, "Credenziali non valide: " + ex.Message, ex);
            if (text.Contains("pincode"))
                throw new Beans.ePrescriptionException(Beans.ePrescriptionErrorType.CredenzialiNonValide, "Pincode non valido: " + ex.Message, ex);
            if (text.Contains("password scaduta"))
                throw new Beans.ePrescriptionException(Beans.ePrescriptionErrorType.PasswordScaduta, "Password scaduta: " + ex.Message, ex);
        }
    }
}

namespace Eu.Teltaza.MilleCommons.Beans
{
    public enum LogLevel { Mw, Debug, Error }
}
