using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EffTest
{
    /// <summary>What a licence check found. Valid unlocks the paid and live tests.</summary>
    public class LicenseInfo
    {
        public bool Valid, Expired, ClockBack;
        public string Name = "", Key = "", Message = "";
        /// <summary>The last licensed day; null for a lifetime licence.</summary>
        public DateTime? Expiry;
        public string ExpiryText { get { return Expiry.HasValue ? Expiry.Value.ToString("dd-MMM-yyyy") : ""; } }
    }

    /// <summary>
    /// The stored licence line: the server's "S1~..." line or an offline key. It is kept
    /// protected under AppPaths.DataDir and checked again on every Check.
    /// </summary>
    public static class LicenseStore
    {
        static string LicenseFile { get { return Path.Combine(AppPaths.DataDir, "license.dat"); } }

        public static string Load()
        {
            try { if (File.Exists(LicenseFile)) return Unprotect(File.ReadAllText(LicenseFile)).Trim(); }
            catch { }
            return "";
        }

        public static void Save(string line) { File.WriteAllText(LicenseFile, Protect(line)); }

        public static void Remove()
        {
            try { if (File.Exists(LicenseFile)) File.Delete(LicenseFile); } catch { }
        }

        /// <summary>Developer-only (--release): every licence file this program keeps here.</summary>
        public static void RemoveAllUsers()
        {
            Remove();
            TimeGuard.Forget();
        }

        public static LicenseInfo Check()
        {
            string s = Load();
            if (s.Length == 0) return new LicenseInfo { Message = "This software is not activated." };
            if (ServerLicense.IsServer(s)) return ServerLicense.Verify(s);
            return KeyBook.Verify(s);
        }

        // AES under a key bound to this computer, with a fresh IV in front of the cipher text.
        static byte[] StoreKey()
        {
            using (SHA256 h = SHA256.Create()) return h.ComputeHash(Encoding.UTF8.GetBytes("EFT-STORE|" + EffServer.Mid));
        }

        public static string Protect(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = StoreKey();
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                using (ICryptoTransform t = aes.CreateEncryptor())
                {
                    byte[] c = t.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] all = new byte[aes.IV.Length + c.Length];
                    aes.IV.CopyTo(all, 0);
                    c.CopyTo(all, aes.IV.Length);
                    return Convert.ToBase64String(all);
                }
            }
        }

        public static string Unprotect(string text)
        {
            byte[] all = Convert.FromBase64String((text ?? "").Trim());
            using (Aes aes = Aes.Create())
            {
                aes.Key = StoreKey();
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(all, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform t = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(t.TransformFinalBlock(all, iv.Length, all.Length - iv.Length));
            }
        }
    }

    public enum GuardState { Ok, Expired, ClockBack }

    /// <summary>
    /// Judges a licence's last day against today: the server's time where this run has one, else
    /// the computer's clock, which must not stand before a day already seen.
    /// </summary>
    public static class TimeGuard
    {
        static string SeenFile { get { return Path.Combine(AppPaths.DataDir, "seen.dat"); } }

        public static GuardState Evaluate(DateTime lastDay, out string why)
        {
            DateTime clock = DateTime.Now.Date;
            DateTime today = EffServer.HaveServerTime ? EffServer.FromUnix(EffServer.ServerNow()).Date : clock;
            DateTime seen = Seen();
            if (today > seen) { seen = today; Remember(seen); }
            if (clock > seen) { seen = clock; Remember(seen); }
            if (seen > lastDay.Date)
            {
                why = "License " + lastDay.ToString("dd-MMM-yyyy") + " has expired.";
                return GuardState.Expired;
            }
            if (clock < seen)
            {
                why = "The date of this computer is set back (this software has already run on " + seen.ToString("dd-MMM-yyyy") + "). Please correct the date and time.";
                return GuardState.ClockBack;
            }
            why = "";
            return GuardState.Ok;
        }

        static DateTime Seen()
        {
            try
            {
                if (File.Exists(SeenFile))
                    return DateTime.ParseExact(LicenseStore.Unprotect(File.ReadAllText(SeenFile)), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { }
            return DateTime.MinValue;
        }

        static void Remember(DateTime day)
        {
            try { File.WriteAllText(SeenFile, LicenseStore.Protect(day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture))); }
            catch { }
        }

        internal static void Forget()
        {
            try { if (File.Exists(SeenFile)) File.Delete(SeenFile); } catch { }
        }
    }

    /// <summary>
    /// Hashes of the offline keys KeyBook accepts. No offline key is issued for this edition, so
    /// the list is empty and every activation goes through the website.
    /// </summary>
    public static class KeyHashes
    {
        public static readonly string[] All = new string[0];
    }
}
