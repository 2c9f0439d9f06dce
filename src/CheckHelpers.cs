/*
 * Names colours in COM colour integers, maps option names to Word constants, and sends Word check
 * types to their rule methods. ColorNames unpacks a BGR integer, converts it to hue, saturation
 * and value, and tests that against a band for each colour name. OfficeGraphics writes two
 * registry values for each Office version found under the current user, and keeps the earlier
 * values in a static dictionary that Restore writes back. CheckHelpers prepares COM values,
 * strings and cell addresses for comparison. WordExtra.TryRun passes a check type to
 * WordExtraRules, and its handled flag tells the caller whether the type was recognised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EffTest
{
    internal static class ColorNames
    {
        /// <summary>
        /// Gives hue in degrees from 0 up to 360, and saturation and value from 0 to 1. For
        /// example, r=255, g=128, b=0 gives max 1, delta 1, hue 60*0.502 ≈ 30.1, sat 1 and v 1.
        /// </summary>
        public static void Hsv(int r, int g, int b, out double hue, out double sat, out double v)
        {
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double max = Math.Max(rf, Math.Max(gf, bf));
            double min = Math.Min(rf, Math.Min(gf, bf));
            double delta = max - min;
            v = max;
            // Black has max 0, so it gets saturation 0 instead of a division by zero.
            sat = max <= 0 ? 0 : delta / max;
            hue = 0;
            // Greys have delta 0, so they keep hue 0.
            if (delta > 0)
            {
                // The C# % operator keeps the sign of its left operand, so this can go negative.
                // For example, r=255, g=0, b=128 gives -30.1, which the wrap below turns into
                // 329.9.
                if (max == rf) hue = 60.0 * (((gf - bf) / delta) % 6.0);
                else if (max == gf) hue = 60.0 * ((bf - rf) / delta + 2.0);
                else hue = 60.0 * ((rf - gf) / delta + 4.0);
                if (hue < 0) hue += 360.0;
            }
        }

        // bgr = COM BGR int (R + G*256 + B*65536); -1 = automatic (no fill)
        public static bool Is(int bgr, string name)
        {
            // Negative values, including -1 for automatic, match no name, not even "any".
            if (bgr < 0) return false;
            // Red sits in the low byte, so 0x0000FF unpacks to r=255, g=0, b=0.
            int r = bgr & 0xFF, g = (bgr >> 8) & 0xFF, b = (bgr >> 16) & 0xFF;
            double h, s, v;
            Hsv(r, g, b, out h, out s, out v);
            // Names are compared without regard to case, and any unlisted name ends up returning
            // false.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "red":
                    // The red band wraps around 0 degrees, so it needs two hue tests; value 0.82
                    // is the line between red and darkred.
                    return (h <= 12 || h >= 348) && s >= 0.60 && v > 0.82;
                case "darkred":
                    return (h <= 12 || h >= 348) && s >= 0.60 && v >= 0.35 && v <= 0.82;
                case "orange":
                    return h >= 22 && h <= 47 && s >= 0.60 && v >= 0.75;
                case "yellow":
                    // Hues that fall between bands, such as 13 to 21 or 71 to 74, match none of
                    // the coloured names.
                    return h >= 48 && h <= 70 && s >= 0.45 && v >= 0.85;
                case "green":
                    // saturated or dark green only -- excludes mint (sat<=0.80 and v>=0.70)
                    return h >= 75 && h <= 165 && s >= 0.35 && v >= 0.30 && (s > 0.80 || v < 0.70);
                case "lightgreen":
                    // mint/pastel green : mid-green hue, pastel (moderate sat), light
                    return h >= 75 && h <= 165 && s >= 0.04 && s <= 0.80 && v >= 0.70;
                case "lightblue":
                    // pastel blue : blue hue, light; below v 0.85 only when sat < 0.50
                    return h >= 170 && h <= 215 && v >= 0.80 && s >= 0.04 && (v >= 0.85 || s < 0.50);
                case "blue":
                    // saturated blue -- excludes the bright sky tones (hue < 215, v >= 0.85)
                    return h >= 195 && h <= 262 && s >= 0.50 && v >= 0.60 && !(h < 215 && v >= 0.85);
                case "darkblue":
                    return h >= 195 && h <= 262 && s >= 0.30 && v >= 0.20 && v < 0.60;
                case "purple":
                    return h >= 255 && h <= 312 && s >= 0.40 && v >= 0.30;
                case "gray":
                case "grey":
                    // Grey needs low saturation and a middle value, so near-white and near-black
                    // colours do not count as grey.
                    return s <= 0.12 && v >= 0.35 && v <= 0.92;
                case "black":
                    // Black is judged on value alone, whatever the hue.
                    return v <= 0.15;
                case "any":
                    // any non-white colour
                    return !(r > 250 && g > 250 && b > 250);
            }
            return false;
        }

        /// <summary>
        /// Returns a value in the same BGR layout that Is unpacks. For example, "red" gives
        /// 0x0000FF, which Is accepts as red (hue 0, sat 1, v 1). "grey" is not listed here and
        /// falls to the default.
        /// </summary>
        public static int Bgr(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "red": return 0x0000FF;
                case "darkred": return 0x0000C0;
                case "orange": return 0x00C0FF;
                case "yellow": return 0x00FFFF;
                case "green": return 0x50B000;
                case "lightgreen": return 0x50D092;
                case "lightblue": return 0xF0B000;
                case "blue": return 0xC07000;
                case "darkblue": return 0x602000;
                case "purple": return 0xA03070;
                case "gray": return 0xC0C0C0;
                default: return 0xFFFF00;
            }
        }
    }

    internal static class SetupGuard
    {
        /// <summary>
        /// Log lines go to a fixed file in the user's temp folder.
        /// </summary>
        static string LogFile { get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElvavioEfficiency_setup.log"); } }
        /// <summary>
        /// Every exception is swallowed, so a logging failure never reaches the caller.
        /// </summary>
        public static void Log(string msg) { try { System.IO.File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + "\r\n"); } catch { } }
        /// <summary>
        /// An exception during the check counts as not disabled.
        /// </summary>
        public static bool Disabled { get { try { return System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "safe_mode.txt")); } catch { return false; } } } // create safe_mode.txt to leave things unchanged
    }

    // Sets the Office graphics registry values, remembering the old ones for Restore.
    public static class OfficeGraphics
    {
        static readonly string[] Versions = { "14.0", "15.0", "16.0" };   // Office 2010/2013/2016+
        static readonly string[] Names = { "DisableHardwareAcceleration", "DisableAnimations" };
        /// <summary>
        /// Keys take the form "version|name". A value is the earlier registry value, or null when
        /// there was none, and it lasts as long as the process does.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, object> saved = new System.Collections.Generic.Dictionary<string, object>();

        public static void Disable()
        {
            try
            {
                foreach (string v in Versions)
                {
                    // The Office key is opened only to check that it exists and is closed at once;
                    // CreateSubKey below then creates Common\Graphics if it is missing.
                    using (Microsoft.Win32.RegistryKey office = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\" + v)) { if (office == null) continue; }   // skip versions that are not installed
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\" + v + "\\Common\\Graphics"))
                    {
                        if (k == null) continue;
                        foreach (string n in Names)
                        {
                            string key = v + "|" + n;
                            // Only the first Disable records a value, so calling it again does not
                            // replace the original with the value this method wrote.
                            if (!saved.ContainsKey(key)) saved[key] = k.GetValue(n);
                            // Writes DisableHardwareAcceleration as 0 and DisableAnimations as 1,
                            // both as DWORDs.
                            k.SetValue(n, n == "DisableHardwareAcceleration" ? 0 : 1, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                    }
                }
                // Any exception stops the loop. Values already written stay in place, and their
                // originals stay in saved.
                SetupGuard.Log("graphics acceleration switched off for Office");
            }
            catch (Exception e) { SetupGuard.Log("graphics fix failed: " + e.Message); }
        }

        /// <summary>
        /// Writes back each recorded original; a null original means the value did not exist
        /// before, so it is deleted, with no error if it is already gone.
        /// </summary>
        public static void Restore()
        {
            try
            {
                foreach (var kv in saved)
                {
                    string[] p = kv.Key.Split('|');
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\" + p[0] + "\\Common\\Graphics", true))
                    {
                        if (k == null) continue;
                        if (kv.Value == null) k.DeleteValue(p[1], false); else k.SetValue(p[1], kv.Value, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                // Reached only when every entry succeeds. If an exception occurs, it is swallowed
                // and saved keeps its entries for a later call.
                saved.Clear();
            }
            catch { }
        }
    }

    // Shared helpers for the Excel checker and the Word "extra" checks.
    internal static class CheckHelpers
    {
        public static bool Num(object v, double want, double tol)
        {
            double d = Com.D(v);
            // Values within 1 of 9999999 count as mixed and fail the check whatever want is.
            if (double.IsNaN(d) || Math.Abs(d - 9999999.0) < 1.0) return false;   // NaN / mixed value
            // For example, with want 12 and tol 0.5, a value of 12.4 passes and 12.6 fails.
            return Math.Abs(d - want) <= tol;
        }

        public static List<int> Ints(object o, int one)
        {
            List<int> r = new List<int>();
            // Each element is converted with the invariant culture; an element that cannot be
            // converted throws.
            foreach (object x in J.L(o)) r.Add(Convert.ToInt32(x, CultureInfo.InvariantCulture));
            // An empty list becomes a single-element list holding the default one.
            if (r.Count == 0) r.Add(one);
            return r;
        }

        public static int SideCode(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                // Null and unknown names give the top border.
                case "top": return Com.wdBorderTop;       // -1
                case "left": return Com.wdBorderLeft;     // -2
                case "bottom": return Com.wdBorderBottom; // -3
                case "right": return Com.wdBorderRight;   // -4
                default: return Com.wdBorderTop;
            }
        }

        // Fold typographic look-alikes down to plain ASCII before comparing COM strings:
        // Symbol/Wingdings private-use codes, non-breaking spaces and smart quotes.
        public static string Canon(string s)
        {
            // Null becomes an empty string, so callers can compare the result without a null
            // check.
            if (s == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                char d = c;
                // Subtracting 0xF000 moves, for example, 0xF041 down to 0x41, the ASCII letter A.
                if (d >= 0xF020 && d <= 0xF0FF) d = (char)(d - 0xF000);   // Symbol/Wingdings PUA -> ASCII
                else if (d == '\u00A0') d = ' ';                          // nbsp -> space
                else if (d == '\u2018' || d == '\u2019') d = '\'';        // smart single quotes
                else if (d == '\u201C' || d == '\u201D') d = '"';         // smart double quotes
                sb.Append(d);
            }
            return sb.ToString();
        }

        // A border line style that displays a line: not wdLineStyleNone (0), not int.MinValue,
        // and not the 9999999 mixed-value sentinel.
        public static bool HasLine(object ls)
        {
            int i = Com.I(ls);
            return i != 0 && i != int.MinValue && i != 9999999;
        }

        public static int AlignCode(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                // Both spellings of centre are accepted; null and unknown names give left
                // alignment.
                case "center": case "centre": return Com.wdAlignCenter;
                case "right": return Com.wdAlignRight;
                case "justify": return Com.wdAlignJustify;
                default: return Com.wdAlignLeft;
            }
        }

        // Word highlight colour index for a colour name; yellow when the name is unknown.
        public static int HighlightCode(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "black": return 1;
                case "blue": return 2;
                case "turquoise": return 3;
                case "brightgreen": return 4;
                case "pink": return 5;
                case "red": return 6;
                case "yellow": return Com.wdYellow;
                case "darkblue": return 9;
                case "teal": return 10;
                case "green": return 11;
                case "violet": return 12;
                case "darkred": return 13;
                case "darkyellow": return 14;
                case "gray50": return 15;
                case "gray25": return 16;
                default: return Com.wdYellow;
            }
        }

        public static int UnderlineCode(string s)
        {
            // Null is treated as "single", and any unknown name also gives single.
            switch ((s ?? "single").ToLowerInvariant())
            {
                case "words": return Com.wdUnderlineWords;
                case "double": return Com.wdUnderlineDouble;
                case "dotted": return Com.wdUnderlineDotted;
                case "thick": return Com.wdUnderlineThick;
                case "dash": return Com.wdUnderlineDash;
                case "wave": return Com.wdUnderlineWavy;
                default: return Com.wdUnderlineSingle;
            }
        }

        /// <summary>
        /// Expands comma-separated addresses into single cell names after removing dollar signs and
        /// spaces. A range can be given in either corner order and is walked row by row, columns
        /// inside each row. Parts without a colon are upper-cased but not checked.
        /// </summary>
        public static List<string> Cells(string addr)
        {
            List<string> r = new List<string>();
            foreach (string part in (addr ?? "").Replace("$", "").Replace(" ", "").Split(','))
            {
                if (part.Length == 0) continue;
                string[] ends = part.Split(':');
                // A part with more than one colon uses only its first two ends.
                if (ends.Length == 1) { r.Add(ends[0].ToUpperInvariant()); continue; }
                Match m1 = Regex.Match(ends[0], @"^([A-Za-z]+)([0-9]+)$");
                Match m2 = Regex.Match(ends[1], @"^([A-Za-z]+)([0-9]+)$");
                // Ends that are not letters followed by digits, such as whole columns like A:B,
                // skip the whole part without an error.
                if (!m1.Success || !m2.Success) continue;
                int c1 = Chk.ColIndex(m1.Groups[1].Value), c2 = Chk.ColIndex(m2.Groups[1].Value);
                int r1 = int.Parse(m1.Groups[2].Value), r2 = int.Parse(m2.Groups[2].Value);
                for (int row = Math.Min(r1, r2); row <= Math.Max(r1, r2); row++)
                    for (int col = Math.Min(c1, c2); col <= Math.Max(c1, c2); col++)
                    {
                        r.Add(Chk.ColLetters(col) + row);
                        // The 400-cell limit covers all parts together, and reaching it returns at
                        // once, so later parts are ignored.
                        if (r.Count >= 400) return r;
                    }
            }
            return r;
        }
    }

    public static class WordExtra
    {
        /// <summary>
        /// Known types set handled to true and return the rule's result. An unknown type returns
        /// false with handled false, so the caller can tell a failed check from a type this class
        /// does not handle.
        /// </summary>
        public static bool TryRun(object doc, Exercise ex, Dictionary<string, object> c, string type, out string note, out bool handled)
        {
            note = "";
            handled = true;
            // A new rules object is built on every call, even when the type turns out to be
            // unknown.
            WordExtraRules X = new WordExtraRules(doc, ex);
            switch (type)
            {
                case "page_size":
                    return X.PageSize(c, out note);
                case "page_border":
                    return X.PageBorder(c, out note);
                case "no_page_border":
                    return X.NoPageBorder(c, out note);
                case "gutter":
                    return X.Gutter(c, out note);
                case "footer_pagenum":
                    return X.FooterPageNum(c, out note);
                case "header3":
                    return X.Header3(c, out note);
                case "margin_pagenum":
                    return X.MarginPageNum(c, out note);
                case "no_watermark":
                    return X.NoWatermark(out note);
                case "para_border":
                    return X.ParaBorder(c, out note);
                case "hf_text":
                    return X.HfText(c, out note);
                case "empty_header":
                    // The same method checks both cases, with true for the header and false for
                    // the footer.
                    return X.EmptyHF(true, out note);
                case "empty_footer":
                    return X.EmptyHF(false, out note);
                case "para_fx":
                    return X.ParaFx(c, out note);
                case "word_fx":
                    return X.WordFx(c, out note);
                case "word_all_fx":
                    return X.WordAllFx(c, out note);
                case "para_fmt":
                    return X.ParaFmt(c, out note);
                case "para_noborder":
                    return X.ParaNoBorder(c, out note);
                case "para_noshading":
                    return X.ParaNoShading(c, out note);
                case "table_row_align":
                    return X.TableRowAlign(c, out note);
                case "table_align":
                    return X.TableAlign(c, out note);
                case "table_col_shading":
                    return X.TableColShading(c, out note);
                case "table_fx":
                    return X.TableFx(c, out note);
            }
            // Here note stays an empty string.
            handled = false;
            return false;
        }
    }
}
