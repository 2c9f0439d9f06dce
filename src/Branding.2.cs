using System;

namespace EffTest
{
    // Central brand / contact / license settings.
    public static class Branding
    {
        // --- Identity -------------------------------------------------------
        public const string AppName       = "Elvavio Efficiency";
        public const string Brand         = "Elvavio Efficiency";
        public const string Developer     = "Developed by Privalin Services (Arun Mehta 000-000-0000)";

        // What the learner sees together with the key prompt.
        public const string Contact       = "Contact Elvavio Typing for an activation key.";
        public const string ActivationUrl = "";
        public const string ServerUrl     = "https://pandaycomputers.example";
        public const int    VerifyDays    = 30;   // the software re-checks the server every 30 days

        // --- Links ----------------------------------------------------------
        public const string UrlWebsite     = "https://www.example.com";
        public const string UrlTypingTips  = "https://www.example.com/typing-tips";
        public const string UrlFacebook    = "https://www.facebook.com/";
        public const string UrlTwitter     = "https://twitter.com/";
        public const string UrlGooglePlus  = "https://www.google.com/";

        // --- Trial ----------------------------------------------------------
        public const int FreePerType  = 1;

        public static readonly DateTime LicenseEnd = new DateTime(2026, 12, 31);
    }
}
