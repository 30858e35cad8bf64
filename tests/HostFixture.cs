using System;
using System.IO;
using ValdeTra.Host;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>One host a test run: the plug-in is created and the world started the way the host does it.</summary>
    public sealed class HostFixture
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "valdetra-tests-" + Guid.NewGuid().ToString("N"));

        public string StartLog { get; }

        public HostFixture()
        {
            StartLog = Capture(() => GameHost.Start(Folder));
        }

        /// <summary>What a typed line prints.</summary>
        public string Run(string line) => Capture(() => GameHost.Handle(line));

        private static string Capture(Action action)
        {
            var log = new StringWriter();
            TextWriter old = System.Console.Out;
            System.Console.SetOut(log);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return log.ToString();
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
