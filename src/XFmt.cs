/*
 * Decides whether a cell number format, header string or BGR colour meets a required kind by
 * reading what it displays rather than its exact code, and builds a sample format for each kind.
 * Ok works on the first format section, through FirstSection and Norm, with help from Decimals,
 * HasCurrencySymbol and IsAccountingLike. Sample writes formats that Ok accepts for the same kind.
 * HasFn, HfOk and ColorOk check formula text, header strings and colours, and ColorOk and Bgr pass colour
 * names they don't list to ColorNames.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EffTest {
    // Tolerant readers for cell number formats and header string formats. A learner's formula can carry through a different
    // route but write the same display, so checks read the SEMANTICS of the format, not the exact code they typed.
    public static class XFmt {
        static Dictionary<string,int> dl=null, dm=null;

        // The first format section only (text after the first ; is the negative format, not the display).
        public static string FirstSection(string f) {
            if(f==null) return "";
            // Example: "0.00;(0.00)" gives "0.00", and a format with no semicolon is returned
            // whole.
            int s=f.IndexOf(';');
            return s>=0?f.Substring(0,s):f;
        }

        // Visible codes only: strip [$-lcid] locale codes, backslashes, quotes, asterisks, trim, lowercase.
        public static string Norm(string f) {
            string s=FirstSection(f??"");
            // Bracketed locale prefixes, like the one in Sample's date_long format, are removed so
            // formats that differ only in locale compare equal.
            s=Regex.Replace(s,@"\[\$-[0-9A-Fa-f]+\]","");
            // Escaped and quoted literals become plain characters, so "d\-m\-yyyy" normalizes to
            // "d-m-yyyy" and still matches the date patterns.
            s=s.Replace("\\","").Replace("\"","").Replace("*","").Trim();
            return s.ToLowerInvariant();
        }

        public static int Decimals(string f) {        // digits after the point in the visible code, 0 if none
            // Example: "#,##0.00_)" matches ".00" and gives 2, while "0%" has no point and gives
            // 0.
            Match m=Regex.Match(FirstSection(f??""),@"\.([0#?]+)");
            return m.Success?m.Groups[1].Length:0;
        }
        public static bool HasCurrencySymbol(string f) {
            string s=FirstSection(f??"");
            return s.IndexOf('$')>=0 || s.IndexOf('\u20B9')>=0 || s.IndexOf('\u20AC')>=0 || s.IndexOf('\u00A3')>=0 || s.IndexOf('\u00A5')>=0 || s.IndexOf("[$",StringComparison.Ordinal)>=0 || s.IndexOf("Rs",StringComparison.Ordinal)>=0;
        }
        public static bool IsAccountingLike(string f) {      // underscore padding with a starred position
            string s=FirstSection(f??"");
            // Both marks must be present, as in Sample's accounting format "_($* #,##0_)".
            return s.IndexOf('*')>=0 && s.IndexOf('_')>=0;
        }
        static bool DateLetters(string n){ return Regex.IsMatch(n,@"[dmyhs]") && !Regex.IsMatch(n,@"^[#0?,.%+\-() _/e]*$"); }

        // kind: general, number, currency, accounting, percent, fraction, date_short, date_long, custom. dec -1 means any amount.
        public static bool Ok(string fmt, string kind, int dec, string symbol, string custom) {
            if(fmt==null) fmt="";
            // raw keeps quotes and escapes for the structural tests, and n is the normalized form
            // used for the date and custom comparisons. symbol defaults to "any", which no branch
            // tests, so it places no limit on the symbol.
            string raw=FirstSection(fmt), n=Norm(fmt);
            kind=(kind??"").ToLowerInvariant(); symbol=(symbol??"any").ToLowerInvariant();
            switch(kind) {
            // This compares the whole string, every section included, not just the first section.
            case "general":   return fmt.Equals("General",StringComparison.OrdinalIgnoreCase);
            case "number":
                // Currency, percent, fraction and accounting markers are rejected first, so those
                // kinds never pass as a plain number.
                if(HasCurrencySymbol(raw) || raw.IndexOf('%')>=0 || raw.IndexOf('/')>=0 || IsAccountingLike(raw)) return false;
                if(fmt.Equals("General",StringComparison.OrdinalIgnoreCase)) return false;
                // Only digit placeholders, separators, padding and sign characters may remain
                // after quotes are dropped: "#,##0.00" passes and "0.0x" fails.
                if(!Regex.IsMatch(raw.Replace("\"",""),@"^[#0?,.\\ _()\-+]*$")) return false;
                // At least one 0 or # is needed, so "???" or an empty format is rejected.
                if(raw.IndexOf('0')<0 && raw.IndexOf('#')<0) return false;
                // Example: "0.00" passes with dec 2 or dec -1 and fails with dec 1.
                return dec<0 || Decimals(raw)==dec;
            case "currency":
                if(!HasCurrencySymbol(raw) || IsAccountingLike(raw) || raw.IndexOf('%')>=0) return false;
                // "rupee" needs that symbol or "Rs", and any other symbol value accepts any
                // currency mark.
                if(symbol=="rupee" && raw.IndexOf('\u20B9')<0 && raw.IndexOf("Rs",StringComparison.Ordinal)<0) return false;
                return dec<0 || Decimals(raw)==dec;
            case "accounting":
                if(!IsAccountingLike(raw)) return false;
                // "none" forbids a currency mark and "symbol" requires one, while other values
                // accept either.
                if(symbol=="none" && HasCurrencySymbol(raw)) return false;
                if(symbol=="symbol" && !HasCurrencySymbol(raw)) return false;
                return dec<0 || Decimals(raw)==dec;
            case "percent":
                if(raw.IndexOf('%')<0) return false;
                return dec<0 || Decimals(raw)==dec;
            case "fraction":
                // A slash plus a ? placeholder, or a # before the slash, is required, and date
                // letters rule out "m/d/yyyy". Sample's "# ?/?" passes.
                return raw.IndexOf('/')>=0 && (raw.IndexOf('?')>=0 || Regex.IsMatch(raw,@"#\s*/")) && !Regex.IsMatch(Norm(raw),@"[dmyhs]");
            case "date_short":
                // mmm or dddd shows month or day names, which makes it a long date, not a short
                // one.
                if(n.IndexOf("mmm",StringComparison.Ordinal)>=0 || n.IndexOf("dddd",StringComparison.Ordinal)>=0) return false;
                // Day-month-year, month-day-year and year-month-day orders are accepted, with 1–2
                // day or month letters, 2–4 year letters and a -, /, . or space separator.
                // Example: "m/d/yyyy" passes.
                return Regex.IsMatch(n,@"^(d{1,2}[\-/. ]m{1,2}[\-/. ]y{2,4}|m{1,2}[\-/. ]d{1,2}[\-/. ]y{2,4}|y{2,4}[\-/. ]m{1,2}[\-/. ]d{1,2})$");
            case "date_long":
                return n.IndexOf("mmmm",StringComparison.Ordinal)>=0 && n.IndexOf("yyyy",StringComparison.Ordinal)>=0;
            case "custom":
                // Both sides are normalized, so a required "0.00;[Red]-0.00" equals a learner's
                // "0.00".
                return n==Norm(custom);
            }
            return false;
        }

        public static string Sample(string kind, int dec, string symbol, string custom) {
            // dec 2 gives ".00", and dec 0 or -1 gives no decimals.
            string dz=dec>0?"."+new string('0',dec):"";
            string d4=dec>0?"."+new string('0',dec):"";
            switch((kind??"").ToLowerInvariant()) {
            case "number":    return "0"+dz;
            // The result passes Ok for the same kind: "$#,##0.00" is currency with 2 decimals.
            case "currency":  return (((symbol??"").ToLowerInvariant()=="rupee")?"[$\u20B9-4009] ":"$")+"#,##0"+dz;
            case "accounting":
                // Four sections: positive, negative in parentheses, zero shown as a dash, and
                // text.
                if((symbol??"").ToLowerInvariant()=="none") return "_(* #,##0"+d4+"_);_(* (#,##0"+d4+");_(* \"-\"??_);_(@_)";
                return "_($* #,##0"+d4+"_);_($* (#,##0"+d4+");_($* \"-\"??_);_(@_)";
            case "percent":   return "0"+dz+"%";
            case "fraction":  return "# ?/?";
            case "date_short":return "m/d/yyyy";
            case "date_long": return "[$-F800]dddd, mmmm dd, yyyy";
            case "custom":    return custom??"General";
            }
            return "General";
        }

        // True when formula text contains an Excel function. A token ending in ( is a function name and must start at a
        // name boundary, so SUM( does not match inside DSUM(; other tokens match anywhere.
        public static bool HasFn(string formulaUpper, string token) {
            // An empty or null token counts as present.
            if(token==null || token.Length==0) return true;
            string t=token.ToUpperInvariant();
            // The preceding character must not be a letter, digit, _ or ., so "=DSUM(A1)" fails
            // for "SUM(" and "=A1+SUM(B1)" passes. The class is uppercase only, so formulaUpper
            // must already be uppercased.
            if(t.EndsWith("(",StringComparison.Ordinal))
                return Regex.IsMatch(formulaUpper,@"(^|[^A-Z0-9_.])"+Regex.Escape(t));
            return formulaUpper.IndexOf(t,StringComparison.Ordinal)>=0;
        }

        // Header string must contain every required code (&P &N &F &A &D &T), the text, and bold if required.
        public static bool HfOk(string h, List<string> codes, string text, bool bold, out string why) {
            why="";
            if(h==null) h="";
            // Codes are checked in order and case-sensitively, and the first missing one is
            // reported.
            foreach(string code in codes) if(h.IndexOf(code,StringComparison.Ordinal)<0) { why="missing "+code; return false; }
            if(text!=null && text.Length>0 && h.IndexOf(text,StringComparison.OrdinalIgnoreCase)<0) { why="text is not correct"; return false; }
            // Bold is accepted either as the &B code or as a ",Bold" font style.
            if(bold && h.IndexOf("&B",StringComparison.Ordinal)<0 && h.IndexOf(",Bold",StringComparison.OrdinalIgnoreCase)<0 && h.IndexOf(",Bold",StringComparison.OrdinalIgnoreCase)<0) { why="bold is missing"; return false; }
            // Doubled ampersands are stripped first, so a header made only of them fails, as does
            // an empty header when nothing else was required.
            if(h.Replace("&&","").Length==0) { why="empty"; return false; }
            return true;
        }

        // Color by semantic category rather than exact standard shade, so a learner's darker/lighter red or gray still passes.
        public static bool ColorOk(int bgr, string name) {
            // Negative values fail for every name.
            if(bgr<0) return false;
            // The low byte is red and the high byte is blue: 255 gives r=255, g=0, b=0.
            int r=bgr&255, g=(bgr>>8)&255, b=(bgr>>16)&255;
            double hue,sat,val; ColorNames.Hsv(r,g,b,out hue,out sat,out val);
            switch((name??"").ToLowerInvariant()) {
            case "white":     return r>=250 && g>=250 && b>=250;
            case "lightgray":
            // Low saturation with a mid-to-high value, so pure white (val 1) falls outside the
            // range.
            case "lightgrey": return sat<=0.12 && val>=0.6 && val<=0.97;
            // Hue wraps around 0, so red covers both ≤15 and ≥340.
            case "lightred":  return (hue<=15 || hue>=340) && sat>=0.08 && sat<=0.6 && val>=0.85;
            case "darkred2":  return (hue<=12 || hue>=348) && sat>=0.6 && val>=0.3 && val<=0.82;
            default:          return ColorNames.Is(bgr,name);
            }
        }
        /// <summary>
        /// Gives one BGR value for each name that ColorOk handles itself, and passes other names to
        /// ColorNames.Bgr.
        /// </summary>
        public static int Bgr(string name) {
            switch((name??"").ToLowerInvariant()) {
            case "white":     return 16777215;
            case "lightgray":
            case "lightgrey": return 14277081;
            case "lightred":  return 13551615;
            case "darkred2":  return 393372;
            default:          return ColorNames.Bgr(name);
            }
        }
    }
}
