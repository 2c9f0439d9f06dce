using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace EffTest
{
    // one row card for an exercise
    public class ExerciseRow : Panel
    {
        public Exercise Ex;
        Panel badge;
        Label lblTitle, lblSub, lblScore;
        ComboBox cmb;
        Button btn;

        public ExerciseRow(Exercise ex, ResultRecord last, bool locked, bool free)
        {
            Ex = ex;
            Height = 66;
            BackColor = Theme.Card;
            Margin = new Padding(0, 0, 0, 8);

            badge = new Panel();
            badge.Size = new Size(40, 40);
            badge.Location = new Point(14, 13);
            badge.BackColor = ex.Type == "excel" ? Theme.ExcelGreen : Theme.WordBlue;
            Label bl = Theme.MakeLabel(ex.Type == "excel" ? "X" : "W", 15f, Color.White, true);
            bl.Location = new Point(9, 6);
            badge.Controls.Add(bl);
            Controls.Add(badge);

            lblTitle = Theme.MakeLabel(ex.Title, 11.5f, Color.White, true);
            lblTitle.Location = new Point(66, 11);
            Controls.Add(lblTitle);

            lblSub = Theme.MakeLabel(ex.Language + "  |  " + ex.Questions.Count + " questions  |  "
                + Fmt(ex.MaxMarks) + " marks" + (free ? "  |  FREE" : ""), 9f,
                free ? Theme.Good : Theme.Muted);
            lblSub.Location = new Point(67, 36);
            Controls.Add(lblSub);

            lblScore = Theme.MakeLabel("", 10.5f, Theme.Muted, true);
            lblScore.AutoSize = false;
            lblScore.Size = new Size(96, 22);
            lblScore.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(lblScore);
            if (last != null)
            {
                bool pass = last.Max > 0 && last.Score >= last.Max * 0.6;
                lblScore.Text = Fmt(last.Score) + "/" + Fmt(last.Max) + (pass ? "  ✓" : "  ✗");
                lblScore.ForeColor = pass ? Theme.Good : Theme.Bad;
            }

            cmb = new ComboBox();
            cmb.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb.Font = Theme.F(10f);
            cmb.FlatStyle = FlatStyle.Flat;
            cmb.BackColor = Theme.Bg;
            cmb.ForeColor = Theme.Text;
            cmb.Width = 76;
            int[] opts = new int[] { 1, 2, 5, 10, 15, 30, 60 };
            int def = 3;
            for (int i = 0; i < opts.Length; i++)
            {
                cmb.Items.Add(opts[i] + " min");
                if (opts[i] == ex.DefaultMinutes) def = i;
            }
            cmb.SelectedIndex = def;
            Controls.Add(cmb);

            btn = Theme.MakeButton(locked ? "Locked" : "Take Test",
                locked ? Theme.Border : Theme.Accent, 96, 34);
            btn.Click += delegate
            {
                int[] o = new int[] { 1, 2, 5, 10, 15, 30, 60 };
                if (StartClicked != null)
                    StartClicked(this, new ExerciseRowArgs(Ex, o[cmb.SelectedIndex]));
            };
            Controls.Add(btn);

            Layout_();
            Resize += delegate { Layout_(); };
        }

        public event EventHandler<ExerciseRowArgs> StartClicked;

        static string Fmt(double d) { return d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

        // place controls; on a narrow window the score + test box drop under the title
        void Layout_()
        {
            int w = Width;
            bool narrow = w < 560;
            int lift = narrow ? 46 : 0;
            if (Height != (narrow ? 112 : 66)) Height = narrow ? 112 : 66;
            btn.Location = new Point(w - 96 - 14, 16 + lift);
            cmb.Location = new Point(btn.Left - 76 - 10, 19 + lift);
            lblScore.Location = new Point(cmb.Left - 96 - 6, 22 + lift);
            lblTitle.Font = Theme.FFor(Ex.Title, 11.5f, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    public class ExerciseRowArgs : EventArgs
    {
        public Exercise Ex;
        public int Minutes;
        public ExerciseRowArgs(Exercise e, int m) { Ex = e; Minutes = m; }
    }

    // ---------------------------------------------------------- start screen
    public class HomeForm : Form
    {
        FlowLayoutPanel wordList, excelList;
        LicenseInfo lic;
        Label lblStatus;
        Panel statusHead;
        ToolStrip tool;
        ToolStripButton btnActivate;

        public HomeForm(LicenseInfo li)
        {
            lic = li;
            Theme.StyleForm(this);
            this.Text = "Elvavio Efficiency";
            this.Shown += delegate { BackgroundVerify(); };

            // Open nearly full-screen so the practice text has room and every line shows
            // in full. Keep a small margin, and never go below a sensible minimum.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;   // excludes the taskbar
            int margin = 20;
            this.ClientSize = new Size(Math.Min(1180, wa.Width - margin * 2),
                                       Math.Min(740, wa.Height - 70));
            this.MinimumSize = new Size(900, 540);
            this.StartPosition = FormStartPosition.CenterScreen;
            if (wa.Height < 820 || wa.Width < 1250)
                this.WindowState = FormWindowState.Maximized;

            // ---- header bar
            Panel head = new Panel(); head.Dock = DockStyle.Top; head.Height = 78;
            head.BackColor = Theme.Panel;
            this.Controls.Add(head);

            // logo in the header
            Bitmap logo = Assets.Logo();
            if (logo != null)
            {
                PictureBox pbLogo = new PictureBox();
                pbLogo.Size = new Size(58, 58);
                pbLogo.Location = new Point(20, 10);
                pbLogo.SizeMode = PictureBoxSizeMode.Zoom;
                pbLogo.Image = logo;
                pbLogo.BackColor = Color.White;
                head.Controls.Add(pbLogo);
            }
            Label t = Theme.MakeLabel("Elvavio Efficiency", 19f, Color.White, true);
            t.Location = new Point(90, 10); head.Controls.Add(t);
            Label s = Theme.MakeLabel("MS Word & MS Excel Efficiency Practice and Test   |   Developed by Privalin Services (Arun Mehta 555-0100)", 9.5f, Theme.Muted);
            s.Location = new Point(92, 46); head.Controls.Add(s);

            lblStatus = Theme.MakeLabel("", 9.5f, Theme.Warn, true);
            lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            head.Controls.Add(lblStatus);
            Button rl = Theme.MakeButton("Reload", Theme.Card, 90, 34);
            rl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            rl.Location = new Point(head.Width - 116, 22);
            rl.Click += delegate { Reload(); };
            head.Controls.Add(rl);
            head.Resize += delegate { rl.Left = head.Width - 116; PlaceStatus(head); };
            statusHead = head;

            // ---- main menu bar + tool bar (Activate)
            tool = new ToolStrip();
            tool.GripStyle = ToolStripGripStyle.Hidden;
            tool.BackColor = Color.FromArgb(28, 52, 92);
            tool.ForeColor = Color.White;
            tool.Renderer = new DarkToolRenderer();
            tool.ImageScalingSize = new Size(24, 24);
            tool.Padding = new Padding(10, 4, 10, 4);

            btnActivate = new ToolStripButton("Activate Software", Assets.Icon("key"));
            btnActivate.ForeColor = Color.White;
            btnActivate.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            btnActivate.Padding = new Padding(8, 4, 8, 4);
            btnActivate.Click += delegate { DoActivate(); };
            tool.Items.Add(btnActivate);

            tool.Dock = DockStyle.Top;
            this.Controls.Add(tool);

            MenuStrip menu = new MenuStrip();
            menu.BackColor = Theme.Panel;
            menu.ForeColor = Color.White;
            menu.Renderer = new DarkToolRenderer();
            menu.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            menu.Padding = new Padding(10, 6, 10, 6);
            ToolStripMenuItem mFile = new ToolStripMenuItem("File");
            ToolStripMenuItem mAct = new ToolStripMenuItem("Activation");
            mAct.Click += delegate { DoActivate(); };
            ToolStripMenuItem mLive = new ToolStripMenuItem("Live Test");
            mLive.Click += delegate { StartLive(null, false); };
            ToolStripMenuItem mReload = new ToolStripMenuItem("Reload Tests");
            mReload.Click += delegate { Reload(); };
            ToolStripMenuItem mExit = new ToolStripMenuItem("Exit");
            mExit.Click += delegate { this.Close(); };
            mFile.DropDownItems.AddRange(new ToolStripItem[] { mReload, new ToolStripSeparator(), mExit });
            ToolStripMenuItem mHelp = new ToolStripMenuItem("Help");
            ToolStripMenuItem mWeb = new ToolStripMenuItem("Visit Website");
            mWeb.Click += delegate { Assets.Open("https://www.example.com"); };
            ToolStripMenuItem mAbout = new ToolStripMenuItem("About");
            mAbout.Click += delegate
            {
                MessageBox.Show(this, "Elvavio Efficiency\n\nDeveloped by Privalin Services (Arun Mehta 555-0100)"
                    + "\n\nContact Elvavio Typing for an activation key.", "About",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            mHelp.DropDownItems.AddRange(new ToolStripItem[] { mAbout });
            foreach (ToolStripMenuItem it in new ToolStripMenuItem[] { mFile, mAct, mLive, mHelp })
            {
                it.ForeColor = Color.White;
                it.Font = menu.Font;
                it.Padding = new Padding(10, 4, 10, 4);
                foreach (ToolStripItem d in it.DropDownItems)
                    d.Font = new Font("Segoe UI", 12f);
                menu.Items.Add(it);
            }
            menu.Dock = DockStyle.Top;
            this.Controls.Add(menu);
            this.MainMenuStrip = menu;

            // ---- two columns
            TableLayoutPanel cols = new TableLayoutPanel();
            cols.Dock = DockStyle.Fill; cols.ColumnCount = 2; cols.RowCount = 1;
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cols.Padding = new Padding(18, 14, 18, 14);
            cols.BackColor = Theme.Bg;
            this.Controls.Add(cols);
            cols.BringToFront();

            // ---- live test banner (hidden until a live session is running)
            liveBar = new Panel();
            liveBar.Dock = DockStyle.Top; liveBar.Height = 40;
            liveBar.BackColor = Color.FromArgb(190, 60, 40);
            liveBar.Cursor = Cursors.Hand;
            liveBar.Visible = false;
            liveLbl = Theme.MakeLabel("", 11.5f, Color.White, true);
            liveLbl.Location = new Point(20, 9);
            liveBar.Controls.Add(liveLbl);
            liveBar.Click += delegate { StartLive(liveSession, false); };
            liveLbl.Click += delegate { StartLive(liveSession, false); };
            this.Controls.Add(liveBar);
            this.Controls.SetChildIndex(liveBar, 1);

            liveTimer = new System.Windows.Forms.Timer();
            liveTimer.Interval = 4000;
            liveTimer.Tick += delegate { LiveTick(); };
            this.Shown += delegate { liveTimer.Start(); };
            this.FormClosed += delegate { liveTimer.Stop(); };

            cols.Controls.Add(MakeColumn("Word Efficiency", "W", Theme.WordBlue, out wordList), 0, 0);
            cols.Controls.Add(MakeColumn("Excel Efficiency", "X", Theme.ExcelGreen, out excelList), 1, 0);

            Reload();
        }

        void AddTool(string text, Image img, string url)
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
            if (lblStatus == null) return;
            lblStatus.Location = new Point(head.Width - 116 - 14 - lblStatus.Width, 30);
        }

        void UpdateStatus()
        {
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
            if (btnActivate != null) btnActivate.Visible = !lic.Valid;
            if (tool != null) tool.Visible = !lic.Valid;
            PlaceStatus(statusHead);
        }

        void DoActivate()
        {
            if (LicenseStore.Check().Valid)
            {
                MessageBox.Show(this, "Already Activated.\nThis software is already activated on this computer.",
                    "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (ActivationForm af = new ActivationForm(""))
                af.ShowDialog(this);
            Reload();
        }

        Control MakeColumn(string title, string letter, Color col, out FlowLayoutPanel list)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.Padding = new Padding(8, 0, 8, 0);

            Panel ttl = new Panel();
            ttl.Dock = DockStyle.Top; ttl.Height = 56;
            Panel badge = new Panel();
            badge.Size = new Size(40, 40); badge.Location = new Point(0, 8);
            badge.BackColor = col;
            Label bl = Theme.MakeLabel(letter, 15f, Color.White, true);
            bl.Location = new Point(9, 6); badge.Controls.Add(bl);
            ttl.Controls.Add(badge);
            Label tl = Theme.MakeLabel(title, 16f, Color.White, true);
            tl.Location = new Point(52, 12); ttl.Controls.Add(tl);

            FlowLayoutPanel fl = new FlowLayoutPanel();
            fl.Dock = DockStyle.Fill;
            fl.FlowDirection = FlowDirection.TopDown;
            fl.WrapContents = false;
            fl.AutoScroll = true;                 // vertical scrollbar when there are many exercises
            fl.BackColor = Theme.Panel;
            fl.Padding = new Padding(10, 10, 10, 4);
            // child rows match the current width (minus the panel scrollbar): it resizes when the
            // window does and tracks the scrollbar in and out of existence
            fl.Resize += delegate
            {
                foreach (Control c in fl.Controls)
                    c.Width = Math.Max(300, fl.ClientSize.Width - fl.Padding.Horizontal
                              - SystemInformation.VerticalScrollBarWidth - 2);
            };
            p.Controls.Add(fl);
            p.Controls.Add(ttl);
            list = fl;
            return p;
        }

        // Checks the activation on the server once per launch, so a key that was
        // issued on ANOTHER computer stops working here.
        void BackgroundVerify()
        {
            string stored = LicenseStore.Load();
            if (!ServerLicense.IsServer(stored)) return;          // offline key - nothing to verify
            string key = ServerLicense.KeyOf(stored);
            ThreadPool.QueueUserWorkItem(delegate
            {
                ActReply r = EffServer.Activation("verify", key, LicenseCore.GetMachineId(), 15000);
                if (IsDisposed) return;
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        if (r.Code == "OK")
                        {
                            // server may have pushed a new expiry date
                            LicenseStore.Save(ServerLicense.Build(r));
                            UpdateStatus();
                        }
                        else if (r.Code == "REVOKED" || r.Code == "INVALID")
                        {
                            LicenseStore.Remove();
                            Reload();
                            MessageBox.Show(this,
                                "This key is no longer valid on this computer. Please enter a key to activate again.",
                                "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }));
                }
                catch { }
            });
        }

        // =================================================================== LIVE TEST
        Panel liveBar;
        Label liveLbl;
        System.Windows.Forms.Timer liveTimer;
        LiveSession liveSession;          // the session the page should run right now
        readonly HashSet<int> livePrompted = new HashSet<int>();
        bool busyTest;

        void StartLive(LiveSession s, bool auto)
        {
            if (busyTest || LiveFlow.Busy) return;
            if (!LicenseStore.Check().Valid)
            {
                if (auto) return;          // never interrupt anyone's licensing
                MessageBox.Show(this,
                    "The Live Test works only on an activated copy of the software.\nPlease activate the software first.",
                    "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DoActivate();
                return;
            }
            busyTest = true;
            try
            {
                LiveFlow.Open(this, s, auto);
            }
            finally { busyTest = false; }
            Reload();
            LiveTick();
        }

        void LiveTick()
        {
            if (IsDisposed || busyTest || LiveFlow.Busy || !EffServer.Enabled) return;
            if (!lic.Valid || !ServerLicense.IsServer(LicenseStore.Load())) { liveBar.Visible = false; return; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                string note;
                bool ok = EffLive.Sync(out note);
                if (IsDisposed) return;
                try { BeginInvoke(new MethodInvoker(delegate { AfterSync(ok); })); }
                catch { }
            });
        }

        void AfterSync(bool ok)
        {
            if (IsDisposed || !ok) return;
            if (EffLive.LicState == "moved" || EffLive.LicState == "revoked")
            {
                LicenseStore.Remove();
                Reload();
                MessageBox.Show(this, "This key is no longer valid on this computer. Please enter a key to activate again.",
                    "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            LiveSession f = null;
            long nextStart = long.MaxValue;
            foreach (LiveSession s in EffLive.Sessions)
            {
                if ((LiveFlow.CanStartWord(s) || LiveFlow.CanResume(s)) && f == null) f = s;
                if (s.State == "upcoming" && s.From > 0) nextStart = Math.Min(nextStart, s.From - EffServer.ServerNow());
            }
            if (f == null) foreach (LiveSession s in EffLive.Sessions)
                if (s.State == "upcoming") { f = s; break; }
            liveSession = f;

            if (f == null) liveBar.Visible = false;
            else
            {
                liveBar.Visible = true;
                if (LiveFlow.CanStartWord(f)) liveLbl.Text = "LIVE TEST OPEN:  " + f.Title + "   -   click here to start";
                else if (LiveFlow.CanResume(f)) liveLbl.Text = "LIVE TEST:  " + f.Title + "   -   Excel test is waiting, click here";
                else liveLbl.Text = "LIVE TEST:  " + f.Title + "   -   starts " + EffServer.FromUnix(f.From).ToString("dd MMM, hh:mm tt");
            }

            // shorten the poll while a milestone is near, so the page opens on time
            liveTimer.Interval = nextStart <= 90 ? 5000 : 45000;

            if (busyTest || LiveFlow.Busy) return;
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
            List<string> warnings;
            List<Exercise> all = ExerciseLoader.LoadAll(out warnings);
            Dictionary<string, ResultRecord> res = ResultStore.LoadAll();

            wordList.SuspendLayout(); excelList.SuspendLayout();
            wordList.Controls.Clear(); excelList.Controls.Clear();
            UpdateStatus();

            Dictionary<string, int> count = new Dictionary<string, int>();
            foreach (Exercise ex in all)
            {
                ResultRecord r; res.TryGetValue(ex.Id, out r);
                int n; count.TryGetValue(ex.Type, out n);
                bool free = n < 1;          // first one per type is free
                count[ex.Type] = n + 1;

                ex.Free = free;
                ExerciseRow row = new ExerciseRow(ex, r, !lic.Valid && !free, free && !lic.Valid);
                row.StartClicked += OnStart;
                FlowLayoutPanel tgt = ex.Type == "excel" ? excelList : wordList;
                row.Width = Math.Max(300, tgt.ClientSize.Width - tgt.Padding.Horizontal
                            - SystemInformation.VerticalScrollBarWidth - 2);
                tgt.Controls.Add(row);
            }
            wordList.ResumeLayout(); excelList.ResumeLayout();

            if (all.Count == 0)
            {
                Label none = Theme.MakeLabel("No exercises found.\nThe Exercises folder must be here:\n"
                    + ExerciseLoader.ExerciseDir + "\n\nExtract the zip first, then run the exe.",
                    11f, Theme.Warn);
                none.MaximumSize = new Size(420, 0);
                wordList.Controls.Add(none);
            }
            if (warnings.Count > 0)
                MessageBox.Show(this, "Some exercise files could not be loaded:\n\n" + string.Join("\n", warnings),
                    "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void OnStart(object s, ExerciseRowArgs a)
        {
            LicenseInfo li = LicenseStore.Check();
            if (!li.Valid && !a.Ex.Free)
            {
                if (li.Expired || li.ClockBack)
                {
                    MessageBox.Show(this, li.Message,
                        "Elvavio Efficiency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            if (!li.Valid && !a.Ex.Free)
            {
                MessageBox.Show(this,
                    "This test will unlock after activation.\nThe first 2 sample tests are free. Activate the software to unlock all other tests.",
                    "Locked", MessageBoxButtons.OK, MessageBoxIcon.Information);
                using (ActivationForm af = new ActivationForm(""))
                    if (af.ShowDialog(this) != DialogResult.OK) return;
                Reload();
            }

            // Keep HomeForm hidden while the test is up, then bring it back.
            using (TestForm tf = new TestForm(a.Ex, a.Minutes))
            {
                busyTest = true;
                this.Hide();
                tf.ShowDialog();
                this.Show();
                busyTest = false;
            }
            Reload();
        }

    }
}
