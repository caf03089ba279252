/*
 * Replaces the launcher's resources/app directory with a new build and falls back to the old one
 * if the new build does not come up. Main parses the command line and opens a small progress
 * window. Once the window is shown, a background thread waits for the running launcher to exit and
 * moves the old directory aside as a backup. It then copies the new files in, starts the launcher
 * and polls for an optional health marker file. If that check fails, the backup is moved back and
 * the old launcher is started; if it passes, the backup is deleted. The worker thread reports
 * progress to the form only through BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Appends timestamped lines to a log file in the user's temp directory. Any I/O error is
/// swallowed, so logging can never abort an update.
/// </summary>
internal static class UpdaterLog
{
    public static void Write(string message)
    {
        try
        {
            // All runs share one file name, so the log accumulates across updates.
            string path = Path.Combine(Path.GetTempPath(), "zenrorel.log");
            File.AppendAllText(path, DateTime.Now.ToString("s") + "  " + message + Environment.NewLine);
        }
        catch
        {
        }
    }
}

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Options.Parse returns null when either directory is missing. That case exits with code 2
        // before any files are touched.
        Options options = Options.Parse(args);
        if (options == null)
        {
            UpdaterLog.Write("invalid arguments: " + string.Join(" | ", args));
            MessageBox.Show("Обновление не запустилось: неверные параметры.\n\n" + string.Join("\n", args), "Renteza Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }

        UpdaterLog.Write("start: from=" + options.From + " to=" + options.To + " wait=" + options.WaitPid + " version=" + options.Version);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UpdaterForm(options));
        return 0;
    }
}

internal sealed class Options
{
    public string From = "";
    public string To = "";
    public int WaitPid;
    public string Version = "";
    public string Health = "";

    /// <summary>
    /// Reads "--flag value" pairs. Unknown flags are skipped, and a later repeat of a flag
    /// overwrites the earlier value.
    /// </summary>
    public static Options Parse(string[] args)
    {
        Options options = new Options();
        // The bound stops one element short, so a flag in the last position has no value to read
        // and is ignored.
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--from": options.From = args[++i]; break;
                case "--to": options.To = args[++i]; break;
                // When the text is not a number, TryParse leaves WaitPid at 0, which makes
                // WaitForLauncher skip waiting for a specific process.
                case "--wait": int.TryParse(args[++i], out options.WaitPid); break;
                case "--version": options.Version = args[++i]; break;
                case "--health": options.Health = args[++i]; break;
            }
        }
        // Both the source and the install directories must already exist. The replaced path is
        // resources/app under To, not To itself.
        if (!Directory.Exists(options.From) || !Directory.Exists(options.To)) return null;
        return options;
    }
}

/// <summary>
/// The fixed dialog holds a title, a status line and a 0–100 progress bar, all updated from the
/// worker thread.
/// </summary>
internal sealed class UpdaterForm : Form
{
    private readonly Options _options;
    private readonly Label _status;
    private readonly ProgressBar _bar;

    public UpdaterForm(Options options)
    {
        _options = options;
        Text = "Renteza Launcher — обновление";
        ClientSize = new Size(460, 132);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 18, 20);
        ForeColor = Color.FromArgb(238, 241, 240);
        Font = new Font("Segoe UI", 9f);

        Label title = new Label();
        title.Text = string.IsNullOrEmpty(options.Version) ? "Обновление лаунчера" : "Обновление до " + options.Version;
        title.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(238, 241, 240);
        title.AutoSize = true;
        title.Location = new Point(20, 18);
        Controls.Add(title);

        _status = new Label();
        _status.Text = "Ожидание закрытия лаунчера…";
        _status.ForeColor = Color.FromArgb(150, 158, 156);
        _status.AutoSize = false;
        _status.Size = new Size(420, 20);
        _status.Location = new Point(20, 48);
        Controls.Add(_status);

        _bar = new ProgressBar();
        _bar.Location = new Point(20, 74);
        _bar.Size = new Size(420, 14);
        _bar.Minimum = 0;
        _bar.Maximum = 100;
        _bar.Style = ProgressBarStyle.Continuous;
        Controls.Add(_bar);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The thread starts in OnShown so the window handle exists before the first BeginInvoke.
        // As a background thread it does not keep the process alive once the form closes.
        Thread t = new Thread(Work);
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// backup starts as "" so the catch block can tell whether ReplaceDirectory finished and a
    /// backup can be restored.
    /// </summary>
    private void Work()
    {
        string target = Path.Combine(_options.To, "resources", "app");
        string backup = "";
        try
        {
            WaitForLauncher();
            UpdaterLog.Write("launcher exited, replacing " + target);

            SetStatus("Распаковка файлов…");
            backup = ReplaceDirectory(_options.From, target);
            UpdaterLog.Write("files replaced");

            SetStatus("Проверка запуска…");
            bool started = LaunchAndVerify();
            if (!started)
            {
                UpdaterLog.Write("health check failed, rolling back");
                SetStatus("Откат к предыдущей версии…");
                Rollback(target, backup);
                LaunchLauncher();
                UpdaterLog.Write("rolled back to previous version");
                MessageBox.Show("Новая версия лаунчера не запустилась.\n\nВернули предыдущую версию, чтобы можно было продолжать играть. Обновление можно попробовать позже.", "Renteza Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                UpdaterLog.Write("new version started");
                // Up to 5 attempts 300 ms apart; if all fail, the .old directory is simply left in
                // place.
                TryDeleteDirectory(backup, 5, 300);
            }
            // The short pause lets the last status text show before the form closes.
            Thread.Sleep(400);
            CloseOnUi();
        }
        catch (Exception ex)
        {
            UpdaterLog.Write("failed: " + ex);
            try
            {
                // A rollback is tried only when a backup exists; if it throws, that failure is
                // ignored so the error message below still appears.
                if (!string.IsNullOrEmpty(backup) && Directory.Exists(backup))
                {
                    Rollback(target, backup);
                    LaunchLauncher();
                }
            }
            catch { }
            MessageBox.Show("Не удалось обновить лаунчер.\n\n" + ex.Message + "\n\nСкачайте установщик с сайта и установите вручную.", "Renteza Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Ends the process with exit code 1 rather than letting Main return 0.
            Environment.Exit(1);
        }
    }

    private void WaitForLauncher()
    {
        // A PID of 0 or less skips the wait, but lingering launcher processes are still killed
        // below.
        if (_options.WaitPid <= 0) return;
        try
        {
            Process p = Process.GetProcessById(_options.WaitPid);
            SetStatus("Ожидание закрытия лаунчера…");
            // The old launcher gets 60 seconds to exit by itself before it is killed and given up
            // to 10 more seconds.
            if (!p.WaitForExit(60000))
            {
                SetStatus("Закрываем лаунчер…");
                try
                {
                    p.Kill();
                    p.WaitForExit(10000);
                }
                catch { }
            }
        }
        catch (ArgumentException) { }

        // A PID that is no longer running makes GetProcessById throw ArgumentException, which is
        // treated as already exited. The name-based sweep and the 800 ms pause then give file
        // locks time to be released.
        SetStatus("Освобождаем файлы…");
        KillRemainingLauncherProcesses();
        Thread.Sleep(800);
    }

    /// <summary>
    /// Kills every process with the launcher's executable name, waiting up to 5 s for each.
    /// Rollback also uses it to stop a newly started launcher.
    /// </summary>
    private static void KillRemainingLauncherProcesses()
    {
        Process[] all;
        try { all = Process.GetProcessesByName("RentezaLauncher"); }
        catch { return; }
        foreach (Process p in all)
        {
            try
            {
                p.Kill();
                p.WaitForExit(5000);
            }
            catch { }
        }
    }

    // Подменяет содержимое target: старая версия -> target.old, новая -> target.
    private string ReplaceDirectory(string from, string to)
    {
        // For example "C:\g\resources\app\" becomes "C:\g\resources\app.old". The trailing
        // backslash is trimmed so the suffix names a sibling directory.
        string backup = to.TrimEnd('\\') + ".old";

        TryDeleteDirectory(backup, 5, 300);

        bool moved = false;
        // Up to 10 tries 400 ms apart for locked files. If the target does not exist, moved
        // becomes true and no backup directory is created.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                if (Directory.Exists(to)) Directory.Move(to, backup);
                moved = true;
            }
            catch (IOException) { Thread.Sleep(400); continue; }
            catch (UnauthorizedAccessException) { Thread.Sleep(400); continue; }
            break;
        }
        if (!moved) throw new IOException("Не удалось освободить папку обновления: " + to);

        try
        {
            Directory.CreateDirectory(to);
            string[] files = Directory.GetFiles(from, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // With from "D:\new" and file "D:\new\js\a.js", the substring is "\js\a.js", and
                // trimming gives "js\a.js" relative to the target.
                string rel = files[i].Substring(from.Length).TrimStart('\\', '/');
                string dest = Path.Combine(to, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                CopyWithRetry(files[i], dest);
                // With 4 files, the bar reads 25, 50, 75 and then 100.
                SetProgress((int)((i + 1) * 100.0 / files.Length));
            }
            UpdaterLog.Write("files copied: " + files.Length);
        }
        catch
        {
            // Не смогли скопировать: возвращаем старую версию.
            try
            {
                // The partial copy is removed and the backup restored before the original
                // exception is rethrown to Work.
                if (Directory.Exists(to)) Directory.Delete(to, true);
                if (Directory.Exists(backup)) Directory.Move(backup, to);
            }
            catch { }
            throw;
        }

        return backup;
    }

    /// <summary>
    /// Returns true when the marker file appears within 60 s. With no marker configured, a
    /// successful process start counts as success.
    /// </summary>
    private bool LaunchAndVerify()
    {
        string marker = _options.Health;
        if (!string.IsNullOrEmpty(marker))
        {
            // Deleting first keeps a marker left by an earlier run from passing the check.
            try { File.Delete(marker); } catch { }
        }

        Process started = LaunchLauncher();
        if (started == null) return false;

        // Без проверки достаточно факта запуска.
        if (string.IsNullOrEmpty(marker))
        {
            Thread.Sleep(700);
            return true;
        }

        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(marker)) return true;
            try
            {
                // An exit before the marker appears counts as failure. Exceptions from HasExited
                // are ignored and polling continues.
                if (started.HasExited)
                {
                    UpdaterLog.Write("new launcher exited before health marker: " + started.ExitCode);
                    return false;
                }
            }
            catch { }
            Thread.Sleep(400);
        }
        UpdaterLog.Write("health marker timeout: " + marker);
        return false;
    }

    /// <summary>
    /// Starts the launcher executable from the install root with that root as its working
    /// directory. Returns null if the file is missing or the start throws.
    /// </summary>
    private Process LaunchLauncher()
    {
        string exe = Path.Combine(_options.To, "RentezaLauncher.exe");
        if (!File.Exists(exe)) { UpdaterLog.Write("launcher exe not found: " + exe); return null; }
        SetStatus("Запуск лаунчера…");
        UpdaterLog.Write("starting " + exe);
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = _options.To;
            psi.UseShellExecute = true;
            return Process.Start(psi);
        }
        catch (Exception ex)
        {
            UpdaterLog.Write("start failed: " + ex);
            return null;
        }
    }

    /// <summary>
    /// The launcher is killed first so its file handles do not block deleting the new files.
    /// </summary>
    private void Rollback(string target, string backup)
    {
        KillRemainingLauncherProcesses();
        Thread.Sleep(600);
        // If the delete fails all 8 times, the target still exists and the Move below throws.
        TryDeleteDirectory(target, 8, 400);
        if (!Directory.Exists(backup)) throw new IOException("Резервная копия не найдена: " + backup);
        Directory.Move(backup, target);
    }

    /// <summary>
    /// Makes at most 6 tries 300 ms apart; after that, the IOException or
    /// UnauthorizedAccessException is rethrown.
    /// </summary>
    private static void CopyWithRetry(string source, string destination)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(source, destination, true);
                return;
            }
            catch (IOException)
            {
                if (attempt >= 5) throw;
                Thread.Sleep(300);
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt >= 5) throw;
                Thread.Sleep(300);
            }
        }
    }

    /// <summary>
    /// Returns silently after the last failed attempt. Exceptions other than IOException and
    /// UnauthorizedAccessException propagate.
    /// </summary>
    private static void TryDeleteDirectory(string path, int attempts, int delayMs)
    {
        if (!Directory.Exists(path)) return;
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                Directory.Delete(path, true);
                return;
            }
            catch (IOException) { Thread.Sleep(delayMs); }
            catch (UnauthorizedAccessException) { Thread.Sleep(delayMs); }
        }
    }

    /// <summary>
    /// Called from the worker thread, so the label is changed on the UI thread. The IsDisposed
    /// check skips posting to a closed form.
    /// </summary>
    private void SetStatus(string text)
    {
        if (IsDisposed) return;
        BeginInvoke(new Action(() => { _status.Text = text; }));
    }

    private void SetProgress(int value)
    {
        if (IsDisposed) return;
        // The value is clamped to the bar's 0–100 range, since an out-of-range Value would throw.
        BeginInvoke(new Action(() => { _bar.Value = Math.Max(0, Math.Min(100, value)); }));
    }

    /// <summary>
    /// Closing is posted to the UI thread. Closing the only form ends Application.Run, and Main
    /// then returns 0.
    /// </summary>
    private void CloseOnUi()
    {
        if (IsDisposed) return;
        BeginInvoke(new Action(Close));
    }
}
