/*
 * Builds zip archives and password-protected PDFs, either on disk through SharpZipLib's FastZip or
 * in memory through ZipOutputStream. The file-based ZipFile overloads delete any archive already
 * at the target path and pack one named file from its directory. The stream-based overload builds
 * the archive with ZipMemoryStream and writes it to disk. The in-memory methods return an open,
 * rewound MemoryStream that the caller owns, and the PDF paths encrypt each document with
 * iTextSharp, using one password as both user and owner password.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Beans;
using iTextSharp.text.pdf;


namespace LACN
{
    public class Zip
    {
        /// <summary>
        /// Creates a zip package containing the specified file
        /// </summary>
        /// <param name="Filename">The full path to the file to include in the package,</param>
        /// <param name="Zipfilename">The filename to give the Zip package</param>
        /// <param name="Zip64">true if creating a Zip64 archive for huge files (>2Gb)</param>
        public static void ZipFile(string Filename, string Zipfilename, bool Zip64)
        {
            // Removed first so the result holds only the newly packed file.
            if (File.Exists(Zipfilename))
            {
                File.Delete(Zipfilename);
            }

            string dirpath = Path.GetDirectoryName(Filename);
            string file = Path.GetFileName(Filename);
            FastZip fz = new FastZip();
            // Zip64 is forced on or off rather than left to the library's dynamic setting, so the
            // archive format follows the caller's flag.
            if (Zip64)
            {
                fz.UseZip64 = UseZip64.On;
            }
            else
            {
                fz.UseZip64 = UseZip64.Off;
            }
            // FastZip's name filter is a regular expression tried on each full path, so the file
            // name is escaped and anchored: only that file is packed, with recursion off.
            fz.CreateZip(Zipfilename, dirpath, false, @"(^|[\\/])" + Regex.Escape(file) + "$");
        }

        public static void ZipFile(string filename, string zipfilename, string password)
        {
            if (File.Exists(zipfilename))
            {
                File.Delete(zipfilename);
            }

            string dirpath = Path.GetDirectoryName(filename);
            string file = Path.GetFileName(filename);

            FastZip fz = new FastZip();
            // Setting a password makes FastZip encrypt the entry; Zip64 stays at the library
            // default here.
            fz.Password = password;
            fz.CreateZip(zipfilename, dirpath, false, @"(^|[\\/])" + Regex.Escape(file) + "$");
        }
        public static void ZipFile(MemoryStream memStreamIn, string FileToZipName, string zipfilename, string password)
        {
            if (File.Exists(zipfilename))
            {
                File.Delete(zipfilename);
            }

            string dirpath = Path.GetDirectoryName(zipfilename);
            string file = Path.GetFileName(zipfilename);

            // The archive is built entirely in memory, then written in one call to the path just
            // cleared.
            using (var zipMemoryStream = ZipMemoryStream(memStreamIn, FileToZipName, password))
            {
                File.WriteAllBytes(zipfilename, zipMemoryStream.ToArray());
            }
        }

        public static MemoryStream ZipMemoryStream(MemoryStream memStreamIn, string zipEntryName)
        {
            // A null password leaves the archive unencrypted, as does an empty one in the
            // three-argument overload.
            return ZipMemoryStream(memStreamIn, zipEntryName, null);
        }

        public static MemoryStream ZipMemoryStream(MemoryStream memStreamIn, string zipEntryName, string password)
        {
            var memStreamOut = new MemoryStream();

            using (var zip = new ZipOutputStream(memStreamOut))
            {
                zip.SetLevel(3); // Compression level 3

                if (!string.IsNullOrEmpty(password))
                {
                    zip.Password = password;
                }

                var zEntry = new ZipEntry(zipEntryName);
                zEntry.DateTime = DateTime.Now;
                // Size is the input's full Length, but the copy below starts at memStreamIn's
                // current position, so callers should rewind the input first.
                zEntry.Size = memStreamIn.Length;

                zip.PutNextEntry(zEntry);

                StreamUtils.Copy(memStreamIn, zip, new byte[4096]);

                zip.CloseEntry();
                zip.IsStreamOwner = false; // False stops the Close also Closing the underlying stream.
                zip.Close();

                // Rewound so the caller reads the archive from its first byte; the caller must
                // dispose it.
                memStreamOut.Position = 0;

                return memStreamOut;
            }
        }

        public static MemoryStream ZipMemoryStream(List<PromemeoriaMailToken> memStreamsIn, string password)
        {
            var memStreamOut = new MemoryStream();

            using (var zip = new ZipOutputStream(memStreamOut))
            {
                zip.SetLevel(3); // Compression level 3



                // An empty list yields an archive with no entries. The zip itself carries no
                // password; protection comes only from encrypting each PDF.
                foreach (PromemeoriaMailToken promemeoriaMail in memStreamsIn)
                {
                    var zEntry = new ZipEntry(promemeoriaMail.Entry);
                    zEntry.DateTime = DateTime.Now;
                    Stream fs = promemeoriaMail.PromemmoriaStream;
                    
                    zip.PutNextEntry(zEntry);
                    using (MemoryStream msOut = new MemoryStream())
                    {
                        PdfReader pdfReader = new PdfReader(fs);
                        // true requests 128-bit encryption; the password serves as both user and
                        // owner password, and only screen-reader access is granted.
                        PdfEncryptor.Encrypt(pdfReader, msOut, true, password, password, PdfWriter.ALLOW_SCREENREADERS);


                        // ToArray works whether or not the encryptor left msOut open, so its bytes
                        // are rewrapped in a new stream read from position zero.
                        using (MemoryStream ms = new MemoryStream(msOut.ToArray()))
                        {
                            StreamUtils.Copy(ms, zip, new byte[4096]);
                        }
                    }
                    zip.CloseEntry();
                }
                zip.IsStreamOwner = false; // False stops the Close also Closing the underlying stream.
                zip.Close();

                memStreamOut.Position = 0;

                return memStreamOut;
            }
        }
        public static MemoryStream EncriptMemoryStream(MemoryStream memStreamsIn, string password)
        {
            var memStreamOuts = new MemoryStream();

           PdfReader pdfReader = new PdfReader(memStreamsIn);
           PdfEncryptor.Encrypt(pdfReader, memStreamOuts, true, password, password, PdfWriter.ALLOW_SCREENREADERS);

            // Rewrapping gives the caller a stream at position zero holding the encrypted PDF; the
            // result is not zipped.
            memStreamOuts = new MemoryStream(memStreamOuts.ToArray());
            return memStreamOuts;
        }
    }
}
