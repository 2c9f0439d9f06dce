/*
 * Derives a machine ID from the OS machine GUID and CPU ID, and issues and checks RSA-signed
 * license keys bound to that ID. CreateKey signs the text "EFT1|name|expiry|machineId" with a
 * private XML key and returns base64url(name|expiry) + "." + base64url(signature). Verify splits
 * the key, rebuilds the same signed text from the caller's machine ID, checks the signature with
 * the public key and then checks the expiry. The machine ID never travels inside the key, so both
 * sides must pass the same ID through SignedText and NormalizeId.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Management;

namespace EffTest
{
    /// <summary>License logic: Machine ID, RSA-signed keys in the EFT1 format.</summary>
    public static class LicenseCore
    {
        /// <summary>
        /// Part of the signed text but not of the payload, so changing it makes existing keys fail
        /// verification.
        /// </summary>
        public const string Magic = "EFT1";

        /// <summary>Short readable Machine ID (format xxxx-xxxx-xxxx-xxxx).</summary>
        public static string GetMachineId()
        {
            string cpu = "";
            // If the CPU query throws, the ID falls back to depending on the machine GUID alone.
            try { cpu = ReadCpuId(); } catch { cpu = ""; }
            string stable = ReadMachineGuid() + "|" + cpu;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("EFT-MID|" + stable));
                StringBuilder sb = new StringBuilder();
                // Only the first 8 hash bytes are used, giving 16 uppercase hex characters.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("X2"));
                string s = sb.ToString();
                // The 16 characters are split into four groups of four, for example "3FA01B2C..."
                // becomes "3FA0-1B2C-...".
                return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
            }
        }

        /// <summary>Normalize a typed Machine ID (trim, uppercase, remove spaces).</summary>
        public static string NormalizeId(string id)
        {
            if (id == null) return "";
            // Only spaces are removed and dashes stay, so "3fa0-1b2c-..." typed in lowercase
            // normalizes to the GetMachineId form.
            return id.Trim().ToUpperInvariant().Replace(" ", "");
        }

        private static string ReadMachineGuid()
        {
            // Registry first; otherwise /etc/machine-id (Mono).
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // The 64-bit registry view is opened, so the value read does not depend on the
                    // process's bitness.
                    if (c != null) { object v = c.GetValue("MachineGuid"); if (v != null) return v.ToString(); }
                }
            }
            catch { }
            try { if (File.Exists("/etc/machine-id")) return File.ReadAllText("/etc/machine-id").Trim(); }
            catch { }
            // In this last fallback, renaming the machine changes the ID.
            return "UNKNOWN-" + Environment.MachineName;
        }

        private static string ReadCpuId()
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
            {
                foreach (ManagementBaseObject o in s.Get())
                {
                    object v = o["ProcessorId"];
                    // The first processor that reports a ProcessorId decides the value.
                    if (v != null) return v.ToString();
                }
            }
            return "";
        }

        // base64url helpers
        private static string B64U(byte[] data) {
            // base64url: padding is stripped, '+' becomes '-' and '/' becomes '_'.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        private static byte[] FromB64U(string s) {
            s = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length: remainder 2 needs "==" and remainder 3 needs
            // "=". Remainder 1 is not valid base64, so the decode throws and Verify's catch
            // reports it.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        private static string SignedText(string name, string exp, string machineId) {
            return Magic + "|" + name + "|" + exp + "|" + NormalizeId(machineId);
        }

        /// <summary>Create a key with the private XML key (seller only).
        /// expiry = null → lifetime.</summary>
        public static string CreateKey(string privateXml, string name, string machineId, DateTime? expiry)
        {
            string exp = expiry.HasValue ? expiry.Value.ToString("yyyyMMdd") : "LIFETIME";
            // Bars in the name are replaced by spaces, so "A|B" becomes "A B" and the signed
            // fields stay separated by exactly one bar each.
            string n = (name ?? "").Replace("|", " ").Trim();
            string text = SignedText(n, exp, machineId);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateXml);
                byte[] sig = rsa.SignData(Encoding.UTF8.GetBytes(text), "SHA256");
                // The payload carries only the name and the expiry, so Verify must be given the
                // machine ID separately.
                string payload = B64U(Encoding.UTF8.GetBytes(n + "|" + exp));
                return payload + "." + B64U(sig);
            }
        }

        /// <summary>Check a key. Always returns info (Valid and Message).</summary>
        public static LicenseInfo Verify(string key, string publicXml, string machineId)
        {
            LicenseInfo r = new LicenseInfo();
            try
            {
                if (key == null) { r.Message = "The key is empty."; return r; }
                // remove spaces, line breaks, TAB
                StringBuilder clean = new StringBuilder();
                // Stripping all whitespace lets keys that Wrap split over several lines be pasted
                // back in.
                foreach (char ch in key) if (!char.IsWhiteSpace(ch)) clean.Append(ch);
                string k = clean.ToString();
                int dot = k.IndexOf('.');
                // The dot needs at least one character on each side of it.
                if (dot <= 0 || dot >= k.Length - 1) { r.Message = "Wrong key format."; return r; }
                string payload = Encoding.UTF8.GetString(FromB64U(k.Substring(0, dot)));
                byte[] sig = FromB64U(k.Substring(dot + 1));

                // The expiry never contains a bar, so the last bar separates it from the name.
                int bar = payload.LastIndexOf('|');
                if (bar < 0) { r.Message = "Wrong key format."; return r; }
                string name = payload.Substring(0, bar);
                string exp = payload.Substring(bar + 1);

                bool ok;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicXml);
                    // The text is rebuilt with the caller's machine ID, so a key signed for
                    // another machine fails here.
                    ok = rsa.VerifyData(Encoding.UTF8.GetBytes(SignedText(name, exp, machineId)), "SHA256", sig);
                }
                if (!ok) { r.Message = "This key is not valid for this computer (or the key is wrong)."; return r; }

                r.Name = name; r.Key = k;
                if (exp != "LIFETIME")
                {
                    DateTime d;
                    if (!DateTime.TryParseExact(exp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                    { r.Message = "Wrong key format."; return r; }
                    r.Expiry = d;
                    // The comparison uses local dates, so a key is still valid on its expiry day
                    // and fails from the next day on.
                    if (DateTime.Now.Date > d.Date) { r.Message = "License " + d.ToString("dd-MMM-yyyy") + " has expired."; return r; }
                }
                r.Valid = true; r.Message = "OK";
                return r;
            }
            catch (Exception e) { r.Message = "Could not check the key: " + e.Message; return r; }
        }

        /// <summary>Key with a line break after every width characters (easy to paste).</summary>
        public static string Wrap(string key, int width)
        {
            StringBuilder sb = new StringBuilder();
            // The width must be above zero for the loop to advance. For example, a 10-character
            // key with width 4 gives lines of 4, 4 and 2 characters, each ending in a newline.
            for (int i = 0; i < key.Length; i += width)
                sb.AppendLine(key.Substring(i, Math.Min(width, key.Length - i)));
            return sb.ToString();
        }
    }
}
