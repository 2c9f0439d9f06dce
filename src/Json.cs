/*
 * Turns JSON text into Exercise objects. J reads typed values out of the dictionaries and lists
 * built by JavaScriptSerializer and returns a default for missing, null or unconvertible entries.
 * ExerciseLoader reads the embedded .json resources first, then the files in the Exercises folder,
 * keyed by Id so that later entries replace earlier ones. The result is sorted by type and by the
 * number inside the id, and parse failures are collected as messages rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace EffTest
{
    /// <summary>Tiny helpers for digging values out of parsed JSON (dictionaries/arrays).</summary>
    public static class J
    {
        /// <summary>
        /// Gives null for anything that is not a JSON object, including null itself.
        /// </summary>
        public static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }
        /// <summary>
        /// Copies any enumerable except a string into a new list; null or a scalar gives an empty
        /// list, so callers can loop without checks.
        /// </summary>
        public static List<object> L(object o)
        {
            var r = new List<object>();
            var en = o as System.Collections.IEnumerable;
            if (en != null && !(o is string)) foreach (var v in en) r.Add(v);
            return r;
        }
        public static string S(Dictionary<string, object> d, string k, string def = "")
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            // Invariant culture, so a number 2.5 becomes "2.5" on any locale.
            return Convert.ToString(d[k], CultureInfo.InvariantCulture);
        }
        public static double N(Dictionary<string, object> d, string k, double def = 0)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            // A numeric string such as "12" converts; text such as "abc" throws inside and returns
            // def.
            try { return Convert.ToDouble(d[k], CultureInfo.InvariantCulture); } catch { return def; }
        }
        public static bool B(Dictionary<string, object> d, string k, bool def = false)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            // Only a real bool counts; the string "true" returns def.
            if (d[k] is bool) return (bool)d[k];
            return def;
        }
        /// <summary>
        /// Same test the getters use: a key holding null counts as absent.
        /// </summary>
        public static bool Has(Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) && d[k] != null; }
    }

    /// <summary>
    /// Loads the exercises: the ones built into the executable, then every *.json exercise in
    /// the Exercises folder next to the exe. One file = one exercise.
    /// </summary>
    public static class ExerciseLoader
    {
        /// <summary>The Exercises folder beside the running exe.</summary>
        public static string ExerciseDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exercises"); } }

        /// <summary>
        /// errors is always a new list with one message per resource or file that failed; a failure
        /// skips only that entry.
        /// </summary>
        public static List<Exercise> LoadAll(out List<string> errors)
        {
            errors = new List<string>();
            var map = new Dictionary<string, Exercise>();
            // 1) exercises compiled into the executable (embedded .json resources)
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Only resources whose names end in .json, in any case, are treated as
                    // exercises.
                    if (!res.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        using (Stream s = asm.GetManifestResourceStream(res))
                        using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        {
                            Exercise ex = Parse(r.ReadToEnd(), res);
                            // A later resource with the same Id replaces an earlier one.
                            map[ex.Id] = ex;
                        }
                    }
                    catch (Exception ex) { errors.Add(res + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { errors.Add("built-in exercises: " + ex.Message); }

            // 2) exercise files beside the exe replace or add to the built-in ones
            if (Directory.Exists(ExerciseDir))
            {
                string[] files = Directory.GetFiles(ExerciseDir, "*.json");
                // Sorted so that when two files share an Id the one later in sort order wins.
                Array.Sort(files);
                foreach (string f in files)
                {
                    // A file whose Id matches a built-in exercise replaces it.
                    try { Exercise ex = Load(f); map[ex.Id] = ex; }
                    catch (Exception ex) { errors.Add(Path.GetFileName(f) + ": " + ex.Message); }
                }
            }

            List<Exercise> list = new List<Exercise>(map.Values);
            // Type is compared first, so "excel" papers come before "word"; then the digits of the
            // id, so "w2" comes before "w10". Ids with equal numbers have no fixed order because
            // List.Sort is not stable.
            list.Sort(delegate (Exercise a, Exercise b)
            {
                int c = String.Compare(a.Type, b.Type, StringComparison.Ordinal);
                if (c != 0) return c;
                return NumPart(a.Id).CompareTo(NumPart(b.Id));
            });
            return list;
        }

        /// <summary>The number formed by all digits in the id, used for sorting.</summary>
        private static int NumPart(string id)
        {
            StringBuilder sb = new StringBuilder();
            // Joins every digit, so "w1-2" gives 12; no digits, or too many to fit an int, leave
            // TryParse's 0.
            foreach (char ch in id) if (Char.IsDigit(ch)) sb.Append(ch);
            int n; int.TryParse(sb.ToString(), out n);
            return n;
        }

        public static Exercise Load(string path)
        {
            // The file name without extension is the fallback id.
            return Parse(File.ReadAllText(path, Encoding.UTF8), Path.GetFileNameWithoutExtension(path));
        }

        public static Exercise Parse(string json, string fallbackId)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Raised so that large papers are not rejected by the serializer's default length
            // limit.
            ser.MaxJsonLength = int.MaxValue;
            var d = J.D(ser.DeserializeObject(json));
            Exercise ex = new Exercise();
            ex.Id = J.S(d, "id", fallbackId);
            ex.Type = J.S(d, "type", "word").ToLower();
            ex.Title = J.S(d, "title", ex.Id);
            ex.Language = J.S(d, "language", "English");
            ex.DefaultMinutes = (int)J.N(d, "defaultMinutes", 10);
            // The default font depends on the language, with a separate default for Hindi.
            ex.FontName = J.S(d, "fontName", ex.Language == "Hindi" ? "Mangal" : "Calibri");
            ex.FontSize = J.N(d, "fontSize", 12);

            // The document section is optional; without it Paragraphs and Table stay empty.
            var doc = J.D(d.ContainsKey("document") ? d["document"] : null);
            if (doc != null)
            {
                ex.TableAfter = (int)J.N(doc, "tableAfter", 0);
                ex.TableOutlineCol = (int)J.N(doc, "tableOutlineCol", 0);
                foreach (var p in J.L(doc.ContainsKey("paragraphs") ? doc["paragraphs"] : null))
                    ex.Paragraphs.Add(Convert.ToString(p));
                foreach (var row in J.L(doc.ContainsKey("table") ? doc["table"] : null))
                {
                    var r = new List<string>();
                    // Every cell becomes text, so a number 5 is stored as "5".
                    foreach (var c in J.L(row)) r.Add(Convert.ToString(c));
                    ex.Table.Add(r);
                }
            }
            var sheet = J.D(d.ContainsKey("sheet") ? d["sheet"] : null);
            if (sheet != null)
            {
                ex.SheetName = J.S(sheet, "name", "Sheet1");
                foreach (var row in J.L(sheet.ContainsKey("cells") ? sheet["cells"] : null))
                {
                    var r = new List<object>();
                    // Sheet cells keep their parsed types, so numbers stay numbers.
                    foreach (var c in J.L(row)) r.Add(c);
                    ex.Cells.Add(r);
                }
            }
            foreach (var s in J.L(d.ContainsKey("setup") ? d["setup"] : null))
            {
                var sd = J.D(s);   // tolerate a stray scalar/null entry in the "setup" list
                if (sd != null) ex.Setup.Add(sd);
            }

            foreach (var q in J.L(d.ContainsKey("questions") ? d["questions"] : null))
            {
                var qd = J.D(q);   // a stray scalar/null entry in the "questions" list is skipped
                if (qd == null) continue;
                Question qq = new Question();
                qq.Text = J.S(qd, "text", "");
                // Each question is worth 1 mark when the JSON gives none.
                qq.Marks = J.N(qd, "marks", 1);
                // A missing or non-object check becomes an empty dictionary.
                qq.Check = J.D(qd.ContainsKey("check") ? qd["check"] : null) ?? new Dictionary<string, object>();
                ex.Questions.Add(qq);
            }
            return ex;
        }
    }
}
