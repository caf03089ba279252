/*
 * Entry point: invalid arguments are logged and shown, and the process exits with code 2;
 * otherwise it runs the updater window until that window closes.
 */
using System;
using System.Windows.Forms;

internal static class Program {
  [STAThread]
  static int Main(string[] args) {
    var options = Options.Parse(args);
    if (options == null) {
      UpdaterLog.Write("invalid arguments: " + string.Join(" | ", args));
      MessageBox.Show(
        "Обновление не запустилось: неверные параметры.\n\n" + string.Join("\n", args),
        "Renteza Launcher",
        MessageBoxButtons.OK,
        MessageBoxIcon.Error
      );
      return 2;
    }
    UpdaterLog.Write("start: from=" + options.From + " to=" + options.To + " wait=" + options.WaitPid + " version=" + options.Version);

    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new UpdaterForm(options));
    // Reached only when the form closes normally; a failure inside the form's work exits the
    // process with code 1 instead.
    return 0;
  }
}
