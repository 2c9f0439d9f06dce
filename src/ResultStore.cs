using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace EffTest
{
    /// <summary>The result of one finished practice test.</summary>
    public class ResultRecord
    {
        public string ExerciseId = "";
        public double Score, Max;
        public DateTime When;
    }

    /// <summary>The latest practice result of each exercise, kept under AppPaths.DataDir.</summary>
    public static class ResultStore
    {
        static string ResultFile { get { return Path.Combine(AppPaths.DataDir, "results.json"); } }

        public static void Save(ResultRecord record)
        {
            Dictionary<string, ResultRecord> all = LoadAll();
            all[record.ExerciseId] = record;
            try { File.WriteAllText(ResultFile, new JavaScriptSerializer().Serialize(new List<ResultRecord>(all.Values)), Encoding.UTF8); }
            catch { }
        }

        public static Dictionary<string, ResultRecord> LoadAll()
        {
            var map = new Dictionary<string, ResultRecord>();
            try
            {
                if (File.Exists(ResultFile))
                    foreach (ResultRecord r in new JavaScriptSerializer().Deserialize<List<ResultRecord>>(File.ReadAllText(ResultFile, Encoding.UTF8)))
                        map[r.ExerciseId] = r;
            }
            catch { }
            return map;
        }
    }
}
