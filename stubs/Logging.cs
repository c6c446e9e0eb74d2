// Stand-in for the host's logging library (Millennium.Log): AddToLogger creates a named log4net
// repository configured from the given file; LoggerObject is the record the request and response
// loggers write.
using System.IO;
using log4net;
using log4net.Config;

namespace Millennium.Log
{
    public static class LoggerManager
    {
        public static void AddToLogger(string repository, FileInfo config)
        {
            log4net.Repository.ILoggerRepository repo;
            try
            {
                repo = log4net.LogManager.GetRepository(repository);
            }
            catch (log4net.Core.LogException)
            {
                repo = log4net.LogManager.CreateRepository(repository);
            }
            if (config.Exists) XmlConfigurator.Configure(repo, config);
        }
    }

    public class LoggerObject
    {
        public LoggerObject(string text, string codiceFiscale, string codiceRegione)
        {
            Text = text;
            CodiceFiscale = codiceFiscale;
            CodiceRegione = codiceRegione;
        }
        public string Text { get; }
        public string CodiceFiscale { get; }
        public string CodiceRegione { get; }
        public override string ToString() => "[" + CodiceRegione + "|" + CodiceFiscale + "] " + Text;
    }
}
