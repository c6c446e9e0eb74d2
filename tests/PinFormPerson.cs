using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Millennium.Security.SmartcardLibrary;

namespace LACN.Tests
{
    /// <summary>
    /// Plays the person at the PIN form: a timer on the form's thread types the PIN into each
    /// frmPIN and presses OK, and closes every other window (the message boxes), noting its title.
    /// The form needs a display (xvfb-run).
    /// </summary>
    internal sealed class PinFormPerson : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 100 };

        public List<string> Closed { get; } = new List<string>();

        public PinFormPerson(string pin)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                throw new InvalidOperationException("the PIN form needs a display (xvfb-run)");
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f is frmPIN pinForm)
                    {
                        pinForm.Controls["txtPin"].Text = pin;
                        ((Button)pinForm.Controls["btnOk"]).PerformClick();
                    }
                    else
                    {
                        Closed.Add(f.Text);
                        f.Close();
                    }
                    return;
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
