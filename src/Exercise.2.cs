using System.Collections.Generic;

namespace EffTest
{
    // Plain data read by the exercise loader.
    public class Question
    {
        public string Text = "";
        public double Marks;
        public Dictionary<string, object> Check = new Dictionary<string, object>();
        public bool Passed;
        public string Note = "";
        public int Tries;
    }

    // One exercise: a Word document or an Excel sheet, with its questions.
    public class Exercise
    {
        public bool Free;
        public string Id = "";
        public string Type = "word";
        public string Title = "";
        public string Language = "English";
        public int DefaultMinutes = 10;
        public string FontName = "Calibri";
        public double FontSize = 12;
        public List<string> Paragraphs = new List<string>();
        public List<List<string>> Table = new List<List<string>>();
        public int TableAfter = 0;      // how many paragraphs to write before the table
        public int TableOutlineCol = 0;
        public string SheetName = "Sheet1";
        public List<List<object>> Cells = new List<List<object>>();
        public List<Question> Questions = new List<Question>();
        public List<Dictionary<string, object>> Setup = new List<Dictionary<string, object>>();

        public double MaxMarks
        {
            get { double m = 0; foreach (Question q in Questions) { m += q.Marks; } return m; }
        }
    }
}
