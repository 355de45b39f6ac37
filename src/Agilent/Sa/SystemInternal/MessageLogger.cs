/*
 * Formats exceptions as a chain of type, message and stack trace for each inner exception, and
 * sends every message through Publish. Publish writes to the trace first and then tries the event
 * log. One shared instance is exposed, and the static formatters can also be used on their own.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;

namespace Agilent.SA.SystemInternal
{
    /// <summary>
    /// Publishes the program's messages and exceptions to the trace and to the "SA" event log
    /// source. A failing event log never stops the caller.
    /// </summary>
    public class MessageLogger
    {
        private const string EventSource = "SA";
        /// <summary>
        /// Created once, when the class is first used; all callers share it.
        /// </summary>
        private static readonly MessageLogger _instance = new MessageLogger();

        public static MessageLogger Instance
        {
            get { return _instance; }
        }

        public void PublishException(Exception ex)
        {
            // An empty context still puts a newline before the exception text.
            PublishException(string.Empty, ex);
        }

        public void PublishException(string context, Exception ex)
        {
            // Uses Error severity by default.
            PublishException(context, ex, EventLogEntryType.Error);
        }

        public void PublishException(string context, Exception ex, EventLogEntryType type)
        {
            Publish(context + Environment.NewLine + ExceptionToFormattedString(ex), type);
        }

        public void PublishData(string message, EventLogEntryType type)
        {
            Publish(message, type);
        }

        public void Publish(string message, EventLogEntryType type)
        {
            // The type prefix, as in "Warning: ...", appears only in the trace, not in the event
            // log entry.
            Trace.WriteLine(type + ": " + message);
            try
            {
                EventLog.WriteEntry(EventSource, message, type);
            }
            catch (Exception)
            {
                // The trace above already holds the message.
            }
        }

        public static string ExceptionToFormattedString(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // Walks from the outer exception inward through InnerException; a null ex gives an
            // empty string.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                // StackTrace is null for an exception that was never thrown, so only the type and
                // message line is written.
                if (e.StackTrace != null)
                    sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        public static string IDictionaryToString(IDictionary dictionary)
        {
            StringBuilder sb = new StringBuilder();
            // For entries a=1 and b=2 this gives "a=1; b=2; ", trailing separator included, in the
            // dictionary's enumeration order; a null dictionary throws.
            foreach (DictionaryEntry entry in dictionary)
                sb.Append(entry.Key).Append('=').Append(entry.Value).Append("; ");
            return sb.ToString();
        }
    }
}
