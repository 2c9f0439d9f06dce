/*
 * Sends check types that start with n_, other than n_values, to a NewExcelRules over the workbook and
 * sheet, and turns an exception into a failing note. Any other type returns false with handled
 * false, so the caller can route it elsewhere. Setup passes the op name to NewExcelRules.Apply with no
 * workbook.
 */
using System;
using System.Collections.Generic;

namespace EffTest {
    // Hands declarative check objects whose type starts with n_ (other than n_values) to NewExcelRules; anything else comes back
    // with handled set to false. Setup applies a worksheet setup op through NewExcelRules.
    public static class NewExcelChecks {
        public static bool TryRun(object wb, object ws, Exercise ex, Dictionary<string,object> c, string type, out string note, out bool handled) {
            note=""; handled=true;
            if(type!=null && type.StartsWith("n_",StringComparison.Ordinal) && type!="n_values") {
                NewExcelRules x=new NewExcelRules(wb,ws);
                try { return x.Check(type,c,out note); }
                catch(Exception e) { note="check error: "+e.Message; return false; }
            }
            handled=false; return false;
        }
        public static void Setup(object ws, Dictionary<string,object> op) {
            string o=J.S(op,"op","");
            NewExcelRules x=new NewExcelRules(null,ws);
            x.Apply(o,op);
        }
    }
}
