/*
 * Builds the home window. It lists exercises in a Word column and an Excel column, marks each row
 * free or locked from the current licence, and opens a modal test when a row is started. Three
 * background paths feed it: a one-off server re-check of the stored licence when the window is
 * first shown, a live-exam timer that syncs scheduled sessions and drives the red banner, and an
 * update timer that looks for a new version. Worker threads only fetch data, and every result goes
 * back through BeginInvoke before it touches controls or the licence store. The busyTest flag is
 * set around every test, chain or live flow, and it holds back the pop-ups from both timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace EffTest
{
    // ---------------- Home (main menu) ----------------
    public class HomeForm : Form
    {
        FlowLayoutPanel wordList;
        FlowLayoutPanel excelList;
        /// <summary>
        /// Cached licence state. UpdateStatus refreshes it on every Reload, and LiveTick and
        /// Reload's lock flags read it.
        /// </summary>
        LicenseInfo lic;
        Label lblStatus;
        Panel statusHead;
        ToolStrip tool;
        ToolStripButton btnActivate;
        /// <summary>
        /// Set before this form is shown to start a test chain at once. The first Shown handler
        /// takes it and clears it, so the chain runs a single time even if another home window is
        /// created later.
        /// </summary>
        public static string StartChain; // PERSIS: test baru mulai sekaligus (auto/tombol Mulai)
        /// <summary>
        /// True while a test, chain or live flow runs. LiveTick, StartLive and TryShowUpdate check
        /// it so no second window opens over the test.
        /// </summary>
        bool busyTest;
        Panel liveBar;
        Label liveLbl;
        Timer liveTimer;
        Timer updTimer;
        ToolStripMenuItem mUpd;
        /// <summary>
        /// Latest update found by the last successful check. It is null when the copy is current,
        /// and ShowUpdate then does nothing.
        /// </summary>
        UpdateInfo updInfo;
        /// <summary>
        /// updBusy stops overlapping checks. updPending marks an update waiting for a test to end.
        /// updShown records that the dialog has appeared this session, so optional updates pop up
        /// only once.
        /// </summary>
        bool updBusy;
        bool updPending;
        bool updShown;

        /// <summary>
        /// Session chosen by the last AfterSync; clicking the banner passes it to StartLive.
        /// </summary>
        LiveSession liveSession;
        readonly HashSet<int> livePrompted = new HashSet<int>();

        public HomeForm(LicenseInfo li)
        {
            lic = li;
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency";
            // Shown handlers run in the order they are added: the licence re-check first, then the
            // start chain, then the two timers.
            Shown += delegate { BackgroundVerify(); }; // cek ulang ke server setelah jendela siap

            // PERSIS: test baru yang mulai langsung (tanpa konfirmasi) setelah jendela tampil
            Shown += delegate
            {
                if (StartChain == null)
                    return;
                string cf = StartChain;
                StartChain = null;
                // BeginInvoke defers the chain until the Shown event has finished, so the home
                // window is painted before the chain's windows open. busyTest is cleared in
                // finally, so a chain that throws does not leave the timers blocked.
                this.BeginInvoke((MethodInvoker)delegate
                {
                    busyTest = true;
                    try
                    {
                        LiveFlow.RunChain(this, cf);
                    }
                    finally
                    {
                        busyTest = false;
                    }
                    Reload();
                });
            };
            // For example, a 1366x728 work area gives a client size of min(1180, 1326) = 1180 by
            // min(740, 658) = 658. Since 728 < 820, the window then opens maximised anyway.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Math.Min(1180, wa.Width - 40), Math.Min(740, wa.Height - 70));
            MinimumSize = new Size(900, 540);
            StartPosition = FormStartPosition.CenterScreen;
            if (wa.Height < 820 || wa.Width < 1250) // desktop kecil: langsung tampil maksimal
                WindowState = FormWindowState.Maximized;

            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 78;
            head.BackColor = Theme.Panel;
            Controls.Add(head);

            Bitmap lg = Assets.Logo();
            if (lg != null)
            {
                PictureBox pic = new PictureBox();
                pic.Size = new Size(58, 58);
                pic.Location = new Point(20, 10);
                pic.SizeMode = PictureBoxSizeMode.Zoom;
                pic.Image = lg;
                pic.BackColor = Color.White;
                head.Controls.Add(pic);
            }
            Label lbl = Theme.MakeLabel("Elvavio Efficiency", 19F, Color.White, true);
            lbl.Location = new Point(90, 10);
            head.Controls.Add(lbl);
            Label sub = Theme.MakeLabel("MS Word & MS Excel Efficiency Practice and Test   |   Developed by Privalin Services (Alex Doe 555-0100)", 9.5F, Theme.Muted, false);
            sub.Location = new Point(92, 46);
            head.Controls.Add(sub);
            lblStatus = Theme.MakeLabel("", 9.5F, Theme.Warn, true);
            // status dibuat rata bawah tombol Reload (b.4)
            lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            head.Controls.Add(lblStatus);
            Button btnReload = Theme.MakeButton("Reload", Theme.Card, 90, 34);
            btnReload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The right anchor keeps the button 116 px from the right edge. The Resize handler
            // re-applies that and re-places the status label, whose left edge depends on its own
            // text width.
            btnReload.Location = new Point(head.Width - 116, 22);
            btnReload.Click += delegate { Reload(); };
            head.Controls.Add(btnReload);
            head.Resize += delegate
            {
                btnReload.Left = head.Width - 116;
                PlaceStatus(head);
            };
            statusHead = head;

            // toolbar: Icons
            tool = new ToolStrip();
            tool.GripStyle = ToolStripGripStyle.Hidden;
            tool.BackColor = Color.FromArgb(28, 52, 92);
            tool.ForeColor = Color.White;
            tool.Renderer = new DarkToolRenderer();
            tool.ImageScalingSize = new Size(24, 24);
            tool.Padding = new Padding(10, 4, 10, 4);
            // The toolbar holds only this button, and UpdateStatus hides it once the licence is
            // valid.
            btnActivate = new ToolStripButton("Activate Software", Assets.Icon("key"));
            btnActivate.ForeColor = Color.White;
            btnActivate.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            btnActivate.Padding = new Padding(8, 4, 8, 4);
            btnActivate.Click += delegate { DoActivate(); };
            tool.Items.Add(btnActivate);

            tool.Dock = DockStyle.Top;
            Controls.Add(tool);

            MenuStrip ms = new MenuStrip();
            ms.BackColor = Theme.Panel;
            ms.ForeColor = Color.White;
            ms.Renderer = new DarkToolRenderer();
            ms.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            ms.Padding = new Padding(10, 6, 10, 6);  // nafas di kanan-kiri menu
            ToolStripMenuItem mFile = new ToolStripMenuItem("File");
            ToolStripMenuItem mAct = new ToolStripMenuItem("Activation");
            mAct.Click += delegate { DoActivate(); };
            ToolStripMenuItem mLive = new ToolStripMenuItem("Live Test");
            mLive.Click += delegate { StartLive(null, false); };
            ToolStripMenuItem mReload = new ToolStripMenuItem("Reload Tests");
            mReload.Click += delegate { Reload(); };
            ToolStripMenuItem mExit = new ToolStripMenuItem("Exit");
            mExit.Click += delegate { Close(); };
            mFile.DropDownItems.AddRange(new ToolStripItem[] { mReload, new ToolStripSeparator(), mExit });
            ToolStripMenuItem mHelp = new ToolStripMenuItem("Help");
            ToolStripMenuItem mWeb = new ToolStripMenuItem("Visit Website");
            mWeb.Click += delegate { Assets.Open("https://www.example.com"); };
            ToolStripMenuItem mAbout = new ToolStripMenuItem("About");
            mAbout.Click += delegate
            {
                MessageBox.Show(this, "Elvavio Efficiency   (version 1.1.4)\n\nDeveloped by Privalin Services (Alex Doe 555-0100)\n\nContact Elvavio Typing for an activation key.", "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            ToolStripMenuItem mUpdChk = new ToolStripMenuItem("Check for Updates");
            mUpdChk.Click += delegate { StartUpdateCheck(true); };
            mHelp.DropDownItems.AddRange(new ToolStripItem[] { mUpdChk, new ToolStripSeparator(), mAbout });
            // Top-level items get the large menu font. Every dropdown item, separators included,
            // gets its own smaller font.
            foreach (ToolStripMenuItem top in new ToolStripMenuItem[] { mFile, mAct, mLive, mHelp })
            {
                top.ForeColor = Color.White;
                top.Font = ms.Font;
                top.Padding = new Padding(10, 4, 10, 4);
                foreach (ToolStripItem it in top.DropDownItems)
                    it.Font = new Font("Segoe UI", 12F);
                ms.Items.Add(top);
            }
            // menu notifikasi update - hanya muncul bila ada versi baru (b.3)
            mUpd = new ToolStripMenuItem("Update available");
            // Right alignment puts the item at the far end of the menu bar. It stays hidden until
            // AfterUpdateCheck finds a newer version.
            mUpd.Alignment = ToolStripItemAlignment.Right;
            mUpd.Visible = false;
            mUpd.ForeColor = Theme.Warn;
            mUpd.Font = ms.Font;
            mUpd.Padding = new Padding(10, 4, 10, 4);
            mUpd.Click += delegate { ShowUpdate(); };
            ms.Items.Add(mUpd);
            ms.Dock = DockStyle.Top;
            Controls.Add(ms);
            MainMenuStrip = ms;

            TableLayoutPanel cols = new TableLayoutPanel();
            cols.Dock = DockStyle.Fill;
            cols.ColumnCount = 2;
            cols.RowCount = 1;
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            cols.Padding = new Padding(18, 14, 18, 14);
            cols.BackColor = Theme.Bg;
            Controls.Add(cols);
            // Docking is laid out in reverse z-order. BringToFront puts this Fill panel at index
            // 0, so it is placed last and takes only the space the Top bars leave.
            cols.BringToFront();

            // bar status "Live Test aktif" (b.2) - muncul utk peserta terdaftar
            liveBar = new Panel();
            liveBar.Dock = DockStyle.Top;
            liveBar.Height = 40;
            liveBar.BackColor = Color.FromArgb(190, 60, 40);
            liveBar.Cursor = Cursors.Hand;
            liveBar.Visible = false;
            liveLbl = Theme.MakeLabel("", 11.5F, Color.White, true);
            liveLbl.Location = new Point(20, 9);
            liveBar.Controls.Add(liveLbl);
            liveBar.Click += delegate { StartLive(liveSession, false); };
            liveLbl.Click += delegate { StartLive(liveSession, false); };
            Controls.Add(liveBar);
            // Index 1 puts the banner just behind the columns in z-order. The layout from top to
            // bottom then becomes menu, toolbar, header, banner, columns.
            Controls.SetChildIndex(liveBar, 1);

            // pengecekan otomatis ke server: jadwal ujian yang aktif (b.2)
            liveTimer = new Timer();
            // This Windows Forms timer ticks on the UI thread. The first tick comes 4 s after the
            // window shows, and AfterSync resets the interval after every successful sync.
            liveTimer.Interval = 4000;
            liveTimer.Tick += delegate { LiveTick(); };
            Shown += delegate { liveTimer.Start(); };
            FormClosed += delegate { liveTimer.Stop(); };

            // cek update otomatis berkala (b.3)
            updTimer = new Timer();
            // After the first check, AfterUpdateCheck sets 5 min after a network error and 30 min
            // otherwise. TryShowUpdate switches to 20 s while an update waits for a test to end.
            updTimer.Interval = 6000; // cek awal cepat setelah tampil, lalu 30 menit
            updTimer.Tick += delegate { UpdateTick(); };
            Shown += delegate { updTimer.Start(); };
            FormClosed += delegate { updTimer.Stop(); };

            cols.Controls.Add(MakeColumn("Word Efficiency", "W", Theme.WordBlue, out wordList), 0, 0);
            cols.Controls.Add(MakeColumn("Excel Efficiency", "X", Theme.ExcelGreen, out excelList), 1, 0);
            // This call must come after both columns exist, because Reload fills wordList and
            // excelList and calls UpdateStatus.
            Reload();
        }

        void AddTool(string text, System.Drawing.Image img, string url)
        {
            ToolStripButton b = new ToolStripButton(text, img);
            b.ForeColor = Color.White;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            string u = url;
            b.Click += delegate { Assets.Open(u); };
            tool.Items.Add(b);
        }

        void PlaceStatus(Panel head)
        {
            if (lblStatus == null)
                return;
            // Places the label 14 px left of the Reload button. For example, a head width of 1180
            // and a label width of 200 give x = 1180 - 116 - 14 - 200 = 850.
            lblStatus.Location = new Point(head.Width - 116 - 14 - lblStatus.Width, 30);
        }

        void UpdateStatus()
        {
            // The order of the checks matters: Valid wins, then Expired, then ClockBack, so a
            // licence flagged both expired and clock-back reads as expired.
            lic = LicenseStore.Check();
            if (lic.Valid)
            {
                lblStatus.Text = lic.Expiry.HasValue ? "ACTIVATED (till " + lic.ExpiryText + ")" : "ACTIVATED";
                lblStatus.ForeColor = Theme.Good;
            }
            else if (lic.Expired)
            {
                lblStatus.Text = "LICENSE EXPIRED";
                lblStatus.ForeColor = Theme.Bad;
            }
            else if (lic.ClockBack)
            {
                lblStatus.Text = "CHECK DATE / TIME";
                lblStatus.ForeColor = Theme.Bad;
            }
            else
            {
                lblStatus.Text = "NOT ACTIVATED";
                lblStatus.ForeColor = Theme.Warn;
            }
            // On a valid licence both the key button and the whole toolbar are hidden; an
            // unactivated copy shows both.
            if (btnActivate != null)
                btnActivate.Visible = !lic.Valid;
            if (tool != null)
                tool.Visible = !lic.Valid;
            PlaceStatus(statusHead);
        }

        void DoActivate()
        {
            if (LicenseStore.Check().Valid)
            {
                MessageBox.Show(this, "Already Activated.\nThis software is already activated on this computer.", "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Reload runs whatever the dialog returned, so a successful activation unlocks rows
            // and hides the toolbar without a restart.
            using (ActivationForm f = new ActivationForm(""))
                f.ShowDialog(this);
            Reload();
        }

        Control MakeColumn(string title, string letter, Color col, out FlowLayoutPanel list)
        {
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.Padding = new Padding(8, 0, 8, 0);

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 56;
            Panel badge = new Panel();
            badge.Size = new Size(40, 40);
            badge.Location = new Point(0, 8);
            badge.BackColor = col;
            Label l = Theme.MakeLabel(letter, 15F, Color.White, true);
            l.Location = new Point(9, 6);
            badge.Controls.Add(l);
            header.Controls.Add(badge);
            Label t = Theme.MakeLabel(title, 16F, Color.White, true);
            t.Location = new Point(52, 12);
            header.Controls.Add(t);

            // TopDown with no wrapping gives one row per line and vertical scrolling. The flow
            // panel does not stretch its children, so the Resize handler sets each width itself.
            FlowLayoutPanel inner = new FlowLayoutPanel();
            inner.Dock = DockStyle.Fill;
            inner.FlowDirection = FlowDirection.TopDown;
            inner.WrapContents = false;
            inner.AutoScroll = true;
            inner.BackColor = Theme.Panel;
            inner.Padding = new Padding(10, 10, 10, 4);
            inner.Resize += delegate
            {
                foreach (Control c in inner.Controls)
                    c.Width = Math.Max(300, inner.ClientSize.Width - inner.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
            };
            // The Fill list is added before the Top header, so the header docks first and the list
            // takes the rest.
            outer.Controls.Add(inner);
            outer.Controls.Add(header);

            // Hands the list back through out, so the constructor keeps it as wordList or
            // excelList for Reload to fill.
            list = inner;
            return outer;
        }

        // Verifikasi ulang diam-diam ke server: key bisa ditarik/dicabut (b.6 - per PC)
        void BackgroundVerify()
        {
            string raw = LicenseStore.Load();
            // Only licences issued by the server are re-checked; any other stored licence is left
            // alone.
            if (!ServerLicense.IsServer(raw))
                return;
            string key = ServerLicense.KeyOf(raw);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // The network call runs on a pool thread so the window stays responsive during it.
                ActReply r = EffServer.Activation("verify", key, LicenseCore.GetMachineId(), 15000);
                // The IsDisposed check and the empty catch cover the window closing while the call
                // was running. Once the handle is gone, BeginInvoke throws and the result is
                // dropped.
                if (IsDisposed) return;
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        if (r.Code == "OK")
                        {
                            // An OK reply rebuilds and saves the licence from the server data,
                            // then refreshes only the status label.
                            LicenseStore.Save(ServerLicense.Build(r));
                            UpdateStatus();
                        }
                        else if (r.Code == "REVOKED" || r.Code == "INVALID")
                        {
                            // A revoked or invalid key is deleted, and Reload re-locks the paid
                            // rows before the warning appears. Any other reply code leaves the
                            // stored licence untouched.
                            LicenseStore.Remove();
                            Reload();
                            MessageBox.Show(this, "This key is no longer valid on this computer. Please enter a key to activate again.", "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    });
                }
                catch { }
            });
        }

        void StartLive(LiveSession s, bool auto)
        {
            // Re-entry guard: while a test or live flow is open, banner clicks and menu picks are
            // ignored.
            if (busyTest || LiveFlow.Busy)
                return;
            // Live Test hanya untuk software yang sudah di-ACTIVATE.
            if (!LicenseStore.Check().Valid)
            {
                // Automatic starts stay silent on an unactivated copy. A manual start explains why
                // and then offers activation.
                if (auto)
                    return;
                MessageBox.Show(this, "The Live Test works only on an activated copy of the software.\nPlease activate the software first.", "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DoActivate();
                return;
            }
            busyTest = true;
            try
            {
                // busyTest is held only while LiveFlow.Open runs, and finally clears it even if
                // Open throws.
                LiveFlow.Open(this, s, auto);
            }
            finally
            {
                busyTest = false;
            }
            // Refreshes the results and re-syncs at once instead of waiting for the next live
            // tick.
            Reload();
            LiveTick();
        }

        void UpdateTick()
        {
            if (IsDisposed)
                return;
            // While an update waits for a test to end, ticks only retry showing it and do not
            // query the server again.
            if (updPending)
            {
                TryShowUpdate();
                return;
            }
            StartUpdateCheck(false);
        }

        // cek update di server (background); manual = dari menu Help (b.3)
        void StartUpdateCheck(bool manual)
        {
            // updBusy blocks a second check while one is running; AfterUpdateCheck clears it.
            if (IsDisposed || updBusy)
                return;
            if (!EffServer.Enabled)
            {
                if (manual)
                    MessageBox.Show(this, "The website address is not set in this software.", "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            updBusy = true;
            // Only manual checks show the wait cursor and message boxes; timer checks stay silent.
            if (manual)
                Cursor = Cursors.WaitCursor;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                UpdateInfo u = AppUpdater.Check(out err);
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate { AfterUpdateCheck(u, err, manual); });
                }
                catch { updBusy = false; }
            });
        }

        void AfterUpdateCheck(UpdateInfo u, string err, bool manual)
        {
            updBusy = false;
            Cursor = Cursors.Default;
            if (IsDisposed)
                return;
            // The next check comes in 5 min after a "net" error and in 30 min otherwise, whether
            // or not an update was found.
            updTimer.Interval = err == "net" ? 300000 : 1800000;
            // An empty err means the check succeeded. Any error keeps the previous updInfo and
            // menu state.
            if (err.Length > 0)
            {
                if (manual)
                    MessageBox.Show(this, AppUpdater.ErrText(err), "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A null result means the copy is current, so the cached update and the menu item are
            // cleared.
            if (u == null)
            {
                updInfo = null;
                mUpd.Visible = false;
                if (manual)
                    MessageBox.Show(this, "You already have the latest version (1.1.4).", "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // After two recorded attempts at this version, a mandatory update is treated as
            // optional.
            if (AppUpdater.Attempts(u.Ver) >= 2)
                u.Must = false; // gagal update 2x: jangan dipaksa lagi
            updInfo = u;
            mUpd.Text = "Update available (v" + u.Ver + ")";
            mUpd.Visible = true;
            if (manual)
            {
                ShowUpdate();
                return;
            }
            if (AppUpdater.RecentlyTried(u.Ver)) // baru selesai/sedang update: tidak muncul lagi
                return;
            // A mandatory update pops up on every successful automatic check. An optional one pops
            // up only once per session, because ShowUpdate sets updShown.
            if (u.Must || !updShown)
            {
                updPending = true;
                TryShowUpdate();
            }
        }

        void TryShowUpdate()
        {
            if (IsDisposed || updInfo == null)
            {
                updPending = false;
                return;
            }
            // During a test the dialog is deferred: updPending stays set and the timer retries
            // every 20 s until the test ends.
            if (busyTest || LiveFlow.Busy)
            {
                updPending = true;
                updTimer.Interval = 20000;
                return;
            }
            updPending = false;
            // Once the dialog is shown, checks return to the 30 min cycle.
            updTimer.Interval = 1800000;
            ShowUpdate();
        }

        void ShowUpdate()
        {
            if (updInfo == null || IsDisposed)
                return;
            // The flag is set before the dialog opens, so an optional update is not shown
            // automatically again this session, whatever the user chooses.
            updShown = true;
            DialogResult dr;
            using (UpdateForm f = new UpdateForm(updInfo))
                dr = f.ShowDialog(this);
            if (dr == DialogResult.Abort) // wajib update: tanpa update software ditutup
                Close();
        }

        void LiveTick()
        {
            if (IsDisposed || busyTest || LiveFlow.Busy || !EffServer.Enabled)
                return; // jalan di belakang saja (tidak saat ujian/dialog)
            // Uses the cached lic from the last UpdateStatus and also requires a server-issued
            // key. Otherwise the banner is hidden and no sync is made.
            if (!lic.Valid || !ServerLicense.IsServer(LicenseStore.Load()))
            {
                liveBar.Visible = false; // Live Test hanya utk software yg sudah di-ACTIVATE
                return;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string act;
                // EffLive.Sync runs off the UI thread. AfterSync reads the results from EffLive's
                // static members after the call is marshalled back.
                bool ok = EffLive.Sync(out act);
                if (IsDisposed) return;
                try { this.BeginInvoke((MethodInvoker)delegate { AfterSync(ok); }); }
                catch { }
            });
        }

        void AfterSync(bool ok)
        {
            // A failed sync changes nothing: the banner, the chosen session and the timer interval
            // stay as they were.
            if (IsDisposed || !ok)
                return;
            if (EffLive.LicState == "moved" || EffLive.LicState == "revoked")
            {
                LicenseStore.Remove(); // key dipakai di komputer lain / dicabut (b.6)
                Reload();
                MessageBox.Show(this, "This key is no longer valid on this computer. Please enter a key to activate again.", "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // ujian yang bisa dikerjakan sekarang (atau test berikutnya yg sedang berjalan)
            LiveSession pick = null;
            long nextIn = long.MaxValue;
            // The first session that can start Word or resume wins. The same pass tracks the
            // nearest start time among upcoming sessions whose From is set.
            foreach (LiveSession s in EffLive.Sessions)
            {
                if (LiveFlow.CanStartWord(s) || LiveFlow.CanResume(s))
                {
                    if (pick == null)
                        pick = s;
                }
                if (s.State == "upcoming" && s.From > 0)
                    nextIn = Math.Min(nextIn, s.From - EffServer.ServerNow());
            }
            // If no session is open now, the banner falls back to the first upcoming session.
            if (pick == null)
            {
                foreach (LiveSession s in EffLive.Sessions)
                    if (s.State == "upcoming") { pick = s; break; }
            }
            liveSession = pick;

            if (pick == null)
            {
                liveBar.Visible = false;
            }
            else
            {
                liveBar.Visible = true;
                // The label follows the same priority as the pick: open to start, then a waiting
                // resume, then the scheduled start formatted in the current culture.
                if (LiveFlow.CanStartWord(pick))
                    liveLbl.Text = "LIVE TEST OPEN:  " + pick.Title + "   -   click here to start";
                else if (LiveFlow.CanResume(pick))
                    liveLbl.Text = "LIVE TEST:  " + pick.Title + "   -   Excel test is waiting, click here";
                else
                    liveLbl.Text = "LIVE TEST:  " + pick.Title + "   -   starts " + EffServer.FromUnix(pick.From).ToString("dd MMM, hh:mm tt");
            }
            // pendek mendekati jadwal, panjang saat jauh (hemat trafik)
            liveTimer.Interval = nextIn <= 90 ? 5000 : 45000;
            if (busyTest || LiveFlow.Busy)
                return;
            // A session the institute starts automatically opens once by itself.
            foreach (LiveSession s in EffLive.Sessions)
            {
                if (s.Auto != 1) continue;
                if (!(LiveFlow.CanStartWord(s) || LiveFlow.CanResume(s))) continue;
                if (livePrompted.Contains(s.Id)) continue;
                livePrompted.Add(s.Id);
                StartLive(s, true);
                break;
            }
        }

        void Reload()
        {
            List<string> errors;
            // Exercises and saved results are loaded afresh on every call, so the rows always
            // reflect the latest results.
            List<Exercise> all = ExerciseLoader.LoadAll(out errors);
            Dictionary<string, ResultRecord> results = ResultStore.LoadAll();

            wordList.SuspendLayout();
            excelList.SuspendLayout();
            // The old rows are disposed (which takes them out of the lists), so their handles
            // and Start subscriptions don't pile up over the session.
            while (wordList.Controls.Count > 0) wordList.Controls[0].Dispose();
            while (excelList.Controls.Count > 0) excelList.Controls[0].Dispose();
            // This must run before the loop: it refreshes lic, which decides each row's lock
            // flags.
            UpdateStatus();

            // Counts exercises seen per Type, and only the first of each type is free. For
            // example, with Word A, Word B and Excel C, A gets q = 0 and is free, B gets q = 1 and
            // is locked, and C gets q = 0 and is free.
            Dictionary<string, int> nextFree = new Dictionary<string, int>();
            foreach (Exercise ex in all)
            {
                ResultRecord r;
                results.TryGetValue(ex.Id, out r);
                int q;
                nextFree.TryGetValue(ex.Type, out q);
                bool free = q < 1; // tes pertama per mode gratis utk semua
                nextFree[ex.Type] = q + 1;
                ex.Free = free;
                // The third argument is true for a locked row (no valid licence and not free). The
                // fourth is true for a free row on an unactivated copy. With a valid licence both
                // are false.
                ExerciseRow row = new ExerciseRow(ex, r, !lic.Valid && !free, free && !lic.Valid);
                row.StartClicked += OnStart;
                FlowLayoutPanel tgt = ex.Type == "excel" ? excelList : wordList;
                // Uses the same width rule as the column Resize handler, so new rows fit before
                // any resize happens.
                row.Width = Math.Max(300, tgt.ClientSize.Width - tgt.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
                tgt.Controls.Add(row);
            }
            wordList.ResumeLayout();
            excelList.ResumeLayout();

            // When no exercise loaded at all, the folder hint goes in the Word column.
            if (all.Count == 0)
            {
                Label none = Theme.MakeLabel("No exercises found.\nThe Exercises folder must be here:\n" + ExerciseLoader.ExerciseDir + "\n\nExtract the zip first, then run the exe.", 11F, Theme.Warn, false);
                none.MaximumSize = new Size(420, 0);
                wordList.Controls.Add(none);
            }
            // Load errors are reported after the lists are rebuilt, so the exercises that did load
            // still show.
            if (errors.Count > 0)
                MessageBox.Show(this, "Some exercise files could not be loaded:\n\n" + string.Join("\n", errors.ToArray()), "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void OnStart(object s, ExerciseRowArgs a)
        {
            LicenseInfo cur = LicenseStore.Check(); // cek ulang saat ini juga
            // Free tests always open. For a locked test, an expired licence or a turned-back clock
            // shows the licence's own message and offers no activation.
            if (!cur.Valid && !a.Ex.Free && (cur.Expired || cur.ClockBack))
            {
                MessageBox.Show(this, cur.Message, "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!cur.Valid && !a.Ex.Free)
            {
                MessageBox.Show(this, "This test will unlock after activation.\nThe first 2 sample tests are free. Activate the software to unlock all other tests.", "Locked", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Only a successful activation continues. The list is then reloaded and the same
                // test starts.
                using (ActivationForm af = new ActivationForm(""))
                {
                    if (af.ShowDialog(this) != DialogResult.OK)
                        return;
                }
                Reload();
            }
            using (TestForm tf = new TestForm(a.Ex, a.Minutes))
            {
                // The home window is hidden during the modal test, and busyTest keeps both timers
                // from opening windows. Once the test closes, the list reloads to show the new
                // result.
                busyTest = true;
                Hide();
                tf.ShowDialog();
                Show();
                busyTest = false;
            }
            Reload();
        }
    }
}
