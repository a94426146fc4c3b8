using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("TuneRelay.Tests.TestEnvironment", "TuneRelay.Tests")]

namespace TuneRelay.Tests
{
    /// <summary>
    /// Runs before any test: refuses to run outside the README's private network namespace (the
    /// receiver and the Bonjour replacement send mDNS multicast) and points LocalAppData, where the
    /// settings managers keep their files, at a fresh folder.
    /// </summary>
    public class TestEnvironment : Xunit.Sdk.XunitTestFramework
    {
        public TestEnvironment(Xunit.Abstractions.IMessageSink messageSink)
            : base(messageSink)
        {
            if (Environment.GetEnvironmentVariable("TUNERELAY_TEST_NETNS") != "1")
            {
                // xunit swallows an exception thrown here, so the process itself is ended.
                Console.Error.WriteLine("Run the tests with the README's test command: they must run inside a private network namespace.");
                Environment.Exit(3);
            }
            string folder = Path.Combine(Path.GetTempPath(), "TuneRelay.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("LocalAppData", folder);
        }
    }
}
