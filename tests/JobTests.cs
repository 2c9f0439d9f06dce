/*
 * Drives the program's windows end to end: each test opens a form or calls Program.Main, and
 * Ui.Drive hands every window that appears to a callback, which clicks, reads or dismisses it so
 * the modal loop can finish. The tests follow the path from the welcome screen to home, check that
 * locked exercises and the Live Test lead to the activation window, check that the website's
 * refusals reach the user as messages, and try the command-line switches. Each test starts and
 * ends with all stored licences removed, so it sees an unactivated copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EffTest.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Clearing stored licences both before and after each test keeps a licence line saved by
        /// one test from changing what another test sees as locked.
        /// </summary>
        public JobTests() { Site.Up(); LicenseStore.RemoveAllUsers(); }
        public void Dispose() { LicenseStore.RemoveAllUsers(); }

        /// <summary>
        /// Searches only the top-level menu items and their direct drop-down children, and clicks
        /// the first whose text matches exactly; deeper submenus are not searched, and a missing
        /// item throws so that a renamed menu fails the test.
        /// </summary>
        static void Menu(Form f, string text)
        {
            foreach (ToolStripMenuItem top in f.MainMenuStrip.Items.OfType<ToolStripMenuItem>())
                foreach (ToolStripMenuItem it in new[] { top }.Concat(top.DropDownItems.OfType<ToolStripMenuItem>()))
                    if (it.Text == text) { it.PerformClick(); return; }
            throw new Exception("no menu item " + text);
        }

        [Fact]
        public void StartShowsTheWelcomeScreenThenHomeAndExitEnds()
        {
            // This run exits from the welcome screen, so exactly one window is seen and Main must
            // still return 0.
            List<Form> seen = Ui.Drive(() => Assert.Equal(0, Program.Main(new string[0])), w =>
            {
                if (w is WelcomeForm) Ui.Click(w, "Exit");
            });
            Assert.Single(seen);

            string home = null;
            // This run goes on to home, so seen[1] is the HomeForm because the welcome screen came
            // first; choosing Exit from its menu ends Main.
            seen = Ui.Drive(() => Assert.Equal(0, Program.Main(new string[0])), w =>
            {
                if (w is WelcomeForm) Ui.Click(w, "Start");
                if (w is HomeForm) { home = Ui.TextOf(w); Menu(w, "Exit"); }
            });
            Assert.IsType<HomeForm>(seen[1]);
            Assert.Contains("Word 1 - Office Notice", home);
        }

        [Fact]
        public void HomeListsTheExercisesWithTheFirstOfEachTypeFreeAndTheLastScores()
        {
            // The saved 6 of 10 for word01 is what the first row shows as its last score.
            ResultStore.Save(new ResultRecord { ExerciseId = "word01", Score = 6, Max = 10, When = DateTime.Now });
            using (HomeForm home = new HomeForm(LicenseStore.Check()))
            {
                List<ExerciseRow> rows = Ui.Find<ExerciseRow>(home).ToList();
                // Rows come in the order word then excel, and within each type the first exercise
                // is free with a Take Test button while the second is Locked, because the stored
                // licence was removed and the check is not valid.
                Assert.Equal(new[] { "word01", "word02", "excel01", "excel02" }, rows.Select(r => r.Ex.Id).ToArray());
                Assert.Equal(new[] { "Take Test", "Locked", "Take Test", "Locked" },
                    rows.Select(r => Ui.Find<Button>(r).Single().Text).ToArray());
                Assert.Equal(new[] { true, false, true, false }, rows.Select(r => Ui.TextOf(r).Contains("FREE")).ToArray());
                Assert.Contains("6/10  ✓", Ui.TextOf(rows[0]));
                Assert.Contains("NOT ACTIVATED", Ui.TextOf(home));
            }
        }

        [Fact]
        public void ALockedTestExplainsOffersActivationAndDoesNotOpen()
        {
            using (HomeForm home = new HomeForm(LicenseStore.Check()))
            {
                home.Show();
                ExerciseRow locked = Ui.Find<ExerciseRow>(home).Single(r => r.Ex.Id == "word02");
                string said = null;
                // Clicking the locked button first raises a message titled Locked and then the
                // activation window; cancelling that window returns without any TestForm having
                // opened.
                List<Form> seen = Ui.Drive(() => Ui.Find<Button>(locked).Single().PerformClick(), w =>
                {
                    if (w.Text == "Locked") { said = Ui.TextOf(w); Ui.Dismiss(w); }
                    else if (w is ActivationForm) Ui.Click(w, "Cancel");
                });
                Assert.Contains("This test will unlock after activation.", said);
                Assert.IsType<ActivationForm>(seen.Last());
                Assert.DoesNotContain(seen, w => w is TestForm);
            }
        }

        [Fact]
        public void TheLiveTestNeedsActivationAndThenMeetsTheWebsitesRefusal()
        {
            using (HomeForm home = new HomeForm(LicenseStore.Check()))
            {
                home.Show();
                string said = null;
                // Without a licence the Live Test menu shows a message first and then the
                // activation window, which is cancelled.
                List<Form> seen = Ui.Drive(() => Menu(home, "Live Test"), w =>
                {
                    if (w is ActivationForm) Ui.Click(w, "Cancel");
                    else { said = Ui.TextOf(w); Ui.Dismiss(w); }
                });
                Assert.Contains("The Live Test works only on an activated copy", said);
                Assert.IsType<ActivationForm>(seen.Last());

                // behind the licence check: a stored website licence syncs, and the website refuses
                LicenseStore.Save(Site.ServerLine);
                // Calling LiveFlow.Open directly after saving Site.ServerLine passes the licence
                // check, so the one window seen carries the text for the website's invalid reply;
                // Busy must be false afterwards so that a later live test can start.
                Ui.Drive(() => LiveFlow.Open(home, null, false), w => { said = Ui.TextOf(w); Ui.Dismiss(w); });
                Assert.Contains(EffLive.Text("invalid"), said);
                Assert.False(LiveFlow.Busy);
            }
        }

        [Fact]
        public void AHandOverFromTheTypingSoftwareRunsTheChainToItsFinalWindow()
        {
            // The folder is created in case it does not exist yet, and the finally block deletes
            // the file so that later runs of Main do not start the live chain.
            Directory.CreateDirectory(Path.GetDirectoryName(LiveFlow.HandoffFile));
            File.WriteAllText(LiveFlow.HandoffFile, "{\"token\":\"t1\",\"name\":\"Asha Rani\",\"roll\":\"12\",\"hi\":20,\"en\":22,\"mx\":25}");
            try
            {
                string final = null;
                Ui.Drive(() => Program.Main(new string[0]), w =>
                {
                    if (w is WelcomeForm) Ui.Click(w, "Start");
                    // Windows before the final one are left alone; the final one is closed, and
                    // home is closed through Ui.Later so that Main can return.
                    if (!(w is LiveFinalForm)) return;
                    final = Ui.TextOf(w);
                    w.Close();
                    Ui.Later(() => Application.OpenForms.OfType<HomeForm>().Single().Close());
                });
                // The totals trace the handoff values: hi 20 out of mx 25, and hi plus en, 20 + 22
                // = 42, out of twice mx, 50.
                Assert.Contains("Asha Rani   (Roll 12)", final);
                Assert.Contains("20  out of  25", final);
                Assert.Contains("42  out of  50", final);
                Assert.Contains("needs this software to be activated", final);
            }
            finally { File.Delete(LiveFlow.HandoffFile); }
        }

        [Fact]
        public void CheckForUpdatesMeetsTheWebsitesRefusal()
        {
            string said = null;
            using (HomeForm home = new HomeForm(LicenseStore.Check()))
                Ui.Drive(() => home.ShowDialog(), w =>
                {
                    // Home is itself handed to the callback, so the menu is clicked from there;
                    // any other window is the refusal message, and closing home afterwards ends
                    // ShowDialog.
                    if (w is HomeForm) Menu(w, "Check for Updates");
                    else { said = Ui.TextOf(w); Ui.Dismiss(w); Ui.Later(home.Close); }
                });
            // The expected text is what AppUpdater builds for the err value invalid, which the
            // website returns.
            Assert.Contains(AppUpdater.ErrText("invalid"), said);
        }

        [Fact]
        public void DeveloperCommandsWriteAScreenAndReleaseTheLicence()
        {
            string png = Path.Combine(Path.GetTempPath(), "eff_welcome.png");
            // The old file is deleted first so that a leftover image cannot make the length check
            // pass.
            File.Delete(png);
            Assert.Equal(0, Program.Main(new[] { "--shot", "welcome", png }));
            Assert.True(new FileInfo(png).Length > 0);

            LicenseStore.Save(Site.ServerLine);
            // With a saved licence, --release returns 0 and leaves the store empty.
            Assert.Equal(0, Program.Main(new[] { "--release" }));
            Assert.Equal("", LicenseStore.Load());
        }
    }
}
