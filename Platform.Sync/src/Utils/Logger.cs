using System;
using System.IO;

namespace Platform.Sync.Utils
{
  /// <summary>
  /// Appends time-stamped lines to the sync's text log, the file that Configs.LogFile names.
  /// </summary>
  public static class Logger
  {
    private static readonly object fileLock = new object();

    public static void LogMessageToFile(string className, string methodName, string message)
    {
      var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}.{2}: {3}{4}", DateTime.UtcNow, className, methodName, message, Environment.NewLine);
      lock (fileLock)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Configs.LogFile)));
        File.AppendAllText(Configs.LogFile, line);
      }
    }
  }
}
