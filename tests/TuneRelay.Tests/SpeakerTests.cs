using System.Net;
using System.Reflection;
using Renrilin;
using Xunit;

namespace TuneRelay.Tests
{
    public class SpeakerTests
    {
        /// <summary>
        /// The realm and nonce that a speaker's 401 gives are read whole, padding '=' included.
        /// The 401 handling itself touches WPF, so this calls the reader it hands the header to.
        /// </summary>
        [Fact]
        public void TheDigestChallengeKeepsEqualsSignsInRealmAndNonce()
        {
            var device = new AirplayDevice("7@Speaker", IPAddress.Loopback, 5000, false, true);
            MethodInfo findValueOf = typeof(AirplayDevice).GetMethod("findValueOf", BindingFlags.NonPublic | BindingFlags.Instance);
            string header = "Digest realm=\"r=1\", nonce=\"bm9uY2U==\"";
            Assert.Equal("r=1", findValueOf.Invoke(device, new object[] { "realm", header }));
            Assert.Equal("bm9uY2U==", findValueOf.Invoke(device, new object[] { "nonce", header }));
        }
    }
}
