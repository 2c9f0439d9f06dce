using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The program keeps static state (licence, live sessions, server time): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EffTest.Tests
{
    /// <summary>The website stand-in (stubs/Website), started once on a free loopback port.</summary>
    public static class Site
    {
        static Process proc;

        public static void Up()
        {
            if (proc != null) return;
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website.exe");
            proc = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            proc.StandardOutput.ReadLine();   // listening
            AppDomain.CurrentDomain.DomainUnload += delegate { try { proc.Kill(); } catch { } };
            Environment.SetEnvironmentVariable("EFF_SERVER", "http://127.0.0.1:" + port);
        }

        /// <summary>A server licence line for this computer, which only the vendor could sign.</summary>
        public const string ServerLine = "S1~activate~ABCDE12345FGHIJ67890~00ff~OK|20260101|L|1767225600~c2lnbmVk";
    }

    /// <summary>Runs a step of the program and handles each window it opens, modal ones included.</summary>
    public static class Ui
    {
        public static List<Form> Drive(Action step, Action<Form> onWindow)
        {
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var opened = new List<Form>();
            Exception failed = null;
            var watch = Stopwatch.StartNew();
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (seen.Contains(f) || !f.Visible) continue;
                    seen.Add(f);
                    opened.Add(f);
                    try { onWindow(f); }
                    catch (Exception e) { if (failed == null) failed = e; }
                }
                if (failed != null || watch.Elapsed.TotalSeconds > 60)   // never hang: end every window
                    Application.Exit();
            };
            t.Start();
            try { step(); }
            finally { t.Stop(); t.Dispose(); }
            if (failed != null) throw new Exception("a window's step failed", failed);
            Assert.True(watch.Elapsed.TotalSeconds <= 60, "the windows did not close in time");
            return opened;
        }

        /// <summary>Runs an action once the current window's own loop has ended.</summary>
        public static void Later(Action act)
        {
            var t = new System.Windows.Forms.Timer { Interval = 300 };
            t.Tick += delegate { t.Stop(); t.Dispose(); act(); };
            t.Start();
        }

        /// <summary>All the text a window shows, the message of a message box included.</summary>
        public static string TextOf(Control c)
        {
            string s = c.Text + "\n";
            FieldInfo msg = c.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (msg != null) s += msg.GetValue(c) + "\n";
            foreach (Control k in c.Controls) s += TextOf(k);
            return s;
        }

        public static void Click(Control c, string text)
        {
            Button b = Find<Button>(c).First(x => x.Text.Replace("&", "") == text);
            b.PerformClick();
        }

        public static IEnumerable<T> Find<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T) yield return (T)k;
                foreach (T d in Find<T>(k)) yield return d;
            }
        }

        /// <summary>Closes a window the way its user would: a message box with its first button.</summary>
        public static void Dismiss(Form f)
        {
            Button b = Find<Button>(f).FirstOrDefault();
            if (b != null && f.Modal) b.PerformClick(); else f.Close();
        }
    }
}
