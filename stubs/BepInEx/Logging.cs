// Stand-in for BepInEx 5 (BepInEx.Logging): log sources, the listeners that receive every line,
// and the two default listeners (console and BepInEx/LogOutput.log).
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() { return $"[{Level,-7}:{Source.SourceName,10}] {Data}"; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) { Logger.Dispatch(new LogEventArgs(data, level, this)); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        private static readonly object Lock = new object();

        /// <summary>
        /// Every line of every source goes to each of these. The lock is there because the plugin
        /// also logs from its capture saver thread.
        /// </summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Dispatch(LogEventArgs eventArgs)
        {
            lock (Lock)
            {
                foreach (ILogListener listener in new List<ILogListener>(Listeners))
                    listener.LogEvent(eventArgs.Source, eventArgs);
            }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level is written to the console, Debug included; BepInEx's console listener shows
        /// only the levels chosen in its config, which leaves Debug out by default.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.WriteLine(eventArgs.ToString());
            Console.Out.Flush();
        }

        public void Dispose() { }
    }

    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _writer;

        /// <summary>
        /// Appends to the file, flushed after each line.
        /// </summary>
        public DiskLogListener(string path) { _writer = new StreamWriter(path, true) { AutoFlush = true }; }

        public void LogEvent(object sender, LogEventArgs eventArgs) { _writer.WriteLine(eventArgs.ToString()); }

        public void Dispose() { _writer.Dispose(); }
    }
}
