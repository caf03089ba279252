/*
 * Appends timestamped lines to a log file in the temp folder and ignores any write error.
 */
using System;
using System.IO;

internal static class UpdaterLog {
  public static void Write(string message) {
    try {
      string file = Path.Combine(Path.GetTempPath(), "zenrorel.log");
      File.AppendAllText(file, DateTime.Now.ToString("s") + "  " + message + Environment.NewLine);
    } catch {
    }
  }
}
