// Stand-in for BepInEx.Logging (BepInEx can't be had here): log sources print "[Level  :   Source] text"
// lines to the console and keep them, and the Logged event lets other code follow the log.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<LogEventArgs> Logged;
        public static bool WriteToConsole = true;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>
        /// Lines are printed and kept in Lines; BepInEx instead passes each event to its registered
        /// log listeners.
        /// </summary>
        internal static void Emit(LogEventArgs e)
        {
            var line = e.ToString();
            lock (Lines) Lines.Add(line);
            if (WriteToConsole) Console.WriteLine(line);
            Logged?.Invoke(e);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Emit(new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
