using System;
using System.Collections.Generic;
using System.Globalization;

namespace EffTest
{
    // Safe readers for the dictionaries JavaScriptSerializer returns.
    public static class J
    {
        public static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }

        public static List<object> L(object o)
        {
            List<object> r = new List<object>();
            System.Collections.IEnumerable e = o as System.Collections.IEnumerable;
            if (e == null || o is string) { return r; }
            foreach (object x in e) { r.Add(x); }
            return r;
        }

        public static string S(Dictionary<string, object> d, string k, string def)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) { return def; }
            return Convert.ToString(d[k], CultureInfo.InvariantCulture);
        }

        public static double N(Dictionary<string, object> d, string k, double def)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) { return def; }
            try { return Convert.ToDouble(d[k], CultureInfo.InvariantCulture); } catch { return def; }
        }

        public static bool B(Dictionary<string, object> d, string k, bool def)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) { return def; }
            if (d[k] is bool) { return (bool)d[k]; }
            return def;
        }

        public static bool Has(Dictionary<string, object> d, string k)
        {
            return d != null && d.ContainsKey(k) && d[k] != null;
        }
    }
}
