/*
 * Talks to a remote activation service and accepts its replies only when they carry an RSA
 * signature that checks against the embedded public key. Activation posts a form with a fresh
 * nonce and the machine ID, and accepts the two-line reply only if the signature covers that exact
 * request. ServerLicense.Build packs such a reply into a stored line, which Verify later re-checks
 * without the network against the current machine ID. Call is a JSON channel whose signed token
 * must echo the request nonce. Both channels pass any server timestamp to NoteServerTime, so
 * ServerNow advances from it on a monotonic stopwatch instead of the local clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace EffTest
{
    // Result of an activation request.
    public class ActReply
    {
        /// <summary>
        /// Stays "NET" only when no reply arrived; Activation otherwise sets "SERVER", "SIG" or the
        /// first field of the verified result.
        /// </summary>
        public string Code = "NET";
        public DateTime Act;
        /// <summary>
        /// Null means a lifetime license, from an "L" in the last-day field.
        /// </summary>
        public DateTime? Last;
        public long Ts;
        /// <summary>
        /// Result and Sig are kept verbatim because Build stores them and Verify later re-checks
        /// the same signed text; N is the nonce bound into that text.
        /// </summary>
        public string Mode = "", Key = "", Mid = "", N = "", Result = "", Sig = "";
    }

    public class SrvReply
    {
        /// <summary>
        /// True only after the token verified and its nonce matched; P then holds the token
        /// payload.
        /// </summary>
        public bool Ok;
        public string Err = "";
        public Dictionary<string, object> P = new Dictionary<string, object>();
        /// <summary>
        /// Filled only for an explicit ok:false rejection, holding the whole unsigned envelope.
        /// </summary>
        public Dictionary<string, object> Raw = new Dictionary<string, object>();
    }

    public static class EffServer
    {
        /// <summary>
        /// Every signature check in VerifySig uses this key, so replacing it makes all stored S1
        /// lines fail verification.
        /// </summary>
        public const string PublicXml = "" +
          "<RSAKeyValue><Modulus>jiON4L7xC9bwCAGI0o5IIFOwCZbQ8Ur4VGQtjYpxysfT" +
          "+1x4bW7nQ1WLOIf/N0VwiDCy5rCbD0Rej6ao3Mn3zbBQErvnfsSkak4/YM1xFKzsCgDoOSE1gbCW4p7pqClGMSNcx7i+JQOCQ5Ro44sZQeUUYB6qC6hlFIELCz4" +
          "+la65cNk85nDpVVjqsxYJxTFJna7F7DTBUegb2tjw0ruuWPAedKNtONl3WSIQ636hb7RoGznYrC/ZXoTUVUf4h4AAJrrWwViVk/+a1vdin+t7aKIdW2IknSiXSRE" +
          "PcErLbmj1qih0+xmNquWU5fOTlC6fk8HBwUKNdFrh/fAPbwY/7Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static string mid;
        /// <summary>
        /// Computed on first use and cached for the rest of the process.
        /// </summary>
        public static string Mid { get { if (mid == null) mid = LicenseCore.GetMachineId(); return mid; } }

        // Server address (scheme://host). EFF_SERVER overrides the built-in one.
        public static string BaseUrl
        {
            get
            {
                string env = null;
                // Any exception while reading the environment is swallowed, so the built-in
                // address is used.
                try { env = Environment.GetEnvironmentVariable("EFF_SERVER"); } catch { }
                // Trailing slashes are dropped because Post appends paths that begin with '/'.
                if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');
                return "https://dortavan.in";
            }
        }
        /// <summary>
        /// False only when EFF_SERVER consists solely of slashes, which trim to an empty string.
        /// </summary>
        public static bool Enabled { get { return BaseUrl.Length > 0; } }

        // Time comes from the SERVER'S CLOCK (signed replies carry `ts`), and is tracked with
        // a monotonic stopwatch so changing the PC clock buys nothing.
        private static readonly Stopwatch mono = Stopwatch.StartNew();
        /// <summary>
        /// anchorTs holds server Unix seconds and anchorMs the stopwatch reading when it arrived;
        /// both are read and written under lock(mono).
        /// </summary>
        private static long anchorTs, anchorMs;
        private static bool haveAnchor;
        /// <summary>
        /// Zero or negative values are ignored, so a missing timestamp never resets the anchor;
        /// each later positive one replaces it.
        /// </summary>
        public static void NoteServerTime(long ts) { if (ts > 0) { lock (mono) { anchorTs = ts; anchorMs = mono.ElapsedMilliseconds; haveAnchor = true; } } }
        public static bool HaveServerTime { get { return haveAnchor; } }
        public static long ServerNow()
        {
            // Example: anchor 1000 noted at 5000 ms, now 12500 ms: 7500 / 1000 truncates to 7, so
            // the result is 1007.
            lock (mono) { if (haveAnchor) return anchorTs + (long)((mono.ElapsedMilliseconds - anchorMs) / 1000); }
            // Without an anchor this falls back to the local UTC clock.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
        public static DateTime FromUnix(long s) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s).ToLocalTime(); }
        /// <summary>
        /// 12 random bytes become 24 lowercase hex characters.
        /// </summary>
        public static string Nonce() { byte[] b = new byte[12]; using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b); var sb = new StringBuilder(); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text; Call sends this hash in place of the key
        /// itself.
        /// </summary>
        public static string Sha256Hex(string s)
        {
            using (var h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                foreach (byte x in d) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
        public static bool VerifySig(string text, string sigB64)
        {
            try
            {
                // Null becomes empty; invalid Base64 throws and is reported as false by the catch.
                byte[] sig = Convert.FromBase64String((sigB64 ?? "").Trim());
                // VerifyData hashes the UTF-8 bytes of text with SHA-256 and checks a PKCS#1 v1.5
                // signature.
                using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PublicXml); return rsa.VerifyData(Encoding.UTF8.GetBytes(text), "SHA256", sig); }
            }
            catch { return false; }
        }

        private static string Post(string path, string body, string contentType, int timeoutMs)
        {
            try
            {
                // This sets process-wide protocol flags; failure is ignored and the request
                // proceeds.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
                // Disabling Expect: 100-continue makes the body go out with the headers, without
                // waiting for an interim reply.
                ServicePointManager.Expect100Continue = false;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                req.Method = "POST"; req.ContentType = contentType; req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.AllowAutoRedirect = true; req.UserAgent = "EfficiencyTestPro";
                // ContentLength must be set before the request stream is opened.
                byte[] b = Encoding.UTF8.GetBytes(body); req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                try
                {
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
                }
                catch (WebException we)
                {
                    // HTTP error statuses still return their body, so callers can read the
                    // server's error text; null means no response at all.
                    if (we.Response != null) using (StreamReader r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
                    return null;   // no HTTP response: DNS, timeout, refused, blocked
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Throws FormatException on anything but eight digits; callers catch it.
        /// </summary>
        private static DateTime ParseDay(string s) { return DateTime.ParseExact(s, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture); }

        // Activation request. The reply is two lines: the result and an RSA signature over
        // EFF1|mode|key|mid|nonce|result, so it is bound to this request and this machine.
        public static ActReply Activation(string mode, string normKey, string machineId, int timeoutMs)
        {
            ActReply a = new ActReply();
            a.Mode = mode; a.Key = normKey; a.Mid = machineId; a.N = Nonce();
            // No request is made, but the nonce was already generated.
            if (!Enabled) { a.Code = "NET"; return a; }
            string body = "mode=" + Uri.EscapeDataString(mode) + "&key=" + Uri.EscapeDataString(normKey)
                + "&mid=" + Uri.EscapeDataString(machineId) + "&n=" + Uri.EscapeDataString(a.N);
            string resp = Post("/activation/efficiency.php", body, "application/x-www-form-urlencoded", timeoutMs);
            if (resp == null) { a.Code = "NET"; return a; }
            // Removing CR lets CRLF replies split cleanly; lines after the second are ignored.
            string[] lines = resp.Replace("\r", "").Trim().Split('\n');
            if (lines.Length < 2) { a.Code = "SERVER"; return a; }
            string result = lines[0].Trim(), sig = lines[1].Trim();
            // The signed text is rebuilt from local values, not echoed ones, so a reply meant for
            // another key, machine or nonce ends as "SIG".
            if (!VerifySig("EFF1|" + mode + "|" + normKey + "|" + machineId + "|" + a.N + "|" + result, sig)) { a.Code = "SIG"; return a; }
            a.Result = result; a.Sig = sig;
            string[] parts = result.Split('|');
            // Any non-OK code, and every reply in release mode, returns here with no dates parsed.
            a.Code = parts[0];
            // OK|first day|last day or L (lifetime)|server time
            if (parts[0] == "OK" && mode != "release")
            {
                try
                {
                    // Fields are first day (yyyyMMdd), last day or "L", and server Unix time.
                    if (parts.Length < 4) { a.Code = "SERVER"; return a; }
                    a.Act = ParseDay(parts[1]);
                    a.Last = parts[2] == "L" ? (DateTime?)null : ParseDay(parts[2]);
                    a.Ts = long.Parse(parts[3]);
                    // A bad day or timestamp throws into the catch and becomes "SERVER", even
                    // though Result and Sig were already set.
                    NoteServerTime(a.Ts);
                }
                catch { a.Code = "SERVER"; }
            }
            return a;
        }

        // Signed JSON channel. Returns the parsed payload; a reply whose signature or nonce
        // doesn't check is reported as "sig".
        public static SrvReply Call(string action, string keyNorm, Dictionary<string, object> extra, int timeoutMs)
        {
            SrvReply r = new SrvReply();
            if (!Enabled) { r.Err = "net"; return r; }
            string n = Nonce();
            var req = new Dictionary<string, object>();
            // The machine ID is always this machine's own, not a parameter.
            req["action"] = action; req["mid"] = Mid; req["n"] = n;
            // Only the key's hash travels, and only when a key is given.
            if (!string.IsNullOrEmpty(keyNorm)) req["kh"] = Sha256Hex(keyNorm);
            // Extra entries are applied last, so one named "action", "mid", "n" or "kh" overwrites
            // the built-in value.
            if (extra != null) foreach (var kv in extra) req[kv.Key] = kv.Value;
            JavaScriptSerializer js = new JavaScriptSerializer(); js.MaxJsonLength = int.MaxValue;
            string resp = Post("/activation/eff_app.php", js.Serialize(req), "application/json", timeoutMs);
            if (resp == null) { r.Err = "net"; return r; }
            Dictionary<string, object> env;
            // A parse failure leaves env null, reported as "server".
            try { env = J.D(js.DeserializeObject(resp)); } catch { env = null; }
            if (env == null) { r.Err = "server"; return r; }
            // A rejection with an EXPLICIT ok:false (e.g. "disabled", "machine") skips the signature;
            // anything else -- including a forged/garbled envelope -- must verify.
            if (env.ContainsKey("ok") && env["ok"] is bool && !(bool)env["ok"])
            { r.Err = J.S(env, "err", "server"); r.Raw = env; if (J.Has(env, "ts")) NoteServerTime((long)J.N(env, "ts", 0)); return r; }
            // The token is the signed JSON string itself; its payload is read only after the
            // signature verifies.
            string tok = J.S(env, "token", ""), sig = J.S(env, "sig", "");
            if (tok.Length == 0 || sig.Length == 0 || !VerifySig(tok, sig)) { r.Err = "sig"; return r; }
            Dictionary<string, object> pl;
            try { pl = J.D(js.DeserializeObject(tok)); } catch { pl = null; }
            // The payload nonce must equal this call's nonce, so an earlier signed token replayed
            // here is rejected as "sig".
            if (pl == null || J.S(pl, "n", "") != n) { r.Err = "sig"; return r; }
            r.P = pl; r.Ok = true;
            // The payload's timestamp refreshes the server-time anchor.
            if (J.Has(pl, "ts")) NoteServerTime((long)J.N(pl, "ts", 0));
            return r;
        }

    }

    public static class ServerLicense
    {
        // The key line is `S1~<mode>~<normKey>~<nonce>~<serverResult>~<serverSig>`, and it verifies
        // OFFLINE on every later start: the signed result names this machine, so it cannot be
        // moved to another PC.
        public static bool IsServer(string stored) { return stored != null && stored.StartsWith("S1~", StringComparison.Ordinal); }

        /// <summary>
        /// Verify requires exactly six fields after splitting on '~', so the stored fields must not
        /// contain '~'.
        /// </summary>
        public static string Build(ActReply r) { return string.Join("~", new string[] { "S1", r.Mode, r.Key, r.N, r.Result, r.Sig }); }

        /// <summary>
        /// Returns "" when the line is not S1 or has fewer than six fields.
        /// </summary>
        public static string KeyOf(string stored) { if (!IsServer(stored)) return ""; string[] p = stored.Split('~'); return p.Length >= 6 ? p[2] : ""; }

        // Verifies a stored S1 line (offline): the server's signed result, naming exactly this
        // machine and the last licensed day.
        public static LicenseInfo Verify(string stored)
        {
            LicenseInfo info = new LicenseInfo();
            try
            {
                string[] p = stored.Split('~');
                // Any field count other than six is treated as damage.
                if (p.Length != 6) { info.Message = "The stored license is damaged. Please activate again."; return info; }
                // The current machine's ID is put into the signed text rather than a stored one,
                // so a line copied from another PC fails here.
                if (!EffServer.VerifySig("EFF1|" + p[1] + "|" + p[2] + "|" + EffServer.Mid + "|" + p[3] + "|" + p[4], p[5]))
                { info.Message = "This license does not belong to this computer. Please activate again."; return info; }
                string[] res = p[4].Split('|');
                // The result must be a verified OK with first day, last day and time fields.
                if (res.Length < 4 || res[0] != "OK") { info.Message = "The stored license is damaged. Please activate again."; return info; }
                info.Name = "Licensed";
                info.Key = p[2];
                // Lifetime licenses skip the time check entirely.
                if (res[2] == "L") { info.Expiry = null; info.Valid = true; info.Message = "OK"; return info; }
                DateTime last = DateTime.ParseExact(res[2], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                info.Expiry = last;
                string msg;
                // Any state other than Ok leaves Valid false and copies the guard's message.
                GuardState st = TimeGuard.Evaluate(last, out msg);
                if (st != GuardState.Ok)
                {
                    info.Expired = st == GuardState.Expired;
                    info.ClockBack = st == GuardState.ClockBack;
                    info.Message = msg;
                    return info;
                }
                info.Valid = true;
                info.Message = "OK";
                return info;
            }
            catch (Exception e)
            {
                // A null stored line or an unparsable last day ends here with the exception text.
                info.Message = "Could not check the license: " + e.Message;
                return info;
            }
        }
    }
}
