/*
 * Keeps the licensing state in IsUnlocked. The static constructor checks the stored key on first
 * use, ActivateLicense checks and stores a new key, and Deactivate clears it. A combined key is a
 * 172-character Base64 RSA signature followed by a Base64 ASCII license ID, which starts with a
 * 14-character yyyyMMddHHmmss stamp followed by the e-mail part. A key is valid when the signature
 * verifies with SHA-1 against the embedded public key over the uppercased, trimmed ID.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using Global;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace License
{
    internal static class LicenseInfo
    {        
        public static string KeyEmailID
        {
            get
            {
                return Settings.Default.KeyEmailID;
            }
        }

        /// <summary>
        /// Set only inside this class; false until a stored or newly activated key verifies.
        /// </summary>
        public static bool IsUnlocked { get; private set; }


        static LicenseInfo()
        {
            try
            {
                // Missing or too-short stored values leave the product locked without trying to
                // verify.
                if (Settings.Default.KeyEmailID == null ||
                    Settings.Default.Key == null ||
                    Settings.Default.Key.Length < 2 ||
                    Settings.Default.KeyEmailID.Length < 2)
                {
                    IsUnlocked = false;
                    return;
                }

                RSACryptoServiceProvider publicRSASP = new RSACryptoServiceProvider();
                // Only a public key is embedded, so this code can check signatures but not create
                // them.
                publicRSASP.FromXmlString("<RSAKeyValue><Modulus>s4Ic2WyrbF096sjVZFHDRAFL/GN//CmUVhX2z2kCmbu/eyEVUCt6bmms1c7Dk/xOSQu8rwVZv49gEcCLolAfbORWzrN7IETuXPsVcp9vjWlySkIEu8Q/ckOEB/mRWH4ChtWFy3LRL4HxyzjRFPQQPEae0nUXLLG1Mp0AdnHXU+8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");

                string combinedKey = Settings.Default.Key;
                string licenseID = getLicenseIDFromCombinedKey(combinedKey);
                string Key = getKeyFromCombinedKey(combinedKey);
                // A parse or Base64 error throws into the catch below, which leaves IsUnlocked
                // false.
                IsUnlocked = isKeyValid(licenseID, Key, publicRSASP);
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.TraceError("Error in Checking License : " + e.Message);
                IsUnlocked = false;
            }
                        
        }

                

        public static bool ActivateLicense(string combinedKey)
        {
            try
            {
                RSACryptoServiceProvider publicRSASP = new RSACryptoServiceProvider();
                publicRSASP.FromXmlString("<RSAKeyValue><Modulus>s4Ic2WyrbF096sjVZFHDRAFL/GN//CmUVhX2z2kCmbu/eyEVUCt6bmms1c7Dk/xOSQu8rwVZv49gEcCLolAfbORWzrN7IETuXPsVcp9vjWlySkIEu8Q/ckOEB/mRWH4ChtWFy3LRL4HxyzjRFPQQPEae0nUXLLG1Mp0AdnHXU+8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");

                // Strips tabs and line breaks but keeps spaces, so a key split over several lines
                // still parses.
                combinedKey = Regex.Replace(combinedKey, @"\t|\n|\r", "");

                string licenseID = getLicenseIDFromCombinedKey(combinedKey);
                string Key = getKeyFromCombinedKey(combinedKey);

                if (isKeyValid(licenseID,Key,publicRSASP))
                {
                    // Stores the cleaned combined key and the e-mail part taken from the decoded
                    // license ID.
                    Settings.Default.KeyEmailID = getEmailIDFromLicenseID(licenseID);
                    Settings.Default.Key = combinedKey;
                    Settings.Default.Save();
                    IsUnlocked = true;
                    return true;
                }
                else
                {
                    IsUnlocked = false;
                    return false;
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.TraceError("Error in License Activation : " + e.Message);
                IsUnlocked = false;
                return false;
            }
        }

        public static void Deactivate()
        {
            // Empty strings fail the length check in the static constructor, so the next start
            // stays locked.
            Settings.Default.KeyEmailID = "";
            Settings.Default.Key = "";
            Settings.Default.Save();
            IsUnlocked = false;
        }

        #region private methods

        /// <summary>
        /// Builds the reverse of the two getters below: the signature followed by the Base64 of the
        /// uppercased, trimmed ID.
        /// </summary>
        private static string combinedKey(string licenseID, string key)
        {
            licenseID = licenseID.ToUpper().Trim();
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] licenseIDBytes = encoding.GetBytes(licenseID);
            return key + Convert.ToBase64String(licenseIDBytes);
        }

        private static string getKeyFromCombinedKey(string combinedKey)
        {
            // 172 Base64 characters decode to 128 bytes of signature; a shorter key throws
            // ArgumentOutOfRangeException.
            return combinedKey.Substring(0, 172);
        }

        private static string getLicenseIDFromCombinedKey(string combinedKey)
        {
            string licenseIDEncoded = combinedKey.Substring(172, combinedKey.Length - 172);
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            string licenseIDDecoded = encoding.GetString(Convert.FromBase64String(licenseIDEncoded));
            // Lowercased here, but isKeyValid uppercases it again before verifying, so the ID's
            // case never changes the result.
            return licenseIDDecoded.ToLower();
        }

        private static string getEmailIDFromLicenseID(string LicenseID)
        {
            // Drops the 14-character timestamp prefix and keeps the rest.
            return LicenseID.Substring(14, LicenseID.Length - 14);
        }

        private static DateTime getDateTimeFromLicenseID(string LicenseID)
        {
            // Parses the first 14 characters as yyyyMMddHHmmss in the invariant culture.
            return DateTime.ParseExact(LicenseID.Substring(0, 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool isKeyValid(string licenseID, string Key, RSACryptoServiceProvider publicRSASP)
        {
            licenseID = licenseID.ToUpper().Trim();
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] licenseIDBytes = encoding.GetBytes(licenseID);
            byte[] keyBytes = Convert.FromBase64String(Key);

            // VerifyData hashes the ID bytes with SHA-1 and checks a PKCS#1 v1.5 signature,
            // returning false on a mismatch. ASCII encoding turns any non-ASCII character into '?'
            // first.
            return publicRSASP.VerifyData(licenseIDBytes, new SHA1CryptoServiceProvider(), keyBytes);
        }

        #endregion

    }
}
