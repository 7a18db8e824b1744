// Stand-in for BepInEx.Logging (ManualLogSource, LogLevel, LogEventArgs) and the namespace
// BepInEx.Core.Logging.Interpolation that src imports: log lines go to the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public partial class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public partial interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public partial interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    // Listeners receive every source's log events (the console is written by ManualLogSource itself here).
    public static partial class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public partial class ManualLogSource : ILogSource
    {
        static readonly object consoleLock = new object();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            lock (consoleLock) Console.WriteLine(args.ToString());
            LogEvent?.Invoke(this, args);
            foreach (var listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
        }
        public void Log(LogLevel level, BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler logHandler) => Log(level, (object)logHandler.ToString());
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    [InterpolatedStringHandler]
    public partial struct BepInExLogInterpolatedStringHandler
    {
        readonly StringBuilder builder;
        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount) { builder = new StringBuilder(literalLength); }
        public void AppendLiteral(string s) => builder.Append(s);
        public void AppendFormatted<T>(T t) => builder.Append(t);
        public void AppendFormatted<T>(T t, string format) => builder.Append(t is IFormattable f ? f.ToString(format, null) : t?.ToString());
        public override string ToString() => builder?.ToString() ?? "";
    }
}
