/*
 * Drives an Excel instance over late-bound COM to host one exercise. Start creates the application
 * with screen updating and alerts off, builds a single-sheet workbook from the exercise, then
 * shows Excel and waits for its main window handle. Evaluate confirms the active workbook still
 * answers, checks that Excel is ready, and grades through an ExcelChecker. Close quits Excel,
 * calls KillIfAlive and releases the COM references. The app and hwnd fields set by Start are the
 * ones Evaluate and Close rely on.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace EffTest
{
    public class ExcelSession : OfficeSession
    {
        private object wb;            // active workbook

        public ExcelSession()
        {
        }

        protected override bool PreferDock { get { return true; } }
        protected override bool CommitWithEnter { get { return true; } }

        protected override bool UserIsSelecting()
        {
            // Any COM failure, such as there being no active window, counts as not selecting.
            try
            {
                object w = Com.Get(app, "ActiveWindow");
                return Com.I(Com.Get(w, "View")) == 2; /* xlPageBreakPreview */
            }
            catch { return false; }
        }

        protected override bool Probe()
        {
            // Probe lowers the shared retry count so that a busy Excel is reported quickly, and
            // the finally block restores the caller's value even when the call throws.
            int save = Com.Retries;
            Com.Retries = 2;
            try { return Convert.ToBoolean(Com.Get(app, "Ready")); }
            catch { return false; }
            finally { Com.Retries = save; }
        }

        public override void Start(Exercise ex)
        {
            try { app = Interaction.CreateObject("Excel.Application"); }   // attached, NOT visible yet
            catch (Exception e) when (!Com.IsBusy(e)) { throw new Exception("Microsoft Excel is not installed on this computer."); }
            try { Com.Set(app, "ScreenUpdating", false); }          // no flicker while building
            catch { }
            try { Com.Set(app, "DisplayAlerts", false); }           // no Save/Don't-Save prompt while building
            catch { }
            wb = Com.Call(Com.Get(app, "Workbooks"), "Add");        // fresh blank workbook
            // Build runs while the window is still hidden and screen updating is off, so the
            // candidate sees only the finished sheet.
            Build(ex);

            // Ready to show: turn off animations and AutoRecover, resume screen updates.
            try { Com.Set(app, "EnableAnimations", false); } catch { }
            try { Com.Set(Com.Get(app, "AutoRecover"), "Enabled", false); } catch { }
            try { Com.Set(app, "ScreenUpdating", true); } catch { }

            // Show in a normal window
            Com.Set(app, "Visible", true);
            try { Com.Set(app, "WindowState", -4143); }             // xlNormal
            catch { }

            // The Hwnd read is passed as a delegate along with the XLMAIN class name, and a zero
            // result is treated as Excel failing to open.
            hwnd = WaitForFrame(delegate { return new IntPtr(Com.I(Com.Get(app, "Hwnd"))); }, "XLMAIN", "");
            if (hwnd == IntPtr.Zero) throw new Exception("Excel did not open. Close all Excel windows and try again.");
        }

        private void Build(Exercise ex)
        {
            object sheets = Com.Get(wb, "Worksheets");
            // Each pass deletes the last sheet, so with three sheets it removes sheet 3 and then
            // sheet 2. Alerts are already off at this point.
            while (Com.I(Com.Get(sheets, "Count")) > 1)             // keep exactly one tab
            {
                object extra = Com.Call(sheets, "Item", Com.I(Com.Get(sheets, "Count")));
                Com.Call(extra, "Delete");
            }
            object ws = Com.Call(sheets, "Item", 1);
            try { Com.Set(ws, "Name", ex.SheetName); } catch { }    // optional; silently skip if invalid
            try
            {
                object font = Com.Get(Com.Get(ws, "Cells"), "Font");
                Com.Set(font, "Name", ex.FontName);
                Com.Set(font, "Size", ex.FontSize);
            }
            catch { }
            object cells = Com.Get(ws, "Cells");
            // Exercise rows and columns are zero-based and Excel cells are one-based, so
            // Cells[0][2] lands in C1. Null entries stay blank. Values that are not strings must
            // convert to double under the invariant culture, or Build throws.
            for (int r = 0; r < ex.Cells.Count; r++)
            {
                for (int c = 0; c < ex.Cells[r].Count; c++)
                {
                    object v = ex.Cells[r][c];
                    if (v == null) continue;
                    object cell = Com.Call(cells, "Item", r + 1, c + 1);
                    if (v is string)
                        Com.Set(cell, "Value2", (string)v);
                    else
                        Com.Set(cell, "Value2", Convert.ToDouble(v, CultureInfo.InvariantCulture));
                }
            }
            try { Com.Call(Com.Get(ws, "Columns"), "AutoFit"); } catch { }
            try { ExcelSetup.Apply(ws, ex); } catch { }
            // Put the selection on A1 so the candidate starts at a known cell.
            try { Com.Call(Com.Call(ws, "Range", "A1"), "Select"); }
            catch { }
        }

        public override void Evaluate(Exercise ex)
        {
            object aw;
            try
            {
                aw = Com.Get(app, "ActiveWorkbook");
                // Reading Name forces a real call, so a closed workbook throws here and every
                // question is failed.
                Com.Get(aw, "Name");
            }
            catch
            {
                foreach (Question q in ex.Questions) { q.Passed = false; q.Note = "The workbook was closed."; }
                return;
            }
            Com.Retries = 20;                                     // bounded, never hang
            // Probe applies its own two retries and then puts back the 20 set above.
            if (!Probe()) throw new OfficeBusyException("Excel is busy (a cell is still being edited or a dialog is open).");

            try { Com.Set(app, "Interactive", true); } catch { }
            Grade(ex, new ExcelChecker(aw, ex));
        }

        protected override IChecker NewChecker(Exercise ex)
        {
            // Uses whatever workbook is active now, not the stored wb.
            return new ExcelChecker(Com.Get(app, "ActiveWorkbook"), ex);
        }

        public override void Close()
        {
            try
            {
                if (app != null)
                {
                    try { Com.Set(app, "DisplayAlerts", false); } catch { }   // don't ask to save
                    Com.Call(app, "Quit");
                }
            }
            catch { }
            // These steps run even if Quit fails. Setting the fields to null means a second Close
            // skips Quit.
            KillIfAlive();
            Com.Release(wb);
            Com.Release(app);
            wb = null;
            app = null;
        }
    }
}
