/*
 * Builds the panels used on the result screen. SolutionCard shows one question's outcome with a
 * coloured stripe, a marks line and the question text, then for a failed question the mistake,
 * then the method steps. ResultRow is one line of a five-column score table. Both create their
 * labels once in the constructor and lay them out in DoLayout, which runs again on every Resize
 * and sets the panel's Height from the measured text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EffTest
{
    // One green-or-red card per question, with the reason and the method (pure WinForms + Theme).
    public class SolutionCard : Panel
    {
        private Label lHead, lQ, lWrongCap, lWrong, lStepsCap, lSteps;
        private bool passed;

        public SolutionCard(int no, Question q, SolutionInfo s)
        {
            // Copied once, so a later change to q.Passed does not recolour the card.
            passed = q.Passed;
            BackColor = Theme.Card;
            Margin = new Padding(0, 0, 0, 10);

            Panel stripe = new Panel();
            stripe.Dock = DockStyle.Left; stripe.Width = 6;
            stripe.BackColor = passed ? Theme.Good : Theme.Bad;
            Controls.Add(stripe);

            string head = passed ? "✔  Correct" : "✖  Incorrect";
            // Marks show as awarded over available with up to two decimals, e.g. a failed 2.5-mark
            // question reads "(0 / 2.5 marks)".
            lHead = Mk(string.Format("Question {0}    {1}    ({2} / {3} marks)",
                no, head, (passed ? q.Marks : 0).ToString("0.##"), q.Marks.ToString("0.##")),
                Theme.FB(11f), passed ? Theme.Good : Theme.Bad);

            lQ = Mk(q.Text, Theme.FFor(q.Text, 10.5f, false), Theme.Text);
            // The two mistake labels exist only for a failed question; DoLayout tests lWrongCap
            // for null to skip them.
            if (!passed)
            {
                lWrongCap = Mk("What went wrong", Theme.FB(10f), Theme.Bad);
                lWrong = Mk(s.Mistake, Theme.F(10.5f), Theme.Text);
            }
            lStepsCap = Mk(passed ? "Method (for revision)" : "What you should have done",
                Theme.FB(10f), Theme.Accent);
            lSteps = Mk(s.Steps, Theme.F(10.5f), Theme.Text);

            Resize += delegate { DoLayout(); };
            DoLayout();
        }

        public bool Passed { get { return passed; } }

        private Label Mk(string text, Font f, Color col)
        {
            Label l = new Label();
            l.Text = text; l.Font = f; l.ForeColor = col;
            l.UseMnemonic = false; l.AutoSize = false; l.BackColor = Color.Transparent;
            Controls.Add(l);
            return l;
        }
        /// <summary>
        /// Measures the text wrapped at width w, adds 2 pixels, places the label and returns the y
        /// where the next label starts after gap.
        /// </summary>
        private int Place(Label l, int x, int y, int w, int gap)
        {
            int h = TextRenderer.MeasureText(l.Text, l.Font, new Size(w, 0),
                TextFormatFlags.WordBreak).Height + 2;
            l.SetBounds(x, y, w, h);
            return y + h + gap;
        }
        private void DoLayout()
        {
            // Text width leaves 22 on the left and 16 on the right but never drops below 200; each
            // label stacks under the previous one, and the final y becomes the card's height so
            // the card fits its content.
            int pad = 22, w = Math.Max(200, Width - pad - 16), y = 12;
            y = Place(lHead, pad, y, w, 6);
            y = Place(lQ, pad, y, w, 12);
            if (lWrongCap != null) { y = Place(lWrongCap, pad, y, w, 2); y = Place(lWrong, pad, y, w, 12); }
            y = Place(lStepsCap, pad, y, w, 2);
            y = Place(lSteps, pad, y, w, 14);
            Height = y;
        }
    }

    // One result line, drawn as a table row with a divider underneath.
    public class ResultRow : Panel
    {
        private Label lNo, lQ, lMax, lGot, lRes;
        private bool header;

        /// <summary>
        /// A header row uses bold labels on the card colour; in a data row, ok colours the got and
        /// result cells green or red.
        /// </summary>
        public ResultRow(bool isHeader, string no, string q, string max, string got, string res, bool ok, string note)
        {
            header = isHeader;
            BackColor = isHeader ? Theme.Card : Theme.Bg;
            lNo  = Mk(no, q, isHeader, Theme.Text);
            lQ   = Mk(q, q, isHeader, Theme.Text);
            lMax = Mk(max, q, isHeader, Theme.Text);
            lGot = Mk(got, q, isHeader, ok || isHeader ? Theme.Text : Theme.Bad);
            lRes = Mk(res, q, isHeader, isHeader ? Theme.Text : (ok ? Theme.Good : Theme.Bad));
            // Data rows make the result bold and choose the question font from its text through
            // Theme.FFor.
            if (!isHeader)
            {
                lRes.Font = Theme.FB(10.5f);
                lQ.Font = Theme.FFor(q, 10.5f, false);
            }
            lQ.AutoSize = false;
            Resize += delegate { DoLayout(); };
            DoLayout();
        }

        private Label Mk(string text, string q, bool bold, Color col)
        {
            Label l = new Label();
            l.Text = text; l.UseMnemonic = false; l.ForeColor = col;
            l.BackColor = Color.Transparent;
            l.Font = bold ? Theme.FB(10f) : Theme.F(10.5f);
            l.AutoSize = false;
            Controls.Add(l);
            return l;
        }

        private void DoLayout()
        {
            // The number, max, got and result columns are fixed at 64, 130, 140 and 170, and the
            // question column takes the rest but at least 160; at width 800 it gets
            // 800-64-130-140-170-8 = 288.
            int W = Width, cNo = 64, cMax = 130, cGot = 140, cRes = 170, cQ = Math.Max(160, W - cNo - cMax - cGot - cRes - 8);
            int pad = header ? 12 : 12;
            lQ.Width = cQ - 20;
            // Only the question text wraps. A data row fits it plus 12 above and below, with a
            // minimum of 48, so 60 pixels of text give a height of 84.
            int qh = header ? 20 : TextRenderer.MeasureText(lQ.Text, lQ.Font, new Size(cQ - 20, 0),
                TextFormatFlags.WordBreak).Height;
            int h = header ? 44 : Math.Max(48, qh + pad * 2);
            Height = h;
            lNo.SetBounds(12, pad, cNo - 12, 22);
            lQ.SetBounds(cNo, pad, cQ - 20, qh + 2);
            lMax.SetBounds(cNo + cQ, pad, cMax, 22);
            lGot.SetBounds(cNo + cQ + cMax, pad, cGot, 22);
            lRes.SetBounds(cNo + cQ + cMax + cGot, pad, cRes, 22);
            if (header)
                foreach (Label l in new Label[] { lNo, lQ, lMax, lGot, lRes }) l.Top = 12;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The divider sits on the bottom pixel row and is drawn for data rows only.
            if (!header)
                using (Pen p = new Pen(Theme.Border))
                    e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }
    }
}
