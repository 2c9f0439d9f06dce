/*
 * Grades a learner's word-processing document through late-bound Com calls on a host document
 * object, with one public rule method per kind of task, each returning true or false plus a short
 * note. Body paragraphs are loaded once, lazily, and mapped from the exercise's paragraph numbers
 * by matching canonical text, so a task still finds its paragraph after the learner adds or
 * removes lines. Text ranges are found by searching canonical paragraph text and then correcting
 * the position against the live document. Character checks go through Prop, which tries the object
 * model first, then single characters, then the range's WordprocessingML, and passes any other
 * property name to WordExtraRules.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EffTest
{
    /// <summary>
    /// Its only state is the document, the exercise and the lazily built paragraph cache, so one
    /// instance can run several rules against the same open document.
    /// </summary>
    internal class NewWordRules
    {
        /// <summary>
        /// The host document; every Com call and every new Range is built from it, so all rule
        /// methods read the same live state.
        /// </summary>
        private object doc;
        /// <summary>
        /// Supplies the expected paragraph texts that Para matches against, and is passed on to
        /// WordExtraRules and WordChecker.
        /// </summary>
        private Exercise ex;
        /// <summary>
        /// Null until Load first runs, and Load returns at once after that, so the cache reflects
        /// the document as it was when the first paragraph-based rule ran. Entries line up index
        /// for index with texts.
        /// </summary>
        private List<object> body;     // document paragraphs, header/footer excluded
        private List<string> texts;    // canonical text of each body paragraph
        /// <summary>
        /// Nothing is read from the document here; the paragraph cache is filled on first use.
        /// </summary>
        public NewWordRules(object d, Exercise e) { doc = d; ex = e; }

        // colour kind accepted by the task : white or one of the standard
        // Word highlight colours. The black-background accessibility colour
        // counts as dark yellow because it was how examiners dealt with it
        public static bool ColorNamed(int bgr, string name)
        {
            // A negative value cannot be split into channels, so it never matches any colour name.
            if (bgr < 0) return false;
            // The value is read with red in the low byte, then green, then blue. For 0x008080 this
            // gives r=128, g=128, b=0.
            int r = bgr & 0xff, g = (bgr >> 8) & 0xff, b = (bgr >> 16) & 0xff;
            string n = (name ?? "").ToLowerInvariant();
            // White allows slight off-whites: every channel must be 240 or more.
            if (n == "white") return r >= 240 && g >= 240 && b >= 240;
            if (n == "darkgreen") return ColorNames.Is(bgr, "green");
            // Dark yellow is judged by shape rather than by one exact value: red and green both at
            // least 120 and within 40 of each other, and blue at most 60. The 0x008080 example
            // passes with r=g=128 and b=0.
            if (n == "darkyellow")
                return r >= 120 && g >= 120 && b <= 60 && Math.Abs(r - g) < 40;
            // Every other name, including an empty one, is left to ColorNames.Is.
            return ColorNames.Is(bgr, n);
        }

        // the document's own paragraphs, in order, up to the first table
        private void Load()
        {
            if (body != null) return;
            body = new List<object>();
            texts = new List<string>();
            // Without a table the limit stays at int.MaxValue, and every paragraph is eligible.
            int limit = int.MaxValue;
            try
            {
                // A failure while reading the tables also leaves the limit at int.MaxValue, so a
                // table problem never stops the body from loading.
                if (Com.I(Com.Get(Com.Get(doc, "Tables"), "Count")) > 0)
                    limit = Com.I(Com.Get(Com.Get(Com.Call(Com.Get(doc, "Tables"), "Item", 1),
                        "Range"), "Start"));
            }
            catch { }
            object paras = Com.Get(doc, "Paragraphs");
            // Word collections are one-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1, c = Com.I(Com.Get(paras, "Count")); i <= c; i++)
            {
                object p = Com.Call(paras, "Item", i);
                object r = Com.Get(p, "Range");
                // Paragraphs come in document order, so the first one that starts at or past the
                // table ends the scan. Table cells and anything after the first table are never
                // cached.
                if (Com.I(Com.Get(r, "Start")) >= limit) break;
                // Texts are stored after Chk.Norm and CheckHelpers.Canon, the same treatment Para gives the
                // exercise text, so plain equality can match them.
                string t = CheckHelpers.Canon(Chk.Norm(Convert.ToString(Com.Get(r, "Text"))));
                if (t.Length <= 3) continue;  // section marks and empty paragraphs
                body.Add(p); texts.Add(t);
            }
        }

        // the checker's paragraph number mapped onto the open document
        private object Para(int n)
        {
            // Load runs first so that body and texts are ready.
            Load();
            // The number is checked against the exercise's list, not the document, so a task can
            // ask for a paragraph the learner changed and still reach the positional fallback
            // below.
            if (n < 1 || n > ex.Paragraphs.Count)
                throw new Exception("paragraph " + n + " is not in this exercise");
            // Matching is by canonical text first, and the first cached paragraph with identical
            // text wins wherever it now sits. If exercise paragraph 3 is found at body index 5
            // because the learner inserted two lines, body[5] is returned.
            string t = CheckHelpers.Canon(Chk.Norm(ex.Paragraphs[n - 1]));
            for (int i = 0; i < body.Count; i++)
                if (texts[i] == t) return body[i];
            // When the text no longer matches, the paragraph at the same position is used,
            // provided the document still has that many body paragraphs; otherwise the lookup
            // throws.
            if (n - 1 < body.Count) return body[n - 1];
            throw new Exception("paragraph " + n + " not found");
        }

        // content of a paragraph, without its final mark
        private object TextRange(object para)
        {
            object r = Com.Get(para, "Range");
            // End minus one drops the paragraph mark, and Math.Max keeps the range from turning
            // inside out when Start equals End.
            int s = Com.I(Com.Get(r, "Start")), e = Com.I(Com.Get(r, "End"));
            return Com.Call(doc, "Range", s, Math.Max(s, e - 1));
        }

        /// <summary>
        /// Section one is the only section that the header, footer, page-number, watermark and
        /// page-border rules read.
        /// </summary>
        private object Section1() { return Com.Call(Com.Get(doc, "Sections"), "Item", 1); }

        // first header / first footer of the first section
        private object HfPart(bool header)
        {
            // Index 1 of the Headers or Footers collection is the only part these rules read.
            return Com.Call(Com.Get(Section1(), header ? "Headers" : "Footers"), "Item", 1);
        }

        // range of a word (or character string) inside a paragraph; null when
        // it is not there. Located by the text position, so it stays right
        // whatever else that paragraph also holds
        private object Span(object para, string text)
        {
            object r = Com.Get(para, "Range");
            // The search runs on canonical paragraph text, and the match offset is taken as the
            // offset from the paragraph start in the document; LocateText corrects the cases where
            // the two differ.
            string all = CheckHelpers.Canon(Convert.ToString(Com.Get(r, "Text")));
            // The search is ordinal, so case must match exactly, and only the first occurrence is
            // used.
            int at = all.IndexOf(text, StringComparison.Ordinal);
            // A string that is not found yields null, which Text reports as a changed or deleted
            // sentence.
            if (at < 0) return null;
            int s = Com.I(Com.Get(r, "Start"));
            return LocateText(s, at, text);
        }

        // the exact characters at text position at+s within the document. Word
        // counts differently from .NET over line breaks and balloons, which used
        // to land the range a few characters off and make a word chequer pass on
        // neighbouring letters. A short search around the estimate corrects that
        private object LocateText(int s, int at, string word)
        {
            // The first guess is the paragraph start plus the offset found in the canonical text.
            object r = Com.Call(doc, "Range", s + at, s + at + word.Length);
            string text = CheckHelpers.Canon(Convert.ToString(Com.Get(r, "Text")));
            // The comparison is on canonical text, the same form the offset came from.
            if (text == word) return r;
            // Candidates are tried nearest first and alternate sides, -1, +1, -2, +2 and so on up
            // to 15. When two spots both match, the one closer to the estimate wins, and at equal
            // distance the earlier one.
            for (int d = 1; d <= 15; d++)
                foreach (int sign in new int[] { -1, 1 })
                {
                    int p = s + at + sign * d;
                    // Positions before the document start are skipped rather than passed to Range.
                    if (p < 0) continue;
                    object r2 = Com.Call(doc, "Range", p, p + word.Length);
                    if (CheckHelpers.Canon(Convert.ToString(Com.Get(r2, "Text"))) == word) return r2;
                }
            return r;  // best effort : the recorded position
        }

        // every occurrence of a string in a paragraph, in order
        private List<object> AllSpans(object para, string word)
        {
            var list = new List<object>();
            object r = Com.Get(para, "Range");
            string all = CheckHelpers.Canon(Convert.ToString(Com.Get(r, "Text")));
            int s = Com.I(Com.Get(r, "Start"));
            int from = 0;
            // The length test keeps an empty word from matching at the same spot forever; with an
            // empty word the list stays empty.
            while (word.Length > 0)
            {
                int at = all.IndexOf(word, from, StringComparison.Ordinal);
                if (at < 0) break;
                // Each hit goes through LocateText, so every occurrence gets its own position
                // correction.
                list.Add(LocateText(s, at, word));
                // The search resumes after the match, so occurrences never overlap: "aa" in "aaa"
                // is found once.
                from = at + word.Length;
            }
            return list;
        }

        // the same in every cell of the first table : a request to change a
        // word "in the table" means each cell, not its first paragraph only
        private List<object> TableSpans(string word)
        {
            var list = new List<object>();
            // With no table the list is empty, which Text reports as a word that was not found.
            if (Com.I(Com.Get(Com.Get(doc, "Tables"), "Count")) < 1) return list;
            object t = Com.Call(Com.Get(doc, "Tables"), "Item", 1);
            int rows = Com.I(Com.Get(Com.Get(t, "Rows"), "Count"));
            int cols = Com.I(Com.Get(Com.Get(t, "Columns"), "Count"));
            // Cells are visited row by row through Cell(r, c), over the full row and column
            // counts.
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                {
                    object cr = Com.Get(Com.Call(t, "Cell", r, c), "Range");
                    string text = CheckHelpers.Canon(Convert.ToString(Com.Get(cr, "Text")));
                    // Offsets are measured from each cell's own start, so LocateText corrects each
                    // cell on its own.
                    int s = Com.I(Com.Get(cr, "Start"));
                    int from = 0;
                    // Unlike AllSpans this loop has no length test; Text only calls it with a
                    // non-empty word, which is what keeps it from matching the same spot forever.
                    while (true)
                    {
                        int at = text.IndexOf(word, from, StringComparison.Ordinal);
                        if (at < 0) break;
                        list.Add(LocateText(s, at, word));
                        from = at + word.Length;
                    }
                }
            return list;
        }

        // ---- character property tests ---------------------------------
        // a font getter answers null for a mixed range, and then each character
        // is looked at instead, so a two-word range still tests both words
        private bool Mixed(bool? t) { return !t.HasValue; }

        private bool EachChar(object rng, Func<object, bool> test)
        {
            int s = Com.I(Com.Get(rng, "Start")), e = Com.I(Com.Get(rng, "End"));
            // Empty ranges and ranges longer than 700 characters fail at once rather than being
            // read one character at a time.
            if (e - s <= 0 || e - s > 700) return false;
            // One single-character Range is made per position, so the cost grows with the length
            // of the range.
            for (int i = s; i < e; i++)
            {
                object r = Com.Call(doc, "Range", i, i + 1);
                string ch = Convert.ToString(Com.Get(r, "Text")) ?? "";
                if (ch.Trim().Length == 0) continue;  // a space does not prove anything
                if (!test(r)) return false;
            }
            // Reached when every non-blank character passed, or when there were none: a range of
            // only spaces therefore passes.
            return true;
        }

        private bool FontFlag(object rng, string member, bool want)
        {
            // Null stands for the mixed answer.
            bool? v = null;
            // A failing Font read fails the check at once; it is not treated as mixed.
            try { v = Chk.Tri(Com.Get(Com.Get(rng, "Font"), member), false); }
            catch { return false; }
            // A definite answer is compared with want directly; only a mixed answer goes on to the
            // per-character test.
            if (v.HasValue) return v.Value == want;
            return EachChar(rng, ch =>
            {
                bool? x = Chk.Tri(Com.Get(Com.Get(ch, "Font"), member), false);
                // A character whose own reading is still mixed fails.
                return x.HasValue && x.Value == want;
            });
        }

        private bool FontNumber(object rng, string member, Func<int, bool> ok)
        {
            int v;
            try { v = Com.I(Com.Get(Com.Get(rng, "Font"), member)); }
            catch { return false; }
            // The two sentinel values are taken as the mixed answer, like null in FontFlag, and
            // send the check down to single characters; any other value goes straight to ok.
            if (v != 9999999 && v != int.MinValue) return ok(v);
            return EachChar(rng, ch =>
            {
                int x = Com.I(Com.Get(Com.Get(ch, "Font"), member));
                // A character that still reports a sentinel fails, whatever ok would say.
                return x != 9999999 && x != int.MinValue && ok(x);
            });
        }

        // the underline kind named by the task; single when none is named
        public static int UnderlineKind(string s)
        {
            // Null means single, and an unknown name also falls to the default, so an unrecognised
            // kind is checked as a single underline.
            switch ((s ?? "single").ToLowerInvariant())
            {
                case "words": return Com.wdUnderlineWords;
                case "double": return Com.wdUnderlineDouble;
                case "dotted": return Com.wdUnderlineDotted;
                case "thick": return Com.wdUnderlineThick;
                case "dash": return Com.wdUnderlineDash;
                case "dotdash": return 9;
                case "dotdotdash": return 10;
                case "wave": return Com.wdUnderlineWavy;
                case "wavedouble": return 43;
                default: return Com.wdUnderlineSingle;
            }
        }

        // the run(s) of a range as WordprocessingML, when the host offers it
        private string RangeXml(object rng)
        {
            // Any failure reading the XML yields an empty string, and XmlAll then fails the check.
            try { return Convert.ToString(Com.Get(rng, "WordOpenXML")) ?? ""; }
            catch { return ""; }
        }

        // every text run has to show the effect
        private bool XmlAll(object rng, Func<string, bool> test)
        {
            // WordXml.TextRunProps turns the XML into one property string per text run.
            List<string> runs = WordXml.TextRunProps(RangeXml(rng));
            // No runs means no evidence, so the check fails rather than passing with nothing
            // tested.
            if (runs.Count == 0) return false;
            foreach (string r in runs) if (!test(r)) return false;
            return true;
        }

        // one character effect applied to a range. Returns false with a note
        // rather than throwing, so the caller can say what is missing
        public bool Prop(object rng, string prop, object value, out string note)
        {
            note = "";
            bool ok;
            // Property names are matched case-insensitively; a null name becomes empty and goes on
            // to WordExtraRules.
            switch ((prop ?? "").ToLowerInvariant())
            {
                case "hidden":
                    // With a bool value, hidden checks that exact state, so false asks for visible
                    // text. Any other value, null included, asks for hidden text.
                    ok = FontFlag(rng, "Hidden", !(value is bool) || (bool)value); break;
                case "smallcaps":
                    // smallcaps and allcaps ignore the value and always ask for the effect to be
                    // on.
                    ok = FontFlag(rng, "SmallCaps", true); break;
                case "allcaps":
                    ok = FontFlag(rng, "AllCaps", true); break;
                case "ulstyle":
                    // The underline name is turned into a numeric code once, before the range is
                    // read.
                    int code = UnderlineKind(Convert.ToString(value));
                    ok = FontNumber(rng, "Underline", u => u == code); break;
                case "ulcolor":
                    string cn = Convert.ToString(value);
                    ok = FontNumber(rng, "UnderlineColor", bgr => ColorNamed(bgr, cn));
                    // When the font reading does not show the colour, the run XML is tried, and
                    // every run must carry that colour.
                    if (!ok) ok = XmlAll(rng, r => WordXml.RunUnderlineColor(r, cn));
                    break;
                case "color":
                {
                    string cn2 = Convert.ToString(value);
                    ok = FontNumber(rng, "Color", bgr => ColorNamed(bgr, cn2)); break;
                }
                case "shading":
                    // the range letter-shading colour (wdColorRed etc)
                    string cn3 = Convert.ToString(value);
                    // Three tries run in order and stop at the first success: font shading, then
                    // range shading, then run XML. A read failure just leaves ok false for the
                    // next try.
                    ok = false;
                    try { ok = ColorNamed(Com.I(Com.Get(Com.Get(Com.Get(rng, "Font"), "Shading"), "BackgroundPatternColor")), cn3); }
                    catch { }
                    if (!ok)
                    {
                        try { ok = ColorNamed(Com.I(Com.Get(Com.Get(rng, "Shading"), "BackgroundPatternColor")), cn3); }
                        catch { }
                    }
                    if (!ok) ok = XmlAll(rng, r => WordXml.RunHasShading(r, cn3));
                    break;
                case "textborder":
                    // a border drawn right round the run (eg red); the run's
                    // XML is the proof of it
                    string bc = value == null || value is bool ? "" : Convert.ToString(value);
                    // bc is empty when the value was absent or a bool, and it is passed unchanged
                    // to WordXml.RunHasTextBorder for every run.
                    ok = XmlAll(rng, r => WordXml.RunHasTextBorder(r, bc));
                    break;
                case "glow":
                    // glow, reflection and fittext are proven only by the XML; no object-model
                    // reading is tried.
                    ok = XmlAll(rng, r => WordXml.RunHasGlow(r));
                    break;
                case "reflection":
                    ok = XmlAll(rng, r => WordXml.RunHasReflection(r));
                    break;
                case "fittext":
                    ok = XmlAll(rng, r => WordXml.RunHasFitText(r));
                    break;
                case "txoutline":
                    // an outline drawn round the run's letters (red, say); the
                    // run's XML outline is the proof accepted
                    string oc = value == null || value is bool ? "" : Convert.ToString(value);
                    ok = XmlAll(rng, r => WordXml.RunHasTextOutline(r, oc));
                    break;
                default:
                    // Unknown names go to WordExtraRules.Fx, which fills note itself; the return skips the
                    // generic note below.
                    return new WordExtraRules(doc, ex).Fx(rng, prop, value, out note);
            }
            // The generic note uses the property name as the rule spelled it.
            if (!ok) note = prop + " is not set correctly";
            return ok;
        }

        // every property named in a rule, all of them applied
        private bool Props(object rng, List<object> props, out string note)
        {
            note = "";
            foreach (object o in props)
            {
                // Each entry is read as a dictionary. A missing prop means bold and a missing
                // value means true, so {"prop":"italic"} asks for italic to be on.
                var p = J.D(o);
                string n;
                if (!Prop(rng, J.S(p, "prop", "bold"), p.ContainsKey("value") ? p["value"] : true, out n))
                {
                    // Checking stops at the first failing property, and its note is passed up; an
                    // empty list passes.
                    note = n;
                    return false;
                }
            }
            return true;
        }

        // a whole block of Word checks : every one must pass. This lets a word
        // that sits in more than one place (say, in the table and in a sentence
        // of the text) be told apart by each check's own paragraph or range
        public bool All(Dictionary<string, object> c, out string note)
        {
            note = "";
            // A block with no checks passes.
            foreach (object o in J.L(c.ContainsKey("checks") ? c["checks"] : null))
            {
                var ch = J.D(o);
                string n;
                bool ok;
                // A new WordChecker is made for each check, so checks share nothing but the
                // document. An exception becomes a failure whose note is the exception message.
                try { ok = new WordChecker(doc, ex).Run(ch, out n); }
                catch (Exception ex2) { ok = false; n = ex2.Message; }
                // The first failing check ends the block.
                if (!ok) { note = n; return false; }
            }
            return true;
        }

        // the whole words given, each in one paragraph (or in every word
        // occurrence) of the body, and the properties all of them must show
        public bool Text(Dictionary<string, object> c, out string note)
        {
            note = "";
            // With no props, the ranges only have to be found.
            var props = J.L(c.ContainsKey("props") ? c["props"] : null);
            var ranges = new List<object>();

            string literal = J.S(c, "text", "");   // an exact character string
            string word = J.S(c, "word", "");       // a word, in any occurrence
            // min defaults to 1 and counts only in the word modes; the literal and whole-paragraph
            // modes reset it below.
            int need = (int)J.N(c, "min", 1);
            // The modes are tried in this order: word in the table, word in paragraphs, literal
            // string, whole paragraph. A table flag given without a word falls through to the
            // later modes.
            if (J.B(c, "table", false) && word.Length > 0)
                ranges = TableSpans(word);          // the word in every cell
            else if (word.Length > 0)
            {
                // paras, when present, lists the paragraph numbers, otherwise para (default 1) is
                // used. Each number goes through Para, which throws for numbers outside the
                // exercise.
                foreach (int n in CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null,
                            (int)J.N(c, "para", 1)))
                    ranges.AddRange(AllSpans(Para(n), word));
            }
            else if (literal.Length > 0)
            {
                // a string of characters : the range is located by its position
                // in the paragraph, so one mis-spelt letter can never be
                // highlighted in its place
                object s = Span(Para((int)J.N(c, "para", 1)), literal);
                if (s == null) { note = "the sentence was changed or deleted"; return false; }
                // Trim drops trailing spaces and marks, so only the visible characters are tested.
                ranges.Add(Trim(s));
                need = 1;
            }
            else
            {
                // With neither a word nor a text, the whole content of each paragraph, minus its
                // mark, is tested.
                foreach (int n in CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null,
                            (int)J.N(c, "para", 1)))
                    ranges.Add(TextRange(Para(n)));
                need = 1;
            }
            // Example: the word "tax" in paras 2 and 3 with min 3, found twice in all, fails with
            // "the word was not found 3 time(s)".
            if (ranges.Count < need)
            {
                note = "the word was not found " + need + " time(s)";
                return false;
            }
            // Every range must pass every property, and the first failure's note is returned.
            foreach (object r in ranges)
            {
                string n;
                if (!Props(r, props, out n)) { note = n; return false; }
            }
            return true;
        }

        // the range minus its trailing spaces, end-of-cell and paragraph marks,
        // so a word check of bold says the word is bold rather than the word
        // plus its invisible mark
        private object Trim(object r)
        {
            int s = Com.I(Com.Get(r, "Start")), e = Com.I(Com.Get(r, "End"));
            string t = Convert.ToString(Com.Get(r, "Text")) ?? "";
            int n = 0;
            // Characters are counted back from the end while they are spaces, char 7 or carriage
            // returns. For the text "bold \r" n becomes 2, and the range ends two positions
            // earlier.
            while (n < t.Length && (t[t.Length - 1 - n] == ' ' ||
                   t[t.Length - 1 - n] == (char)7 || t[t.Length - 1 - n] == '\r')) n++;
            int end = e - n;
            // Math.Max keeps an all-blank range from inverting; such a range collapses to its
            // start.
            return Com.Call(doc, "Range", s, Math.Max(s, end));
        }

        // Replace All, with the new word's properties checked on each run
        public bool Replace(Dictionary<string, object> c, out string note)
        {
            note = "";
            string oldW = J.S(c, "old", ""), newW = J.S(c, "new", "");
            // min counts the total found over all the listed paragraphs, not each paragraph.
            int need = (int)J.N(c, "min", 1);
            var props = J.L(c.ContainsKey("props") ? c["props"] : null);
            int found = 0;
            // When paras is not given, only paragraph 1 is checked.
            foreach (int n in CheckHelpers.Ints(c.ContainsKey("paras") ? c["paras"] : null, 1))
            {
                object P = Para(n);
                object r = Com.Get(P, "Range");
                string all = CheckHelpers.Canon(Convert.ToString(Com.Get(r, "Text")));
                // Any remaining old word, matched ordinally and case-sensitively, fails the
                // paragraph at once; an empty old word skips this test.
                if (oldW.Length > 0 && all.IndexOf(oldW, StringComparison.Ordinal) >= 0)
                {
                    note = "the old word is still in paragraph " + n;
                    return false;
                }
                int s = Com.I(Com.Get(r, "Start"));
                int from = 0;
                // An empty new word is never searched, so found stays 0 and the min test decides.
                while (newW.Length > 0)
                {
                    // The new word is matched ignoring case, so a replacement typed with a
                    // different capital still counts. Its properties are then read at that raw
                    // position.
                    int at = all.IndexOf(newW, from, StringComparison.OrdinalIgnoreCase);
                    if (at < 0) break;
                    found++;
                    object w = LocateAny(s, at, newW.Length);
                    string why;
                    if (!Props(w, props, out why)) { note = "paragraph " + n + ": " + why; return false; }
                    // Matches do not overlap, because the search resumes after each one.
                    from = at + newW.Length;
                }
            }
            // Example: a new word found twice over paragraphs 1 and 2 with min 3 gives "the new
            // word was found 2 time(s), 3 needed".
            if (found < need)
            {
                note = "the new word was found " + found + " time(s), " + need + " needed";
                return false;
            }
            return true;
        }

        // a word located by raw document positions (no locating re search, which
        // could land on a changed letter). The length decides how far to look
        private object LocateAny(int s, int at, int len)
        {
            // No correction search is done: the range sits exactly at the paragraph start plus the
            // offset found in the canonical text.
            return Com.Call(doc, "Range", s + at, s + at + len);
        }

        // ---- paragraph rules ------------------------------------------
        // "items" lets one check carry several sentences, which a single flat
        // check cannot (its top level already means one paragraph + one prop)
        public bool ParaRule(Dictionary<string, object> c, out string note)
        {
            note = "";
            // Without items the rule itself is the only item, so a flat rule and an items list run
            // through the same loop.
            var items = c.ContainsKey("items") ? J.L(c["items"])
                : new List<object> { c };
            foreach (object o in items)
            {
                var it = J.D(o);
                // Each item names its own paragraphs, with para defaulting to 1. The first failure
                // stops the whole rule, and its note is prefixed with the paragraph number.
                foreach (int n in CheckHelpers.Ints(it.ContainsKey("paras") ? it["paras"] : null,
                            (int)J.N(it, "para", 1)))
                {
                    string why;
                    if (!OneParaProp(n, it, out why)) { note = "paragraph " + n + ": " + why; return false; }
                }
            }
            return true;
        }

        private bool OneParaProp(int pn, Dictionary<string, object> it, out string note)
        {
            note = "";
            // prop is lower-cased, so names match case-insensitively; value defaults to 0.
            string prop = J.S(it, "prop", "").ToLowerInvariant();
            double v = J.N(it, "value", 0);
            // Para throws for an unknown paragraph, and the exception leaves this method.
            object para = Para(pn);
            object pf = Com.Get(para, "Format");
            bool ok = false;

            switch (prop)
            {
                case "spaceafter":
                    // Spacing is compared through CheckHelpers.Num with a tolerance of .6; the indents below
                    // use 1.5.
                    ok = CheckHelpers.Num(Com.Get(pf, "SpaceAfter"), v, .6); break;
                case "spacebefore":
                    ok = CheckHelpers.Num(Com.Get(pf, "SpaceBefore"), v, .6); break;
                case "spacebeforeauto":
                    // the "before spacing automatic" box must be ticked; it is
                    // not the same as a before spacing of 0 pt
                    ok = Com.I(Com.Get(pf, "SpaceBeforeAuto")) != 0; break;
                case "leftindent":
                    ok = CheckHelpers.Num(Com.Get(pf, "LeftIndent"), v, 1.5); break;
                case "rightindent":
                    ok = CheckHelpers.Num(Com.Get(pf, "RightIndent"), v, 1.5); break;
                case "firstline":
                    ok = CheckHelpers.Num(Com.Get(pf, "FirstLineIndent"), v, 1.5); break;
                case "hanging":
                    // a hanging indent = first line pulled back to the margin
                    // and the rest of the paragraph indented by the same amount.
                    // ok = indent left v points AND first line indent -v
                    ok = CheckHelpers.Num(Com.Get(pf, "FirstLineIndent"), -v, 1.5) &&
                         CheckHelpers.Num(Com.Get(pf, "LeftIndent"), v, 1.5); break;
                case "hangingonly":
                    // the FORMAT is a hanging indent (first line moved back),
                    // whatever the body paragraph's left indentation is
                    ok = CheckHelpers.Num(Com.Get(pf, "FirstLineIndent"), -v, 1.5); break;
                case "align":
                    // The alignment name comes from the item's text entry, default left, and is
                    // turned into a code by CheckHelpers.AlignCode.
                    ok = Com.I(Com.Get(pf, "Alignment")) ==
                         CheckHelpers.AlignCode(J.S(it, "text", "left")); break;
                case "linemult":
                {
                    // "1.5/2/3 lines" and "multiple" are the same Word
                    // setting : wdLineSpaceMultiple, value = lines x 12
                    int rule = Com.I(Com.Get(pf, "LineSpacingRule"));
                    double val = Com.D(Com.Get(pf, "LineSpacing"));
                    // v is the number of lines. 1 needs rule 0; 1.5 and 2 accept rule 1 or 2, or
                    // rule 5 with 18 or 24. Any other v needs rule 5 with LineSpacing within .4 of
                    // 12 × v, so v = 3 needs 36.
                    if (Math.Abs(v - 1) < .001) ok = rule == 0;                    // single
                    else if (Math.Abs(v - 1.5) < .001)
                        ok = rule == 1 || (rule == 5 && Math.Abs(val - 18) < .4);
                    else if (Math.Abs(v - 2) < .001)
                        ok = rule == 2 || (rule == 5 && Math.Abs(val - 24) < .4);
                    else
                        ok = rule == 5 && Math.Abs(val - 12 * v) < .4;
                    break;
                }
                case "lineexact":
                    // Exact spacing needs rule 4 and a LineSpacing within .4 of v.
                    ok = Com.I(Com.Get(pf, "LineSpacingRule")) == 4 &&   // exactly
                         CheckHelpers.Num(Com.Get(pf, "LineSpacing"), v, .4); break;
                case "outline":
                    // outline level : 1..9 for heading levels, 10 = body text
                    ok = Com.I(Com.Get(pf, "OutlineLevel")) == (int)v; break;
                case "tab":
                {
                    // a tab stop at the position given, with the alignment asked
                    ok = HasTab(pf, v, (int)J.N(it, "align", 0)); break;
                }
                case "list":
                {
                    string kind = J.S(it, "kind", "bullet");
                    // kind defaults to bullet.
                    ok = ListKind(para, kind); break;
                }
                case "dropcap":
                {
                    // A value of 0 or less accepts any number of dropped lines.
                    ok = DropCap(para, (int)v); break;
                }
                case "border":
                {
                    // an outline round the paragraph
                    ok = BoxBorder(para, J.S(it, "color", "any")); break;
                }
                case "shading":
                {
                    string cn = J.S(it, "color", "any");
                    // The paragraph's own shading is read first; a failure in this read is not
                    // caught.
                    ok = ColorNamed(Com.I(Com.Get(Com.Get(para, "Shading"), "BackgroundPatternColor")), cn);
                    if (!ok)
                    {
                        // the shading may be on the paragraph's text range only
                        try { ok = ColorNamed(Com.I(Com.Get(Com.Get(TextRange(para), "Shading"), "BackgroundPatternColor")), cn); }
                        catch { }
                    }
                    break;
                }
                default:
                    // An unknown property name throws rather than failing quietly, and ParaRule
                    // does not catch it.
                    throw new Exception("unknown paragraph property " + prop);
            }
            if (!ok) note = prop + " is not set correctly";
            return ok;
        }

        private bool HasTab(object pf, double pos, int align)
        {
            object tabs = Com.Get(pf, "TabStops");
            // Any tab stop within 1.5 points of pos with exactly the asked alignment passes; all
            // other stops are ignored.
            for (int i = 1, c = Com.I(Com.Get(tabs, "Count")); i <= c; i++)
            {
                object t = Com.Call(tabs, "Item", i);
                if (Math.Abs(Com.D(Com.Get(t, "Position")) - pos) <= 1.5 &&
                    Com.I(Com.Get(t, "Alignment")) == align)
                    return true;
            }
            return false;
        }

        // bullet = any bulleted list; a numbered kind has to match the marker
        private bool ListKind(object para, string kind)
        {
            object lf = Com.Get(Com.Get(para, "Range"), "ListFormat");
            int lt = Com.I(Com.Get(lf, "ListType"));
            // ListString is trimmed of spaces before its characters are tested.
            string marker = (Convert.ToString(Com.Get(lf, "ListString")) ?? "").Trim();
            if (kind == "bullet")
                return lt == 2 || lt == 1 || lt == 6; // outline/picture count as bullet-ish
            // Every other kind needs one of the three numbered list types named.
            if (lt != 3 && lt != 4 && lt != 5) return false;
            // Brackets, dots and spaces around the marker are stripped, so "(iv)" and "iv." both
            // become "iv".
            string m = marker.Trim(new[] { '.', ')', '(', ' ' });
            switch (kind)
            {
                // Lower roman needs only lower roman letters, so a lone "c" or "d" also counts.
                case "lowerroman": return m.Length > 0 && Regex.IsMatch(m, "^[ivxlcdm]+$");
                case "upperroman":
                    // Upper roman accepts a marker of upper roman letters other than a lone C or
                    // D; I, V and X alone also match.
                    return m.Length > 0 && Regex.IsMatch(m, "^[IVXLCDM]+$") && m != "C" && m != "D" ||
                        m == "I" || m == "V" || m == "X";
                // Letter kinds need at least one letter of the right case, so a lower roman marker
                // such as "i" also satisfies lowerletter.
                case "upperletter": return Regex.IsMatch(m, "^[A-Z]+$");
                case "lowerletter": return Regex.IsMatch(m, "^[a-z]+$");
                case "number": return Regex.IsMatch(m, "^[0-9]+$");
            }
            // An unrecognised kind passes for any numbered list.
            return true;
        }

        // dropped capital : Frame with Position dropped, or run-in (position 2)
        private bool DropCap(object para, int lines)
        {
            try
            {
                object dc = Com.Get(para, "DropCap");
                // Any nonzero Position counts as a drop cap; the line count must then match unless
                // lines is 0 or less.
                if (Com.I(Com.Get(dc, "Position")) != 0 &&
                   (lines <= 0 || Com.I(Com.Get(dc, "LinesToDrop")) == lines)) return true;
            }
            catch { }
            // a host without the object model can report the cap on the XML instead
            try
            {
                object rng = Com.Get(para, "Range");
                int cs = Com.I(Com.Get(rng, "Start"));
                // The XML fallback first reads a small window, from up to 6 positions before the
                // paragraph start (clamped at 0) to 2 after it, and then the whole document
                // content, so a cap recorded anywhere in that XML is accepted.
                object prev = Com.Call(doc, "Range", Math.Max(0, cs - 6), cs + 2);
                if (WordXml.HasDropCap(RangeXml(prev), lines)) return true;
                if (WordXml.HasDropCap(RangeXml(Com.Get(doc, "Content")), lines)) return true;
            }
            catch { }
            // When every try fails, including read errors swallowed above, the answer is false.
            return false;
        }

        private bool BoxBorder(object para, string color)
        {
            object borders = Com.Get(para, "Borders");
            // All four side indices listed must carry a line, and the first side without one fails
            // the box.
            foreach (int side in new[] { -1, -2, -3, -4 })
            {
                object b = Com.Call(borders, "Item", side);
                if (!CheckHelpers.HasLine(Com.Get(b, "LineStyle"))) return false;
                // The colour is checked on each side unless it is any.
                if (color != "any" && !ColorNamed(Com.I(Com.Get(b, "Color")), color))
                    return false;
            }
            return true;
        }

        // ---- header / footer rules ------------------------------------
        public bool Hf(Dictionary<string, object> c, out string note)
        {
            note = "";
            // Any part name other than "header" selects the footer.
            bool header = J.S(c, "part", "header") == "header";
            object part = HfPart(header);
            object r = Com.Get(part, "Range");
            string txt = Convert.ToString(Com.Get(r, "Text")) ?? "";
            // A part that holds only what Chk.Norm removes counts as empty.
            if (Chk.Norm(txt).Length == 0)
            {
                note = (header ? "header" : "footer") + " is empty";
                return false;
            }
            string contains = J.S(c, "contains", "");
            // contains must appear verbatim, by ordinal match, in the canonical text.
            if (contains.Length > 0 && CheckHelpers.Canon(txt).IndexOf(contains, StringComparison.Ordinal) < 0)
            {
                note = "text does not match";
                return false;
            }
            // properties apply to text that contains the word (usually the whole part)
            object target = r;
            // Properties are then read from just the contained words: a copy of the part's range
            // is narrowed to the match offset from the part's start. If narrowing fails, the whole
            // part is tested.
            if (contains.Length > 0)
            {
                int at = CheckHelpers.Canon(txt).IndexOf(contains, StringComparison.Ordinal);
                try
                {
                    object sub = Com.Get(r, "Duplicate");
                    int s = Com.I(Com.Get(r, "Start"));
                    Com.Call(sub, "SetRange", s + at, s + at + contains.Length);
                    target = sub;
                }
                catch { }
            }
            string why;
            // props is optional; without it only the text and the alignment are checked.
            if (c.ContainsKey("props") && !Props(target, J.L(c["props"]), out why))
            {
                note = why;
                return false;
            }
            if (J.Has(c, "align"))
            {
                // Alignment is read from the paragraph of the target, which is the narrowed range
                // when contains was given.
                int al = Com.I(Com.Get(Com.Get(target, "ParagraphFormat"), "Alignment"));
                if (al != CheckHelpers.AlignCode(J.S(c, "align", "left")))
                {
                    note = "wrong alignment"; return false;
                }
            }
            return true;
        }

        // the PAGE fields of a header/footer range
        private List<object> PageFields(object rng)
        {
            var res = new List<object>();
            object f = Com.Get(rng, "Fields");
            // Every field of the range is visited, and only type 33 fields are kept, in document
            // order.
            for (int i = 1, c = Com.I(Com.Get(f, "Count")); i <= c; i++)
            {
                object one = Com.Call(f, "Item", i);
                if (Com.I(Com.Get(one, "Type")) == 33) res.Add(one);  // 33 = wdFieldPage
            }
            return res;
        }

        public bool PageNum(Dictionary<string, object> c, out string note)
        {
            note = "";
            // Page numbers default to the footer, and only the first PAGE field found is inspected
            // below.
            bool header = J.S(c, "part", "footer") == "header";
            object part = HfPart(header);
            object r = Com.Get(part, "Range");
            var fields = PageFields(r);
            if (fields.Count == 0)
            {
                note = "automatic page number not found in the " +
                       (header ? "header" : "footer");
                return false;
            }
            // Alignment and font size are read from the field's result range, not from the whole
            // part.
            object result = Com.Get(fields[0], "Result");
            if (J.Has(c, "align"))
            {
                int al = Com.I(Com.Get(Com.Get(result, "ParagraphFormat"), "Alignment"));
                if (al != CheckHelpers.AlignCode(J.S(c, "align", "left")))
                { note = "page number alignment is not correct"; return false; }
            }
            // The start number and number style come from the part's PageNumbers object.
            object d = Com.Get(part, "PageNumbers");
            if (J.Has(c, "start"))
            {
                // restarting at 1 means the numbering restarts at this
                // section with starting number 1
                bool restart = Convert.ToBoolean(Com.Get(d, "RestartNumberingAtSection"));
                int start = Com.I(Com.Get(d, "StartingNumber"));
                // Both the restart flag and the starting number must agree; a matching number
                // without restart still fails.
                if (!restart || start != (int)J.N(c, "start", 1))
                { note = "page numbering does not start at " + (int)J.N(c, "start", 1); return false; }
            }
            if (J.Has(c, "numstyle"))
            {
                // The style is compared as a raw number taken from the rule, default 0.
                if (Com.I(Com.Get(d, "NumberStyle")) != (int)J.N(c, "numstyle", 0))
                { note = "page number format is not correct"; return false; }
            }
            if (J.Has(c, "size"))
            {
                // NaN marks an unreadable size. Any comparison with NaN is false, so the negated
                // test below fails the check; a size of 11 against a want of 11 passes within .01.
                double sz = double.NaN;
                try { sz = Com.D(Com.Get(Com.Get(result, "Font"), "Size")); } catch { }
                if (!(Math.Abs(sz - J.N(c, "size", 11)) < .01))
                { note = "page number font size is not correct"; return false; }
            }
            return true;
        }

        // ---- page setup -------------------------------------------------
        // the sheet sizes the tasks use, in points
        private static double[] PaperSize(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                // Each pair gives the short side, then the long side, in points; Page compares it
                // with the page's own smaller and larger dimension.
                case "letter": return new[] { 612.0, 792.0 };
                case "legal": return new[] { 612.0, 1008.0 };
                case "a4": return new[] { 595.3, 841.9 };
                case "a5": return new[] { 419.5, 595.3 };
                case "a3": return new[] { 841.9, 1190.6 };
                case "executive": return new[] { 522.0, 756.0 };
                // Unknown names return null, which Page reports as a wrong paper size.
                default: return null;
            }
        }

        public bool Page(Dictionary<string, object> c, out string note)
        {
            note = "";
            object ps = Com.Get(doc, "PageSetup");
            string preset = J.S(c, "preset", "");
            if (preset.Length > 0)
            {
                // The default is 72 on every side, so any preset name other than narrow, moderate
                // or wide is checked as 72 all round.
                double t = 72, b = 72, l = 72, r = 72;
                if (preset == "narrow") { t = b = l = r = 36; }
                else if (preset == "moderate") { t = b = 72; l = r = 54; }
                else if (preset == "wide") { t = b = 72; l = r = 144; }
                // All four margins must be within 1.5 points of the preset.
                if (!(CheckHelpers.Num(Com.Get(ps, "TopMargin"), t, 1.5) &&
                      CheckHelpers.Num(Com.Get(ps, "BottomMargin"), b, 1.5) &&
                      CheckHelpers.Num(Com.Get(ps, "LeftMargin"), l, 1.5) &&
                      CheckHelpers.Num(Com.Get(ps, "RightMargin"), r, 1.5)))
                { note = "page margins are not correct"; return false; }
            }
            // Single margins are checked after the preset, so a rule can give both, and both must
            // hold.
            foreach (string side in new[] { "top", "bottom", "left", "right" })
            {
                if (!J.Has(c, side)) continue;
                string w = side == "top" ? "TopMargin" : side == "bottom" ? "BottomMargin" :
                           side == "left" ? "LeftMargin" : "RightMargin";
                if (!CheckHelpers.Num(Com.Get(ps, w), J.N(c, side, 72), 1.5))
                { note = side + " margin is not correct"; return false; }
            }
            if (J.Has(c, "gutter"))
            {
                double gutter = Com.D(Com.Get(ps, "Gutter"));
                int pos = Com.I(Com.Get(ps, "GutterPos"));
                string want = J.S(c, "gutterpos", "left").ToLowerInvariant();
                // gutterpos defaults to left, and any name besides top or right maps to the left
                // code.
                int code = want == "top" ? 1 /*wdGutterPosTop*/ :
                           want == "right" ? 2 /*wdGutterPosRight*/ : 0 /*wdGutterPosLeft*/;
                // Example: a gutter of 36 against the default want of 36 passes; 38 fails, being 2
                // points off.
                if (Math.Abs(gutter - J.N(c, "gutter", 36)) > 1.5)
                { note = "gutter size is not correct"; return false; }
                if (pos != code)
                { note = "gutter position is not correct"; return false; }
            }
            if (J.Has(c, "orientation"))
            {
                // Any orientation other than landscape means the portrait code 0.
                int o = J.S(c, "orientation", "portrait") == "landscape" ? 1 : 0;
                if (Com.I(Com.Get(ps, "Orientation")) != o)
                { note = "page orientation is not correct"; return false; }
            }
            if (J.Has(c, "size"))
            {
                double[] sz = PaperSize(J.S(c, "size", "a4"));
                double pw = Com.D(Com.Get(ps, "PageWidth"));
                double ph = Com.D(Com.Get(ps, "PageHeight"));
                // Taking the smaller and larger side makes the check indifferent to orientation: a
                // landscape A4 page of 841.9 × 595.3 still compares as 595.3 and 841.9, each
                // within 4 points.
                double a = Math.Min(pw, ph), b = Math.Max(pw, ph);
                if (sz == null || Math.Abs(a - sz[0]) > 4 || Math.Abs(b - sz[1]) > 4)
                { note = "paper size is not correct"; return false; }
            }
            if (J.Has(c, "valign"))
            {
                string v = J.S(c, "valign", "top");
                // top and any unknown name map to 0.
                int code = v == "center" ? 1 : v == "justify" ? 2 : v == "bottom" ? 3 : 0;
                if (Com.I(Com.Get(ps, "VerticalAlignment")) != code)
                { note = "vertical alignment of the page is not correct"; return false; }
            }
            // Header and footer distances use the same 1.5 point tolerance, with a default want of
            // 36.
            if (J.Has(c, "headerdist") && !CheckHelpers.Num(Com.Get(ps, "HeaderDistance"), J.N(c, "headerdist", 36), 1.5))
            { note = "header margin is not correct"; return false; }
            if (J.Has(c, "footerdist") && !CheckHelpers.Num(Com.Get(ps, "FooterDistance"), J.N(c, "footerdist", 36), 1.5))
            { note = "footer margin is not correct"; return false; }
            if (J.Has(c, "mirror"))
            {
                bool mirror = Convert.ToBoolean(Com.Get(ps, "MirrorMargins"));
                // mirror defaults to true when the entry gives no usable value.
                if (mirror != J.B(c, "mirror", true))
                { note = "mirror margins is not correct"; return false; }
            }
            if (J.Has(c, "pagecolor"))
            {
                // the page colour is the document background, not a page border
                object fill = Com.Get(Com.Get(doc, "Background"), "Fill");
                // A fill that is not visible means no page colour, whatever its ForeColor holds.
                if (Com.I(Com.Get(fill, "Visible")) == 0)
                { note = "no page colour"; return false; }
                int bgr = Com.I(Com.Get(Com.Get(fill, "ForeColor"), "RGB"));
                if (!ColorNamed(bgr, J.S(c, "pagecolor", "any")))
                { note = "wrong page colour"; return false; }
            }
            return true;
        }

        // a box page border on the first section, optionally shadowed or 3-D.
        // The document XML decides when the object model does not report it
        public bool PageBorderRule(Dictionary<string, object> c, out string note)
        {
            note = "";
            // Borders come from the first section only.
            object borders = Com.Get(Section1(), "Borders");
            string style = J.S(c, "style", "box");
            // Every one of the four sides listed must carry a line, and width and colour are
            // tested on each side when the rule gives them.
            foreach (int side in new[] { -1, -2, -3, -4 })
            {
                object b = Com.Call(borders, "Item", side);
                if (!CheckHelpers.HasLine(Com.Get(b, "LineStyle")))
                { note = "page border is missing on a side"; return false; }
                if (J.Has(c, "width"))
                {
                    double w = J.N(c, "width", .5);
                    // The width in points is rounded up to the next code step: 0.5 becomes 4, 1.5
                    // becomes 12, and anything above 5 becomes 48.
                    int code = w <= .3 ? 2 : w <= .6 ? 4 : w <= .8 ? 6 : w <= 1.2 ? 8 :
                               w <= 1.7 ? 12 : w <= 2.6 ? 18 : w <= 3.5 ? 24 : w <= 5 ? 36 : 48;
                    if (Com.I(Com.Get(b, "LineWidth")) != code)
                    { note = "wrong border width"; return false; }
                }
                if (J.Has(c, "color") && !ColorNamed(Com.I(Com.Get(b, "Color")), J.S(c, "color", "any")))
                { note = "wrong border colour"; return false; }
            }
            // A style other than shadow or 3d only needs the four sides tested above.
            if (style == "shadow")
            {
                bool ok = false;
                // Any nonzero Shadow counts, and a read error falls through to the XML test.
                try { ok = Com.I(Com.Get(borders, "Shadow")) != 0; } catch { }
                if (!ok)
                {
                    // the page border's shadow in the document XML is the
                    // accepted evidence otherwise
                    try { ok = WordXml.PageBorderShadow(RangeXml(Com.Get(doc, "Content"))); }
                    catch { }
                }
                if (!ok) { note = "the page border is not a Shadow border"; return false; }
            }
            else if (style == "3d")
            {
                // a 3-D line style (21..24) on any side, or else the document
                // XML as the fallback proof
                bool ok = false;
                foreach (int side in new[] { -1, -2, -3, -4 })
                {
                    try
                    {
                        int ls = Com.I(Com.Get(Com.Call(borders, "Item", side), "LineStyle"));
                        if (ls >= 21 && ls <= 24) ok = true;
                    }
                    catch { }
                }
                if (!ok)
                {
                    try { ok = WordXml.PageBorder3D(RangeXml(Com.Get(doc, "Content"))); }
                    catch { }
                }
                if (!ok) { note = "the page border is not a 3-D border"; return false; }
            }
            return true;
        }

        // watermark : a text watermark shape in the HEADER. We accept any shape
        // whose name contains Watermark, and check the text / orientation
        // recorded with it
        public bool Watermark(Dictionary<string, object> c, out string note)
        {
            note = "";
            // Only the shapes in the first header of section one are searched.
            object headerShapes = Com.Get(HfPart(true), "Shapes");
            int count = Com.I(Com.Get(headerShapes, "Count"));
            string wantOri = J.S(c, "orientation", "any");
            string wantText = J.S(c, "text", "");
            // fail keeps the reason given by the last rejected watermark shape, so the note names
            // the test that failed most recently rather than only saying not found.
            string fail = "watermark not found";
            for (int i = 1; i <= count; i++)
            {
                object s = Com.Call(headerShapes, "Item", i);
                string name = Convert.ToString(Com.Get(s, "Name")) ?? "";
                // The name match ignores case.
                if (name.IndexOf("WaterMark", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;   // a picture logo is often also in the header
                object txe = Com.Get(s, "TextEffect");
                if (wantText.Length > 0)
                {
                    // The text is canonicalised and trimmed, then compared ignoring case.
                    string t = CheckHelpers.Canon(Convert.ToString(Com.Get(txe, "Text")) ?? "").Trim();
                    if (!string.Equals(t, wantText, StringComparison.OrdinalIgnoreCase))
                    { fail = "watermark text is not correct"; continue; }
                }
                double rot = Com.D(Com.Get(s, "Rotation"));
                // Horizontal means within 1 degree of 0 or 360.
                bool horizontal = Math.Abs(rot) < 1 || Math.Abs(rot - 360) < 1;
                if (wantOri == "horizontal" && !horizontal)
                { fail = "watermark is not horizontal"; continue; }
                // Diagonal means not horizontal and within 6 degrees of 315 or 45, so a rotation
                // of 320 passes and 300 fails.
                if (wantOri == "diagonal" && (horizontal ||
                    (!(Math.Abs(rot - 315) < 6) && !(Math.Abs(rot - 45) < 6))))
                { fail = "watermark is not diagonal"; continue; }
                // The font size must be within 1 point of the size asked.
                if (J.Has(c, "size") && Math.Abs(Com.D(Com.Get(txe, "FontSize")) - J.N(c, "size", 0)) > 1)
                { fail = "watermark size is not correct"; continue; }
                if (J.Has(c, "color"))
                {
                    int bgr = Com.I(Com.Get(Com.Get(Com.Get(s, "Fill"), "ForeColor"), "RGB"));
                    if (!ColorNamed(bgr, J.S(c, "color", "any")))
                    { fail = "watermark colour is not correct"; continue; }
                }
                // The first shape that passes all the asked tests ends the search.
                return true;
            }
            note = fail;
            return false;
        }

        public bool Bookmark(Dictionary<string, object> c, out string note)
        {
            note = "";
            string name = J.S(c, "name", "");
            object bm = Com.Get(doc, "Bookmarks");
            int count = Com.I(Com.Get(bm, "Count"));
            int found = 0;
            for (int i = 1; i <= count; i++)
            {
                object b = Com.Call(bm, "Item", i);
                string n = Convert.ToString(Com.Get(b, "Name")) ?? "";
                // Names starting with an underscore are skipped and not counted.
                if (n.StartsWith("_")) continue;   // built-ins such as GoBack
                found++;
                // With a name given, a case-insensitive match is needed.
                if (name.Length > 0 && n.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            if (name.Length > 0)
            { note = "bookmark \"" + name + "\" was not found"; return false; }
            // Without a name, any one user bookmark passes.
            if (found == 0)
            { note = "no bookmark was added to the document"; return false; }
            return true;
        }

        // line numbers must be turned on in some section
        public bool LineNumbers(Dictionary<string, object> c, out string note)
        {
            note = "";
            object sections = Com.Get(doc, "Sections");
            for (int i = 1, n = Com.I(Com.Get(sections, "Count")); i <= n; i++)
            {
                object sec = Com.Call(sections, "Item", i);
                object ln = Com.Get(Com.Get(sec, "PageSetup"), "LineNumbering");
                object act = Com.Get(ln, "Active");
                // Active may come back as a bool or as a number. Null or DBNull count as off, and
                // any nonzero number counts as on.
                bool on = act is bool ? (bool)act : act != null && !(act is DBNull) && Com.I(act) != 0;
                // Any one section with line numbering on is enough.
                if (on) return true;
            }
            note = "line numbers are not turned on";
            return false;
        }

        // ---- tables ---------------------------------------------------
        private object Table() { return Com.Call(Com.Get(doc, "Tables"), "Item", 1); }

        // a cell range minus its end-of-cell mark
        private object TrimCellMark(object r)
        {
            int s = Com.I(Com.Get(r, "Start")), e = Com.I(Com.Get(r, "End"));
            // The last character is dropped, and Math.Max keeps an empty cell's range from
            // inverting.
            return Com.Call(doc, "Range", s, Math.Max(s, e - 1));
        }

        // the cells in scope, and the properties they must all have
        public bool TableRule(Dictionary<string, object> c, out string note)
        {
            note = "";
            object tbl = Table();
            int rows = Com.I(Com.Get(Com.Get(tbl, "Rows"), "Count"));
            int cols = Com.I(Com.Get(Com.Get(tbl, "Columns"), "Count"));
            // Row and column lists are used only when cells is absent; with neither, every cell of
            // the first table is in scope.
            var rowSel = c.ContainsKey("rows") ? CheckHelpers.Ints(c["rows"], 1) : null;
            var colSel = c.ContainsKey("cols") ? CheckHelpers.Ints(c["cols"], 1) : null;
            var cells = new List<int[]>();
            if (c.ContainsKey("cells"))
                foreach (object o in J.L(c["cells"]))
                {
                    var a = J.L(o);
                    // Each cells entry is a one-based [row, column] pair.
                    cells.Add(new[] { Convert.ToInt32(a[0]), Convert.ToInt32(a[1]) });
                }
            var props = J.L(c.ContainsKey("props") ? c["props"] : null);

            for (int r = 1; r <= rows; r++)
                for (int k = 1; k <= cols; k++)
                {
                    bool inScope;
                    // An explicit cells list takes precedence, and rows and cols are then ignored.
                    if (cells.Count > 0)
                    {
                        inScope = false;
                        foreach (var sel in cells) if (sel[0] == r && sel[1] == k) inScope = true;
                    }
                    else
                    {
                        if (rowSel != null && !rowSel.Contains(r)) continue;
                        if (colSel != null && !colSel.Contains(k)) continue;
                        inScope = true;
                    }
                    if (!inScope) continue;
                    object cell = Com.Call(tbl, "Cell", r, k);
                    string where = "row " + r + ", column " + k + ": ";
                    string why;
                    // Character properties are read from the cell range minus its end-of-cell
                    // mark; the alignment below uses the full cell range.
                    if (props.Count > 0 && !Props(TrimCellMark(Com.Get(cell, "Range")), props, out why))
                    { note = where + why; return false; }
                    if (J.Has(c, "align"))
                    {
                        int al = Com.I(Com.Get(Com.Get(Com.Get(cell, "Range"), "ParagraphFormat"), "Alignment"));
                        if (al != CheckHelpers.AlignCode(J.S(c, "align", "left")))
                        { note = where + "wrong alignment"; return false; }
                    }
                    if (J.Has(c, "valign"))
                    {
                        string v = J.S(c, "valign", "top");
                        // top and any unknown name map to 0; there is no justify option here.
                        int code = v == "center" ? 1 : v == "bottom" ? 3 : 0;
                        if (Com.I(Com.Get(cell, "VerticalAlignment")) != code)
                        { note = where + "wrong vertical alignment"; return false; }
                    }
                    if (J.Has(c, "dir"))
                    {
                        // vertical text directions
                        int dir = Com.I(Com.Get(Com.Get(cell, "Range"), "Orientation"));
                        // Only the three orientation codes listed count as vertical.
                        if (dir != 2 && dir != 3 && dir != 5)
                        { note = where + "text direction is not vertical"; return false; }
                    }
                    if (J.Has(c, "shade"))
                    {
                        int bgr = Com.I(Com.Get(Com.Get(cell, "Shading"), "BackgroundPatternColor"));
                        // A negative shading value fails at once.
                        if (bgr < 0 || !ColorNamed(bgr, J.S(c, "shade", "any")))
                        { note = where + "wrong shading colour"; return false; }
                    }
                }
            return true;
        }

        public bool TableNoBorder(out string note)
        {
            note = "";
            object b = Com.Get(Table(), "Borders");
            // Six border indices are tested, the four used by BoxBorder and two more, and a line
            // on any one of them fails.
            foreach (int side in new[] { -1, -2, -3, -4, -5, -6 })
                if (CheckHelpers.HasLine(Com.Get(Com.Call(b, "Item", side), "LineStyle")))
                { note = "the table still has borders"; return false; }
            return true;
        }

        // gridlines cannot be part of the document, so the switch is checked
        public bool Gridlines(out string note)
        {
            note = "";
            object win = Com.Get(doc, "ActiveWindow");
            // The setting is read from the view of the document's active window, not from the
            // file.
            bool on = Convert.ToBoolean(Com.Get(Com.Get(win, "View"), "TableGridlines"));
            if (!on) note = "table gridlines are not shown";
            return on;
        }

        // column of figures descending, row label stayed with the row
        public bool TableSorted(Dictionary<string, object> c, out string note)
        {
            note = "";
            object tbl = Table();
            int rows = Com.I(Com.Get(Com.Get(tbl, "Rows"), "Count"));
            // By default values sit in column 3 and labels in column 2, and the order is
            // descending.
            int col = (int)J.N(c, "col", 3);
            int label = (int)J.N(c, "labelcol", 2);
            bool desc = J.S(c, "order", "desc") == "desc";
            var pairs = new Dictionary<string, string>();
            foreach (object o in J.L(c.ContainsKey("pairs") ? c["pairs"] : null))
            {
                var a = J.L(o);
                // pairs maps a label to the value text that must still sit beside it after
                // sorting.
                pairs[Convert.ToString(a[0])] = Convert.ToString(a[1]);
            }
            double prev = double.NaN;
            // Row 1 is skipped as the header; every row from 2 on must parse and keep the order.
            for (int r = 2; r <= rows; r++)
            {
                string cell = CellText(tbl, r, col);
                string lab = CellText(tbl, r, label);
                double v;
                // Values are parsed with the invariant culture and NumberStyles.Float, so a comma
                // in the number makes the value fail as not a number.
                if (!double.TryParse(cell, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                { note = "row " + r + ": value is not a number"; return false; }
                // Equal neighbours are allowed; in descending order a check fails only when a
                // value rises. Example: 30, 20, 20, 25 fails at 25.
                if (!double.IsNaN(prev) && (desc ? v > prev : v < prev))
                { note = "the column is not sorted"; return false; }
                prev = v;
                string want;
                // Labels that are not in pairs are not checked; a listed label must carry exactly
                // its recorded value text.
                if (pairs.TryGetValue(lab, out want) && want != cell)
                { note = "row " + r + ": the rows were not sorted together"; return false; }
            }
            if (J.Has(c, "header"))
            {
                string h0 = CellText(tbl, 1, col);
                // The header text is read from column col of row 1 and must equal the canonical
                // form of the wanted header.
                if (h0 != CheckHelpers.Canon(J.S(c, "header", ""))) { note = "the header row must stay on top"; return false; }
            }
            return true;
        }

        private string CellText(object tbl, int r, int k)
        {
            object cell = Com.Call(tbl, "Cell", r, k);
            // Cell text gets Chk.Norm and CheckHelpers.Canon, then loses its end-of-cell marks and is
            // trimmed, the same form used for values, labels and the header.
            return CheckHelpers.Canon(Chk.Norm(Convert.ToString(Com.Get(Com.Get(cell, "Range"), "Text"))).Replace("\a", "").Trim());
        }
    }
}
