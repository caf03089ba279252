/*
 * Runs a built updater.exe under mono on a fresh temporary folder per test, with NEW holding the
 * incoming app and INSTALL holding resources/app plus a copy of the built RentezaLauncher.exe.
 * Each theory runs once for each updater build named in Both. Every process is spawned through
 * Start, which records it and points TMPDIR at the test folder; Log reads zenrorel.log from that
 * same folder. Tests compare Tree snapshots of paths and contents, and poll the log or the health
 * file for up to 60 seconds. Dispose kills whatever is still running and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each test starts a built updater.exe under mono, as the launcher does, on folders of its own.
// Run them one at a time: the updater ends every process named RentezaLauncher.
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Each entry is a source folder that StartUpdater turns into
    /// ROOT/entry/bin/CONFIGURATION/net48/updater.exe.
    /// </summary>
    public static readonly TheoryData<string> Both = new TheoryData<string> { "src/updater", "src/MelroDor/launcher/updater" };

    // The tests run from tests/UpdaterTests/bin/CONFIGURATION/net10.0/.
    private static readonly string Output = Path.GetDirectoryName(AppContext.BaseDirectory);
    /// <summary>
    /// Output has no trailing separator, so for …/bin/Debug/net10.0 its parent is …/bin/Debug and
    /// this yields Debug.
    /// </summary>
    private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Output));
    /// <summary>
    /// Five steps up from net10.0 pass Debug, bin, UpdaterTests and tests, ending at the repository
    /// root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", ".."));

    private readonly string _dir = Directory.CreateTempSubdirectory("updater-test-").FullName;
    private readonly List<Process> _started = new List<Process>();

    private string NewDir => Path.Combine(_dir, "NEW");
    private string Install => Path.Combine(_dir, "INSTALL");
    private string App => Path.Combine(Install, "resources", "app");
    private string Health => Path.Combine(Install, "health.ok");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Path.Combine(NewDir, "sub", "nested"));
        File.WriteAllText(Path.Combine(NewDir, "package.json"), "{\"version\":\"2.0\"}");
        File.WriteAllText(Path.Combine(NewDir, "sub", "nested", "main.js"), "new");
        Directory.CreateDirectory(App);
        File.WriteAllText(Path.Combine(App, "package.json"), "{\"version\":\"1.0\"}");
        File.WriteAllText(Path.Combine(App, "old.js"), "old");
        // Without the launcher in INSTALL, no health.ok can appear there after the updater starts
        // it again.
        File.Copy(Path.Combine(Root, "stubs", "RentezaLauncher", "bin", Configuration, "net48", "RentezaLauncher.exe"), Path.Combine(Install, "RentezaLauncher.exe"));
    }

    public void Dispose()
    {
        foreach (Process p in _started)
        {
            // Kill(true) ends the whole process tree, not just the process itself.
            if (!p.HasExited) p.Kill(true);
        }
        Directory.Delete(_dir, true);
    }

    [Theory]
    [MemberData(nameof(Both))]
    public void BadArgumentsAreRefused(string program)
    {
        string[] before = Tree(App);
        Process updater = StartUpdater(program, "--from", NewDir, "--to", Path.Combine(_dir, "missing"));

        WaitForLog("invalid arguments: ");
        Assert.False(updater.HasExited, "the error dialog should wait for a click");
        Assert.Equal(before, Tree(App));
    }

    [Theory]
    [MemberData(nameof(Both))]
    public void UpdateReplacesAppAndStartsLauncher(string program)
    {
        // The id of this sleep process is passed as --wait, and the test expects the updater to
        // end it.
        Process launcher = Start("sleep", "30");
        string strayCopy = Path.Combine(_dir, "RentezaLauncher");
        // A copy of sleep named RentezaLauncher runs a process by that name that was never passed
        // to the updater.
        File.Copy("/bin/sleep", strayCopy);
        Process stray = Start(strayCopy, "30");

        Process updater = StartUpdater(program, "--from", NewDir, "--to", Install, "--wait", launcher.Id.ToString(), "--version", "2.0", "--health", Health);

        Assert.True(updater.WaitForExit(60000), "updater did not finish");
        Assert.Equal(0, updater.ExitCode);
        Assert.True(launcher.WaitForExit(5000), "the waited launcher was not ended");
        Assert.True(stray.WaitForExit(5000), "a leftover RentezaLauncher was not ended");
        Assert.Equal(Tree(NewDir), Tree(App));
        Assert.False(Directory.Exists(App + ".old"));
        // Two matches the two files the constructor writes under NEW.
        Assert.Contains("files copied: 2", Log());
        Assert.True(WaitUntil(() => File.Exists(Health)), "the launcher was not started again");
    }

    [Theory]
    [MemberData(nameof(Both))]
    public void FailedCopyRestoresOldFiles(string program)
    {
        string[] before = Tree(App);
        using Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // Binding leaves a socket entry under NEW/sub, which the test expects the copy to fail on,
        // leaving App as it was.
        socket.Bind(new UnixDomainSocketEndPoint(Path.Combine(NewDir, "sub", "socket")));

        StartUpdater(program, "--from", NewDir, "--to", Install, "--version", "2.0");

        WaitForLog("failed: ");
        Assert.Equal(before, Tree(App));
        Assert.False(Directory.Exists(App + ".old"));
    }

    [Fact]
    public void NewVersionThatDoesNotStartIsRolledBack()
    {
        string[] before = Tree(App);
        // With no package.json in resources/app, the launcher exits 1 without writing health.ok.
        File.Delete(Path.Combine(NewDir, "package.json"));
        File.WriteAllText(Health, "left from an earlier start");

        StartUpdater("src/updater", "--from", NewDir, "--to", Install, "--version", "2.0", "--health", Health);

        WaitForLog("rolled back to previous version");
        Assert.Equal(before, Tree(App));
        Assert.False(Directory.Exists(App + ".old"));
        Assert.True(WaitUntil(() => File.Exists(Health)), "the old launcher was not started again");
    }

    private Process StartUpdater(string program, params string[] args)
    {
        string exe = Path.Combine(Root, program, "bin", Configuration, "net48", "updater.exe");
        return Start("mono", new[] { exe }.Concat(args).ToArray());
    }

    private Process Start(string file, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        // A TMPDIR of its own keeps each test's files, zenrorel.log among them, inside the folder
        // Dispose deletes.
        psi.Environment["TMPDIR"] = _dir;
        Process p = Process.Start(psi);
        _started.Add(p);
        return p;
    }

    private string Log()
    {
        string path = Path.Combine(_dir, "zenrorel.log");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    private void WaitForLog(string line)
    {
        Assert.True(WaitUntil(() => Log().Contains(line)), "log has no '" + line + "':\n" + Log());
    }

    private static bool WaitUntil(Func<bool> condition)
    {
        // The condition is checked every 200 ms until it holds or 60 seconds pass, about 300
        // checks at most.
        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    private static string[] Tree(string root)
    {
        // Each file becomes "relative/path: content", sorted ordinally, so two trees are equal
        // only when they have the same files with the same contents, whatever the listing order.
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f) + ": " + File.ReadAllText(f))
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToArray();
    }
}
