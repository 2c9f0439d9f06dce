/*
 * Builds one named screen with demo data and shows it at the screen's top-left corner. It then
 * either captures the screen to a PNG file or keeps it open for ten seconds. It returns 1 for an
 * unknown screen name and 0 otherwise. Exercises are loaded first because the result and test
 * screens need one, and their load errors are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace EffTest
{
    // Developer-only aid: shows one screen, lets it lay out, writes it to a PNG, then returns.
    //   EfficiencyTestPro.exe --shot <which> <png>      which = welcome|activation|home|result|test
    // With png = "hold" the screen stays open for ten seconds instead.
    public static class ScreenShot
    {
        public static int Run(string which, string png)
        {
            Form f = null;
            List<string> errs;
            List<Exercise> all = ExerciseLoader.LoadAll(out errs);

            if (which == "welcome")
            {
                f = new WelcomeForm();
            }
            else if (which == "activation")
            {
                f = new ActivationForm("");
            }
            else if (which == "home")
            {
                LicenseInfo li = new LicenseInfo();
                li.Valid = true; li.Name = "Demo User"; li.Expiry = null;
                f = new HomeForm(li);
            }
            else if (which == "result")
            {
                // Prefers a Hindi word exercise, else the first loaded one; every third question
                // (indices 0, 3, 6…) is marked passed and their marks are summed, so 10 questions
                // of 2 marks give four passes and a score of 8.
                Exercise ex = all.Find(delegate(Exercise x) { return x.Language == "Hindi" && x.Type == "word"; });
                if (ex == null) ex = all[0];
                int i = 0;
                foreach (Question q in ex.Questions) { q.Passed = (i % 3 == 0); i++; }
                double sc = 0; foreach (Question q in ex.Questions) if (q.Passed) sc += q.Marks;
                f = new ResultForm(ex, sc, false);
            }
            else if (which == "test")
            {
                TestForm.NoOffice = true; // front end only - no engine needed for a screenshot
                Exercise ex = all.Find(delegate(Exercise x) { return x.Id == "word02"; });
                if (ex == null) ex = all[0];
                f = new TestForm(ex, 10);
                // A normal window state with a fixed 1280×760 size gives the capture known
                // dimensions.
                f.WindowState = FormWindowState.Normal;
                f.Size = new Size(1280, 760);
            }

            if (f == null) return 1;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(0, 0);
            // Here Application.Run owns the message loop until the timer's Tick closes the form
            // after 10000 ms, and no file is written.
            if (png == "hold")
            {
                Timer hold = new Timer();
                hold.Interval = 10000;
                hold.Tick += delegate { f.Close(); };
                hold.Start();
                Application.Run(f);
                return 0;
            }
            f.Show();
            // Lets pending layout and paint messages run before the form is drawn into the bitmap.
            Application.DoEvents();
            // The bitmap is sized to the whole form, and the PNG is written to the given path.
            using (Bitmap bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(png, ImageFormat.Png);
            }
            return 0;
        }
    }
}
