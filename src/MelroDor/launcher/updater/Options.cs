/*
 * Reads the updater's command-line flags into fields and returns null, rejecting the run, unless
 * both the source and install folders exist.
 */
using System;
using System.IO;

internal sealed class Options {
  public string From = "";
  public string To = "";
  public int WaitPid;
  public string Version = "";

  public static Options Parse(string[] args) {
    var options = new Options();
    // The loop stops before the last item so each flag can take its value from the next item; a
    // flag given last is ignored.
    for (var i = 0; i < args.Length - 1; i++) {
      switch (args[i]) {
        case "--from": options.From = args[++i]; break;
        case "--to": options.To = args[++i]; break;
        // A value that is not a number leaves WaitPid at 0, which skips all waiting.
        case "--wait": int.TryParse(args[++i], out options.WaitPid); break;
        case "--version": options.Version = args[++i]; break;
      }
    }
    if (!Directory.Exists(options.From) || !Directory.Exists(options.To)) {
      return null;
    }
    return options;
  }
}
