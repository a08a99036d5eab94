/*
 * Keeps one static Serilog logger that writes to a size-rolling file under the configured data
 * folder. ConfigureLogger must run first, because the Info and Error overloads only format their
 * arguments and forward them to Write. Write adds the optional trace prefix and hands the text to
 * the logger. Both configuration and writing catch their own exceptions, so a logging problem
 * turns logging off or drops a line rather than failing the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// The SDK's own log: a rolling file in the Logs folder under the data folder. Logging never throws into its caller.
    /// </summary>
    internal static class SDKLogger
    {
        private const string LogFolderName = "Logs";
        private const string LogFileName = "MessageClient.log";

        /// <summary>
        /// Null until ConfigureLogger succeeds, and null again after Dispose or a failed
        /// configuration. Write uses ?. on it, so messages sent in those states are dropped.
        /// </summary>
        private static Logger _logger;

        internal static void ConfigureLogger(MessageClientConfiguration configuration)
        {
            try
            {
                // Without an SDKLogConfig, a fresh SDKLogConfiguration supplies the defaults.
                // LogLevel is cast straight to Serilog's LogEventLevel (0 Verbose up to 5 Fatal),
                // and the cast checks no range.
                SDKLogConfiguration logConfig = configuration.SDKLogConfig ?? new SDKLogConfiguration();
                // For a resolved folder F the log goes to F/Logs/MessageClient.log. When the file
                // reaches FileSizeLimitInBytes, Serilog rolls to a numbered file and keeps at most
                // RetainedFileCountLimit files. shared: true lets more than one process write to
                // the same file.
                string logPath = Path.Combine(SettingHelper.GetFolderPath(configuration.FolderPath), LogFolderName, LogFileName);

                _logger = new LoggerConfiguration()
                    .MinimumLevel.Is((LogEventLevel)logConfig.LogLevel)
                    .WriteTo.File(logPath,
                                  fileSizeLimitBytes: logConfig.FileSizeLimitInBytes,
                                  rollOnFileSizeLimit: true,
                                  retainedFileCountLimit: logConfig.RetainedFileCountLimit,
                                  shared: true)
                    .CreateLogger();
            }
            catch (Exception)
            {
                // A bad path, denied access or invalid settings leave logging switched off instead
                // of throwing into the code that configures the client.
                _logger = null;
            }
        }

        internal static void Info(string message) => Write(LogEventLevel.Information, null, message, null);
        internal static void Info(Dictionary<string, string> traceData, string message) => Write(LogEventLevel.Information, traceData, message, null);
        /// <summary>
        /// The pair is written ahead of the message, so name "Id", value "7" and message "sent"
        /// give "Id=7 sent".
        /// </summary>
        internal static void Info(Dictionary<string, string> traceData, string name, string value, string message) => Write(LogEventLevel.Information, traceData, $"{name}={value} {message}", null);

        internal static void Error(string message) => Write(LogEventLevel.Error, null, message, null);
        internal static void Error(string message, Exception exception) => Write(LogEventLevel.Error, null, message, exception);
        internal static void Error(Exception exception) => Write(LogEventLevel.Error, null, exception?.Message, exception);
        internal static void Error(Dictionary<string, string> traceData, string message) => Write(LogEventLevel.Error, traceData, message, null);
        internal static void Error(Dictionary<string, string> traceData, Exception exception) => Write(LogEventLevel.Error, traceData, exception?.Message, exception);
        internal static void Error(Dictionary<string, string> traceData, string message, Exception exception) => Write(LogEventLevel.Error, traceData, message, exception);
        internal static void Error(Dictionary<string, string> traceData, string name, string value, string message) => Write(LogEventLevel.Error, traceData, $"{name}={value} {message}", null);

        internal static void Dispose()
        {
            Logger logger = _logger;
            // The field is cleared before the logger is disposed, so later Write calls find null
            // and drop their text rather than use a disposed logger.
            _logger = null;
            logger?.Dispose();
        }

        private static void Write(LogEventLevel level, Dictionary<string, string> traceData, string message, Exception exception)
        {
            try
            {
                // Trace data {a:"1", b:"2"} becomes "[a=1 b=2] " in front of the message, in the
                // dictionary's enumeration order. Null trace data adds nothing.
                string trace = traceData == null ? string.Empty : "[" + string.Join(" ", traceData.Select(entry => entry.Key + "=" + entry.Value)) + "] ";
                // The text goes in as the value of the {Line:l} property rather than as the
                // template. Braces inside a message are therefore not read as template holes, and
                // :l writes the string without quotes.
                _logger?.Write(level, exception, "{Line:l}", trace + message);
            }
            catch (Exception)
            {
                // Logging never throws into its caller.
            }
        }
    }
}
