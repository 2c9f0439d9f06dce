/*
 * Drives real Word and Excel sessions to check the shipped exercises end to end. Each full test
 * opens the test window, marks the first question before and after an edit made through COM,
 * submits, and reads the result window and the result store. The other two tests start a session
 * directly, run hand-built rules through Evaluate, and compare each question's Passed flag and
 * Note, including after the document or workbook is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EffTest.Tests
{
    public class OfficeTests
    {
        /// <summary>
        /// These subclasses expose the inherited app field of each session, so a test can reach the
        /// Office application object without the test window.
        /// </summary>
        class Word : WordSession { public object App { get { return app; } } }
        class Excel : ExcelSession { public object App { get { return app; } } }

        /// <summary>
        /// Loads every exercise from the folder and picks the one with this id. Single throws if
        /// the id is missing or appears twice.
        /// </summary>
        static Exercise Shipped(string id)
        {
            List<string> errors;
            return ExerciseLoader.LoadAll(out errors).Single(e => e.Id == id);
        }

        static Question Q(string json)
        {
            // Wraps the rule JSON in a one-question exercise and runs it through
            // ExerciseLoader.Parse, so the check is built the same way a loaded file's check would
            // be. Text holds the JSON only until a test overwrites it.
            return new Question { Text = json, Marks = 1, Check = ExerciseLoader.Parse("{\"questions\":[{\"check\":" + json + "}]}", "q").Questions[0].Check };
        }

        /// <summary>Takes a test in the test window: Done on the first question before and after
        /// the student's edit, then Submit; gives the two signs and the result window's text.</summary>
        static string[] TakeTest(Exercise ex, Action<object> edit)
        {
            // These locals are set from callbacks on the UI thread and read after ShowDialog
            // returns.
            string before = null, after = null, result = null;
            Exception failed = null;
            using (TestForm tf = new TestForm(ex, 10))
            {
                // ShowDialog blocks in its own message loop. The timer inside Ui.Drive sees each
                // new window and hands it to this callback.
                Ui.Drive(() => tf.ShowDialog(), w =>
                {
                    // The test window is recognised by its title ending. Its clicks are posted
                    // with BeginInvoke, so they run from the message loop after this callback
                    // returns.
                    if (w.Text.EndsWith("(stand-in)"))
                        tf.BeginInvoke((MethodInvoker)delegate
                        {
                          // An exception here would not reach the test thread. It is stored
                          // instead, the window is closed to end ShowDialog, and it is rethrown
                          // below.
                          try
                          {
                            Button done = Ui.Find<Button>(tf).First(b => b.Text == "Done");
                            done.PerformClick();
                            before = Ui.TextOf(done.Parent);
                            // Both fields are non-public, so reflection is used to hand the live
                            // Office application to the edit.
                            object session = typeof(TestForm).GetField("session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tf);
                            object app = typeof(OfficeSession).GetField("app", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session);
                            edit(app);
                            done.PerformClick();
                            after = Ui.TextOf(done.Parent);
                            // Submit opens a confirmation box that the branch below answers Yes,
                            // and then the ResultForm's text is captured.
                            Ui.Click(tf, "Submit");
                          }
                          catch (Exception e) { failed = e; tf.Close(); }
                        });
                    else if (w is ResultForm) { result = Ui.TextOf(w); w.Close(); }
                    else if (w.Text == "Submit" || w.Text == "Exit test") Ui.Click(w, "Yes");
                });
            }
            if (failed != null) throw new Exception("the test window failed", failed);
            return new[] { before, after, result };
        }

        [Fact]
        public void AWordTestIsBuiltCheckedAndMarked()
        {
            Exercise ex = Shipped("word01");
            string[] seen = TakeTest(ex, app =>
            {
                object doc = Com.Get(app, "ActiveDocument");
                // "Office Notice" is 13 characters, so with its paragraph mark the heading fills
                // 14 positions. The end of 15 plus the second paragraph's length then falls just
                // after that paragraph's own mark.
                Assert.Equal("Office Notice\r" + ex.Paragraphs[1] + "\r", Com.Get(Com.Call(doc, "Range", 0, 15 + ex.Paragraphs[1].Length), "Text"));
                Assert.Equal("Calibri", Com.Get(Com.Get(Com.Get(Com.Call(Com.Get(doc, "Paragraphs"), "Item", 3), "Range"), "Font"), "Name"));
                object heading = Com.Get(Com.Call(Com.Get(doc, "Paragraphs"), "Item", 1), "Range");
                Com.Set(Com.Get(heading, "Font"), "Bold", true);
            });
            Assert.Contains("Wrong", seen[0]);
            Assert.Contains("Right", seen[1]);
            // TextOf joins control texts with newlines, so the score sits on its own line after
            // the label. The result store must hold the same score for word01.
            Assert.Contains("Marks Obtained\n2\n", seen[2]);
            Assert.Equal(2, ResultStore.LoadAll()["word01"].Score);
        }

        [Fact]
        public void AnExcelTestIsBuiltCheckedAndMarked()
        {
            Exercise ex = Shipped("excel01");
            string[] seen = TakeTest(ex, app =>
            {
                object sheet = Com.Call(Com.Get(Com.Get(app, "ActiveWorkbook"), "Worksheets"), "Item", 1);
                // Value2 returns numbers as doubles, which is why the expected value is 40.0.
                Assert.Equal(40.0, Com.Get(Com.Call(sheet, "Range", "C3"), "Value2"));
                Com.Set(Com.Get(Com.Call(sheet, "Range", "A1:D1"), "Font"), "Bold", true);
                Com.Set(Com.Call(sheet, "Range", "D2"), "Formula", "=B2*C2");
            });
            Assert.Contains("Wrong", seen[0]);
            Assert.Contains("Right", seen[1]);
            Assert.Contains("Marks Obtained\n4\n", seen[2]);
            Assert.Equal(4, ResultStore.LoadAll()["excel01"].Score);

            // the solution's IF formula takes its threshold from the text, not the target cell's row
            Question iff = Q("{\"type\":\"cell_formula\",\"cell\":\"E2\",\"contains\":\"IF(\"}");
            iff.Text = "In E2 show 'Pass' when the total is 150 or more, else 'Fail'.";
            // Steps is matched as text, so the placeholder and spacing must appear exactly as
            // written.
            Assert.Contains("=IF(<total cell> >= 150, \"Pass\", \"Fail\")", SolutionBook.For(ex, iff).Steps);
        }

        [Fact]
        public void WordRulesReportMissingParagraphsUnknownRulesAndHindiCase()
        {
            // Word is started without the test window, so the rules run against a document edited
            // by hand.
            Word s = new Word();
            try
            {
                Exercise ex = Shipped("word02");
                s.Start(ex);
                object doc = Com.Get(s.App, "ActiveDocument");
                object last = Com.Get(Com.Call(Com.Get(doc, "Paragraphs"), "Item", 3), "Range");
                // Inserts text at End minus 1, just before the third paragraph's final mark,
                // adding a Latin word and a Hindi word to the body.
                Com.Set(Com.Call(doc, "Range", Com.I(Com.Get(last, "End")) - 1, Com.I(Com.Get(last, "End")) - 1), "Text", " Delhi धन्यवाद");

                // Each rule probes one case: a paragraph beyond the exercise, an unknown type, two
                // letter cases of body_contains, a Hindi word, no_watermark, and a replace whose
                // old word is still present.
                ex.Questions = new List<Question> { Q("{\"type\":\"para_font\",\"para\":9}"), Q("{\"type\":\"no_such_rule\"}"),
                    Q("{\"type\":\"body_contains\",\"text\":\"delhi\"}"), Q("{\"type\":\"body_contains\",\"text\":\"DELHI\"}"),
                    Q("{\"type\":\"body_contains\",\"text\":\"धन्यवाद\"}"), Q("{\"type\":\"no_watermark\"}"),
                    Q("{\"type\":\"nw_replace\",\"paras\":[2],\"old\":\"सोमवार\",\"new\":\"मंगलवार\"}") };
                s.Evaluate(ex);
                Assert.Equal("paragraph 9 is not in this exercise", ex.Questions[0].Note);
                Assert.Equal("unknown rule: no_such_rule", ex.Questions[1].Note);
                Assert.Equal("the old word is still in paragraph 2", ex.Questions[6].Note);
                // Under the shipped exercise's language, "delhi" passes and "DELHI" fails. With
                // Language set to English below, "DELHI" passes as well.
                Assert.Equal(new[] { false, false, true, false, true, false, false }, ex.Questions.Select(q => q.Passed).ToArray());

                ex.Language = "English";
                s.Evaluate(ex);
                Assert.True(ex.Questions[3].Passed);

                // Once the document is closed, every question gets the same note instead of an
                // error.
                Com.Call(doc, "Close");
                s.Evaluate(ex);
                Assert.All(ex.Questions, q => Assert.Equal("The document was closed.", q.Note));
            }
            finally { s.Close(); }
        }

        [Fact]
        public void ExcelRulesRefuseHardTypedFormulasUnknownRulesAndAClosedWorkbook()
        {
            // Excel is started the same way, with no window, so the excel02 rules can be tested
            // directly.
            Excel s = new Excel();
            try
            {
                Exercise ex = Shipped("excel02");
                s.Start(ex);
                object book = Com.Get(s.App, "ActiveWorkbook");
                object sheet = Com.Call(Com.Get(book, "Worksheets"), "Item", 1);
                Assert.Equal("Marks", Com.Get(sheet, "Name"));
                // A formula of literal numbers gives a sum but no cell references, which is what
                // the third note rejects.
                Com.Set(Com.Call(sheet, "Range", "B5"), "Formula", "=78+65+91");
                ex.Questions.Add(Q("{\"type\":\"no_such_rule\"}"));
                s.Evaluate(ex);
                // The four shipped questions and the unknown rule all fail, since none of the
                // required edits was made.
                Assert.Equal(new[] { false, false, false, false, false }, ex.Questions.Select(q => q.Passed).ToArray());
                Assert.Equal("A1: background colour is still there", ex.Questions[0].Note);
                Assert.Equal("B2: italic is not set correctly", ex.Questions[1].Note);
                Assert.Equal("formula does not use cell references", ex.Questions[2].Note);
                Assert.Equal("unknown rule: no_such_rule", ex.Questions[4].Note);

                // Closing the workbook makes every question carry the closed-workbook note on the
                // next Evaluate.
                Com.Call(book, "Close");
                s.Evaluate(ex);
                Assert.All(ex.Questions, q => Assert.Equal("The workbook was closed.", q.Note));
            }
            finally { s.Close(); }
        }
    }
}
