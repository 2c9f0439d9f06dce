using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EffTest
{
    // The student's whole Live Test journey: find the live test, ask the server, then
    // run the Word test and then the Excel test by itself (with the software's own
    // break timer in between). Everything the server says has a short plain message.
    public static class LiveFlow
    {
        // A live test is already being set up / run. Stops a second click on "Live Test"
        // from opening a second test form.
        public static bool Busy = false;

        static LiveSession Pick(List<LiveSession> l)
        {
            foreach (LiveSession s in l) if (CanStartWord(s) || CanResume(s)) { return s; }   // something to start or continue
            foreach (LiveSession d in l) if (d.State == "upcoming") { return d; }             // coming up
            foreach (LiveSession f in l) if (f.Results == 1) { return f; }                    // done, waiting for the result
            return l.Count > 0 ? l[0] : null;
        }

        public static bool CanStartWord(LiveSession s)
        {
            return s.State == "open" && s.W == 0;
        }

        public static bool CanResume(LiveSession s)
        {
            return s.W == 2 && s.E == 0 && EffServer.ServerNow() <= s.WSub + s.Gap + 1700;
        }

        static string When(long ts) { return EffServer.FromUnix(ts).ToString("dd MMM yyyy, hh:mm tt"); }

        public static void Open(Form home, LiveSession wanted, bool auto)
        {
            if (Busy) { return; }
            Busy = true;
            bool hidden = false;   // only show the main form again if we hid it
            try
            {
                // ---- set-up: reach the server and find out what this key may do ----
                string key = EffLive.Key();
                if (key.Length == 0)
                {
                    MessageBox.Show(home, "The Live Test works on a software that is activated with a website key (internet needed once).\n\nPlease activate the software first.", Branding.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string rs;
                bool ok;
                home.Cursor = Cursors.WaitCursor;
                ok = EffLive.Sync(out rs);
                home.Cursor = Cursors.Default;
                if (!ok)
                {
                    if (!auto) { MessageBox.Show(home, EffLive.Text(rs), Branding.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    return;
                }
                if (EffLive.LicState == "moved" || EffLive.LicState == "revoked")
                {
                    if (!auto) { MessageBox.Show(home, EffLive.Text(EffLive.LicState), Branding.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    return;
                }

                LiveSession s = null;
                if (wanted != null) { foreach (LiveSession C in EffLive.Sessions) { if (C.Id == wanted.Id) { s = C; } } }
                if (s == null) { s = Pick(EffLive.Sessions); }
                if (s == null)
                {
                    if (!auto) { MessageBox.Show(home, "No live test is open right now.", "Live Test", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    return;
                }

                bool canWord = CanStartWord(s);
                bool canExcel = CanResume(s);
                string msg;
                if (canWord)
                {
                    msg = "The MS Word test (" + (s.Dur / 60) + " minutes) starts first. The MS Excel test ("
                        + (s.Dur / 60) + " minutes) starts by itself " + Mins(s.Gap)
                        + " after you submit the Word test.\n\nWord: " + s.WordTitle + "\nExcel: " + s.ExcelTitle
                        + "\n\nKeep the internet ON and do not close the software.";
                }
                else if (canExcel)
                {
                    msg = "Your Word test is already submitted. The Excel test (" + (s.Dur / 60) + " minutes) comes next.\n\nExcel: " + s.ExcelTitle;
                }
                else if (s.State == "upcoming")
                {
                    msg = "This live test opens on " + When(s.From) + ". Keep the software open: it starts by itself" + (s.Auto == 1 ? "." : " (press Live Test then).");
                }
                else if (s.W == 1 || s.E == 1)
                {
                    msg = "You have already started this test with this key. If it was a mistake, ask the institute to give you another chance.";
                }
                else if (s.W == 2 && s.E == 2)
                {
                    msg = "You have completed the live test. The result is announced by the institute.";
                }
                else
                {
                    msg = "No live test is open right now.";
                }

                string un, ur;
                EffLive.LoadUser(out un, out ur);
                string name = un;
                string roll = ur;

                bool canAct = canWord || canExcel;
                bool startIt = false;
                if (canAct)
                {
                    using (LiveStartForm f = new LiveStartForm(s, true, msg, un, ur, auto ? 20 : 0))
                    {
                        DialogResult r = f.ShowDialog(home);
                        if (r == DialogResult.Yes) { startIt = true; }
                        else if (r != DialogResult.OK) { return; }
                        name = f.UserName;
                        roll = f.UserRoll;
                    }
                }
                else
                {
                    using (LiveStartForm f = new LiveStartForm(s, false, msg, un, ur, 0))
                    {
                        if (f.ShowDialog(home) == DialogResult.Yes) { startIt = true; }
                    }
                }
                if (startIt)
                {
                    // tests are finished; show the rank list where it belongs - on this page
                    ShowResults(home, s);
                    return;
                }
                if (!canAct) { return; }

                EffLive.SaveUser(name, roll);
                // the test form opens over this one - keep the main form out of the way
                home.Hide();
                hidden = true;

                RunSequence(s, name, roll, key);
            }
            finally
            {
                if (hidden) { try { home.Show(); home.Activate(); } catch { } }
                Busy = false;
            }
        }

        static string Mins(int sec)
        {
            if (sec % 60 == 0) { return (sec / 60) + " minute" + (sec / 60 == 1 ? "" : "s"); }
            return sec + " seconds";
        }

        // The rank list for one finished live test, shown on its own page.
        static void ShowResults(Form home, LiveSession s)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["id"] = s.Id;

            home.Cursor = Cursors.WaitCursor;
            SrvReply rs = EffServer.Call("live_results", EffLive.Key(), p, 20000);
            home.Cursor = Cursors.Default;
            if (!rs.Ok)
            {
                MessageBox.Show(home, EffLive.Text(rs.Err), "Live Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (LiveResultsForm f = new LiveResultsForm(s, rs.P))
            {
                f.ShowDialog(home);
            }
        }

        static Exercise Find(List<Exercise> all, string id)
        {
            foreach (Exercise e in all) { if (e.Id == id) { return e; } }
            return null;
        }

        static void Msg(string text, MessageBoxIcon icon)
        {
            MessageBox.Show(text, Branding.AppName + " - Live Test", MessageBoxButtons.OK, icon);
        }

        static SrvReply StartPart(LiveSession s, string part, string name, string roll)
        {
            while (true)
            {
                SrvReply r = EffLive.StartPart(s.Id, part, name, roll);
                if (r.Ok) { return r; }

                if (r.Err == "wait")
                {
                    long at = (long)J.N(r.Raw, "at", 0);
                    long secs = at - EffServer.ServerNow();
                    if (secs < 1) { secs = 2; }
                    using (LiveWaitForm wf = new LiveWaitForm("Excel test starts soon", "Please wait.", secs))
                    {
                        if (wf.ShowDialog() != DialogResult.OK) { return null; }
                    }
                    continue;   // start this part now
                }
                if (r.Err == "net" || r.Err == "server" || r.Err == "sig")
                {
                    DialogResult rr = MessageBox.Show(EffLive.Text(r.Err), Branding.AppName + " - Live Test", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                    if (rr == DialogResult.Retry) { continue; }
                    return null;
                }
                if (r.Err == "upcoming")
                {
                    Msg("This test has not started yet. It opens on " + When((long)J.N(r.Raw, "from", 0)) + ".", MessageBoxIcon.Information);
                }
                else
                {
                    Msg(EffLive.Text(r.Err), MessageBoxIcon.Warning);
                }
                return null;
            }
        }

        static LiveOutcome RunTest(Exercise ex, SrvReply start, LiveSession s, string part, string name, string roll, string key)
        {
            LiveRun run = new LiveRun();
            run.Aid = (int)J.N(start.P, "aid", 0);
            run.SessionId = s.Id;
            run.Part = part;
            run.Name = name;
            run.Roll = roll;
            run.Gap = s.Gap;
            run.Key = key;
            int minutes = (int)Math.Round(J.N(start.P, "dur", s.Dur) / 60.0);
            if (minutes < 1) { minutes = 1; }
            using (TestForm tf = new TestForm(ex, minutes))
            {
                tf.Live = run;
                tf.ShowDialog();
            }
            return run.Outcome;
        }

        static void RunSequence(LiveSession s, string name, string roll, string key)
        {
            List<string> errors;
            List<Exercise> all = ExerciseLoader.LoadAll(out errors);
            Exercise wordEx = Find(all, s.WordEx);
            Exercise excelEx = Find(all, s.ExcelEx);
            if (wordEx == null || excelEx == null)
            {
                Msg("The test \"" + (wordEx == null ? s.WordEx : s.ExcelEx) + "\" is not in this copy of the software. Please install the latest version of the software.", MessageBoxIcon.Warning);
                return;
            }

            double wordMarks = -1;
            double wordMax = 0;
            long excelAt;

            if (s.W == 0)
            {
                SrvReply st = StartPart(s, "word", name, roll);
                if (st == null) { return; }
                LiveOutcome out0 = RunTest(wordEx, st, s, "word", name, roll, key);
                if (out0 == null) { return; }   // cancelled - stats kept on the attempt
                if (out0.Err.Length > 0) { Msg(EffLive.Text(out0.Err), MessageBoxIcon.Warning); return; }

                wordMarks = out0.Marks;
                wordMax = out0.Max;
                excelAt = out0.NextAt;

                Msg("Word test submitted.\n\nMarks: " + Fmt(out0.Marks) + " / " + Fmt(out0.Max)
                    + (out0.Queued ? "\n\n(Saved on this computer. It is sent automatically when the internet is back.)" : "")
                    + "\n\nThe Excel test starts by itself " + Mins(s.Gap) + " after the Word test. Keep this software open.", MessageBoxIcon.Information);
            }
            else
            {
                excelAt = s.WSub + s.Gap;
            }

            long wait = excelAt - EffServer.ServerNow();
            if (wait > 0)
            {
                using (LiveWaitForm wf = new LiveWaitForm("Break - Excel test starts in",
                            "The MS Excel test (" + s.ExcelTitle + ") starts by itself when the time reaches zero.", wait))
                {
                    if (wf.ShowDialog() != DialogResult.OK) { return; }
                }
            }

            EffLive.FlushPending();

            SrvReply st2 = StartPart(s, "excel", name, roll);
            if (st2 == null) { return; }
            LiveOutcome out1 = RunTest(excelEx, st2, s, "excel", name, roll, key);
            if (out1 == null) { return; }
            if (out1.Err.Length > 0) { Msg(EffLive.Text(out1.Err), MessageBoxIcon.Warning); return; }

            string extra = wordMarks >= 0
                ? "\n\nWord: " + Fmt(wordMarks) + " / " + Fmt(wordMax) + "\nExcel: " + Fmt(out1.Marks) + " / " + Fmt(out1.Max)
                : "\n\nExcel: " + Fmt(out1.Marks) + " / " + Fmt(out1.Max);
            Msg("Live test completed." + extra
                + (out1.Queued ? "\n\n(Saved on this computer. It is sent automatically when the internet is back.)" : "")
                + "\n\nThe rank list is shown here after the institute announces the result (Live Test > Show Result).",
                MessageBoxIcon.Information);
        }

        static string Fmt(double d)
        {
            return d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
