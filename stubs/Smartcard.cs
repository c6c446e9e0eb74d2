// Stand-in for the host's smart-card library (Millennium.Security.SmartcardLibrary), a device: the
// reader and card answer from a state that the host or a test sets, nothing is read from hardware.
// SetPinForPrivateKey checks the PIN against the card in the reader. frmPIN is the small Windows
// Forms dialog that asks for the PIN.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Millennium.Security.SmartcardLibrary
{
    public class SmartcardManager
    {
        /// <summary>The readers attached.</summary>
        public static List<string> Readers { get; } = new List<string>();

        /// <summary>Whether a card is in a reader, and its PIN.</summary>
        public static bool CardInserted { get; set; }
        public static string CardPin { get; set; }

        /// <summary>Thumbprints of the certificates whose private key the card has unlocked.</summary>
        public static HashSet<string> Unlocked { get; } = new HashSet<string>();

        private static readonly SmartcardManager Instance = new SmartcardManager();

        public static SmartcardManager GetManager() => Instance;

        public List<string> ListReaders() => new List<string>(Readers);

        public bool isAnySmartCardInserted() => Readers.Count > 0 && CardInserted;
    }

    public static class X509Certificate2Extension
    {
        /// <summary>Unlocks the certificate's private key on the card; a wrong PIN throws.</summary>
        public static void SetPinForPrivateKey(this X509Certificate2 certificate, string pin)
        {
            if (!SmartcardManager.GetManager().isAnySmartCardInserted()) throw new InvalidOperationException("Smart card non presente");
            if (pin != SmartcardManager.CardPin) throw new System.Security.Cryptography.CryptographicException("PIN errato");
            SmartcardManager.Unlocked.Add(certificate.Thumbprint);
        }
    }

    /// <summary>Asks for the smart card's PIN.</summary>
    public class frmPIN : Form
    {
        private readonly TextBox txtPin = new TextBox { UseSystemPasswordChar = true, Location = new Point(12, 32), Width = 200, Name = "txtPin" };

        public frmPIN()
        {
            Text = "PIN";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(224, 100);
            var label = new Label { Text = "Inserire il PIN della smart card", Location = new Point(12, 10), AutoSize = true };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(56, 64), Name = "btnOk" };
            var cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Location = new Point(137, 64), Name = "btnCancel" };
            Controls.AddRange(new Control[] { label, txtPin, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string PIN => txtPin.Text;
    }
}
