/*
 * Turns one question of an exercise into a SolutionInfo: numbered click-by-click steps and, for a
 * question that has not passed, a mistake text. For hands off to ForInner, which asks Build for
 * two strings chosen by the check's type: the steps and a line of common mistakes. Build puts
 * these together from small helpers that number steps, give the ribbon path for font and alignment
 * buttons, and spell colour names. Exceptions are caught at two depths: one thrown inside Build
 * only swaps in generic steps, while one thrown elsewhere in ForInner makes For return a fully
 * generic answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EffTest
{
    // The solution book used in the tests.  For every question it shows, as numbered
    // steps, the way to OPEN the question and the way to DO it - written as if the
    // student is physically sitting at the keyboard: the exact button, the exact tab
    // and ribbon group, which part of the material to select and how, and for formulas
    // / values the exact typing with the key that finishes it.  The "wrong answer"
    // guidance under each step comes from the question itself (q.Note), so it can
    // never disagree with what the checker really looks for.
    public static class SolutionBook
    {
        /// <summary>
        /// Any exception from ForInner is replaced here by a generic answer. The mistake line is
        /// added only when q.Passed is false, so a passed question gets steps alone, just as on the
        /// normal path.
        /// </summary>
        public static SolutionInfo For(Exercise ex, Question q)
        {
            try { return ForInner(ex, q); }
            catch
            {
                var info = new SolutionInfo();
                info.Steps = "Read the question again and do exactly what it asks, then check your work before pressing Submit.";
                if (!q.Passed) info.Mistake = "The change asked in this question was not found in your document.";
                return info;
            }
        }

        /// <summary>
        /// Fills Steps for every question and Mistake only for an unpassed one; Mistake starts with
        /// the checker's note and then adds Build's common-mistake line.
        /// </summary>
        private static SolutionInfo ForInner(Exercise ex, Question q)
        {
            var info = new SolutionInfo();
            // These reads sit outside the local try, so a failure here is handled by the catch in
            // For rather than by the generic-steps fallback below.
            var c = q.Check; string type = J.S(c, "type");
            string steps, common;
            // The out parameters count as unassigned when Build throws, so the catch must set
            // both; clearing common leaves the mistake text with only its first line.
            try { Build(ex, q, c, type, out steps, out common); }
            catch
            {
                steps = "Read the question again and do exactly what it asks, then check your work before pressing Submit.";
                common = "";
            }
            // Placed after Build and its fallback, so when J.Has is true the J.S result here
            // replaces whichever steps were set above.
            if (J.Has(c, "solution")) steps = J.S(c, "solution", steps);
            info.Steps = steps;
            if (!q.Passed)
            {
                var sb = new StringBuilder();
                // A null note counts as empty and gets the generic first line instead.
                string n = (q.Note ?? "").Trim();
                // Long notes are cut to their first 120 characters plus "...", so a 300-character
                // note becomes a 123-character excerpt, followed by the added period and newline.
                if (n.Length > 0) { if (n.Length > 120) n = n.Substring(0, 120) + "..."; sb.Append("Checker result: " + n + ".\n"); }
                else sb.Append("The change asked in this question was not found in your document.\n");
                if (common.Length > 0) sb.Append(common);
                // Trim drops the newline that ends the first line when common is empty, so no
                // blank tail is stored.
                info.Mistake = sb.ToString().Trim();
            }
            return info;
        }

        // ------------------------------------------------------------------ helpers

        static string Numbered(params string[] steps)
        {
            // Null or empty entries are skipped without using up a number, which lets callers pass
            // optional steps as empty strings: ("a", "", "b") gives "1.  a\n2.  b". Entries are
            // joined by \n, with no newline at the end.
            var sb = new StringBuilder();
            int n = 1;
            foreach (string s in steps)
            {
                if (string.IsNullOrEmpty(s)) continue;
                if (sb.Length > 0) sb.Append("\n");
                sb.Append(n + ".  " + s);
                n++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first text found between two quote marks, or "" when there is none. The
        /// marks can be straight single, straight double or curly single, and the two ends need not
        /// be the same kind; Type 'Hello World' in the header gives Hello World.
        /// </summary>
        static string Quoted(string text)
        {
            var m = Regex.Match(text ?? "", "['\u2018\u2019\"]([^'\u2018\u2019\"]+)['\u2018\u2019\"]");
            return m.Success ? m.Groups[1].Value : "";
        }
        /// <summary>
        /// Upper-cases only the first character with invariant rules and keeps the rest, so
        /// "narrow" becomes "Narrow"; null and "" come back as they are.
        /// </summary>
        static string Title(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
        // Where the [B] / [I] / [U] button lives, by property name.
        static string FontButton(string prop, object value)
        {
            // The property is matched case-insensitively, with null treated as "", and the default
            // branch echoes prop as given. Only size and name use value, and size prints it with
            // invariant culture so 10.5 stays "10.5". The toggle entries read the same for true
            // and false, so callers add any OFF wording themselves.
            switch ((prop ?? "").ToLowerInvariant())
            {
                case "bold":      return "Home tab > Font group > click Bold (B), or press Ctrl+B";
                case "italic":    return "Home tab > Font group > click Italic (I), or press Ctrl+I";
                case "underline": return "Home tab > Font group > click Underline (U), or press Ctrl+U";
                case "size":      return "Home tab > Font group > open the Font Size box and choose " + Convert.ToString(value, CultureInfo.InvariantCulture);
                case "name":      return "Home tab > Font group > open the Font box and choose " + Convert.ToString(value);
                case "outline":   return "Home tab > Font group > click the small arrow (Font dialog, Ctrl+D) > tick Outline > OK";
                case "shadow":    return "Home tab > Font group > click the small arrow (Font dialog, Ctrl+D) > tick Shadow > OK";
                case "strike":    return "Home tab > Font group > click Strikethrough (abc)";
                case "superscript": return "Home tab > Font group > click Superscript (x\u00B2), or press Ctrl+Shift+=";
                case "subscript": return "Home tab > Font group > click Subscript (x\u2082), or press Ctrl+=";
                case "allcaps":   return "Home tab > Font group > click the small arrow (Font dialog, Ctrl+D) > tick All caps > OK";
                default:          return "Home tab > Font group > apply " + prop;
            }
        }
        // The most common mistakes for a formatting question, by property.
        static string FontCommon(string prop, bool wordDoc)
        {
            // A null prop reads as "format", which gives "the format button"; wordDoc only
            // switches the named target between paragraph/row/column and cells.
            string p = (prop ?? "format").ToLowerInvariant();
            if (p == "size") return "A different font size was chosen, or the size was changed only for a part of the text.";
            if (p == "name") return "The font name was not changed for the whole selection.";
            return "Only a part of the text was selected, the wrong " + (wordDoc ? "paragraph / row / column" : "cells") + " was formatted, or the " + p + " button was clicked twice (the second click switches it off again).";
        }
        /// <summary>
        /// Null, "" and "any" all print as "any colour"; any other value is title-cased, so
        /// "yellow" prints "Yellow".
        /// </summary>
        static string ColorName(string c) { return string.IsNullOrEmpty(c) || c == "any" ? "any colour" : Title(c); }
        static string AlignButton(string v, out string key)
        {
            // Returns the button label and sets the shortcut through key. Null counts as left,
            // "center" and "centre" both give Center with Ctrl+E, and any other value, for example
            // "top", falls to Align Left with Ctrl+L.
            switch ((v ?? "left").ToLowerInvariant())
            {
                case "center": case "centre": key = "Ctrl+E"; return "Center";
                case "right":  key = "Ctrl+R"; return "Align Right";
                case "justify":key = "Ctrl+J"; return "Justify";
                default:       key = "Ctrl+L"; return "Align Left";
            }
        }

        // ------------------------------------------------------------------ Word

        static void Build(Exercise ex, Question q, Dictionary<string, object> c, string type, out string steps, out string common)
        {
            // Both outputs start empty, so every case leaves them assigned, even one that sets
            // only steps.
            common = ""; steps = "";
            // A FontName that contains DevLys in any letter case marks the exercise as Hindi; only
            // the header and footer case uses this, to add the DevLys typing instruction and the
            // Mangal mistake.
            bool hindi = ex.FontName != null && ex.FontName.IndexOf("DevLys", StringComparison.OrdinalIgnoreCase) >= 0;
            int para = (int)J.N(c, "para", 1);
            // Built for every type but used only by para_font, which needs the whole text
            // selected; the other paragraph cases only need the cursor inside the paragraph.
            string paraStep = "Select the whole text of paragraph " + para + " (click at its start, then Shift+click at its end; or triple-click it). Paragraphs are counted from the first line of the document.";

            switch (type)
            {
                case "para_font":
                {
                    // A check without "value" is treated as true, which means the effect is to be
                    // switched on.
                    string prop = J.S(c, "prop", "bold"); object val = c.ContainsKey("value") ? c["value"] : true;
                    steps = Numbered(paraStep, FontButton(prop, val)); common = FontCommon(prop, true);
                    // Only a real bool false reaches this branch, and a string "false" does not.
                    // It rebuilds the steps with an OFF note, so prop italic gives "...or press
                    // Ctrl+I (this time the effect must be OFF)", and it keeps the same common
                    // line.
                    if (val is bool && !((bool)val))
                        steps = Numbered(paraStep, FontButton(prop, val) + " (this time the effect must be OFF)");
                    break;
                }
                case "para_align":
                {
                    string key; string btn = AlignButton(J.S(c, "value", "left"), out key);
                    steps = Numbered("Click anywhere inside paragraph " + para + ".", "Home tab > Paragraph group > click " + btn + " (" + key + ").");
                    common = "The cursor was in a different paragraph, or a different alignment button was used.";
                    break;
                }
                case "para_line_spacing":
                {
                    // "0.##" with invariant culture prints at most two decimals and drops trailing
                    // zeros: 1.15 prints 1.15, 1.5 prints 1.5 and 2.0 prints 2.
                    double lsv = J.N(c, "value", 1.15); string v = lsv.ToString("0.##", CultureInfo.InvariantCulture);
                    steps = Numbered("Click anywhere inside paragraph " + para + ".",
                                 "Home tab > Paragraph group > click Line and Paragraph Spacing (the up/down arrows icon).",
                                 "Choose " + v + " from the list. (If it is not listed: Line Spacing Options > Line spacing: Multiple > At: " + v + " > OK.)");
                    common = "Another paragraph was selected, a different value (for example 1.5 or 2.0) was picked, or \"Exactly\" was used instead of \"Multiple\".";
                    break;
                }
                case "para_border":
                {
                    steps = Numbered("Click anywhere inside paragraph " + para + ".",
                                 "Home tab > Paragraph group > click the arrow of the Borders button.",
                                 "Choose Outside Borders (this gives a box on all four sides).");
                    common = "Only one side border (for example Bottom Border, the default button) was applied, or the border was given to a different paragraph.";
                    break;
                }
                case "para_list":
                {
                    // Only the exact lower-case string "numbered" gives Numbering; any other kind,
                    // including "Numbered" or "bullet", gives Bullets.
                    bool numbered = J.S(c, "kind", "numbered") == "numbered";
                    // Without a "paras" key the single paragraph number is wrapped in a one-item
                    // list, so the label code below serves both shapes.
                    var ps = c.ContainsKey("paras") ? J.L(c["paras"]) : new List<object> { J.N(c, "para", 1) };
                    var lbl = new List<string>();
                    foreach (object p in ps) lbl.Add(Convert.ToString(p));
                    // Numbers are joined with " and ", so paras 2, 3 and 4 read "paragraph 2 and 3
                    // and 4"; a whole-number double prints without decimals.
                    string label = string.Join(" and ", lbl.ToArray());
                    steps = Numbered("Select paragraph " + label + " together (drag the mouse from the start of the first to the end of the last).",
                                 "Home tab > Paragraph group > click " + (numbered ? "Numbering (1. 2. 3.)" : "Bullets") + ".");
                    common = "Only one of the paragraphs was converted, or " + (numbered ? "Bullets was clicked instead of Numbering." : "Numbering was clicked instead of Bullets.");
                    break;
                }
                case "margins":
                {
                    string preset = J.S(c, "preset", "normal");
                    // Only narrow, moderate and wide get their own description. Any other preset
                    // gets the Normal text while Title keeps its own name, so "custom" reads
                    // "Custom - Normal (1" on all sides)".
                    string desc = preset == "narrow" ? "Narrow (0.5\" on all four sides)" : preset == "moderate" ? "Moderate" : preset == "wide" ? "Wide" : "Normal (1\" on all sides)";
                    steps = Numbered("Page Layout tab > Page Setup group > click Margins.", "Choose " + Title(preset) + " - " + desc + ".");
                    common = "A different preset (Normal / Moderate / Wide) was chosen, or only one margin was typed by hand.";
                    break;
                }
                case "table_row_font":
                {
                    string prop = J.S(c, "prop", "bold"); int row = (int)J.N(c, "row", 1);
                    // Unlike para_font there is no OFF variant here: a false value produces the
                    // same button step as true.
                    steps = Numbered("Move the mouse just to the left of row " + row + " of the table until it becomes an arrow, then click to select the whole row (or: click in the row > Table Tools > Layout > Select > Select Row).",
                                 FontButton(prop, c.ContainsKey("value") ? c["value"] : true));
                    common = "The wrong row was selected (rows are counted from the top row of the table, the heading row is row 1), or only one cell of the row was formatted.";
                    break;
                }
                case "table_col_font":
                {
                    string prop = J.S(c, "prop", "bold"); int col = (int)J.N(c, "col", 1);
                    steps = Numbered("Move the mouse just above column " + col + " of the table until it becomes a small black arrow, then click to select the whole column (or: click in the column > Table Tools > Layout > Select > Select Column).",
                                 FontButton(prop, c.ContainsKey("value") ? c["value"] : true));
                    common = "The wrong column was selected (columns are counted from the left), or only some cells of the column were formatted.";
                    break;
                }
                case "table_font":
                {
                    string prop = J.S(c, "prop", "size");
                    steps = Numbered("Click inside the table, then click the small square with a cross at the top-left corner of the table to select the whole table (or: Table Tools > Layout > Select > Select Table).",
                                 FontButton(prop, c.ContainsKey("value") ? c["value"] : true));
                    common = "Only a few cells were selected, so some cells kept the old formatting.";
                    break;
                }
                case "table_row_shading":
                {
                    int row = (int)J.N(c, "row", 1);
                    steps = Numbered("Select row " + row + " of the table (click to the left of the row).",
                                 "Table Tools > Design tab > Table Styles group > click Shading and choose " + ColorName(J.S(c, "color", "any")) + ".");
                    common = "The shading was applied to a different row or only to some cells.";
                    break;
                }
                case "page_color":
                    steps = Numbered("Design tab > Page Background group > click Page Color.", "Choose " + ColorName(J.S(c, "color", "yellow")) + " from the colour palette.");
                    common = "Highlight or Shading was used instead of Page Color, or a different colour was chosen.";
                    break;
                case "header":
                case "footer":
                {
                    bool hdr = type == "header"; string region = hdr ? "Header" : "Footer";
                    // Quoted pulls the wanted text from the question wording; when it finds
                    // nothing, the typing step falls back to "the required text".
                    string want = Quoted(q.Text);
                    var s = new List<string>();
                    s.Add("Insert tab > Header & Footer group > click " + region + " > Edit " + region + " (or double-click at the " + (hdr ? "top" : "bottom") + " of the page).");
                    s.Add("Type" + (want.Length > 0 ? " the text: " + want : " the required text") + (hindi ? " using the Hindi (DevLys) typing keyboard, exactly like the document text." : "."));
                    // The bold and alignment steps are added between typing and closing only when
                    // asked for; Numbered then numbers whatever list results, so the numbering
                    // stays gapless.
                    if (J.B(c, "bold")) s.Add("Select the typed text and press Ctrl+B (Bold).");
                    if (J.Has(c, "align"))
                    {
                        string key; string btn = AlignButton(J.S(c, "align", "left"), out key);
                        s.Add("Home tab > Paragraph group > click " + btn + " (" + key + ").");
                    }
                    s.Add("Click Close Header and Footer (or double-click the document body).");
                    steps = Numbered(s.ToArray());
                    common = "The text was typed in the document body instead of the " + region.ToLowerInvariant() + ", or the spelling does not match" + (hindi ? ", or Unicode Hindi (Mangal) was typed instead of the DevLys font text" : "") + ". The required formatting must also be applied.";
                    break;
                }
                case "watermark":
                {
                    string orient = J.S(c, "orientation", "any");
                    // Only "horizontal" and "diagonal" get specific gallery advice; any other
                    // orientation, including "any", just asks for any watermark.
                    steps = Numbered("Design tab > Page Background group > click Watermark.",
                                 orient == "horizontal" ? "Choose a horizontal one (for example CONFIDENTIAL 2), or: Custom Watermark > Text watermark > type text > Layout: Horizontal > OK."
                                 : orient == "diagonal" ? "Choose a diagonal one (for example CONFIDENTIAL 1), or: Custom Watermark > Text watermark > Layout: Diagonal > OK."
                                 : "Choose any watermark from the gallery.");
                    // Only the horizontal case names the diagonal-default trap; diagonal and every
                    // other orientation share the generic line.
                    common = orient == "horizontal" ? "A diagonal watermark was chosen (most built-in watermarks are diagonal by default)." : "The watermark was not inserted from the Design > Watermark option.";
                    break;
                }
                case "body_contains":
                    steps = Numbered("Click in the document body and type the required text exactly as given in the question.");
                    common = "The text is missing or has a spelling difference.";
                    break;
                case "table_exists":
                    steps = Numbered("Insert tab > Tables group > Table, then drag over the required number of rows and columns.");
                    common = "No table was found in the document.";
                    break;
                // ---------------------------------------------------------------- Excel

                case "cell_formula":
                {
                    string cell = J.S(c, "cell", "A1");
                    // Which function is being asked?
                    string fn = ""; List<object> cont = null;
                    // The first "contains" entry names the function, with trailing "(" removed, so
                    // ["SUM(", "B2:B6"] gives "SUM". A lone string is first wrapped into a
                    // one-item list.
                    if (J.Has(c, "contains")) { object v = c["contains"]; cont = v is string ? new List<object> { v } : J.L(v); if (cont.Count > 0) fn = Convert.ToString(cont[0]).TrimEnd('('); }
                    // If any question of the exercise has a "sorted" check, the expected result is not shown when the check has an expression.
                    bool ranksort = false; foreach (var qq in ex.Questions) if (J.S(qq.Check, "type") == "sorted") ranksort = true;
                    string formula;
                    // IF is matched in any letter case and gets a full worked formula; other
                    // functions get a range template.
                    if (fn.Equals("IF", StringComparison.OrdinalIgnoreCase))
                    {
                        // Pull the threshold and the two labels out of the question text; a number
                        // joined to letters is a cell's row (E2), not the threshold.
                        var nums = Regex.Match(q.Text ?? "", @"(?<![A-Za-z$\d])\d+"); var lab = Regex.Matches(q.Text ?? "", @"'([^']+)'");
                        string w1 = lab.Count > 0 ? lab[0].Groups[1].Value : "Pass", w2 = lab.Count > 1 ? lab[1].Groups[1].Value : "Fail";
                        // The values above give =IF(<total cell> >= 150, "Pass", "Fail"); when the
                        // text has no free-standing number, the threshold shown is 150.
                        formula = "=IF(<total cell> >= " + (nums.Success ? nums.Value : "150") + ", \"" + w1 + "\", \"" + w2 + "\")";
                    }
                    else if (fn.Length > 0) formula = "=" + fn.ToUpperInvariant() + "(first cell:last cell)  - select the cells with the mouse";
                    else formula = "the formula that the question asks for, using cell references";
                    steps = Numbered("Click cell " + cell + ".",
                                 "Type the formula starting with the = sign:  " + formula,
                                 "Press Enter. " + (J.Has(c, "value") && !(J.Has(c, "expr") && ranksort) ? "The correct result is " + J.N(c, "value", 0).ToString("0.####", CultureInfo.InvariantCulture) + "." : "Check that the result is right for the data in that row."));
                    common = "The answer was typed as a number instead of using " + (fn.Length > 0 ? "the " + fn.ToUpperInvariant() + " function" : "a formula") + ", the = sign was forgotten, or the wrong cell range was selected.";
                    break;
                }
                case "cell_value":
                    steps = Numbered("Click cell " + J.S(c, "cell", "A1") + " and type the required value, then press Enter.");
                    common = "The value in the cell is different from the one asked.";
                    break;
                case "cell_font":
                {
                    string prop = J.S(c, "prop", "bold");
                    // As in the Word cases, a missing value counts as true for the font button.
                    steps = Numbered("Select the range " + J.S(c, "range", "") + " (click the first cell and drag to the last cell).", FontButton(prop, c.ContainsKey("value") ? c["value"] : true));
                    common = "A part of the range was selected, or the button was clicked twice (second click switches it off).";
                    break;
                }
                case "cell_fill":
                    steps = Numbered("Select the range " + J.S(c, "range", "") + ".", "Home tab > Font group > click the arrow of Fill Color (paint bucket) and choose " + ColorName(J.S(c, "color", "yellow")) + ".");
                    common = "Font Color (the letter A) was used instead of Fill Color, or the range was not fully selected.";
                    break;
                case "cell_align":
                {
                    // Excel alignment defaults to center; AlignButton's label goes into the step,
                    // but its shortcut key is left out.
                    string key; string btn = AlignButton(J.S(c, "value", "center"), out key);
                    steps = Numbered("Select the range " + J.S(c, "range", "") + ".", "Home tab > Alignment group > click " + btn + " (the horizontal alignment button, not the vertical one).");
                    common = "The vertical alignment (Top / Middle / Bottom) was changed instead of the horizontal one, or the range was not fully selected.";
                    break;
                }
                case "cell_numfmt":
                    steps = Numbered("Select the range " + J.S(c, "range", "") + ".", "Home tab > Number group > click Increase Decimal until 2 decimal places show (or: right-click > Format Cells > Number > Decimal places: 2 > OK).");
                    common = "The number format was applied to a part of the range, or the wrong number of decimal places is shown.";
                    break;
                case "border":
                    steps = Numbered("Select the range " + J.S(c, "range", "") + ".", "Home tab > Font group > click the arrow of the Borders button > choose All Borders.");
                    common = "Only Outside Borders or a single side border was applied, or the range was not fully selected.";
                    break;
                case "merged":
                    steps = Numbered("Select the cells " + J.S(c, "range", "") + ".", "Home tab > Alignment group > click Merge & Center.");
                    common = "The wrong cells were selected, or Center was used without merging.";
                    break;
                case "col_width":
                    // The minimum width is printed with up to two decimals, so 15 prints 15 and
                    // 12.75 prints 12.75.
                    steps = Numbered("Click the column letter " + J.S(c, "col", "A") + " to select the column.", "Home tab > Cells group > Format > Column Width.", "Type " + J.N(c, "min", 15).ToString("0.##", CultureInfo.InvariantCulture) + " (or more) > OK.");
                    common = "The width of a different column was changed, or the width is smaller than asked.";
                    break;
                case "sheet_name":
                    steps = Numbered("Double-click the sheet tab at the bottom (or right-click it > Rename).", "Type  " + J.S(c, "value", "Sheet1") + "  and press Enter.");
                    common = "The name has a spelling or capital-letter difference, or the cell text was changed instead of the sheet tab.";
                    break;
                case "autofilter":
                    steps = Numbered("Click any cell inside the header row of the table.", "Data tab > Sort & Filter group > click Filter (or press Ctrl+Shift+L).");
                    common = "Filter was not applied, or it was switched on and then off again.";
                    break;
                case "chart":
                    steps = Numbered("Select the data you want to chart (including the headings).", "Insert tab > Charts group > choose a chart, for example Column > Clustered Column.");
                    common = "No chart was inserted in the sheet.";
                    break;
                case "freeze":
                    steps = Numbered("View tab > Window group > click Freeze Panes.", "Choose Freeze Top Row.");
                    common = "Split was used instead of Freeze Panes, or a different freeze option was chosen.";
                    break;
                case "sorted":
                {
                    // Only the exact string "desc" gives descending; any other order, such as
                    // "DESC", gives ascending.
                    string order = J.S(c, "order", "asc") == "desc" ? "Sort Z to A (descending)" : "Sort A to Z (ascending)";
                    steps = Numbered("Click one cell inside the column that has to be sorted.",
                                 "Data tab > Sort & Filter group > click " + order + ".",
                                 "If Excel asks, choose \"Expand the selection\" so that the other columns move together with the names.");
                    common = "Only one column was sorted (\"Continue with the current selection\"), so the names no longer match their marks / other columns.";
                    break;
                }
                case "sheet_count":
                    // The step gives no target count, so the same text serves both adding and
                    // removing sheets.
                    steps = Numbered("Use the + button next to the sheet tabs to add a sheet (or right-click a tab > Delete to remove one) until the asked number of sheets remains.");
                    common = "The number of sheets is different from the one asked.";
                    break;
                default:
                    // No common line is set here, so for an unknown type the mistake text carries
                    // only the checker line.
                    steps = Numbered("Read the question again and do exactly what it asks.", "Check the result on the screen before pressing Submit.");
                    break;
            }
        }
    }
}
