/*
 * Implements further Word rules, each a public method that reads one aspect of the open document
 * through COM calls and returns a pass flag with a note explaining any failure. Para resolves the
 * paragraph numbers in a rule against the exercise's own paragraph texts. It searches a list of
 * pre-table body paragraphs that Load builds once and caches on the instance. Several checks read
 * the same thing two ways and accept either answer: the three-column header through Word's text
 * and through its WordOpenXML, a word's formatting by counting letters and by Word's Find, and
 * bold or italic through the plain and the Bi font slots. Failures in the harder cases are written
 * to SetupGuard.Log for tracing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EffTest
{
    // Word's field type codes (WdFieldType) that the page number and date checks look for.
    internal enum WdField { DATE = 31, TIME = 32, PAGE = 33 }

    // ---------------- Word checks -----------------------------------------
    internal class WordExtraRules
    {
        object doc;
        Exercise ex;
        List<object> body;       // real body paragraphs (table cell text has greater offsets)
        List<string> texts;      // canonical text of each body paragraph

        public WordExtraRules(object d, Exercise e) { doc = d; ex = e; }

        // --- paragraph lookup ---
        void Load()
        {
            // Built once. texts[i] always holds the canonical text of body[i], so the two lists
            // stay index-aligned.
            if (body != null) return;
            body = new List<object>();
            texts = new List<string>();
            // body paragraphs must exclude table cells: cell ranges have offsets >= tables start
            int tableEnd = int.MaxValue;
            try
            {
                // Only the first table's start is taken, and the loop below stops at the first
                // paragraph starting there. Every paragraph from the first table onward, including
                // body text after it, is therefore left out. With no tables, or a failed read, the
                // limit stays at int.MaxValue and all paragraphs are kept.
                if (Com.I(Com.Get(Com.Get(doc, "Tables"), "Count")) > 0)
                    tableEnd = Com.I(Com.Get(Com.Get(Com.Call(Com.Get(doc, "Tables"), "Item", 1), "Range"), "Start"));
            }
            catch { }
            object paras = Com.Get(doc, "Paragraphs");
            int n = Com.I(Com.Get(paras, "Count"));
            for (int i = 1; i <= n; i++)
            {
                object p = Com.Call(paras, "Item", i);
                object rg = Com.Get(p, "Range");
                if (Com.I(Com.Get(rg, "Start")) >= tableEnd) break;
                body.Add(p);
                texts.Add(CheckHelpers.Canon(Chk.Norm(Convert.ToString(Com.Get(rg, "Text")))));
            }
        }

        object Para(int n)   // 1-based paragraph number in the exercise
        {
            Load();
            if (n < 1 || n > ex.Paragraphs.Count) throw new Exception("paragraph " + n + " is not in this exercise");
            // This is the same three-step lookup as WordChecker.FindPara (exact text, then the
            // first 40 characters, then position), but both sides pass through Canon before
            // comparing.
            string want = CheckHelpers.Canon(Chk.Norm(ex.Paragraphs[n - 1]));
            string head = want.Length > 40 ? want.Substring(0, 40) : want;
            for (int i = 0; i < body.Count; i++) if (texts[i] == want) return body[i];
            for (int i = 0; i < body.Count; i++)
                if (texts[i].Length >= head.Length && texts[i].StartsWith(head)) return body[i];
            if (n - 1 < body.Count) return body[n - 1];
            throw new Exception("paragraph " + n + " not found");
        }

        // the text of a paragraph, excluding the mark
        object TextRange(object para)
        {
            object pr = Com.Get(para, "Range");
            int s = Com.I(Com.Get(pr, "Start")), en = Com.I(Com.Get(pr, "End"));
            // Math.Max stops the end from falling before the start when the range is empty.
            return Com.Call(doc, "Range", s, Math.Max(s, en - 1));
        }

        // a range with its final mark removed
        object Trim(object r)
        {
            int s = Com.I(Com.Get(r, "Start")), e = Com.I(Com.Get(r, "End"));
            // Unlike WordChecker.TrimRange, this builds a new document range directly, with no
            // Duplicate attempt.
            return Com.Call(doc, "Range", s, Math.Max(s, e - 1));
        }

        // --- page ---
        object Section1() { return Com.Call(Com.Get(doc, "Sections"), "Item", 1); }

        public bool PageSize(Dictionary<string, object> c, out string note)
        {
            note = ""; object ps = Com.Get(doc, "PageSetup");
            double w = Com.D(Com.Get(ps, "PageWidth")), h = Com.D(Com.Get(ps, "PageHeight"));
            double ew = J.N(c, "width", 612), eh = J.N(c, "height", 792);
            // Each side may be off by up to 4 points. A rule asking for a width of 595 passes for
            // any page width from 591 to 599.
            bool ok = Math.Abs(w - ew) <= 4 && Math.Abs(h - eh) <= 4;
            note = ok ? "" : "paper size is not correct";
            return ok;
        }

        public bool PageBorder(Dictionary<string, object> c, out string note)
        {
            note = ""; object borders = Com.Get(Section1(), "Borders");
            List<object> sides = J.L(c.ContainsKey("sides") ? c["sides"] : null);
            // An empty sides list means all four sides are required.
            if (sides.Count == 0) sides = new List<object>(new object[] { "top", "bottom", "left", "right" });
            foreach (object sd in sides)
            {
                // SideCode turns a side name into the Borders index. The loop stops at the first
                // side that is missing or differs.
                object b = Com.Call(borders, "Item", CheckHelpers.SideCode(Convert.ToString(sd)));
                object ls = Com.Get(b, "LineStyle");
                if (!CheckHelpers.HasLine(ls)) { note = Convert.ToString(sd) + " border not found"; return false; }
                if (J.Has(c, "style"))
                {
                    // Only "double" is distinguished: it expects style 7, and any other style name
                    // expects 1.
                    int want = J.S(c, "style", "single") == "double" ? 7 : 1;
                    if (Com.I(ls) != want) { note = "wrong border style"; return false; }
                }
                if (J.Has(c, "width"))
                {
                    // The rule's width is bucketed into the code compared with LineWidth. For
                    // example, 0.5 is at or below .6 and expects 4, 1.5 expects 12, and anything
                    // above 5 expects 48.
                    double e = J.N(c, "width", .5); int word = e <= .3 ? 2 : e <= .6 ? 4 : e <= .8 ? 6 : e <= 1.2 ? 8 : e <= 1.7 ? 12 : e <= 2.6 ? 18 : e <= 3.5 ? 24 : e <= 5 ? 36 : 48;
                    if (Com.I(Com.Get(b, "LineWidth")) != word) { note = "wrong border width"; return false; }
                }
                // The colour is checked only when the rule names one.
                if (J.Has(c, "color") && !ColorNames.Is(Com.I(Com.Get(b, "Color")), J.S(c, "color", "any")))
                { note = "wrong border colour"; return false; }
            }
            return true;
        }

        public bool NoPageBorder(Dictionary<string, object> c, out string note)
        {
            note = ""; object borders = Com.Get(Section1(), "Borders");
            // Unlike PageBorder, c may be null here. When no sides are listed, every side must be
            // free of lines.
            List<object> sides = J.L(c != null && c.ContainsKey("sides") ? c["sides"] : null);
            if (sides.Count == 0)
            {
                // -1 to -4 are the same four side indexes that ParaBorder names top, left, bottom
                // and right.
                foreach (int w in new int[] { -1, -2, -3, -4 })
                    if (CheckHelpers.HasLine(Com.Get(Com.Call(borders, "Item", w), "LineStyle")))
                    { note = "page border is still there"; return false; }
                return true;
            }
            List<int> removed = new List<int>();
            foreach (object sd in sides)
            {
                int w = CheckHelpers.SideCode(Convert.ToString(sd)); removed.Add(w);
                if (CheckHelpers.HasLine(Com.Get(Com.Call(borders, "Item", w), "LineStyle")))
                { note = Convert.ToString(sd) + " border is still there"; return false; }
            }
            // With keep in effect, every side not named in sides must still have its line.
            // Removing all borders therefore fails a rule that asked to remove only the top.
            if (J.B(c, "keep", true))
                foreach (int w in new int[] { -1, -2, -3, -4 })
                    if (!removed.Contains(w) && !CheckHelpers.HasLine(Com.Get(Com.Call(borders, "Item", w), "LineStyle")))
                    { note = "only the asked border sides must be removed"; return false; }
            return true;
        }

        public bool Gutter(Dictionary<string, object> c, out string note)
        {
            note = ""; object ps = Com.Get(doc, "PageSetup");
            // Gutter size and position are checked separately so the note says which one failed;
            // the size tolerance is 1.5 points.
            double g = Com.D(Com.Get(ps, "Gutter")); int pos = Com.I(Com.Get(ps, "GutterPos"));
            double want = J.N(c, "value", 72); string p = J.S(c, "pos", "left").ToLowerInvariant();
            // "top" maps to 1, "right" to 2, and anything else, including "left", to 0.
            int code = p == "top" ? 1 : (p == "right" ? 2 : 0);
            if (Math.Abs(g - want) > 1.5) { note = "gutter size is not correct"; return false; }
            if (pos != code) { note = "gutter position is not correct"; return false; }
            return true;
        }

        // --- header & footer ---
        object HfPart(bool header) { return Com.Call(Com.Get(Section1(), header ? "Headers" : "Footers"), "Item", 1); }

        // every field of the given types in a range, in order
        List<object> FieldsOf(object rng, params int[] types)
        {
            List<object> r = new List<object>();
            object fs = Com.Get(rng, "Fields");
            int n = Com.I(Com.Get(fs, "Count"));
            for (int i = 1; i <= n; i++)
            {
                object f = Com.Call(fs, "Item", i);
                int t = Com.I(Com.Get(f, "Type"));
                // Several types can be asked for at once. FieldsOf(rng, DATE, TIME) returns date
                // and time fields together, in their order in the range.
                if (Array.IndexOf(types, t) >= 0) r.Add(f);
            }
            return r;
        }

        // how many tabs sit between the start of the header and this field
        int TabsBefore(object rng, object field)
        {
            try
            {
                // A duplicate of the story range is narrowed to run from the story's start to the
                // start of the field code, and its tabs are counted: 0 means the first column and
                // 1 the second. Any COM failure returns -1, which callers treat as unknown.
                object d = Com.Get(rng, "Duplicate");
                int s = Com.I(Com.Get(rng, "Start"));
                int fs = Com.I(Com.Get(Com.Get(field, "Code"), "Start"));
                Com.Call(d, "SetRange", s, fs);
                string t = Convert.ToString(Com.Get(d, "Text")) ?? "";
                int n = 0; foreach (char ch in t) if (ch == '\t') n++;
                return n;
            }
            catch { return -1; }
        }

        public bool FooterPageNum(Dictionary<string, object> c, out string note)
        {
            note = ""; object part = HfPart(false);
            object rng = Com.Get(part, "Range");
            List<object> fields = FieldsOf(rng, (int)WdField.PAGE);
            if (fields.Count == 0) { note = "automatic page number not found in the footer"; return false; }
            // The field's Result range is used for size and alignment, so formatting applied to
            // the number itself is what counts.
            object res = Com.Get(fields[0], "Result");
            if (J.Has(c, "size"))
            {
                // the size is read from the field result and from the whole footer;
                // either one may match
                double want = J.N(c, "size", 11), got = double.NaN, got2 = double.NaN;
                try { got = Com.D(Com.Get(Com.Get(res, "Font"), "Size")); } catch { }
                try { got2 = Com.D(Com.Get(Com.Get(rng, "Font"), "Size")); } catch { }
                // A NaN reading never compares as close, so a failed read counts as a mismatch,
                // and only a reading that actually matches can pass.
                if (!(Math.Abs(got - want) < .01) && !(Math.Abs(got2 - want) < .01))
                { note = "page number font size is not correct"; return false; }
            }
            if (J.Has(c, "align"))
            {
                int a = Com.I(Com.Get(Com.Get(res, "ParagraphFormat"), "Alignment"));
                if (a != CheckHelpers.AlignCode(J.S(c, "align", "left"))) { note = "page number alignment is not correct"; return false; }
            }
            if (J.Has(c, "start"))
            {
                // PageNumbers belongs to the footer part. The rule passes only when numbering
                // restarts and begins at the asked number, so a start of 1 without a restart still
                // fails.
                object pn = Com.Get(part, "PageNumbers");
                bool restart = Convert.ToBoolean(Com.Get(pn, "RestartNumberingAtSection"));
                int st = Com.I(Com.Get(pn, "StartingNumber"));
                if (!restart || st != (int)J.N(c, "start", 1)) { note = "page numbering does not start at " + (int)J.N(c, "start", 1); return false; }
            }
            return true;
        }

        // header/footer text without the marks Word pads it out with
        static string CleanHf(string t)
        {
            if (t == null) return "";
            StringBuilder sb = new StringBuilder();
            // Characters are dropped rather than replaced, so "a" followed by a zero-width space
            // and "b" becomes "ab". The non-breaking space is kept, turned into a plain space.
            foreach (char ch in t)
            {
                if (ch == '\r' || ch == '\x0007' || ch == '\n' || ch == '\x000B' ||
                    ch == '\x0013' || ch == '\x0014' || ch == '\x0015' ||   // field braces
                    ch == '\u200B' || ch == '\u200E' || ch == '\u200F' ||
                    ch == '\uFEFF') continue;                               // zero width, direction marks, BOMs
                if (ch == '\u00A0') sb.Append(' ');                         // a non breaking space is a plain space
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        // runs of whitespace collapse to one space before comparing
        static string SqueezeSpaces(string t)
        {
            // Null gives "". Tabs are whitespace too, so columns must be split before this runs,
            // as Header3Com does.
            return System.Text.RegularExpressions.Regex.Replace(t ?? "", @"\s+", " ").Trim();
        }

        // what a field in a header/footer actually shows
        string FieldResult(object f)
        {
            // Any COM failure gives "", which never equals a non-empty column text in the callers'
            // comparisons.
            try { return SqueezeSpaces(CleanHf(Convert.ToString(Com.Get(Com.Get(f, "Result"), "Text")))); }
            catch { return ""; }
        }

        // a three column header: the asked text on the left, the page number in
        // the centre column, the date in the right one
        public bool Header3(Dictionary<string, object> c, out string note)
        {
            // two ways of reading the same header: through Word itself, and through
            // the XML Word writes out. The header passes if either one accepts it.
            bool byText = false; string noteText = "", noteXml = "";
            // Each reading runs in its own try, so an exception in one still lets the other
            // decide. When both fail, their diagnostics are joined into the note.
            try { byText = Header3Com(c, out noteText); }
            catch (Exception ex) { noteText = "text check error: " + ex.Message; }
            if (byText) { note = ""; return true; }
            try
            {
                if (Header3Xml(c, out noteXml)) { note = ""; return true; }
            }
            catch (Exception ex) { noteXml = "xml check error: " + ex.Message; }
            note = noteText + "  ||  " + noteXml;
            return false;
        }

        // the header, read from the wordprocessingML Word writes out
        bool Header3Xml(Dictionary<string, object> c, out string note)
        {
            note = "";
            object part = HfPart(true);
            object rng = Com.Get(part, "Range");
            string xml = Convert.ToString(Com.Get(rng, "WordOpenXML")) ?? "";
            // Each parsed paragraph exposes a column count and three-slot Text, Page and Date
            // arrays, read here by column index.
            List<Hdr3Para> paras = Hdr3Xml.Parse(xml);
            string seen = "xml paragraphs: " + paras.Count;
            foreach (Hdr3Para hp in paras)
            {
                // seen builds up a dump of every parsed paragraph, so a failure note shows what
                // the XML held.
                seen += " [cols=" + hp.Cols + " text=" + SqueezeSpaces(CleanHf(hp.Text[0])) + " | " + SqueezeSpaces(CleanHf(hp.Text[1])) + " | " + SqueezeSpaces(CleanHf(hp.Text[2])) + " page=" + hp.Page[0] + "/" + hp.Page[1] + "/" + hp.Page[2] + " date=" + hp.Date[0] + "/" + hp.Date[1] + "/" + hp.Date[2] + "]";
                if (hp.Cols < 3) continue;
                string left = SqueezeSpaces(CleanHf(hp.Text[0]));
                string right = SqueezeSpaces(CleanHf(hp.Text[2]));

                // the left column is checked against the exercise, exactly like a
                // normal header
                bool leftOk = Chk.ContainsAny(left, c, "left", CaseOn);
                bool pageCentre = hp.Page[1];
                // The date may be a date in the third slot or typed text there that DateLike
                // accepts. The page number must be in the second slot's Page flag; typed digits do
                // not count.
                bool dateRight = hp.Date[2] || DateLike.IsMatch(right);
                if (leftOk && pageCentre && dateRight) return true;
            }
            note = seen;
            return false;
        }

        // same question, asked the COM way
        bool Header3Com(Dictionary<string, object> c, out string note)
        {
            note = "";
            object part = HfPart(true);
            object rng = Com.Get(part, "Range");
            string t = CleanHf(Convert.ToString(Com.Get(rng, "Text")) ?? "");
            // Any control character below 0x20, apart from 0x09 to 0x0D, becomes a tab, so it
            // splits columns just like a typed tab.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"[\x00-\x08\x0E-\x1F]", "\t");
            string[] cols = t.Split('\t');
            string seen = " [header text: " + t.Replace("\t", " | ") + "]";
            // Fewer than two separators means fewer than three columns. Extra separators give
            // extra columns, and only the first three are read.
            if (cols.Length < 3) { note = "header is not a three column header" + seen; return false; }

            string left = SqueezeSpaces(cols[0]);
            if (!Chk.ContainsAny(left, c, "left", CaseOn))
            { note = "left column text is not correct" + seen; return false; }

            // the text between the two tabs, and after the second one - literal
            // fallback if the columns were filled by typing instead of fields
            string mid = SqueezeSpaces(cols[1]);
            string rgt = SqueezeSpaces(cols[2]);

            bool pageInMid = false, dateInRight = false;
            List<object> pageFields = FieldsOf(rng, (int)WdField.PAGE);
            List<object> dateFields = FieldsOf(rng, (int)WdField.DATE, (int)WdField.TIME);
            string pd = "page fields: " + pageFields.Count, dd = "date fields: " + dateFields.Count;
            foreach (object f in pageFields)
            {
                int tabs = TabsBefore(rng, f);
                pd += ", tabs before=" + tabs;
                // A page field counts as centred when exactly one tab comes before it. When tabs
                // cannot be counted, a non-empty middle column is enough. Otherwise the middle
                // column must equal the field's displayed result, such as "3".
                if (tabs == 1 || (tabs < 0 && mid.Length > 0)) pageInMid = true;
                else if (mid.Length > 0 && mid == FieldResult(f)) pageInMid = true;
            }
            foreach (object f in dateFields)
            {
                int tabs = TabsBefore(rng, f);
                dd += ", tabs before=" + tabs;
                // The same test is applied for the right column, with two tabs before the field.
                if (tabs == 2 || (tabs < 0 && rgt.Length > 0)) dateInRight = true;
                else if (rgt.Length > 0 && rgt == FieldResult(f)) dateInRight = true;
            }
            // a date typed out instead of a date field still counts
            if (!dateInRight && DateLike.IsMatch(rgt)) dateInRight = true;
            // As a last resort, a date-like string anywhere in the header passes, but only
            // alongside a centred page number and a non-empty third column.
            if (!dateInRight && DateLike.IsMatch(SqueezeSpaces(t)))
                dateInRight = pageInMid && cols.Length >= 3 && rgt.Length > 0;

            if (!pageInMid) { note = "automatic page number is not in the centre column (" + pd + ")" + seen; return false; }
            if (!dateInRight) { note = "date is not in the right column (" + dd + ")" + seen; return false; }
            return true;
        }

        // a page number in the margin is a floating shape or text box in the
        // header or footer rather than a field in the flow
        bool ShapeHasPage(object sh, int depth)
        {
            try
            {
                // Type 6 is handled as a group and searched up to three levels deep. At depth 3 a
                // group is not opened, and only its own text frame is tried.
                if (Com.I(Com.Get(sh, "Type")) == 6 && depth < 3)
                {
                    // group: look inside
                    object items = Com.Get(sh, "GroupItems"); int n = Com.I(Com.Get(items, "Count"));
                    for (int j = 1; j <= n; j++) if (ShapeHasPage(Com.Call(items, "Item", j), depth + 1)) return true;
                    return false;
                }
            }
            catch { }
            try
            {
                // A shape without a readable text frame throws here and counts as having no page
                // number.
                object tr = Com.Get(Com.Get(sh, "TextFrame"), "TextRange");
                if (FieldsOf(tr, (int)WdField.PAGE).Count > 0) return true;
            }
            catch { }
            return false;
        }

        public bool MarginPageNum(Dictionary<string, object> c, out string note)
        {
            // Any side other than "right" means left.
            note = ""; bool wantLeft = J.S(c, "side", "left").ToLowerInvariant() != "right";
            object ps = Com.Get(doc, "PageSetup");
            double pw = Com.D(Com.Get(ps, "PageWidth")), lm = Com.D(Com.Get(ps, "LeftMargin"));
            bool found = false;
            // The header is searched before the footer. The first page-number shape on the wanted
            // side passes; one on the other side only sets found, and the search continues.
            foreach (bool hp in new bool[] { true, false })
            {
                object shapes = Com.Get(HfPart(hp), "Shapes");
                int n = Com.I(Com.Get(shapes, "Count"));
                for (int i = 1; i <= n; i++)
                {
                    object sh = Com.Call(shapes, "Item", i);
                    string nm = Convert.ToString(Com.Get(sh, "Name")) ?? "";
                    // Watermark shapes are skipped even if they hold a PAGE field.
                    if (nm.IndexOf("WaterMark", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!ShapeHasPage(sh, 0)) continue;
                    found = true;
                    double l = Com.D(Com.Get(sh, "Left"));
                    double w = Com.D(Com.Get(sh, "Width"));
                    bool inLeft;
                    if (l <= -999990)
                    {
                        // Word's sentinel values for aligned shapes:
                        // -999998 "left" and -999994 "inside" sit on the left side,
                        // -999995 "center" has no side
                        if (Math.Abs(l + 999995) < 1.5) continue;   // centred: unknown side, do not guess
                        inLeft = Math.Abs(l + 999998) < 1.5 || Math.Abs(l + 999994) < 1.5;
                    }
                    else
                    {
                        // Left is measured from RelativeHorizontalPosition
                        // 0 = margin, 1 = page edge, 2 = column, 3 = character
                        int rel = 1; try { rel = Com.I(Com.Get(sh, "RelativeHorizontalPosition")); } catch { }
                        // Positions relative to the margin or column add the left margin to give a
                        // page coordinate; others use Left as it is. For example, on a 612-point
                        // page with a 72-point margin, a 30-point box at Left 10 from the margin
                        // gives x = 82 and a centre of 97. That is left of 306, so the box is on
                        // the left.
                        double x = (rel == 0 || rel == 2) ? lm + l : l;
                        inLeft = x + w / 2 < pw / 2;
                    }
                    if (inLeft == wantLeft) return true;
                }
            }
            // text boxes that do not show up in the Shapes collection are read
            // from the story XML instead
            foreach (bool hp in new bool[] { true, false })
            {
                try
                {
                    object hfr = Com.Get(HfPart(hp), "Range");
                    string xml = Convert.ToString(Com.Get(hfr, "WordOpenXML")) ?? "";
                    // Both markers are plain substring tests on the whole story XML, and the first
                    // positionH block then decides the side.
                    if (xml.IndexOf("txbxContent", StringComparison.Ordinal) < 0) continue;
                    if (xml.IndexOf("PAGE", StringComparison.Ordinal) < 0) continue;
                    System.Text.RegularExpressions.Match mp = System.Text.RegularExpressions.Regex.Match(xml, @"<wp:positionH[^>]*>(.*?)</wp:positionH>", System.Text.RegularExpressions.RegexOptions.Singleline);
                    if (!mp.Success) continue;
                    string ph = mp.Groups[1].Value;
                    // <wp:align> names the side the box is aligned to; <wp:posOffset> is
                    // the offset itself, in EMU
                    bool ins;
                    System.Text.RegularExpressions.Match ma = System.Text.RegularExpressions.Regex.Match(ph, @"<wp:align>([a-z]+)</wp:align>");
                    System.Text.RegularExpressions.Match mo = System.Text.RegularExpressions.Regex.Match(ph, @"<wp:posOffset>(-?\d+)</wp:posOffset>");
                    if (ma.Success)
                    {
                        ins = (ma.Groups[1].Value == "left" || ma.Groups[1].Value == "inside");
                    }
                    else if (mo.Success)
                    {
                        // 12700 EMU make one point, so an offset of 6350000 becomes 500 points,
                        // right of centre on a 612-point page. The offset is compared as it
                        // stands, without the margin added on the shape path.
                        double x = double.Parse(mo.Groups[1].Value) / 12700.0;
                        ins = x < pw / 2;
                    }
                    else continue;
                    found = true;
                    if (ins == wantLeft) return true;
                }
                catch { }
            }
            // found separates "present but on the wrong side" from "not present at all" in the
            // note.
            note = found ? "page number is not in the " + (wantLeft ? "left" : "right") + " margin" : "page number is not inserted in the page margin";
            return false;
        }

        public bool NoWatermark(out string note)
        {
            // Only the first section's first header entry is scanned, and shapes are matched by
            // name as the watermark rule does.
            note = ""; object shapes = Com.Get(Com.Call(Com.Get(Section1(), "Headers"), "Item", 1), "Shapes");
            int n = Com.I(Com.Get(shapes, "Count"));
            for (int i = 1; i <= n; i++)
            {
                object sh = Com.Call(shapes, "Item", i);
                string nm = Convert.ToString(Com.Get(sh, "Name"));
                if (nm.IndexOf("WaterMark", StringComparison.OrdinalIgnoreCase) >= 0)
                { note = "watermark is still there"; return false; }
            }
            return true;
        }

        // whether a side has a line, read from the paragraph's borders and then
        // from the borders of its range's paragraph format
        bool SideHasLine(object para, int side)
        {
            // There are two readings, each in its own try: the paragraph's own Borders, then the
            // Borders of its range's paragraph format. A COM error in either one just moves on.
            try { if (CheckHelpers.HasLine(Com.Get(Com.Call(Com.Get(para, "Borders"), "Item", side), "LineStyle"))) return true; }
            catch { }
            try { if (CheckHelpers.HasLine(Com.Get(Com.Call(Com.Get(Com.Get(Com.Get(para, "Range"), "ParagraphFormat"), "Borders"), "Item", side), "LineStyle"))) return true; }
            catch { }
            return false;
        }
        bool XmlSideHasLine(string pbdr, string name)
        {
            if (pbdr == null) return false;
            // The side element is matched by name at a word boundary and its w:val is read. "none"
            // and "nil" mean no line; any other value, such as "single", is a line. Null XML
            // counts as no line.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(pbdr, @"<w:" + name + @"\b[^>]*w:val=""([A-Za-z]+)""");
            if (!m.Success) return false;
            string v = m.Groups[1].Value.ToLowerInvariant();
            return v != "none" && v != "nil";
        }

        // the <w:pBdr> part of the paragraph's body XML: "" when there is none,
        // null when it cannot be read
        string ParaBorderXml(object para)
        {
            try
            {
                string xml = Convert.ToString(Com.Get(Com.Get(para, "Range"), "WordOpenXML")) ?? "";
                // Only the text after <w:body> is searched, so borders defined in the package's
                // earlier parts are ignored.
                int bodyAt = xml.IndexOf("<w:body>", StringComparison.Ordinal);
                if (bodyAt < 0) return null;
                xml = xml.Substring(bodyAt);
                int at = xml.IndexOf("<w:pBdr>", StringComparison.Ordinal);
                if (at < 0) return "";
                int end = xml.IndexOf("</w:pBdr>", at, StringComparison.Ordinal);
                // An opening tag without a closing one is treated as unreadable.
                return end < 0 ? null : xml.Substring(at, end - at);
            }
            catch { return null; }
        }

        public bool ParaBorder(Dictionary<string, object> c, out string note)
        {
            note = ""; List<int> paras = CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null, (int)J.N(c, "para", 1));
            foreach (int n in paras)
            {
                object p = Para(n);
                // each border is checked on its own; a side Word reports as blank
                // is read from the XML instead
                string[] names = new string[] { "top", "left", "bottom", "right" };
                int[] sides = new int[] { -1, -2, -3, -4 };
                bool[] have = new bool[4]; bool looked = false; string xml = null;
                for (int s = 0; s < 4; s++)
                {
                    have[s] = SideHasLine(p, sides[s]);
                    if (!have[s])
                    {
                        // The XML is fetched at most once per paragraph, and only if some side
                        // fails the COM reading.
                        if (!looked) { xml = ParaBorderXml(p); looked = true; }
                        have[s] = XmlSideHasLine(xml, names[s]);
                    }
                }
                bool top = have[0], left = have[1], bottom = have[2], right = have[3];
                // every paragraph needs its left and right lines; the top and bottom
                // ones only where the box does not go on into the next paragraph
                if (!left || !right) { note = "paragraph " + n + " has no box border"; return false; }
                // For example, paragraphs 3, 4 and 5 boxed together need a top line only on 3 and
                // a bottom line only on 5, while paragraph 4 needs just its left and right sides.
                if (!top && paras.Contains(n - 1) == false) { note = "paragraph " + n + " has no box border"; return false; }
                if (!bottom && paras.Contains(n + 1) == false) { note = "paragraph " + n + " has no box border"; return false; }
            }
            return true;
        }

        public bool HfText(Dictionary<string, object> c, out string note)
        {
            note = ""; bool header = J.S(c, "part", "header") == "header";
            object part = Com.Call(Com.Get(Section1(), header ? "Headers" : "Footers"), "Item", 1);
            // All spaces are removed from both sides and case is ignored, so a wanted "Page One"
            // matches "pageone" in the part. An empty want passes any non-empty part.
            string t = (Convert.ToString(Com.Get(Com.Get(part, "Range"), "Text")) ?? "").Replace("\r", "").Replace("\x0007", "").Replace(" ", "").ToLowerInvariant();
            string want = J.S(c, "text", "").Replace(" ", "").ToLowerInvariant();
            if (t.Length == 0 || (want.Length > 0 && t.IndexOf(want, StringComparison.Ordinal) < 0))
            { note = (header ? "header" : "footer") + " text is not correct"; return false; }
            return true;
        }

        public bool EmptyHF(bool header, out string note)
        {
            note = ""; object part = Com.Call(Com.Get(Section1(), header ? "Headers" : "Footers"), "Item", 1);
            string t = Convert.ToString(Com.Get(Com.Get(part, "Range"), "Text")) ?? "";
            // Paragraph marks, the \x0007 mark, line feeds and both kinds of space do not count as
            // text. Tabs do count, so a part holding only a tab fails.
            t = t.Replace("\r", "").Replace("\x0007", "").Replace("\n", "").Replace(" ", "").Replace("\u00A0", "");
            if (t.Length > 0) { note = (header ? "header" : "footer") + " text is still there"; return false; }
            return true;
        }

        // --- text effects ---
        public bool Fx(object rng, string prop, object value, out string note)
        {
            // Each prop maps to one reading and a comparison. An unknown prop throws instead of
            // returning false.
            note = ""; object f = Com.Get(rng, "Font"); bool ok;
            switch ((prop ?? "").ToLowerInvariant())
            {
                case "bold": ok = FlagOn(rng, "Bold", value); break;
                case "italic": ok = FlagOn(rng, "Italic", value); break;
                case "strike": ok = FlagOn(rng, "StrikeThrough", value); break;
                case "doublestrike": ok = FlagOn(rng, "DoubleStrikeThrough", value); break;
                case "superscript": ok = FlagOn(rng, "Superscript", value); break;
                case "subscript": ok = FlagOn(rng, "Subscript", value); break;
                // Outline and shadow also pass when the font's Line or TextShadow effect is
                // visible.
                case "outline": ok = FlagOn(rng, "Outline", value) || EffectOn(f, "Line"); break;
                case "shadow": ok = FlagOn(rng, "Shadow", value) || EffectOn(f, "TextShadow"); break;
                case "emboss": ok = FlagOn(rng, "Emboss", value); break;
                case "engrave": ok = FlagOn(rng, "Engrave", value); break;
                case "underline":
                    int u = Com.I(Com.Get(f, "Underline")); string want = Convert.ToString(value ?? "single");
                    // "any" accepts every reading except 0, int.MinValue and 9999999; a named
                    // style must equal its UnderlineCode.
                    ok = want == "any" ? (u != 0 && u != int.MinValue && u != 9999999) : (u == CheckHelpers.UnderlineCode(want));
                    break;
                // Tolerances differ by property: size within 0.06, position and spacing within
                // 0.3, and scaling within 0.5.
                case "size": ok = CheckHelpers.Num(Com.Get(f, "Size"), Convert.ToDouble(value, CultureInfo.InvariantCulture), .06); break;
                case "position": ok = CheckHelpers.Num(Com.Get(f, "Position"), Convert.ToDouble(value, CultureInfo.InvariantCulture), .3); break;
                case "spacing": ok = CheckHelpers.Num(Com.Get(f, "Spacing"), Convert.ToDouble(value, CultureInfo.InvariantCulture), .3); break;
                case "scaling": ok = CheckHelpers.Num(Com.Get(f, "Scaling"), Convert.ToDouble(value, CultureInfo.InvariantCulture), .5); break;
                case "name": ok = string.Equals(Convert.ToString(Com.Get(f, "Name")), Convert.ToString(value), StringComparison.OrdinalIgnoreCase); break;
                case "color": ok = ColorNames.Is(Com.I(Com.Get(f, "Color")), Convert.ToString(value)); break;
                // Highlight is read from the range itself, not from its font.
                case "highlight": ok = Com.I(Com.Get(rng, "HighlightColorIndex")) == CheckHelpers.HighlightCode(Convert.ToString(value)); break;
                default: throw new Exception("unknown effect " + prop);
            }
            if (!ok) note = prop + " is not set correctly";
            return ok;
        }

        // bold and italic may also be set through the complex script slot
        // ("Bi"), so either one is accepted
        bool FlagOn(object rng, string prop, object expected)
        {
            // A non-bool expected value asks for "on". Switching off is judged strictly on the
            // plain property. Switching on tries the plain flag, then the Bi flag, then a
            // letter-by-letter pass.
            bool want = !(expected is bool) || (bool)expected;
            if (!want) return FlagOne(rng, prop, false);   // asked to be switched OFF
            if (FlagOne(rng, prop, true)) return true;
            if (prop == "Bold" || prop == "Italic")
            {
                if (FlagOne(rng, prop + "Bi", true)) return true;
                // character by character, each one may carry the flag in either slot
                try
                {
                    int s0 = Com.I(Com.Get(rng, "Start")), e0 = Com.I(Com.Get(rng, "End"));
                    // The per-letter pass runs only for 1 to 150 characters, and every character
                    // must carry the flag in one slot or the other. For example, "ab" with Bold on
                    // a and BoldBi on b passes.
                    if (e0 - s0 > 0 && e0 - s0 <= 150)
                    {
                        bool every = true;
                        for (int i = s0; i < e0 && every; i++)
                        {
                            object one = Com.Call(doc, "Range", i, i + 1);
                            object o1 = Com.Get(one, "Font");
                            bool s1 = Chk.Tri(Com.Get(o1, prop), false) == true;
                            bool b1 = false; try { b1 = Chk.Tri(Com.Get(o1, prop + "Bi"), false) == true; } catch { }
                            if (!s1 && !b1) every = false;
                        }
                        if (every) return true;
                    }
                }
                catch { }
            }
            // Reached only when every route has failed.
            DiagLog(rng, prop);
            return false;
        }

        bool FlagOne(object rng, string prop, bool want)
        {
            bool? v = null;
            try { v = Chk.Tri(Com.Get(Com.Get(rng, "Font"), prop), false); }
            catch { return false; }
            // A definite value decides at once. Null, for an unset or mixed range, makes every
            // character be read on its own, and each must match; a range over 150 characters then
            // fails. A COM error on the whole-range read fails at once.
            if (v != null) return v.Value == want;
            int a = Com.I(Com.Get(rng, "Start")), b = Com.I(Com.Get(rng, "End"));
            if (b - a <= 0 || b - a > 150) return false;
            for (int i = a; i < b; i++)
            {
                object one = Com.Call(doc, "Range", i, i + 1);
                bool? one1 = Chk.Tri(Com.Get(Com.Get(one, "Font"), prop), false);
                if (one1 == null || one1.Value != want) return false;
            }
            return true;
        }

        // What Word is seeing, logged when a bold or italic check fails, so that
        // the reason can be traced rather than guessed at.
        void DiagLog(object rng, string prop)
        {
            try
            {
                // Only bold and italic are logged, and only the first 12 characters, each with its
                // code point and both slot values.
                if (prop != "Bold" && prop != "Italic") return;
                int a = Com.I(Com.Get(rng, "Start")), b = Com.I(Com.Get(rng, "End"));
                System.Text.StringBuilder sb = new System.Text.StringBuilder("check " + prop + " failed, range " + a + "-" + b + ":");
                for (int i = a; i < b && i < a + 12; i++)
                {
                    object o = Com.Get(Com.Call(doc, "Range", i, i + 1), "Font");
                    object t = Com.Get(Com.Call(doc, "Range", i, i + 1), "Text");
                    string va = "?", vb = "?";
                    try { va = Convert.ToString(Com.Get(o, prop)); } catch { }
                    try { vb = Convert.ToString(Com.Get(o, prop + "Bi")); } catch { }
                    sb.Append(" [U+" + ((int)Convert.ToString(t)[0]).ToString("X4") + " " + prop + "=" + va + " " + prop + "Bi=" + vb + "]");
                }
                SetupGuard.Log(sb.ToString());
            }
            catch { }
        }

        static bool EffectOn(object font, string member)
        {
            // The effect counts as on when Visible reads -1 or 1. Any other value, or a member
            // that cannot be read, counts as off.
            try { int v = Com.I(Com.Get(Com.Get(font, member), "Visible")); return v == -1 || v == 1; }
            catch { return false; }
        }

        // every asked property has to be in place on every piece of the range,
        // not just one of them
        bool PropsOk(object rng, List<object> props, out string note)
        {
            note = "";
            // Each property is checked on every piece SplitReph returns. The first failing piece
            // and property end the check with Fx's note.
            foreach (object run in SplitReph(rng))
                foreach (object pp in props)
                {
                    Dictionary<string, object> one = J.D(pp);
                    if (!Fx(run, J.S(one, "prop", "bold"), one.ContainsKey("value") ? one["value"] : true, out note))
                        return false;
                }
            return true;
        }

        // where case matters, the "Z" characters are left out and the runs
        // between them are checked one by one
        List<object> SplitReph(object rng)
        {
            // Starts with the whole range, which is returned unchanged when case does not matter,
            // when the text has no Z, or on any COM error.
            List<object> outp = new List<object>();
            outp.Add(rng);
            if (!CaseOn) return outp;
            try
            {
                string txt = Convert.ToString(Com.Get(rng, "Text")) ?? "";
                if (txt.IndexOf('Z') < 0) return outp;
                int s = Com.I(Com.Get(rng, "Start"));
                List<object> pieces = new List<object>();
                int run = 0;
                while (run < txt.Length)
                {
                    // For example, the text "abZcd" starting at 100 gives ranges 100 to 102 and
                    // 103 to 105. Text made only of Z gives no pieces, so the whole range is used.
                    if (txt[run] == 'Z') { run++; continue; }
                    int q = run;
                    while (q < txt.Length && txt[q] != 'Z') q++;
                    pieces.Add(Com.Call(doc, "Range", s + run, s + q));
                    run = q;
                }
                return pieces.Count > 0 ? pieces : outp;
            }
            catch { return outp; }
        }

        public bool ParaFx(Dictionary<string, object> c, out string note)
        {
            note = "";
            List<int> paras = CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null, (int)J.N(c, "para", 1));
            foreach (int n in paras)
            {
                string err;
                // Each paragraph's text, without its mark, is checked, and the failure note is
                // prefixed with the paragraph number.
                object rg = TextRange(Para(n));
                if (!Fx(rg, J.S(c, "prop", "bold"), c.ContainsKey("value") ? c["value"] : true, out err))
                { note = "paragraph " + n + ": " + err; return false; }
            }
            return true;
        }

        // find a word by how many letters into the paragraph it stands, then make
        // sure the range that comes back really is that word before trusting it
        object LocateWord(int s, int at, string word)
        {
            object r = Com.Call(doc, "Range", s + at, s + at + word.Length);
            string got = CheckHelpers.Canon(Convert.ToString(Com.Get(r, "Text")));
            if (got == word) return r;
            // the offset may land a few letters off the word: search around it
            for (int off = 1; off <= 15; off++)
                foreach (int d in new int[] { -1, 1 })
                {
                    // The search tries at-1, then at+1, then at-2 and so on, up to 15 each way,
                    // and stops at the first range whose canonical text equals word. Positions
                    // below zero are skipped.
                    int pos = s + at + d * off; if (pos < 0) continue;
                    object rr = Com.Call(doc, "Range", pos, pos + word.Length);
                    if (CheckHelpers.Canon(Convert.ToString(Com.Get(rr, "Text"))) == word) return rr;
                }
            SetupGuard.Log("word range mismatch: wanted " + word.Length + " letters, Word gave '" + got + "'");
            // After logging, the first range is returned anyway and checked as it is.
            return r;
        }

        // Hindi exercises and DevLys fonts are case-sensitive: a capital is a
        // different letter there
        bool CaseOn
        {
            get
            {
                return ex.Language == "Hindi" ||
                    (ex.FontName ?? "").IndexOf("DevLys", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        // every place a word occurs in a paragraph - Find is the only forward
        // search, so we keep going from where the last hit ended
        List<object> FindAll(object para, string word, bool caseSensitive, int maxHits)
        {
            List<object> outp = new List<object>();
            object br = Com.Get(para, "Range");
            int pos = Com.I(Com.Get(br, "Start")), end = Com.I(Com.Get(br, "End"));
            int guard = 0;
            // The loop runs for at most maxHits hits and 60 rounds. Each round searches from the
            // end of the previous hit to the paragraph's end.
            while (pos < end && outp.Count < maxHits && guard++ < 60)
            {
                object rest = Com.Call(doc, "Range", pos, end);
                object fn = Com.Get(rest, "Find");
                try { Com.Call(fn, "ClearFormatting"); } catch { }
                Com.Set(fn, "Text", word); Com.Set(fn, "Forward", true);
                Com.Set(fn, "Wrap", 0);   // wdFindStop: do not wander back to the top
                try { Com.Set(fn, "Format", false); } catch { }
                try { Com.Set(fn, "MatchCase", caseSensitive); } catch { }
                try { Com.Set(fn, "MatchWholeWord", false); } catch { }
                try { Com.Set(fn, "MatchWildcards", false); } catch { }
                bool hit = Convert.ToBoolean(Com.Call(fn, "Execute", word));
                if (!hit) break;
                // After a successful Execute, Word moves rest onto the match, so its Start and End
                // give the span of the hit.
                int s0 = Com.I(Com.Get(rest, "Start")), e0 = Com.I(Com.Get(rest, "End"));
                // An empty hit, or one outside the paragraph, ends the loop so it cannot repeat on
                // the same spot.
                if (e0 <= s0 || s0 >= end) break;
                outp.Add(Com.Call(doc, "Range", s0, e0));
                // step past this hit
                pos = e0;
            }
            return outp;
        }

        // find the word by counting letters in the paragraph text, then check
        // each place it occurs
        bool WordViaText(List<int> paras, string word, List<object> props, bool onlyFirst, out int found, out string note)
        {
            note = "";
            found = 0;
            foreach (int n in paras)
            {
                object p = Para(n);
                object rg = Com.Get(p, "Range");
                string all = CheckHelpers.Canon(Convert.ToString(Com.Get(rg, "Text")));
                int s = Com.I(Com.Get(rg, "Start"));
                // Every occurrence is located and checked in turn, advancing past each one, and
                // onlyFirst stops after the first. A paragraph without the word adds nothing to
                // found and does not fail; callers judge found themselves.
                int from = 0;
                while (word.Length > 0)
                {
                    int at = all.IndexOf(word, from, StringComparison.Ordinal);
                    if (at < 0) break;
                    found++;
                    string err;
                    if (!PropsOk(LocateWord(s, at, word), props, out err)) { note = "paragraph " + n + ": " + err; return false; }
                    from = at + word.Length;
                    if (onlyFirst) break;
                }
            }
            return true;
        }

        bool WordViaFind(List<int> paras, string rawWord, List<object> props, bool onlyFirst, out int found, out string note)
        {
            note = "";
            found = 0;
            foreach (int n in paras)
            {
                object p = Para(n);
                // Case sensitivity follows CaseOn. If the raw word is not found, its canonical
                // form is searched for instead.
                List<object> hits = FindAll(p, rawWord, CaseOn, onlyFirst ? 1 : 60);
                if (hits.Count == 0)
                {
                    string device = CheckHelpers.Canon(rawWord);
                    if (device != rawWord) hits = FindAll(p, device, CaseOn, onlyFirst ? 1 : 60);
                }
                foreach (object h in hits)
                {
                    found++;
                    string err;
                    if (!PropsOk(h, props, out err)) { note = "paragraph " + n + ": " + err; return false; }
                    if (onlyFirst) break;
                }
            }
            return true;
        }

        // the whole word has to carry every asked property - not the first match
        // that turns out to be only partly right
        public bool WordFx(Dictionary<string, object> c, out string note)
        {
            note = "";
            List<int> paras = new List<int>();
            paras.Add((int)J.N(c, "para", 1));
            string word = J.S(c, "word", "");
            List<object> props = J.L(c.ContainsKey("props") ? c["props"] : null);
            // Only one paragraph is checked here, while WordAllFx walks a list.
            if (word.Length == 0) { note = "word not found in paragraph " + paras[0]; return false; }

            // one method at a time, each in its own try: a failure in one method
            // must not discard the other's answer
            int found1 = 0, found2 = 0;
            string n1 = "", n2 = "";
            bool ok1 = false, ok2 = false;
            // The letter-count method goes first, with the canonical word. The Find method runs
            // only if the first one failed or found nothing. Passing needs a clean check with at
            // least one hit.
            try { ok1 = WordViaText(paras, CheckHelpers.Canon(word), props, true, out found1, out n1); } catch (Exception e) { n1 = e.Message; }
            if (ok1 && found1 >= 1) return true;
            try { ok2 = WordViaFind(paras, word, props, true, out found2, out n2); } catch (Exception e) { n2 = e.Message; }
            if (ok2 && found2 >= 1) return true;
            // The note says "not found" only when neither method found the word; otherwise the
            // first method's failure reason takes priority.
            note = found1 == 0 && found2 == 0 ? "word not found in paragraph " + paras[0] : (n1.Length > 0 ? n1 : n2);
            SetupGuard.Log("word_fx failed: text-method(found " + found1 + ": " + n1 + ") find-method(found " + found2 + ": " + n2 + ")");
            return false;
        }

        public bool WordAllFx(Dictionary<string, object> c, out string note)
        {
            note = "";
            string word = J.S(c, "word", "");
            List<int> paras = CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null, 1);
            List<object> props = J.L(c.ContainsKey("props") ? c["props"] : null);
            // min sets how many occurrences must be found, and each one found must pass every
            // property. With min 3, two hits fail even if both are formatted correctly.
            int minCount = (int)J.N(c, "min", 1);
            if (word.Length == 0) { note = "word not found"; return false; }

            int found1 = 0, found2 = 0;
            string n1 = "", n2 = "";
            bool ok1 = false, ok2 = false;
            try { ok1 = WordViaText(paras, CheckHelpers.Canon(word), props, false, out found1, out n1); } catch (Exception e) { n1 = e.Message; }
            if (ok1 && found1 >= minCount) return true;
            try { ok2 = WordViaFind(paras, word, props, false, out found2, out n2); } catch (Exception e) { n2 = e.Message; }
            if (ok2 && found2 >= minCount) return true;
            note = n1.Length > 0 ? n1 : (n2.Length > 0 ? n2 : "word not found");
            SetupGuard.Log("word_all_fx failed: text-method(found " + found1 + ", ok=" + ok1 + ": " + n1 + ") find-method(found " + found2 + ", ok=" + ok2 + ": " + n2 + ")");
            return false;
        }

        // --- paragraph formatting ---
        public bool ParaFmt(Dictionary<string, object> c, out string note)
        {
            note = "";
            string p = J.S(c, "prop", "spaceafter").ToLowerInvariant();
            double v = J.N(c, "value", 0);
            // Each paragraph is checked in turn, and the loop stops at the first failure.
            foreach (int n in CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null, (int)J.N(c, "para", 1)))
            {
                object f = Com.Get(Para(n), "Format");
                bool ok;
                switch (p)
                {
                    case "spaceafter": ok = CheckHelpers.Num(Com.Get(f, "SpaceAfter"), v, .6); break;
                    case "spacebefore": ok = CheckHelpers.Num(Com.Get(f, "SpaceBefore"), v, .6); break;
                    case "leftindent": ok = CheckHelpers.Num(Com.Get(f, "LeftIndent"), v, 1.5); break;
                    case "insideindent": ok = CheckHelpers.Num(Com.Get(f, "LeftIndent"), v, 1.5); break; // mirror indents: inside = left on one-sided paper
                    case "rightindent": ok = CheckHelpers.Num(Com.Get(f, "RightIndent"), v, 1.5); break;
                    case "firstline": ok = CheckHelpers.Num(Com.Get(f, "FirstLineIndent"), v, 1.5); break;
                    // Hanging means a negative first-line indent of v together with a left indent
                    // of v: hanging 36 wants -36 and 36.
                    case "hanging": ok = CheckHelpers.Num(Com.Get(f, "FirstLineIndent"), -v, 1.5) && CheckHelpers.Num(Com.Get(f, "LeftIndent"), v, 1.5); break;
                    case "align": ok = Com.I(Com.Get(f, "Alignment")) == CheckHelpers.AlignCode(J.S(c, "text", "left")); break;
                    case "linespacing":
                        int rule = Com.I(Com.Get(f, "LineSpacingRule")); double ls = Com.D(Com.Get(f, "LineSpacing"));
                        // This is the same rule table as WordChecker's para_line_spacing check,
                        // tested in a different order.
                        if (Math.Abs(v - 1.5) < .001) ok = rule == 1 || (rule == 5 && Math.Abs(ls - 18) < .4);
                        else if (Math.Abs(v - 2) < .001) ok = rule == 2 || (rule == 5 && Math.Abs(ls - 24) < .4);
                        else if (Math.Abs(v - 1) < .001) ok = rule == 0;
                        else ok = rule == 5 && Math.Abs(ls - 12 * v) < .4;
                        break;
                    case "shading":
                        string want = J.S(c, "text", "any");
                        // A shade is accepted on the paragraph or, failing that, on its text
                        // without the mark.
                        ok = ColorNames.Is(Com.I(Com.Get(Com.Get(Para(n), "Shading"), "BackgroundPatternColor")), want);
                        // the shade may have been put on the letters instead of the paragraph mark
                        if (!ok) try { ok = ColorNames.Is(Com.I(Com.Get(Com.Get(TextRange(Para(n)), "Shading"), "BackgroundPatternColor")), want); } catch { }
                        break;
                    default: throw new Exception("unknown paragraph property " + p);
                }
                if (!ok) { note = "paragraph " + n + ": " + p + " is not set correctly"; return false; }
            }
            return true;
        }

        public bool ParaNoBorder(Dictionary<string, object> c, out string note)
        {
            note = "";
            foreach (int n in CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null, 1))
            {
                // Uses the paragraph's own Borders only, with none of ParaBorder's XML fallback.
                object b = Com.Get(Para(n), "Borders");
                foreach (int side in new int[] { -1, -2, -3, -4 })
                    if (CheckHelpers.HasLine(Com.Get(Com.Call(b, "Item", side), "LineStyle")))
                    { note = "paragraph " + n + " still has a border"; return false; }
            }
            return true;
        }
        public bool ParaNoShading(Dictionary<string, object> c, out string note)
        {
            note = "";
            foreach (int n in CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null, 1))
            {
                int col = Com.I(Com.Get(Com.Get(Para(n), "Shading"), "BackgroundPatternColor"));
                if (col != -16777216 && col != 16777215)   // automatic or white
                { note = "paragraph " + n + " still has shading"; return false; }
            }
            return true;
        }

        // --- table ---
        object Table() { return Com.Call(Com.Get(doc, "Tables"), "Item", 1); }

        public bool TableRowAlign(Dictionary<string, object> c, out string note)
        {
            note = "";
            object t = Table();
            int cols = Com.I(Com.Get(Com.Get(t, "Columns"), "Count"));
            // Always checks the first table. Every cell across each listed row must have the
            // wanted alignment.
            int want = CheckHelpers.AlignCode(J.S(c, "value", "center"));
            foreach (int r in CheckHelpers.Ints(c.ContainsKey("rows") ? c["rows"] : null, 1))
                for (int cod = 1; cod <= cols; cod++)
                {
                    object cell = Com.Call(t, "Cell", r, cod);
                    int a = Com.I(Com.Get(Com.Get(Com.Get(cell, "Range"), "ParagraphFormat"), "Alignment"));
                    if (a != want) { note = "row " + r + ", column " + cod + ": wrong alignment"; return false; }
                }
            return true;
        }

        public bool TableAlign(Dictionary<string, object> c, out string note)
        {
            note = "";
            // Reads Rows.Alignment, which places the table on the page, rather than the text
            // alignment inside the cells.
            int a = Com.I(Com.Get(Com.Get(Table(), "Rows"), "Alignment"));
            bool ok = a == CheckHelpers.AlignCode(J.S(c, "value", "center"));
            note = ok ? "" : "table is not aligned correctly"; return ok;
        }

        public bool TableColShading(Dictionary<string, object> c, out string note)
        {
            note = "";
            object t = Table();
            int rows = Com.I(Com.Get(Com.Get(t, "Rows"), "Count"));
            foreach (int col in CheckHelpers.Ints(c.ContainsKey("cols") ? c["cols"] : null, 1))
                for (int r = 1; r <= rows; r++)
                {
                    int bg = Com.I(Com.Get(Com.Get(Com.Call(t, "Cell", r, col), "Shading"), "BackgroundPatternColor"));
                    // A negative colour is reported as no shading before the colour test runs.
                    if (bg < 0) { note = "column " + col + ", row " + r + ": no shading"; return false; }
                    if (!ColorNames.Is(bg, J.S(c, "color", "any"))) { note = "column " + col + ", row " + r + ": wrong colour"; return false; }
                }
            return true;
        }

        public bool TableFx(Dictionary<string, object> c, out string note)
        {
            note = "";
            object t = Table();
            int rows = Com.I(Com.Get(Com.Get(t, "Rows"), "Count")), cols = Com.I(Com.Get(Com.Get(t, "Columns"), "Count"));
            // A missing rows or cols key leaves that filter null, which means all rows or all
            // columns.
            List<int> rs = c.ContainsKey("rows") ? CheckHelpers.Ints(c["rows"], 1) : null;
            List<int> cs = c.ContainsKey("cols") ? CheckHelpers.Ints(c["cols"], 1) : null;
            for (int r = 1; r <= rows; r++)
                for (int cod = 1; cod <= cols; cod++)
                {
                    if (rs != null && !rs.Contains(r)) continue;
                    if (cs != null && !cs.Contains(cod)) continue;
                    // Each cell is trimmed of its end mark before Fx, and the note names the first
                    // failing cell.
                    object cell = Trim(Com.Get(Com.Call(t, "Cell", r, cod), "Range"));
                    string err;
                    if (!Fx(cell, J.S(c, "prop", "bold"), c.ContainsKey("value") ? c["value"] : true, out err))
                    { note = "row " + r + ", column " + cod + ": " + err; return false; }
                }
            return true;
        }

        // a date typed out instead of put in by a field code, such as
        // 27-Aug-20, 5 July 2020, July 25 2020, 12/09/2020 or 06.12.20
        static readonly System.Text.RegularExpressions.Regex DateLike =
            new System.Text.RegularExpressions.Regex(
              @"(\d{1,2}\s*[-/.\s]\s*(\d{1,2}|[A-Za-z]{3,9})\s*[-/.,\s]\s*\d{2,4})" +
              @"|([A-Za-z]{3,9}\s+\d{1,2}\s*,?\s*\d{2,4})");
    }
}
