/*
 * Collects application-wide constants for this assembly: a public key, addresses for purchase,
 * update checks and analytics, a trial limit and the display name.
 */
namespace Global
{
    using Global;



    internal static class Constants
    {
        /// <summary>
        /// Key in XML RSAKeyValue form, carrying Base64 modulus and exponent elements.
        /// </summary>
        public const string RsaPublicKey = "<RSAKeyValue><Modulus>s4Ic2WyrbF096sjVZFHDRAFL/GN//CmUVhX2z2kCmbu/eyEVUCt6bmms1c7Dk/xOSQu8rwVZv49gEcCLolAfbORWzrN7IETuXPsVcp9vjWlySkIEu8Q/ckOEB/mRWH4ChtWFy3LRL4HxyzjRFPQQPEae0nUXLLG1Mp0AdnHXU+8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string BuyURL = "http://app-vendor.example/CHECKOUT.html";
        public const string UpdateCheckURL = "http://app-vendor.example/latestVersion.xml";
        public const int TrialMinutes = 11;
        public const string AppName = "TuneRelay";
        public const string AnalyticsURL = "http://app-vendor.example/analytics.cshtml";
        
    }
}
