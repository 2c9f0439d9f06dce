/*
 * Prepares exercise documents and handles licensing from the user interface. WordSetup and
 * ExcelSetup take an Exercise's setup ops and apply each one through the Com wrappers to an open
 * Word document or Excel sheet. A few op names are handled directly, and any other name goes to
 * the NewWordChecks or NewExcelChecks setup routines. Both skip all work when SetupGuard is
 * disabled, and both lower Com.Retries for the run. FontInstaller makes a bundled TrueType font
 * available to the current user. ActivationForm reads a key, asks EffServer to activate it for
 * this machine, falls back to KeyBook's embedded check on some replies, and stores the result
 * through LicenseStore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EffTest {
/* ---------------- SETUP ENGINE ---------------- */

public static class WordSetup {
    /// <summary>
    /// Applies every setup op of the exercise to the document. An empty op list returns before any
    /// logging or retry change. Each op is logged before and after, and its exception is caught and
    /// logged, so one failing op never stops the ones after it.
    /// </summary>
    public static void Apply(dynamic app, dynamic doc, Exercise ex) {
        if (ex.Setup.Count == 0) return;
        if (SetupGuard.Disabled) { SetupGuard.Log("Word setup skipped (safe_mode.txt)"); return; }
        // The old retry count is saved here and restored in the finally block, so later Com calls
        // get their usual retries back even if the loop throws.
        int oldR = Com.Retries;
        Com.Retries = 2;                                  /* don't freeze on a bad op */
        try {
            // The ops are copied so that sorting never reorders the exercise's own list. The
            // comparer gives watermark ops key 1 and every other op key 0, so watermarks run after
            // all other ops. List.Sort is not a stable sort, so among the non-watermark ops no
            // relative order is promised.
            List<Dictionary<string, object>> ops = new List<Dictionary<string, object>>(ex.Setup);
            ops.Sort((a, b) => (J.S(a, "op", "") == "watermark" ? 1 : 0).CompareTo(J.S(b, "op", "") == "watermark" ? 1 : 0));
            foreach (Dictionary<string, object> op in ops) {
                string name = J.S(op, "op", "");
                SetupGuard.Log("Word " + ex.Id + ": " + name + " ...");
                // One is given the app too, because ops it does not recognise are passed on with
                // it to NewWordChecks.Setup.
                try { One(app, doc, op); SetupGuard.Log("Word " + ex.Id + ": " + name + " done"); }
                catch (Exception e) { SetupGuard.Log("Word " + ex.Id + ": " + name + " failed: " + e.Message); }
            }
        } finally { Com.Retries = oldR; }
    }

    /// <summary>
    /// Runs a single op by its "op" name. Section 1 is fetched up front for the page border,
    /// header, footer and watermark cases, so a document without a first section makes every op
    /// fail here, whatever its name.
    /// </summary>
    static void One(dynamic app, dynamic doc, Dictionary<string, object> op) {
        string name = J.S(op, "op", "");
        dynamic sec = Com.Call(Com.Get(doc, "Sections"), "Item", 1);
        switch (name) {
            case "page_size": {
                dynamic ps = Com.Get(doc, "PageSetup");
                // Defaults are in points: 595.3 x 841.9 is A4 (210 x 297 mm). The JSON numbers are
                // cast to float before they are set.
                Com.Set(ps, "PageWidth", (float)J.N(op, "width", 595.3));
                Com.Set(ps, "PageHeight", (float)J.N(op, "height", 841.9));
                break;
            }
            case "para_border": {
                // The "paras" value is turned into paragraph numbers, with 1 as the default, so an
                // op without "paras" boxes only the first paragraph. Word's Paragraphs.Item is
                // 1-based.
                foreach (int n in CheckHelpers.Ints(op.ContainsKey("paras") ? op["paras"] : null, 1)) {
                    dynamic para = Com.Call(Com.Get(doc, "Paragraphs"), "Item", n);
                    dynamic borders = Com.Get(para, "Borders");
                    int[] sides = { Com.wdBorderTop, Com.wdBorderLeft, Com.wdBorderBottom, Com.wdBorderRight };
                    foreach (int s in sides) {
                        dynamic b = Com.Call(borders, "Item", s);
                        Com.Set(b, "LineStyle", 1);
                        // LineWidth can be refused for some line styles, so a failure here is
                        // ignored and the single line style set above stays in place.
                        try { Com.Set(b, "LineWidth", 6); } catch { }
                    }
                }
                break;
            }
            case "para_shading": {
                foreach (int n in CheckHelpers.Ints(op.ContainsKey("paras") ? op["paras"] : null, 1)) {
                    dynamic para = Com.Call(Com.Get(doc, "Paragraphs"), "Item", n);
                    dynamic sh = Com.Get(para, "Shading");
                    // The colour name, "yellow" by default, is turned into a BGR integer, the byte
                    // order Word's colour properties expect.
                    Com.Set(sh, "BackgroundPatternColor", ColorNames.Bgr(J.S(op, "color", "yellow")));
                }
                break;
            }
            // Only the first section gets the page border, so in a document with several sections
            // the other sections are left unchanged.
            case "page_border": {
                dynamic borders = Com.Get(sec, "Borders");
                int[] sides = { Com.wdBorderTop, Com.wdBorderLeft, Com.wdBorderBottom, Com.wdBorderRight };
                foreach (int s in sides) {
                    dynamic b = Com.Call(borders, "Item", s);
                    Com.Set(b, "LineStyle", 1);
                    try { Com.Set(b, "LineWidth", 8); } catch { }
                }
                break;
            }
            case "header_text": {
                // Item 1 is the primary header. Setting Range.Text replaces anything already in
                // it, including fields.
                dynamic hdr = Com.Call(Com.Get(sec, "Headers"), "Item", 1);
                Com.Set(Com.Get(hdr, "Range"), "Text", J.S(op, "text", "Header"));
                break;
            }
            case "footer_text": {
                dynamic ftr = Com.Call(Com.Get(sec, "Footers"), "Item", 1);
                Com.Set(Com.Get(ftr, "Range"), "Text", J.S(op, "text", "Footer"));
                break;
            }
            case "watermark": {
                dynamic hdr = Com.Call(Com.Get(sec, "Headers"), "Item", 1);
                dynamic shapes = Com.Get(hdr, "Shapes");
                dynamic range = Com.Get(hdr, "Range");
                // Adds a WordArt shape to the primary header, so it shows on every page of the
                // section and runs last by the sort in Apply. The arguments are preset effect 0,
                // the text ("DRAFT" by default), Calibri, size 1, not bold, not italic, position
                // 0,0, anchored to the header range. The size is small because Height and Width
                // are set explicitly below.
                dynamic wm = Com.Call(shapes, "AddTextEffect", 0, J.S(op, "text", "DRAFT"),
                    "Calibri", 1f, 0, 0, 0f, 0f, range);
                /* a recognisable name + visible fill, flagged as a
                   watermark so the checker can tell it is one */
                Com.Set(wm, "Name", "PowerPlusWaterMarkObject1");
                // Each styling step has its own try block, so a property this Word version refuses
                // does not undo the name and fill that were already set.
                try { Com.Set(Com.Get(wm, "TextEffect"), "NormalizedHeight", false); } catch { }
                try { Com.Set(Com.Get(wm, "Line"), "Visible", false); } catch { }
                try {
                    dynamic fill = Com.Get(wm, "Fill");
                    // -1 is msoTrue. The fill is made solid, silver grey (0xC0C0C0) at half
                    // transparency.
                    Com.Set(fill, "Visible", -1);
                    try { Com.Call(fill, "Solid"); } catch { }
                    Com.Set(Com.Get(fill, "ForeColor"), "RGB", 0xC0C0C0);
                    try { Com.Set(fill, "Transparency", 0.5f); } catch { }
                } catch { }
                try { Com.Set(wm, "Rotation", 315f); } catch { }
                try { Com.Set(wm, "LockAspectRatio", -1); } catch { }
                // The aspect ratio is locked before the size is set. The size calls are grouped so
                // a refused Height also skips Width.
                try { Com.Set(wm, "Height", 110f); Com.Set(wm, "Width", 400f); } catch { }
                try {
                    Com.Set(Com.Get(wm, "WrapFormat"), "AllowOverlap", -1);
                    Com.Set(Com.Get(wm, "WrapFormat"), "Type", 3);
                } catch { }
                try {
                    Com.Set(wm, "RelativeHorizontalPosition", 0);
                    Com.Set(wm, "RelativeVerticalPosition", 0);
                } catch { }
                // -999995 is Word's wdShapeCenter, so the shape is centred on the margin-relative
                // positions set just above.
                try { Com.Set(wm, "Left", -999995f); Com.Set(wm, "Top", -999995f); } catch { }
                break;
            }
            default:
                // Any op name without a case here, including a misspelt one, is handed to
                // NewWordChecks.Setup. An unknown op therefore fails or succeeds there and is not
                // silently ignored at this point.
                NewWordChecks.Setup(app, doc, op);
                break;
        }
    }
}

public static class ExcelSetup {
    /// <summary>
    /// Same flow as WordSetup.Apply for one worksheet. The differences: no op reordering, and ops
    /// run in list order.
    /// </summary>
    public static void Apply(dynamic ws, Exercise ex) {
        if (ex.Setup.Count == 0) return;
        if (SetupGuard.Disabled) { SetupGuard.Log("Excel setup skipped (safe_mode.txt)"); return; }
        int oldR = Com.Retries;
        Com.Retries = 2;
        try {
            foreach (Dictionary<string, object> op in ex.Setup) {
                string name = J.S(op, "op", "");
                SetupGuard.Log("Excel " + ex.Id + ": " + name + " ...");
                try { One(ws, op); SetupGuard.Log("Excel " + ex.Id + ": " + name + " done"); }
                catch (Exception e) { SetupGuard.Log("Excel " + ex.Id + ": " + name + " failed: " + e.Message); }
            }
        } finally { Com.Retries = oldR; }
    }
    static void One(dynamic ws, Dictionary<string, object> op) {
        switch (J.S(op, "op", "")) {
            case "fill":
                // The "cells" text is expanded by CheckHelpers.Cells into single addresses, and
                // each one gets its interior colour set separately.
                foreach (string cell in CheckHelpers.Cells(J.S(op, "cells", "A1")))
                    Com.Set(Com.Get(Com.Call(ws, "Range", cell), "Interior"), "Color", ColorNames.Bgr(J.S(op, "color", "yellow")));
                break;
            case "header": {
                dynamic ps = Com.Get(ws, "PageSetup");
                // The text goes into CenterHeader as given, so Excel header codes such as &B or
                // &14 in it are kept.
                Com.Set(ps, "CenterHeader", J.S(op, "text", ""));
                break;
            }
            default:
                // Unrecognised op names go to NewExcelChecks.Setup, like the Word default case.
                NewExcelChecks.Setup(ws, op);
                break;
        }
    }
}

/* ---------------- FONT INSTALL ---------------- */

public static class FontInstaller {
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern int AddFontResource(string file);

    [DllImport("user32.dll")]
    static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr res);

    const uint WM_FONTCHANGE = 0x001D;

    /// <summary>
    /// Makes the bundled DevLys010.ttf font usable without admin rights. If a copy is already in
    /// the system Fonts folder, it returns at once. Otherwise it writes the embedded resource to
    /// the per-user fonts folder (only if the file is not there yet) and registers it under the
    /// current user's Fonts key so it loads at later logons. AddFontResource loads it for the
    /// current session. Any exception is swallowed, so the program still runs without the font.
    /// </summary>
    public static void EnsureDevLys() {
        try {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string userFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows\\Fonts");
            string installed = Path.Combine(fonts, "DevLys010.ttf");
            string userFile = Path.Combine(userFonts, "DevLys010.ttf");
            if (File.Exists(installed)) return;                      /* already a system font */
            Directory.CreateDirectory(userFonts);
            if (!File.Exists(userFile)) {
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("DevLys010.ttf"))
                using (FileStream dst = File.Create(userFile)) src.CopyTo(dst);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Fonts"))
                k.SetValue("DevLys 010 (TrueType)", userFile);
            AddFontResource(userFile);
            IntPtr res;
            // 0xFFFF is HWND_BROADCAST, so every top-level window is told the font list changed.
            // Flag 2 is SMTO_ABORTIFHUNG and the timeout is 1000 ms, so a hung window cannot block
            // start-up.
            SendMessageTimeout((IntPtr)0xFFFF, WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero, 2, 1000, out res);
        } catch { /* best effort */ }
    }
}

/* ---------------- ACTIVATION FORM ---------------- */

public class ActivationForm : Form {
    /// <summary>
    /// The key box and the status label are fields because OnActivate and OnLoad read and update
    /// them after construction.
    /// </summary>
    TextBox txtKey;
    Label lblMsg;

    /// <summary>
    /// Builds a fixed-size dialog. A non-empty note is shown in warning colour under the header.
    /// Controls are placed with a running y offset, so a long note pushes the key box, buttons and
    /// status label down. The two footer labels sit at fixed positions near the bottom.
    /// </summary>
    public ActivationForm(string note) {
        Theme.StyleForm(this);
        Text = "Elvavio Efficiency - Activation";
        ClientSize = new Size(640, 400);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        Panel hdr = new Panel();
        hdr.Dock = DockStyle.Top;
        hdr.Height = 86;
        hdr.BackColor = Theme.Panel;
        Controls.Add(hdr);
        Label ht = Theme.MakeLabel("Software Activation", 20, Color.White, true);
        ht.Location = new Point(28, 14);
        hdr.Controls.Add(ht);
        Label hs = Theme.MakeLabel("Elvavio Efficiency  |  MS Word & MS Excel Efficiency Test", 10, Theme.Muted, false);
        hs.Location = new Point(30, 52);
        hdr.Controls.Add(hs);

        int y = 108;
        if (!string.IsNullOrEmpty(note)) {
            Label ln = Theme.MakeLabel(note, 10, Theme.Warn, false);
            ln.MaximumSize = new Size(584, 0);
            ln.Location = new Point(28, y);
            Controls.Add(ln);
            // PreferredHeight accounts for word wrap under the 584-pixel MaximumSize, so
            // multi-line notes get their full height.
            y += ln.PreferredHeight + 10;
        }
        Label l1 = Theme.MakeLabel("Type or paste your License Key here", 10, Theme.Muted, false);
        l1.Location = new Point(28, y);
        Controls.Add(l1);
        txtKey = new TextBox();
        txtKey.Location = new Point(28, y + 30);
        txtKey.Size = new Size(584, 40);
        txtKey.Font = new Font("Consolas", 16, FontStyle.Bold);
        txtKey.CharacterCasing = CharacterCasing.Upper;
        txtKey.MaxLength = 40;          /* allow grouped legacy keys; format is validated at activation */
        txtKey.BackColor = Theme.Card;
        txtKey.ForeColor = Theme.Text;
        txtKey.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(txtKey);
        Label l2 = Theme.MakeLabel("Format:  XXXXX-XXXXX-XXXXX-XXXXX      (one key can be used on one computer only)", 9, Theme.Muted, false);
        l2.Location = new Point(28, y + 78);
        Controls.Add(l2);
        // 110 pixels covers the caption, the 40-pixel key box and the format line placed at y + 30
        // and y + 78.
        y += 110;

        Button b1 = Theme.MakeButton("Activate", Theme.Accent, 150, 42);
        b1.Location = new Point(28, y);
        b1.Click += OnActivate;
        Controls.Add(b1);
        Button b2 = Theme.MakeButton("Cancel", Theme.Card, 90, 42);
        b2.Location = new Point(522, y);
        // Cancel sets the result before closing, so the caller can tell a cancel apart from a
        // successful activation, which sets OK.
        b2.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(b2);

        lblMsg = Theme.MakeLabel("", 10, Theme.Muted, false);
        lblMsg.MaximumSize = new Size(584, 0);
        lblMsg.Location = new Point(28, y + 56);
        Controls.Add(lblMsg);

        Label l3 = Theme.MakeLabel("Contact Elvavio Typing for an activation key.", 9, Theme.Muted, false);
        l3.Location = new Point(28, 352);
        Controls.Add(l3);
        Label credit = Theme.MakeLabel("Developed by Privalin Services (Ravi Verma 0000000000)", 8.5F, Theme.Muted, false);
        credit.Location = new Point(28, 374);
        Controls.Add(credit);
    }

    /// <summary>
    /// Lets the user pick a licence file and puts its trimmed contents into the key box. A read
    /// error is shown in the status label instead of being thrown.
    /// </summary>
    void OnLoad(object s, EventArgs e) {
        OpenFileDialog d = new OpenFileDialog();
        d.Filter = "License file (*.lic;*.txt)|*.lic;*.txt|All files|*.*";
        if (d.ShowDialog() == DialogResult.OK) {
            try { txtKey.Text = File.ReadAllText(d.FileName).Trim(); }
            catch (Exception ex) { lblMsg.ForeColor = Theme.Bad; lblMsg.Text = ex.Message; }
        }
    }

    /// <summary>
    /// Checks the key with the server and saves a licence form of it. The normalised key must be
    /// exactly 20 characters, or the form stops with a message before any network call. Refresh
    /// makes "Checking key..." paint before the blocking server call.
    /// </summary>
    void OnActivate(object s, EventArgs e) {
        string key = KeyBook.Norm(txtKey.Text);
        if (key.Length == 0) { lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "The key is empty."; return; }
        if (key.Length != 20) { lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "Wrong key format. (20 characters, like XXXXX-XXXXX-XXXXX-XXXXX)"; return; }
        lblMsg.ForeColor = Theme.Muted; lblMsg.Text = "Checking key..."; Refresh(); Cursor = Cursors.WaitCursor;
        // The request is tied to this machine's id. The reply code picks the branch below: OK,
        // USED, REVOKED or RATE decide the outcome directly, and any other code may fall back to
        // the legacy key check.
        ActReply r = EffServer.Activation("activate", key, LicenseCore.GetMachineId(), 20000);
        Cursor = Cursors.Default;

        string cacheKey = null;                       /* key form kept for the offline cache */
        if (r.Code == "OK") {
            cacheKey = ServerLicense.Build(r);        /* server-signed activation */
        } else if (r.Code == "USED") {
            lblMsg.ForeColor = Theme.Bad;
            lblMsg.Text = "This key is already activated on another computer. Please contact us to move it to this computer.";
            return;
        } else if (r.Code == "REVOKED") {
            lblMsg.ForeColor = Theme.Bad;
            lblMsg.Text = "This key is blocked. Please contact us.";
            return;
        } else if (r.Code == "RATE") {
            lblMsg.ForeColor = Theme.Bad;
            lblMsg.Text = "Too many wrong attempts. Please try again after one hour.";
            return;
        } else {
            // The legacy check gets the raw text box contents, not the normalised key used for the
            // server call.
            LicenseInfo embedded = KeyBook.Verify(txtKey.Text);   /* legacy key (old version) */
            if (embedded.Valid) {
                // A valid legacy key is accepted only when the server was unreachable, failed,
                // could not be verified, or did not know the key. For any other reply code,
                // cacheKey stays null.
                if (r.Code == "NET" || r.Code == "SERVER" || r.Code == "SIG" || r.Code == "INVALID")
                    cacheKey = embedded.Key;          /* legacy key: honour it */
            } else if (r.Code == "INVALID") {
                lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "This key is invalid.";
                return;
            } else if (r.Code == "NET") {
                lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "Could not reach the website. Please connect to the internet and try again.";
                return;
            } else if (r.Code == "SIG") {
                lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "The answer of the website could not be verified. Check the date / time of this computer and try again.";
                return;
            } else {
                lblMsg.ForeColor = Theme.Bad; lblMsg.Text = "Website problem. Please try again in a few minutes.";
                return;
            }
        }
        // The key is saved before it is checked. A server-built licence is then read back through
        // LicenseStore.Check, and it is removed again if that check fails, so a failed check
        // leaves no stored licence and the dialog stays open with the reason.
        LicenseStore.Save(cacheKey);
        if (ServerLicense.IsServer(cacheKey)) {             /* verify what was just saved  */
            LicenseInfo check = LicenseStore.Check();
            if (!check.Valid) { LicenseStore.Remove(); lblMsg.ForeColor = Theme.Bad; lblMsg.Text = check.Message; return; }
        }
        MessageBox.Show(this, "Activation successful! All tests are now unlocked.", "Elvavio Efficiency",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }
}

}
