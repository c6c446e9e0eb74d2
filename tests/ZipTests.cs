/*
 * Tests the Zip helper's ways of packing data: a file on disk, a single stream, and a list of PDF
 * tokens. Each is packed with and without a password, and the results are read back with
 * SharpZipLib and iTextSharp. xUnit creates a new instance for each test, so each test gets its
 * own temporary directory. The constructor creates it, and Dispose deletes it with all its
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Beans;
using ICSharpCode.SharpZipLib.Zip;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace LACN.Tests
{
    public class ZipTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format adds 32 hex digits without dashes, so concurrent tests never
        /// share a directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "lacn-zip-" + Guid.NewGuid().ToString("N"));

        public ZipTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Opens the archive and reads one entry as text. The password stays null for plain
        /// entries, and a wrong one makes the read throw. The ZipFile is disposed before the text
        /// is returned.
        /// </summary>
        private static string ReadEntry(string zipPath, string entry, string password = null)
        {
            using (var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipPath))
            {
                zf.Password = password;
                using (var r = new StreamReader(zf.GetInputStream(zf.GetEntry(entry))))
                    return r.ReadToEnd();
            }
        }

        [Fact]
        public void ZipsAFileWithAndWithoutPassword()
        {
            string file = Path.Combine(dir, "report.xml");
            File.WriteAllText(file, "<records/>");
            // Two files sit next to the report, one with a similar name. The count of 1 shows that
            // only the given file is packed, under its bare file name.
            File.WriteAllText(Path.Combine(dir, "other.txt"), "not packed");
            File.WriteAllText(Path.Combine(dir, "old-report.xml"), "not packed either");
            string zip = Path.Combine(dir, "out.zip");
            Zip.ZipFile(file, zip, false);
            Assert.Equal("<records/>", ReadEntry(zip, "report.xml"));
            using (var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip))
                Assert.Equal(1, zf.Count);

            // Writing to the same path again replaces the archive, so it still holds one entry,
            // now encrypted.
            Zip.ZipFile(file, zip, "secret");
            using (var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip))
                Assert.True(zf.GetEntry("report.xml").IsCrypted && zf.Count == 1);
            Assert.Equal("<records/>", ReadEntry(zip, "report.xml", "secret"));
        }

        [Fact]
        public void ZipsAStreamWithAndWithoutPassword()
        {
            var input = new MemoryStream(Encoding.UTF8.GetBytes("payload"));
            using (MemoryStream plain = Zip.ZipMemoryStream(input, "data.txt"))
            {
                string path = Path.Combine(dir, "plain.zip");
                File.WriteAllBytes(path, plain.ToArray());
                Assert.Equal("payload", ReadEntry(path, "data.txt"));
            }
            // Rewinds the input so the second call packs the payload from its start.
            input.Position = 0;
            string enc = Path.Combine(dir, "enc.zip");
            Zip.ZipFile(input, "data.txt", enc, "pw");
            Assert.Equal("payload", ReadEntry(enc, "data.txt", "pw"));
            // Any exception type is accepted, because only the fact that the wrong password is
            // rejected matters.
            Assert.ThrowsAny<Exception>(() => ReadEntry(enc, "data.txt", "wrong"));
        }

        /// <summary>
        /// Closing the Document also closes the MemoryStream underneath. ToArray still works on a
        /// closed MemoryStream, so the bytes are copied into a new stream positioned at zero.
        /// </summary>
        private static MemoryStream Pdf(string text)
        {
            var ms = new MemoryStream();
            var doc = new Document();
            PdfWriter.GetInstance(doc, ms);
            doc.Open();
            doc.Add(new Paragraph(text));
            doc.Close();
            return new MemoryStream(ms.ToArray());
        }

        [Fact]
        public void EncryptsPdfsIntoAZip()
        {
            var tokens = new List<PromemeoriaMailToken>
            {
                new PromemeoriaMailToken { Entry = "a.pdf", PromemmoriaStream = Pdf("uno") },
                new PromemeoriaMailToken { Entry = "b.pdf", PromemmoriaStream = Pdf("due") }
            };
            string path = Path.Combine(dir, "pdfs.zip");
            using (MemoryStream zipped = Zip.ZipMemoryStream(tokens, "pin"))
                File.WriteAllBytes(path, zipped.ToArray());
            using (var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(path))
            {
                Assert.Equal(2, zf.Count);
                var ms = new MemoryStream();
                zf.GetInputStream(zf.GetEntry("b.pdf")).CopyTo(ms);
                // The entry is read without a zip password, but the PDF inside is encrypted with
                // "pin": opening it with no password throws BadPasswordException, and opening it
                // with "pin" succeeds.
                Assert.Throws<BadPasswordException>(() => new PdfReader(ms.ToArray()));
                var reader = new PdfReader(ms.ToArray(), Encoding.ASCII.GetBytes("pin"));
                Assert.True(reader.IsEncrypted());
            }
            // EncriptMemoryStream encrypts a single PDF with the given password, without packing
            // it into a zip.
            MemoryStream one = Zip.EncriptMemoryStream(Pdf("tre"), "x");
            Assert.True(new PdfReader(one.ToArray(), Encoding.ASCII.GetBytes("x")).IsEncrypted());
        }
    }
}
