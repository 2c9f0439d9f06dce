/*
 * Holds the in-memory form of a test paper: an Exercise carries its document or sheet content,
 * setup entries and an ordered list of Questions, and its total marks are the sum of their marks.
 */
using System.Collections.Generic;

namespace EffTest
{
    /// <summary>
    /// One question worth marks, with the check used to judge the answer.
    /// </summary>
    public class Question
    {
        public string Text = "";
        public double Marks;
        /// <summary>
        /// Parse always fills this, with an empty dictionary when the JSON has no check.
        /// </summary>
        public Dictionary<string, object> Check = new Dictionary<string, object>();
        public bool Passed;
        public int Tries;
        public string Note = "";
    }

    /// <summary>
    /// One exercise (Word or Excel test paper).
    /// </summary>
    public class Exercise
    {
        public bool Free;
        public string Id = "";
        /// <summary>
        /// Parse lowercases the value, so "Excel" in a file becomes "excel".
        /// </summary>
        public string Type = "word";          // "word" or "excel"
        public string Title = "";
        public string Language = "English";   // English / Hindi
        public int DefaultMinutes = 10;
        public string FontName = "Calibri";
        public double FontSize = 12;

        /// <summary>Setup entries ("setup" in the exercise's JSON).</summary>
        public List<Dictionary<string, object>> Setup = new List<Dictionary<string, object>>();

        /// <summary>Word document paragraphs, in order, and the table (if any); TableAfter and
        /// TableOutlineCol are read from the JSON.</summary>
        public List<string> Paragraphs = new List<string>();
        public List<List<string>> Table = new List<List<string>>();
        public int TableAfter = 0;
        public int TableOutlineCol = 0;

        /// <summary>Excel sheet name and rows of cell values.</summary>
        public string SheetName = "Sheet1";
        public List<List<object>> Cells = new List<List<object>>();

        /// <summary>Questions worth marks, in order.</summary>
        public List<Question> Questions = new List<Question>();

        /// <summary>Total marks of this exercise (sum over its questions).</summary>
        public double MaxMarks
        {
            // Recomputed on every read; an exercise without questions totals 0.
            get { double m = 0; foreach (var q in Questions) m += q.Marks; return m; }
        }
    }
}
