/*
 * Checks three things: the result store keeps the latest score for each exercise, an update check
 * surfaces the website's refusal code, and update attempts are counted per version.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace EffTest.Tests
{
    public class ResultsAndUpdatesTests
    {
        [Fact]
        public void TheLatestResultOfEachExerciseIsKept()
        {
            // The first word01 record is five minutes older and is saved first, so the later score
            // of 6 must replace the 4 while excel01 stays as it was.
            ResultStore.Save(new ResultRecord { ExerciseId = "word01", Score = 4, Max = 10, When = DateTime.Now.AddMinutes(-5) });
            ResultStore.Save(new ResultRecord { ExerciseId = "excel01", Score = 8, Max = 10, When = DateTime.Now });
            ResultStore.Save(new ResultRecord { ExerciseId = "word01", Score = 6, Max = 10, When = DateTime.Now });

            Dictionary<string, ResultRecord> all = ResultStore.LoadAll();
            Assert.Equal(6, all["word01"].Score);
            Assert.Equal(8, all["excel01"].Score);
            Assert.Equal(10, all["excel01"].Max);
        }

        [Fact]
        public void UpdateCheckMeetsTheWebsitesRefusal()
        {
            Site.Up();
            string err;
            // A refused check returns null and puts the server's code in err. ErrText must give
            // the same text as EffLive for that code.
            Assert.Null(AppUpdater.Check(out err));
            Assert.Equal("invalid", err);
            Assert.Equal(EffLive.Text("invalid"), AppUpdater.ErrText(err));
        }

        [Fact]
        public void AStartedUpdateCountsAsAnAttempt()
        {
            // 9.9.9 has no attempt yet. Two notes give a count of 2, and the 9.9.8 note must not
            // add to it.
            Assert.False(AppUpdater.RecentlyTried("9.9.9"));
            AppUpdater.NoteAttempt("9.9.9");
            AppUpdater.NoteAttempt("9.9.9");
            AppUpdater.NoteAttempt("9.9.8");
            Assert.True(AppUpdater.RecentlyTried("9.9.9"));
            Assert.Equal(2, AppUpdater.Attempts("9.9.9"));
        }
    }
}
