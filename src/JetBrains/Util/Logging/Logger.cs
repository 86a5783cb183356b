/*
 * Process-wide file logging: the static Logger holds the writer, the level threshold and the
 * enabled flag, and each per-type ILogger puts its type name before every line. Setup code sets
 * LogFileName, FileLoggingLevel and IsLoggingEnabled and then calls Init; until then every Write
 * is dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.Util.Logging
{
  /// <summary>
  /// Order matters: Write keeps a message whose level is at or below FileLoggingLevel, so INFO also
  /// keeps ERROR but drops VERBOSE.
  /// </summary>
  public enum LoggingLevel
  {
    ERROR,
    INFO,
    VERBOSE,
    FINEST
  }

  public interface ILogger
  {
    void Info([NotNull] string format, [NotNull] params object[] args);
    void Verbose([NotNull] string format, [NotNull] params object[] args);
    void Error([NotNull] Exception exception);
  }

  /// <summary>
  /// The process's one log file: once enabled and opened by Init, messages up to FileLoggingLevel
  /// are written to it as timestamped lines.
  /// </summary>
  public static class Logger
  {
    private static readonly object ourLock = new object();
    private static TextWriter ourWriter;

    public static bool IsLoggingEnabled;
    public static LoggingLevel FileLoggingLevel = LoggingLevel.INFO;
    public static FileSystemPath LogFileName;

    /// <summary>
    /// Opens LogFileName for appending; when it is not set, a generated name in $temp/JetLogs.
    /// </summary>
    public static void Init()
    {
      var process = Process.GetCurrentProcess();
      // The generated name holds the process name, the local start time and the process id, under
      // JetLogs in the temp directory.
      if (LogFileName == null)
        LogFileName = FileSystemPath.Parse(Path.GetTempPath()) /
          string.Format("JetLogs/{0}.{1:yyyyMMdd.HHmmss}.{2}.log", process.ProcessName, DateTime.Now, process.Id);
      Directory.CreateDirectory(Path.GetDirectoryName(LogFileName.FullPath));
      // Append mode with ReadWrite sharing lets the file be read, or opened by another writer,
      // while this process logs to it.
      var stream = new FileStream(LogFileName.FullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
      lock (ourLock)
        ourWriter = new StreamWriter(stream) {AutoFlush = true};
    }

    public static void LogMessage([NotNull] string format, [NotNull] params object[] args)
    {
      Write(LoggingLevel.INFO, "", format, args);
    }

    public static void LogException([NotNull] Exception exception)
    {
      // Passes no args, so braces in the exception text are never parsed as format items.
      Write(LoggingLevel.ERROR, "", exception.ToString());
    }

    [NotNull]
    public static ILogger GetLogger([NotNull] Type type)
    {
      // Makes a new instance on each call; its only state is the prefix, for example "Lifetime: ".
      return new TypeLogger(type.Name + ": ");
    }

    /// <summary>
    /// Runs the action; an exception it throws is logged and goes no further.
    /// </summary>
    public static void CatchIgnore([NotNull] this ILogger logger, [NotNull] Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        logger.Error(e);
      }
    }

    private static void Write(LoggingLevel level, [NotNull] string prefix, [NotNull] string format, params object[] args)
    {
      lock (ourLock)
      {
        // The check runs under the same lock as Init's assignment. Before Init, ourWriter is null
        // and nothing is written, and lines from different threads never interleave.
        if (IsLoggingEnabled && ourWriter != null && level <= FileLoggingLevel)
          ourWriter.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, prefix,
            args.Length == 0 ? format : string.Format(format, args));
      }
    }

    private sealed class TypeLogger : ILogger
    {
      private readonly string myPrefix;

      public TypeLogger([NotNull] string prefix)
      {
        myPrefix = prefix;
      }

      public void Info(string format, params object[] args)
      {
        Write(LoggingLevel.INFO, myPrefix, format, args);
      }

      public void Verbose(string format, params object[] args)
      {
        Write(LoggingLevel.VERBOSE, myPrefix, format, args);
      }

      public void Error(Exception exception)
      {
        Write(LoggingLevel.ERROR, myPrefix, exception.ToString());
      }
    }
  }
}
