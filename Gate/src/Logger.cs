/*
 * Builds the static logger that all other code writes to, recording every level from Verbose
 * upward in a daily-rolling file under the roaming application data folder. Initialize must run
 * before any code reads GateLog, which stays null until then.
 */
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using System;
using System.IO;

namespace Gate
{
    /// <summary>
    /// Logger
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Logger GATE will be written to the file "...LOG\gate.log"
        /// </summary>
        public static ILogger GateLog { get; private set; }

        /// <summary>
        /// Logger Initialize
        /// </summary>
        public static void Initialize()
        {
            // The fixed subfolder goes under the roaming folder; daily rolling adds the date to
            // the file name and keeps the newest 14 files.
            string logFile = Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TORDEREL\\DATEN\\BTTnext\\LOG"),
                "gate.log");
            GateLog = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Verbose)
                .Enrich.FromLogContext()
                .WriteTo.File(
                    logFile,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    outputTemplate: "{Timestamp:dd.MM.yy HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }
    }
}
