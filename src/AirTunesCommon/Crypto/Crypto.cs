using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace AirTunesCommon.Crypto
{
    /// <summary>
    /// RAOP cryptography. The receiver's RSA key is not shipped: it is read, private part
    /// included, from RaopKey.xml beside the executable (.NET's RSAKeyValue XML) on each use. The
    /// relay forwards the sender's encrypted AES key (a=rsaaeskey) to the speakers unchanged, so
    /// the speakers hold the same key pair, and their Apple-Response is checked with it too.
    /// </summary>
    internal static class Crypto
    {
        static RSACryptoServiceProvider loadKey()
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RaopKey.xml")));
            return rsa;
        }

        static RSAParameters loadKeyParameters(bool includePrivate)
        {
            using (RSACryptoServiceProvider rsa = loadKey())
            {
                return rsa.ExportParameters(includePrivate);
            }
        }

        /// <summary>
        /// The AES key from the SDP's a=rsaaeskey: base64 (padding optional), RSA OAEP (SHA-1).
        /// Throws when the key file is missing or the data does not decrypt.
        /// </summary>
        public static byte[] RSAPrivateDecrypt(string base64)
        {
            using (RSACryptoServiceProvider rsa = loadKey())
            {
                return rsa.Decrypt(Convert.FromBase64String(Base64Padding(base64)), true);
            }
        }

        public static string Base64Padding(string s)
        {
            while (s.Length % 4 != 0)
                s += "=";
            return s;
        }

        /// <summary>
        /// 16 random bytes, base64 without padding (22 characters).
        /// </summary>
        public static string GenerateAppleChallenge()
        {
            byte[] challenge = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(challenge);
            }
            return Convert.ToBase64String(challenge).TrimEnd('=');
        }

        /// <summary>
        /// The receiver's answer to a sender's Apple-Challenge: challenge bytes + the connection's
        /// local IP address (4 bytes for IPv4, IPv4-mapped IPv6 included; else 16) + the 6-byte
        /// hardware address, zero-padded to 32 bytes, PKCS#1 v1.5 type-1 padded and signed with
        /// the raw RSA private operation; base64 without padding. Throws when the key file is
        /// missing.
        /// </summary>
        public static string AppleResponse(string challenge, IPAddress localAddress, byte[] hardwareAddress)
        {
            if (localAddress.IsIPv4MappedToIPv6)
                localAddress = localAddress.MapToIPv4();
            byte[] data = Convert.FromBase64String(Base64Padding(challenge)).Concat(localAddress.GetAddressBytes()).Concat(hardwareAddress).ToArray();
            if (data.Length < 32)
                Array.Resize(ref data, 32);

            RSAParameters key = loadKeyParameters(true);
            // 00 01 FF..FF 00 data, as long as the modulus
            byte[] block = new byte[key.Modulus.Length];
            block[1] = 1;
            for (int i = 2; i < block.Length - data.Length - 1; i++)
                block[i] = 0xFF;
            Buffer.BlockCopy(data, 0, block, block.Length - data.Length, data.Length);

            return Convert.ToBase64String(rawRSA(block, key.D, key.Modulus)).TrimEnd('=');
        }

        /// <summary>
        /// Checks a speaker's Apple-Response: the raw RSA public operation on the decoded response,
        /// PKCS#1 v1.5 type-1 padding removed, must give data beginning with the challenge's bytes.
        /// False for null, empty or malformed input, and when the key file is missing.
        /// </summary>
        public static bool VerifyAppleResponse(string challenge, string response)
        {
            if (string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(response))
                return false;
            try
            {
                RSAParameters key = loadKeyParameters(false);
                byte[] block = rawRSA(Convert.FromBase64String(Base64Padding(response)), key.Exponent, key.Modulus);
                if (block[0] != 0 || block[1] != 1)
                    return false;
                int i = 2;
                while (i < block.Length && block[i] == 0xFF)
                    i++;
                if (i == block.Length || block[i] != 0)
                    return false;

                byte[] expected = Convert.FromBase64String(Base64Padding(challenge));
                return expected.SequenceEqual(block.Skip(i + 1).Take(expected.Length));
            }
            catch (Exception ex)
            {
                Trace.TraceError("Apple-Response not verified: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// input ^ exponent mod modulus on big-endian numbers; the result is as long as the modulus.
        /// </summary>
        static byte[] rawRSA(byte[] input, byte[] exponent, byte[] modulus)
        {
            byte[] little = BigInteger.ModPow(fromBigEndian(input), fromBigEndian(exponent), fromBigEndian(modulus)).ToByteArray();
            byte[] result = new byte[modulus.Length];
            for (int i = 0; i < result.Length && i < little.Length; i++)
                result[result.Length - 1 - i] = little[i];
            return result;
        }

        static BigInteger fromBigEndian(byte[] bytes)
        {
            // BigInteger reads little-endian two's complement; the trailing zero keeps it positive.
            return new BigInteger(bytes.Reverse().Concat(new byte[] { 0 }).ToArray());
        }

        /// <summary>
        /// HTTP digest without qop (RFC 2617): MD5(MD5(username:realm:password):nonce:MD5(method:uri))
        /// in lowercase hex. force means the device did not advertise digest authentication ("da")
        /// yet asked for it with a 401; the digest is worked out the same way.
        /// </summary>
        public static string ComputeDigest(string password, string username, string realm, string nonce, string method, string uri, bool force)
        {
            string ha1 = md5Hex(username + ":" + realm + ":" + password);
            string ha2 = md5Hex(method + ":" + uri);
            return md5Hex(ha1 + ":" + nonce + ":" + ha2);
        }

        static string md5Hex(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
