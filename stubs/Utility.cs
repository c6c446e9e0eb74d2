// Stand-in for the host's Utility library (namespace Utility): registry access on the real
// Microsoft.Win32 registry, a reversible cipher keyed by the doctor's code, small string helpers
// and the top-most message box.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using MilleBridge.Queue;

namespace Utility
{
    public static class Tools
    {
        public static RegistryKey HKLM()
        {
            return Registry.LocalMachine;
        }

        /// <summary>Reads a value as text; empty when the key or the value is not there.</summary>
        public static string RegistryGet(RegistryKey hive, string keyPath, string valueName)
        {
            using (RegistryKey key = hive.OpenSubKey(keyPath))
            {
                object value = key?.GetValue(valueName);
                return value == null ? string.Empty : value.ToString();
            }
        }

        public static void RegistrySet(RegistryKey hive, string keyPath, string valueName, string value)
        {
            using (RegistryKey key = hive.CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value ?? string.Empty);
            }
        }

        public static void SaveXml(string xml, string path, bool indent)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            using (var w = System.Xml.XmlWriter.Create(path, new System.Xml.XmlWriterSettings { Indent = indent }))
                doc.Save(w);
        }

        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Shifts each letter or digit of text by the matching character of key over the 36
        /// upper-case letters and digits; any other character is kept. Decipher reverses it.
        /// </summary>
        public static string Encipher(string text, string key)
        {
            return Shift(text, key, 1);
        }

        public static string Decipher(string text, string key)
        {
            return Shift(text, key, -1);
        }

        private static string Shift(string text, string key, int direction)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A key is needed", nameof(key));
            key = key.ToUpperInvariant();
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int pos = Alphabet.IndexOf(char.ToUpperInvariant(text[i]));
                int k = Alphabet.IndexOf(key[i % key.Length]);
                if (pos < 0 || k < 0)
                {
                    sb.Append(text[i]);
                    continue;
                }
                sb.Append(Alphabet[((pos + direction * k) % 36 + 36) % 36]);
            }
            return sb.ToString();
        }
    }

    public static class GenericUtils
    {
        /// <summary>The host's database connection string; the stand-in host sets it.</summary>
        public static string ConnectionString { get; set; } = "Data Source=queue.db3";

        public static int StrToInt(string text, int defaultValue)
        {
            return int.TryParse(text, out int value) ? value : defaultValue;
        }

        /// <summary>The RSA public key of the certificate file at the path.</summary>
        public static System.Security.Cryptography.RSACryptoServiceProvider GetCryptoProvider(string certificatePath)
        {
            return (System.Security.Cryptography.RSACryptoServiceProvider)new System.Security.Cryptography.X509Certificates.X509Certificate2(certificatePath).PublicKey.Key;
        }

        public static bool IsNumeric(string text)
        {
            return double.TryParse(text, out _);
        }

        /// <summary>Reads the host's yes/no option text ("S"/"N", "Y"/"N", "1"/"0", true/false).</summary>
        public static bool StrToYesNo(string text, bool defaultValue)
        {
            switch ((text ?? "").Trim().ToUpperInvariant())
            {
                case "S": case "SI": case "Y": case "YES": case "1": case "TRUE": return true;
                case "N": case "NO": case "0": case "FALSE": return false;
                default: return defaultValue;
            }
        }

        public static string MilleDbCnnString()
        {
            return ConnectionString;
        }

        /// <summary>Reads the "Data Source" of a "key=value;..." connection string.</summary>
        public static DBConnectionParams GetParamsFromMillePs_dsn(string connectionString)
        {
            var result = new DBConnectionParams();
            foreach (string part in connectionString.Split(';'))
            {
                string[] kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    result.DataSource = kv[1].Trim();
            }
            return result;
        }

        public static byte[] EncodeAsBinary(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }
    }

    /// <summary>The host's hexadecimal form of ids: each UTF-8 byte as two upper-case hex digits.</summary>
    public static class StringExtensions
    {
        public static string StringToHex(this string s)
        {
            return BitConverter.ToString(Encoding.UTF8.GetBytes(s ?? string.Empty)).Replace("-", string.Empty);
        }

        public static string esa2string(this string s)
        {
            var bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>The Italian fiscal code check: sixteen characters in the code's pattern and the right check letter.</summary>
    public static class CodiceFiscaleUtils
    {
        private static readonly int[] OddValues = { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 };

        public static bool Check(string cf)
        {
            if (cf == null) return false;
            cf = cf.ToUpperInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(cf, "^[A-Z]{6}[0-9LMNPQRSTUV]{2}[A-Z][0-9LMNPQRSTUV]{2}[A-Z][0-9LMNPQRSTUV]{3}[A-Z]$")) return false;
            int sum = 0;
            for (int i = 0; i < 15; i++)
            {
                char c = cf[i];
                int index = char.IsDigit(c) ? c - '0' : c - 'A';
                sum += i % 2 == 0 ? OddValues[index] : index;
            }
            return cf[15] == (char)('A' + sum % 26);
        }
    }

    /// <summary>The host's message box kept above every window; the stand-in writes the text to the trace.</summary>
    public static class TopMostMessageBox
    {
        public static void Show(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
