using System;
using System.IO;
using ValdeTra.Host;
using Xunit;

namespace ValdeTra.Tests
{
    /// <summary>One host a test run: the plug-in is created and the world started the way the host does it.</summary>
    public class HostFixture
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "valdetra-tests-" + Guid.NewGuid().ToString("N"));

        public string StartLog { get; }

        public HostFixture() : this(new string[0])
        {
        }

        /// <summary>The host started with these optional mods' stand-ins loaded before the plug-in.</summary>
        protected HostFixture(string[] mods)
        {
            StartLog = Capture(() => GameHost.Start(Folder, "Host", mods));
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
