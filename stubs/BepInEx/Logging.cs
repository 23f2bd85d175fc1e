// Stand-in for BepInEx 5's logging (ManualLogSource, Logger): lines go to the console and to Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Every line logged so far, e.g. "[Info   :  JalmeNex] text".
        public static readonly List<string> Lines = new List<string>();

        internal static readonly ManualLogSource Internal = new ManualLogSource("BepInEx");

        internal static void Write(string level, string source, object data)
        {
            // BepInEx's console format: level padded to 7, source name right-aligned to 10.
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, source, data);
            lock (Lines)
            {
                Lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogError(object data) => Logger.Write("Error", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogMessage(object data) => Logger.Write("Message", SourceName, data);
        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
    }
}
