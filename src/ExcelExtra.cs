/*
 * Checks one rule of an exercise against an Excel sheet. ExcelExtra.TryRun picks an
 * ExcelExtraRules method by the rule type, and sets handled to false for types it does not know so
 * the caller can try other checkers. Each rule method reads cell, font, border or page-setup
 * properties through Com and walks the cells listed in the rule. It stops at the first mismatch
 * with a note naming the cell and the problem. A true result means every listed cell passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EffTest {

public static class ExcelExtra {
    /// <summary>
    /// A new ExcelExtraRules is built per call, so no state carries over between rules. On an
    /// unknown type it returns false with an empty note and handled false, so a false result alone
    /// does not mean the check failed.
    /// </summary>
    public static bool TryRun(dynamic wb, dynamic ws, Exercise ex, Dictionary<string, object> c, string type, out string note, out bool handled) {
        note = "";
        handled = true;
        var x = new ExcelExtraRules(wb, ws, ex);
        switch (type) {
            case "x_font": return x.Font(c, out note);
            case "x_fill": return x.Fill(c, out note);
            case "x_border": return x.Border(c, out note);
            case "x_orient": return x.Orient(c, out note);
            case "x_page": return x.Page(c, out note);
            case "x_header": return x.Header(c, out note);
            case "x_decimals": return x.Decimals(c, out note);
            case "x_formula_rows": return x.FormulaRows(c, out note);
            default: handled = false; return false;
        }
    }
}

internal class ExcelExtraRules {
    dynamic wb, ws;
    Exercise ex;
    public ExcelExtraRules(dynamic b, dynamic s, Exercise e) { wb = b; ws = s; ex = e; }
    dynamic Cell(string a) { return Com.Call(ws, "Range", a); }

    /// <summary>
    /// Checks one font property, "bold" by default, on every listed cell. An unknown property
    /// throws instead of returning false.
    /// </summary>
    public bool Font(Dictionary<string, object> c, out string note) {
        note = "";
        string prop = J.S(c, "prop", "bold").ToLowerInvariant();
        foreach (string cell in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
            dynamic f = Com.Get(Cell(cell), "Font");
            bool ok;
            switch (prop) {
                case "bold": ok = Flag(Com.Get(f, "Bold"), c); break;
                case "italic": ok = Flag(Com.Get(f, "Italic"), c); break;
                case "strike": ok = Flag(Com.Get(f, "Strikethrough"), c); break;
                case "superscript": ok = Flag(Com.Get(f, "Superscript"), c); break;
                case "subscript": ok = Flag(Com.Get(f, "Subscript"), c); break;
                case "underline": {
                    int u = Com.I(Com.Get(f, "Underline"));
                    string want = J.S(c, "value", "single");
                    // -4119 and 5 are Excel's double and double-accounting underline styles. For
                    // any other wanted value, every underline except xlNone (-4142) passes, and
                    // int.MinValue fails too.
                    if (want == "double") ok = (u == -4119 || u == 5);
                    else ok = (u != -4142 && u != int.MinValue);
                    break;
                }
                // A 0.06 tolerance lets font sizes stored with tiny float error, such as 10.5,
                // still match.
                case "size": ok = CheckHelpers.Num(Com.Get(f, "Size"), J.N(c, "value", 11), 0.06); break;
                case "name": ok = string.Equals(Convert.ToString(Com.Get(f, "Name")), J.S(c, "value", ""), StringComparison.OrdinalIgnoreCase); break;
                case "color": ok = ColorNames.Is(Com.I(Com.Get(f, "Color")), J.S(c, "value", "red")); break;
                default: throw new Exception("unknown font property " + prop);
            }
            if (!ok) { note = cell + ": " + prop + " is not set correctly"; return false; }
        }
        return true;
    }

    /// <summary>
    /// The wanted state is true unless "value" is present and is the bool false. A string "false"
    /// still means true. A null result from Chk.Tri with false as its second argument never
    /// matches.
    /// </summary>
    static bool Flag(object actual, Dictionary<string, object> c) {
        bool want = !c.ContainsKey("value") || !(c["value"] is bool) || (bool)c["value"];
        bool? r = Chk.Tri(actual, false);
        return r.HasValue && r.Value == want;
    }

    /// <summary>
    /// With "none", a cell passes if it has no interior pattern or its colour is pure white
    /// (0xFFFFFF). Any other wanted colour needs a pattern and a colour that ColorNames.Is accepts.
    /// The default "any" is passed to ColorNames.Is as given.
    /// </summary>
    public bool Fill(Dictionary<string, object> c, out string note) {
        note = "";
        string want = J.S(c, "color", "any").ToLowerInvariant();
        foreach (string cell in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
            dynamic it = Com.Get(Cell(cell), "Interior");
            int pattern = Com.I(Com.Get(it, "ColorIndex"));
            int col = Com.I(Com.Get(it, "Color"));
            bool none = (pattern == -4142 || col == 0xFFFFFF);
            if (want == "none") {
                if (!none) { note = cell + ": background colour is still there"; return false; }
                continue;
            }
            if (pattern == -4142) { note = cell + ": no fill colour"; return false; }
            if (!ColorNames.Is(col, want)) { note = cell + ": wrong fill colour"; return false; }
        }
        return true;
    }

    /// <summary>
    /// "sides" maps a side name to a wanted style, for example {"left":"thick","top":"none"}. The
    /// Borders indices are Excel's edge constants 7 (left), 8 (top), 9 (bottom) and 10 (right). Any
    /// other key falls to 10, so a misspelt side is checked as the right edge.
    /// </summary>
    public bool Border(Dictionary<string, object> c, out string note) {
        note = "";
        Dictionary<string, object> sides = J.D(c.ContainsKey("sides") ? c["sides"] : null);
        if (sides == null) { note = "no sides given"; return false; }
        foreach (string cell in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
            dynamic borders = Com.Get(Cell(cell), "Borders");
            foreach (KeyValuePair<string, object> p in sides) {
                int xl = p.Key == "left" ? 7 : p.Key == "top" ? 8 : p.Key == "bottom" ? 9 : 10;
                dynamic b = Com.Call(borders, "Item", xl);
                int style = Com.I(Com.Get(b, "LineStyle"));
                int weight = Com.I(Com.Get(b, "Weight"));
                string want = Convert.ToString(p.Value);
                bool ok;
                // "none" accepts xlNone or int.MinValue. "double" needs xlDouble (-4119). "thick"
                // needs a line with Weight 4 (xlThick). Any other value accepts any line that is
                // present.
                if (want == "none") ok = (style == -4142 || style == int.MinValue);
                else if (want == "double") ok = style == -4119;
                else if (want == "thick") ok = (style != -4142 && style != int.MinValue && weight == 4);
                else ok = (style != -4142 && style != int.MinValue);
                if (!ok) { note = cell + ": " + p.Key + " border is not correct"; return false; }
            }
        }
        return true;
    }

    /// <summary>
    /// Every listed cell's Orientation must be within 0.5 of "degrees", 45 by default.
    /// </summary>
    public bool Orient(Dictionary<string, object> c, out string note) {
        note = "";
        double deg = J.N(c, "degrees", 45);
        foreach (string cell in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
            if (!CheckHelpers.Num(Com.Get(Cell(cell), "Orientation"), deg, 0.5)) { note = cell + ": text orientation is not " + deg + " degrees"; return false; }
        }
        return true;
    }

    public bool Page(Dictionary<string, object> c, out string note) {
        note = "";
        dynamic ps = Com.Get(ws, "PageSetup");
        if (J.Has(c, "zoom")) {
            dynamic z = Com.Get(ps, "Zoom");
            // Excel returns Zoom as False when fit-to-pages scaling is used, so a bool result
            // fails the zoom check before any number comparison.
            if (z is bool || !CheckHelpers.Num(z, J.N(c, "zoom", 100), 0.5)) { note = "page scaling is not correct"; return false; }
        }
        if (J.Has(c, "orientation")) {
            // Excel's Orientation is 1 for portrait and 2 for landscape. Any value other than
            // "landscape" means portrait.
            int want = J.S(c, "orientation", "portrait") == "landscape" ? 2 : 1;
            if (Com.I(Com.Get(ps, "Orientation")) != want) { note = "page orientation is not correct"; return false; }
        }
        Dictionary<string, object> m = J.D(c.ContainsKey("margins") ? c["margins"] : null);
        if (m != null) {
            foreach (KeyValuePair<string, object> p in m) {
                string prop = p.Key == "header" ? "HeaderMargin" : p.Key == "footer" ? "FooterMargin"
                            : p.Key == "top" ? "TopMargin" : p.Key == "bottom" ? "BottomMargin"
                            : p.Key == "left" ? "LeftMargin" : "RightMargin";
                // Margins in the rule are inches and Excel reports points, so 0.75 in is compared
                // with 54 pt, within 1 pt. Unknown keys are checked as the right margin.
                double inches = Convert.ToDouble(p.Value, CultureInfo.InvariantCulture);
                if (!CheckHelpers.Num(Com.Get(ps, prop), inches * 72.0, 1)) { note = p.Key + " margin is not correct"; return false; }
            }
        }
        return true;
    }

    public bool Header(Dictionary<string, object> c, out string note) {
        note = "";
        dynamic ps = Com.Get(ws, "PageSetup");
        string part = J.S(c, "part", "center");
        // The chosen header part defaults to the centre section for any value other than "left" or
        // "right".
        string txt = Convert.ToString(Com.Get(ps, part == "left" ? "LeftHeader" : part == "right" ? "RightHeader" : "CenterHeader")) ?? "";
        // Removes Excel header codes (&"font,style", &size and single-letter codes) before
        // checking for text. For example, "&B&14Title" becomes "Title", and a header made only of
        // codes counts as missing.
        string stripped = Regex.Replace(txt, @"&(""[^""]*""|[0-9]+|[A-Za-z])", "").Trim();
        if (stripped.Length == 0) { note = "header text is missing"; return false; }
        // The lookahead stops "&14" from matching inside "&140". The size is cast to int, so 11.5
        // is checked as &11.
        if (J.Has(c, "size") && !Regex.IsMatch(txt, "&" + (int)J.N(c, "size", 11) + "(?![0-9])")) { note = "header font size is not correct"; return false; }
        string ul = J.S(c, "underline", "");
        if (ul == "double" && txt.IndexOf("&E", StringComparison.Ordinal) < 0) { note = "double underline is missing"; return false; }
        if (ul == "single" && txt.IndexOf("&U", StringComparison.Ordinal) < 0) { note = "underline is missing"; return false; }
        // Bold passes on either the &B toggle or a font code that names a Bold style, such as
        // &"Arial,Bold". Italic is tested the same way.
        if (J.B(c, "bold", false) && txt.IndexOf("&B", StringComparison.Ordinal) < 0 && txt.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) < 0) { note = "bold is missing"; return false; }
        if (J.B(c, "italic", false) && txt.IndexOf("&I", StringComparison.Ordinal) < 0 && txt.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) < 0) { note = "italic is missing"; return false; }
        return true;
    }

    /// <summary>
    /// Counts decimal places in the positive section of the number format, the part before the
    /// first ';'. For example, "#,##0.00;[Red]-#,##0.00" gives 2 from the "00" after the dot. A
    /// format with no dot, or "General", gives 0.
    /// </summary>
    public bool Decimals(Dictionary<string, object> c, out string note) {
        note = "";
        int want = (int)J.N(c, "decimals", 2);
        foreach (string cell in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
            string fmt = Convert.ToString(Com.Get(Cell(cell), "NumberFormat")) ?? "";
            string pos = fmt.Split(';')[0];
            Match m = Regex.Match(pos, @"\.([0#]+)");
            int got = m.Success ? m.Groups[1].Length : 0;
            if (fmt.Equals("General", StringComparison.OrdinalIgnoreCase)) got = 0;
            if (got != want) { note = cell + ": number format has " + got + " decimal places (" + fmt + ")"; return false; }
        }
        return true;
    }

    /// <summary>
    /// Checks each row from "from" to "to" inclusive in column "col" (F2 to F7 by default). The
    /// cell must hold a formula with at least one cell reference and, if "contains" is given, one
    /// of the wanted fragments, compared in upper case without spaces. Its value must then match
    /// the "expr" template evaluated by Excel for that row.
    /// </summary>
    public bool FormulaRows(Dictionary<string, object> c, out string note) {
        note = "";
        string col = J.S(c, "col", "F");
        int from = (int)J.N(c, "from", 2), to = (int)J.N(c, "to", 7);
        string expr = J.S(c, "expr", "0");
        double tol = J.N(c, "tolerance", 0.01);
        for (int r = from; r <= to; r++) {
            dynamic cell = Cell(col + r);
            if (!Convert.ToBoolean(Com.Get(cell, "HasFormula"))) { note = col + r + ": formula not used"; return false; }
            string f = Convert.ToString(Com.Get(cell, "Formula")).ToUpperInvariant().Replace(" ", "");
            if (!Regex.IsMatch(f, @"\$?[A-Z]{1,3}\$?[0-9]+")) { note = col + r + ": formula does not use cell references"; return false; }
            if (J.Has(c, "contains")) {
                object want = c["contains"];
                // "contains" can be a single string or a list, and a match on any one entry is
                // enough.
                List<object> opts = want is string ? new List<object> { want } : J.L(want);
                bool ok = false;
                foreach (object o in opts) if (f.Contains(Convert.ToString(o).ToUpperInvariant().Replace(" ", ""))) ok = true;
                if (!ok) { note = col + r + ": wrong formula"; return false; }
            }
            object got = Com.Get(cell, "Value2");
            // "{r}" in the expression is replaced by the row number, so "D{r}*E{r}" is evaluated
            // as D3*E3 for row 3.
            object exp = Com.Call(ws, "Evaluate", expr.Replace("{r}", r.ToString()));
            // Numbers come back from Value2 and Evaluate as doubles. A null, a string, or an int
            // (the form Excel error values take over COM) counts as a wrong result.
            if (got == null || exp == null || got is string || exp is string || got is int || exp is int) { note = col + r + ": wrong result"; return false; }
            double g = Convert.ToDouble(got, CultureInfo.InvariantCulture);
            double e = Convert.ToDouble(exp, CultureInfo.InvariantCulture);
            // Compared with the rule's tolerance, 0.01 by default. For example, 12.345 against
            // 12.34 passes, and 12.36 against 12.34 fails.
            if (Math.Abs(g - e) > tol) { note = col + r + ": wrong result"; return false; }
        }
        return true;
    }
}

}
