/*
 * Finds the operator's authentication certificate and unlocks its private key with a PIN, and
 * reports whether a smart card reader or card is present. ImpostaCertificatoSogei caches the
 * chosen certificate's serial number in a per-operator file and looks the certificate up by that
 * serial. If no PIN is supplied, setPinForm asks for one through a dialog and calls itself again
 * after each wrong PIN. Wrong attempts are counted in a static field, and on the limit the cache
 * file is deleted and the marker "ULTIMO_TENTATIVO" is returned.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Millennium.Security;
using Millennium.Security.SmartcardLibrary;

namespace LACN
{
    public class CNS
    {
        public static Boolean SmartCardAssente(SmartcardManager scm)
        {

            return !(scm.isAnySmartCardInserted());
        }

        /// <summary>
        /// Returns true only when ListReaders yields no entries.
        /// </summary>
        public static Boolean LettoreSmartCardAssente(SmartcardManager scm)
        {
            if (scm.ListReaders().Count == 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }


        /// <summary>
        /// Shared by every call; a PIN the card accepts sets it back to 1, as the card resets its
        /// own counter.
        /// </summary>
        private static int tentativoPin = 1;
        public static X509Certificate2 ImpostaCertificatoSogei(string codiceFiscaleOperatore, ref string pinSmartCard)
        {
            X509Certificate2 cert;

            string SerialNumber = string.Empty;
            // The path is relative to the current working directory, with one file per operator
            // code holding only a certificate serial number.
            FileInfo f = new FileInfo("SOGEI\\CNS_CERT\\" + codiceFiscaleOperatore + "_aut.tmp");

            // When an operator has no cache file, the user picks a certificate in a GUI and its
            // serial is saved, so later calls skip the picker.
            if (!f.Exists)
            {
                X509Certificate2 c = CertificateManager.GetCertificateWithGui();
                Directory.CreateDirectory("SOGEI\\CNS_CERT\\");
                File.WriteAllText("SOGEI\\CNS_CERT\\" + codiceFiscaleOperatore + "_aut.tmp", c.SerialNumber);
            }
            try
            {
                SerialNumber = File.ReadAllText("SOGEI\\CNS_CERT\\" + codiceFiscaleOperatore + "_aut.tmp");
            }
            catch (Exception)
            {
            }

            // If reading the cache failed, SerialNumber stays empty when passed to this lookup.
            cert = CertificateManager.GetCertificateWithSerialNumber(SerialNumber);

            // A PIN entered in the dialog is written back through the ref parameter, so the caller
            // can pass it on later calls and skip the dialog; that value may be empty or the
            // marker.
            if (string.IsNullOrEmpty(pinSmartCard))
                pinSmartCard = setPinForm(cert, codiceFiscaleOperatore);
            else
                cert.SetPinForPrivateKey(pinSmartCard);

            return cert;
        }

        private static string setPinForm(X509Certificate2 CertificatoDiAutenticazione, string codiceFiscaleOperatore)
        {
            string PIN = string.Empty;
            frmPIN frmPIN = new frmPIN();
            if (frmPIN.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PIN = frmPIN.PIN;
            }
            frmPIN.Dispose();
            // A cancelled dialog or empty entry returns empty without touching the attempt
            // counter.
            if (!string.IsNullOrEmpty(PIN))
            {
                try
                {
                    CertificatoDiAutenticazione.SetPinForPrivateKey(PIN);
                    tentativoPin = 1;
                    return PIN;
                }
                catch (Exception ex)
                {
                    // Only errors whose message mentions PIN count as wrong attempts; any other
                    // error returns empty.
                    if (ex.Message.ToUpper().Contains("PIN"))
                    {
                        tentativoPin++;
                        MessageBox.Show("PIN errato. Tentativo " + tentativoPin + "  di 3.", "PIN ERRATO");
                        // With the counter at 1, a first wrong PIN makes it 2 and prompts again; a
                        // second makes it 3 and stops.
                        if (tentativoPin < 3)
                        {
                            PIN = setPinForm(CertificatoDiAutenticazione, codiceFiscaleOperatore);
                            return PIN;
                        }
                        else
                        {
                            // With the cache file gone, the next call opens the certificate picker
                            // again.
                            File.Delete("SOGEI\\CNS_CERT\\" + codiceFiscaleOperatore + "_aut.tmp");
                            MessageBox.Show("PIN errato. L'ultimo tentativo verrà gestito direttamente dal software della SmartCard.");
                            return "ULTIMO_TENTATIVO";
                        }
                    }

                    return string.Empty;
                }
                
            }


           


            else
                return string.Empty;

            
        }
    }
}
