/*
 * Opens Word through late-bound COM, fills a new blank document with the exercise's paragraphs and
 * optional table, applies the exercise setup, then shows Word and waits for its main window
 * handle. Evaluate grades whichever document is active at that point, so Start must have run
 * first. Close quits Word without saving and releases the COM references held in app and doc.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;

namespace EffTest
{
    public class WordSession : OfficeSession
    {
        private object doc;           // the test document

        public override void Start(Exercise ex)
        {
            try { app = Interaction.CreateObject("Word.Application"); }
            catch (Exception e) when (!Com.IsBusy(e)) { throw new Exception("Microsoft Word is not installed on this computer."); }
            try { Com.Set(app, "ScreenUpdating", false); }          // no flicker while building
            catch { }
            try { Com.Set(app, "DisplayAlerts", 0); }               // wdAlertsNone
            catch { }
            doc = Com.Call(Com.Get(app, "Documents"), "Add");       // fresh blank document
            Build(ex);
            WordSetup.Apply(app, doc, ex);
            try { Com.Set(app, "ScreenUpdating", true); } catch { }

            Com.Set(app, "Visible", true);
            hwnd = WaitForFrame(delegate { return new IntPtr(Com.I(Com.Get(app, "Hwnd"))); }, "OpusApp", "");
            // A zero handle means the Word frame window was not found while waiting.
            if (hwnd == IntPtr.Zero) throw new Exception("Word did not open. Close all Word windows and try again.");
        }

        // The paragraphs in order, in the exercise's font; the table takes an empty paragraph
        // after the first TableAfter paragraphs.
        private void Build(Exercise ex)
        {
            List<string> paras = new List<string>(ex.Paragraphs);
            // The insert position is clamped to the list, so TableAfter 5 with three paragraphs
            // gives 3, and a negative value gives 0.
            int at = Math.Max(0, Math.Min(ex.TableAfter, paras.Count));
            if (ex.Table.Count > 0) paras.Insert(at, "");
            // Paragraphs are joined with carriage returns, Word's paragraph mark; paragraphs A and
            // B with the table after the first give the text "A\r\rB".
            Com.Set(Com.Get(doc, "Content"), "Text", string.Join("\r", paras.ToArray()));
            object all = Com.Get(doc, "Paragraphs");
            int n = Com.I(Com.Get(all, "Count"));
            for (int i = 1; i <= n; i++)
            {
                object font = Com.Get(Com.Get(Com.Call(all, "Item", i), "Range"), "Font");
                Com.Set(font, "Name", ex.FontName);
                Com.Set(font, "Size", ex.FontSize);
            }
            if (ex.Table.Count == 0) return;
            int cols = 0;
            // The column count is the widest row, so shorter rows leave their trailing cells
            // blank.
            foreach (List<string> row in ex.Table) cols = Math.Max(cols, row.Count);
            // Paragraph items are 1-based, so at + 1 is the empty paragraph inserted above, and
            // the table is created on its range.
            object place = Com.Get(Com.Call(all, "Item", at + 1), "Range");
            object table = Com.Call(Com.Get(doc, "Tables"), "Add", place, ex.Table.Count, cols);
            try { Com.Set(Com.Get(table, "Borders"), "Enable", true); } catch { }
            for (int r = 0; r < ex.Table.Count; r++)
                for (int c = 0; c < ex.Table[r].Count; c++)
                    Com.Set(Com.Get(Com.Call(table, "Cell", r + 1, c + 1), "Range"), "Text", ex.Table[r][c]);
        }

        public override void Evaluate(Exercise ex)
        {
            object d;
            try
            {
                d = Com.Get(app, "ActiveDocument");
                // Reading Name fails if the document has been closed, which sends control to the
                // catch.
                Com.Get(d, "Name");
            }
            catch
            {
                foreach (Question q in ex.Questions) { q.Passed = false; q.Note = "The document was closed."; }
                return;
            }
            Com.Retries = 20;                                     // bounded, never hang
            Grade(ex, new WordChecker(d, ex));
        }

        protected override IChecker NewChecker(Exercise ex)
        {
            return new WordChecker(Com.Get(app, "ActiveDocument"), ex);
        }

        public override void Close()
        {
            try
            {
                if (app != null) Com.Call(app, "Quit", 0);        // wdDoNotSaveChanges
            }
            catch { }
            KillIfAlive();
            Com.Release(doc);
            Com.Release(app);
            doc = null;
            app = null;
        }
    }
}
