/*
 * Builds one card row for an exercise in a WinForms list: a coloured badge, the title, a summary
 * line, the last score, a minutes dropdown and a start button. The constructor creates every
 * control, then Layout_ places them and runs again on each resize. Below 560 pixels of width,
 * Layout_ switches to a taller layout. Clicking the button raises StartClicked with the exercise
 * and the chosen minutes, which are found by the dropdown's index in a list that matches the one
 * used to fill it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace EffTest
{
    // one row card for an exercise
    public class ExerciseRow : Panel
    {
        public Exercise Ex;
        Panel badge;
        Label lblTitle, lblSub, lblScore;
        ComboBox cmb;
        Button btn;

        public ExerciseRow(Exercise ex, ResultRecord last, bool locked, bool free)
        {
            Ex = ex;
            Height = 66;
            BackColor = Theme.Card;
            Margin = new Padding(0, 0, 0, 8);

            badge = new Panel();
            badge.Size = new Size(40, 40);
            badge.Location = new Point(14, 13);
            badge.BackColor = ex.Type == "excel" ? Theme.ExcelGreen : Theme.WordBlue;
            Label bl = Theme.MakeLabel(ex.Type == "excel" ? "X" : "W", 15f, Color.White, true);
            bl.Location = new Point(9, 6);
            badge.Controls.Add(bl);
            Controls.Add(badge);

            lblTitle = Theme.MakeLabel(ex.Title, 11.5f, Color.White, true);
            lblTitle.Location = new Point(66, 11);
            Controls.Add(lblTitle);

            lblSub = Theme.MakeLabel(ex.Language + "  |  " + ex.Questions.Count + " questions  |  "
                + Fmt(ex.MaxMarks) + " marks" + (free ? "  |  FREE" : ""), 9f,
                free ? Theme.Good : Theme.Muted);
            lblSub.Location = new Point(67, 36);
            Controls.Add(lblSub);

            lblScore = Theme.MakeLabel("", 10.5f, Theme.Muted, true);
            lblScore.AutoSize = false;
            lblScore.Size = new Size(96, 22);
            lblScore.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(lblScore);
            if (last != null)
            {
                // A result passes at 60% of its maximum, and a zero maximum never passes; e.g.
                // 6/10 passes and 5.5/10 fails.
                bool pass = last.Max > 0 && last.Score >= last.Max * 0.6;
                lblScore.Text = Fmt(last.Score) + "/" + Fmt(last.Max) + (pass ? "  ✓" : "  ✗");
                lblScore.ForeColor = pass ? Theme.Good : Theme.Bad;
            }

            cmb = new ComboBox();
            cmb.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb.Font = Theme.F(10f);
            cmb.FlatStyle = FlatStyle.Flat;
            cmb.BackColor = Theme.Bg;
            cmb.ForeColor = Theme.Text;
            cmb.Width = 76;
            int[] opts = new int[] { 1, 2, 5, 10, 15, 30, 60 };
            // Index 3 is "10 min", which stays selected when DefaultMinutes matches none of the
            // options.
            int def = 3;
            for (int i = 0; i < opts.Length; i++)
            {
                cmb.Items.Add(opts[i] + " min");
                if (opts[i] == ex.DefaultMinutes) def = i;
            }
            cmb.SelectedIndex = def;
            Controls.Add(cmb);

            btn = Theme.MakeButton(locked ? "Locked" : "Take Test",
                locked ? Theme.Border : Theme.Accent, 96, 34);
            btn.Click += delegate
            {
                // Must keep the same order as opts above, because the selected index picks the
                // minutes; e.g. index 4 gives 15.
                int[] o = new int[] { 1, 2, 5, 10, 15, 30, 60 };
                if (StartClicked != null)
                    StartClicked(this, new ExerciseRowArgs(Ex, o[cmb.SelectedIndex]));
            };
            Controls.Add(btn);

            // Runs only after every control exists, since Layout_ positions btn, cmb and lblScore.
            Layout_();
            Resize += delegate { Layout_(); };
        }

        public event EventHandler<ExerciseRowArgs> StartClicked;

        /// <summary>
        /// Drops trailing zeros and keeps at most two decimals with invariant digits, e.g. 8.0
        /// gives "8" and 7.456 gives "7.46".
        /// </summary>
        static string Fmt(double d) { return d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

        // place controls; on a narrow window the score + test box drop under the title
        void Layout_()
        {
            int w = Width;
            bool narrow = w < 560;
            int lift = narrow ? 46 : 0;
            // Height is set only when it differs, because setting it raises Resize and calls
            // Layout_ again; the second pass finds it equal and stops.
            if (Height != (narrow ? 112 : 66)) Height = narrow ? 112 : 66;
            // Controls are placed right to left from the right edge; e.g. width 700 puts the
            // button at 590, the combo at 504 and the score at 402.
            btn.Location = new Point(w - 96 - 14, 16 + lift);
            cmb.Location = new Point(btn.Left - 76 - 10, 19 + lift);
            lblScore.Location = new Point(cmb.Left - 96 - 6, 22 + lift);
            lblTitle.Font = Theme.FFor(Ex.Title, 11.5f, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width-1 and Height-1 keep the right and bottom lines of the one-pixel outline inside
            // the panel.
            using (Pen p = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    public class ExerciseRowArgs : EventArgs
    {
        public Exercise Ex;
        public int Minutes;
        public ExerciseRowArgs(Exercise e, int m) { Ex = e; Minutes = m; }
    }
}
