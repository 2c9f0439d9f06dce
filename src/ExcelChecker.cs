/*
 * Checks one rule against an open Excel workbook and answers pass or fail, with a short note
 * saying why it failed. The rule's "type" picks a case in Run. Most cases pick a worksheet through
 * Sheet, address cells through Rng, and read properties through Com calls on the late-bound
 * objects. Cell-by-cell rules go through AllCells, which expands the address with CellsOf and
 * stops at the first failing cell. Types not handled here go to ExcelExtra and then to
 * NewExcelChecks. The exercise is only read by Sorted, which compares the rows it finds against
 * the exercise's cell grid.
 */
using System;
using System.Collections.Generic;

namespace EffTest
{
    // Excel-side yes/no checks, through COM late binding.
    public class ExcelChecker : IChecker
    {
        /// <summary>
        /// The workbook COM object that every check reads; Sheet, sheet_name, sheet_count, chart
        /// and App all start from it.
        /// </summary>
        private object wb;
        /// <summary>
        /// The exercise whose Cells grid holds the starting table; OrigTuple reads it when a sort
        /// rule has "keep".
        /// </summary>
        private Exercise ex;

        public ExcelChecker(object workbook, Exercise exercise) { wb = workbook; ex = exercise; }

        /// <summary>
        /// A non-empty "sheet" entry picks the worksheet by name; otherwise the first worksheet is
        /// used, since the Worksheets collection is indexed from 1.
        /// </summary>
        private object Sheet(Dictionary<string, object> r)
        {
            object sheets = Com.Get(wb, "Worksheets");
            string name = J.S(r, "sheet", "");
            if (name.Length > 0) return Com.Call(sheets, "Item", name);
            return Com.Call(sheets, "Item", 1);
        }
        private object Rng(object ws, string addr) { return Com.Call(ws, "Range", addr); }

        // A3:C7 -> list of cell addresses. Capped, so nobody checks an accidental megarange.
        private static List<string> CellsOf(string addr)
        {
            List<string> list = new List<string>();
            // Dollar signs are removed first, so "$A$3:$C$7" and "A3:C7" expand the same way. A
            // single address with no colon is returned as it is.
            string[] ends = addr.Replace("$", "").Split(':');
            if (ends.Length == 1) { list.Add(ends[0]); return list; }
            int c1, r1, c2, r2;
            Split(ends[0], out c1, out r1);
            Split(ends[1], out c2, out r2);
            // Min and Max let the corners come in either order. For "A3:C7" this gives 5 rows
            // times 3 columns, which is 15 addresses, filled row by row.
            for (int row = Math.Min(r1, r2); row <= Math.Max(r1, r2); row++)
                for (int col = Math.Min(c1, c2); col <= Math.Max(c1, c2); col++)
                {
                    list.Add(Chk.ColLetters(col) + row);
                    // With 20 columns by 30 rows, the list stops at 400 entries. That is the first
                    // 20 rows, and the cells after them are never checked.
                    if (list.Count >= 400) return list;
                }
            return list;
        }
        private static void Split(string a, out int col, out int row)
        {
            // The leading letters are the column and the rest is the row. For "AB12", i stops at
            // 2, so "AB" goes to ColIndex and 12 is the row.
            int i = 0;
            while (i < a.Length && char.IsLetter(a[i])) i++;
            col = Chk.ColIndex(a.Substring(0, i));
            row = int.Parse(a.Substring(i));
        }

        /// <summary>
        /// Every case sets note and returns the verdict. An empty note goes with a pass.
        /// </summary>
        public bool Run(Dictionary<string, object> r, out string note)
        {
            note = "";
            string type = J.S(r, "type", "");
            // The sheet is resolved before the switch, so even rules that use only the workbook,
            // such as sheet_name or chart, still look up a sheet.
            object ws = Sheet(r);
            switch (type)
            {
                case "cell_value":
                    {
                        // Value2 is the raw stored value (a date is compared as its serial number).
                        object v = Com.Get(Rng(ws, J.S(r, "cell", "A1")), "Value2");
                        // A string target is compared as text, ignoring case. Any other target is
                        // compared as a number within the tolerance, which is 0.01 when none is
                        // given. For example, a stored 3.004 against a target of 3 passes.
                        object target = r["value"];
                        bool ok;
                        if (target is string)
                            ok = string.Equals(Convert.ToString(v), (string)target, StringComparison.OrdinalIgnoreCase);
                        else
                        {
                            double dv = Com.D(v), tt = Convert.ToDouble(target, System.Globalization.CultureInfo.InvariantCulture);
                            double tol = J.N(r, "tolerance", 0.01);
                            // A cell value that Com.D turns into NaN always fails, because NaN
                            // would otherwise make every comparison false in a way that is easy to
                            // misread.
                            ok = !double.IsNaN(dv) && Math.Abs(dv - tt) <= tol;
                        }
                        note = ok ? "" : "wrong value";
                        return ok;
                    }
                // The checks run in a fixed order: formula present, cell references used,
                // "contains", "contains_all", then one result check. The result check is "expr"
                // first, then "text", then "value", and the first key present is used.
                case "cell_formula":
                    {
                        object c = Rng(ws, J.S(r, "cell", "A1"));
                        bool hasF = Convert.ToBoolean(Com.Get(c, "HasFormula"));
                        if (!hasF) { note = "formula not used"; return false; }
                        // Both the formula and the tokens are uppercased and have their spaces
                        // removed, so "= sum( a1 )" and "=SUM(A1)" match the same tokens.
                        string f = Convert.ToString(Com.Get(c, "Formula")).ToUpperInvariant().Replace(" ", "");
                        // Must reference cells. Otherwise =5+5 pastes into every cell and still passes
                        // text matching below, while the whole thing is hardcoded values.
                        bool needsRef = J.B(r, "needs_ref", true);
                        // The pattern accepts a plain or $-anchored cell address such as B2 or
                        // $B$2, or a column range such as A:C.
                        if (needsRef && !System.Text.RegularExpressions.Regex.IsMatch(f,
                                "\\$?[A-Z]{1,3}\\$?[0-9]+|\\$?[A-Z]{1,3}:\\$?[A-Z]{1,3}"))
                        { note = "formula does not use cell references"; return false; }
                        if (J.Has(r, "contains"))
                        {
                            // contains: "SUM" | ["SUM(","SUMIF","SUMIFS"] -- ANY of them. contains_all
                            // is AND: every token must be present.
                            object ctn = r["contains"];
                            // A single string is wrapped into a one-item list, so both forms go
                            // through the same loop.
                            List<object> alts = ctn is string ? new List<object> { ctn } : J.L(ctn);
                            bool any = false;
                            foreach (object x in alts)
                            {
                                string t = Convert.ToString(x).ToUpperInvariant().Replace(" ", "");
                                if (f.Contains(t)) any = true;
                            }
                            if (!any) { note = "wrong formula"; return false; }
                        }
                        if (J.Has(r, "contains_all"))
                        {
                            foreach (object token in J.L(r["contains_all"]))
                            {
                                // A token can itself be a list of accepted spellings.
                                List<object> alts = token is string ? new List<object> { token } : J.L(token);
                                bool any = false;
                                foreach (object x in alts)
                                {
                                    string t = Convert.ToString(x).ToUpperInvariant().Replace(" ", "");
                                    if (f.Contains(t)) any = true;
                                }
                                if (!any) { note = "wrong formula"; return false; }
                            }
                        }
                        // The computed value is read once here and used by whichever of the expr,
                        // text or value checks applies.
                        object got = Com.Get(c, "Value2");
                        if (J.Has(r, "expr"))
                        {
                            // When "expr_alt" is present and the formula lacks the "expr_without"
                            // text, the alternative is evaluated instead. With expr_without
                            // "AVERAGE", a formula "=SUM(S2:S9)/COUNT(S2:S9)" is checked against
                            // expr_alt. If expr_without is empty or missing, Contains("") is true,
                            // so the alternative is never chosen. The expr_without text is
                            // uppercased but keeps its spaces.
                            string expr = J.S(r, "expr", "0");
                            // Some formulas are legitimately written more than one way. AVERAGE(S:S)
                            // and SUM(S:S)/COUNT(S:S) are the same answer; comparing against a single
                            // expression would mark the second one wrong.
                            if (J.Has(r, "expr_alt") && !f.Contains(J.S(r, "expr_without", "").ToUpperInvariant()))
                                expr = J.S(r, "expr_alt", expr);
                            // Evaluate works out the expected answer on the same worksheet, so it
                            // sees the same data as the student's formula.
                            object want = Com.Call(ws, "Evaluate", expr);
                            if (!SameResult(got, want, J.N(r, "tolerance", 0.01))) { note = "wrong result"; return false; }
                        }
                        else if (J.Has(r, "text"))
                        {
                            if (!string.Equals(Convert.ToString(got), J.S(r, "text", ""), StringComparison.OrdinalIgnoreCase)) { note = "wrong result"; return false; }
                        }
                        else if (J.Has(r, "value"))
                        {
                            double dv = Com.D(got), want = J.N(r, "value", 0);
                            if (double.IsNaN(dv) || Math.Abs(dv - want) > J.N(r, "tolerance", 0.01)) { note = "wrong result"; return false; }
                        }
                        return true;
                    }
                case "cell_font":
                    // Each property is read from the cell's Font. Colour is checked by its own
                    // return, and underline is checked as on or off rather than by its value.
                    return AllCells(ws, r, delegate(object cell, out string n)
                    {
                        n = "";
                        object fo = Com.Get(cell, "Font");
                        string prop = J.S(r, "prop", "bold");
                        object got;
                        bool asBool;
                        switch (prop)
                        {
                            case "bold": got = Com.Get(fo, "Bold"); asBool = false; break;
                            case "italic": got = Com.Get(fo, "Italic"); asBool = false; break;
                            case "underline": got = Com.Get(fo, "Underline"); asBool = true; break;
                            case "size": got = Com.Get(fo, "Size"); asBool = false; break;
                            case "name": got = Com.Get(fo, "Name"); asBool = false; break;
                            // Excel packs a colour as red + green*256 + blue*65536, so the three
                            // masks pull out red, green and blue. Pure red is 255, which gives
                            // 255, 0, 0.
                            case "color": { int col = Com.I(Com.Get(fo, "Color")); return Chk.ColorIs(col & 255, (col >> 8) & 255, (col >> 16) & 255, J.S(r, "value", "red")); }
                            default: throw new Exception("unknown font prop " + prop);
                        }
                        if (asBool)
                        {
                            int iv = Com.I(got);
                            // -4142 is xlNone, the underline value for no underline. int.MinValue
                            // is also treated as off.
                            bool on = iv != -4142 && iv != int.MinValue;
                            object expect = r.ContainsKey("value") ? r["value"] : true;
                            // With no "value" the cell must be underlined. A non-bool "value"
                            // always fails, and this branch leaves n empty.
                            return expect is bool && on == (bool)expect;
                        }
                        bool ok = Chk.MatchValue(got, r.ContainsKey("value") ? r["value"] : true, false);
                        if (!ok) n = "wrong " + prop;
                        return ok;
                    }, out note);
                case "cell_fill":
                    return AllCells(ws, r, delegate(object cell, out string n)
                    {
                        n = "";
                        object it = Com.Get(cell, "Interior");
                        // A ColorIndex of xlNone (-4142) means there is no fill, so the colour is
                        // not compared. The colour name defaults to "any".
                        int ci = Com.I(Com.Get(it, "ColorIndex"));
                        if (ci == -4142) { n = "no fill colour"; return false; }
                        int col = Com.I(Com.Get(it, "Color"));
                        bool ok = Chk.ColorIs(col & 255, (col >> 8) & 255, (col >> 16) & 255, J.S(r, "color", "any"));
                        if (!ok) n = "fill wrong colour";
                        return ok;
                    }, out note);
                case "cell_numfmt":
                    return AllCells(ws, r, delegate(object cell, out string n)
                    {
                        n = "";
                        string nf = Convert.ToString(Com.Get(cell, "NumberFormat"));
                        object want = r["contains"];
                        bool any = false;
                        // The format only has to contain one of the listed fragments, ignoring
                        // case. The failure note shows the cell's actual format string.
                        List<object> alts = want is string ? new List<object> { want } : J.L(want);
                        foreach (object a in alts)
                            if (nf.IndexOf(Convert.ToString(a), StringComparison.OrdinalIgnoreCase) >= 0) any = true;
                        if (!any) n = "wrong number format (" + nf + ")";
                        return any;
                    }, out note);
                case "cell_align":
                    return AllCells(ws, r, delegate(object cell, out string n)
                    {
                        n = "";
                        int h = Com.I(Com.Get(cell, "HorizontalAlignment"));
                        string want = J.S(r, "value", "center");
                        // Any value other than "center" or "right" is checked as left-aligned.
                        // This is an exact code match, so general alignment counts as wrong.
                        int code = want == "center" ? -4108 : want == "right" ? -4152 : -4131; // xlCenter xlRight xlLeft
                        bool ok = h == code;
                        if (!ok) n = "wrong alignment";
                        return ok;
                    }, out note);
                case "merged":
                    {
                        object rng = Rng(ws, J.S(r, "range", "A1:C1"));
                        // MergeCells is compared as lowercase text, so only an exact "true"
                        // passes.
                        bool on = Convert.ToString(Com.Get(rng, "MergeCells")).ToLowerInvariant() == "true";
                        note = on ? "" : "cells are not merged";
                        return on;
                    }
                case "border":
                    // Every cell needs a line on all four edges.
                    return AllCells(ws, r, delegate(object cell, out string n)
                    {
                        n = "";
                        object b = Com.Get(cell, "Borders");
                        // Edges 7 to 10 are Excel's left, top, bottom and right edge constants.
                        // The first missing edge fails the cell.
                        foreach (int edge in new int[] { 7, 8, 9, 10 })
                        {
                            int st = Com.I(Com.Get(Com.Call(b, "Item", edge), "LineStyle"));
                            if (st == -4142 /*xlNone*/ || st == int.MinValue) { n = "no border"; return false; }
                        }
                        return true;
                    }, out note);
                case "sheet_name":
                    {
                        object sheets = Com.Get(wb, "Worksheets");
                        // The sheet is taken by position, which defaults to 1, and the name is
                        // compared ignoring case.
                        string name = Convert.ToString(Com.Get(Com.Call(sheets, "Item", (int)J.N(r, "index", 1)), "Name"));
                        bool ok = string.Equals(name, J.S(r, "value", ""), StringComparison.OrdinalIgnoreCase);
                        note = ok ? "" : "wrong sheet name"; return ok;
                    }
                case "sheet_count":
                    // This case returns without setting a note, so a failure comes back with an
                    // empty note.
                    return Com.I(Com.Get(Com.Get(wb, "Worksheets"), "Count")) >= (int)J.N(r, "min", 2);
                case "autofilter":
                    {
                        bool on = Convert.ToBoolean(Com.Get(ws, "AutoFilterMode"));
                        // If the filter range cannot be read, the catch lets the check pass on
                        // AutoFilterMode alone.
                        if (!on) { note = "filter not applied"; return false; }
                        // The filter must start on the header row.
                        try
                        {
                            object af = Com.Get(ws, "AutoFilter");
                            int top = Com.I(Com.Get(Com.Get(af, "Range"), "Row"));
                            if (top != 1) { note = "filter must be applied on the header row"; return false; }
                        }
                        catch { }
                        return true;
                    }
                case "chart":
                    {
                        // Both the charts embedded on the checked sheet and the workbook's
                        // separate chart sheets are counted. If a chart's series cannot be read,
                        // it is still counted as good.
                        int total = 0, good = 0;
                        try
                        {
                            object co = Com.Call(ws, "ChartObjects");
                            int n = Com.I(Com.Get(co, "Count"));
                            for (int i = 1; i <= n; i++)
                            {
                                total++;
                                try
                                {
                                    object ch = Com.Get(Com.Call(co, "Item", i), "Chart");
                                    if (Com.I(Com.Get(Com.Call(ch, "SeriesCollection"), "Count")) >= 1) good++;
                                }
                                catch { good++; }
                            }
                        }
                        catch { }
                        try
                        {
                            object cs = Com.Get(wb, "Charts");
                            int n = Com.I(Com.Get(cs, "Count"));
                            for (int i = 1; i <= n; i++)
                            {
                                total++;
                                try
                                {
                                    object ch = Com.Call(cs, "Item", i);
                                    if (Com.I(Com.Get(Com.Call(ch, "SeriesCollection"), "Count")) >= 1) good++;
                                }
                                catch { good++; }
                            }
                        }
                        catch { }
                        // The two failures are told apart, so a student who has no chart gets a
                        // different note from one whose chart has no series.
                        if (total == 0) { note = "chart not found"; return false; }
                        if (good == 0) { note = "the chart has no data (select the data first, then insert the chart)"; return false; }
                        return true;
                    }
                case "col_width":
                    {
                        // The column letter is repeated to make a whole-column range such as
                        // "A:A". The width must be at least "min", which defaults to 15.
                        object w = Com.Get(Rng(ws, J.S(r, "col", "A") + ":" + J.S(r, "col", "A")), "ColumnWidth");
                        double dv = Com.D(w);
                        bool ok = !double.IsNaN(dv) && dv >= J.N(r, "min", 15);
                        note = ok ? "" : "column width is too small";
                        return ok;
                    }
                case "freeze":
                    {
                        // The panes belong to a window and follow the sheet it shows, so the rule's
                        // workbook and sheet are brought to the front first.
                        Com.Call(wb, "Activate");
                        Com.Call(ws, "Activate");
                        object win = Com.Get(App(), "ActiveWindow");
                        object sp = Com.Get(win, "FreezePanes");
                        bool on = Convert.ToBoolean(sp);
                        // SplitRow>=1 means rows above are pinned.
                        if (on) on = Com.I(Com.Get(win, "SplitRow")) >= 1;
                        note = on ? "" : "top row is not frozen";
                        return on;
                    }
                case "sorted":
                    return Sorted(ws, r, out note);
            }
            bool handled;
            // The first extension that reports handled decides the result. If neither does, the
            // rule fails as unknown.
            bool res = ExcelExtra.TryRun(wb, ws, ex, r, type, out note, out handled);
            if (handled) return res;
            res = NewExcelChecks.TryRun(wb, ws, ex, r, type, out note, out handled);
            if (handled) return res;
            note = "unknown rule: " + type;
            return false;
        }

        private object App() { return Com.Get(wb, "Application"); }

        private static bool SameResult(object actual, object want, double tol)
        {
            // A string on either side passes only if both sides are strings and equal, ignoring
            // case. Otherwise both are compared as numbers within tol.
            if (actual == null || want == null) return false;
            if (want is string || actual is string)
                return actual is string && want is string && string.Equals((string)actual, (string)want, StringComparison.OrdinalIgnoreCase);
            if (want is int || actual is int) return false; // an error code never passes
            double a = Convert.ToDouble(actual, System.Globalization.CultureInfo.InvariantCulture);
            double d = Convert.ToDouble(want, System.Globalization.CultureInfo.InvariantCulture);
            return Math.Abs(a - d) <= tol;
        }

        /// <summary>
        /// Takes one cell and returns its verdict, with a reason in note when it fails.
        /// </summary>
        private delegate bool CellTest(object cell, out string note);

        private bool AllCells(object ws, Dictionary<string, object> r, CellTest test, out string note)
        {
            note = "";
            // "range" is used first, then "cell", then A1. The failure note is prefixed with the
            // address, for example "B4: no border".
            string addr = J.S(r, "range", J.S(r, "cell", "A1"));
            List<string> cells = CellsOf(addr);
            foreach (string a in cells)
            {
                object c = Com.Call(ws, "Range", a);
                string n;
                if (!test(c, out n)) { note = a + ": " + n; return false; }
            }
            return true;
        }

        // Sort column X range. asc/desc. A whole-table sort must move whole ROWS; if only the key column
        // is shuffled the record is broken, and that is the classic beginner mistake.
        private bool Sorted(object ws, Dictionary<string, object> r, out string note)
        {
            note = "";
            // Value2 of a multi-cell range is a two-dimensional array, and foreach flattens it row
            // by row. One cell gives a single value and fails as not enough data.
            string addr = J.S(r, "range", "B2:B11");
            bool desc = J.S(r, "order", "asc").ToLowerInvariant().StartsWith("d");
            object v = Com.Get(Rng(ws, addr), "Value2");
            List<object> vals = new List<object>();
            Array arr = v as Array;
            if (arr == null) vals.Add(v);
            else foreach (object o in arr) vals.Add(o);
            if (vals.Count < 2) { note = "not enough data"; return false; }
            // Equal neighbours are allowed. For ascending order, 3, 5, 5, 9 passes, while 3, 9, 5
            // fails at 9 followed by 5.
            for (int i = 1; i < vals.Count; i++)
            {
                int c = CompareVals(vals[i - 1], vals[i]);
                if (desc ? c < 0 : c > 0) { note = "wrong sort order"; return false; }
            }
            // keep: the other columns of EVERY row must be intact too. Sorting the key column alone
            // shuffles it within itself, so a one-column check would accept a scrambled table.
            if (J.Has(r, "keep"))
            {
                // Only the row numbers of the range are used. The column from Split is overwritten
                // and ignored.
                List<object> keep = J.L(r["keep"]);
                int r1, r2, c2;
                string[] ends = addr.Replace("$", "").Split(':');
                Split(ends[0], out c2, out r1);
                Split(ends[1], out c2, out r2);
                // Original records, from the task as the client received it.
                HashSet<string> orig = new HashSet<string>();
                // Row 2 of the sheet maps to index 1 of ex.Cells, so the header sits at index 0.
                // Because this is a set, each sheet row only has to match some original row, not a
                // particular one.
                for (int row = r1; row <= r2; row++) orig.Add(OrigTuple(row - 1, keep));
                for (int row = r1; row <= r2; row++)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (object col in keep)
                    {
                        object cv = Com.Get(Com.Call(ws, "Range", Convert.ToString(col) + row), "Value2");
                        // Each row key is the kept columns' values, made comparable by Fmt, each
                        // followed by '|'. For example, "Ann", 5 gives "ann|5|".
                        sb.Append(Fmt(cv)).Append('|');
                    }
                    if (!orig.Contains(sb.ToString())) { note = "the whole table was not sorted (rows got broken)"; return false; }
                }
            }
            return true;
        }
        private string OrigTuple(int rowIdx, List<object> cols)
        {
            var sb = new System.Text.StringBuilder();
            foreach (object c in cols)
            {
                // Column letters become zero-based indexes. A row or column beyond the exercise
                // grid counts as empty, just as a blank cell does.
                int ci = Chk.ColIndex(Convert.ToString(c)) - 1;
                object o = rowIdx < ex.Cells.Count && ci < ex.Cells[rowIdx].Count ? ex.Cells[rowIdx][ci] : null;
                sb.Append(Fmt(o)).Append('|');
            }
            return sb.ToString();
        }
        private static string Fmt(object v)
        {
            if (v == null) return "";
            // Text is trimmed and lowercased, and numbers are written in round-trip form. Leading
            // or trailing spaces and case do not break a match, and 5 and 5.0 both become "5".
            if (v is string) return ((string)v).Trim().ToLowerInvariant();
            return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture).ToString("R",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int CompareVals(object a, object b)
        {
            // If either value is text, both are compared as text in the current culture, ignoring
            // case. Otherwise both are compared as numbers.
            if (a is string || b is string)
                return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
            return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        }
    }
}
