/*
 * Checks one exam rule at a time against a document open in Word through late-bound COM calls, and
 * also holds the dark toolbar colours and the rule-name lists used by the editor. Run reads the
 * rule's type and either handles it directly or hands it to two further rule sets. It returns a
 * pass flag and a short note that stays empty on success. Paragraph rules go through FindPara,
 * which builds a cached list of non-table paragraphs once per instance and matches each exercise
 * paragraph by its text. Chk supplies the shared value, text, column and colour comparisons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace EffTest {

/// <summary>
/// Every gradient stop of a bar, menu or button state returns one flat colour, so the professional
/// renderer draws solid fills: Bar for strips, Sel for hovered or pressed items, and Theme colours
/// for borders and drop-downs.
/// </summary>
public class DarkColors : ProfessionalColorTable {
    static readonly Color Bar = Color.FromArgb(28, 52, 92);
    static readonly Color Sel = Color.FromArgb(47, 90, 160);
    public DarkColors() { }
    public override Color ToolStripGradientBegin { get { return Bar; } }
    public override Color ToolStripGradientMiddle { get { return Bar; } }
    public override Color ToolStripGradientEnd { get { return Bar; } }
    public override Color ToolStripBorder { get { return Theme.Border; } }
    public override Color MenuStripGradientBegin { get { return Theme.Panel; } }
    public override Color MenuStripGradientEnd { get { return Theme.Panel; } }
    public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
    public override Color MenuBorder { get { return Theme.Border; } }
    public override Color MenuItemBorder { get { return Sel; } }
    public override Color MenuItemSelected { get { return Sel; } }
    public override Color MenuItemSelectedGradientBegin { get { return Sel; } }
    public override Color MenuItemSelectedGradientEnd { get { return Sel; } }
    public override Color MenuItemPressedGradientBegin { get { return Sel; } }
    public override Color MenuItemPressedGradientEnd { get { return Sel; } }
    public override Color ButtonSelectedHighlight { get { return Sel; } }
    public override Color ButtonSelectedGradientBegin { get { return Sel; } }
    public override Color ButtonSelectedGradientMiddle { get { return Sel; } }
    public override Color ButtonSelectedGradientEnd { get { return Sel; } }
    public override Color ButtonSelectedBorder { get { return Theme.Accent; } }
    public override Color ButtonPressedGradientBegin { get { return Sel; } }
    public override Color ButtonPressedGradientMiddle { get { return Sel; } }
    public override Color ButtonPressedGradientEnd { get { return Sel; } }
    public override Color SeparatorDark { get { return Theme.Border; } }
    public override Color SeparatorLight { get { return Theme.Border; } }
}

public class DarkToolRenderer : ToolStripProfessionalRenderer {
    /// <summary>
    /// RoundedEdges off gives square strip corners; the colour table passed to the base supplies
    /// every fill.
    /// </summary>
    public DarkToolRenderer() : base(new DarkColors()) { RoundedEdges = false; }
    /// <summary>
    /// The text colour is forced before the base draws it, overriding whatever colour each item
    /// carries.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        e.TextColor = Color.White; // plain readable item text on the dark bar
        base.OnRenderItemText(e);
    }
}

// the rule names for the rule editor drop-downs
public static class RuleCatalog {
    /// <summary>
    /// Only feeds the editor's drop-downs. WordChecker.Run handles most of these Word names itself
    /// and sends any other type, such as para_border, to its fallback rule sets.
    /// </summary>
    public static readonly string[] Word = new string[] {
        "para_font","para_align","para_line_spacing","para_border","para_list","margins",
        "table_row_font","table_col_font","table_font","table_row_shading",
        "header","footer","watermark","page_color","body_contains","table_exists"};
    public static readonly string[] Excel = new string[] {
        "cell_value","cell_formula","cell_font","cell_fill","cell_numfmt","cell_align",
        "sorted","merged","border","sheet_name","autofilter","chart","col_width","freeze","sheet_count"};
}

/// <summary>
/// Static helpers shared by the checkers: they compare COM property values with expected values,
/// normalise Word text, convert between column letters and numbers, and classify colours.
/// </summary>
internal static class Chk {
    // tri-state: null = unset or mixed, true/false otherwise
    public static bool? Tri(object v, bool underline) {
        if (v == null || v is DBNull) return null;
        if (v is bool) return (bool)v;
        // Anything else is converted to an int, so a flag of -1 reads as true and 0 as false,
        // while 9999999 becomes null like an unset value. A non-numeric string throws here.
        int i = Convert.ToInt32(v);
        if (i == 9999999) return null;
        return i != 0;
    }

    /// <summary>
    /// The expected value's type picks the comparison. A bool needs a definite matching flag, so a
    /// null reading fails. A string is compared ignoring case. Anything else is treated as a
    /// number.
    /// </summary>
    public static bool MatchValue(object actual, object expected, bool underline) {
        if (expected is bool) {
            bool? a = Tri(actual, underline);
            return a.HasValue && a.Value == (bool)expected;
        }
        if (expected is string) {
            if (actual == null || actual is DBNull) return false;
            return string.Equals(Convert.ToString(actual), (string)expected, StringComparison.OrdinalIgnoreCase);
        }
        // In the numeric case, an expected 11 with an actual 11.004 passes because the gap is
        // under 0.01, while 11.5 fails. A reading within 1 of 9999999 is rejected outright and
        // never counts as a number.
        double want = Convert.ToDouble(expected, CultureInfo.InvariantCulture);
        double got = Com.D(actual);
        if (double.IsNaN(got)) return false;
        if (Math.Abs(got - 9999999) < 1) return false;
        return Math.Abs(got - want) < 0.01;
    }

    // whitespace and Word's table/cell marks, for text comparison
    public static string Norm(string s) {
        // Null becomes an empty string so callers can compare without checks. Inner spaces are not
        // collapsed: "a\r\nb" becomes "a  b", with two spaces.
        if (s == null) return "";
        return s.Replace("\r", " ").Replace("\u0007", " ")
                .Replace("\n", " ").Replace("\u000b", " ").Trim();
    }

    // body text check; when case-sensitive, a flipped case of the first letter is also accepted
    public static bool ContainsAny(string text, Dictionary<string, object> chk, string key, bool caseSensitive) {
        string t = Norm(text);
        // A rule without this key passes, because no text was asked for.
        if (!J.Has(chk, key)) return true;
        object given = chk[key];
        // A single string becomes a one-item list. Any other value goes through J.L to give the
        // accepted alternatives, and the first one found wins.
        List<object> accept = given is string ? new List<object>(new object[] { given }) : J.L(given);
        foreach (object item in accept) {
            string p = Norm(Convert.ToString(item));
            // Empty alternatives are skipped, since an empty pattern would match any text.
            if (p.Length == 0) continue;
            if (!caseSensitive) {
                if (t.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            } else {
                if (t.IndexOf(p, StringComparison.Ordinal) >= 0) return true;
                // A case-sensitive search still forgives the first letter. Wanting "kamal" also
                // accepts "Kamal", and wanting "Kamal" accepts "kamal"; the rest of the pattern
                // must match exactly.
                char lead = p[0];
                if (char.IsLetter(lead)) {
                    char flip = char.IsUpper(lead) ? char.ToLowerInvariant(lead) : char.ToUpperInvariant(lead);
                    if (t.IndexOf(flip + p.Substring(1), StringComparison.Ordinal) >= 0) return true;
                }
            }
        }
        return false;
    }

    // 1->A, 26->Z, 27->AA
    public static string ColLetters(int c) {
        // Subtracting 1 before each step makes 26 give Z instead of carrying. For 28: r = 1 gives
        // B and c becomes 1; then r = 0 gives A, so the result is "AB". Zero or a negative number
        // gives "".
        string s = "";
        while (c > 0) { int r = (c - 1) % 26; s = (char)('A' + r) + s; c = (c - 1) / 26; }
        return s;
    }

    /// <summary>
    /// The inverse of ColLetters: "AB" gives 1*26+2 = 28. The input is expected to be letters only;
    /// lowercase works because of the upper-casing.
    /// </summary>
    public static int ColIndex(string letters) {
        int n = 0;
        foreach (char c in letters.ToUpperInvariant()) n = n * 26 + (c - 'A' + 1);
        return n;
    }

    public static bool ColorIs(int r, int g, int b, string name) {
        // colour class from HSV; "any" means not white
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        // Converts RGB to HSV. Value is the largest channel, saturation is the spread divided by
        // the largest, and hue in degrees depends on which channel is largest. For 255,255,0: d =
        // 1 and red is the maximum, so hue = 60*((1-0)/1 % 6) = 60, with sat 1 and v 1, which
        // falls in the yellow band of 48 to 68.
        double mx = Math.Max(rf, Math.Max(gf, bf)), mn = Math.Min(rf, Math.Min(gf, bf));
        double d = mx - mn, v = mx, sat = mx <= 0 ? 0 : d / mx, hue = 0;
        if (d > 0) {
            if (mx == rf) hue = 60 * (((gf - bf) / d) % 6);
            else if (mx == gf) hue = 60 * ((bf - rf) / d + 2);
            else hue = 60 * ((rf - gf) / d + 4);
            // C#'s % keeps the sign of a negative numerator, so reds leaning toward blue come out
            // below zero and are wrapped into 0 to 360. For example, 255,0,128 gives about -30,
            // which becomes 330.
            if (hue < 0) hue += 360;
        }
        // A null or unknown name fails. Red's band wraps around 0. Gray tests only for low
        // saturation at middle brightness. Lightblue accepts high saturation only at hue 215 or
        // less with value 0.85 or more.
        switch ((name ?? "").ToLowerInvariant()) {
            case "yellow": return hue >= 48 && hue <= 68 && sat >= 0.15 && v >= 0.75;
            case "red": return (hue <= 12 || hue >= 348) && sat >= 0.5 && v >= 0.5;
            case "green": return hue >= 75 && hue <= 165 && sat >= 0.35 && v >= 0.35;
            case "blue": return hue >= 195 && hue <= 255 && sat >= 0.4 && v >= 0.35;
            case "orange": return hue >= 20 && hue <= 45 && sat >= 0.6 && v >= 0.75;
            case "gray": case "grey": return sat <= 0.12 && v >= 0.35 && v <= 0.92;
            case "lightblue": return hue >= 180 && hue <= 255 && sat >= 0.04 && v >= 0.7 && (sat < 0.7 || (hue <= 215 && v >= 0.85));
            case "lightgreen": return hue >= 75 && hue <= 165 && sat >= 0.04 && v >= 0.7;
            // "any" skips HSV entirely and accepts everything except near-white, where all three
            // channels exceed 250.
            case "any": return !(r > 250 && g > 250 && b > 250);
            default: return false;
        }
    }
}

// one question's rule checked against what the student did in Word or Excel
public interface IChecker {
    /// <summary>
    /// note carries the failure reason; the checkers in this code leave it empty when the check
    /// passes.
    /// </summary>
    bool Run(Dictionary<string, object> check, out string note);
}

// checks Word rules against an open document
public class WordChecker : IChecker {
    object doc;
    Exercise ex;
    /// <summary>
    /// Filled lazily by LoadParas; null means the list has not been built yet.
    /// </summary>
    List<object> bodyParas;

    public WordChecker(object d, Exercise e) { doc = d; ex = e; }

    bool CaseSensitive {
        // Drives ContainsAny. Text matching is case-sensitive for Hindi exercises, or when the
        // exercise font name contains the checked substring.
        get { return ex.Language == "Hindi" || (ex.FontName ?? "").IndexOf("DevLys", StringComparison.OrdinalIgnoreCase) >= 0; }
    }

    void LoadParas() {
        // The list is built once per checker. A paragraph whose range sits in any table is
        // dropped, so the numbering counts body text only.
        if (bodyParas != null) return;
        bodyParas = new List<object>();
        object paras = Com.Get(doc, "Paragraphs");
        int n = Com.I(Com.Get(paras, "Count"));
        for (int i = 1; i <= n; i++) {
            object p = Com.Call(paras, "Item", i);
            object rng = Com.Get(p, "Range");
            bool inTable = false;
            // If the Tables read throws, the paragraph is kept as body text.
            try { inTable = Com.I(Com.Get(Com.Get(rng, "Tables"), "Count")) > 0; } catch { }
            if (!inTable) bodyParas.Add(p);
        }
    }

    // paragraph N of the body, found by its text, else by position
    object FindPara(int n) {
        // Paragraph numbers index the exercise's own text list, not the document. The range check
        // throws before any COM search is made.
        LoadParas();
        if (n < 1 || n > ex.Paragraphs.Count) throw new Exception("paragraph " + n + " is not in this exercise");
        string want = Chk.Norm(ex.Paragraphs[n - 1]);
        // The second pass compares only the first 40 characters, so a paragraph changed after that
        // point still matches. For a 100-character paragraph, only characters 0 to 39 count.
        string wantPre = want.Length > 40 ? want.Substring(0, 40) : want;
        List<string> texts = new List<string>();
        foreach (object p in bodyParas) texts.Add(Chk.Norm(Convert.ToString(Com.Get(Com.Get(p, "Range"), "Text"))));
        for (int i = 0; i < bodyParas.Count; i++) if (texts[i] == want) return bodyParas[i];
        for (int i = 0; i < bodyParas.Count; i++)
            if (texts[i].Length >= wantPre.Length && texts[i].StartsWith(wantPre)) return bodyParas[i];
        // The last resort uses the paragraph's position among the body paragraphs; a number beyond
        // that count throws.
        if (n - 1 < bodyParas.Count) return bodyParas[n - 1];
        throw new Exception("paragraph " + n + " not found");
    }

    object TextRange(object para) {
        object r = Com.Get(para, "Range");
        // Math.Max stops the end from falling before the start when the range is empty.
        int s = Com.I(Com.Get(r, "Start"));
        int e = Com.I(Com.Get(r, "End"));
        return Com.Call(doc, "Range", s, Math.Max(s, e - 1)); // exclude the table/para mark
    }

    // trim a cell range to visible text
    object TrimRange(object r) {
        // The last character of a cell range is its end mark. A duplicate is narrowed so the
        // caller's range is not changed. If Duplicate or SetRange fails, a fresh document range
        // over the same span is used instead.
        int s = Com.I(Com.Get(r, "Start")), e = Com.I(Com.Get(r, "End"));
        try {
            object tr = Com.Get(r, "Duplicate");
            Com.Call(tr, "SetRange", s, Math.Max(s, e - 1));
            return tr;
        } catch { return Com.Call(doc, "Range", s, Math.Max(s, e - 1)); }
    }

    /// <summary>
    /// Maps the rule's prop name to the Font property to read, and isUnderline flags the underline
    /// case for MatchValue. An unrecognised name throws, and the exception propagates out of Run
    /// instead of becoming a failed check.
    /// </summary>
    object FontProp(object rng, string prop, out bool isUnderline) {
        isUnderline = false;
        object font = Com.Get(rng, "Font");
        switch (prop.ToLowerInvariant()) {
            case "bold": return Com.Get(font, "Bold");
            case "italic": return Com.Get(font, "Italic");
            case "underline": isUnderline = true; return Com.Get(font, "Underline");
            case "size": return Com.Get(font, "Size");
            case "name": return Com.Get(font, "Name");
            case "outline": return Com.Get(font, "Outline");
            case "shadow": return Com.Get(font, "Shadow");
            case "strike": return Com.Get(font, "StrikeThrough");
            case "superscript": return Com.Get(font, "Superscript");
            case "subscript": return Com.Get(font, "Subscript");
            case "allcaps": return Com.Get(font, "AllCaps");
        }
        throw new Exception("unknown font prop " + prop);
    }

    // Complex-script text may carry its emphasis in BoldBi/ItalicBi/SizeBi while the plain property
    // does not match: when the plain check fails, accept the matching Bi property instead.
    bool FontOk(object rng, Dictionary<string, object> c, out string note) {
        string prop = J.S(c, "prop", "bold");
        bool isUnderline;
        object actual = FontProp(rng, prop, out isUnderline);
        // With no value given, the rule expects the property switched on.
        object want = c.ContainsKey("value") ? c["value"] : true;
        bool ok = Chk.MatchValue(actual, want, isUnderline);
        if (!ok) {
            // Any COM error in this fallback leaves the first result standing.
            try {
                string p = prop.ToLowerInvariant();
                object f = Com.Get(rng, "Font");
                if (p == "bold" || p == "italic") {
                    // A non-bool expected value counts as asking for "on". The Bi fallback can
                    // only rescue a check that wants the flag on; a request for off is judged by
                    // the plain property alone.
                    bool expectOn = !(want is bool) || (bool)want;
                    bool? bi = Chk.Tri(Com.Get(f, p == "bold" ? "BoldBi" : "ItalicBi"), false);
                    if (expectOn && bi.HasValue && bi.Value) ok = true;
                } else if (p == "size") {
                    // For size, the Bi reading replaces the result, so a plain 12 with SizeBi at
                    // 14 passes a rule asking for 14.
                    ok = Chk.MatchValue(Com.Get(f, "SizeBi"), want, false);
                }
            } catch { }
        }
        note = ok ? "" : prop + " is not set correctly";
        return ok;
    }

    public bool Run(Dictionary<string, object> c, out string note) {
        note = "";
        // The type key selects the branch; an empty or unrecognised type falls through to default.
        string type = J.S(c, "type", "");
        switch (type) {
            case "para_font": {
                // The int cast truncates, so a para entry of 2.9 picks paragraph 2.
                object para = FindPara((int)J.N(c, "para", 1));
                object rng = TextRange(para);
                return FontOk(rng, c, out note);
            }
            case "para_align": {
                object para = FindPara((int)J.N(c, "para", 1));
                // Both sides are Word's numeric alignment codes; AlignCode maps "center" and
                // "centre" to the same code.
                int align = Com.I(Com.Get(Com.Get(para, "Format"), "Alignment"));
                int want = AlignCode(J.S(c, "value", "left"));
                note = align == want ? "" : "wrong alignment";
                return align == want;
            }
            case "para_line_spacing": {
                object para = FindPara((int)J.N(c, "para", 1));
                object pf = Com.Get(para, "Format");
                int rule = Com.I(Com.Get(pf, "LineSpacingRule"));
                double pts = Com.D(Com.Get(pf, "LineSpacing"));
                double val = J.N(c, "value", 1.15);
                bool ok;
                // Single, 1.5 and 2 are each recognised in their own way. Single needs rule 0. For
                // 1.5 and 2, either their own rule passes, or rule 5 with 18 or 24 points. Any
                // other value needs rule 5 at 12 points per line within 0.4. For 1.15 that expects
                // 13.8, so anything strictly between 13.4 and 14.2 passes.
                if (Math.Abs(val - 1.0) < 0.001) ok = rule == 0;
                else if (Math.Abs(val - 1.5) < 0.001) ok = rule == 1 || (rule == 5 && Math.Abs(pts - 18) < 0.4);
                else if (Math.Abs(val - 2.0) < 0.001) ok = rule == 2 || (rule == 5 && Math.Abs(pts - 24) < 0.4);
                else ok = rule == 5 && Math.Abs(pts - 12 * val) < 0.4;
                note = ok ? "" : "wrong line spacing";
                return ok;
            }
            case "para_list": {
                string kind = J.S(c, "kind", "numbered");
                // A paras list checks several paragraphs; otherwise the single para entry is
                // wrapped in a one-item list. The first paragraph that is not listed stops the
                // loop.
                List<object> idxs = c.ContainsKey("paras") ? J.L(c["paras"]) : new List<object>(new object[] { J.N(c, "para", 1) });
                foreach (object i in idxs) {
                    object para = FindPara(Convert.ToInt32(i));
                    int lt = Com.I(Com.Get(Com.Get(Com.Get(para, "Range"), "ListFormat"), "ListType"));
                    // Any kind other than "numbered" is checked against the second set of ListType
                    // codes: 1, 2 and 6.
                    bool listed = kind == "numbered" ? (lt == 3 || lt == 4 || lt == 5) : (lt == 2 || lt == 1 || lt == 6);
                    if (!listed) { note = "para " + Convert.ToString(i) + " is not a list"; return false; }
                }
                return true;
            }
            case "margins": {
                object ps = Com.Get(doc, "PageSetup");
                double t = Com.D(Com.Get(ps, "TopMargin")), b = Com.D(Com.Get(ps, "BottomMargin"));
                double l = Com.D(Com.Get(ps, "LeftMargin")), r = Com.D(Com.Get(ps, "RightMargin"));
                string preset = J.S(c, "preset", "");
                // Presets are fixed in points. Narrow is 36 on every side. Moderate keeps 72 at
                // top and bottom with 54 at the sides. Wide keeps 72 at top and bottom with 144 at
                // the sides.
                double wt = 72, wb = 72, wl = 72, wr = 72;
                if (preset == "narrow") { double n = 36; wt = wb = wl = wr = n; }
                else if (preset == "moderate") { wt = wb = 72; wl = wr = 54; }
                else if (preset == "wide") { wt = wb = 72; wl = wr = 144; }
                else if (preset == "normal") { double n = 72; wt = wb = wl = wr = n; }
                else {
                    // Without a preset, each side the rule names is checked against its value. A
                    // side the rule omits is compared with its own reading, so only the named
                    // sides are constrained.
                    wt = c.ContainsKey("top") ? J.N(c, "top", 72) : t;
                    wb = c.ContainsKey("bottom") ? J.N(c, "bottom", 72) : b;
                    wl = c.ContainsKey("left") ? J.N(c, "left", 72) : l;
                    wr = c.ContainsKey("right") ? J.N(c, "right", 72) : r;
                }
                // Each side may be off by less than 1.5 points, so a margin of 37 passes the
                // narrow preset and 38 does not.
                bool ok = Math.Abs(t - wt) < 1.5 && Math.Abs(b - wb) < 1.5 && Math.Abs(l - wl) < 1.5 && Math.Abs(r - wr) < 1.5;
                note = ok ? "" : "margins are not correct";
                return ok;
            }
            case "table_exists":
                // Any number of tables from one upward passes.
                return Com.I(Com.Get(Com.Get(doc, "Tables"), "Count")) >= 1;
            case "table_row_font":
            case "table_col_font":
            case "table_font":
                return TableFont(c, type, out note);
            case "table_row_shading": {
                // The table number comes from the rule. Every cell across the chosen row must
                // carry a matching shade, and the first mismatch stops the scan.
                object t = Com.Call(Com.Get(doc, "Tables"), "Item", (int)J.N(c, "table", 1));
                int row = (int)J.N(c, "row", 1);
                int cols = Com.I(Com.Get(Com.Get(t, "Columns"), "Count"));
                for (int ci = 1; ci <= cols; ci++) {
                    object cell = Com.Call(t, "Cell", row, ci);
                    // The colour integer holds red in its low byte, so it is split with shifts and
                    // masks before classification; for example, 65535 splits into 255, 255, 0. A
                    // negative value is reported as no shading.
                    int bgr = Com.I(Com.Get(Com.Get(cell, "Shading"), "BackgroundPatternColor"));
                    if (bgr < 0) { note = "no shading"; return false; }
                    if (!Chk.ColorIs(bgr & 255, (bgr >> 8) & 255, (bgr >> 16) & 255, J.S(c, "color", "any"))) {
                        note = "wrong colour"; return false;
                    }
                }
                return true;
            }
            case "header":
            case "footer":
                return HeaderFooter(c, type == "header", out note);
            case "watermark": {
                // Only the first section's first header entry is searched, and a shape counts as a
                // watermark by its name alone.
                object sec = Com.Call(Com.Get(doc, "Sections"), "Item", 1);
                object hdr = Com.Call(Com.Get(sec, "Headers"), "Item", 1);
                object shapes = Com.Get(hdr, "Shapes");
                int n = Com.I(Com.Get(shapes, "Count"));
                string orient = J.S(c, "orientation", "any");
                for (int i = 1; i <= n; i++) {
                    object s = Com.Call(shapes, "Item", i);
                    string name = Convert.ToString(Com.Get(s, "Name"));
                    if (name.IndexOf("WaterMark", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    double rot = Com.D(Com.Get(s, "Rotation"));
                    // A rotation within 1 degree of 0 or 360 is horizontal, and "diagonal" means
                    // any other angle, so 45 and 315 both pass. The first watermark shape decides
                    // the result; any later ones are not looked at.
                    if (orient == "horizontal" && !(Math.Abs(rot) < 1 || Math.Abs(rot - 360) < 1)) {
                        note = "watermark is not horizontal"; return false;
                    }
                    if (orient == "diagonal" && (Math.Abs(rot) < 1 || Math.Abs(rot - 360) < 1)) {
                        note = "watermark is not diagonal"; return false;
                    }
                    return true;
                }
                note = "watermark not found"; return false;
            }
            case "page_color": {
                object fill = Com.Get(Com.Get(doc, "Background"), "Fill");
                // A hidden background fill means no page colour, whatever its colour value holds.
                if (Com.I(Com.Get(fill, "Visible")) == 0) { note = "no page colour"; return false; }
                int rgb = Com.I(Com.Get(Com.Get(fill, "ForeColor"), "RGB"));
                bool ok = Chk.ColorIs(rgb & 255, (rgb >> 8) & 255, (rgb >> 16) & 255, J.S(c, "color", "any"));
                note = ok ? "" : "wrong page colour";
                return ok;
            }
            case "body_contains": {
                // Searches the document's whole main text, table text included. The case rule is
                // the same one CaseSensitive gives header and footer checks.
                string body = Convert.ToString(Com.Get(Com.Get(doc, "Content"), "Text"));
                bool ok = Chk.ContainsAny(body, c, "text", CaseSensitive);
                note = ok ? "" : "text not found";
                return ok;
            }
            default: {
                bool known;
                // Unhandled types go to two further rule sets in turn. known reports whether a set
                // owns the type, so a false result from a set that knows the rule is final.
                bool ok = WordExtra.TryRun(doc, ex, c, type, out note, out known);
                if (known) return ok;
                ok = NewWordChecks.TryRun(doc, ex, c, type, out note, out known);
                if (known) return ok;
                note = "unknown rule: " + type; return false;
            }
        }
    }

    /// <summary>
    /// An unrecognised alignment name falls back to left.
    /// </summary>
    static int AlignCode(string s) {
        switch (s.ToLowerInvariant()) { case "center": case "centre": return Com.wdAlignCenter; case "right": return Com.wdAlignRight; case "justify": return Com.wdAlignJustify; default: return Com.wdAlignLeft; }
    }

    /// <summary>
    /// One loop serves three rule types. The row or column filter skips cells outside the asked row
    /// or column, while table_font checks every cell. Each cell is trimmed of its end mark before
    /// the font is read.
    /// </summary>
    bool TableFont(Dictionary<string, object> c, string type, out string note) {
        note = "";
        object t = Com.Call(Com.Get(doc, "Tables"), "Item", (int)J.N(c, "table", 1));
        int rows = Com.I(Com.Get(Com.Get(t, "Rows"), "Count"));
        int cols = Com.I(Com.Get(Com.Get(t, "Columns"), "Count"));
        for (int r = 1; r <= rows; r++)
        for (int ci = 1; ci <= cols; ci++) {
            if (type == "table_row_font" && r != (int)J.N(c, "row", 1)) continue;
            if (type == "table_col_font" && ci != (int)J.N(c, "col", 1)) continue;
            object cell = Com.Call(t, "Cell", r, ci);
            object rng = TrimRange(Com.Get(cell, "Range"));
            string n;
            // The note names the first failing cell, for example "row 2, col 3: bold is not set
            // correctly".
            if (!FontOk(rng, c, out n)) { note = "row " + r + ", col " + ci + ": " + n; return false; }
        }
        return true;
    }

    bool HeaderFooter(Dictionary<string, object> c, bool header, out string note) {
        note = "";
        // Only the first section's first header or footer entry is examined.
        object sec = Com.Call(Com.Get(doc, "Sections"), "Item", 1);
        object part = Com.Call(Com.Get(sec, header ? "Headers" : "Footers"), "Item", 1);
        object rng = Com.Get(part, "Range");
        string text = Convert.ToString(Com.Get(rng, "Text"));
        // An empty part fails before any text is compared, so a rule with no contains key still
        // needs some text there.
        if (Chk.Norm(text).Length == 0) { note = (header ? "header" : "footer") + " is empty"; return false; }
        if (!Chk.ContainsAny(text, c, "contains", CaseSensitive)) { note = "text does not match"; return false; }
        object tr = TrimRange(rng);
        // Only the properties present in the rule are checked. Each runs as its own one-property
        // rule through FontOk, so the Bi fallbacks apply, and the first failure ends the check.
        foreach (string prop in new string[] { "bold", "underline", "italic", "size", "name" }) {
            if (!c.ContainsKey(prop)) continue;
            Dictionary<string, object> one = new Dictionary<string, object>();
            one["prop"] = prop; one["value"] = c[prop];
            string n;
            if (!FontOk(tr, one, out n)) { note = n; return false; }
        }
        if (J.Has(c, "align")) {
            // Alignment is read from the whole part's paragraph format, not from the trimmed
            // range.
            int a = Com.I(Com.Get(Com.Get(rng, "ParagraphFormat"), "Alignment"));
            if (a != AlignCode(J.S(c, "align", "left"))) { note = "wrong alignment"; return false; }
        }
        return true;
    }
}

}
