// Stand-in for MetroLog (not served here): each call writes one line to standard error.
using System;

namespace MetroLog
{
    /// <summary>
    /// The real MetroLog ILogger also offers Debug, Warn and Fatal; only these three levels exist
    /// here.
    /// </summary>
    public interface ILogger
    {
        void Trace(string message, Exception ex = null);
        void Info(string message, Exception ex = null);
        void Error(string message, Exception ex = null);
    }

    public interface ILogManager
    {
        ILogger GetLogger<T>();
    }

    public static class LogManagerFactory
    {
        public static ILogManager DefaultLogManager { get; } = new ConsoleLogManager();

        sealed class ConsoleLogManager : ILogManager
        {
            public ILogger GetLogger<T>() => new ConsoleLogger(typeof(T).Name);
        }

        sealed class ConsoleLogger : ILogger
        {
            readonly string name;
            public ConsoleLogger(string name) { this.name = name; }
            public void Trace(string message, Exception ex = null) => Write("TRACE", message, ex);
            public void Info(string message, Exception ex = null) => Write("INFO", message, ex);
            public void Error(string message, Exception ex = null) => Write("ERROR", message, ex);
            void Write(string level, string message, Exception ex) =>
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff}|{level}|{name}|{message}{(ex == null ? "" : " - " + ex.Message)}");
        }
    }
}
