/*
 * Shows a small progress window and, once it is visible, runs the update on a background thread.
 * The thread waits for the launcher to exit, by process id and then by name, and swaps the
 * install's resources/app folder for the source folder's contents. It then starts the launcher
 * executable and closes the window. The worker changes controls only through the BeginInvoke
 * helpers. On any failure it logs the error, shows a message and exits the process with code 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

internal sealed class UpdaterForm : Form {
  private readonly Options _options;
  private readonly Label _status;
  private readonly ProgressBar _bar;

  public UpdaterForm(Options options) {
    _options = options;
    Text = "Renteza Launcher — обновление";
    ClientSize = new Size(460, 132);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.FromArgb(16, 18, 20);
    ForeColor = Color.FromArgb(238, 241, 240);
    Font = new Font("Segoe UI", 9);

    var title = new Label {
      Text = string.IsNullOrEmpty(options.Version) ? "Обновление лаунчера" : "Обновление до " + options.Version,
      Font = new Font("Segoe UI", 11, FontStyle.Bold),
      ForeColor = Color.FromArgb(238, 241, 240),
      AutoSize = true,
      Location = new Point(20, 18)
    };
    Controls.Add(title);

    _status = new Label {
      Text = "Ожидание закрытия лаунчера…",
      ForeColor = Color.FromArgb(150, 158, 156),
      AutoSize = false,
      Size = new Size(420, 20),
      Location = new Point(20, 48)
    };
    Controls.Add(_status);

    _bar = new ProgressBar {
      Location = new Point(20, 74),
      Size = new Size(420, 14),
      Minimum = 0,
      Maximum = 100,
      Style = ProgressBarStyle.Continuous
    };
    Controls.Add(_bar);
  }

  /// <summary>
  /// The work starts here rather than in the constructor so the window handle exists before the
  /// worker calls BeginInvoke.
  /// </summary>
  protected override void OnShown(EventArgs e) {
    base.OnShown(e);
    // A background thread does not keep the process alive after the form closes.
    var thread = new Thread(Work) { IsBackground = true };
    thread.Start();
  }

  private void Work() {
    try {
      WaitForLauncher();

      var target = Path.Combine(_options.To, "resources", "app");
      UpdaterLog.Write("launcher exited, replacing " + target);
      SetStatus("Распаковка файлов…");
      ReplaceDirectory(_options.From, target);
      UpdaterLog.Write("files replaced");

      SetStatus("Запуск лаунчера…");
      var exe = Path.Combine(_options.To, "RentezaLauncher.exe");
      if (File.Exists(exe)) {
        UpdaterLog.Write("starting " + exe);
        Process.Start(new ProcessStartInfo(exe) {
          WorkingDirectory = _options.To,
          UseShellExecute = true
        });
      } else {
        UpdaterLog.Write("launcher exe not found: " + exe);
      }

      // Leaves the last status visible briefly before the window closes.
      Thread.Sleep(400);
      CloseOnUi();
    } catch (Exception ex) {
      UpdaterLog.Write("failed: " + ex);
      MessageBox.Show(
        "Не удалось обновить лаунчер.\n\n" + ex.Message + "\n\nСкачайте установщик с сайта и установите вручную.",
        "Renteza Launcher",
        MessageBoxButtons.OK,
        MessageBoxIcon.Error
      );
      // Ends the process with code 1 directly, so Main never returns 0.
      Environment.Exit(1);
    }
  }

  private void WaitForLauncher() {
    // A PID of 0 or less skips the wait and also the kill sweep by name.
    if (_options.WaitPid <= 0) {
      return;
    }
    // GetProcessById throws ArgumentException when no process has that id, so a launcher that has
    // already exited falls through to the sweep.
    try {
      var process = Process.GetProcessById(_options.WaitPid);
      SetStatus("Ожидание закрытия лаунчера…");
      // Waits up to 60 s, then kills the process and waits up to 10 s more; errors from the kill
      // are ignored.
      if (!process.WaitForExit(60000)) {
        SetStatus("Закрываем лаунчер…");
        try {
          process.Kill();
          process.WaitForExit(10000);
        } catch {
        }
      }
    } catch (ArgumentException) {
    }

    SetStatus("Освобождаем файлы…");
    // Other processes named RentezaLauncher may still hold files in the target, so every one is
    // killed; the 800 ms pause gives handles time to be released.
    KillRemainingLauncherProcesses();
    Thread.Sleep(800);
  }

  private static void KillRemainingLauncherProcesses() {
    Process[] processes;
    try {
      processes = Process.GetProcessesByName("RentezaLauncher");
    } catch {
      return;
    }
    foreach (var p in processes) {
      try {
        p.Kill();
        p.WaitForExit(5000);
      } catch {
      }
    }
  }

  private void ReplaceDirectory(string from, string to) {
    // The backup sits beside the target, for example resources\app becomes resources\app.old. A
    // backup left by an earlier run is cleared first.
    var backup = to.TrimEnd('\\') + ".old";
    TryDeleteDirectory(backup, 5, 300);

    var moved = false;
    // Up to 10 tries, 400 ms apart, because files may still be locked. The folder is moved rather
    // than deleted so it can be restored. A target that does not exist counts as moved.
    for (var i = 0; i < 10; i++) {
      try {
        if (Directory.Exists(to)) {
          Directory.Move(to, backup);
        }
        moved = true;
        break;
      } catch (IOException) {
        Thread.Sleep(400);
      } catch (UnauthorizedAccessException) {
        Thread.Sleep(400);
      }
    }
    if (!moved) {
      throw new IOException("Не удалось освободить папку обновления: " + to);
    }

    try {
      Directory.CreateDirectory(to);
      var files = Directory.GetFiles(from, "*", SearchOption.AllDirectories);
      for (var i = 0; i < files.Length; i++) {
        var rel = files[i].Substring(from.Length).TrimStart('\\', '/');
        var destination = Path.Combine(to, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        CopyWithRetry(files[i], destination);
        // For 3 of 8 files this is 37. With an empty source the loop never runs, so nothing is
        // divided by zero.
        SetProgress((int)((i + 1) * 100.0 / files.Length));
      }
      UpdaterLog.Write("files copied: " + files.Length);
    } catch {
      try {
        if (Directory.Exists(to)) {
          Directory.Delete(to, true);
        }
        if (Directory.Exists(backup)) {
          Directory.Move(backup, to);
        }
      } catch {
      }
      throw;
    }

    // The backup is removed only after a complete copy. If deleting it keeps failing, it is left
    // and cleared on the next run.
    TryDeleteDirectory(backup, 5, 300);
  }

  private static void CopyWithRetry(string source, string destination) {
    // Six attempts in all (0 to 5), 300 ms apart, only for IO and access errors. Other exceptions
    // propagate at once.
    for (var attempt = 0; ; attempt++) {
      try {
        File.Copy(source, destination, true);
        return;
      } catch (IOException) {
        if (attempt >= 5) {
          throw;
        }
        Thread.Sleep(300);
      } catch (UnauthorizedAccessException) {
        if (attempt >= 5) {
          throw;
        }
        Thread.Sleep(300);
      }
    }
  }

  private static void TryDeleteDirectory(string path, int attempts, int delayMs) {
    if (!Directory.Exists(path)) {
      return;
    }
    // Gives up silently after the last attempt, and the caller carries on.
    for (var attempt = 0; attempt < attempts; attempt++) {
      try {
        Directory.Delete(path, true);
        return;
      } catch (IOException) {
        Thread.Sleep(delayMs);
      } catch (UnauthorizedAccessException) {
        Thread.Sleep(delayMs);
      }
    }
  }

  private void SetStatus(string text) {
    // Does not post to a disposed form. BeginInvoke is asynchronous, so the worker does not wait
    // for the UI.
    if (IsDisposed) {
      return;
    }
    BeginInvoke(new Action(() => {
      _status.Text = text;
    }));
  }

  private void SetProgress(int value) {
    if (IsDisposed) {
      return;
    }
    BeginInvoke(new Action(() => {
      // Clamped to the bar's 0–100 range.
      _bar.Value = Math.Max(0, Math.Min(100, value));
    }));
  }

  private void CloseOnUi() {
    if (IsDisposed) {
      return;
    }
    BeginInvoke(new Action(Close));
  }
}
