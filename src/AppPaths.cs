/*
 * Returns the program's folder under the user's roaming application data, creating it when missing
 * so that callers can write there at once.
 */
using System;
using System.IO;

namespace EffTest
{
    public static class AppPaths
    {
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EfficiencyTestPro");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
