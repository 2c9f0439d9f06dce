/*
 * Routes a named check type to the matching method on a fresh NewWordRules built from the document and
 * exercise, returning that method's pass result and note. It also carries out setup operations on
 * the document or application window before a test.
 */
using System;
using System.Collections.Generic;

namespace EffTest {
// Dispatches "nw_*" check types to the matching NewWordRules method.
public static class NewWordChecks {
  // handled is false when this type isn't one of these checks
  public static bool TryRun(object doc, Exercise ex, Dictionary<string,object> c,
                            string type, out string note, out bool handled) {
    // handled starts true, so every matched case reports handled and only the fallthrough below
    // resets it. note is always assigned before any return.
    note = ""; handled = true;
    var x = new NewWordRules(doc, ex);
    switch (type) {
      case "nw_all":    return x.All(c, out note);
      case "nw_text":   return x.Text(c, out note);
      case "nw_replace":return x.Replace(c, out note);
      case "nw_para":   return x.ParaRule(c, out note);
      case "nw_hf":     return x.Hf(c, out note);
      case "nw_pagenum":return x.PageNum(c, out note);
      case "nw_page":        return x.Page(c, out note);
      case "nw_pageborder":  return x.PageBorderRule(c, out note);
      case "nw_watermark":   return x.Watermark(c, out note);
      case "nw_table":      return x.TableRule(c, out note);
      case "nw_table_noborder": return x.TableNoBorder(out note);
      case "nw_gridlines": return x.Gridlines(out note);
      case "nw_table_sorted": return x.TableSorted(c, out note);
      case "nw_bookmark":   return x.Bookmark(c, out note);
      case "nw_linenum":    return x.LineNumbers(c, out note);
    }
    handled = false; return false;
  }

  // Setup op.
  // "gridlines_off": hide table gridlines (View.TableGridlines), visual-only.
  public static void Setup(object app, object doc, Dictionary<string,object> op) {
    // An unknown op name does nothing.
    switch (J.S(op, "op", "")) {
      case "gridlines_off":
        object win = null;
        // The document's window is tried first and the application's active window only as a
        // fallback. Lookup failures are swallowed, and if neither yields a window nothing changes.
        try { win = Com.Get(doc, "ActiveWindow"); } catch {}
        if (win == null) { try { win = Com.Get(app, "ActiveWindow"); } catch {} }
        if (win != null) Com.Set(Com.Get(win, "View"), "TableGridlines", false);
        break;
    }
  }
}
}
