/*
 * Supplies shared UI resources: a logo loaded once from an embedded resource and cached in a
 * static field, a link opener with a fallback and an error message, and 24-pixel letter icons
 * drawn on a rounded square built by Theme.Round.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EffTest {
// bundled logo and drawn icons
public static class Assets {
    /// <summary>
    /// Stays null if loading fails, so a later Logo call tries again.
    /// </summary>
    static Bitmap logo;

    public static Bitmap Logo() {
        if (logo != null) return logo;
        try {
            // A missing resource gives a null stream, and any load error is swallowed, so callers
            // must handle a null logo.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")) {
                if (s != null) logo = new Bitmap(s);
            }
        } catch { }
        return logo;
    }

    public static void Open(string url) {
        try { Process.Start(url); }
        catch {
            // Runs only if the plain start throws; if this retry with shell execution also fails,
            // the user sees the link.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("Could not open the link:\n" + url, "Office Skills Trainer"); }
        }
    }

    // a drawn icon: rounded square with a letter
    public static Bitmap Icon(string name) {
        Bitmap b = new Bitmap(24, 24);
        using (Graphics g = Graphics.FromImage(b)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Color c; string t;
            switch (name) {
                case "web": c = Color.FromArgb(46, 160, 120); t = "W"; break;
                case "tips": c = Color.FromArgb(240, 180, 40); t = "!"; break;
                case "fb": c = Color.FromArgb(59, 89, 152); t = "f"; break;
                case "tw": c = Color.FromArgb(29, 161, 242); t = "t"; break;
                case "gp": c = Color.FromArgb(221, 75, 57); t = "g+"; break;
                default: c = Color.FromArgb(47, 111, 237); t = "K"; break;
            }
            using (GraphicsPath p = Theme.Round(new Rectangle(1, 1, 21, 21), 5))
            using (SolidBrush br = new SolidBrush(c)) g.FillPath(br, p);
            // Two-character labels such as "g+" get the smaller font; a measured width of 10
            // centres at (24-10)/2 = 7.
            using (Font f = new Font("Segoe UI", t.Length > 1 ? 8.5f : 11f, FontStyle.Bold)) {
                SizeF s = g.MeasureString(t, f);
                g.DrawString(t, f, Brushes.White, (24 - s.Width) / 2f, (24 - s.Height) / 2f);
            }
        }
        // Each call draws a new bitmap, unlike the cached logo.
        return b;
    }
}

}
