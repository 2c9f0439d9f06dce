using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EffTest
{
    /// <summary>A newer version named by the website.</summary>
    public class UpdateInfo
    {
        public string Ver = "";
        public bool Must;
        public string Url = "";
        public string Notes = "";
    }

    /// <summary>Asks the website for a newer version and remembers the user's update attempts.</summary>
    public static class AppUpdater
    {
        static string TriesFile { get { return Path.Combine(AppPaths.DataDir, "update_tries.txt"); } }

        /// <summary>The newer version, or null when this copy is current or the check failed
        /// (err is then the website's error code, else "").</summary>
        public static UpdateInfo Check(out string err)
        {
            var p = new Dictionary<string, object>();
            p["ver"] = Branding.Version;
            SrvReply r = EffServer.Call("update", "", p, 15000);
            if (!r.Ok) { err = r.Err; return null; }
            err = "";
            string ver = J.S(r.P, "ver");
            if (!Newer(ver, Branding.Version)) return null;
            UpdateInfo u = new UpdateInfo();
            u.Ver = ver;
            u.Must = J.N(r.P, "must") != 0;
            u.Url = J.S(r.P, "url");
            u.Notes = J.S(r.P, "notes");
            return u;
        }

        static bool Newer(string ver, string current)
        {
            Version a, b;
            return Version.TryParse(ver, out a) && Version.TryParse(current, out b) && a > b;
        }

        public static string ErrText(string err) { return EffLive.Text(err); }

        /// <summary>UpdateForm records each time the user starts an update.</summary>
        public static void NoteAttempt(string ver)
        {
            try { File.AppendAllText(TriesFile, ver + "|" + DateTime.Now.Ticks + "\r\n"); } catch { }
        }

        static List<DateTime> Tries(string ver)
        {
            var l = new List<DateTime>();
            try
            {
                if (File.Exists(TriesFile))
                    foreach (string line in File.ReadAllLines(TriesFile))
                    {
                        string[] p = line.Split('|');
                        if (p.Length == 2 && p[0] == ver) l.Add(new DateTime(long.Parse(p[1])));
                    }
            }
            catch { }
            return l;
        }

        public static int Attempts(string ver) { return Tries(ver).Count; }

        /// <summary>An update to this version was started in the last six hours.</summary>
        public static bool RecentlyTried(string ver)
        {
            foreach (DateTime t in Tries(ver)) if ((DateTime.Now - t).TotalHours < 6) return true;
            return false;
        }
    }

    /// <summary>Offers a newer version: OK after "Update now", Cancel for "Later", Abort for
    /// "Later" on a mandatory update (the program then closes).</summary>
    public class UpdateForm : Form
    {
        public UpdateForm(UpdateInfo info)
        {
            Theme.StyleForm(this);
            Text = "Elvavio Efficiency - Update";
            ClientSize = new Size(560, 340);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;

            Label t = Theme.MakeLabel("Version " + info.Ver + " is available", 16, Color.White, true);
            t.Location = new Point(24, 20);
            Controls.Add(t);
            Label sub = Theme.MakeLabel("You have version " + Branding.Version + "." + (info.Must ? "  This update is required to go on using the software." : ""), 10, info.Must ? Theme.Warn : Theme.Muted);
            sub.MaximumSize = new Size(510, 0);
            sub.Location = new Point(26, 58);
            Controls.Add(sub);
            Label notes = Theme.MakeLabel(info.Notes, 10, Theme.Text);
            notes.MaximumSize = new Size(510, 180);
            notes.Location = new Point(26, 100);
            Controls.Add(notes);

            Button go = Theme.MakeButton("Update now", Theme.Accent, 150, 40);
            go.Location = new Point(24, ClientSize.Height - 60);
            go.Click += delegate
            {
                AppUpdater.NoteAttempt(info.Ver);
                Assets.Open(info.Url);
                DialogResult = DialogResult.OK;
            };
            Controls.Add(go);
            Button later = Theme.MakeButton("Later", Theme.Card, 110, 40);
            later.Location = new Point(ClientSize.Width - 134, ClientSize.Height - 60);
            later.Click += delegate { DialogResult = info.Must ? DialogResult.Abort : DialogResult.Cancel; };
            Controls.Add(later);
            // closing the window refuses the update too
            FormClosing += delegate { if (info.Must && DialogResult != DialogResult.OK) DialogResult = DialogResult.Abort; };
        }
    }
}
