/*
 * A static logger. Every public method wraps its arguments in a QLogMessage and passes it to
 * Write. Write drops Debug entries unless Verbose is set, stamps the process id and formats the
 * text. It then appends one line to CurrentLogFile under a lock, may echo the line to the console,
 * and raises MessageLogged. Until Initialize runs, entries go to brivetor.log in the temp folder,
 * with echo and verbose mode off.
 */
using System;
using System.IO;
using PelsaNix;

/// <summary>
/// The process-wide log. Every entry goes to the log file; with console echo on, entries also go
/// to the console unless they ask not to. Debug entries are kept only in verbose mode.
/// </summary>
public static class QLogger
{
    private static readonly object fileLock = new object();
    /// <summary>
    /// The id is read once, when the type is first used.
    /// </summary>
    private static readonly int pid = System.Diagnostics.Process.GetCurrentProcess().Id;

    public static string CurrentLogFile { get; private set; } = Path.Combine(Path.GetTempPath(), "brivetor.log");
    public static bool EchoToConsole { get; set; }
    public static bool Verbose { get; set; }

    /// <summary>
    /// Raised for every entry that is written.
    /// </summary>
    public static event EventHandler<QLogMessage> MessageLogged;

    public static void Initialize(string logFile, bool echoToConsole, bool verbose)
    {
        // A null or empty name keeps the current log file.
        if (!string.IsNullOrEmpty(logFile))
        {
            // The path is resolved against the current directory now, so a later change of
            // directory does not move the log.
            CurrentLogFile = Path.GetFullPath(logFile);
        }
        EchoToConsole = echoToConsole;
        Verbose = verbose;
    }

    public static void Log(string message, params object[] args) => Write(new QLogMessage(message, args));

    public static void Log(Exception e, string message) => Write(new QLogMessage(e, message));

    public static void Log(Exception e, QLogOptions options) => Write(new QLogMessage(e) { Options = options });

    public static void LogDebug(string message, params object[] args) => Write(new QLogMessage(message, QLogLevel.Debug, args));

    public static void LogWarning(string message, params object[] args) => Write(new QLogMessage(message, QLogLevel.Warning, args));

    public static void LogError(string message, params object[] args) => Write(new QLogMessage(message, QLogLevel.Error, args));

    public static void LogException(Exception e, string message = null, params object[] args) => Write(new QLogMessage(e, message, args));

    private static void Write(QLogMessage entry)
    {
        if (entry.Level == QLogLevel.Debug && !Verbose)
        {
            return;
        }
        entry.PID = pid;
        string text = Format(entry.Message, entry.Args);
        // Exception text is appended only to Exception-level entries. A message that only carries
        // an exception shows its formatted text alone.
        if (entry.Exception != null && entry.Level == QLogLevel.Exception)
        {
            text += Environment.NewLine + entry.Exception;
        }
        // A full line reads "timestamp [pid] Level: text". With the timestamp suppressed it begins
        // with the space, for example " [1234] Warning: text".
        string line = entry.MessageOnly ? text : string.Format("{0} [{1}] {2}: {3}",
            entry.SupressTimestamp ? "" : entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"), entry.PID, entry.Level, text);

        if (!entry.SupressFile)
        {
            lock (fileLock)
            {
                try
                {
                    // The folder is created on every write, so entries keep landing even if the
                    // folder was removed.
                    Directory.CreateDirectory(Path.GetDirectoryName(CurrentLogFile));
                    // The lock only orders threads of this process. FileShare.ReadWrite lets other
                    // processes open the same log while it is being appended.
                    using (var stream = new FileStream(CurrentLogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.WriteLine(line);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        if (EchoToConsole && !entry.SupressConsole)
        {
            Console.WriteLine(line);
        }
        // The event is raised with a null sender, including when the file write was skipped or
        // failed.
        MessageLogged?.Invoke(null, entry);
    }

    private static string Format(string message, object[] args)
    {
        // Without arguments the message is used as is, so braces in it are never treated as format
        // items.
        if (message == null || args == null || args.Length == 0)
        {
            return message;
        }
        try
        {
            return string.Format(message, args);
        }
        catch (FormatException)
        {
            // A bad format falls back to the raw message plus the arguments. For example, "Got
            // {x}" with args 5 and 6 gives "Got {x} 5, 6".
            return message + " " + string.Join(", ", args);
        }
    }
}
