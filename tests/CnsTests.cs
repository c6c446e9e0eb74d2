/*
 * Tests the smart-card helpers of CNS against the static SmartcardManager: detecting the reader
 * and the card, choosing and unlocking the authentication certificate for a tax code, and asking
 * for the PIN through a form. The constructor resets the readers, the card flag and the card PIN,
 * and deletes the cache file at a relative path. Dispose clears them again. Each test therefore
 * starts with no reader, no card and no remembered certificate choice, whatever ran before.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Millennium.Security.SmartcardLibrary;
using Xunit;

namespace LACN.Tests
{
    public class CnsTests : IDisposable
    {
        /// <summary>
        /// Tax code passed to CNS as the card holder. It also names the cache file, so Cache below
        /// is built from it.
        /// </summary>
        private const string Cf = "RSSMRA80A01H501U";

        public CnsTests()
        {
            // Readers, CardInserted and CardPin are static, so without this reset values set by
            // another test would carry over.
            SmartcardManager.Readers.Clear();
            SmartcardManager.CardInserted = false;
            SmartcardManager.CardPin = "12345";
            // Removing the cache means the first selection in each test cannot reuse a serial
            // number saved by an earlier run.
            File.Delete(Cache);
        }

        // The code's own relative path, backslashes included.
        private static readonly string Cache = "SOGEI\\CNS_CERT\\" + Cf + "_aut.tmp";

        public void Dispose()
        {
            // Leaves no reader behind for tests elsewhere that expect none.
            SmartcardManager.Readers.Clear();
            File.Delete(Cache);
        }

        [Fact]
        public void ChecksReaderAndCard()
        {
            // With no reader both checks report absence. The card check stays true after a reader
            // is added and turns false only once CardInserted is set.
            SmartcardManager scm = SmartcardManager.GetManager();
            Assert.True(CNS.LettoreSmartCardAssente(scm));
            Assert.True(CNS.SmartCardAssente(scm));
            SmartcardManager.Readers.Add("Lettore USB");
            Assert.False(CNS.LettoreSmartCardAssente(scm));
            Assert.True(CNS.SmartCardAssente(scm));
            SmartcardManager.CardInserted = true;
            Assert.False(CNS.SmartCardAssente(scm));
        }

        [Fact]
        public void PicksRemembersAndUnlocksTheCertificate()
        {
            SmartcardManager.Readers.Add("Lettore USB");
            SmartcardManager.CardInserted = true;
            using (var test = new TestCertificate())
            {
                string pin = "12345";
                // The PIN passed by ref matches CardPin, so no form is needed. The test expects
                // the TestCertificate certificate, its thumbprint among the unlocked ones, and its
                // serial number as the whole content of the cache file.
                X509Certificate2 first = CNS.ImpostaCertificatoSogei(Cf, ref pin);
                Assert.Equal(test.Certificate.Thumbprint, first.Thumbprint);
                Assert.Contains(first.Thumbprint, SmartcardManager.Unlocked);
                Assert.Equal(test.Certificate.SerialNumber, File.ReadAllText(Cache));

                // The next call reads the serial number from the cache file, so a certificate
                // added later is not picked.
                using (new TestCertificate("CN=Altro"))
                {
                    X509Certificate2 again = CNS.ImpostaCertificatoSogei(Cf, ref pin);
                    Assert.Equal(test.Certificate.Thumbprint, again.Thumbprint);
                }

                // A wrong PIN from the caller throws a CryptographicException whose message
                // mentions the PIN.
                string wrong = "00000";
                var e = Assert.ThrowsAny<CryptographicException>(() => CNS.ImpostaCertificatoSogei(Cf, ref wrong));
                Assert.Contains("PIN", e.Message);
            }
        }

        /// <summary>
        /// Without a PIN from the caller the form asks for it. After the second wrong PIN the
        /// cached certificate choice is dropped and the card software is left the last attempt.
        /// A right PIN starts the count again.
        /// </summary>
        [Fact]
        public void TwoWrongPinsAtTheFormDropTheCachedChoice()
        {
            SmartcardManager.Readers.Add("Lettore USB");
            SmartcardManager.CardInserted = true;
            using (new TestCertificate())
            {
                using (var person = new PinFormPerson("99999"))
                {
                    // A null PIN sends the call to the form. PinFormPerson keeps typing a wrong
                    // PIN, and the test expects three closed forms, the ref PIN set to
                    // ULTIMO_TENTATIVO and the cache file gone.
                    string pin = null;
                    CNS.ImpostaCertificatoSogei(Cf, ref pin);
                    Assert.Equal("ULTIMO_TENTATIVO", pin);
                    Assert.False(File.Exists(Cache));
                    Assert.Equal(3, person.Closed.Count);
                }
                using (new PinFormPerson("12345"))
                {
                    string pin = null;
                    // A right PIN typed at the form is written back through ref.
                    CNS.ImpostaCertificatoSogei(Cf, ref pin);
                    Assert.Equal("12345", pin);
                }
                using (var person = new PinFormPerson("99999"))
                {
                    string pin = null;
                    // After that success the count starts again, so a wrong PIN once more closes
                    // three forms rather than fewer.
                    CNS.ImpostaCertificatoSogei(Cf, ref pin);
                    Assert.Equal(3, person.Closed.Count);
                }
            }
        }
    }
}
