using System;

namespace AirTunesCommon.Crypto
{
    internal static class Crypto
    {
        public static byte[] RSAPrivateDecrypt(string base64)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static string Base64Padding(string s)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static string GenerateAppleChallenge()
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static bool VerifyAppleResponse(string challenge, string response)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static string AppleResponse(string challenge, System.Net.IPAddress localAddress, byte[] hardwareAddress)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public static string ComputeDigest(string password, string username, string realm, string nonce, string method, string uri, bool force)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }
}
