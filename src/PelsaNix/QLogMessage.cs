/*
 * A log record passed as event data: message text with format arguments, a level, an optional
 * exception, the creation time in local and UTC form, and a QLogOptions flag set that each Supress
 * and MessageOnly property tests one bit of.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PelsaNix
{
    public class QLogMessage : EventArgs
    {
        public int PID { get; set; }
        public string Caller { get; set; }
        public string Message { get; set; }
        public QLogLevel Level { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime TimestampUTC { get; set; }
        public Exception Exception { get; set; }
        public object[] Args { get; set; }
        public QLogOptions Options { get; set; }
        /// <summary>
        /// A flag reads true when its bit is set in Options, whatever other bits are set.
        /// </summary>
        public bool SupressConsole => (Options & QLogOptions.SupressConsole) > 0;
        public bool SupressFile => (Options & QLogOptions.SupressFile) > 0;
        public bool SupressCaller => (Options & QLogOptions.SupressCaller) > 0;
        public bool SupressTimestamp => (Options & QLogOptions.SupressTimestamp) > 0;
        public bool MessageOnly => (Options & QLogOptions.MessageOnly) > 0;

        public QLogMessage()
        {
            Timestamp = DateTime.Now;
            // UTC is derived from the same captured instant, so the two timestamps start out
            // naming the same moment.
            TimestampUTC = Timestamp.ToUniversalTime();
            Options = QLogOptions.None;
        }
        public QLogMessage(string message, params object[] args) : this()
        {
            Message = message;
            Args = args;
            Level = QLogLevel.Info;
        }
        public QLogMessage(string message, QLogLevel level, params object[] args) : this()
        {
            Message = message;
            Args = args;
            Level = level;
        }
        public QLogMessage(Exception exception, string message = null, params object[] args) : this()
        {
            // Falls back to the exception's own text only when no message is given; the exception
            // is dereferenced only in that case.
            Message = message ?? exception.Message;
            Exception = exception;
            Args = args;
            Level = QLogLevel.Exception;
        }
    }
}
