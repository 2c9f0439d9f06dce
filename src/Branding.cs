/*
 * Holds the fixed names, server address, contact texts and licence settings that the rest of the
 * program reads as constants.
 */
using System;

namespace EffTest
{
    /// <summary>
    /// Name of the software and its fixed settings.
    /// </summary>
    public static class Branding
    {
        /// <summary>
        /// Used as the message box caption throughout the live test flow, alone or with a suffix.
        /// </summary>
        public const string AppName = "Elvavio Efficiency";          // shown at the top of THIS software's window
        public const string Brand = "Elvavio Efficiency";
        public const string Developer = "Developed by Privalin Services (Sam Example 555 0100)";
        public const string Contact = "Contact Elvavio Typing for an activation key.";
        public const string Version = "1.1.4";
        public const string ActivationUrl = "";
        public const string ServerUrl = "https://typing-institute.example";   // activation keys are created and checked on the online server
        public const int VerifyDays = 30;
        /// <summary>
        /// Static readonly rather than const, because a DateTime value cannot be a C# constant.
        /// </summary>
        public static readonly DateTime LicenseEnd = new DateTime(2026, 12, 31);   // Elvavio Efficiency runs until this date

        // Links
        public const string UrlWebsite = "https://www.example.com";
        public const string UrlTypingTips = "https://www.example.com/typing-tips";
        public const string UrlFacebook = "https://www.facebook.com/";
        public const string UrlTwitter = "https://twitter.com/";
        public const string UrlGooglePlus = "https://www.google.com/";

        public const int FreePerType = 1;
    }
}
