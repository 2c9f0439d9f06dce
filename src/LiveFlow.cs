/*
 * Drives a live exam from the main form: it syncs with the server, picks a session, collects the
 * student's name and roll number, then runs the Word test, a counted-down break and the Excel test
 * in that order. Open starts from the user's choice. RunChain starts from the handoff file left
 * after a typing test and builds the session from the server's chain reply. Both check the shared
 * Busy flag, hide the main form while tests run and restore it in finally. RunSequence is their
 * common path; the Chain field, set only by RunChain and cleared in its finally, makes it end with
 * the combined final window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Globalization;

namespace EffTest
{
    /// <summary>
    /// Live test session controller. Called from the main form:
    ///   - Open(home, wanted, auto): the user pressed "Start Live Test" (auto=true on launch: no
    ///     error messages when nothing is live). The Word test comes first; after it is submitted
    ///     and the break set by the server has counted down, the Excel test starts.
    ///   - RunChain(home, file): a typing test just finished in handoff mode. The handoff file
    ///     left behind (the chain token and the typing results) is read, the server is asked for
    ///     the efficiency (Word+Excel) live test of the same session, and if its start time is
    ///     still in the future a countdown is shown before the tests run.
    /// </summary>
    public static class LiveFlow
    {
        /// <summary>
        /// Set by Open and RunChain before any work and cleared in their finally blocks; a call
        /// made while it is true returns at once, so two test windows never overlap.
        /// </summary>
        public static bool Busy;              // a test window (ours) is open

        /// <summary>When running from the handoff flow: the typing results read from the handoff
        /// file, with the efficiency results filled in as each test ends.</summary>
        private static ChainSummary Chain;

        /// <summary>Picks one of the live tests to show when the user presses "Start Live Test".</summary>
        private static LiveSession Pick(List<LiveSession> l)
        {
            // a session that can be started or resumed now comes first, then an upcoming one,
            // then one with published results
            foreach (LiveSession s in l) if (CanStartWord(s) || CanResume(s)) return s;
            // Reached only when nothing is startable or resumable, so an open session always beats
            // an upcoming one.
            foreach (LiveSession s in l) if (s.State == "upcoming") return s;
            foreach (LiveSession s in l) if (s.Results == 1) return s;
            // With no upcoming or published session the first entry is used; an empty list gives
            // null, which Open reports as nothing live.
            return l.Count > 0 ? l[0] : null;
        }

        /// <summary>The Word test (the first test of a session) may start now.</summary>
        public static bool CanStartWord(LiveSession s) { return s.State == "open" && s.W == 0; }
        /// <summary>
        /// Resume needs a submitted Word part (W == 2) and an unstarted Excel part (E == 0), and
        /// server time no more than 1700 past WSub + Gap; for example WSub 1000 and Gap 300 allow
        /// resuming up to server time 3000.
        /// </summary>
        public static bool CanResume(LiveSession s) { return s.W == 2 && s.E == 0 && !(EffServer.ServerNow() > (s.WSub + s.Gap) + 1700); }

        /// <summary>
        /// Converts a server Unix time to a display date in the current culture, with a 12-hour
        /// clock.
        /// </summary>
        private static string When(long ts) { return EffServer.FromUnix(ts).ToString("dd MMM yyyy, hh:mm tt"); }

        /// <summary>Opens a live test session. "wanted" is an explicit session to show; otherwise
        /// one is picked from the synced list. "auto" is used when the app launches: sync problems,
        /// licence problems and "nothing live" are then not reported.</summary>
        public static void Open(Form home, LiveSession wanted, bool auto)
        {
            // This return comes before the try, so the finally block does not clear the flag owned
            // by the flow already running.
            if (Busy) return;
            Busy = true;
            bool hidden = false;
            // Every return below still passes through finally, which restores the main form if it
            // was hidden and clears Busy.
            try
            {
                string key = EffLive.Key();
                // Without an activation key nothing can be synced, so the flow stops here with an
                // activation hint.
                if (key.Length == 0)
                {
                    MessageBox.Show(home, "The Live Test works on a software that is activated with a website key (internet needed once).\n\nPlease activate the software first.", Branding.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                home.Cursor = Cursors.WaitCursor;
                string msg;
                // The sync must succeed before LicState and Sessions are read below; on failure
                // the wait cursor is reset and the reason is shown unless auto is set.
                if (!EffLive.Sync(out msg)) { home.Cursor = Cursors.Default; if (!auto) MessageBox.Show(home, EffLive.Text(msg), Branding.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                home.Cursor = Cursors.Default;
                // A licence reported as moved or revoked ends the flow before any session is
                // shown.
                if (EffLive.LicState == "moved" || EffLive.LicState == "revoked")
                {
                    if (!auto) MessageBox.Show(home, EffLive.Text(EffLive.LicState), Branding.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                LiveSession s = null;
                // The wanted session is matched by Id against the synced list, so its fresh state
                // is used rather than the caller's copy; with no match Pick chooses one.
                if (wanted != null) foreach (LiveSession l in EffLive.Sessions) if (l.Id == wanted.Id) s = l;
                if (s == null) s = Pick(EffLive.Sessions);
                if (s == null)
                {
                    if (!auto) MessageBox.Show(home, "No live test is open right now.", "Live Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Computed once; both the warning text and the later decision to run tests use
                // these values.
                bool canWord = CanStartWord(s), canResume = CanResume(s);
                string warn;
                // Dur is in seconds and shown as whole minutes by integer division, so 630 shows
                // as 10; Gap goes through Mins, so 300 shows as "5 minutes" and 90 as "90
                // seconds".
                if (canWord) warn = "The MS Word test (" + s.Dur / 60 + " minutes) starts first. The MS Excel test (" + s.Dur / 60 + " minutes) starts by itself " + Mins(s.Gap) + " after you submit the Word test.\n\nWord: " + s.WordTitle + "\nExcel: " + s.ExcelTitle + "\n\nKeep the internet ON and do not close the software.";
                else if (canResume) warn = "Your Word test is already submitted. The Excel test (" + s.Dur / 60 + " minutes) comes next.\n\nExcel: " + s.ExcelTitle;
                else if (s.State == "upcoming") warn = "This live test opens on " + When(s.From) + ". Keep the software open: it starts by itself" + (s.Auto == 1 ? "." : " (press Live Test then).");
                else if (s.W == 1 || s.E == 1) warn = "You have already started this test with this key. If it was a mistake, ask the institute to give you another chance.";
                else if (s.W == 2 && s.E == 2) warn = "You have completed the live test. The result is announced by the institute.";
                else warn = "No live test is open right now.";

                // name/roll number remembered from the last start
                string sn, sr; EffLive.LoadUser(out sn, out sr);
                // Start from the saved details; the start dialog replaces them when the session
                // can run.
                string name = sn, roll = sr; bool needResults = false;
                if (canWord || canResume)
                {
                    // Dialog for a runnable session, given 20 as its last argument on auto launch
                    // and 0 otherwise. Yes means show results, OK means start, anything else
                    // cancels.
                    using (LiveStartForm f = new LiveStartForm(s, true, warn, sn, sr, auto ? 20 : 0))
                    {
                        DialogResult r = f.ShowDialog(home);
                        if (r == DialogResult.Yes) needResults = true;
                        else if (r != DialogResult.OK) return;
                        name = f.UserName; roll = f.UserRoll;
                    }
                }
                else
                {
                    // Information-only dialog for a session that cannot run now; Yes asks for the
                    // results.
                    using (LiveStartForm f = new LiveStartForm(s, false, warn, sn, sr, 0))
                        if (f.ShowDialog(home) == DialogResult.Yes) needResults = true;
                }
                // A results request ends the flow, even when a test could have started.
                if (needResults) { ShowResults(home, s); return; }
                if (!canWord && !canResume) return;

                EffLive.SaveUser(name, roll);
                // hidden tells the finally block to show the form again only when it really was
                // hidden.
                home.Hide(); hidden = true;
                // Returns only when the whole sequence is over, because every test and wait window
                // inside it is modal.
                RunSequence(s, name, roll, key);
            }
            finally
            {
                // Errors from showing the form again are swallowed so that Busy is always cleared.
                if (hidden) { try { home.Show(); home.Activate(); } catch { } }
                Busy = false;
            }
        }

        /// <summary>
        /// Whole minutes when sec divides by 60 (60 gives "1 minute", 120 gives "2 minutes", 0
        /// gives "0 minutes"); otherwise raw seconds (90 gives "90 seconds").
        /// </summary>
        private static string Mins(int sec) { return (sec % 60 == 0) ? (sec / 60) + " minute" + (sec / 60 == 1 ? "" : "s") : sec + " seconds"; }

        private static void ShowResults(Form home, LiveSession s)
        {
            var p = new Dictionary<string, object>(); p["id"] = s.Id;
            home.Cursor = Cursors.WaitCursor;
            // Asks the server for this session's results; a refusal is shown as information and no
            // results window opens.
            SrvReply r = EffServer.Call("live_results", EffLive.Key(), p, 20000);
            home.Cursor = Cursors.Default;
            if (!r.Ok) { MessageBox.Show(home, EffLive.Text(r.Err), "Live Test", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (LiveResultsForm f = new LiveResultsForm(s, r.P)) f.ShowDialog(home);
        }

        /// <summary>
        /// Linear search by Id; null means the paper is missing, which RunSequence reports to the
        /// user.
        /// </summary>
        private static Exercise Find(List<Exercise> all, string id) { foreach (Exercise x in all) if (x.Id == id) return x; return null; }

        /// <summary>
        /// Message box without an owner, for use while the main form is hidden.
        /// </summary>
        private static void Msg(string text, MessageBoxIcon icon) { MessageBox.Show(text, Branding.AppName + " - Live Test", MessageBoxButtons.OK, icon); }

        /// <summary>Asks the server to start one part (Word or Excel). If the server answers "wait",
        /// a countdown shows and the server is asked again when it reaches zero. Network, server and
        /// signature errors offer a retry; any other refusal is shown as a message box and null is
        /// returned.</summary>
        private static SrvReply StartPart(LiveSession s, string part, string name, string roll)
        {
            // Loops until the server accepts, the user cancels a wait or a retry, or another
            // refusal ends it with null.
            while (true)
            {
                SrvReply r = EffLive.StartPart(s.Id, part, name, roll);
                if (r.Ok) return r;
                if (r.Err == "wait")
                {
                    long at = (long)J.N(r.Raw, "at", 0);
                    // Seconds left until the server's "at" time; a time already passed becomes 2
                    // so a short count still runs before asking again, e.g. at 100 with server
                    // time 105 gives 2.
                    long sec = at - EffServer.ServerNow(); if (sec < 1) sec = 2;
                    using (LiveWaitForm w = new LiveWaitForm(part == "excel" ? "Excel test starts soon" : "Efficiency test starts soon", "Please wait.", sec))
                    { if (w.ShowDialog() != DialogResult.OK) return null; continue; }
                }
                // Only network, server and signature errors are retried; the user chooses between
                // Retry and Cancel.
                if (r.Err == "net" || r.Err == "server" || r.Err == "sig")
                {
                    DialogResult rr = MessageBox.Show(EffLive.Text(r.Err), Branding.AppName + " - Live Test", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                    if (rr == DialogResult.Retry) continue;
                    return null;
                }
                // "upcoming" gets its own text with the opening time from the raw reply; every
                // other refusal uses the shared EffLive text.
                if (r.Err == "upcoming") Msg("This test has not started yet. It opens on " + When((long)J.N(r.Raw, "from", 0)) + ".", MessageBoxIcon.Information);
                else Msg(EffLive.Text(r.Err), MessageBoxIcon.Warning);
                return null;
            }
        }

        /// <summary>Test window for one part with the given paper; the duration comes from the
        /// server's start reply. Returns the outcome (null if the window was closed).</summary>
        private static LiveOutcome RunTest(Exercise ex, SrvReply start, LiveSession s, string part, string name, string roll, string key)
        {
            // LiveRun carries the attempt id from the start reply and the student's details into
            // the test window; its Outcome is read back after the window closes.
            LiveRun lr = new LiveRun();
            lr.Aid = (int)J.N(start.P, "aid", 0); lr.SessionId = s.Id; lr.Part = part; lr.Name = name; lr.Roll = roll; lr.Gap = s.Gap; lr.Key = key;
            // The server's "dur" (falling back to the session's Dur) is in seconds and rounded to
            // whole minutes, at least 1: 650 gives 11, 20 gives 1, and 630 gives 10 because
            // Math.Round sends a midpoint to the even number.
            int min = Math.Max(1, (int)Math.Round(J.N(start.P, "dur", s.Dur) / 60.0));
            using (TestForm f = new TestForm(ex, min)) { f.Live = lr; f.ShowDialog(); }
            return lr.Outcome;
        }

        /// <summary>Runs what is left: the Word test (unless already submitted), the break counted
        /// down here, then the Excel test, and finally shows the results.</summary>
        private static void RunSequence(LiveSession s, string name, string roll, string key)
        {
            List<string> errs;
            // Load errors are ignored here; only the presence of the two papers matters.
            List<Exercise> all = ExerciseLoader.LoadAll(out errs);
            Exercise w = Find(all, s.WordEx), eEx = Find(all, s.ExcelEx);
            // Both papers must exist locally before any part starts; when both are missing the
            // Word id is named.
            if (w == null || eEx == null) { Msg("The test \"" + (w == null ? s.WordEx : s.ExcelEx) + "\" is not in this copy of the software. Please install the latest version of the software.", MessageBoxIcon.Warning); return; }
            // wMarks stays -1 while no Word mark is known, which selects the Excel-only summary at
            // the end.
            double wMarks = -1, wMax = 0;

            long nextEx;
            // Any W other than 0 is treated as an already submitted Word part.
            if (s.W == 0)   // Word test
            {
                SrvReply sr = StartPart(s, "word", name, roll); if (sr == null) return;
                LiveOutcome o = RunTest(w, sr, s, "word", name, roll, key); if (o == null) return;
                // A failed Word outcome stops the sequence before the break.
                if (o.Err.Length > 0) { Msg(EffLive.Text(o.Err), MessageBoxIcon.Warning); return; }
                wMarks = o.Marks; wMax = o.Max;
                // Here the Excel start time comes from the Word outcome, not from the session.
                nextEx = o.NextAt;
                Msg("Word test submitted.\n\nMarks: " + Fmt(o.Marks) + " / " + Fmt(o.Max) + (o.Queued ? "\n\n(Saved on this computer. It is sent automatically when the internet is back.)" : "") + "\n\nThe Excel test starts by itself " + Mins(s.Gap) + " after the Word test. Keep this software open.", MessageBoxIcon.Information);
            }
            else
            {
                // resuming after a Word test that was already submitted: the Excel test is next
                nextEx = s.WSub + s.Gap;
                // Word marks for the summary are known here only in the handoff flow, from the
                // chain data.
                if (Chain != null && Chain.W >= 0) { wMarks = Chain.W; wMax = Chain.WMax; }
            }

            // the break between the two tests
            long secE = nextEx - EffServer.ServerNow();
            // A start time that has already passed skips the break; for example nextEx 1300 with
            // server time 1250 counts down 50.
            if (secE > 0)
            {
                using (LiveWaitForm w2 = new LiveWaitForm("Break - Excel test starts in", "The MS Excel test (" + s.ExcelTitle + ") starts by itself when the time reaches zero.", secE))
                    if (w2.ShowDialog() != DialogResult.OK) return;
            }

            EffLive.FlushPending();   // any result queued earlier (no internet) is sent now
            // The Excel start goes through the same wait and retry loop as the Word start.
            SrvReply er = StartPart(s, "excel", name, roll); if (er == null) return;
            LiveOutcome e = RunTest(eEx, er, s, "excel", name, roll, key);
            if (e == null) return;
            if (e.Err.Length > 0) { Msg(EffLive.Text(e.Err), MessageBoxIcon.Warning); return; }
            // started from the handoff: the final window shows the typing results too
            if (Chain != null) { Chain.W = wMarks; Chain.WMax = wMax; Chain.E = e.Marks; Chain.EMax = e.Max; using (LiveFinalForm ff = new LiveFinalForm(Chain, (e.Queued ? "Saved on this computer. It is sent to the website automatically when the internet is back." : "All your results are submitted. The rank list is announced by the institute."))) ff.ShowDialog(); return; }
            // The Word line appears only when wMarks was set; after a resume through Open it is
            // -1, so only Excel is listed.
            string msg2 = (wMarks >= 0 ? "\n\nWord: " + Fmt(wMarks) + " / " + Fmt(wMax) + "\nExcel: " + Fmt(e.Marks) + " / " + Fmt(e.Max) : "\n\nExcel: " + Fmt(e.Marks) + " / " + Fmt(e.Max));
            Msg("Live test completed." + msg2 + (e.Queued ? "\n\n(Saved on this computer. It is sent automatically when the internet is back.)" : "") + "\n\nThe rank list is shown here after the institute announces the result (Live Test > Show Result).", MessageBoxIcon.Information);
        }

        // ---------------- Handoff (typing test) flow ----------------
        /// <summary>Fixed file path the Typing software leaves the handoff file in: the current user's
        /// application data folder.</summary>
        public static string HandoffFile
        {
            // The folder and file names are fixed, so the typing software and this one must agree
            // on them; ApplicationData is per user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine("ElvavioLive", "chain.json")); }
        }

        /// <summary>The handoff file if it exists and was written less than 3 hours ago, or null.</summary>
        public static string FindRecentHandoff()
        {
            // Local write time is compared with local now, so a file written 2.5 hours ago is
            // returned and one written 3 hours ago is not; any I/O error counts as no file.
            try { string f = HandoffFile; if (File.Exists(f) && (DateTime.Now - File.GetLastWriteTime(f)).TotalHours < 3) return f; } catch { }
            return null;
        }

        /// <summary>
        /// Errors are ignored so that a locked or vanished file never stops the flow.
        /// </summary>
        private static void TryDelete(string f) { try { if (f != null && File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>Reads the handoff file the Typing software left behind: the chain token, the
        /// student's name and roll number, and the typing results. Null if it is missing or has no token.</summary>
        private static ChainSummary LoadChain(string file)
        {
            try
            {
                if (file == null || !File.Exists(file)) return null;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The whole file is read as UTF-8; a body that is not a JSON object makes D return
                // null.
                Dictionary<string, object> d = J.D(ser.DeserializeObject(File.ReadAllText(file, System.Text.Encoding.UTF8)));
                if (d == null) return null;
                ChainSummary c = new ChainSummary();
                c.Token = J.S(d, "token", "");
                // The chain token is required; without it the handoff is treated as missing.
                if (c.Token.Length == 0) return null;
                c.Name = J.S(d, "name", ""); c.Roll = J.S(d, "roll", "");
                // -1 marks a missing language score, so later texts show "-" instead of 0.
                c.Hi = J.Has(d, "hi") ? J.N(d, "hi", 0) : -1; c.En = J.Has(d, "en") ? J.N(d, "en", 0) : -1;
                // mx defaults to 25 when it is absent.
                c.Mx = J.N(d, "mx", 25);
                return c;
            }
            catch { return null; }
        }

        /// <summary>The final "exam complete" window; note = a sentence about the outcome.</summary>
        private static void ShowChainFinal(Form home, ChainSummary c, string note)
        {
            // Modal over the main form; returns when the student closes it.
            using (LiveFinalForm f = new LiveFinalForm(c, note)) f.ShowDialog(home);
        }

        /// <summary>Runs the efficiency live test right after the typing test finished, in the same
        /// session. If no efficiency test is published, the final window says so and the handoff
        /// file is removed.</summary>
        public static void RunChain(Form home, string file)
        {
            // Same Busy guard as Open: the return is outside the try, so the flag is left
            // untouched.
            if (Busy) return;
            Busy = true;
            bool hidden = false;
            try
            {
                ChainSummary chain = LoadChain(file);
                // An unreadable or tokenless handoff is deleted so that it is not picked up again.
                if (chain == null) { TryDelete(file); return; }
                string key = EffLive.Key();
                // The handoff file is not deleted on this path.
                if (key.Length == 0) { ShowChainFinal(home, chain, "The Efficiency live test needs this software to be activated with your Efficiency key.\nActivate it, then press Submit Live Test again in the Typing software."); return; }
                SrvReply r;
                // Repeats the chain request until it succeeds, the user stops retrying, or a
                // refusal ends the chain.
                while (true)
                {
                    var p = new Dictionary<string, object>(); p["chain"] = chain.Token;
                    r = EffServer.Call("live_chain", key, p, 20000);
                    if (r.Ok) break;
                    if (r.Err == "net" || r.Err == "server" || r.Err == "sig")
                    { if (MessageBox.Show(EffLive.Text(r.Err), Branding.AppName + " - Live Test", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry) continue; return; }   // handoff kept, not deleted
                    // Any other refusal is final: it is shown in the final window and the handoff
                    // is removed.
                    ShowChainFinal(home, chain, EffLive.Text(r.Err));
                    TryDelete(file); return;
                }
                // The typing block is optional; without it the handoff's own scores stay.
                Dictionary<string, object> typ = J.D(r.P.ContainsKey("typ") ? r.P["typ"] : null);
                if (typ != null)
                {
                    // the server's typing results take the place of the handoff's
                    chain.Hi = J.Has(typ, "hi") ? J.N(typ, "hi", 0) : -1; chain.En = J.Has(typ, "en") ? J.N(typ, "en", 0) : -1; chain.Mx = J.N(typ, "mx", 25);
                    // A name shorter than two characters counts as missing; a roll number is taken
                    // only when empty.
                    if (chain.Name.Length < 2) chain.Name = J.S(typ, "name", "");
                    if (chain.Roll.Length == 0) chain.Roll = J.S(typ, "roll", "");
                }
                int sid = (int)J.N(r.P, "sid", 0);
                // sid 0 means no efficiency test is published, which ends the chain with the
                // handoff removed.
                if (sid == 0) { ShowChainFinal(home, chain, "No Efficiency live test is published right now. Your typing result is submitted."); TryDelete(file); return; }
                LiveSession s = new LiveSession();
                // Titles fall back to the exercise ids, and the next line gives Dur 600 and Gap
                // 300 when the reply lacks them.
                s.Id = sid; s.Title = J.S(r.P, "title", ""); s.WordEx = J.S(r.P, "word", ""); s.ExcelEx = J.S(r.P, "excel", ""); s.WordTitle = J.S(r.P, "wt", s.WordEx); s.ExcelTitle = J.S(r.P, "et", s.ExcelEx);
                s.Dur = (int)J.N(r.P, "dur", 600); s.Gap = (int)J.N(r.P, "gap", 300);
                s.W = (int)J.N(r.P, "w", 0); s.E = (int)J.N(r.P, "e", 0); s.WSub = (long)J.N(r.P, "wsub", 0);
                // RunSequence reads these marks back when the Word part is already submitted.
                if (J.Has(r.P, "wm")) { chain.W = J.N(r.P, "wm", 0); chain.WMax = J.N(r.P, "wx", 0); }   // Word test results
                if (J.Has(r.P, "em")) { chain.E = J.N(r.P, "em", 0); chain.EMax = J.N(r.P, "ex", 0); }
                // Both parts are already submitted, so nothing runs and the handoff is removed.
                if (s.W == 2 && s.E == 2)
                { ShowChainFinal(home, chain, "You have already completed the Efficiency live test."); TryDelete(file); return; }
                // the efficiency test has a start time still in the future: count down to it
                long wait = (long)J.N(r.P, "at", 0) - EffServer.ServerNow();
                // Only a session whose Word part has not started waits here; otherwise RunSequence
                // runs at once and StartPart handles any server wait.
                if (s.W == 0 && wait > 0)
                {
                    string info = "Your typing live test is submitted (Hindi: " + (chain.Hi >= 0 ? Fmt(chain.Hi) : "-") + " / " + Fmt(chain.Mx) + ",  English: " + (chain.En >= 0 ? Fmt(chain.En) : "-") + " / " + Fmt(chain.Mx) + ").\n\nThe Efficiency live test (MS Word " + s.Dur / 60 + " min, break " + Mins(s.Gap) + ", MS Excel " + s.Dur / 60 + " min) starts by itself when the time reaches zero. Keep this software open and the internet ON.";
                    using (LiveWaitForm wf = new LiveWaitForm("Efficiency live test starts in", info, wait))
                        if (wf.ShowDialog() != DialogResult.OK) { TryDelete(file); return; }
                }
                // Falls back to "Student" under the same two-character rule used for the name
                // above.
                string sn = chain.Name.Length >= 2 ? chain.Name : "Student";
                EffLive.SaveUser(sn, chain.Roll);
                // Cleared again in finally, so a later Open does not carry the token.
                EffLive.ChainToken = chain.Token;   // carried on the live test start
                // Set just before RunSequence, which uses it to show the combined final window.
                Chain = chain;
                home.Hide(); hidden = true;
                RunSequence(s, sn, chain.Roll, key);   // exam completed window at the end
                // Reached whether the sequence finished or was cancelled, so each handoff is used
                // only once.
                TryDelete(file);
            }
            finally
            {
                // Resets the chain state on every exit path, including exceptions.
                Chain = null; EffLive.ChainToken = "";
                if (hidden) { try { home.Show(); home.Activate(); } catch { } }
                Busy = false;
            }
        }

        /// <summary>
        /// Invariant culture with at most two decimals: 12.5 gives "12.5", 7.456 gives "7.46" and
        /// 10.0 gives "10".
        /// </summary>
        private static string Fmt(double d) { return d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
