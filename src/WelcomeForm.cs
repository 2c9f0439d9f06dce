/*
 * Builds the fixed-size opening dialog and reports the user's choice through DialogResult: Start
 * sets OK and Exit sets Cancel. Setting DialogResult also closes the form when it is shown
 * modally, so the caller decides what to open next from that result. Every control is placed at an
 * absolute pixel position on a 620 by 380 client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EffTest
{
    /// <summary>The first screen: Start goes on to the home window (OK), Exit ends the program.</summary>
    public class WelcomeForm : Form
    {
        public WelcomeForm()
        {
            Theme.StyleForm(this);
            Text = Branding.AppName;
            ClientSize = new Size(620, 380);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;

            // The text column starts at 32. When a logo bitmap is available it takes the 72-pixel
            // box at 32, and the app name moves right to 120 so the two never overlap.
            int x = 32;
            Bitmap lg = Assets.Logo();
            if (lg != null)
            {
                PictureBox pic = new PictureBox();
                pic.Size = new Size(72, 72);
                pic.Location = new Point(32, 36);
                pic.SizeMode = PictureBoxSizeMode.Zoom;
                pic.Image = lg;
                Controls.Add(pic);
                x = 120;
            }
            Label name = Theme.MakeLabel(Branding.AppName, 24, Color.White, true);
            name.Location = new Point(x, 40);
            Controls.Add(name);
            Label what = Theme.MakeLabel("Timed MS Word and MS Excel practice tests: do each task in Word or Excel, "
                + "see your marks at once and the solution for every question.", 11, Theme.Text);
            what.AutoSize = false;
            what.Size = new Size(556, 50);
            what.Location = new Point(32, 130);
            Controls.Add(what);
            Label dev = Theme.MakeLabel(Branding.Developer, 9.5f, Theme.Muted);
            dev.Location = new Point(32, 220);
            Controls.Add(dev);
            Label contact = Theme.MakeLabel(Branding.Contact, 9.5f, Theme.Muted);
            contact.Location = new Point(32, 244);
            Controls.Add(contact);

            Button start = Theme.MakeButton("Start", Theme.Accent, 150, 44);
            start.Location = new Point(32, 304);
            start.Click += delegate { DialogResult = DialogResult.OK; };
            Controls.Add(start);
            Button exit = Theme.MakeButton("Exit", Theme.Card, 110, 44);
            // The left edge is right-aligned by arithmetic: 620 minus 142 puts the 110-wide button
            // at 478, which leaves a 32-pixel margin matching the Start button's left edge.
            exit.Location = new Point(ClientSize.Width - 142, 304);
            exit.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(exit);
            // Enter triggers Start and Escape triggers Exit, so the dialog works from the keyboard
            // alone.
            AcceptButton = start;
            CancelButton = exit;
        }
    }
}
