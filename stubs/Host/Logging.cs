// Stand-in for the host program: its logging (Log, MailLog) writing to the file that SetServerFile sets.
namespace Common.Logging
{
    public enum LogMessageType { Profiling, Verbose, Retry, Information, DryRun, Warning, Error }

    /// <summary>Writes messages at or above its level to one file.</summary>
    public class LogHandler
    {
        private string m_file;
        private LogMessageType m_level;

        public void SetServerFile(string path, LogMessageType level)
        {
            lock (this) { m_file = path; m_level = level; }
        }

        public void Write(LogMessageType type, string tag, string id, Exception ex, string message, object[] args)
        {
            lock (this)
            {
                if (m_file == null || type < m_level) return;
                var text = args == null || args.Length == 0 ? message : string.Format(message, args);
                File.AppendAllText(m_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{type}-{tag}-{id}]: {text}{(ex == null ? "" : Environment.NewLine + ex)}{Environment.NewLine}");
            }
        }
    }

    /// <summary>The static writers shared by Log and MailLog; each has its own handler.</summary>
    public class LogWriter<TSelf>
    {
        private static LogHandler s_handler;

        /// <summary>
        /// Swaps one static handler per writer type, shared by all threads until disposed, while
        /// the host's log scopes follow the logical call context.
        /// </summary>
        public static IDisposable StartScope(LogHandler target)
        {
            var previous = s_handler;
            s_handler = target;
            return new Scope(() => s_handler = previous);
        }

        public static string LogTagFromType<T>() => LogTagFromType(typeof(T));
        public static string LogTagFromType(Type t) => t.FullName;

        private static void Write(LogMessageType type, string tag, string id, Exception ex, string message, object[] args)
            => s_handler?.Write(type, tag, id, ex, message, args);

        public static void WriteVerboseMessage(string tag, string id, string message, params object[] args) => Write(LogMessageType.Verbose, tag, id, null, message, args);
        public static void WriteInformationMessage(string tag, string id, string message, params object[] args) => Write(LogMessageType.Information, tag, id, null, message, args);
        public static void WriteDryrunMessage(string tag, string id, string message, params object[] args) => Write(LogMessageType.DryRun, tag, id, null, message, args);
        public static void WriteRetryMessage(string tag, string id, Exception ex, string message, params object[] args) => Write(LogMessageType.Retry, tag, id, ex, message, args);
        public static void WriteWarningMessage(string tag, string id, Exception ex, string message, params object[] args) => Write(LogMessageType.Warning, tag, id, ex, message, args);
        public static void WriteErrorMessage(string tag, string id, Exception ex, string message, params object[] args) => Write(LogMessageType.Error, tag, id, ex, message, args);

        private class Scope : IDisposable
        {
            private readonly Action m_end;
            public Scope(Action end) { m_end = end; }
            public void Dispose() => m_end();
        }
    }

    public class Log : LogWriter<Log> { }

    public class MailLog : LogWriter<MailLog> { }
}
