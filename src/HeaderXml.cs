using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EffTest
{
    /// One header paragraph split into up to three columns (left, centre, right),
    /// with the page-number and date fields found in each column.
    public class Hdr3Para
    {
        public string[] Text = new string[] { "", "", "" };
        public bool[] Page = new bool[3];
        public bool[] Date = new bool[3];
        public int Cols = 1;
    }

    /// Reads header XML into paragraphs of up to three columns.
    public static class Hdr3Xml
    {
        // Keeps the part from <w:body> on and drops paragraph, run, content-control
        // and section properties.
        private static string Strip(string xml)
        {
            int b = xml.IndexOf("<w:body", System.StringComparison.Ordinal);
            if (b >= 0) xml = xml.Substring(b);
            xml = Regex.Replace(xml, @"<w:pPr>.*?</w:pPr>", "",
                RegexOptions.Singleline);
            xml = Regex.Replace(xml, @"<w:rPr>.*?</w:rPr>", "",
                RegexOptions.Singleline);
            xml = Regex.Replace(xml, @"<w:sdtPr>.*?</w:sdtPr>", "",
                RegexOptions.Singleline);
            xml = Regex.Replace(xml, @"<w:sdtEndPr>.*?</w:sdtEndPr>", "",
                RegexOptions.Singleline);
            xml = Regex.Replace(xml, @"<w:sectPr\b.*?</w:sectPr>", "",
                RegexOptions.Singleline);
            return xml;
        }

        private static string Unesc(string s)
        {
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        private static void Field(Hdr3Para p, int col, string instr)
        {
            string u = (instr ?? "").Trim().ToUpperInvariant();
            int sp = u.IndexOfAny(new char[] { ' ', '\\', '\t' });
            if (sp > 0) u = u.Substring(0, sp);
            if (u == "PAGE") p.Page[col] = true;
            else if (u == "DATE" || u == "TIME" || u == "SAVEDATE" || u == "CREATEDATE" || u == "PRINTDATE")
                p.Date[col] = true;
        }

        /// <summary>Parse header XML into its paragraphs. Each <w:p> starts a new paragraph;
        /// a <w:tab/> moves to the next column (the third is the last), a <w:ptab> moves to
        /// the column of its alignment. Text between a field's begin and separate/end marks
        /// is the field's instruction, not content.</summary>
        public static List<Hdr3Para> Parse(string xml)
        {
            var list = new List<Hdr3Para>();
            if (string.IsNullOrEmpty(xml)) return list;
            xml = Strip(xml);

            Hdr3Para p = null;
            int col = 0, fld = 0;
            var fb = new StringBuilder();

            foreach (Match m in Tok.Matches(xml))
            {
                if (m.Value.StartsWith("<w:p ", System.StringComparison.Ordinal) || m.Value.StartsWith("<w:p>", System.StringComparison.Ordinal)) { p = new Hdr3Para(); list.Add(p); col = 0; fld = 0; continue; }
                if (p == null) { p = new Hdr3Para(); list.Add(p); }
                if (m.Groups["tab"].Success)
                {   if (fld == 0) { col = Math.Min(2, col + 1); p.Cols = Math.Max(p.Cols, col + 1); } }
                else if (m.Value.StartsWith("<w:ptab", System.StringComparison.Ordinal))
                {   string atts = m.Groups["pt"].Value;
                    Match ma = Regex.Match(atts, "alignment=\"(\\w+)\"");
                    string a = ma.Success ? ma.Groups[1].Value : "left";
                    col = a == "center" ? 1 : (a == "right" ? 2 : 0);
                    p.Cols = Math.Max(p.Cols, col + 1);
                }
                else if (m.Groups["t"].Success) { if (fld == 0) p.Text[col] += Unesc(m.Groups["t"].Value); }
                else if (m.Groups["ins"].Success) { fb.Append(Unesc(m.Groups["ins"].Value)); }
                else if (m.Groups["fc"].Success)
                {   string fct = m.Groups["fc"].Value;
                    if (fct == "begin")    { fld = 1; fb.Length = 0; }
                    else if (fct == "separate") { if (fld == 1) Field(p, col, fb.ToString()); fld = 0; }
                    else if (fct == "end")      { if (fld == 1) Field(p, col, fb.ToString()); fld = 0; }
                }
                else if (m.Groups["fs"].Success) { Field(p, col, Unesc(m.Groups["fs"].Value)); }
            }
            return list;
        }

        private static readonly Regex Tok = new Regex(
            @"<w:p[ >]|(?<tab><w:tab\s*/>)|<w:ptab\b(?<pt>[^>]*)/?>|" +
            @"<w:t(?:\s[^>]*)?>(?<t>[^<]*)</w:t>|" +
            @"<w:instrText[^>]*>(?<ins>[^<]*)</w:instrText>|" +
            @"<w:fldChar\b[^>]*?fldCharType=""(?<fc>\w+)""|" +
            @"<w:fldSimple\b[^>]*?instr=""(?<fs>[^""]*)""",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }
}
