// Stand-in for BepInEx.Logging.ManualLogSource: prints "[Level  :Source] message" to standard output.
using System;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to standard output, not through BepInEx's log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
