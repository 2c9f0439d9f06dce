using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace EffTest {
public static class WordXml {
  /// <summary>
  /// Requiring whitespace or '&gt;' right after the tag name keeps &lt;w:rPr&gt; and
  /// &lt;w:rFonts&gt; from being taken as run starts, and the lazy body stops at the first
  /// &lt;/w:r&gt;.
  /// </summary>
  static readonly Regex RunRx = new Regex("<w:r(?:\\s[^>]*)?>(.*?)</w:r>", RegexOptions.Singleline);
  static readonly Regex TextRx = new Regex("<w:t(?:\\s[^>]*)?>([^<]*)</w:t>", RegexOptions.Singleline);
  static readonly Regex RprRx = new Regex("<w:rPr>(.*?)</w:rPr>", RegexOptions.Singleline);
  public static string Body(string pkg) {
    if (pkg == null) return "";
    // The search is ordinal on the exact tag, so a <w:body> carrying attributes is not found and
    // the whole package is returned.
    int a = pkg.IndexOf("<w:body>", StringComparison.Ordinal);
    if (a < 0) return pkg;
    int b = pkg.IndexOf("</w:body>", a, StringComparison.Ordinal);
    // The result keeps the opening tag but stops before the closing one. With no closing tag it
    // runs to the end.
    return b < 0 ? pkg.Substring(a) : pkg.Substring(a, b - a);
  }
  public static List<string> TextRunProps(string pkg) {
    var outp = new List<string>();
    string body = Body(pkg);
    foreach (Match r in RunRx.Matches(body)) {
      string inner = r.Groups[1].Value;
      bool hasText = false;
      // Runs whose text is empty or only whitespace are skipped, so the list lines up only with
      // visible text.
      foreach (Match t in TextRx.Matches(inner)) if (t.Groups[1].Value.Trim().Length > 0) { hasText = true; break; }
      if (!hasText) continue;
      var pm = RprRx.Match(inner);
      // A run with no <w:rPr> yields an empty string, which every predicate below reads as having
      // none of the features.
      outp.Add(pm.Success ? pm.Groups[1].Value : "");
    }
    return outp;
  }

  // "w:leader" or "w14:leader" attribute value from an XML tag fragment
  static string Attr(string tag, string name) {
    // Takes the first occurrence of the attribute with either prefix, and returns null when it is
    // absent.
    var m = System.Text.RegularExpressions.Regex.Match(tag, "(?:w14:|w:)" + name + "=\"([^\"]*)\"");
    return m.Success ? m.Groups[1].Value : null;
  }
  // RGB colours from XML are big-endian "RRGGBB" hex; our named colours are
  // BGR ints (RGB(r,g,b) = r + g*256 + b*65536).
  public static int HexToBgr(string hex) {
    // Anything other than exactly six hex digits, including null or "auto", gives -1, which
    // callers treat as no colour.
    if (hex == null || !System.Text.RegularExpressions.Regex.IsMatch(hex, "^[0-9A-Fa-f]{6}$")) return -1;
    int r = Convert.ToInt32(hex.Substring(0,2), 16);
    int g = Convert.ToInt32(hex.Substring(2,2), 16);
    int b = Convert.ToInt32(hex.Substring(4,2), 16);
    // For example, "0000FF" gives 0 + 0*256 + 255*65536 = 16711680, and "FF0000" gives 255.
    return r + g * 256 + b * 65536;
  }
  // Map the common theme slots to Office 2013 default theme colours.
  public static int SchemeToBgr(string scheme) {
    // Slot names are lower-cased before matching, and an unknown or null slot returns -1.
    switch ((scheme ?? "").ToLowerInvariant()) {
      case "accent1": return HexToBgr("4472C4");
      case "accent2": return HexToBgr("ED7D31");
      case "accent3": return HexToBgr("A5A5A5");
      case "accent4": return HexToBgr("FFC000");
      case "accent5": return HexToBgr("5B9BD5");
      case "accent6": return HexToBgr("70AD47");
      case "tx1": case "dk1": case "text1": return HexToBgr("000000");
      case "bg1": case "lt1": case "background1": return HexToBgr("FFFFFF");
      case "tx2": case "dk2": case "text2": return HexToBgr("44546A");
      case "bg2": case "lt2": case "background2": return HexToBgr("E7E6E6");
    }
    return -1;
  }

  // <w:bdr w:val="..." w:color="RRGGBB" .../> inside <w:rPr>. val "none"/"nil"
  // or absent = no border. color is big-endian RGB hex. Empty/"any" = any colour.
  public static bool RunHasTextBorder(string rpr, string color) {
    var m = Regex.Match(rpr ?? "", @"<w:bdr\b[^>]*/?>");
    if (!m.Success) return false;
    string val = (Attr(m.Value, "val") ?? "").ToLowerInvariant();
    if (val.Length == 0 || val == "none" || val == "nil") return false;
    if (string.IsNullOrEmpty(color) || color == "any") return true;
    int want = HexToBgr(Attr(m.Value, "color"));
    // A missing or non-hex w:color gives -1 and fails any specific colour request.
    return want >= 0 && ColorNames.Is(want, color);
  }

  // <w14:glow ...> inside <w:rPr>; only presence matters.
  public static bool RunHasGlow(string rpr) {
    return System.Text.RegularExpressions.Regex.IsMatch(rpr ?? "", @"<w14:glow\b");
  }

  // <w14:reflection ...> inside <w:rPr>.
  public static bool RunHasReflection(string rpr) {
    return System.Text.RegularExpressions.Regex.IsMatch(rpr ?? "", @"<w14:reflection\b");
  }

  // <w:fitText .../> inside <w:rPr> — "compress letters to fit width". Only the
  // element's presence is checked, same pattern as glow/reflection.
  public static bool RunHasFitText(string rpr) {
    return System.Text.RegularExpressions.Regex.IsMatch(rpr ?? "", @"<w:fitText\b");
  }

  public static bool RunHasTextOutline(string rpr, string color) {
    string pat = @"<w14:textOutline\b.*?</w14:textOutline>";
    var blk = System.Text.RegularExpressions.Regex.Match(rpr ?? "", pat, System.Text.RegularExpressions.RegexOptions.Singleline);
    if (!blk.Success) return false;
    // An outline whose block contains <w14:noFill> counts as removed, even if a colour is also
    // present.
    if (blk.Value.IndexOf("<w14:noFill", StringComparison.Ordinal) >= 0) return false; // stripped
    if (string.IsNullOrEmpty(color) || color == "any") return true;
    // An explicit sRGB colour takes precedence. The theme slot is consulted only when no srgbClr
    // with a six-digit value exists.
    var cv = System.Text.RegularExpressions.Regex.Match(blk.Value, @"<w14:srgbClr\b[^>]*w14:val=""([0-9A-Fa-f]{6})""");
    int got = -1;
    if (cv.Success) got = HexToBgr(cv.Groups[1].Value);
    else {
      var sv = System.Text.RegularExpressions.Regex.Match(blk.Value, @"<w14:schemeClr\b[^>]*w14:val=""([A-Za-z0-9]+)""");
      if (sv.Success) got = SchemeToBgr(sv.Groups[1].Value);
    }
    return got >= 0 && NewWordRules.ColorNamed(got, color);
  }

  // <w:shd w:val="..." w:fill="RRGGBB" [w:color="..."]/> inside <w:rPr> — run
  // character shading. w:val is ignored; only w:fill matters.
  // Empty/"any" color = any shading present.
  public static bool RunHasShading(string rpr, string color) {
    var m = Regex.Match(rpr ?? "", @"<w:shd\b[^>]*/?>");
    if (!m.Success) return false;
    string fill = Attr(m.Value, "fill");
    int got = HexToBgr(fill);
    if (got < 0) return false;     // w:fill="auto" or absent = no colored shading
    return string.IsNullOrEmpty(color) || color == "any" || NewWordRules.ColorNamed(got, color);
  }

  // <w:u w:val="..." w:color="RRGGBB"/> inside <w:rPr> — underline
  // colour (the underline line's colour, separate from the text colour).
  // @color absent / "auto" never matches a specific colour.
  public static bool RunUnderlineColor(string rpr, string color) {
    var um = Regex.Match(rpr ?? "", @"<w:u\b[^>]*/?>");
    if (!um.Success) return false;
    string val = (Attr(um.Value, "val") ?? "").ToLowerInvariant();
    // The underline colour is looked at only when an underline style other than none is present.
    if (val.Length == 0 || val == "none") return false;
    int got = HexToBgr(Attr(um.Value, "color"));
    // Unlike the other predicates, an empty colour is passed straight to the name comparison
    // instead of being accepted as any.
    return got >= 0 && NewWordRules.ColorNamed(got, color);
  }

  // <w:framePr w:dropCap="dropped|margin" [w:lines="N"]/> in a paragraph — any
  // paragraph with a frame whose dropCap isn't "none" counts as a drop cap.
  // lines=0 (any) matches any frame regardless of line count.
  public static bool HasDropCap(string pkg, int lines) {
    string body = Body(pkg);
    foreach (Match m in Regex.Matches(body, @"<w:framePr\b[^>]*>")) {
      string dc = Attr(m.Value, "dropCap");
      if (dc == null || dc == "none") continue;
      string ls = Attr(m.Value, "lines");
      // A missing or unparsable w:lines leaves got at 0. For example, lines=3 needs w:lines="3",
      // while lines=0 accepts the first drop cap that isn't none.
      int got = 0; if (ls != null) int.TryParse(ls, out got);
      if (lines <= 0 || got == lines) return true;
    }
    return false;
  }

  // [["top","art","1","0"],...] — side, border type, shadow flag, frame flag
  // from the first <w:pgBorders> element. Absent element = [].
  public static List<string[]> PageBorders(string pkg) {
    var list = new List<string[]>();
    // Searches the whole package, not just Body, and reads only the first pgBorders block.
    var m = Regex.Match(pkg ?? "", @"<w:pgBorders\b.*?</w:pgBorders>", RegexOptions.Singleline);
    if (!m.Success) return list;
    foreach (Match bm in Regex.Matches(m.Value, @"<w:(top|left|bottom|right)\b[^>]*/?>")) {
      string type = Attr(bm.Value, "val") ?? "";
      string shadow = Attr(bm.Value, "shadow") ?? "";
      string frame = Attr(bm.Value, "frame") ?? "";
      list.Add(new string[]{bm.Groups[1].Value, type, shadow, frame});
    }
    return list;
  }
  public static bool PageBorderShadow(string pkg) {
    // A side counts only if its type is set and not none or nil, and its shadow flag is 1, true or
    // on.
    foreach (var s in PageBorders(pkg))
      if (s[1] != "" && s[1] != "none" && s[1] != "nil" && (s[2] == "1" || s[2] == "true" || s[2] == "on")) return true;
    return false;
  }
  public static bool PageBorder3D(string pkg) {
    foreach (var s in PageBorders(pkg)) {
      string type = s[1].ToLowerInvariant();
      // Embossed, engraved, inset and outset types count as 3D on their own. Otherwise a real
      // border with the frame flag set also counts.
      if (type == "threedemboss" || type == "threedengrave" || type == "inset" || type == "outset") return true;
      if (type != "" && type != "none" && type != "nil" && (s[3] == "1" || s[3] == "true" || s[3] == "on")) return true;
    }
    return false;
  }
}
}
