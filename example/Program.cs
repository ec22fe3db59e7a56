using System;
using Launchie;
using Updater = Launchie.Launchie;

/// <summary>
/// Does what a game would: checks the repository for a patch, fetches its release notes, size
/// and package, extracts it and hands it to the updater, which installs it in this program's
/// folder once this program has exited.
/// </summary>
public static class Program {
    public static int Main(string[] args) {
        if (args.Length != 3) {
            Console.Error.WriteLine("usage: Example <repository url> <current version> <game name>");
            return 2;
        }

        Updater launchie = new Updater(args[0], args[1], args[2]);
        launchie.setBackupConnectorTest(args[0]);
        launchie.setOnError(e => Console.WriteLine("Error: " + e.Message));

        int check = launchie.Check();
        Console.WriteLine("Check: " + check + (check == 1 ? " (available: " + launchie.getAvailableVersion() + ")" : ""));
        if (check != 1) { return check == 0 ? 0 : 1; }

        Console.WriteLine("Release notes: " + launchie.DownloadReleaseNotes());
        Console.WriteLine("Size: " + launchie.DownloadSize() + " KB");
        int code = 0;
        launchie.Download(r => Console.WriteLine("Download: " + (code = r.Code)), r => Console.WriteLine("Download progress: " + launchie.getProgress().ToString("0.#") + "%"));
        if (code != 1) { return 1; }
        launchie.Extract(r => Console.WriteLine("Extract: " + (code = r.Code)), r => Console.WriteLine("Extract progress: " + launchie.getProgress().ToString("0.#") + "%"));
        if (code != 1) { return 1; }

        launchie.setOnDone(() => Console.WriteLine("Finish: the updater installs the patch once this program exits"));
        launchie.Finish();
        return 0;
    }
}
