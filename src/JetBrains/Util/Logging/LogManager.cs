using System;
using System.IO;
using System.Xml.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util.Logging
{
  /// <summary>
  /// Sets up the log from a file such as &lt;LogConfiguration file="/tmp/agent.log" level="VERBOSE" /&gt;,
  /// where both attributes may be left out (a generated file, INFO); without the file nothing is logged.
  /// </summary>
  public sealed class LogManager
  {
    [NotNull]
    public static readonly LogManager Instance = new LogManager();

    public void Initialize([NotNull] FileSystemPath configFile)
    {
      if (!File.Exists(configFile.FullPath))
        return;
      var root = XDocument.Load(configFile.FullPath).Root;
      var file = (string) root.Attribute("file");
      if (file != null)
        Logger.LogFileName = FileSystemPath.Parse(file);
      Logger.FileLoggingLevel = (LoggingLevel) Enum.Parse(typeof(LoggingLevel), (string) root.Attribute("level") ?? "INFO", true);
      Logger.IsLoggingEnabled = true;
      Logger.Init();
    }
  }
}
