/*
 * Writes extra exercise JSON files into the loader's folder, loads every exercise and checks the
 * resulting order, which file wins for a repeated id, and the error list. The extra files are
 * deleted afterwards whether or not the asserts pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EffTest.Tests
{
    public class LoaderTests
    {
        static void Write(string name, string json) { File.WriteAllText(Path.Combine(ExerciseLoader.ExerciseDir, name), json); }

        [Fact]
        public void ExercisesFolderIsSortedByTypeAndNumberWithLaterFilesWinningAndBrokenFilesReported()
        {
            // Every file written below is listed here so that the finally block removes each one
            // even when an assertion fails.
            string[] extra = { "word10.json", "word9.json", "zz_broken.json", "zz_word9_again.json" };
            try
            {
                Write("word10.json", "{\"id\":\"word10\",\"type\":\"Word\",\"title\":\"Ten\"}");
                Write("word9.json", "{\"id\":\"word9\",\"type\":\"word\",\"title\":\"Nine\"}");
                Write("zz_broken.json", "this is not an exercise");
                Write("zz_word9_again.json", "{\"id\":\"word9\",\"type\":\"word\",\"title\":\"Nine, second file\"}");

                List<string> errors;
                List<Exercise> all = ExerciseLoader.LoadAll(out errors);

                // word9 before word10 shows a numeric rather than textual order. The types "Word"
                // and "word" both land among the word exercises, after the shipped excel ones.
                Assert.Equal(new[] { "excel01", "excel02", "word01", "word02", "word9", "word10" }, all.Select(e => e.Id).ToArray());
                // zz_word9_again.json is read after word9.json, and its title is the one kept for
                // the shared id.
                Assert.Equal("Nine, second file", all.Single(e => e.Id == "word9").Title);
                Assert.Single(errors);
                Assert.StartsWith("zz_broken.json: ", errors[0]);
            }
            finally
            {
                foreach (string f in extra) File.Delete(Path.Combine(ExerciseLoader.ExerciseDir, f));
            }
        }
    }
}
