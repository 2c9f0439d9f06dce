using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace EffTest
{
    /// <summary>
    /// One running Word or Excel for one test: starts it, keeps its window over the test window's
    /// host panel, checks questions and grades the test. The window calls are Win32: where they
    /// are missing, Office stays in its own window and the test goes on.
    /// </summary>
    public abstract class OfficeSession
    {
        protected object app;      // Office's Application
        protected IntPtr hwnd;     // its frame window
        Process proc;              // Office's process, ended if it outlives Quit
        bool embedded, docked;

        public bool Embedded { get { return embedded; } }
        public bool Docked { get { return docked; } }

        public abstract void Start(Exercise ex);
        public abstract void Evaluate(Exercise ex);
        protected abstract IChecker NewChecker(Exercise ex);
        public virtual void Close() { }

        /// <summary>Lay the window over the panel instead of inside it.</summary>
        protected virtual bool PreferDock { get { return false; } }
        /// <summary>An unfinished entry is committed by pressing Enter.</summary>
        protected virtual bool CommitWithEnter { get { return false; } }
        protected virtual bool UserIsSelecting() { return false; }
        /// <summary>Office answers calls now.</summary>
        protected virtual bool Probe() { return true; }

        public void EmbedInto(Control host)
        {
            if (hwnd == IntPtr.Zero) return;
            try
            {
                if (PreferDock) docked = true;
                else
                {
                    int style = Win.GetWindowLong(hwnd, Win.GWL_STYLE);
                    Win.SetWindowLong(hwnd, Win.GWL_STYLE, (style & ~(Win.WS_CAPTION | Win.WS_THICKFRAME | Win.WS_POPUP)) | Win.WS_CHILD);
                    Win.SetParent(hwnd, host.Handle);
                    embedded = true;
                }
                Rectangle r = Target(host);
                Win.MoveWindow(hwnd, r.X, r.Y, r.Width, r.Height, true);
            }
            catch (Exception) { embedded = docked = false; }
        }

        Rectangle Target(Control host)
        {
            return docked ? host.RectangleToScreen(host.ClientRectangle) : new Rectangle(Point.Empty, host.ClientSize);
        }

        public void Resize(Control host)
        {
            if (!embedded && !docked) return;
            Rectangle r = Target(host);
            try { Win.MoveWindow(hwnd, r.X, r.Y, r.Width, r.Height, true); } catch { }
        }

        /// <summary>Puts the window back over the panel when it was moved away.</summary>
        public void Lock(Control host)
        {
            if (!embedded && !docked) return;
            Win.RECT w;
            if (!Win.GetWindowRect(hwnd, out w)) return;
            Rectangle want = host.RectangleToScreen(host.ClientRectangle);
            if (w.Left != want.X || w.Top != want.Y || w.Right != want.Right || w.Bottom != want.Bottom) Resize(host);
        }

        public void FocusOffice()
        {
            try { if (hwnd != IntPtr.Zero) Win.SetForegroundWindow(hwnd); } catch { }
        }

        /// <summary>Remembers Office's process (never this program's own).</summary>
        public void InitWatch(Exercise ex)
        {
            int pid;
            Win.GetWindowThreadProcessId(hwnd, out pid);
            if (pid != 0 && pid != Process.GetCurrentProcess().Id) proc = Process.GetProcessById(pid);
        }

        protected void KillIfAlive()
        {
            try
            {
                if (proc != null && !proc.WaitForExit(3000)) proc.Kill();
            }
            catch { }
            proc = null;
        }

        /// <summary>Whether Office can be read now; an entry still being typed is committed first
        /// where CommitWithEnter. When the time is up (auto) it waits longer.</summary>
        public bool PrepareForCheck(bool auto)
        {
            if (app == null) return false;
            if (Probe() && !UserIsSelecting()) return true;
            if (CommitWithEnter)
            {
                try { FocusOffice(); SendKeys.SendWait("{ENTER}"); } catch { }
            }
            for (int i = 0; i < (auto ? 20 : 6); i++)
            {
                Thread.Sleep(250);
                if (Probe() && !UserIsSelecting()) return true;
            }
            return false;
        }

        public bool CheckOne(Exercise ex, int qi, out string note)
        {
            return NewChecker(ex).Run(ex.Questions[qi].Check, out note);
        }

        /// <summary>Sets Passed and Note on every question; a check that throws fails with its message.</summary>
        protected void Grade(Exercise ex, IChecker checker)
        {
            foreach (Question q in ex.Questions)
            {
                string note;
                try { q.Passed = checker.Run(q.Check, out note); q.Note = note; }
                catch (Exception e) { q.Passed = false; q.Note = e.Message; }
            }
        }

        /// <summary>Waits (at most 15 s) until Office reports its frame window, found by the
        /// window class where Office doesn't give it.</summary>
        protected IntPtr WaitForFrame(Func<IntPtr> getHwnd, string windowClass, string title)
        {
            for (int i = 0; i < 75; i++)
            {
                IntPtr h = IntPtr.Zero;
                try { h = getHwnd(); } catch { }
                if (h == IntPtr.Zero)
                {
                    try { h = Win.FindWindow(windowClass, title.Length > 0 ? title : null); } catch { }
                }
                if (h != IntPtr.Zero) return h;
                Application.DoEvents();
                Thread.Sleep(200);
            }
            return IntPtr.Zero;
        }
    }
}
