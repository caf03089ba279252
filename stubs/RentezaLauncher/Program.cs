// Stand-in for the Renteza launcher, the host program that starts the updater and that the updater starts again.
// It does not rebuild the launcher: it only tells whether the app beside it would start.
// resources/app/package.json present: writes health.ok beside itself and exits 0; absent: exits 1.
using System;
using System.IO;

internal static class Program
{
    private static int Main()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        if (!File.Exists(Path.Combine(root, "resources", "app", "package.json")))
        {
            return 1;
        }
        File.WriteAllText(Path.Combine(root, "health.ok"), DateTime.Now.ToString("s"));
        return 0;
    }
}
