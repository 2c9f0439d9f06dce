using System;
using System.IO;
using System.Net;

namespace EffTest
{
    /// <summary>Online licence check. Returns the server's trimmed, upper-cased
    /// reply, or SKIP when no endpoint is configured and ERROR:&lt;why&gt; when
    /// the request failed.</summary>
    public static class OnlineCheck
    {
        /// <summary>One activation round-trip (mode=activate).</summary>
        public static string Run(string url, string normKey, string machineId)
        {
            return Call(url, "activate", normKey, machineId, 20000);
        }

        /// <summary>Generic GET to the endpoint with caller-chosen mode and
        /// timeout.</summary>
        public static string Call(string url, string mode, string normKey,
                                  string machineId, int timeoutMs)
        {
            if (string.IsNullOrEmpty(url)) return "SKIP";
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                    url + "?mode=" + mode
                        + "&key=" + Uri.EscapeDataString(normKey)
                        + "&mid=" + Uri.EscapeDataString(machineId));
                req.Timeout = timeoutMs;
                req.AllowAutoRedirect = true;
                req.UserAgent = "EfficiencyTestPro";
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd().Trim().ToUpperInvariant();
                }
            }
            catch (Exception e)
            {
                return "ERROR:" + e.Message;
            }
        }
    }
}
