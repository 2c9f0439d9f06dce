/*
 * STAND-IN for the vendor's website, which can't be had here. It listens on 127.0.0.1 at the port
 * it is given and refuses everything, as a licence server's stand-in must: it holds no key and
 * grants nothing. The program reaches it through EFF_SERVER=http://127.0.0.1:PORT.
 *   POST /activation/efficiency.php  (activate, verify, release): an unsigned refusal, which the
 *                                    program reports as not verifiable.
 *   POST /activation/eff_app.php     (sync, live_*, update): {"ok":false,"err":"invalid"}.
 * Usage: mono Website.exe PORT
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace WebsiteStandIn
{
    public static class Website
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Console.WriteLine("website stand-in listening on http://127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                using (StreamReader r = new StreamReader(c.Request.InputStream)) r.ReadToEnd();
                string path = c.Request.Url.AbsolutePath, reply;
                if (path == "/activation/efficiency.php") { reply = "INVALID\nunsigned"; c.Response.ContentType = "text/plain"; }
                else if (path == "/activation/eff_app.php") { reply = "{\"ok\":false,\"err\":\"invalid\"}"; c.Response.ContentType = "application/json"; }
                else { reply = "not found"; c.Response.StatusCode = 404; }
                byte[] b = Encoding.UTF8.GetBytes(reply);
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }
    }
}
