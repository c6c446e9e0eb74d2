// Stand-in for the host's queue library (Beans.Commons queue beans, MilleBridge.Queue's
// QueueConsumerDao and the connection parameters): the queue keeps each entry in memory per
// database, so what LACN queued can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Beans;

namespace Beans.Commons
{
    public class QueueParameter
    {
        public QueueParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; }
        public string Value { get; }
    }

    public class QueueEntry
    {
        public string ProjectName { get; set; }
        public string Status { get; set; }
        public string DataSend { get; set; }
        public string Data { get; set; }
        public IdMwUser UserIdMw { get; set; }
    }

    public static class QueueParameterExtensions
    {
        /// <summary>Encodes the list as name:value pairs joined by '&amp;', each part Base64 of its UTF-8 text.</summary>
        public static string EncodeParameters(this List<QueueParameter> parameters)
        {
            return string.Join("&", parameters.Select(p => B64(p.Name) + ":" + B64(p.Value)));
        }

        public static List<QueueParameter> DecodeParameters(string encoded)
        {
            return encoded.Split('&').Select(pair => pair.Split(':'))
                .Select(kv => new QueueParameter(Text(kv[0]), Text(kv[1]))).ToList();
        }

        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? string.Empty));
        private static string Text(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }
}

namespace MilleBridge.Queue
{
    public class DBConnectionParams
    {
        public string DataSource { get; set; }
    }

    public class QueueConsumerDao : IDisposable
    {
        private static readonly Dictionary<string, List<Beans.Commons.QueueEntry>> Databases = new Dictionary<string, List<Beans.Commons.QueueEntry>>();
        private readonly string database;

        public QueueConsumerDao(DBConnectionParams parameters)
        {
            if (string.IsNullOrEmpty(parameters?.DataSource)) throw new ArgumentException("No queue database");
            database = parameters.DataSource;
        }

        public void Create(Beans.Commons.QueueEntry entry)
        {
            lock (Databases)
            {
                if (!Databases.TryGetValue(database, out var list)) Databases[database] = list = new List<Beans.Commons.QueueEntry>();
                list.Add(entry);
            }
        }

        /// <summary>The entries kept in a queue database.</summary>
        public static List<Beans.Commons.QueueEntry> Entries(string dataSource)
        {
            lock (Databases)
                return Databases.TryGetValue(dataSource, out var list) ? new List<Beans.Commons.QueueEntry>(list) : new List<Beans.Commons.QueueEntry>();
        }

        public void Dispose() { }
    }
}
