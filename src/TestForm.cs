/*
 * Runs one timed Word or Excel test and then shows its result. TestForm builds a left panel with
 * the clock and one row per question, plus a right host panel. Once the form is shown it opens an
 * Office session, embeds it in the host panel and keeps it pinned there with a timer. Done buttons
 * check single questions through the same session. Submit, pressed by the student or fired when
 * the clock reaches zero, evaluates every question, totals the marks, then either saves locally or
 * sends the live result, closes Office, and shows ResultForm for local tests. The session field
 * and the submitting and finished flags are shared by every handler and gate what each one may
 * still do.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace EffTest
{
    /// <summary>Runs one test: Word/Excel embedded in the window, re-check per question, timer, submit.</summary>
    public class TestForm : Form
    {
        /// <summary>
        /// The exercise whose questions this form writes Passed, Note and Tries into; both the
        /// score and the result screen are read back from them.
        /// </summary>
        private readonly Exercise ex;
        /// <summary>
        /// totalSeconds stays fixed while remaining counts down once per tick; FinishLive uses
        /// their difference as the time spent.
        /// </summary>
        private int totalSeconds;
        private int remaining;
        private Timer timer;
        private Label lblTime, lblInfo, lblHost;
        private Panel host;
        private Button btnSubmit;
        private OfficeSession session;
        /// <summary>
        /// submitting is set once a submit is confirmed and finished once results exist. Done
        /// clicks, the lock timer and a second Submit all stop on either flag, and OnClosing skips
        /// its warning when finished is set.
        /// </summary>
        private bool finished, submitting;

        /// <summary>Debug only: show the layout without opening Office.</summary>
        public static bool NoOffice;

        /// <summary>Set when this test is a live/network test.</summary>
        public LiveRun Live;

        /// <summary>
        /// Kept so DoneQuestion can re-run the row layout after a sign label's text, and so its
        /// width, changes.
        /// </summary>
        private MethodInvoker relayoutAll;
        private Timer lockTimer;
        private Timer watchTimer;
        private ToolTip tip = new ToolTip();

        public TestForm(Exercise exercise, int minutes)
        {
            ex = exercise;
            // For example, 20 minutes gives 1200 seconds, shown as 20:00.
            totalSeconds = minutes * 60;
            remaining = totalSeconds;

            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - " + (ex.Type == "excel" ? "Excel" : "Word") + " Efficiency Test: " + ex.Title;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 560);

            // ---- left panel with dynamic width (~27% of screen) ----
            int side = Math.Max(340, Math.Min(400, Screen.PrimaryScreen.WorkingArea.Width*27/100));
            // side is 27% of the work area clamped to 340..400: a 1920-pixel screen gives 518,
            // capped to 400; a 1280 screen gives 345; a 1024 screen gives 276, raised to 340.
            Panel left = new Panel(); left.Dock = DockStyle.Left; left.Width = side;
            left.BackColor = Theme.Panel; left.Padding = new Padding(14);
            Controls.Add(left);

            Panel title = new Panel(); title.Dock = DockStyle.Top; title.Height = 92; title.BackColor = Theme.Card;
            left.Controls.Add(title);
            Label ltTime = Theme.MakeLabel("TIME LEFT", 9f, Theme.Muted, true); ltTime.Location = new Point(16,10);
            title.Controls.Add(ltTime);
            lblTime = Theme.MakeLabel("00:00", 28f, Color.White, true); lblTime.Location = new Point(14,28);
            title.Controls.Add(lblTime);
            lblInfo = Theme.MakeLabel(ex.Title + "  |  " + ex.Language, 9.5f, Theme.Muted, false);
            lblInfo.Location = new Point(176,30);
            // The width left after the panel padding (28), the label's x of 176 and a 6-pixel gap;
            // with side 400 that is 190. A height of 0 means no height limit, so long titles wrap
            // downward.
            lblInfo.MaximumSize = new Size(Math.Max(100, side - 28 - 176 - 6), 0);
            title.Controls.Add(lblInfo);
            Label lblQ = Theme.MakeLabel(ex.Questions.Count + " questions  |  " + ex.MaxMarks.ToString("0.##") + " marks", 9f, Theme.Muted, false);
            lblQ.MaximumSize = new Size(Math.Max(100, side - 28 - 176 - 6), 0);
            lblQ.Location = new Point(176, lblInfo.Bottom + 4);
            title.Controls.Add(lblQ);
            // The title card grows when the info labels wrapped, so the second label is never
            // clipped.
            title.Height = Math.Max(92, lblQ.Bottom + 12);

            // bottom Submit bar, docked above the question list
            Panel bot = new Panel(); bot.Dock = DockStyle.Bottom; bot.Height = 70; bot.BackColor = Theme.Panel;
            left.Controls.Add(bot);
            // side - 28 is the left panel's width inside its 14-pixel padding, so the button spans
            // it exactly.
            btnSubmit = Theme.MakeButton("Submit", Theme.Accent, side - 28, 46);
            btnSubmit.Location = new Point(0, 18);
            btnSubmit.Font = Theme.FB(11f);
            // false marks a manual submit, which asks for confirmation first.
            btnSubmit.Click += delegate { Submit(false); };
            bot.Controls.Add(btnSubmit);

            // scrollable question list (manual layout keeps every row the same height,
            // so nothing overlaps when the window gets smaller)
            FlowLayoutPanel qs = new FlowLayoutPanel();
            qs.Dock = DockStyle.Fill; qs.FlowDirection = FlowDirection.TopDown; qs.WrapContents = false;
            qs.AutoScroll = true; qs.BackColor = Theme.Panel;
            qs.Padding = new Padding(0, 10, 0, 0);
            left.Controls.Add(qs);
            // Docking follows z-order, so bringing the Fill list to the front makes it dock last
            // and take only the space between the title card and the Submit bar.
            qs.BringToFront();
            int qn = 1;
            var items = new List<Panel>();
            foreach (Question q in ex.Questions)
            {
                Panel it = new Panel(); it.Margin = new Padding(0,0,0,8); it.BackColor = Theme.Card;
                Label no = Theme.MakeLabel(qn.ToString(), 10f, Theme.Accent, true);
                no.Location = new Point(10, 9); it.Controls.Add(no);
                Label txt = new Label();
                txt.Text = q.Text;
                // Without this, an '&' in the question text would be treated as an access-key
                // marker instead of shown.
                txt.UseMnemonic = false;
                txt.Font = Theme.FFor(q.Text, 10.5f);
                txt.ForeColor = Theme.Text;
                txt.BackColor = Color.Transparent;
                txt.AutoSize = false;
                txt.Location = new Point(36, 8);
                it.Controls.Add(txt);
                Label mk = Theme.MakeLabel(q.Marks.ToString("0.##") + " marks", 8.5f, Theme.Muted, false);
                mk.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic); it.Controls.Add(mk);
                Button dn = Theme.MakeButton("Done", Theme.Accent, 78, 26);
                dn.Font = Theme.FB(9f);
                // qn is declared outside the loop and keeps changing, so each Done handler needs
                // its own copy of the zero-based index.
                int qi = qn - 1;
                Label signRef = Theme.MakeLabel("", 9.5f, Theme.Muted, true);
                signRef.AutoSize = true;
                dn.Click += delegate { DoneQuestion(qi, dn, signRef); };
                it.Controls.Add(dn);
                it.Controls.Add(signRef);
                // relayout reads these controls by position: [0] text, [1] marks, [2] Done button,
                // [3] result sign.
                it.Tag = new Control[] { txt, mk, dn, signRef };
                qs.Controls.Add(it);
                items.Add(it);
                qn++;
            }
            // exact row height = wrapped question text, measured by the TextRenderer
            MethodInvoker relayout = delegate
            {
                // Row width always leaves room for a vertical scrollbar, so rows do not jump when
                // one appears; 250 is the floor.
                int w = Math.Max(250, qs.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                foreach (Panel it in items)
                {
                    Control[] c = (Control[])it.Tag;
                    // The text starts at x 36 and keeps 14 pixels clear on the right.
                    int rw = w - 50;
                    // A fixed width with height 0 lets WordBreak return the wrapped height. For
                    // example, text wrapping to three lines of about 19 pixels gives about 57 + 4
                    // = 61.
                    int h = TextRenderer.MeasureText(c[0].Text, c[0].Font, new Size(rw, 0),
                        TextFormatFlags.WordBreak).Height + 4;
                    c[0].SetBounds(36, 8, rw, h);
                    c[1].Location = new Point(36, h + 12);
                    // The Done button is right-aligned 8 pixels from the row edge, on the line
                    // below the text.
                    c[2].Location = new Point(w - c[2].Width - 8, h + 8);
                    // The sign sits just left of the button but is pushed right if that would
                    // overlap the marks label; whichever position is further right wins.
                    c[3].Location = new Point(Math.Max(36 + c[1].PreferredSize.Width + 8,
                        c[2].Left - c[3].PreferredSize.Width - 8), h + 13);
                    // The 42 extra pixels hold the marks, button and sign line under the text, so
                    // every row fits its own text.
                    it.Size = new Size(w, h + 42);
                }
            };
            relayoutAll = relayout;
            // Sizes are only final after layout. The immediate call gives a first layout, Shown
            // fixes it once the window is maximized, and Resize follows later changes.
            qs.Resize += delegate { relayout(); };
            Shown += delegate { relayout(); };
            relayout();

            // ---- right host panel for Office ----
            host = new Panel();
            host.Dock = DockStyle.Fill; host.BackColor = Theme.Bg;
            // The host panel is added after the left panel and brought to the front, so it fills
            // the area to the right of it.
            Controls.Add(host);
            host.BringToFront();

            lblHost = Theme.MakeLabel("", 13f, Theme.Muted, false);
            lblHost.Location = new Point(30, 30);
            host.Controls.Add(lblHost);

            // Lets the session refit the Office window whenever the host panel changes size.
            host.Resize += delegate {
                if (session != null) session.Resize(host);
            };
            // follow the window whenever it moves (docked mode has no other way to know)
            Move += delegate { if (session != null && session.Docked) session.Resize(host); };
            // Re-activation also refits, in case the Office window shifted while this form was in
            // the background.
            Activated += delegate { if (session != null && session.Docked) session.Resize(host); };

            // The clock ticks every second but starts only once Office is ready (or in NoOffice
            // mode), so opening time is not charged to the student.
            timer = new Timer(); timer.Interval = 1000; timer.Tick += OnTick;
            ShowTime();

            // Office is opened from Shown through BeginInvoke, so the layout is visible before the
            // slow start blocks the UI thread.
            Shown += delegate {
                if (NoOffice)
                {
                    lblHost.Text = "(The real MS Word / Excel window will appear here)";
                    timer.Start();
                    return;
                }
                // open Office after the form is fully painted
                BeginInvoke((MethodInvoker)StartOffice);
            };
            // Asks before quitting an unfinished test and closes Office on the way out.
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Opens Office with retries, embeds it, starts the settle and lock timers and finally the
        /// clock. Any failure leaves an error in the host panel with Submit disabled and the clock
        /// not started.
        /// </summary>
        private void StartOffice()
        {
            string app = ex.Type == "excel" ? "Excel" : "Word";
            lblHost.Text = app + " is opening, please wait...";
            // Refresh and DoEvents paint the waiting text before the blocking start begins.
            lblHost.Refresh();
            Application.DoEvents();
            try
            {
                Exception last;
                // Each pass of OpenOfficeWithRetry makes up to six attempts. After a busy failure
                // the student can press Retry for another full round; Cancel, or any non-busy
                // error, rethrows the last exception into the catch below. last is set on every
                // false return, so the rethrow has an exception.
                while (!OpenOfficeWithRetry(app, out last))
                {
                    // Office never came back: help the student reach it
                    if (Com.IsBusy(last) || Com.LooksBusy(last.Message))
                    {
                        DialogResult rr = MessageBox.Show(this,
                            app + " is not answering yet.\r\n\r\nClose any " + app + " window or dialog box that is open (check the taskbar), then press Retry.",
                            "Please try again", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                        if (rr == DialogResult.Retry)
                        {
                            lblHost.Text = app + " is opening, please wait...";
                            lblHost.Refresh();
                            continue;
                        }
                    }
                    throw last;
                }
                // A failure here is ignored so the test still runs.
                try { session.InitWatch(ex); } catch { }
                session.EmbedInto(host);
                // The placeholder text stays only when the Office window could neither be embedded
                // nor docked, and then it tells the student to work in the separate window.
                if (session.Embedded || session.Docked) lblHost.Visible = false;
                else lblHost.Text = app + " could not be placed inside this window. Work in the " + app + " window, then press Submit on this screen.";
                // re-fit a few times while MDI / ribbon finish settling
                {
                    // Eight ticks at 700 ms refit the window for about 5.6 seconds, then the timer
                    // stops and disposes itself.
                    Timer settle = new Timer(); settle.Interval = 700; int n = 0;
                    settle.Tick += delegate {
                        if (session != null) session.Resize(host);
                        if (++n >= 8) { settle.Stop(); settle.Dispose(); }
                    };
                    settle.Start();
                }
                session.FocusOffice();
                // keep the Office window locked over the host panel
                lockTimer = new Timer(); lockTimer.Interval = 250;
                lockTimer.Tick += delegate {
                    if (session != null && !submitting && !finished) { try { session.Lock(host); } catch { } }
                };
                lockTimer.Start();
                // Starting the clock last means time is counted only once Office is usable.
                timer.Start();
            }
            catch (Exception ex2)
            {
                // On failure the clock was never started and Submit is disabled, so the form can
                // only be closed, which asks for confirmation because finished is false.
                lblHost.ForeColor = Theme.Bad;
                lblHost.Text = "Error: " + ex2.Message;
                btnSubmit.Enabled = false;
            }
        }

        /// <summary>Opens Office, retrying for a while when it is busy.</summary>
        private bool OpenOfficeWithRetry(string app, out Exception last)
        {
            last = null;
            // Paired with OfficeGraphics.Restore in CloseOffice.
            OfficeGraphics.Disable();
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                try
                {
                    // A fresh session object is made on every attempt; the failed one is closed
                    // and dropped in the catch below.
                    session = (ex.Type == "excel") ? (OfficeSession)new ExcelSession() : new WordSession();
                    session.Start(ex);
                    return true;
                }
                catch (Exception e)
                {
                    last = e;
                    try { if (session != null) session.Close(); } catch { }
                    session = null;
                    // Only busy-looking errors are retried; anything else ends the attempts at
                    // once with last set.
                    if (!Com.IsBusy(e) && !Com.LooksBusy(e.Message)) return false;
                    // Each wait pumps messages for 30 × 100 ms, about 3 seconds, so six attempts
                    // wait up to about 18 seconds in total.
                    lblHost.Text = app + " is busy, trying again (" + attempt + "/6)...";
                    lblHost.Refresh();
                    // pump messages while waiting so Office can answer
                    for (int k = 0; k < 30; k++) { Application.DoEvents(); Thread.Sleep(100); }
                }
            }
            return false;
        }

        /// <summary>Student pressed Done for question qi: check only that question now.</summary>
        private void DoneQuestion(int qi, Button btn, Label sign)
        {
            // Done is ignored before Office is open, while submitting and after the test ends, as
            // well as for an out-of-range index.
            if (session == null || submitting || finished) return;
            if (qi < 0 || qi >= ex.Questions.Count) return;

            // When the session reports it is not ready (an unfinished cell edit or an open dialog,
            // per the message), nothing is recorded and the student is sent back to Office.
            if (!session.PrepareForCheck(false))
            {
                MessageBox.Show(this, "Excel / Word is waiting for you: a cell is still being edited or a dialog box is open.\r\n\r\nFinish it (press Enter or close the dialog box) and then press Done again.",
                    "Finish your entry first", MessageBoxButtons.OK, MessageBoxIcon.Information);
                session.FocusOffice();
                return;
            }

            // Disabling the button during the check stops a double click from running it twice.
            btn.Enabled = false;
            Cursor = Cursors.WaitCursor;
            string note = "";
            bool ok = false;
            try
            {
                // An exception becomes a failed check with its message as the note, so it takes
                // the same busy test and result path as a normal failure.
                ok = session.CheckOne(ex, qi, out note);
            }
            catch (Exception ex2)
            {
                ok = false;
                note = ex2.Message;
            }
            finally { Cursor = Cursors.Default; }

            // Office got busy again: let the student try the same question once more
            if (!ok && Com.LooksBusy(note))
            {
                // For a busy note the question is left untouched (no Tries increment) and the
                // button is re-enabled for another attempt.
                btn.Enabled = true;
                MessageBox.Show(this, "Excel / Word is busy right now.\r\n\r\nClose any open dialog box, wait a moment and press Done again.",
                    "Please try again", MessageBoxButtons.OK, MessageBoxIcon.Information);
                session.FocusOffice();
                return;
            }

            Question q = ex.Questions[qi];
            // Tries counts every check that produced a result, right or wrong.
            q.Passed = ok; q.Note = note; q.Tries++;

            // A correct question keeps its button disabled, so it cannot be re-checked; a wrong
            // one is re-enabled as "Check again".
            if (ok)
            {
                sign.Text = "✔ Right"; sign.ForeColor = Theme.Good;
                btn.Text = "Done";
            }
            else
            {
                sign.Text = "✖ Wrong"; sign.ForeColor = Theme.Bad;
                btn.Text = "Check again";
                btn.Enabled = true;
            }
            try { tip.SetToolTip(sign, ok ? "Correct" : "Not correct yet"); } catch { }
            // The sign text changed width and its position depends on PreferredSize, so the rows
            // are laid out again.
            if (relayoutAll != null) relayoutAll();
            session.FocusOffice();
        }

        private void ShowTime()
        {
            // For example, remaining 125 shows "02:05"; the colour turns to warning at 60 seconds
            // or less and to bad at 30 or less.
            int m = remaining / 60, s = remaining % 60;
            lblTime.Text = m.ToString("00") + ":" + s.ToString("00");
            lblTime.ForeColor = remaining <= 30 ? Theme.Bad : (remaining <= 60 ? Theme.Warn : Theme.Text);
        }

        private void OnTick(object s, EventArgs e)
        {
            remaining--;
            ShowTime();
            // At zero the clock stops before the automatic submit, so no further ticks run.
            if (remaining <= 0) { timer.Stop(); Submit(true); }
        }

        private void Submit(bool auto)
        {
            // Submit can come from both the button and the clock, so a second call while one is
            // running or done does nothing.
            if (submitting || finished) return;

            if (!auto)
            {
                // The clock is paused while the confirmation box is open, so a tick cannot start
                // an automatic submit mid-dialog; answering No resumes it.
                timer.Stop();
                var r = MessageBox.Show(this, "Do you want to submit the test?", "Submit",
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) { timer.Start(); return; }
            }

            // finish any in-place edit before closing Office (otherwise answers are lost)
            if (session != null)
            {
                // The argument passes on whether this is an automatic submit; only a manual submit
                // turns back to the student when Office is not ready, while an automatic one
                // carries on.
                bool ready = session.PrepareForCheck(auto);
                if (!ready && !auto)
                {
                    MessageBox.Show(this, "Excel / Word is waiting for you: a cell is still being edited or a dialog box is open.\r\n\r\nPress Enter in the cell (or close the dialog box) and then click Submit again.",
                        "Finish your entry first", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    timer.Start();
                    session.FocusOffice();
                    return;
                }
            }

            // Setting submitting here stops the lock timer and any Done clicks while evaluation
            // runs.
            submitting = true;
            btnSubmit.Enabled = false;
            lblTime.Text = "Checking...";
            lblTime.Refresh();
            Cursor = Cursors.WaitCursor;

            try
            {
                // If evaluation throws, every question is marked failed with that message, so the
                // score below becomes 0.
                if (session != null) session.Evaluate(ex);
            }
            catch (Exception ex2)
            {
                foreach (Question q in ex.Questions) { q.Passed = false; q.Note = ex2.Message; }
            }

            double score = 0;
            // Only passed questions count, in full: marks 2, 3 and 5 with the first and third
            // passed give 7.
            foreach (Question q in ex.Questions) if (q.Passed) score += q.Marks;

            ResultRecord rec = new ResultRecord();
            rec.ExerciseId = ex.Id; rec.Score = score; rec.Max = ex.MaxMarks; rec.When = DateTime.Now;
            if (Live == null) ResultStore.Save(rec);      // live tests are sent to the institute instead

            // close Office now so Word/Excel do not keep running in the background
            CloseOffice();

            Cursor = Cursors.Default;
            // finished is set before any Close call so OnClosing does not ask again.
            finished = true;
            lblTime.Text = "Test finished";
            lblTime.ForeColor = Theme.Text;
            lblTime.Refresh();

            // A live test sends its result and closes; a local one shows the modal result screen,
            // then closes this form.
            if (Live != null) { FinishLive(score); }
            else
            {
                using (ResultForm rf = new ResultForm(ex, score, auto)) { rf.ShowDialog(this); }
                Close();
            }
        }

        /// <summary>Send the result of a live test and close the test.</summary>
        private void FinishLive(double score)
        {
            // det holds one character per question in order, for example "101" when the first and
            // third of three passed.
            int correct = 0;
            StringBuilder det = new StringBuilder();
            foreach (Question q in ex.Questions) { det.Append(q.Passed ? '1' : '0'); if (q.Passed) correct++; }
            // Time used is clamped to 1..totalSeconds; for example, 1200 total with 845 remaining
            // gives 355.
            int used = totalSeconds - remaining;
            if (used < 1) used = 1;
            if (used > totalSeconds) used = totalSeconds;

            lblTime.Text = "Sending...";
            lblTime.Refresh();
            Cursor = Cursors.WaitCursor;
            // The reply is stored on Live for the caller, and the cursor is restored even if
            // sending throws.
            try { Live.Outcome = EffLive.Submit(Live, score, ex.MaxMarks, correct, ex.Questions.Count, used, det.ToString()); }
            finally { Cursor = Cursors.Default; }

            // Setting finished before Close lets OnClosing close without its warning.
            finished = true;
            lblTime.Text = "Test submitted";
            Close();
        }

        /// <summary>
        /// Submit and OnClosing can both call this; the timers and the session are nulled, so a
        /// second call does nothing.
        /// </summary>
        private void CloseOffice()
        {
            if (watchTimer != null) { watchTimer.Stop(); watchTimer.Dispose(); watchTimer = null; }
            if (lockTimer != null) { lockTimer.Stop(); lockTimer.Dispose(); lockTimer = null; }
            if (session != null)
            {
                // Close errors are ignored and the session is dropped anyway, so the form can
                // still finish.
                try { session.Close(); } catch { }
                session = null;
                OfficeGraphics.Restore();
            }
        }

        /// <summary>
        /// An unfinished test asks first (with a stronger warning for live tests), and No cancels
        /// the close. Otherwise the clock stops and Office is closed.
        /// </summary>
        private void OnClosing(object s, FormClosingEventArgs e)
        {
            if (!finished)
            {
                DialogResult r = MessageBox.Show(this, Live != null
                    ? "This is a LIVE test. If you close it now, your result will NOT be saved and you can not take it again (only the institute can give another chance). Close anyway?"
                    : "If you close the test now, your score will not be saved. Close anyway?",
                    "Exit test", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) { e.Cancel = true; return; }
            }
            // Stopping the clock prevents a tick from calling Submit while the form is closing.
            timer.Stop();
            CloseOffice();
        }
    }

    /// <summary>Result screen: score, per-question table, Solution and Close.</summary>
    public class ResultForm : Form
    {
        /// <summary>
        /// Builds the score header, a per-question table and a hidden solution view that the
        /// Solution button toggles with the table.
        /// </summary>
        public ResultForm(Exercise ex, double score, bool timeUp)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Result - " + ex.Title;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The window is at most 980 × 700 and is shrunk to fit the work area with margins.
            ClientSize = new Size(Math.Min(980, wa.Width - 40), Math.Min(700, wa.Height - 70));
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterParent;

            double max = ex.MaxMarks;
            // For example, 7 of 10 marks gives 70 and counts as a pass. A maximum of 0 gives 0
            // instead of dividing by zero.
            double pct = max > 0 ? (score * 100.0 / max) : 0;
            // 60% is the line between the good and bad colours used below.
            bool pass = pct >= 60;

            Panel head = new Panel(); head.Dock = DockStyle.Top; head.Height = 150; head.BackColor = Theme.Panel;
            Controls.Add(head);
            Label ttl = Theme.MakeLabel(ex.Title, 17f, Color.White, true); ttl.Location = new Point(28,16);
            head.Controls.Add(ttl);
            if (timeUp)
            {
                Label tu = Theme.MakeLabel("Time is up - test was submitted automatically", 9.5f, Theme.Warn, false);
                tu.Location = new Point(30, 48); head.Controls.Add(tu);
            }

            int correct = 0; foreach (Question q in ex.Questions) if (q.Passed) correct++;

            var stats = new List<Control[]>();
            stats.Add(AddStat(head, "Maximum Marks", max.ToString("0.##"), Theme.Text, 28, 80));
            stats.Add(AddStat(head, "Marks Obtained", score.ToString("0.##"), pass ? Theme.Good : Theme.Bad, 250, 80));
            stats.Add(AddStat(head, "Your Score", Math.Round(pct).ToString("0") + "%", pass ? Theme.Good : Theme.Bad, 480, 80));
            stats.Add(AddStat(head, "Correct", correct + " / " + ex.Questions.Count, Theme.Text, 700, 80));
            head.Resize += delegate {
                // The four stats share the header width, each column clamped to 150..230; a
                // 800-pixel header gives (800 - 56) / 4 = 186 per column. Values stay 2 pixels
                // left of their captions, as AddStat places them.
                int w = Math.Max(150, Math.Min(230, (head.Width - 56) / 4));
                for (int k = 0; k < stats.Count; k++)
                {
                    stats[k][0].Left = 28 + k * w; stats[k][1].Left = 26 + k * w;
                }
            };

            Panel foot = new Panel(); foot.Dock = DockStyle.Bottom; foot.Height = 66; foot.BackColor = Theme.Bg;
            Controls.Add(foot);
            Button close = Theme.MakeButton("Close", Theme.Accent, 140, 40);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The Close button is kept 170 pixels from the right edge, here and in the Resize
            // handler below.
            close.Location = new Point(foot.Width - 170, 13);
            close.Click += delegate { Close(); };
            foot.Controls.Add(close);
            foot.Resize += delegate { close.Left = foot.Width - 170; };

            Button btnSol = Theme.MakeButton("Solution", Theme.Good, 190, 40);
            btnSol.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnSol.Location = new Point(24, 13);
            foot.Controls.Add(btnSol);

            Panel th = new Panel(); th.Dock = DockStyle.Top; th.Height = 44; th.BackColor = Theme.Card;
            Controls.Add(th);
            // The header row uses the same row type (first argument true) so its columns line up
            // with the data rows.
            ResultRow hr = new ResultRow(true, "S No.", "Question", "Maximum Marks", "Marks Obtained", "Correct / Incorrect", false, "");
            hr.Dock = DockStyle.Fill; th.Controls.Add(hr);

            FlowLayoutPanel list = new FlowLayoutPanel();
            list.Dock = DockStyle.Fill; list.FlowDirection = FlowDirection.TopDown;
            list.WrapContents = false; list.AutoScroll = true; list.BackColor = Theme.Bg;
            Controls.Add(list);
            int n = 1;
            foreach (Question q in ex.Questions)
            {
                // Obtained marks are either the full marks or 0; there is no partial credit.
                ResultRow row = new ResultRow(false, n.ToString(), q.Text, q.Marks.ToString("0.##"),
                    (q.Passed ? q.Marks : 0).ToString("0.##"), q.Passed ? "✔  Correct" : "✖  Incorrect", q.Passed, q.Note);
                row.Margin = new Padding(0);
                list.Controls.Add(row);
                n++;
            }
            list.Resize += delegate {
                foreach (Control c in list.Controls) c.Width = Math.Max(300, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
            };
            // Rows are sized once now as well, since the Resize handler may not run before the
            // form is shown.
            list.PerformLayout();
            foreach (Control c in list.Controls) c.Width = Math.Max(300, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
            list.BringToFront();
            // Docking follows z-order from the back: head and foot take the edges first, th docks
            // under head, and list, at index 0, fills what is left.
            foot.SendToBack(); head.SendToBack(); th.BringToFront();
            Controls.SetChildIndex(list, 0);

            // ---- solution panel (hidden until the button is pressed) ----
            Panel solHost = new Panel();
            // solHost is hidden until the button is pressed; at index 0 it covers the same fill
            // area as the table when shown.
            solHost.Dock = DockStyle.Fill; solHost.BackColor = Theme.Bg; solHost.Visible = false;
            FlowLayoutPanel solList = new FlowLayoutPanel();
            solList.Dock = DockStyle.Fill; solList.FlowDirection = FlowDirection.TopDown;
            solList.WrapContents = false; solList.AutoScroll = true; solList.BackColor = Theme.Bg;
            solList.Padding = new Padding(12, 10, 12, 10);
            solHost.Controls.Add(solList);
            Panel solHead = new Panel(); solHead.Dock = DockStyle.Top; solHead.Height = 54; solHead.BackColor = Theme.Card;
            Label solTitle = Theme.MakeLabel("Solution - what went wrong and what to do", 12f, Color.White, true);
            solTitle.Location = new Point(16, 14); solHead.Controls.Add(solTitle);
            CheckBox chkWrong = new CheckBox();
            chkWrong.Text = "Show only incorrect"; chkWrong.AutoSize = true;
            chkWrong.ForeColor = Theme.Text; chkWrong.BackColor = Color.Transparent; chkWrong.Font = Theme.F(10f);
            chkWrong.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            solHead.Controls.Add(chkWrong);
            solHead.Resize += delegate { chkWrong.Location = new Point(Math.Max(solTitle.Right + 10, solHead.Width - chkWrong.Width - 20), 16); };
            solHost.Controls.Add(solHead);
            Controls.Add(solHost);
            Controls.SetChildIndex(solHost, 0);

            var cards = new List<SolutionCard>();
            int sn = 1;
            foreach (Question q in ex.Questions)
            {
                // One card per question, with its text supplied by SolutionBook for this exercise
                // and question.
                SolutionCard c = new SolutionCard(sn, q, SolutionBook.For(ex, q));
                cards.Add(c); solList.Controls.Add(c); sn++;
            }
            MethodInvoker fitCards = delegate {
                // Cards span the list minus its padding and room for a scrollbar, with a floor of
                // 300.
                int w = Math.Max(300, solList.ClientSize.Width - solList.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
                foreach (SolutionCard c in cards) c.Width = w;
            };
            solList.Resize += delegate { fitCards(); };
            chkWrong.CheckedChanged += delegate {
                // With the box checked, only cards whose question did not pass stay visible.
                foreach (SolutionCard c in cards) c.Visible = !chkWrong.Checked || !c.Passed;
            };

            bool solMode = false;
            // Each press swaps between the table and the solution view; entering the solution view
            // refits the cards and scrolls back to the top.
            btnSol.Click += delegate {
                solMode = !solMode;
                th.Visible = !solMode;
                list.Visible = !solMode;
                solHost.Visible = solMode;
                btnSol.Text = solMode ? "Back to Result" : "Solution";
                if (solMode) { fitCards(); solList.AutoScrollPosition = new Point(0, 0); }
            };
        }

        /// <summary>
        /// Places a muted caption and, 20 pixels below it, a large value label, and returns both so
        /// the header's Resize handler can move them together.
        /// </summary>
        private static Control[] AddStat(Panel p, string cap, string val, Color col, int x, int y)
        {
            Label c = Theme.MakeLabel(cap, 9.5f, Theme.Muted, false);
            c.Location = new Point(x, y); p.Controls.Add(c);
            Label v = Theme.MakeLabel(val, 22f, col, true);
            v.Location = new Point(x - 2, y + 20); p.Controls.Add(v);
            return new Control[] { c, v };
        }
    }
}
