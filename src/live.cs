/*
 * Holds the client logic and screens for a live test. EffLive.Sync first resends any queued part
 * results, then replaces the shared Sessions list and LicState with what the server returns.
 * StartPart and Submit each make one server call per test part. Submit falls back to an encrypted
 * file queue when the error looks temporary, and FlushPending empties that queue on a later call.
 * The forms collect the student's name and roll number, count down between parts and show the
 * ranked leaderboard. The pending file is shared state, so every read-modify-write of it runs
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EffTest
{
    /// <summary>
    /// One live test as reported by the server's sync reply; Sync fills every field from a short
    /// JSON key, using a default when the key is missing.
    /// </summary>
    public class LiveSession
    {
        public int Id;
        public string Title = "";
        public string WordEx = "";
        public string ExcelEx = "";
        /// <summary>
        /// Sync sets this to the "wt" value, falling back to WordEx when the reply has no such key;
        /// ExcelTitle works the same way with "et".
        /// </summary>
        public string WordTitle = "";
        public string ExcelTitle = "";
        public int Dur;
        public int Gap;
        public string State = "";
        public long From;
        public long To;
        public int Auto;
        /// <summary>
        /// A value of 1 adds the Show Result button to LiveStartForm.
        /// </summary>
        public int Results;
        public int W;
        public int E;
        public long WSub;
    }

    /// <summary>
    /// Result of one Submit call: Sent means the server accepted it, Queued means it was stored for
    /// resending, and when both are false Err holds the server's error code.
    /// </summary>
    public class LiveOutcome
    {
        public bool Sent;
        public bool Queued;
        public double Marks;
        public double Max;
        /// <summary>
        /// On success this is the server's "next_at" value; when queued it is the server clock plus
        /// the run's Gap.
        /// </summary>
        public long NextAt;
        public string Err = "";
    }

    /// <summary>
    /// State of one student's attempt, carried from the start of a part to its submission.
    /// </summary>
    public class LiveRun
    {
        public int Aid;
        public int SessionId;
        public int Gap;
        public string Part = "word";
        public string Name = "";
        public string Roll = "";
        /// <summary>
        /// Submit sends with this stored key, while FlushPending uses whatever key Key() returns at
        /// flush time.
        /// </summary>
        public string Key = "";
        public LiveOutcome Outcome;
    }

    public static class EffLive
    {
        /// <summary>
        /// Returns the key only when the stored licence text passes ServerLicense.IsServer,
        /// otherwise an empty string, which every caller here treats as "no key".
        /// </summary>
        public static string Key()
        {
            string raw = LicenseStore.Load();
            return ServerLicense.IsServer(raw) ? ServerLicense.KeyOf(raw) : "";
        }

        /// <summary>
        /// Turns a server or client error code into a message for the student; any code not listed,
        /// including an empty one, gets the generic website message.
        /// </summary>
        public static string Text(string err)
        {
            switch (err)
            {
                case "net":
                    return "Internet is needed for the live test. Turn it ON and try again.";
                case "sig":
                    return "Could not verify the answer from the website. Check the date / time of this computer and the internet.";
                case "upcoming":
                    return "This test has not started yet.";
                case "closed":
                    return "This live test is closed.";
                case "done":
                    return "You have already taken this test.";
                case "started":
                    return "This test was already started with this key. Please contact the institute if it was a mistake.";
                case "name":
                    return "Please enter your name.";
                case "expired":
                    return "Your plan has expired.";
                case "moved":
                    return "This key is not active on this computer.";
                case "revoked":
                    return "This key is blocked.";
                case "needword":
                    return "The Excel test comes after the Word test.";
                case "notyet":
                    return "The result is not announced yet.";
                case "invalid":
                    return "The website did not accept this request. Please activate the software again.";
                default:
                    return "Website problem. Please try again in a few minutes.";
            }
        }

        static string LastUserFile
        {
            get { return Path.Combine(AppPaths.DataDir, "live_user.txt"); }
        }

        /// <summary>
        /// Both outputs start empty, so a missing file, a one-line file or any read error still
        /// leaves the caller with usable strings.
        /// </summary>
        public static void LoadUser(out string name, out string roll)
        {
            name = "";
            roll = "";
            try
            {
                if (File.Exists(LastUserFile))
                {
                    // The first line is the name and the second the roll number, matching the
                    // layout SaveUser writes.
                    string[] v = File.ReadAllLines(LastUserFile, System.Text.Encoding.UTF8);
                    if (v.Length > 0) name = v[0];
                    if (v.Length > 1) roll = v[1];
                }
            }
            catch { }
        }

        public static void SaveUser(string name, string roll)
        {
            // The CRLF between the two values is what lets ReadAllLines in LoadUser split them
            // back into two lines; write errors are ignored.
            try { File.WriteAllText(LastUserFile, name + "\r\n" + roll, System.Text.Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Replaced as a whole only when Sync succeeds, so after a failed sync callers still see
        /// the previous list.
        /// </summary>
        public static List<LiveSession> Sessions = new List<LiveSession>();
        public static string LicState = "";
        /// <summary>
        /// Guards every load-modify-save of the pending file so two callers cannot both read it,
        /// each add an entry and overwrite the other's.
        /// </summary>
        static readonly object plock = new object();

        /// <summary>
        /// Returns false with err set to "licence" when there is no key, or to the server's code
        /// when the call fails; Sessions is untouched in both cases.
        /// </summary>
        public static bool Sync(out string err)
        {
            err = "";
            string key = Key();
            if (key.Length == 0)
            {
                err = "licence";
                return false;
            }
            // Queued results go out before the sync request, so the session state that comes back
            // already counts them.
            FlushPending();
            SrvReply rp = EffServer.Call("sync", key, null, 15000);
            if (!rp.Ok)
            {
                err = rp.Err;
                return false;
            }
            LicState = J.S(rp.P, "lic", "");
            var list = new List<LiveSession>();
            // A missing or non-list "live" value gives no sessions, and entries that are not
            // objects are skipped.
            foreach (object o in J.L(rp.P.ContainsKey("live") ? rp.P["live"] : null))
            {
                Dictionary<string, object> d = J.D(o);
                if (d == null) continue;
                LiveSession s = new LiveSession();
                s.Id = (int)J.N(d, "id", 0d);
                s.Title = J.S(d, "title", "");
                s.WordEx = J.S(d, "word", "");
                s.ExcelEx = J.S(d, "excel", "");
                s.WordTitle = J.S(d, "wt", s.WordEx);
                s.ExcelTitle = J.S(d, "et", s.ExcelEx);
                s.Dur = (int)J.N(d, "dur", 600);
                s.Gap = (int)J.N(d, "gap", 300);
                s.State = J.S(d, "st", "");
                s.From = (long)J.N(d, "from", 0d);
                s.To = (long)J.N(d, "to", 0d);
                s.Auto = (int)J.N(d, "auto", 0d);
                s.Results = (int)J.N(d, "res", 0d);
                s.W = (int)J.N(d, "w", 0d);
                s.E = (int)J.N(d, "e", 0d);
                s.WSub = (long)J.N(d, "wsub", 0d);
                list.Add(s);
            }
            Sessions = list;
            return true;
        }

        /// <summary>
        /// Asks the server to open one part ("word" or "excel") of a session for this name and roll
        /// number; the reply is returned unchanged for the caller to read.
        /// </summary>
        public static SrvReply StartPart(int id, string part, string name, string roll)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["id"] = id;
            body["part"] = part;
            body["name"] = name;
            body["roll"] = roll;
            return EffServer.Call("live_start", Key(), body, 20000);
        }

        /// <summary>
        /// Builds the submission payload: the five result numbers go in a nested "r" object, with
        /// the attempt id, name, roll and the q string at the top level.
        /// </summary>
        static Dictionary<string, object> Body(LiveRun run, double score, double max, int ok,
            int total, int secs, string q)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["score"] = score;
            r["max"] = max;
            r["ok"] = ok;
            r["total"] = total;
            r["secs"] = secs;
            return new Dictionary<string, object>
            {
                { "aid", run.Aid }, { "name", run.Name }, { "roll", run.Roll }, { "r", r }, { "q", q }
            };
        }

        /// <summary>
        /// Submits one finished part and reports what happened in a LiveOutcome whose Marks and Max
        /// start as the local score.
        /// </summary>
        public static LiveOutcome Submit(LiveRun run, double score, double max, int ok,
            int total, int secs, string q)
        {
            LiveOutcome oc = new LiveOutcome();
            oc.Marks = score;
            oc.Max = max;
            // The same dictionary is sent now and, on a temporary failure, stored in the queue, so
            // a resend carries exactly the data of the first try.
            Dictionary<string, object> body = Body(run, score, max, ok, total, secs, q);
            SrvReply rp = EffServer.Call("live_submit", run.Key, body, 25000);
            if (rp.Ok)
            {
                oc.Sent = true;
                // The server's marks and maximum replace the local ones when present, and the
                // local values remain when the reply lacks them.
                oc.Marks = J.N(rp.P, "marks", score);
                oc.Max = J.N(rp.P, "max", max);
                oc.NextAt = (long)J.N(rp.P, "next_at", 0d);
                return oc;
            }
            // Only these three codes count as temporary; any other error is returned in Err
            // without queueing.
            if (rp.Err == "net" || rp.Err == "server" || rp.Err == "sig")
            {
                // Internet problem. The student still takes the Excel test. When he
                // is offline, KEEP what was answered - queue it and send it when the
                // internet is back, so the administrator still gets every student's
                // marks.
                Enqueue(body);
                oc.Queued = true;
                // Example: with a server time of 1000 and a Gap of 300, NextAt becomes 1300, so
                // the student still gets a countdown to the next part while offline.
                oc.NextAt = EffServer.ServerNow() + run.Gap;
                return oc;
            }
            oc.Err = rp.Err;
            return oc;
        }

        // =========== OFFLINE QUEUE ===========
        // One shared, encrypted file of the part results that could not be sent
        // because the internet dropped in the middle of a live test. They are
        // re-sent as soon as the software talks to the site again.
        static string PendingFile
        {
            get { return Path.Combine(AppPaths.DataDir, "live_pending.dat"); }
        }

        /// <summary>
        /// Decrypts and parses the queue file; a missing file, or one that cannot be decrypted or
        /// parsed, yields an empty list.
        /// </summary>
        static List<object> LoadPending()
        {
            try
            {
                if (File.Exists(PendingFile))
                {
                    string raw = LicenseStore.Unprotect(File.ReadAllText(PendingFile));
                    var s = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // Raises the serializer's default size limit so a long queue still
                    // deserializes.
                    s.MaxJsonLength = int.MaxValue;
                    return J.L(s.DeserializeObject(raw));
                }
            }
            catch { }
            return new List<object>();
        }

        static void SavePending(List<object> l)
        {
            try
            {
                // An empty list deletes the file instead of writing an empty one, so the queue
                // holds nothing once everything has been sent.
                if (l.Count == 0)
                {
                    if (File.Exists(PendingFile)) File.Delete(PendingFile);
                    return;
                }
                var s = new System.Web.Script.Serialization.JavaScriptSerializer();
                s.MaxJsonLength = int.MaxValue;
                // The JSON is encrypted with LicenseStore.Protect before it is written, and
                // LoadPending reverses this with Unprotect.
                File.WriteAllText(PendingFile, LicenseStore.Protect(s.Serialize(l)));
            }
            catch { }
        }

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
            // Counts by reading and decrypting the whole file, under the lock so the count cannot
            // be taken halfway through a flush or an enqueue.
            lock (plock) return LoadPending().Count;
        }

        // Send every queued part result. Done parts are removed; a part that
        // failed for good (wrong key, moved to another PC) is removed too so a
        // broken item can never block the whole queue. Only network errors keep
        // an item for the next try.
        public static void FlushPending()
        {
            string key = Key();
            // Without a key nothing can be sent, so the queue stays as it is.
            if (key.Length == 0) return;
            lock (plock)
            {
                List<object> l = LoadPending();
                if (l.Count == 0) return;
                var keep = new List<object>();
                foreach (object o in l)
                {
                    Dictionary<string, object> body = J.D(o);
                    // An entry that is not an object is not added to keep, so it is gone after
                    // SavePending.
                    if (body == null) continue;
                    SrvReply rp = EffServer.Call("live_submit", key, body, 25000);
                    if (rp.Ok) continue;
                    // Only the temporary codes keep an item; for example, if one of three entries
                    // gets "net" and the other two succeed, the file is rewritten with just that
                    // one.
                    if (rp.Err == "net" || rp.Err == "server" || rp.Err == "sig") keep.Add(o);
                }
                SavePending(keep);
            }
        }
    }

    // Start screen of a live test: the student enters name and roll number.
    public class LiveStartForm : Form
    {
        TextBox txtName, txtRoll;
        Label lblMsg, lblAuto;
        /// <summary>
        /// Drives the automatic start countdown; it stays null when automatic start does not apply.
        /// </summary>
        Timer autoTimer;
        int autoLeft;
        public bool WantResults;
        public string UserName = "";
        public string UserRoll = "";

        /// <summary>
        /// Builds the start dialog. The name and roll boxes and the Start button appear only when
        /// canStart is true. A positive autoSecs keeps the window on top and may begin an automatic
        /// start.
        /// </summary>
        public LiveStartForm(LiveSession s, bool canStart, string info, string name, string roll,
            int autoSecs)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Live Test";
            ClientSize = new Size(620, 470);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = autoSecs > 0;

            Panel hdr = new Panel();
            hdr.Dock = DockStyle.Top;
            hdr.Height = 70;
            hdr.BackColor = Theme.Panel;
            Controls.Add(hdr);
            Label p = Theme.MakeLabel("Live Test", 19f, Color.White, true);
            p.Location = new Point(24, 8);
            hdr.Controls.Add(p);
            Label pp = Theme.MakeLabel(s.Title, 10.5f, Theme.Muted, false);
            pp.Location = new Point(26, 42);
            pp.MaximumSize = new Size(560, 0);
            hdr.Controls.Add(pp);

            int y = 86;
            Label txin = Theme.MakeLabel(info, 10.5f, Theme.Text, false);
            txin.MaximumSize = new Size(570, 0);
            txin.Location = new Point(24, y);
            Controls.Add(txin);
            // Each block moves y down so the next control sits below it; PreferredHeight allows
            // for a wrapped info text.
            y += txin.PreferredHeight + 14;

            if (canStart)
            {
                Label n1 = Theme.MakeLabel("Your name", 9.5f, Theme.Muted, false);
                n1.Location = new Point(24, y);
                Controls.Add(n1);
                txtName = new TextBox();
                txtName.Location = new Point(24, y + 22);
                txtName.Size = new Size(570, 30);
                txtName.MaxLength = 60;
                txtName.Font = Theme.F(12f);
                txtName.BackColor = Theme.Card;
                txtName.ForeColor = Theme.Text;
                txtName.BorderStyle = BorderStyle.FixedSingle;
                txtName.Text = name;
                Controls.Add(txtName);
                y += 62;
                Label n2 = Theme.MakeLabel("Roll number (optional)", 9.5f, Theme.Muted, false);
                n2.Location = new Point(24, y);
                Controls.Add(n2);
                txtRoll = new TextBox();
                txtRoll.Location = new Point(24, y + 22);
                txtRoll.Size = new Size(570, 30);
                txtRoll.MaxLength = 30;
                txtRoll.Font = Theme.F(12f);
                txtRoll.BackColor = Theme.Card;
                txtRoll.ForeColor = Theme.Text;
                txtRoll.BorderStyle = BorderStyle.FixedSingle;
                txtRoll.Text = roll;
                Controls.Add(txtRoll);
                y += 66;
            }

            lblMsg = Theme.MakeLabel("", 10f, Theme.Bad, false);
            lblMsg.MaximumSize = new Size(570, 0);
            lblMsg.Location = new Point(24, y);
            Controls.Add(lblMsg);

            // Counts down and begins the test by itself unless the student
            // changes the name or roll number.
            lblAuto = Theme.MakeLabel("", 10f, Theme.Warn, true);
            lblAuto.MaximumSize = new Size(570, 0);
            lblAuto.Location = new Point(24, y + 22);
            Controls.Add(lblAuto);

            // The buttons share one row along the bottom, and fx moves right after each optional
            // button so they never overlap.
            int by = ClientSize.Height - 62;
            int fx = 24;
            if (canStart)
            {
                Button bs = Theme.MakeButton("Start Test", Theme.Accent, 170, 42);
                bs.Location = new Point(fx, by);
                bs.Click += delegate { Go(); };
                Controls.Add(bs);
                AcceptButton = bs;
                fx += 184;
            }
            if (s.Results == 1)
            {
                Button br = Theme.MakeButton("Show Result", Theme.Good, 150, 42);
                br.Location = new Point(fx, by);
                br.Click += delegate
                {
                    WantResults = true;
                    // Yes with WantResults set lets the caller tell a request for results from a
                    // started test (OK) and from Close (Cancel).
                    DialogResult = DialogResult.Yes;
                    Close();
                };
                Controls.Add(br);
                fx += 164;
            }
            Button bc = Theme.MakeButton("Close", Theme.Card, 100, 42);
            // Close is placed from the right edge, so it stays there whatever optional buttons
            // appear on the left.
            bc.Location = new Point(ClientSize.Width - 124, by);
            bc.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(bc);

            // Automatic start needs a remembered name of at least two characters after trimming,
            // so Go will not stop at the name check.
            if (canStart && autoSecs > 0 && name.Trim().Length >= 2)
            {
                autoLeft = autoSecs;
                lblAuto.Text = "The test starts by itself in " + autoLeft + " seconds...  (change nothing, or press Close to cancel)";
                autoTimer = new Timer();
                autoTimer.Interval = 1000;
                autoTimer.Tick += delegate
                {
                    autoLeft--;
                    if (autoLeft <= 0)
                    {
                        autoTimer.Stop();
                        Go();
                    }
                    else
                        lblAuto.Text = "The test starts by itself in " + autoLeft + " seconds...  (change nothing, or press Close to cancel)";
                };
                // The countdown starts only once the window is visible, so the student sees every
                // second of it.
                Shown += delegate { autoTimer.Start(); };
                // The student touched something - let him choose himself.
                if (txtName != null)
                {
                    // Hooked after the boxes were filled, so setting their starting text does not
                    // count as a change; any later edit stops the automatic start.
                    txtName.TextChanged += StopAuto;
                    txtRoll.TextChanged += StopAuto;
                }
            }
        }

        /// <summary>
        /// Does something only while the countdown is running, so further edits after the first
        /// leave the label alone.
        /// </summary>
        void StopAuto(object s, EventArgs e)
        {
            if (autoTimer != null && autoTimer.Enabled)
            {
                autoTimer.Stop();
                lblAuto.Text = "Press Start Test when you are ready.";
            }
        }

        /// <summary>
        /// Accepts a trimmed name of at least two characters, otherwise shows a message and leaves
        /// the dialog open; on success it stores both values and closes with OK.
        /// </summary>
        void Go()
        {
            string name = txtName == null ? "" : txtName.Text.Trim();
            if (name.Length < 2)
            {
                lblMsg.Text = "Please enter your name.";
                return;
            }
            UserName = name;
            // txtRoll exists here because a name can only be typed when canStart created both
            // boxes.
            UserRoll = txtRoll.Text.Trim();
            if (autoTimer != null) autoTimer.Stop();
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && autoTimer != null)
            {
                autoTimer.Stop();
                autoTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Counts down a given number of seconds before the next part, closing with OK when the time
    /// runs out or with Cancel when the student presses Cancel.
    /// </summary>
    public class LiveWaitForm : Form
    {
        Label lblTime;
        Timer tm;
        long totalMs;
        /// <summary>
        /// Started in the field initializer, so the countdown is measured from when the form is
        /// built, not from when it is shown.
        /// </summary>
        Stopwatch sw = Stopwatch.StartNew();

        public LiveWaitForm(string headline, string text, long seconds)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Live Test";
            ClientSize = new Size(620, 330);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            // Negative seconds are clamped to zero, so such a form closes with OK on its first
            // tick.
            totalMs = Math.Max(0, seconds) * 1000;
            Label p = Theme.MakeLabel(headline, 17f, Color.White, true);
            p.Location = new Point(24, 20);
            p.MaximumSize = new Size(570, 0);
            Controls.Add(p);
            Label pp = Theme.MakeLabel(text, 10.5f, Theme.Muted, false);
            pp.Location = new Point(26, 60);
            pp.MaximumSize = new Size(570, 0);
            Controls.Add(pp);
            lblTime = Theme.MakeLabel("00:00", 44f, Theme.Warn, true);
            lblTime.Location = new Point(24, 130);
            Controls.Add(lblTime);
            Button bc = Theme.MakeButton("Cancel", Theme.Card, 110, 40);
            bc.Location = new Point(ClientSize.Width - 134, ClientSize.Height - 60);
            bc.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(bc);
            Label hh = Theme.MakeLabel("Keep this software open and the internet ON. If you cancel, the Excel test is not taken.", 9f, Theme.Muted, false);
            hh.Location = new Point(24, ClientSize.Height - 54);
            hh.MaximumSize = new Size(440, 0);
            Controls.Add(hh);
            tm = new Timer();
            tm.Interval = 250;
            tm.Tick += delegate { Tick(); };
            // One tick right on Shown shows the real time at once instead of the placeholder
            // "00:00".
            Shown += delegate { Tick(); tm.Start(); };
        }

        void Tick()
        {
            // The remaining time comes from the stopwatch instead of from counting ticks, so late
            // or skipped timer ticks do not make the clock drift.
            long left = totalMs - sw.ElapsedMilliseconds;
            if (left <= 0)
            {
                tm.Stop();
                try { System.Media.SystemSounds.Beep.Play(); }
                catch { }
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Rounds up to whole seconds, so 1 ms left still shows 00:01; for example 61,000 ms
            // gives sec 61 and the text "01:01".
            long sec = (left + 999) / 1000;
            lblTime.Text = (sec / 60).ToString("00") + ":" + (sec % 60).ToString("00");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && tm != null)
            {
                tm.Stop();
                tm.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class LiveResultsForm : Form
    {
        /// <summary>
        /// Shows a results reply: the student's own rank and marks in the header, an optional PDF
        /// button and the full leaderboard from the "lb" list.
        /// </summary>
        public LiveResultsForm(LiveSession s, Dictionary<string, object> p)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Live Test Result";
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Caps the window at 860 by 600 but shrinks it to fit the primary screen's working
            // area on small displays.
            ClientSize = new Size(Math.Min(860, wa.Width - 40), Math.Min(600, wa.Height - 70));
            StartPosition = FormStartPosition.CenterScreen;

            Panel hdr = new Panel();
            hdr.Dock = DockStyle.Top;
            hdr.Height = 96;
            hdr.BackColor = Theme.Panel;
            Controls.Add(hdr);
            Label pt = Theme.MakeLabel(J.S(p, "title", s.Title), 16f, Color.White, true);
            pt.Location = new Point(20, 10);
            hdr.Controls.Add(pt);

            Dictionary<string, object> me = J.D(p.ContainsKey("me") ? p["me"] : null);
            // Without a "me" object the student is told there is no result; otherwise the rank is
            // shown against the reply's "total" count.
            string line = me == null
                ? "You have no result in this test."
                : "Your rank: " + J.N(me, "r", 0d).ToString("0") + " of " + J.N(p, "total", 0d).ToString("0")
                  + "     Word: " + Mk(me, "w") + "     Excel: " + Mk(me, "e") + "     Total: " + Mk(me, "t");
            Label pm = Theme.MakeLabel(line, 11f, Theme.Good, true);
            pm.Location = new Point(22, 50);
            hdr.Controls.Add(pm);

            // BUTTONS - docked at the bottom. The bar is in Controls BEFORE the
            // marks list below, so the list fills only what is left above it.
            Panel bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 56;
            bar.BackColor = Theme.Bg;
            Controls.Add(bar);

            Button bc2 = Theme.MakeButton("Close", Theme.Accent, 120, 38);
            // bar.Width is still its default here, so the Right anchor is what keeps the button at
            // the right edge once the bar is docked and widened.
            bc2.Location = new Point(bar.Width - 140, 9);
            bc2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bc2.Click += delegate { Close(); };
            bar.Controls.Add(bc2);

            string pdf = J.S(p, "pdf", "");
            if (pdf.Length > 0 && pdf.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Button bp = Theme.MakeButton("Open result PDF", Theme.Good, 170, 38);
                bp.Location = new Point(16, 9);
                bp.Click += delegate { Assets.Open(pdf); };
                bar.Controls.Add(bp);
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
            // A missing or non-list "lb" value leaves the table empty, and rows that are not
            // objects are skipped.
            foreach (object o in J.L(p.ContainsKey("lb") ? p["lb"] : null))
            {
                Dictionary<string, object> d = J.D(o);
                if (d == null) continue;
                ListViewItem it = new ListViewItem(J.N(d, "r", 0d).ToString("0"));
                it.SubItems.Add(J.S(d, "name", ""));
                it.SubItems.Add(J.S(d, "roll", ""));
                it.SubItems.Add(Mk(d, "w"));
                it.SubItems.Add(Mk(d, "e"));
                it.SubItems.Add(Mk(d, "t"));
                lv.Items.Add(it);
            }
            Controls.Add(lv);
            // Bringing the list to the front makes docking place it last, so Fill takes only the
            // space between the header and the button bar.
            lv.BringToFront();
        }

        /// <summary>
        /// Formats a mark with at most two decimals in the invariant culture, e.g. 8 becomes "8"
        /// and 7.456 becomes "7.46"; a missing key shows "-".
        /// </summary>
        static string Mk(Dictionary<string, object> d, string k)
        {
            return J.Has(d, k) ? J.N(d, k, 0d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "-";
        }
    }
}
