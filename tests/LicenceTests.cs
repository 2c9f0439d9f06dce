/*
 * Checks licence handling: the offline key format and its rejection, saving, loading, checking and
 * removing the stored licence line, the time guard's checks for expiry and for a clock set back,
 * and the protection of stored text. Each test starts and ends with no stored licences, and
 * Dispose also notes the current Unix time in seconds as the server time, so that a later day
 * noted by one test cannot flag a clock set back in the next.
 */
using System;
using System.IO;
using Xunit;

namespace EffTest.Tests
{
    public class LicenceTests : IDisposable
    {
        public LicenceTests() { LicenseStore.RemoveAllUsers(); }
        public void Dispose() { LicenseStore.RemoveAllUsers(); EffServer.NoteServerTime((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds); }

        [Fact]
        public void OfflineKeysAreCheckedForFormatAndNoneIsAccepted()
        {
            // A key of only spaces and a dash counts as empty, a two-group key fails the format
            // check, and a well-formed four-group key is still refused.
            Assert.Equal("The key is empty.", KeyBook.Verify(" - ").Message);
            Assert.StartsWith("Wrong key format.", KeyBook.Verify("ABCDE-12345").Message);
            LicenseInfo unknown = KeyBook.Verify("ABCDE-12345-FGHIJ-67890");
            Assert.False(unknown.Valid);
            Assert.Equal("This key is invalid.", unknown.Message);
        }

        [Fact]
        public void StoredLicenceIsSavedCheckedAndRemoved()
        {
            Assert.Equal("", LicenseStore.Load());
            Assert.False(LicenseStore.Check().Valid);

            LicenseStore.Save("S1~activate~ABCDE12345FGHIJ67890~00ff");
            // This four-field line loads but is reported as damaged rather than as belonging to
            // another computer.
            Assert.Equal("The stored license is damaged. Please activate again.", LicenseStore.Check().Message);

            LicenseStore.Save(Site.ServerLine);
            // Site.ServerLine loads back unchanged but is refused as belonging to another
            // computer.
            Assert.Equal(Site.ServerLine, LicenseStore.Load());
            LicenseInfo foreign = LicenseStore.Check();
            Assert.False(foreign.Valid);
            Assert.Equal("This license does not belong to this computer. Please activate again.", foreign.Message);

            LicenseStore.Remove();
            Assert.Equal("", LicenseStore.Load());
        }

        [Fact]
        public void TimeGuardFindsAnExpiredLicenceAndAClockSetBack()
        {
            string why;
            Assert.Equal(GuardState.Ok, TimeGuard.Evaluate(DateTime.Now.AddDays(1), out why));
            Assert.Equal(GuardState.Expired, TimeGuard.Evaluate(DateTime.Now.AddDays(-1), out why));
            Assert.Equal("License " + DateTime.Now.AddDays(-1).ToString("dd-MMM-yyyy") + " has expired.", why);

            // the website's time shows a later day than this computer's clock
            EffServer.NoteServerTime(EffServer.ServerNow() + 3 * 86400);
            // Noting a server time 3 × 86400 seconds, three days, ahead makes even a licence that
            // expires thirty days from now report ClockBack instead of Ok.
            Assert.Equal(GuardState.ClockBack, TimeGuard.Evaluate(DateTime.Now.AddDays(30), out why));
            Assert.Contains("set back", why);
        }

        [Fact]
        public void ProtectedTextIsNotPlainAndComesBack()
        {
            string text = "S1~activate~KEY~n~OK|20260101|L|1~sig";
            string stored = LicenseStore.Protect(text);
            // The stored form must not show the key in plain text, and protecting the same text
            // twice gives different strings, yet each comes back unchanged when unprotected.
            Assert.DoesNotContain("KEY", stored);
            Assert.NotEqual(stored, LicenseStore.Protect(text));
            Assert.Equal(text, LicenseStore.Unprotect(stored));
        }
    }
}
