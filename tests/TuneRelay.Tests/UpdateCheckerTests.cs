/*
 * Checks UpdateChecker.IsUpdateOffered against small latestVersion documents. An offer is expected
 * only when the listed version is above the running one and is not the skipped one, and no offer
 * is expected for the broken documents tried.
 */
using System;
using Common.Updater;
using Xunit;

namespace TuneRelay.Tests
{
    public class UpdateCheckerTests
    {
        /// <summary>
        /// Puts the version into a document with a fixed url and, whenever an offer is made, also
        /// checks that this url comes back unchanged.
        /// </summary>
        static bool offered(string version, string current, string skipped)
        {
            Version v;
            string url;
            string document = "<latestVersion><version>" + version + "</version><url>http://download.example/setup.exe</url></latestVersion>";
            bool result = UpdateChecker.IsUpdateOffered(document, Version.Parse(current), skipped, out v, out url);
            Assert.True(!result || url == "http://download.example/setup.exe");
            return result;
        }

        [Fact]
        public void OnlyANewerVersionThatIsNotSkippedIsOffered()
        {
            Assert.True(offered("1.2.3.4", "1.2.3.3", ""));
            Assert.True(offered("2.0.0.0", "1.9.9.9", "1.9.9.10"));
            Assert.False(offered("1.2.3.4", "1.2.3.4", ""));
            Assert.False(offered("1.2.3.3", "1.2.3.4", ""));
            Assert.False(offered("1.2.3.4", "1.0.0.0", "1.2.3.4"));

            Version v;
            string url;
            // An unparsable version, a truncated document with no url, and a document with no
            // version all give no offer.
            Assert.False(UpdateChecker.IsUpdateOffered("<latestVersion><version>1.2.x</version><url>u</url></latestVersion>", new Version(1, 0), "", out v, out url));
            Assert.False(UpdateChecker.IsUpdateOffered("<latestVersion><version>9.0.0.0</version>", new Version(1, 0), "", out v, out url));
            Assert.False(UpdateChecker.IsUpdateOffered("<latestVersion><url>u</url></latestVersion>", new Version(1, 0), "", out v, out url));
        }
    }
}
