/*
 * Formats log lines for reloads and calls and writes them to standard error. Each public overload
 * forwards to Write with a level name and nulls for the parts it does not take.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxroRa.Qvx.QvxLibrary.Logging
{
    /// <summary>
    /// Writes one line per call on standard error: level, message, user and tenant, the
    /// additional info and the exception's message.
    /// </summary>
    public static class QvxLogger
    {
        #region Public methods

        public static void Debug(string message)
        {
            Write("DEBUG", message, null, null, null);
        }

        public static void Debug(string message, EngineCallContext engineCallContext)
        {
            Write("DEBUG", message, engineCallContext, null, null);
        }

        public static void Info(string message, EngineCallContext engineCallContext)
        {
            Write("INFO", message, engineCallContext, null, null);
        }

        public static void Info(string message, EngineCallContext engineCallContext, IDictionary<string, string> additionalInfo)
        {
            Write("INFO", message, engineCallContext, null, additionalInfo);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, null, exception, null);
        }

        public static void Error(string message, EngineCallContext engineCallContext)
        {
            Write("ERROR", message, engineCallContext, null, null);
        }

        public static void Error(string message, EngineCallContext engineCallContext, Exception exception, IDictionary<string, string> additionalInfo)
        {
            Write("ERROR", message, engineCallContext, exception, additionalInfo);
        }

        #endregion

        #region Private methods

        private static void Write(string level, string message, EngineCallContext engineCallContext, Exception exception, IDictionary<string, string> additionalInfo)
        {
            // Starts with the UTC time in round-trip ("o") format, then the level and message.
            var line = $"{DateTime.UtcNow:o} {level} {message}";

            // Each part is added only when given, so a null context, info or exception adds no
            // key. For example, level INFO, message Loaded, user u1, tenant t1 and info RowsRead=3
            // give: <time> INFO Loaded user=u1 tenant=t1 RowsRead=3.
            if (engineCallContext != null)
            {
                line += $" user={engineCallContext.UserId} tenant={engineCallContext.TenantId}";
            }
            if (additionalInfo != null)
            {
                line += " " + string.Join(" ", additionalInfo.Select(info => $"{info.Key}={info.Value}"));
            }
            if (exception != null)
            {
                // Only the message is written, not the stack trace or inner exceptions.
                line += $" exception={exception.Message}";
            }

            // One WriteLine per call keeps each entry on a single line, unless the message or the
            // values hold line breaks.
            Console.Error.WriteLine(line);
        }

        #endregion
    }
}
