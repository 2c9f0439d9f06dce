/*
 * STAND-IN for Microsoft Word and Microsoft Excel, which can't run here. It is not Office: it keeps
 * what the program assigns and gives it back, so that the program's own build, setup and check code
 * runs end to end. Word.Application and Excel.Application carry the ProgIds that the test session's
 * CreateObject asks for, and every object answers the program's late-bound Com helpers through
 * IDispatchLike. There is no layout, no calculation (formula results and Evaluate read as empty)
 * and no Word XML (WordOpenXML reads ""). Visible shows one plain read-only window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EffTest;

namespace OfficeStandIn
{
    /// <summary>
    /// An Office object: keeps what is assigned to it. A member never assigned reads as its default,
    /// else as a child object of its own (the same one for the same member and arguments), which
    /// also reads as an empty value: 0, "" or false.
    /// </summary>
    public class Obj : IDispatchLike, IConvertible
    {
        protected readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Obj> kids = new Dictionary<string, Obj>(StringComparer.OrdinalIgnoreCase);
        protected Dictionary<string, object> Defaults;

        public Obj(Dictionary<string, object> defaults) { Defaults = defaults; }

        public virtual object Invoke(string name, object[] args)
        {
            object v;
            bool plain = args == null || args.Length == 0;
            // In this stub, a member that was never assigned and has no default returns a child
            // object that converts to 0, "" or false, whereas Word and Excel return the member's
            // real value or raise an error for an unknown member.
            if (plain && Props.TryGetValue(name, out v)) return v;
            if (plain && Defaults != null && Defaults.TryGetValue(name, out v)) return v;
            return Kid(name, args);
        }

        public virtual void Assign(string name, object value) { Props[name] = Office(value); }

        // Word gives booleans as -1/0 and sizes as single precision.
        protected virtual object Office(object v)
        {
            if (v is bool) return (bool)v ? -1 : 0;
            if (v is double) return (float)(double)v;
            return v;
        }

        public Obj Kid(string name, object[] args)
        {
            string key = name + "(" + (args == null ? "" : string.Join(",", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.InvariantCulture)))) + ")";
            Obj k;
            if (!kids.TryGetValue(key, out k)) kids[key] = k = new Obj(Defaults);
            return k;
        }

        public override string ToString() { return ""; }
        public TypeCode GetTypeCode() { return TypeCode.Object; }
        public bool ToBoolean(IFormatProvider p) { return false; }
        public byte ToByte(IFormatProvider p) { return 0; }
        public char ToChar(IFormatProvider p) { return '\0'; }
        public DateTime ToDateTime(IFormatProvider p) { return DateTime.MinValue; }
        public decimal ToDecimal(IFormatProvider p) { return 0; }
        public double ToDouble(IFormatProvider p) { return 0; }
        public short ToInt16(IFormatProvider p) { return 0; }
        public int ToInt32(IFormatProvider p) { return 0; }
        public long ToInt64(IFormatProvider p) { return 0; }
        public sbyte ToSByte(IFormatProvider p) { return 0; }
        public float ToSingle(IFormatProvider p) { return 0; }
        public string ToString(IFormatProvider p) { return ""; }
        public object ToType(Type t, IFormatProvider p) { return Convert.ChangeType(0, t, p); }
        public ushort ToUInt16(IFormatProvider p) { return 0; }
        public uint ToUInt32(IFormatProvider p) { return 0; }
        public ulong ToUInt64(IFormatProvider p) { return 0; }
    }

    /// <summary>A collection: Add appends, Count counts, Item(i) from 1 or by Name.</summary>
    public class Coll : Obj
    {
        public readonly List<object> Items = new List<object>();
        readonly Func<object[], object> make;

        public Coll(Dictionary<string, object> defaults, Func<object[], object> make) : base(defaults) { this.make = make; }

        public override object Invoke(string name, object[] args)
        {
            if (make != null && name.StartsWith("Add", StringComparison.OrdinalIgnoreCase)) { object o = make(args); Items.Add(o); return o; }
            switch (name.ToLowerInvariant())
            {
                case "count": return Items.Count;
                case "item":
                    // A name that matches no item returns null in this stub, whereas Word and
                    // Excel raise an error.
                    if (args[0] is string)
                        return Items.Find(x => string.Equals(Convert.ToString(((IDispatchLike)x).Invoke("Name", null)), (string)args[0], StringComparison.OrdinalIgnoreCase));
                    return Items[Convert.ToInt32(args[0]) - 1];
            }
            return base.Invoke(name, args);
        }
    }

    /// <summary>The application's one window: what the document or sheet holds, read-only.</summary>
    public abstract class App : Obj
    {
        Form window;

        protected App(Dictionary<string, object> defaults) : base(defaults) { }

        protected abstract string Title { get; }
        protected abstract string Listing();

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "hwnd": return window == null ? 0 : window.Handle.ToInt32();
                // Quit ignores its save argument here and only closes the window, whereas Word
                // uses that argument to decide whether to save open documents.
                case "quit": if (window != null) { window.Close(); window = null; } return null;
            }
            return base.Invoke(name, args);
        }

        public override void Assign(string name, object value)
        {
            base.Assign(name, value);
            if (string.Equals(name, "Visible", StringComparison.OrdinalIgnoreCase) && Convert.ToBoolean(value) && window == null)
            {
                window = new Form { Text = Title + " (stand-in)", ClientSize = new Size(640, 480) };
                window.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = Listing() });
                window.Show();
            }
        }
    }

    // ------------------------------------------------------------------ Word

    [ComVisible(true), ProgId("Word.Application")]
    public class WordApplication : App
    {
        /// <summary>
        /// WordOpenXML reads "" by default here, so WordXml finds no runs, borders or drop caps,
        /// whereas Word returns the document's XML package.
        /// </summary>
        internal static readonly Dictionary<string, object> WordDefaults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "TopMargin", 72f }, { "BottomMargin", 72f }, { "LeftMargin", 72f }, { "RightMargin", 72f },
            { "Color", -16777216 }, { "BackgroundPatternColor", -16777216 }, { "ForegroundPatternColor", -16777216 },
            { "Underline", 0 }, { "Alignment", 0 }, { "WordOpenXML", "" }
        };
        readonly Coll docs;

        public WordApplication() : base(WordDefaults)
        {
            docs = new Coll(WordDefaults, a => new Document(this));
        }

        protected override string Title { get { return "Word"; } }

        protected override string Listing()
        {
            Document d = docs.Items.Count > 0 ? (Document)docs.Items[docs.Items.Count - 1] : null;
            return d == null ? "" : d.Body.Text.TrimEnd('\r').Replace("\r", "\r\n");
        }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "documents": return docs;
                // With no document open this returns null, whereas Word raises an error for
                // ActiveDocument.
                case "activedocument": return docs.Items.Count > 0 ? docs.Items[docs.Items.Count - 1] : null;
            }
            return base.Invoke(name, args);
        }

        internal void Closed(Document d) { docs.Items.Remove(d); }
    }

    /// <summary>A run of text whose paragraphs each end with "\r": the body, a header or footer, a cell.</summary>
    public class Story
    {
        public string Text = "\r";
        public readonly List<Paragraph> Paras = new List<Paragraph>();

        public Story() { Paras.Add(new Paragraph(this)); }

        public int StartOf(Paragraph p)
        {
            int i = Paras.IndexOf(p), s = 0;
            for (int k = 0; k < i; k++) s = Text.IndexOf('\r', s) + 1;
            return s;
        }

        public Paragraph At(int pos)
        {
            int i = 0;
            for (int k = 0; k < Math.Min(pos, Text.Length - 1); k++) if (Text[k] == '\r') i++;
            return Paras[Math.Min(i, Paras.Count - 1)];
        }

        // Replaces [s, e); the story's last paragraph mark always stays.
        public void Replace(int s, int e, string text)
        {
            e = Math.Min(e, Text.Length - 1);
            s = Math.Min(s, e);
            int at = Paras.IndexOf(At(s));
            int delta = Count(text) - Count(Text.Substring(s, e - s));
            Text = Text.Substring(0, s) + text + Text.Substring(e);
            for (; delta > 0; delta--) Paras.Insert(at + 1, new Paragraph(this));
            for (; delta < 0; delta++) Paras.RemoveAt(at + 1);
        }

        static int Count(string t) { int n = 0; foreach (char c in t) if (c == '\r') n++; return n; }
    }

    /// <summary>A paragraph: its own ParagraphFormat (this object) and Font.</summary>
    public class Paragraph : Obj
    {
        readonly Story story;
        public readonly Obj Font = new Obj(WordApplication.WordDefaults);

        public Paragraph(Story s) : base(WordApplication.WordDefaults) { story = s; }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "range":
                    int s = story.StartOf(this);
                    return new WRange(story, s, story.Text.IndexOf('\r', s) + 1);
                case "format": case "paragraphformat": return this;
            }
            return base.Invoke(name, args);
        }
    }

    /// <summary>The span [Start, End) of a story; its Font and ParagraphFormat are the paragraph's at Start.</summary>
    public class WRange : Obj
    {
        readonly Story story;
        int start, end;

        public WRange(Story st, int s, int e) : base(WordApplication.WordDefaults) { story = st; start = s; end = e; }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "start": return start;
                case "end": return Math.Min(end, story.Text.Length);
                case "text": return story.Text.Substring(Math.Min(start, story.Text.Length), Math.Max(0, Math.Min(end, story.Text.Length) - start));
                // Font is the single font of the paragraph at Start, so setting it formats the
                // whole paragraph, whereas Word formats only the characters in the range.
                case "font": return story.At(start).Font;
                case "paragraphformat": return story.At(start);
                case "borders": case "shading": return story.At(start).Invoke(name, args);
                case "duplicate": return new WRange(story, start, end);
                case "setrange": start = Convert.ToInt32(args[0]); end = Convert.ToInt32(args[1]); return null;
            }
            return base.Invoke(name, args);
        }

        public override void Assign(string name, object value)
        {
            if (!string.Equals(name, "Text", StringComparison.OrdinalIgnoreCase)) { base.Assign(name, value); return; }
            string t = Convert.ToString(value);
            story.Replace(start, end, t);
            if (end != int.MaxValue) end = start + t.Length;
        }
    }

    public class Document : Obj
    {
        readonly WordApplication app;
        public readonly Story Body = new Story();
        readonly Coll tables, sections;

        public Document(WordApplication a) : base(WordApplication.WordDefaults)
        {
            app = a;
            Props["Name"] = "Document1";
            tables = new Coll(Defaults, args => new Table((WRange)args[0], Convert.ToInt32(args[1]), Convert.ToInt32(args[2])));
            sections = new Coll(Defaults, args => new Section());
            sections.Items.Add(new Section());
        }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "content": return new WRange(Body, 0, Body.Text.Length);
                case "range": return new WRange(Body, Convert.ToInt32(args[0]), Convert.ToInt32(args[1]));
                case "paragraphs":
                    Coll c = new Coll(Defaults, null);
                    c.Items.AddRange(Body.Paras);
                    return c;
                case "tables": return tables;
                case "sections": return sections;
                // Close ignores its arguments here and only drops the document from the
                // collection.
                case "close": app.Closed(this); return null;
            }
            return base.Invoke(name, args);
        }
    }

    /// <summary>A table placed at a range's start; its cells are stories of their own.</summary>
    public class Table : Obj
    {
        readonly int at, rows, cols;

        public Table(WRange place, int r, int c) : base(WordApplication.WordDefaults)
        {
            at = Convert.ToInt32(place.Invoke("Start", null)); rows = r; cols = c;
            Kid("Rows", null).Assign("Count", r);
            Kid("Columns", null).Assign("Count", c);
        }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                // Range here is an empty range in a new story, not the table's cells as in Word.
                case "range": return new WRange(new Story(), at, at);
                case "cell":
                    if (Convert.ToInt32(args[0]) > rows || Convert.ToInt32(args[1]) > cols) throw new ArgumentException("The requested member of the collection does not exist.");
                    Obj cell = Kid("Cell", args);
                    // Each cell's text lives in its own story, so it never appears in the
                    // document's Content text, whereas Word includes table text there.
                    if (!(cell.Invoke("Range", null) is WRange)) cell.Assign("Range", new StoryRange(new Story()));
                    return cell;
            }
            return base.Invoke(name, args);
        }
    }

    /// <summary>A section with its own header and footer stories.</summary>
    public class Section : Obj
    {
        public Section() : base(WordApplication.WordDefaults)
        {
            foreach (string part in new[] { "Headers", "Footers" })
            {
                Story story = new Story();
                Obj hf = new Obj(Defaults);
                hf.Assign("Range", new StoryRange(story));
                hf.Assign("Shapes", new Coll(Defaults, a => new Obj(Defaults)));
                Coll c = new Coll(Defaults, null);
                c.Items.Add(hf);
                Props[part] = c;
            }
        }
    }

    /// <summary>A whole story's range, which follows its text as it changes.</summary>
    public class StoryRange : WRange
    {
        readonly Story story;
        public StoryRange(Story s) : base(s, 0, int.MaxValue) { story = s; }
        public override object Invoke(string name, object[] args)
        {
            if (name.Equals("Duplicate", StringComparison.OrdinalIgnoreCase)) return new WRange(story, 0, story.Text.Length);
            return base.Invoke(name, args);
        }
    }

    // ------------------------------------------------------------------ Excel

    [ComVisible(true), ProgId("Excel.Application")]
    public class ExcelApplication : App
    {
        internal static readonly Dictionary<string, object> ExcelDefaults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "Ready", true }, { "Interior.ColorIndex", -4142 }, { "Interior.Color", 16777215 }, { "NumberFormat", "General" },
            { "Font.Bold", false }, { "Font.Italic", false }, { "Font.Underline", -4142 }, { "Font.Name", "Calibri" },
            { "Font.Size", 11.0 }, { "Font.Color", 0 }, { "HorizontalAlignment", 1 }, { "MergeCells", false }, { "Formula", "" }, { "Borders.LineStyle", -4142 }
        };
        readonly Coll books;

        public ExcelApplication() : base(ExcelDefaults)
        {
            books = new Coll(ExcelDefaults, a => new Workbook(this));
        }

        protected override string Title { get { return "Excel"; } }

        protected override object Office(object v) { return v; }

        protected override string Listing()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Workbook b in books.Items) foreach (Worksheet s in b.Sheets.Items) s.List(sb);
            return sb.ToString();
        }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "workbooks": return books;
                case "activeworkbook": return books.Items.Count > 0 ? books.Items[books.Items.Count - 1] : null;
            }
            return base.Invoke(name, args);
        }

        internal void Closed(Workbook b) { books.Items.Remove(b); }
    }

    public class Workbook : Obj
    {
        readonly ExcelApplication app;
        public readonly Coll Sheets;

        public Workbook(ExcelApplication a) : base(ExcelApplication.ExcelDefaults)
        {
            app = a;
            Props["Name"] = "Book1";
            Props["Application"] = a;
            Sheets = new Coll(Defaults, args => new Worksheet(this, "Sheet" + (Sheets.Items.Count + 1)));
            Sheets.Items.Add(new Worksheet(this, "Sheet1"));
        }

        protected override object Office(object v) { return v; }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "worksheets": case "sheets": return Sheets;
                case "close": app.Closed(this); return null;
            }
            return base.Invoke(name, args);
        }
    }

    /// <summary>A sheet keeps every assignment to its cells in order; a cell reads the last one that covers it.</summary>
    public class Worksheet : Obj
    {
        readonly Workbook book;
        internal readonly List<KeyValuePair<int[], KeyValuePair<string, object>>> Sets = new List<KeyValuePair<int[], KeyValuePair<string, object>>>();
        readonly Dictionary<string, XRange> ranges = new Dictionary<string, XRange>(StringComparer.OrdinalIgnoreCase);

        public Worksheet(Workbook b, string name) : base(ExcelApplication.ExcelDefaults)
        {
            book = b;
            Props["Name"] = name;
            Props["Parent"] = b;
        }

        protected override object Office(object v) { return v; }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "cells": return Range(1, 1, 0, 0);
                case "columns": return Range(1, 1, 0, 0);
                case "range": return Address(Convert.ToString(args[0]) + (args.Length > 1 ? ":" + Convert.ToString(args[1]) : ""));
                // Evaluate always returns null here, whereas Excel evaluates the expression.
                case "evaluate": return null;
                case "delete": book.Sheets.Items.Remove(this); return null;
            }
            return base.Invoke(name, args);
        }

        // "B2", "A1:C3", "C:C" or "4:4"; 0 stands for no end.
        XRange Address(string a)
        {
            Match m = Regex.Match(a.Replace("$", "").ToUpperInvariant(), @"^([A-Z]*)([0-9]*)(?::([A-Z]*)([0-9]*))?$");
            if (!m.Success) throw new ArgumentException("Range " + a);
            int c1 = Col(m.Groups[1].Value), r1 = Row(m.Groups[2].Value);
            int c2 = m.Groups[3].Success ? Col(m.Groups[3].Value) : c1, r2 = m.Groups[4].Success ? Row(m.Groups[4].Value) : r1;
            return Range(Math.Max(r1, 1), Math.Max(c1, 1), r2, c2);
        }

        static string Letters(int c) { string s = ""; for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s; return s; }
        static int Row(string s) { return s.Length == 0 ? 0 : int.Parse(s); }
        static int Col(string s) { int n = 0; foreach (char ch in s) n = n * 26 + (ch - 'A' + 1); return n; }

        internal XRange Range(int r1, int c1, int r2, int c2)
        {
            string key = r1 + "," + c1 + "," + r2 + "," + c2;
            XRange x;
            if (!ranges.TryGetValue(key, out x)) ranges[key] = x = new XRange(this, new[] { r1, c1, r2, c2 }, "");
            return x;
        }

        internal object Read(int r, int c, string path)
        {
            string general = Regex.Replace(path, @"^Borders\.-?[0-9]+\.", "Borders.");   // one edge reads what all edges were given
            for (int i = Sets.Count - 1; i >= 0; i--)
            {
                int[] b = Sets[i].Key;
                string set = Sets[i].Value.Key;
                if ((set.Equals(path, StringComparison.OrdinalIgnoreCase) || set.Equals(general, StringComparison.OrdinalIgnoreCase)) && r >= b[0] && c >= b[1] && (b[2] == 0 || r <= b[2]) && (b[3] == 0 || c <= b[3]))
                    return Sets[i].Value.Value;
            }
            object v;
            return Defaults.TryGetValue(general, out v) ? v : null;
        }

        // the filled area, which bounds a whole row or column
        internal int[] Used()
        {
            int rows = 1, cols = 1;
            foreach (var s in Sets) { rows = Math.Max(rows, s.Key[2] == 0 ? s.Key[0] : s.Key[2]); cols = Math.Max(cols, s.Key[3] == 0 ? s.Key[1] : s.Key[3]); }
            return new[] { rows, cols };
        }

        internal void List(StringBuilder sb)
        {
            int[] u = Used();
            sb.Append("[" + Props["Name"] + "]\r\n");
            for (int r = 1; r <= u[0]; r++)
                for (int c = 1; c <= u[1]; c++)
                {
                    object v = Read(r, c, "Formula");
                    if (Convert.ToString(v).Length == 0) v = Read(r, c, "Value2");
                    if (v != null) sb.Append(Letters(c) + r + ": " + Convert.ToString(v, CultureInfo.InvariantCulture) + "\r\n");
                }
        }
    }

    /// <summary>Cells of a sheet, or one part of them (Font, Interior, a border edge) by path.</summary>
    public class XRange : Obj
    {
        readonly Worksheet sheet;
        readonly int[] box;      // r1, c1, r2, c2 (0 = no end)
        readonly string path;

        public XRange(Worksheet s, int[] b, string p) : base(ExcelApplication.ExcelDefaults) { sheet = s; box = b; path = p; }

        public override object Invoke(string name, object[] args)
        {
            string n = name.ToLowerInvariant();
            bool plain = args == null || args.Length == 0;
            if (n == "font" || n == "interior" || n == "borders") return Part(name + ".");
            if (n == "item" && path == "Borders.") return Part(path + Convert.ToString(args[0]) + ".");
            if (n == "item") return sheet.Range(box[0] + Convert.ToInt32(args[0]) - 1, box[1] + Convert.ToInt32(args[1]) - 1, box[0] + Convert.ToInt32(args[0]) - 1, box[1] + Convert.ToInt32(args[1]) - 1);
            switch (n)
            {
                case "row": return box[0];
                case "column": return box[1];
                case "worksheet": case "parent": return sheet;
                // Select, Activate and AutoFit do nothing in this stub.
                case "select": case "activate": case "autofit": return null;
                case "merge": Assign("MergeCells", true); return null;
                case "value": return Shared("Value2");
                // Text gives the raw stored value as an invariant string, whereas Excel gives the
                // formatted text shown in the cell.
                case "text": return Convert.ToString(Shared("Value2"), CultureInfo.InvariantCulture);
                case "hasformula": return Convert.ToString(Shared("Formula")).StartsWith("=");
            }
            if (!plain) return base.Invoke(name, args);
            return Shared(path + name);
        }

        readonly Dictionary<string, XRange> parts = new Dictionary<string, XRange>(StringComparer.OrdinalIgnoreCase);
        XRange Part(string p)
        {
            XRange x;
            if (!parts.TryGetValue(p, out x)) parts[p] = x = new XRange(sheet, box, p);
            return x;
        }

        // The value every cell shares, or null where they differ.
        object Shared(string p)
        {
            int[] u = sheet.Used();
            int r2 = box[2] == 0 ? Math.Max(u[0], box[0]) : box[2], c2 = box[3] == 0 ? Math.Max(u[1], box[1]) : box[3];
            object first = sheet.Read(box[0], box[1], p);
            for (int r = box[0]; r <= r2; r++)
                for (int c = box[1]; c <= c2; c++)
                    if (!Equals(sheet.Read(r, c, p), first)) return null;
            return first;
        }

        void Set(string p, object v) { sheet.Sets.Add(new KeyValuePair<int[], KeyValuePair<string, object>>(box, new KeyValuePair<string, object>(p, v))); }

        protected override object Office(object v) { return v; }

        public override void Assign(string name, object value)
        {
            string p = path + name;
            if (p.Equals("Value", StringComparison.OrdinalIgnoreCase) || p.Equals("Value2", StringComparison.OrdinalIgnoreCase)
                || (p.Equals("Formula", StringComparison.OrdinalIgnoreCase) && !Convert.ToString(value).StartsWith("=")))
            {
                Set("Value2", value);
                Set("Formula", "");
                return;
            }
            // Assigning a formula sets Value2 to null here, whereas Excel calculates and stores
            // the formula's result.
            if (p.Equals("Formula", StringComparison.OrdinalIgnoreCase)) { Set("Formula", value); Set("Value2", null); return; }
            if (p.Equals("Interior.Color", StringComparison.OrdinalIgnoreCase)) Set("Interior.ColorIndex", 1);
            Set(p, value);
        }
    }
}
