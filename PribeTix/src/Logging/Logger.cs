/*
 * The three application logs. Details takes the METHOD_ENTRY/METHOD_EXIT trace, State every
 * document state change and Final one line per finished document, which GroupedLoggingWindowModel
 * reads back: a 21-character timestamp, the level in 4 characters (" INF") and then the message
 * " mandant=... category=... documentName=... file=... state=... details=...". Until Initialize
 * runs, all three are silent loggers, so code and tests may log before the files are set up.
 */
using Serilog;
using Serilog.Events;

namespace PribeTix.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Layout of every line; the Final reader depends on it.
        /// </summary>
        private const string OutputTemplate = "{Timestamp:dd.MM.yy HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// Beside start.log of the launcher and gate.log of the setup chooser.
        /// </summary>
        public static string LogDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"TORDEREL\DATEN\BTTnext\LOG");

        public static ILogger Details { get; private set; } = new LoggerConfiguration().CreateLogger();
        public static ILogger State { get; private set; } = new LoggerConfiguration().CreateLogger();
        public static ILogger Final { get; private set; } = new LoggerConfiguration().CreateLogger();

        /// <summary>
        /// Opens details.log, state.log and final.log in LogDirectory; the files roll daily
        /// (e.g. final20240131.log), so their names sort by date, and 14 of each are kept.
        /// </summary>
        public static void Initialize()
        {
            Details = CreateFileLogger("details.log");
            State = CreateFileLogger("state.log");
            Final = CreateFileLogger("final.log");
        }

        private static ILogger CreateFileLogger(string fileName)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Verbose)
                .Enrich.FromLogContext()
                .WriteTo.File(
                    Path.Combine(LogDirectory, fileName),
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    outputTemplate: OutputTemplate)
                .CreateLogger();
        }
    }
}
