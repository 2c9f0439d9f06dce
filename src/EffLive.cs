/*
 * Talks to the live-test server and shows the dialogs around it. EffLive holds static state shared
 * by the forms: Sync fills Sessions and LicState, StartPart opens one part, and Submit sends a
 * score. If Submit fails with a network, server or signature error, it writes the same request
 * body to a file on disk, and FlushPending resends that file before every Sync. LiveStartForm
 * collects the name and roll and reports the choice through its DialogResult. LiveWaitForm counts
 * down the gap before the next part, and LiveResultsForm and LiveFinalForm show the ranking and
 * the summed scores. Every request uses the key of the stored licence, so nothing reaches the
 * server until a server licence is saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EffTest
{
    /// <summary>
    /// A live test assigned to this licence by the server: a Word part and an Excel part,
    /// with the window in which it may be taken (in server time).
    /// </summary>
    public class LiveSession
    {
        public int Id;
        public string Title = "";
        public string WordEx = "";
        public string ExcelEx = "";
        public string WordTitle = "";
        public string ExcelTitle = "";
        public int Dur;          // seconds
        public int Gap;          // seconds between the two parts
        public string State = ""; // upcoming | live | closed
        public long From;        // unix, server time
        public long To;
        public int Auto;
        public int Results;      // 1 = this user should open the result page
        public int W;
        public int E;
        public long WSub;
    }

    /// <summary>Scores of the live-test chain - what the final page shows.</summary>
    public class ChainSummary
    {
        public string Token = "";
        public string Name = "";
        public string Roll = "";
        /// <summary>
        /// Scores start at -1 so that a part never reported shows as a dash in LiveFinalForm and
        /// adds nothing to its total or its maximum.
        /// </summary>
        public double Hi = -1, En = -1;          // typing speed WPM, -1 = skipped
        public double Mx = 25;                   // typing max WPM
        public double W = -1, WMax = 0, E = -1, EMax = 0;
    }

    /// <summary>
    /// Result of Submit: Sent or Queued is set, or else the server's error code is copied into Err;
    /// Marks and Max start as the local score and are replaced by the server's values only when it
    /// accepts the submission.
    /// </summary>
    public class LiveOutcome
    {
        public bool Sent;
        public bool Queued;        // kept on this computer - will be sent when internet comes back
        public double Marks, Max;
        public string Err = "";
        /// <summary>
        /// Taken from the server's next_at when the score was sent, or estimated locally from
        /// ServerNow plus the gap when it was queued.
        /// </summary>
        public long NextAt;        // server time the next part may start
    }

    /// <summary>
    /// Carries one part's context into Submit: Key is the key sent with the request, and Gap gives
    /// the queued case its next start time.
    /// </summary>
    public class LiveRun
    {
        public int Aid;
        public int SessionId;
        public string Part = "word";
        public string Name = "";
        public string Roll = "";
        public string Key = "";
        public int Gap;                // seconds between parts
        public LiveOutcome Outcome;
    }

    public static class EffLive
    {
        /// <summary>
        /// Sync builds a fresh list and replaces this one as a whole, so after a failed Sync the
        /// previous list stays.
        /// </summary>
        public static List<LiveSession> Sessions = new List<LiveSession>();
        /// <summary>
        /// Set from the reply's lic value on each successful Sync.
        /// </summary>
        public static string LicState = "";
        public static string ChainToken = "";      // set when this session came from the Typing software

        /// <summary>
        /// Returns the key only when the stored licence is a server licence, otherwise an empty
        /// string, which Sync and FlushPending treat as having no licence.
        /// </summary>
        public static string Key()
        {
            string key = LicenseStore.Load();
            return ServerLicense.IsServer(key) ? ServerLicense.KeyOf(key) : "";
        }

        /// <summary>
        /// Turns an error code from the server or from this class into a message for the volunteer;
        /// any code not listed here falls to the generic website message.
        /// </summary>
        public static string Text(string err)
        {
            switch (err)
            {
                case "net": return "Internet is needed for the live test. Turn it ON and try again.";
                case "sig": return "Could not verify the answer from the website. Check the date / time of this computer and the internet.";
                case "upcoming": return "This test has not started yet.";
                case "closed": return "This live test is closed.";
                case "done": return "You have already taken this test.";
                case "started": return "This test was already started with this key. Please contact the institute if it was a mistake.";
                case "name": return "Please enter your name.";
                case "expired": return "Your plan has expired.";
                case "moved": return "This key is not active on this computer.";
                case "revoked": return "This key is blocked.";
                case "needword": return "The Excel test comes after the Word test.";
                case "notyet": return "The result is not announced yet.";
                case "invalid": return "The website did not accept this request. Please activate the software again.";
                case "chain": return "The hand-over from the Typing software is not valid. Press Submit Live Test again in the Typing software.";
                default: return "Website problem. Please try again in a few minutes.";
            }
        }

        // --- last typed name / roll (remember between runs so the volunteer types once) ---
        static string LastUserFile { get { return Path.Combine(AppPaths.DataDir, "live_user.txt"); } }

        /// <summary>
        /// Reads the name from the first line and the roll from the second; a missing file, a short
        /// file or any read error leaves both values empty instead of throwing.
        /// </summary>
        public static void LoadUser(out string name, out string roll)
        {
            name = ""; roll = "";
            try
            {
                if (File.Exists(LastUserFile))
                {
                    string[] l = File.ReadAllLines(LastUserFile, Encoding.UTF8);
                    if (l.Length > 0) name = l[0];
                    if (l.Length > 1) roll = l[1];
                }
            }
            catch { }
        }

        public static void SaveUser(string name, string roll)
        {
            // Writes the name and roll on two lines so LoadUser can split them again; failures are
            // swallowed, so the next run just starts with empty boxes.
            try { File.WriteAllText(LastUserFile, name + "\r\n" + roll, Encoding.UTF8); }
            catch { }
        }

        /// <summary>List the live tests assigned to this licence, and whether the licence itself is OK.</summary>
        public static bool Sync(out string err)
        {
            err = "";
            string key = Key();
            // Stops before any network call when no server licence is stored.
            if (key.Length == 0) { err = "licence"; return false; }
            // Resends queued scores first, so results kept offline reach the server before the
            // list is fetched; this runs under the queue lock and can make one request per queued
            // entry.
            FlushPending();

            // A failed call returns the reply's error code and leaves Sessions and LicState as
            // they were.
            SrvReply r = EffServer.Call("sync", key, null, 15000);
            if (!r.Ok) { err = r.Err; return false; }

            LicState = J.S(r.P, "lic");
            // The new list is assigned to Sessions only after the loop, so a reader never sees a
            // half-filled list.
            var list = new List<LiveSession>();
            foreach (object o in J.L(r.P.ContainsKey("live") ? r.P["live"] : null))
            {
                Dictionary<string, object> d = J.D(o);
                // Entries that are not objects are skipped instead of failing the whole sync.
                if (d == null) continue;
                var s = new LiveSession();
                s.Id = (int)J.N(d, "id");
                s.Title = J.S(d, "title");
                s.WordEx = J.S(d, "word");
                s.ExcelEx = J.S(d, "excel");
                s.WordTitle = J.S(d, "wt", s.WordEx);
                s.ExcelTitle = J.S(d, "et", s.ExcelEx);
                s.Dur = (int)J.N(d, "dur", 600);
                s.Gap = (int)J.N(d, "gap", 300);
                s.State = J.S(d, "st");
                s.From = (long)J.N(d, "from");
                s.To = (long)J.N(d, "to");
                s.Auto = (int)J.N(d, "auto");
                s.Results = (int)J.N(d, "res");
                s.W = (int)J.N(d, "w");
                s.E = (int)J.N(d, "e");
                s.WSub = (long)J.N(d, "wsub");
                list.Add(s);
            }
            Sessions = list;
            return true;
        }

        /// <summary>Starts one part of a live test on the server.</summary>
        public static SrvReply StartPart(int id, string part, string name, string roll)
        {
            var d = new Dictionary<string, object>();
            d["id"] = id; d["part"] = part; d["name"] = name; d["roll"] = roll;
            // The chain token is attached only when the Word part is started; an Excel start never
            // carries it.
            if (part == "word" && ChainToken.Length > 0) d["chain"] = ChainToken;
            return EffServer.Call("live_start", Key(), d, 20000);
        }

        // --- submit one part (with offline queueing) ---
        private static Dictionary<string, object> Body(LiveRun run, double score, double max, int ok, int total, int secs, string q)
        {
            // Nests the raw result numbers under r, beside the attempt id, name, roll and q. The
            // body holds everything a resend needs, because FlushPending sends it unchanged with
            // whatever key is current at that time.
            var r = new Dictionary<string, object>();
            r["score"] = score; r["max"] = max; r["ok"] = ok; r["total"] = total; r["secs"] = secs;
            return new Dictionary<string, object>
            {
                ["aid"] = run.Aid,
                ["name"] = run.Name,
                ["roll"] = run.Roll,
                ["r"] = r,
                ["q"] = q
            };
        }

        public static LiveOutcome Submit(LiveRun run, double score, double max, int ok, int total, int secs, string q)
        {
            var o = new LiveOutcome();
            o.Marks = score; o.Max = max;
            var body = Body(run, score, max, ok, total, secs, q);

            // Waits up to 25 seconds; on success the server's marks, max and next_at replace the
            // local values.
            SrvReply r = EffServer.Call("live_submit", run.Key, body, 25000);
            if (r.Ok)
            {
                o.Sent = true;
                o.Marks = J.N(r.P, "marks", score);
                o.Max = J.N(r.P, "max", max);
                o.NextAt = (long)J.N(r.P, "next_at");
                return o;
            }
            // Only these three errors are treated as temporary. The body is queued and the next
            // start is estimated locally; for example, a server time of 1000 plus a gap of 300
            // gives NextAt 1300.
            if (r.Err == "net" || r.Err == "server" || r.Err == "sig")
            {
                Enqueue(body);
                o.Queued = true;
                o.NextAt = EffServer.ServerNow() + run.Gap;
                return o;
            }
            // Any other error, such as closed or revoked, is returned without queueing, and Text
            // turns it into a message.
            o.Err = r.Err;
            return o;
        }

        // ------------------------------------------------- offline queue on disk
        static string PendingFile { get { return Path.Combine(AppPaths.DataDir, "live_pending.dat"); } }
        /// <summary>
        /// Serialises every read-modify-write of the pending file, so Enqueue, PendingCount and
        /// FlushPending running on different threads cannot lose each other's entries.
        /// </summary>
        static readonly object plock = new object();

        static List<object> LoadPending()
        {
            try
            {
                if (File.Exists(PendingFile))
                {
                    // The file content goes through LicenseStore.Unprotect before parsing; any
                    // failure, including a damaged file, yields an empty list.
                    string raw = LicenseStore.Unprotect(File.ReadAllText(PendingFile));
                    // The length limit is raised so that a long queue or large q strings are not
                    // rejected when the file is parsed.
                    var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    return J.L(js.DeserializeObject(raw));
                }
            }
            catch { }
            return new List<object>();
        }

        static void SavePending(List<object> l)
        {
            try
            {
                // An empty queue deletes the file instead of writing an empty list.
                if (l.Count == 0) { if (File.Exists(PendingFile)) File.Delete(PendingFile); return; }
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                File.WriteAllText(PendingFile, LicenseStore.Protect(js.Serialize(l)));
            }
            catch { }
        }

        /// <summary>
        /// Appends at the end, so FlushPending resends the entries in the order the parts were
        /// submitted.
        /// </summary>
        static void Enqueue(Dictionary<string, object> body)
        {
            lock (plock)
            {
                List<object> l = LoadPending();
                l.Add(body);
                SavePending(l);
            }
        }

        public static int PendingCount()
        {
            // Reads the file on every call; no count is cached.
            lock (plock) return LoadPending().Count;
        }

        public static void FlushPending()
        {
            string key = Key();
            // Without a server licence nothing is sent, and the queue stays on disk.
            if (key.Length == 0) return;
            // The lock is held across all network calls, so an Enqueue from another thread waits
            // until the flush ends.
            lock (plock)
            {
                List<object> l = LoadPending();
                if (l.Count == 0) return;
                var keep = new List<object>();
                foreach (object o in l)
                {
                    var d = J.D(o);
                    // An entry that is not an object is left out of keep and so removed from the
                    // file.
                    if (d == null) continue;
                    SrvReply r = EffServer.Call("live_submit", key, d, 25000);
                    if (r.Ok) continue;
                    if (r.Err == "net" || r.Err == "server" || r.Err == "sig") keep.Add(o);
                    // anything else (expired, revoked, closed...) will not ever succeed - drop it
                }
                // Rewrites the file with only the entries still waiting, in their old order; an
                // empty keep deletes it.
                SavePending(keep);
            }
        }
    }

    // ----------------------------------------------------------------- live test main
    public class LiveStartForm : Form
    {
        TextBox txtName, txtRoll;
        Label lblMsg, lblAuto;
        System.Windows.Forms.Timer autoTimer;
        int autoLeft;
        /// <summary>
        /// Set by the Show Result button, which closes the dialog with Yes; Start Test closes it
        /// with OK and Close with Cancel.
        /// </summary>
        public bool WantResults;
        /// <summary>
        /// Filled only by Go, after the name check has passed.
        /// </summary>
        public string UserName = "", UserRoll = "";

        /// <summary>
        /// canStart decides whether the name box, roll box and Start button are created at all;
        /// info is shown above them, and a positive autoSecs asks for the automatic start.
        /// </summary>
        public LiveStartForm(LiveSession s, bool canStart, string info, string name, string roll, int autoSecs)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Live Test";
            ClientSize = new Size(620, 470);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // Keeps the dialog above other windows whenever autoSecs is positive, even if the
            // countdown below does not run.
            TopMost = autoSecs > 0;

            Panel head = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Panel };
            Controls.Add(head);
            Label t = Theme.MakeLabel("Live Test", 19, Color.White, true);
            t.Location = new Point(24, 8);
            head.Controls.Add(t);
            Label sub = Theme.MakeLabel(s.Title, 10.5f, Theme.Muted);
            sub.Location = new Point(26, 42);
            sub.MaximumSize = new Size(560, 0);
            head.Controls.Add(sub);

            int y = 86;
            Label inf = Theme.MakeLabel(info, 10.5f, Theme.Text);
            inf.MaximumSize = new Size(570, 0);
            inf.Location = new Point(24, y);
            Controls.Add(inf);
            // Places the next row below the info label, using its preferred height plus a 14-pixel
            // gap.
            y += inf.PreferredHeight + 14;

            if (canStart)
            {
                Label ln = Theme.MakeLabel("Your name", 9.5f, Theme.Muted);
                ln.Location = new Point(24, y);
                Controls.Add(ln);
                txtName = new TextBox();
                txtName.Location = new Point(24, y + 22);
                txtName.Size = new Size(570, 30);
                txtName.MaxLength = 60;
                txtName.Font = Theme.F(12);
                txtName.BackColor = Theme.Card; txtName.ForeColor = Theme.Text;
                txtName.BorderStyle = BorderStyle.FixedSingle;
                txtName.Text = name;
                Controls.Add(txtName);
                y += 62;

                Label lr = Theme.MakeLabel("Roll number (optional)", 9.5f, Theme.Muted);
                lr.Location = new Point(24, y);
                Controls.Add(lr);
                txtRoll = new TextBox();
                txtRoll.Location = new Point(24, y + 22);
                txtRoll.Size = new Size(570, 30);
                txtRoll.MaxLength = 30;
                txtRoll.Font = Theme.F(12);
                txtRoll.BackColor = Theme.Card; txtRoll.ForeColor = Theme.Text;
                txtRoll.BorderStyle = BorderStyle.FixedSingle;
                txtRoll.Text = roll;
                Controls.Add(txtRoll);
                y += 66;
            }

            // The message and countdown labels sit under the last field, or directly under the
            // info text when canStart is false.
            lblMsg = Theme.MakeLabel("", 10, Theme.Bad);
            lblMsg.MaximumSize = new Size(570, 0);
            lblMsg.Location = new Point(24, y);
            Controls.Add(lblMsg);

            lblAuto = Theme.MakeLabel("", 10, Theme.Warn, true);
            lblAuto.MaximumSize = new Size(570, 0);
            lblAuto.Location = new Point(24, y + 22);
            Controls.Add(lblAuto);

            // Buttons are laid out left to right from bx, each one moving the next along; Close is
            // always placed at the right edge.
            int by = ClientSize.Height - 62;
            int bx = 24;
            if (canStart)
            {
                Button go = Theme.MakeButton("Start Test", Theme.Accent, 170, 42);
                go.Location = new Point(bx, by);
                go.Click += (x, e) => Go();
                Controls.Add(go);
                // Pressing Enter in either box presses Start Test.
                AcceptButton = go;
                bx += 184;
            }
            if (s.Results == 1)
            {
                Button res = Theme.MakeButton("Show Result", Theme.Good, 150, 42);
                res.Location = new Point(bx, by);
                res.Click += (x, e) => { WantResults = true; DialogResult = DialogResult.Yes; Close(); };
                Controls.Add(res);
                bx += 164;
            }
            Button cls = Theme.MakeButton("Close", Theme.Card, 100, 42);
            cls.Location = new Point(ClientSize.Width - 124, by);
            cls.Click += (x, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cls);

            // "Auto Live Test" from the Typing software - the name is already known, so the
            // countdown is plenty of time to change something; otherwise it starts by itself.
            if (canStart && autoSecs > 0 && name.Trim().Length >= 2)
            {
                // The automatic start needs a name of at least two characters, the same rule Go
                // checks, so the countdown does not end on the name error.
                autoLeft = autoSecs;
                lblAuto.Text = "The test starts by itself in " + autoLeft + " seconds...  (change nothing, or press Close to cancel)";
                autoTimer = new System.Windows.Forms.Timer();
                autoTimer.Interval = 1000;
                autoTimer.Tick += (x, e) =>
                {
                    // Counts down one second per tick; at zero it stops the timer before calling
                    // Go, so the tick cannot call Go a second time.
                    autoLeft--;
                    if (autoLeft <= 0)
                    {
                        autoTimer.Stop();
                        Go();
                    }
                    else lblAuto.Text = "The test starts by itself in " + autoLeft + " seconds...  (change nothing, or press Close to cancel)";
                };
                // Counting starts only once the form is visible, so setup before showing does not
                // use up the countdown.
                Shown += (x, e) => autoTimer.Start();
                // any typing by the volunteer stops the automatic start
                if (txtName != null)
                {
                    // The handlers are attached after the boxes were filled, so the prefilled name
                    // and roll do not stop the countdown themselves.
                    txtName.TextChanged += StopAuto;
                    txtRoll.TextChanged += StopAuto;
                }
            }
        }

        /// <summary>
        /// Acts only while the timer is running, so later typing does not overwrite the label
        /// again.
        /// </summary>
        void StopAuto(object s, EventArgs e)
        {
            if (autoTimer != null && autoTimer.Enabled)
            {
                autoTimer.Stop();
                lblAuto.Text = "Press Start Test when you are ready.";
            }
        }

        void Go()
        {
            // txtName is null when canStart was false, and the empty name then fails the check
            // below.
            string n = txtName == null ? "" : txtName.Text.Trim();
            // Names shorter than two characters after trimming are refused, and the dialog stays
            // open.
            if (n.Length < 2) { lblMsg.Text = "Please enter your name."; return; }
            UserName = n;
            // Reached only when the name box exists, and the roll box is always created together
            // with it.
            UserRoll = txtRoll.Text.Trim();
            // Stops the countdown in case Start Test was pressed while it was still running.
            if (autoTimer != null) autoTimer.Stop();
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Stops and releases the countdown timer together with the form.
            if (disposing && autoTimer != null) { autoTimer.Stop(); autoTimer.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>Countdown between two parts; closes with OK when the time is over.</summary>
    public class LiveWaitForm : Form
    {
        Label lblTime;
        System.Windows.Forms.Timer tm;
        long totalMs;
        /// <summary>
        /// Starts when the form object is created, so the wait is measured from construction, not
        /// from showing. A Stopwatch is not affected by changes to the computer's clock.
        /// </summary>
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        public LiveWaitForm(string headline, string text, long seconds)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Live Test";
            ClientSize = new Size(620, 330);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; TopMost = true;
            // Negative seconds count as zero, so the form closes on its first tick.
            totalMs = Math.Max(0, seconds) * 1000L;

            Label h = Theme.MakeLabel(headline, 17, Color.White, true);
            h.Location = new Point(24, 20);
            h.MaximumSize = new Size(570, 0);
            Controls.Add(h);
            Label t = Theme.MakeLabel(text, 10.5f, Theme.Muted);
            t.Location = new Point(26, 60);
            t.MaximumSize = new Size(570, 0);
            Controls.Add(t);

            lblTime = Theme.MakeLabel("00:00", 44, Theme.Warn, true);
            lblTime.Location = new Point(24, 130);
            Controls.Add(lblTime);

            Button cancel = Theme.MakeButton("Cancel", Theme.Card, 110, 40);
            cancel.Location = new Point(ClientSize.Width - 134, ClientSize.Height - 60);
            cancel.Click += (x, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            Label note = Theme.MakeLabel(
                "Keep this software open and the internet ON. If you cancel, the next test is not taken.",
                9, Theme.Muted);
            note.Location = new Point(24, ClientSize.Height - 54);
            note.MaximumSize = new Size(440, 0);
            Controls.Add(note);

            tm = new System.Windows.Forms.Timer();
            // Ticks four times a second so the display changes close to each whole second, even
            // though ticks are not exact.
            tm.Interval = 250;
            tm.Tick += (x, e) => Tick();
            // Runs one tick at once, so the first value appears without a 250 ms wait and a zero
            // wait closes the form immediately.
            Shown += (x, e) => { Tick(); tm.Start(); };
        }

        void Tick()
        {
            long left = totalMs - sw.ElapsedMilliseconds;
            if (left <= 0)
            {
                tm.Stop();
                // Playback errors are ignored so a missing sound cannot stop the form from
                // closing.
                try { System.Media.SystemSounds.Beep.Play(); } catch { }
                // OK tells the caller that the full wait ran out.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Rounds up so the display never shows 00:00 while time remains: 61001 ms left gives
            // 62 seconds, shown as 01:02, and 1 ms left shows 00:01.
            long s = (left + 999) / 1000;
            lblTime.Text = (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && tm != null) { tm.Stop(); tm.Dispose(); }
            base.Dispose(disposing);
        }
    }

    public class LiveResultsForm : Form
    {
        /// <summary>
        /// p is the server's result reply: title, me with this volunteer's rank and marks, total,
        /// the lb rows and an optional pdf link.
        /// </summary>
        public LiveResultsForm(LiveSession s, Dictionary<string, object> p)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Live Test Result";
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Caps the size at 860 x 600 but keeps it inside the screen's working area; for
            // example, an 800 x 560 area gives 760 x 490.
            ClientSize = new Size(Math.Min(860, work.Width - 40), Math.Min(600, work.Height - 70));
            StartPosition = FormStartPosition.CenterScreen;

            Panel head = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Panel };
            Controls.Add(head);
            Label t = Theme.MakeLabel(J.S(p, "title", s.Title), 16, Color.White, true);
            t.Location = new Point(20, 10);
            head.Controls.Add(t);
            Dictionary<string, object> me = J.D(p.ContainsKey("me") ? p["me"] : null);
            // Without a me entry, the header says there is no result instead of showing a rank.
            string line = me == null ? "You have no result in this test."
                : "Your rank: " + J.N(me, "r").ToString("0") + " of " + J.N(p, "total").ToString("0")
                  + "     Word: " + Mark(me, "w") + "     Excel: " + Mark(me, "e") + "     Total: " + Mark(me, "t");
            Label l2 = Theme.MakeLabel(line, 11, Theme.Good, true);
            l2.Location = new Point(22, 50);
            head.Controls.Add(l2);

            Panel bot = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Bg };
            Controls.Add(bot);
            Button close = Theme.MakeButton("Close", Theme.Accent, 120, 38);
            close.Location = new Point(bot.Width - 140, 9);
            // Anchored right, so the button keeps its 20-pixel right margin when docking widens
            // the panel from its default width.
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Click += (x, e) => Close();
            bot.Controls.Add(close);
            string pdf = J.S(p, "pdf");
            // Only an https link gets a button; any other pdf value is ignored.
            if (pdf.Length > 0 && pdf.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Button pb = Theme.MakeButton("Open result PDF", Theme.Good, 170, 38);
                pb.Location = new Point(16, 9);
                pb.Click += (x, e) => Assets.Open(pdf);
                bot.Controls.Add(pb);
            }

            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.BackColor = Theme.Card;
            lv.ForeColor = Theme.Text;
            lv.Font = Theme.F(10.5f);
            lv.BorderStyle = BorderStyle.None;
            lv.Columns.Add("Rank", 60);
            lv.Columns.Add("Name", 280);
            lv.Columns.Add("Roll", 110);
            lv.Columns.Add("Word", 80);
            lv.Columns.Add("Excel", 80);
            lv.Columns.Add("Total", 80);
            // Rows appear in the order of lb, and entries that are not objects are skipped.
            foreach (object o in J.L(p.ContainsKey("lb") ? p["lb"] : null))
            {
                Dictionary<string, object> d = J.D(o);
                if (d == null) continue;
                ListViewItem it = new ListViewItem(J.N(d, "r").ToString("0"));
                it.SubItems.Add(J.S(d, "name"));
                it.SubItems.Add(J.S(d, "roll"));
                it.SubItems.Add(Mark(d, "w"));
                it.SubItems.Add(Mark(d, "e"));
                it.SubItems.Add(Mark(d, "t"));
                lv.Items.Add(it);
            }
            Controls.Add(lv);
            // Brought to the front so it docks last and fills only the space left between the top
            // and bottom panels.
            lv.BringToFront();
        }

        /// <summary>
        /// Formats a mark with at most two decimals and a dot separator: 12.5 stays 12.5, 12.0
        /// becomes 12 and 7.456 becomes 7.46. A key for which J.Has is false shows a dash.
        /// </summary>
        static string Mark(Dictionary<string, object> d, string k)
        {
            return J.Has(d, k) ? J.N(d, k).ToString("0.##", CultureInfo.InvariantCulture) : "-";
        }
    }

    public class LiveFinalForm : Form
    {
        public LiveFinalForm(ChainSummary c, string note)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Live Test Result";
            ClientSize = new Size(620, 500);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; TopMost = true;

            Panel head = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Panel };
            Controls.Add(head);
            Label t = Theme.MakeLabel("Live Test - Final Result", 19, Color.White, true);
            t.Location = new Point(24, 8);
            head.Controls.Add(t);
            Label sub = Theme.MakeLabel(c.Name + (c.Roll.Length > 0 ? "   (Roll " + c.Roll + ")" : ""), 10.5f, Theme.Muted);
            sub.Location = new Point(26, 42);
            sub.MaximumSize = new Size(560, 0);
            head.Controls.Add(sub);

            // The four arrays line up by index, so a row's name, score and maximum come from the
            // same position; both typing rows share the single typing maximum.
            string[] names = { "Hindi Typing", "English Typing", "MS Word", "MS Excel" };
            double[] sc = { c.Hi, c.En, c.W, c.E };
            double[] mx = { c.Mx, c.Mx, c.WMax, c.EMax };
            double tot = 0, totMax = 0;
            int y = 92;
            for (int i = 0; i < 4; i++)
            {
                // A negative score marks a skipped part: it shows a dash and adds to neither the
                // total nor the maximum. For example, Hindi skipped, English 18 of 25, Word 40 of
                // 50 and Excel 30 of 50 give 88 out of 125.
                bool done = sc[i] >= 0;
                Panel row = new Panel { BackColor = Theme.Card };
                row.SetBounds(24, y, 572, 44);
                Controls.Add(row);
                Label nm = Theme.MakeLabel(names[i], 12, Theme.Text);
                nm.Location = new Point(16, 11);
                row.Controls.Add(nm);
                Label v = Theme.MakeLabel(done ? Fmt(sc[i]) + "  out of  " + Fmt(mx[i]) : "-",
                                        12.5f, done ? Theme.Good : Theme.Muted, true);
                v.Location = new Point(300, 10);
                row.Controls.Add(v);
                if (done) { tot += sc[i]; totMax += mx[i]; }
                // Rows are 44 pixels high with 6 pixels between them.
                y += 50;
            }
            Panel tr = new Panel { BackColor = Theme.Accent };
            tr.SetBounds(24, y + 6, 572, 56);
            Controls.Add(tr);
            Label tl = Theme.MakeLabel("TOTAL  (whole exam)", 13, Color.White, true);
            tl.Location = new Point(16, 15);
            tr.Controls.Add(tl);
            Label tv = Theme.MakeLabel(Fmt(tot) + "  out of  " + Fmt(totMax), 15, Color.White, true);
            tv.Location = new Point(300, 14);
            tr.Controls.Add(tv);
            // Leaves room for the 56-pixel total bar before the note.
            y += 76;

            Label nt = Theme.MakeLabel(note, 9.5f, Theme.Muted);
            nt.MaximumSize = new Size(572, 0);
            nt.Location = new Point(24, y);
            Controls.Add(nt);

            Button ok = Theme.MakeButton("Close", Theme.Good, 120, 40);
            ok.Location = new Point(ClientSize.Width - 144, ClientSize.Height - 58);
            ok.Click += (x, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);
        }

        /// <summary>
        /// Same format as Mk in LiveResultsForm: at most two decimals and an invariant dot, so 40.0
        /// shows as 40.
        /// </summary>
        static string Fmt(double d) { return d.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
