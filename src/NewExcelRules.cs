/*
 * Checks or applies one formatting or formula rule against an Excel worksheet through late-bound
 * COM calls, driven by a string-keyed rule dictionary. Check and Apply dispatch on the rule type
 * ("n_font", "n_border" and so on) to a pair of methods per type: a checker that walks the target
 * cells and stops at the first mismatch with a short note, and an applier that sets the same
 * properties. Both sides share the word-to-Excel code tables (underline, pattern, edge, alignment,
 * paper), so a rule applied by Apply matches what Check expects. "n_all" nests a list of rules and
 * runs them in order, and "n_values" exists only on the Apply side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EffTest {
  // ------------------------------------------------------------------------
  // The marker/target object for one task: a worksheet PLUS its workbook.
  // Every `n_*` operation lives here.
  // ------------------------------------------------------------------------
  class NewExcelRules {
    /// <summary>
    /// Every range, page-setup and conditional-format lookup goes through ws; wb is only consulted
    /// by Book for the window-level gridline setting.
    /// </summary>
    object wb, ws;                       // Workbook may be null (worksheet tasks)
    static Dictionary<string, int> dn, dp;

    /// <summary>
    /// b may be null; Book then falls back to the worksheet's Parent.
    /// </summary>
    public NewExcelRules(object b, object s) { wb = b; ws = s; }

    /// <summary>
    /// Resolves an address such as "B2:D4" or "C:C" to a Range on this worksheet; every per-cell
    /// read and write below goes through it.
    /// </summary>
    object R(string a) { return Com.Call(ws, "Range", a); }

    // The workbook, without assuming the task supplied it.
    object Book() { return wb != null ? wb : Com.Get(ws, "Parent"); }

    /// <summary>
    /// Lets a rule give a list key either as one string or as a list: a string becomes a one-item
    /// list, a missing key an empty list, and list items are converted to strings.
    /// </summary>
    static List<string> Strs(Dictionary<string, object> c, string key) {
      var o = new List<string>();
      if (!J.Has(c, key)) return o;
      object v = c[key];
      if (v is string) { o.Add((string)v); return o; }
      foreach (object x in J.L(v)) o.Add(Convert.ToString(x));
      return o;
    }

    // Cells to inspect for the "Cells/Range" field.  Excel's Font.Underline,
    // Font.Color etc. return null when a range is split, so a whole-range
    // check has to be confirmed on every cell instead.
    List<string> Targets(Dictionary<string, object> c) {
      // With "whole" true the address is inspected as one range, so a split value can fail the
      // check; otherwise each cell is inspected on its own.
      string a = J.S(c, "cells", "A1");
      if (J.B(c, "whole", false)) return new List<string> { a };
      return CheckHelpers.Cells(a);
    }

    // ------------- range addresses used by the layout checks ---------------

    static int RowOf(string a) {
      // Takes the trailing digits of an address, so "B7" gives 7 and "C5:D12" gives 12; an address
      // without trailing digits gives 1. The row replaces "{r}" in formula templates.
      Match t = Regex.Match(a, @"([0-9]+)$");
      return t.Success ? int.Parse(t.Groups[1].Value) : 1;
    }

    static bool ParseRange(string a, out int c1, out int r1, out int c2, out int r2) {
      c1 = r1 = c2 = r2 = 0;
      // Strips "$" and spaces so "$B$2 : $D$4" parses the same as "B2:D4"; null is treated as an
      // empty address and fails the match.
      a = (a ?? "").Replace("$", "").Replace(" ", "");
      Match m = Regex.Match(a, @"^([A-Za-z]+)([0-9]+)(?::([A-Za-z]+)([0-9]+))?$");
      if (!m.Success) return false;
      c1 = Chk.ColIndex(m.Groups[1].Value);
      r1 = int.Parse(m.Groups[2].Value);
      // A single cell becomes a one-cell range, so callers can always loop from c1..c2 and r1..r2.
      if (m.Groups[3].Success) { c2 = Chk.ColIndex(m.Groups[3].Value); r2 = int.Parse(m.Groups[4].Value); }
      else { c2 = c1; r2 = r1; }
      // Corners are normalised so a reversed range such as "D4:B2" gives the same bounds as
      // "B2:D4".
      if (c2 < c1) { int t = c1; c1 = c2; c2 = t; }
      if (r2 < r1) { int t = r1; r1 = r2; r2 = t; }
      return true;
    }

    // ------------------------------------------------------------------ check

    public bool Check(string type, Dictionary<string, object> c, out string note) {
      note = "";
      // Each case returns its checker's result directly; a false result always comes with a note
      // naming the failing cell or setting.
      switch (type) {
        case "n_font":    return Font(c, out note);
        case "n_fill":    return Fill(c, out note);
        case "n_border":  return Border(c, out note);
        case "n_align":   return Align(c, out note);
        case "n_merge":   return Merge(c, out note);
        case "n_numfmt":  return NumFmt(c, out note);
        case "n_style":   return StyleCk(c, out note);
        case "n_dims":    return Dims(c, out note);
        case "n_page":    return Page(c, out note);
        case "n_hf":      return Hf(c, out note);
        case "n_view":    return View(c, out note);
        case "n_cf":      return Cf(c, out note);
        case "n_formula": return Formula(c, out note);
        case "n_all":
          // Runs the nested rules in order and stops at the first failure, passing its note up
          // unchanged; an empty or missing "checks" list passes.
          foreach (object x in J.L(c.ContainsKey("checks") ? c["checks"] : null)) {
            var s = J.D(x); string nt;
            if (!Check(J.S(s, "type", ""), s, out nt)) { note = nt; return false; }
          }
          return true;
      }
      // "n_values" and any misspelt type land here, so a values rule can only be applied, never
      // checked.
      note = "unknown rule: " + type; return false;
    }

    public void Apply(string type, Dictionary<string, object> c) {
      // Unlike Check, an unknown type has no default branch and is silently ignored.
      switch (type) {
        case "n_font":   ApplyFont(c); break;
        case "n_fill":   ApplyFill(c); break;
        case "n_border": ApplyBorder(c); break;
        case "n_align":  ApplyAlign(c); break;
        case "n_merge":  ApplyMerge(c); break;
        case "n_numfmt": ApplyNumFmt(c); break;
        // Style and gridline display are written inline because each is a single property set.
        case "n_style":  Com.Set(R(J.S(c, "cells", "A1")), "Style", J.S(c, "name", "Normal")); break;
        case "n_dims":   ApplyDims(c); break;
        case "n_page":   ApplyPage(c); break;
        case "n_hf":     ApplyHf(c); break;
        case "n_view":   Com.Set(Com.Call(Com.Get(Book(), "Windows"), "Item", 1), "DisplayGridlines", J.B(c, "gridlines", true)); break;
        case "n_cf":     ApplyCf(c); break;
        case "n_formula": ApplyFormula(c); break;
        case "n_values":
          var d = J.D(c.ContainsKey("data") ? c["data"] : null);
          // Keys are cell addresses. Strings are written as text and anything else as a number
          // parsed with the invariant culture, so a non-numeric non-string value throws.
          if (d != null) foreach (KeyValuePair<string, object> e in d)
            if (e.Value is string) Com.Set(R(e.Key), "Value2", (string)e.Value);
            else Com.Set(R(e.Key), "Value2", Convert.ToDouble(e.Value, CultureInfo.InvariantCulture));
          break;
        case "n_all":
          foreach (object x in J.L(c.ContainsKey("checks") ? c["checks"] : null)) {
            // Nested apply rules may name their type under "type" or, failing that, "op".
            var s = J.D(x); Apply(J.S(s, "type", J.S(s, "op", "")), s);
          }
          break;
      }
    }

    // -------------------------------------------------------------- Font ----

    static int UnderlineCode(string v) {
      // Words map to the Excel underline codes; null and unknown words both give the "single"
      // code.
      switch ((v ?? "single").ToLowerInvariant()) {
        case "none": return -4142;
        case "single": return 2;
        case "double": return -4119;
        case "singleacc": return 4;
        case "doubleacc": return 5;
        default: return 2;
      }
    }

    /// <summary>
    /// Returns the Font property for the on/off properties, or null so Font and ApplyFont fall
    /// through to the properties that carry a value.
    /// </summary>
    static string FontMember(string prop) {
      switch (prop) {
        case "bold":        return "Bold";
        case "italic":      return "Italic";
        case "strike":      return "Strikethrough";
        case "superscript": return "Superscript";
        case "subscript":   return "Subscript";
        default:            return null;
      }
    }

    public bool Font(Dictionary<string, object> c, out string note) {
      note = "";
      string prop = J.S(c, "prop", "bold").ToLowerInvariant();
      string whenVal = J.S(c, "when_value", "");
      // want is false only when "value" is present and is the boolean false; a missing value or a
      // non-bool such as "yes" means true.
      bool want = !c.ContainsKey("value") || !(c["value"] is bool) || (bool)c["value"];
      // Each target cell must pass every part of the test; the first failing cell ends the loop
      // with a note.
      foreach (string a in Targets(c)) {
        object cell = R(a);
        object f = Com.Get(cell, "Font");
        bool ok;
        string member = FontMember(prop);
        if (member != null) {
          bool w = want;
          if (whenVal.Length > 0) {                     // "when the cell shows X, …"
            string shown = Convert.ToString(Com.Get(cell, "Value2")) ?? "";
            // With when_value, cells whose Value2 text equals it (case-insensitive) must have the
            // property set to want and all other cells to the opposite, e.g. bold only where the
            // cell shows "Total".
            w = shown.Equals(whenVal, StringComparison.OrdinalIgnoreCase) ? want : !want;
          }
          // Tri's result is compared with a plain bool, so a null result never equals w and a
          // mixed range fails.
          ok = Chk.Tri(Com.Get(f, member), false) == w;
        } else if (prop == "underline") {
          int u = Com.I(Com.Get(f, "Underline"));
          string val = J.S(c, "value", "single");
          // "any" accepts every underline code except the "none" code and the two values rejected
          // alongside it.
          ok = val == "any"
            ? (u != -4142 && u != int.MinValue && u != 9999999)
            : u == UnderlineCode(val);
        } else if (prop == "normal") {
          // "normal" requires both bold and italic to read as false; underline and colour are not
          // looked at.
          ok = Chk.Tri(Com.Get(f, "Bold"), false) == false && Chk.Tri(Com.Get(f, "Italic"), false) == false;
        } else if (prop == "size") {
          // Font size passes within 0.06 of the target, which defaults to 11.
          ok = CheckHelpers.Num(Com.Get(f, "Size"), J.N(c, "value", 11), 0.06);
        } else if (prop == "name") {
          ok = string.Equals(Convert.ToString(Com.Get(f, "Name")), J.S(c, "value", ""), StringComparison.OrdinalIgnoreCase);
        } else if (prop == "color") {
          ok = XFmt.ColorOk(Com.I(Com.Get(f, "Color")), J.S(c, "value", "red"));
        } else {
          // An unknown property throws instead of returning a note, so it reaches the caller as an
          // exception.
          throw new Exception("unknown font property " + prop);
        }
        if (!ok) { note = a + ": " + prop + " is not set correctly"; return false; }
      }
      return true;
    }

    void ApplyFont(Dictionary<string, object> c) {
      string prop = J.S(c, "prop", "bold").ToLowerInvariant();
      // Applies to the whole "cells" range in one call rather than cell by cell as the checker
      // reads it.
      object f = Com.Get(R(J.S(c, "cells", "A1")), "Font");
      bool want = !c.ContainsKey("value") || !(c["value"] is bool) || (bool)c["value"];
      string member = FontMember(prop);
      if (member != null)      { Com.Set(f, member, want); return; }
      switch (prop) {
        case "underline":    Com.Set(f, "Underline", UnderlineCode(J.S(c, "value", "single"))); break;
        case "normal":       Com.Set(f, "Bold", false); Com.Set(f, "Italic", false); break;
        case "size":         Com.Set(f, "Size", J.N(c, "value", 11)); break;
        case "name":         Com.Set(f, "Name", J.S(c, "value", "Calibri")); break;
        // The same colour word that XFmt.ColorOk checks is turned into an Excel colour value by
        // XFmt.Bgr.
        case "color":        Com.Set(f, "Color", XFmt.Bgr(J.S(c, "value", "red"))); break;
      }
    }

    // -------------------------------------------------------------- Fill ----

    static int PatternCode(string p) {
      // Unknown and empty pattern names fall back to the "horizontal" code, as does ApplyFill's
      // default.
      switch ((p ?? "").ToLowerInvariant()) {
        case "horizontal": return -4128;
        case "vertical":   return -4166;
        case "solid":      return 1;
        case "none":       return -4142;
        case "checker":    return 9;
        default:           return -4128;
      }
    }

    public bool Fill(Dictionary<string, object> c, out string note) {
      note = "";
      string col = J.S(c, "color", "").ToLowerInvariant();
      string pattern = J.S(c, "pattern", "");
      foreach (string a in Targets(c)) {
        object it = Com.Get(R(a), "Interior");
        // Both ColorIndex and Color are read up front, since the "none" test accepts either form
        // of an empty fill.
        int idx = Com.I(Com.Get(it, "ColorIndex"));
        int cl = Com.I(Com.Get(it, "Color"));
        bool none = idx == -4142 || cl == 16777215;
        // A rule with a pattern checks only the pattern, and any colour in the same rule is
        // ignored.
        if (pattern.Length > 0) {
          if (Com.I(Com.Get(it, "Pattern")) != PatternCode(pattern)) { note = a + ": fill pattern is not correct"; return false; }
          continue;
        }
        if (col == "none") {
          if (!none) { note = a + ": background colour is still there"; return false; }
          continue;
        }
        // A cell with the no-fill index fails before its colour is compared, so a colour that
        // merely matches the empty value does not pass.
        if (idx == -4142) { note = a + ": no fill colour"; return false; }
        if (!XFmt.ColorOk(cl, col)) { note = a + ": wrong fill colour"; return false; }
      }
      return true;
    }

    void ApplyFill(Dictionary<string, object> c) {
      object it = Com.Get(R(J.S(c, "cells", "A1")), "Interior");
      // A pattern rule sets only the pattern and returns, matching the checker's pattern-only
      // branch.
      if (J.Has(c, "pattern")) { Com.Set(it, "Pattern", PatternCode(J.S(c, "pattern", "horizontal"))); return; }
      string col = J.S(c, "color", "yellow");
      if (col == "none") { Com.Set(it, "ColorIndex", -4142); return; }
      Com.Set(it, "Color", XFmt.Bgr(col));
    }

    // ------------------------------------------------------------ Border ----

    static int EdgeCode(string s) {
      // Only "left", "top" and "bottom" have their own codes; any other side word is treated as
      // right.
      switch (s) {
        case "left":   return 7;
        case "top":    return 8;
        case "bottom": return 9;
        default:       return 10;   // right
      }
    }

    bool EdgeOk(object cellOrRange, string side, string want, string color) {
      object b = Com.Call(Com.Get(cellOrRange, "Borders"), "Item", EdgeCode(side));
      int ls = Com.I(Com.Get(b, "LineStyle"));
      int weight = Com.I(Com.Get(b, "Weight"));
      // A border exists unless its line style is the none code or one of the two other values
      // treated as absent.
      bool exists = ls != -4142 && ls != int.MinValue && ls != 9999999;
      bool ok;
      // "double" is judged by line style alone, the weighted styles need an existing line of that
      // weight, and any other word only needs some line.
      if (want == "none")      ok = !exists;
      else if (want == "double") ok = ls == -4119;
      else if (want == "thick")  ok = exists && weight == 4;
      else if (want == "medium") ok = exists && weight == -4138;
      else if (want == "thin")   ok = exists && weight == 2;
      else                     ok = exists;
      // Colour is compared only after the style test passed and never for "none", so a missing
      // border is reported as a style failure.
      if (ok && color.Length > 0 && want != "none")
        ok = XFmt.ColorOk(Com.I(Com.Get(b, "Color")), color);
      return ok;
    }

    public bool Border(Dictionary<string, object> c, out string note) {
      note = "";
      // "sides" maps side words to styles, e.g. {"top":"thick","bottom":"double"}; without it the
      // rule fails at once.
      var sides = J.D(c.ContainsKey("sides") ? c["sides"] : null);
      if (sides == null) { note = "no sides given"; return false; }
      string color = J.S(c, "color", "");
      string mode = J.S(c, "mode", "each");
      string cells = J.S(c, "cells", "A1");

      // "edges" checks only the outside of the range: for "B2:D4", top looks at B2, C2 and D2,
      // left at B2, B3 and B4.
      if (mode == "edges") {
        int c1, r1, c2, r2;
        if (!ParseRange(cells, out c1, out r1, out c2, out r2)) { note = "bad range"; return false; }
        foreach (KeyValuePair<string, object> kv in sides) {
          string want = Convert.ToString(kv.Value);
          if (kv.Key == "top" || kv.Key == "bottom") {
            int row = kv.Key == "top" ? r1 : r2;
            for (int ci = c1; ci <= c2; ++ci)
              if (!EdgeOk(R(Chk.ColLetters(ci) + row), kv.Key, want, color)) { note = Chk.ColLetters(ci) + row + ": " + kv.Key + " border is not correct"; return false; }
          } else {
            int col = kv.Key == "left" ? c1 : c2;
            for (int r = r1; r <= r2; ++r)
              if (!EdgeOk(R(Chk.ColLetters(col) + r), kv.Key, want, color)) { note = Chk.ColLetters(col) + r + ": " + kv.Key + " border is not correct"; return false; }
          }
        }
        return true;
      }
      // In the default "each" mode every cell of the range must carry every listed side, so inner
      // borders count.
      foreach (string a in CheckHelpers.Cells(cells)) {
        object r = R(a);
        foreach (KeyValuePair<string, object> kv in sides)
          if (!EdgeOk(r, kv.Key, Convert.ToString(kv.Value), color)) { note = a + ": " + kv.Key + " border is not correct"; return false; }
      }
      return true;
    }

    void ApplyBorder(Dictionary<string, object> c) {
      var sides = J.D(c.ContainsKey("sides") ? c["sides"] : null);
      if (sides == null) return;
      string color = J.S(c, "color", "");
      object r = R(J.S(c, "cells", "A1"));
      string mode = J.S(c, "mode", "each");
      object bs = Com.Get(r, "Borders");
      foreach (KeyValuePair<string, object> kv in sides) {
        string want = Convert.ToString(kv.Value);
        // In "each" mode a multi-cell range gets every side on each cell; otherwise the side is
        // set on the range, which for a block draws only its outer edge.
        if (mode == "each" && J.S(c, "cells", "A1").Contains(":")) {
          foreach (string a in CheckHelpers.Cells(J.S(c, "cells", "A1")))
            SetEdge(Com.Call(Com.Get(R(a), "Borders"), "Item", EdgeCode(kv.Key)), want, color);
        } else {
          // bs is read before the loop and reused for every side in the range branch.
          SetEdge(Com.Call(bs, "Item", EdgeCode(kv.Key)), want, color);
        }
      }
    }

    void SetEdge(object b, string want, string color) {
      // "none" clears the line style only; weight and colour are left as they are.
      if (want == "none") { Com.Set(b, "LineStyle", -4142); return; }
      Com.Set(b, "LineStyle", want == "double" ? -4119 : 1);
      // "double" is written with the thick weight, and any unrecognised word becomes a thin
      // continuous line.
      Com.Set(b, "Weight", want == "thick" || want == "double" ? 4 : want == "medium" ? -4138 : 2);
      // An empty colour leaves the existing border colour untouched.
      if (color.Length > 0) Com.Set(b, "Color", XFmt.Bgr(color));
    }

    // --------------------------------------------------------- Alignment ----

    static int HCode(string s) {
      // Unknown and empty words map to the general code, so a misspelt "h" in a rule expects
      // general alignment.
      switch ((s ?? "").ToLowerInvariant()) {
        case "left":        return -4131;
        case "center":      return -4108;
        case "right":       return -4152;
        case "justify":     return -4130;
        case "distributed": return -4117;
        default:            return 1;   // general
      }
    }

    /// <summary>
    /// Unknown words fall back to the bottom code, the same as the checker's default.
    /// </summary>
    static int VCode(string s) {
      switch ((s ?? "").ToLowerInvariant()) {
        case "top":         return -4160;
        case "center":      return -4108;
        case "bottom":      return -4107;
        case "justify":     return -4130;
        case "distributed": return -4117;
        default:            return -4107;
      }
    }

    public bool Align(Dictionary<string, object> c, out string note) {
      note = "";
      // Only keys present in the rule are checked, in the order h, v, wrap, shrink, indent,
      // orient, and the first mismatch wins.
      foreach (string a in Targets(c)) {
        object al = R(a);
        if (J.Has(c, "h") && Com.I(Com.Get(al, "HorizontalAlignment")) != HCode(J.S(c, "h", "left"))) { note = a + ": horizontal alignment is not correct"; return false; }
        if (J.Has(c, "v") && Com.I(Com.Get(al, "VerticalAlignment")) != VCode(J.S(c, "v", "bottom"))) { note = a + ": vertical alignment is not correct"; return false; }
        if (J.Has(c, "wrap")) {
          // Tri's value is bool?, so a null from a mixed range never equals the wanted bool and
          // the check fails.
          bool? wd = Chk.Tri(Com.Get(al, "WrapText"), false);
          if (wd != J.B(c, "wrap", true)) { note = a + ": wrap text is not correct"; return false; }
        }
        if (J.Has(c, "shrink")) {
          bool? sh = Chk.Tri(Com.Get(al, "ShrinkToFit"), false);
          if (sh != J.B(c, "shrink", true)) { note = a + ": shrink to fit is not correct"; return false; }
        }
        // The wanted indent is truncated to int, so 2.9 expects level 2.
        if (J.Has(c, "indent") && Com.I(Com.Get(al, "IndentLevel")) != (int)J.N(c, "indent", 1)) { note = a + ": indent level is not correct"; return false; }
        if (J.Has(c, "orient")) {
          int o = Com.I(Com.Get(al, "Orientation"));
          string want = J.S(c, "orient", "0");
          // "vertical" accepts either of two orientation values; any other word is parsed as
          // degrees and must match within 0.5, and a non-numeric word throws FormatException.
          bool ok = want == "vertical" ? (o == -4166 || o == 255)
                  : Math.Abs(o - Convert.ToDouble(want, CultureInfo.InvariantCulture)) < 0.5;
          if (!ok) { note = a + ": text orientation is not correct"; return false; }
        }
      }
      return true;
    }

    void ApplyAlign(Dictionary<string, object> c) {
      object al = R(J.S(c, "cells", "A1"));
      if (J.Has(c, "h")) Com.Set(al, "HorizontalAlignment", HCode(J.S(c, "h", "left")));
      if (J.Has(c, "v")) Com.Set(al, "VerticalAlignment", VCode(J.S(c, "v", "bottom")));
      if (J.Has(c, "wrap")) Com.Set(al, "WrapText", J.B(c, "wrap", true));
      if (J.Has(c, "shrink")) Com.Set(al, "ShrinkToFit", J.B(c, "shrink", true));
      if (J.Has(c, "indent")) Com.Set(al, "IndentLevel", (int)J.N(c, "indent", 1));
      if (J.Has(c, "orient")) {
        string v = J.S(c, "orient", "0");
        // Non-vertical angles are truncated to int before being written, so "45.7" becomes 45.
        Com.Set(al, "Orientation", v == "vertical" ? -4166 : (int)Convert.ToDouble(v, CultureInfo.InvariantCulture));
      }
    }

    // ------------------------------------------------------------- Merge ----

    static string NoDollar(string s) { return (s ?? "").Replace("$", ""); }

    public bool Merge(Dictionary<string, object> c, out string note) {
      note = "";
      // An "unmerged" rule checks only that every listed cell reads exactly false for MergeCells;
      // "areas" is then ignored.
      if (J.Has(c, "unmerged")) {
        foreach (string a in CheckHelpers.Cells(J.S(c, "unmerged", "A1"))) {
          bool? m = Chk.Tri(Com.Get(R(a), "MergeCells"), false);
          if (m != false) { note = a + ": cells are still merged"; return false; }
        }
        return true;
      }
      string cen = J.S(c, "center", "");
      // Each area is probed through its first cell, whose MergeArea address must equal the area
      // text with "$" removed, e.g. "A1:D1"; an area written in another form such as "D1:A1"
      // fails.
      foreach (object o in J.L(c.ContainsKey("areas") ? c["areas"] : null)) {
        string area = Convert.ToString(o);
        string first = area.Split(':')[0];
        object x = R(first);
        bool? ifm = Chk.Tri(Com.Get(x, "MergeCells"), false);
        if (ifm != true) { note = area + ": cells are not merged"; return false; }
        string actual = NoDollar(Convert.ToString(Com.Get(Com.Get(x, "MergeArea"), "Address")));
        if (!actual.Equals(area, StringComparison.OrdinalIgnoreCase)) { note = area + ": merged area is " + actual; return false; }
        int h = Com.I(Com.Get(x, "HorizontalAlignment"));
        // "center" is tri-state: "yes" requires centred text, "no" forbids it, and any other value
        // skips the alignment test.
        if (cen == "yes" && h != -4108) { note = area + ": text is not centred"; return false; }
        if (cen == "no" && h == -4108) { note = area + ": text must not be centred (Merge Cells only)"; return false; }
      }
      return true;
    }

    void ApplyMerge(Dictionary<string, object> c) {
      // Unmerging is done on the whole listed range in one call.
      if (J.Has(c, "unmerged")) { Com.Call(R(J.S(c, "unmerged", "A1")), "UnMerge"); return; }
      foreach (object o in J.L(c.ContainsKey("areas") ? c["areas"] : null)) {
        object r = R(Convert.ToString(o));
        Com.Call(r, "Merge");
        // Only "yes" writes centring; "no" merges without touching alignment.
        if (J.S(c, "center", "") == "yes")
          Com.Set(r, "HorizontalAlignment", -4108);
      }
    }

    // ------------------------------------------------------ Number format ----

    public bool NumFmt(Dictionary<string, object> c, out string note) {
      note = "";
      string kind = J.S(c, "kind", "number");
      // dec is -1 when the rule gives no "dec", and that value reaches XFmt.Ok for every cell.
      int dec = J.Has(c, "dec") ? (int)J.N(c, "dec", 2) : -1;
      foreach (string a in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
        string f = Convert.ToString(Com.Get(R(a), "NumberFormat")) ?? "";
        // kind, dec, symbol and custom are passed as they stand; every cell must pass, and the
        // note shows the format actually found.
        if (!XFmt.Ok(f, kind, dec, J.S(c, "symbol", "any"), J.S(c, "custom", ""))) {
          note = a + ": number format is not correct (" + f + ")"; return false;
        }
      }
      return true;
    }

    void ApplyNumFmt(Dictionary<string, object> c) {
      string f = J.S(c, "fmt", "");
      // An explicit "fmt" string wins; otherwise XFmt.Sample builds one from the same keys the
      // checker uses, with 2 decimals when "dec" is absent.
      if (f.Length == 0)
        f = XFmt.Sample(J.S(c, "kind", "number"), J.Has(c, "dec") ? (int)J.N(c, "dec", 2) : 2, J.S(c, "symbol", "any"), J.S(c, "custom", ""));
      Com.Set(R(J.S(c, "cells", "A1")), "NumberFormat", f);
    }

    // ------------------------------------------------------- Cell style ----

    public bool StyleCk(Dictionary<string, object> c, out string note) {
      note = "";
      // Spaces are removed from both sides, so "Heading 1" and "Heading1" compare equal, and case
      // is ignored.
      string want = J.S(c, "name", "").Replace(" ", "");
      foreach (string a in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
        object st = Com.Get(R(a), "Style");
        string name = (Convert.ToString(Com.Get(st, "Name")) ?? "").Replace(" ", "");
        // A failing NameLocal read is swallowed and leaves ln empty, so only the Name comparison
        // carries the check.
        string ln = ""; try { ln = (Convert.ToString(Com.Get(st, "NameLocal")) ?? "").Replace(" ", ""); } catch { }
        if (!name.Equals(want, StringComparison.OrdinalIgnoreCase) && !ln.Equals(want, StringComparison.OrdinalIgnoreCase)) {
          note = a + ": cell style is not " + J.S(c, "name", ""); return false;
        }
      }
      return true;
    }

    // --------------------------------------------------------- Row/column ----

    static List<int> Span(string spec, bool cols) {
      var o = new List<int>();
      // Takes the first and last parts of a "first:last" spec, so "B:D" gives 2, 3, 4 for columns
      // and "5:3" gives 3, 4, 5 for rows; a single part gives one index.
      string[] p = spec.Replace("$", "").Split(':');
      int a = cols ? Chk.ColIndex(p[0]) : int.Parse(p[0]);
      int b = cols ? Chk.ColIndex(p[p.Length - 1]) : int.Parse(p[p.Length - 1]);
      for (int i = Math.Min(a, b); i <= Math.Max(a, b); ++i) o.Add(i);
      return o;
    }

    public bool Dims(Dictionary<string, object> c, out string note) {
      note = "";
      string kind = J.S(c, "kind", "colwidth");
      string ar = J.S(c, "range", "A:A");
      // Hidden and visible rules always address columns; only "rowheight" works on rows.
      bool cols = kind == "colwidth" || kind == "hidden" || kind == "visible";
      foreach (int i in Span(ar, cols)) {
        // Each column or row is addressed singly, e.g. "C:C" or "4:4", so each one is judged and
        // reported by its own address.
        string a = cols ? Chk.ColLetters(i) + ":" + Chk.ColLetters(i) : i + ":" + i;
        object r = R(a);
        if (kind == "colwidth") {
          // Column width passes within 0.7 of the target, which defaults to 8.43; row height below
          // passes within 0.8 of 15.
          if (!CheckHelpers.Num(Com.Get(r, "ColumnWidth"), J.N(c, "value", 8.43), 0.7)) { note = a + ": column width is not correct"; return false; }
        } else if (kind == "rowheight") {
          if (!CheckHelpers.Num(Com.Get(r, "RowHeight"), J.N(c, "value", 15), 0.8)) { note = a + ": row height is not correct"; return false; }
        } else {
          // Kinds other than the two size kinds fall into the hidden test, with only "hidden"
          // expecting true.
          bool? h = Chk.Tri(Com.Get(r, "Hidden"), false);
          bool want = kind == "hidden";
          if (h != want) { note = a + (want ? ": is not hidden" : ": is still hidden"); return false; }
        }
      }
      return true;
    }

    void ApplyDims(Dictionary<string, object> c) {
      string kind = J.S(c, "kind", "colwidth");
      string ar = J.S(c, "range", "A:A");
      // Uses the same column/row split and per-item addressing as Dims, so an applied rule is read
      // back in the same units.
      bool cols = kind == "colwidth" || kind == "hidden" || kind == "visible";
      foreach (int i in Span(ar, cols)) {
        string a = cols ? Chk.ColLetters(i) + ":" + Chk.ColLetters(i) : i + ":" + i;
        object r = R(a);
        if (kind == "colwidth") Com.Set(r, "ColumnWidth", J.N(c, "value", 8.43));
        else if (kind == "rowheight") Com.Set(r, "RowHeight", J.N(c, "value", 15));
        else Com.Set(r, "Hidden", kind == "hidden");
      }
    }

    // -------------------------------------------------------- Page setup ----

    static int PaperCode(string s) {
      // Unknown and empty paper names map to the A4 code, which is also the default.
      switch ((s ?? "").ToLowerInvariant()) {
        case "letter": return 1;  case "legal": return 5;   case "executive": return 7;
        case "a3":     return 8;  case "a4": return 9;      case "a5": return 11;
        default:       return 9;
      }
    }

    /// <summary>
    /// Any margin key other than the five named ones is treated as the right margin.
    /// </summary>
    static string MarginProp(string k) {
      switch (k) {
        case "header": return "HeaderMargin";
        case "footer": return "FooterMargin";
        case "top":    return "TopMargin";
        case "bottom": return "BottomMargin";
        case "left":   return "LeftMargin";
        default:       return "RightMargin";
      }
    }

    public bool Page(Dictionary<string, object> c, out string note) {
      note = "";
      object p = Com.Get(ws, "PageSetup");
      // Spaces are removed only from Excel's print-area text; the rule's text is only upper-cased,
      // so it must be written without spaces or "$".
      if (J.Has(c, "printarea") && NoDollar(Convert.ToString(Com.Get(p, "PrintArea"))).Replace(" ", "").ToUpperInvariant() != J.S(c, "printarea", "").ToUpperInvariant())
        { note = "print area is not correct"; return false; }
      if (J.Has(c, "titlerows") && NoDollar(Convert.ToString(Com.Get(p, "PrintTitleRows"))).ToUpperInvariant() != J.S(c, "titlerows", "").ToUpperInvariant())
        { note = "rows to repeat at top are not correct"; return false; }
      if (J.Has(c, "titlecols") && NoDollar(Convert.ToString(Com.Get(p, "PrintTitleColumns"))).ToUpperInvariant() != J.S(c, "titlecols", "").ToUpperInvariant())
        { note = "columns to repeat at left are not correct"; return false; }
      if (J.Has(c, "gridlines") && Convert.ToBoolean(Com.Get(p, "PrintGridlines")) != J.B(c, "gridlines", true))
        { note = "print gridlines is not correct"; return false; }
      if (J.Has(c, "headings") && Convert.ToBoolean(Com.Get(p, "PrintHeadings")) != J.B(c, "headings", true))
        { note = "print headings is not correct"; return false; }
      if (J.Has(c, "centerh") && Convert.ToBoolean(Com.Get(p, "CenterHorizontally")) != J.B(c, "centerh", true))
        { note = "centre on page horizontally is not correct"; return false; }
      if (J.Has(c, "centerv") && Convert.ToBoolean(Com.Get(p, "CenterVertically")) != J.B(c, "centerv", true))
        { note = "centre on page vertically is not correct"; return false; }
      // Only "landscape" expects orientation 2; every other word expects 1.
      if (J.Has(c, "orient")) {
        if (Com.I(Com.Get(p, "Orientation")) != (J.S(c, "orient", "portrait") == "landscape" ? 2 : 1))
          { note = "page orientation is not correct"; return false; }
      }
      if (J.Has(c, "paper") && Com.I(Com.Get(p, "PaperSize")) != PaperCode(J.S(c, "paper", "a4")))
        { note = "paper size is not correct"; return false; }
      if (J.Has(c, "firstpage") && Com.I(Com.Get(p, "FirstPageNumber")) != (int)J.N(c, "firstpage", 1))
        { note = "first page number is not correct"; return false; }
      if (J.Has(c, "zoom")) {
        object z = Com.Get(p, "Zoom");
        // A bool Zoom is treated as fit-to-pages mode, so a zoom rule fails when fit-to-pages is
        // in force.
        if (z is bool || !CheckHelpers.Num(z, J.N(c, "zoom", 100), 0.5)) { note = "page scaling is not correct"; return false; }
      }
      if (J.Has(c, "fit")) {
        var f = J.D(c["fit"]);
        object z = Com.Get(p, "Zoom");
        // Fit-to-pages is accepted only when Zoom reads as the bool false; both counts then
        // default to 1 if the rule omits them.
        if (!(z is bool) || (bool)z == true) { note = "Fit to pages is not selected"; return false; }
        if (Com.I(Com.Get(p, "FitToPagesWide")) != (int)J.N(f, "wide", 1)
            || Com.I(Com.Get(p, "FitToPagesTall")) != (int)J.N(f, "tall", 1))
          { note = "Fit to pages wide / tall is not correct"; return false; }
      }
      if (J.B(c, "fitauto", false)) {
        object z = Com.Get(p, "Zoom");
        // fitauto checks only when Zoom is bool; a numeric Zoom passes, and in fit mode both page
        // counts must read as bool false.
        if (z is bool) {
          object wp = Com.Get(p, "FitToPagesWide"), th = Com.Get(p, "FitToPagesTall");
          if (!(wp is bool) || (bool)wp == true || !(th is bool) || (bool)th == true) { note = "scaling width / height is not Automatic"; return false; }
        }
      }
      var m = J.D(c.ContainsKey("margins") ? c["margins"] : null);
      if (m != null)
        foreach (KeyValuePair<string, object> kv in m) {
          // Rule margins are multiplied by 72 to give points, the unit PageSetup margins use, and
          // pass within one point; e.g. 0.75 expects 54.
          double want = Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture) * 72.0;
          if (!CheckHelpers.Num(Com.Get(p, MarginProp(kv.Key)), want, 1.0)) { note = kv.Key + " margin is not correct"; return false; }
        }
      return true;
    }

    void ApplyPage(Dictionary<string, object> c) {
      object p = Com.Get(ws, "PageSetup");
      if (J.Has(c, "printarea")) Com.Set(p, "PrintArea", J.S(c, "printarea", ""));
      if (J.Has(c, "titlerows")) Com.Set(p, "PrintTitleRows", J.S(c, "titlerows", ""));
      if (J.Has(c, "titlecols")) Com.Set(p, "PrintTitleColumns", J.S(c, "titlecols", ""));
      if (J.Has(c, "gridlines")) Com.Set(p, "PrintGridlines", J.B(c, "gridlines", true));
      if (J.Has(c, "headings")) Com.Set(p, "PrintHeadings", J.B(c, "headings", true));
      if (J.Has(c, "centerh")) Com.Set(p, "CenterHorizontally", J.B(c, "centerh", true));
      if (J.Has(c, "centerv")) Com.Set(p, "CenterVertically", J.B(c, "centerv", true));
      if (J.Has(c, "orient")) Com.Set(p, "Orientation", J.S(c, "orient", "portrait") == "landscape" ? 2 : 1);
      if (J.Has(c, "paper")) Com.Set(p, "PaperSize", PaperCode(J.S(c, "paper", "a4")));
      if (J.Has(c, "firstpage")) Com.Set(p, "FirstPageNumber", (int)J.N(c, "firstpage", 1));
      // Rule zoom is truncated to int before it is written.
      if (J.Has(c, "zoom")) Com.Set(p, "Zoom", (int)J.N(c, "zoom", 100));
      if (J.Has(c, "fit")) {
        var f = J.D(c["fit"]);
        // Zoom is set to false before the page counts, the state Page's fit check reads back as
        // fit mode.
        Com.Set(p, "Zoom", false);
        Com.Set(p, "FitToPagesWide", (int)J.N(f, "wide", 1));
        Com.Set(p, "FitToPagesTall", (int)J.N(f, "tall", 1));
      }
      // fitauto runs after zoom and fit, so it overrides both with a 100% zoom.
      if (J.B(c, "fitauto", false)) Com.Set(p, "Zoom", 100);
      var m = J.D(c.ContainsKey("margins") ? c["margins"] : null);
      if (m != null)
        foreach (KeyValuePair<string, object> kv in m)
          Com.Set(p, MarginProp(kv.Key), Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture) * 72.0);
    }

    // ---------------------------------------------------- Header / footer ----

    static string HfProp(Dictionary<string, object> it) {
      // Builds the PageSetup property name: section "right" with part "footer" gives
      // "RightFooter"; any other section means Center and any other part means Header.
      string sec = J.S(it, "section", "center"), part = J.S(it, "part", "header");
      return (sec == "left" ? "Left" : sec == "right" ? "Right" : "Center") + (part == "footer" ? "Footer" : "Header");
    }

    public bool Hf(Dictionary<string, object> c, out string note) {
      note = "";
      object p = Com.Get(ws, "PageSetup");
      var items = J.L(c.ContainsKey("items") ? c["items"] : null);
      // A rule without "items" is checked as a single item using its own keys.
      if (items.Count == 0) items.Add(c);
      foreach (object it in items) {
        var s = J.D(it);
        string v = Convert.ToString(Com.Get(p, HfProp(s))) ?? "";
        string why;
        // XFmt.HfOk compares the stored text with the codes, text and bold flag and supplies the
        // reason used in the note.
        if (!XFmt.HfOk(v, Strs(s, "codes"), J.S(s, "text", ""), J.B(s, "bold", false), out why))
          { note = J.S(s, "part", "header") + " (" + J.S(s, "section", "center") + "): " + why; return false; }
      }
      return true;
    }

    void ApplyHf(Dictionary<string, object> c) {
      object p = Com.Get(ws, "PageSetup");
      var items = J.L(c.ContainsKey("items") ? c["items"] : null);
      // Same single-item fallback as Hf, so apply and check read the same keys.
      if (items.Count == 0) items.Add(c);
      foreach (object it in items) {
        var s = J.D(it);
        var sb = new System.Text.StringBuilder();
        if (J.B(s, "bold", false)) sb.Append("&B");
        foreach (string k in Strs(s, "codes")) sb.Append(k);
        sb.Append(J.S(s, "text", ""));
        // The text is built as "&B" when bold, then the codes in order, then the text; "raw"
        // throws that away and writes its own string as given.
        if (J.Has(s, "raw")) { sb.Length = 0; sb.Append(J.S(s, "raw", "")); }
        Com.Set(p, HfProp(s), sb.ToString());
      }
    }

    // ---------------------------------------------------------- View / CF ----

    // Whether the worksheet shows its gridlines.  Not a print setting.
    bool View(Dictionary<string, object> c, out string note) {
      note = "";
      if (J.Has(c, "gridlines")) {
        // Reads the first window of the workbook, so the result follows whichever sheet that
        // window shows.
        object w = Com.Call(Com.Get(Book(), "Windows"), "Item", 1);
        bool on = Convert.ToBoolean(Com.Get(w, "DisplayGridlines"));
        if (on != J.B(c, "gridlines", true)) { note = "gridlines display is not correct"; return false; }
      }
      return true;
    }

    bool Cf(Dictionary<string, object> c, out string note) {
      note = "";
      // The wanted address is normalised the same way as AppliesTo below, e.g. "$B$2:$B$9" becomes
      // "B2:B9".
      string cell = J.S(c, "cells", "A1").Replace("$", "").ToUpperInvariant();
      // Scans every conditional format on the whole sheet, not only those on the target cells, and
      // passes on the first rule that matches on every point.
      object fcs = Com.Get(Com.Get(ws, "Cells"), "FormatConditions");
      int n = Com.I(Com.Get(fcs, "Count"));
      double want = J.N(c, "value", 0);
      for (int i = 1; i <= n; ++i) {
        object f = Com.Call(fcs, "Item", i);
        try {
          if (Com.I(Com.Get(f, "Type")) != 1) continue;            // 1 = cell-value rule
          // "greater" expects operator 5 and any other op expects 7, the same codes ApplyCf
          // writes.
          if (Com.I(Com.Get(f, "Operator")) != (J.S(c, "op", "greater") == "greater" ? 5 : 7)) continue;
          double v; string f1 = (Convert.ToString(Com.Get(f, "Formula1")) ?? "").Replace("=", "").Trim();
          // Formula1 is compared as a number after "=" is removed, so a rule written "=50" matches
          // value 50; a non-numeric formula skips the rule.
          if (!double.TryParse(f1, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || Math.Abs(v - want) > 1e-9) continue;
          string at = NoDollar(Convert.ToString(Com.Get(Com.Get(f, "AppliesTo"), "Address"))).ToUpperInvariant();
          // AppliesTo must equal the cells text exactly, so a rule covering a larger or split
          // range does not match.
          if (at != cell) continue;
          if (J.Has(c, "fill") && !XFmt.ColorOk(Com.I(Com.Get(Com.Get(f, "Interior"), "Color")), J.S(c, "fill", "lightred"))) continue;
          if (J.Has(c, "font") && !XFmt.ColorOk(Com.I(Com.Get(Com.Get(f, "Font"), "Color")), J.S(c, "font", "darkred2"))) continue;
          return true;
        } catch { }
      }
      note = "conditional formatting rule not found"; return false;
    }

    void ApplyCf(Dictionary<string, object> c) {
      object fcs = Com.Get(R(J.S(c, "cells", "A1")), "FormatConditions");
      // Adds a rule of type 1 with the same operator codes Cf expects and the value written as a
      // formula, e.g. "=50".
      object f = Com.Call(fcs, "Add", 1, J.S(c, "op", "greater") == "greater" ? 5 : 7, "=" + J.S(c, "value", "0"));
      if (J.Has(c, "fill")) Com.Set(Com.Get(f, "Interior"), "Color", XFmt.Bgr(J.S(c, "fill", "lightred")));
      if (J.Has(c, "font")) Com.Set(Com.Get(f, "Font"), "Color", XFmt.Bgr(J.S(c, "font", "darkred2")));
    }

    // --------------------------------------------------------- Formulas ----

    static bool SameVal(object actual, object want) {
      if (actual == null || want == null) return false;
      // An int on either side never matches, and bools and strings only match a value of the same
      // type.
      if (actual is int || want is int) return false;
      if (actual is bool || want is bool) return actual is bool && want is bool && (bool)actual == (bool)want;
      if (actual is string || want is string) return actual is string && want is string && string.Equals((string)actual, (string)want, StringComparison.Ordinal);
      try {
        double a = Convert.ToDouble(actual, CultureInfo.InvariantCulture), b = Convert.ToDouble(want, CultureInfo.InvariantCulture);
        // Numbers match within a tolerance relative to the expected value: for want 1000 the
        // allowed gap is 0.001, and below 1 it stays at 1e-6.
        return Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Abs(b));
      } catch { return false; }
    }

    public bool Formula(Dictionary<string, object> c, out string note) {
      note = "";
      // formula_required defaults to true; when false, a typed-in value can still pass on its
      // result alone.
      bool need = J.B(c, "formula_required", true);
      var need1 = Strs(c, "funcs");
      var needAny = Strs(c, "funcs_any");
      string expr = J.S(c, "expr", "");
      foreach (string a in CheckHelpers.Cells(J.S(c, "cells", "A1"))) {
        object r = R(a);
        bool has = Convert.ToBoolean(Com.Get(r, "HasFormula"));
        if (need && !has) { note = a + ": formula not used"; return false; }
        if (has) {
          string f = (Convert.ToString(Com.Get(r, "Formula")) ?? "").ToUpperInvariant().Replace(" ", "");
          // Rejects formulas with no cell-like reference such as "=2+3"; needs_ref false turns
          // this off.
          if (J.B(c, "needs_ref", true) && !Regex.IsMatch(f, @"\$?[A-Z]{1,3}\$?[0-9]+")) { note = a + ": formula does not use cell references"; return false; }
          // Every name in "funcs" must appear; the note trims a trailing "(" so "SUM(" is reported
          // as "SUM".
          foreach (string fn in need1) if (!XFmt.HasFn(f, fn)) { note = a + ": " + fn.TrimEnd('(') + " is not used"; return false; }
          if (needAny.Count > 0) {
            bool any = false;
            // funcs_any passes when at least one listed function appears.
            foreach (string fn in needAny) if (XFmt.HasFn(f, fn)) any = true;
            if (!any) { note = a + ": wrong formula"; return false; }
          }
        }
        // The expected value comes from evaluating expr on the sheet with "{r}" replaced by this
        // cell's row, e.g. "SUM(B{r}:D{r})" for cell E4 gives "SUM(B4:D4)".
        object want = Com.Call(ws, "Evaluate", expr.Replace("{r}", RowOf(a).ToString()));
        object got = Com.Get(r, "Value2");
        if (!SameVal(got, want)) { note = a + ": wrong result"; return false; }
        // The optional number-format test runs only after the result matched, using the same keys
        // as NumFmt.
        if (J.Has(c, "numfmt")) {
          var f = J.D(c["numfmt"]);
          string nf = Convert.ToString(Com.Get(r, "NumberFormat")) ?? "";
          if (!XFmt.Ok(nf, J.S(f, "kind", "number"), J.Has(f, "dec") ? (int)J.N(f, "dec", 2) : -1, J.S(f, "symbol", "any"), J.S(f, "custom", "")))
            { note = a + ": number format is not correct (" + nf + ")"; return false; }
        }
      }
      return true;
    }

    void ApplyFormula(Dictionary<string, object> c) {
      // "formula" wins over "answer"; each cell gets the template with "{r}" set to its own row,
      // so "=B{r}*C{r}" in D3 becomes "=B3*C3".
      string f = J.S(c, "formula", J.S(c, "answer", ""));
      foreach (string a in CheckHelpers.Cells(J.S(c, "cells", "A1")))
        Com.Set(R(a), "Formula", f.Replace("{r}", RowOf(a).ToString()));
      if (J.Has(c, "numfmt")) {
        var m = J.D(c["numfmt"]);
        // The number format is set once on the whole range, defaulting to 2 decimals as in
        // ApplyNumFmt.
        Com.Set(R(J.S(c, "cells", "A1")), "NumberFormat",
          XFmt.Sample(J.S(m, "kind", "number"), J.Has(m, "dec") ? (int)J.N(m, "dec", 2) : 2, J.S(m, "symbol", "any"), J.S(m, "custom", "")));
      }
    }
  }
}
