/*
 * Checks a licence key offline. Verify normalises the key with Norm and requires exactly 20
 * letters or digits. It then hashes the key and looks the hash up in a set built once from
 * KeyHashes.All, and finally asks TimeGuard whether the licence end date still holds. Every
 * outcome comes back as a LicenseInfo whose Message explains it, and Valid is set only when all
 * checks pass.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace EffTest
{
    /// <summary>
    /// Checking a key offline. A key is accepted when the first 16 bytes of its SHA-256
    /// are in KeyHashes.All and the licence period has not run out.
    /// </summary>
    public static class KeyBook
    {
        private static HashSet<string> set;

        /// <summary>Normalised key, or "".</summary>
        public static string Norm(string k)
        {
            // Keeps only letters and digits, upper-cased invariantly, so "abcde-12345" and
            // "ABCDE12345" normalise alike; null gives "".
            StringBuilder sb = new StringBuilder();
            if (k != null)
                foreach (char c in k)
                    if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        public static string Pretty(string norm)
        {
            // Only a 20-character key is grouped into four blocks of five joined by dashes; any
            // other length comes back unchanged.
            if (norm.Length != 20) return norm;
            return norm.Substring(0, 5) + "-" + norm.Substring(5, 5) + "-" + norm.Substring(10, 5) + "-" + norm.Substring(15, 5);
        }

        /// <summary>16-byte hash of a normalised key, as hex.</summary>
        private static string Hash(string norm)
        {
            using (SHA256 s = SHA256.Create())
            {
                // The fixed prefix is hashed together with the key, and only the first 16 of the
                // 32 digest bytes are kept, giving 32 lowercase hex characters to compare with the
                // stored entries.
                byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes("EFT-KEY-v1|" + norm));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static LicenseInfo Verify(string key)
        {
            var li = new LicenseInfo();
            string norm = Norm(key);
            if (norm.Length == 0) { li.Message = "The key is empty."; return li; }
            if (norm.Length != 20) { li.Message = "Wrong key format. (20 characters, like XXXXX-XXXXX-XXXXX-XXXXX)"; return li; }
            // Built lazily on the first call that reaches the lookup and reused by later calls.
            if (set == null) set = new HashSet<string>(KeyHashes.All);
            if (!set.Contains(Hash(norm))) { li.Message = "This key is invalid."; return li; }

            li.Name = "Licensed"; li.Key = norm; li.Expiry = Branding.LicenseEnd;
            // The period check runs only for a key found in the set, so an unknown key never
            // reports expiry.
            string why; GuardState gs = TimeGuard.Evaluate(Branding.LicenseEnd, out why);
            if (gs != GuardState.Ok)
            {
                // Any state other than Ok leaves Valid false; Expired and ClockBack record which
                // state it was, and the guard's reason becomes the message.
                li.Expired = gs == GuardState.Expired; li.ClockBack = gs == GuardState.ClockBack;
                li.Message = why; return li;
            }
            li.Valid = true; li.Message = "OK";
            return li;
        }
    }
}
