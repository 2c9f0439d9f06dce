/*
 * Runs activation and live sync against the local website, whose answers are refused. Checks that
 * the stored licence stays empty and the session list stays the same object.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace EffTest.Tests
{
    public class WebsiteTests
    {
        /// <summary>
        /// Each test starts with the site running and no users in the licence store.
        /// </summary>
        public WebsiteTests() { Site.Up(); LicenseStore.RemoveAllUsers(); }

        [Fact]
        public void ActivationIsRefusedAndNothingIsStored()
        {
            // SIG is the refusal code that the form below turns into the could-not-be-verified
            // message.
            ActReply r = EffServer.Activation("activate", "ABCDE12345FGHIJ67890", LicenseCore.GetMachineId(), 20000);
            Assert.Equal("SIG", r.Code);

            using (ActivationForm f = new ActivationForm(""))
            {
                f.Show();
                TextBox key = Ui.Find<TextBox>(f).Single();
                // A short key fails the format check in the form. The dashed 20-character key
                // passes that check and reaches the site.
                key.Text = "abcde";
                Ui.Click(f, "Activate");
                Assert.Contains("Wrong key format.", Ui.TextOf(f));

                key.Text = "ABCDE-12345-FGHIJ-67890";
                Ui.Click(f, "Activate");
                Assert.Contains("The answer of the website could not be verified.", Ui.TextOf(f));
                Assert.NotEqual(DialogResult.OK, f.DialogResult);
            }
            Assert.Equal("", LicenseStore.Load());
        }

        [Fact]
        public void LiveSyncIsRefusedAndKeepsTheSessions()
        {
            List<LiveSession> before = EffLive.Sessions;
            LicenseStore.Save(Site.ServerLine);
            string err;
            Assert.False(EffLive.Sync(out err));
            Assert.Equal("invalid", err);
            // Same asserts that the identical list object survives, not just a list with equal
            // contents.
            Assert.Same(before, EffLive.Sessions);
            LicenseStore.Remove();
        }
    }
}
