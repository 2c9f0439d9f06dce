using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace EffTest
{
    public static class ExerciseLoader
    {
        public static string ExerciseDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exercises"); }
        }

        // Loads every exercise: embedded ones first, then any .json dropped in /Exercises.
        // A dropped file with the same Id REPLACES the built-in one.
        public static List<Exercise> LoadAll(out List<string> errors)
        {
            errors = new List<string>();
            Dictionary<string, Exercise> byId = new Dictionary<string, Exercise>();
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) { continue; }
                    try
                    {
                        using (Stream s = asm.GetManifestResourceStream(name))
                        using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        {
                            Exercise e = Parse(r.ReadToEnd(), name);
                            byId[e.Id] = e;
                        }
                    }
                    catch (Exception ex) { errors.Add(name + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { errors.Add("built-in exercises: " + ex.Message); }

            if (Directory.Exists(ExerciseDir))
            {
                string[] files = Directory.GetFiles(ExerciseDir, "*.json");
                Array.Sort(files);
                foreach (string f in files)
                {
                    try
                    {
                        Exercise e = Load(f);
                        byId[e.Id] = e;
                    }
                    catch (Exception ex) { errors.Add(Path.GetFileName(f) + ": " + ex.Message); }
                }
            }

            List<Exercise> list = new List<Exercise>(byId.Values);
            list.Sort(delegate(Exercise a, Exercise b) {
                int t = string.Compare(a.Type, b.Type, StringComparison.Ordinal);
                if (t != 0) { return t; }
                return NumPart(a.Id).CompareTo(NumPart(b.Id));
            });
            return list;
        }

        static int NumPart(string id)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in id) { if (char.IsDigit(c)) { sb.Append(c); } }
            int n; int.TryParse(sb.ToString(), out n); return n;
        }

        public static Exercise Load(string path)
        {
            return Parse(File.ReadAllText(path, Encoding.UTF8), Path.GetFileNameWithoutExtension(path));
        }

        public static Exercise Parse(string json, string fallbackId)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> root = J.D(ser.DeserializeObject(json));
            Exercise ex = new Exercise();
            ex.Id = J.S(root, "id", fallbackId);
            ex.Type = J.S(root, "type", "word").ToLower();
            ex.Title = J.S(root, "title", ex.Id);
            ex.Language = J.S(root, "language", "English");
            ex.DefaultMinutes = (int)J.N(root, "defaultMinutes", 10);
            ex.FontName = J.S(root, "fontName", ex.Language == "Hindi" ? "Mangal" : "Calibri");
            ex.FontSize = J.N(root, "fontSize", 12);

            Dictionary<string, object> doc = J.D(root.ContainsKey("document") ? root["document"] : null);
            if (doc != null)
            {
                ex.TableAfter = (int)J.N(doc, "tableAfter", 0);
                ex.TableOutlineCol = (int)J.N(doc, "tableOutlineCol", 0);
                foreach (object p in J.L(doc.ContainsKey("paragraphs") ? doc["paragraphs"] : null))
                {
                    ex.Paragraphs.Add(Convert.ToString(p));
                }
                foreach (object row in J.L(doc.ContainsKey("table") ? doc["table"] : null))
                {
                    List<string> cells = new List<string>();
                    foreach (object cell in J.L(row)) { cells.Add(Convert.ToString(cell)); }
                    ex.Table.Add(cells);
                }
            }

            Dictionary<string, object> sheet = J.D(root.ContainsKey("sheet") ? root["sheet"] : null);
            if (sheet != null)
            {
                ex.SheetName = J.S(sheet, "name", "Sheet1");
                foreach (object row in J.L(sheet.ContainsKey("cells") ? sheet["cells"] : null))
                {
                    List<object> cells = new List<object>();
                    foreach (object cell in J.L(row)) { cells.Add(cell); }
                    ex.Cells.Add(cells);
                }
            }

            foreach (object s in J.L(root.ContainsKey("setup") ? root["setup"] : null))
            {
                Dictionary<string, object> st = J.D(s);
                if (st != null) { ex.Setup.Add(st); }
            }

            foreach (object q in J.L(root.ContainsKey("questions") ? root["questions"] : null))
            {
                Dictionary<string, object> qd = J.D(q);
                Question question = new Question();
                question.Text = J.S(qd, "text", "");
                question.Marks = J.N(qd, "marks", 1);
                question.Check = J.D(qd.ContainsKey("check") ? qd["check"] : null)
                                 ?? new Dictionary<string, object>();
                ex.Questions.Add(question);
            }
            return ex;
        }
    }
}
