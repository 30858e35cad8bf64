// Stand-in for the mod loader's logging: a named source that prints "[Level:Source] text" to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            System.Console.WriteLine($"[{level}:{SourceName}] {data}");
        }
    }
}
