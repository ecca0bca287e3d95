/*
 * Writes log entries to one append-only file shared by every category. The provider creates the
 * file's directory once and gives each logger the same path, lock object and redaction service.
 * Each Log call builds a header with the UTC ISO-8601 time, upper-case level, category and
 * optional event id. The redacted message and exception text follow, and the entry is appended by
 * opening and closing the file under the shared lock. Scopes carry nothing and are not written.
 */
using System.Text;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Infrastructure.Observability;

namespace GarneTo.Api.Infrastructure.Logging;

public sealed class BackendFileLoggerProvider : ILoggerProvider
{
    private readonly string _logFilePath;
    // Every Log() call's message/exception passes through the log-
    // redaction service before being written, so secrets never reach
    // the log file.
    private readonly ILogRedactionService _redaction;
    /// <summary>
    /// All loggers from one provider share this lock, so entries from different categories never
    /// interleave within this process.
    /// </summary>
    private readonly object _writeGate = new();

    public BackendFileLoggerProvider(string logFilePath, ILogRedactionService? redaction = null)
    {
        _logFilePath = logFilePath;
        // Defaults to a new redaction service so a caller-constructed
        // provider still redacts; tests can inject.
        _redaction = redaction ?? new LogRedactionService();
        // A bare file name yields an empty directory, so nothing is created and the file lands in
        // the current directory.
        var directory = Path.GetDirectoryName(_logFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new BackendFileLogger(categoryName, _logFilePath, _writeGate, _redaction);
    }

    public void Dispose()
    {
    }

    private sealed class BackendFileLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly string _logFilePath;
        private readonly object _writeGate;
        private readonly ILogRedactionService _redaction;

        public BackendFileLogger(
            string categoryName,
            string logFilePath,
            object writeGate,
            ILogRedactionService redaction)
        {
            _categoryName = categoryName;
            _logFilePath = logFilePath;
            _writeGate = writeGate;
            _redaction = redaction;
        }

        public IDisposable BeginScope<TState>(TState state)
            => NullScope.Instance;

        /// <summary>
        /// Every level except None passes; no minimum level is applied here.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var message = formatter(state, exception);
            // An entry is dropped only when there is neither message text nor an exception.
            if (string.IsNullOrWhiteSpace(message) && exception == null)
            {
                return;
            }

            var builder = new StringBuilder();
            builder.Append(DateTime.UtcNow.ToString("O"));
            builder.Append(' ');
            builder.Append(logLevel.ToString().ToUpperInvariant());
            builder.Append(' ');
            builder.Append(_categoryName);
            // Event id 0 with no name adds nothing, while id 12 named "Retry" adds " [12:Retry]".
            if (eventId.Id != 0 || !string.IsNullOrWhiteSpace(eventId.Name))
            {
                builder.Append(" [");
                builder.Append(eventId.Id);
                if (!string.IsNullOrWhiteSpace(eventId.Name))
                {
                    builder.Append(':');
                    builder.Append(eventId.Name);
                }

                builder.Append(']');
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                builder.AppendLine();
                // The message sits on its own line below the header, indented six spaces.
                builder.Append("      ");
                builder.AppendLine(_redaction.Redact(message));
            }

            if (exception != null)
            {
                builder.AppendLine(_redaction.Redact(exception.ToString()));
            }

            lock (_writeGate)
            {
                // IO and access failures are swallowed and the entry is lost rather than thrown to
                // the caller.
                try
                {
                    // Opening the file per entry keeps no handle between calls, which is why
                    // Dispose has nothing to release. ReadWrite and Delete sharing let other
                    // readers, writers or deleters work on the file meanwhile.
                    using var stream = new FileStream(
                        _logFilePath,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var writer = new StreamWriter(stream, Encoding.UTF8);
                    writer.Write(builder.ToString());
                    // The last line already ends with a newline, so this extra one leaves a blank
                    // line between entries.
                    writer.Write(Environment.NewLine);
                }
                catch (IOException)
                {
                    // Logging must never disrupt the request path.
                }
                catch (UnauthorizedAccessException)
                {
                    // Logging must never disrupt the request path.
                }
            }
        }
    }

    /// <summary>
    /// BeginScope hands back this single shared instance, and its Dispose does nothing.
    /// </summary>
    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
