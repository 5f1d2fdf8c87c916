/*
 * Each test builds a zip package in memory, puts it in a fresh temp folder beside a copy of the
 * built setup, and runs the setup under mono with its output captured. Run can point
 * ANDROMEDA_DOWNLOAD_URL at a loopback HttpListener from Serve, waits for a named dialog through
 * xdotool and answers it with keys, and requires exit code 0 within 60 seconds. A test counts as
 * installed by whether the installer's line, naming its folder and the files beside it, appears in
 * that output. The tests need mono, xdotool, python3 with Xlib, an X display and /bin/sleep.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace AndromedaSFX.Tests;

// Each test runs the built setup with mono, as its user does. One class, so that they never run at once.
public class SetupTests
{
    /// <summary>
    /// Four directories up from the test binary's folder; both paths below are built from it, so
    /// the setup and installer projects must be built in Debug for net48 first.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string SetupExe = Path.Combine(Root, "src/bin/Debug/net48/Andromeda_Safe_Setup.exe");
    static readonly string InstallerExe = Path.Combine(Root, "stubs/Andromeda_Installer_Parts/bin/Debug/net48/Andromeda_Installer_Parts.exe");
    /// <summary>
    /// The rest of that printed line is the folder, then ": ", then the file names in sorted order.
    /// </summary>
    const string Installed = "Andromeda_Installer_Parts stand-in in ";

    [Fact]
    public void LocalPackageIsUnpackedInstalledAndRemoved()
    {
        string output = Run(SetupFolder(Package(true)));

        // Single fails on zero or several such lines, so the installer must have run exactly once.
        string line = output.Split('\n').Single(l => l.StartsWith(Installed));
        // For "…in /tmp/AndromedaSetup_ab: x, y" this takes the text between the prefix and the
        // first ": ", giving /tmp/AndromedaSetup_ab.
        string tempDir = line.Substring(Installed.Length, line.IndexOf(": ") - Installed.Length);
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "AndromedaSetup_"), tempDir);
        // TrimEnd drops a trailing carriage return or space, so only the two zip entries lie
        // beside the installer.
        Assert.EndsWith("Andromeda_Installer_Parts.exe, Daten.txt", line.TrimEnd());
        // The unpacked folder must be gone once the setup has exited.
        Assert.False(Directory.Exists(tempDir));
    }

    [Fact]
    public void MissingPackageIsDownloadedThenInstalled()
    {
        // The server stays up for both runs below, which fetch the same URL.
        using var server = Serve(Package(true), out string url);
        Assert.Contains("Andromeda_Installer_Parts.exe, Daten.txt", Run(SetupFolder(null), url));

        // The user closes the splash during the download: the Fehler box, no crash, and the setup ends.
        var close = Task.Run(() => Close("Vorbereitung"));
        // Serve sends 100 bytes every 80 ms, so the download is still running when Close acts.
        Assert.DoesNotContain(Installed, Run(SetupFolder(null), url, "^Fehler$"));
        close.Wait();
    }

    [Fact]
    public void FailedPreparationShowsErrorAndEndsWithoutInstalling()
    {
        // The zip holds no installer exe, yet the setup must still exit with 0 after the error
        // box.
        Assert.DoesNotContain(Installed, Run(SetupFolder(Package(false)), dialog: "^Fehler$"));

        using var server = Serve(null, out string url);
        // This server answers every request with 404.
        Assert.DoesNotContain(Installed, Run(SetupFolder(null), url, "^Fehler$"));
    }

    [Fact]
    public void RunningGameIsClosedOnYesAndKeptOnNo()
    {
        string dir = SetupFolder(Package(true));
        string game = Path.Combine(dir, "Andromeda");
        // The copied sleep binary gives a process named Andromeda that lasts 120 seconds.
        File.Copy("/bin/sleep", game);

        using var closed = Process.Start(game, "120");
        Assert.Contains(Installed, Run(dir, dialog: "^Spiel"));
        Assert.True(closed.HasExited);

        using var kept = Process.Start(game, "120");
        try
        {
            // Tab moves focus to the other button before Return, the answer that keeps the game.
            Assert.DoesNotContain(Installed, Run(dir, dialog: "^Spiel", keys: "Tab Return"));
            Assert.False(kept.HasExited);
        }
        finally { kept.Kill(); }
    }

    // A folder of the test's own with the setup exe and, where given, the package beside it.
    static string SetupFolder(byte[]? package)
    {
        string dir = Directory.CreateTempSubdirectory("setup_test_").FullName;
        File.Copy(SetupExe, Path.Combine(dir, "Andromeda_Safe_Setup.exe"));
        // The package name the setup finds beside itself.
        if (package != null) File.WriteAllBytes(Path.Combine(dir, "Andromeda_Files_v0.6.0.zip"), package);
        return dir;
    }

    static byte[] Package(bool withInstaller)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable; the archive writes its directory on dispose, so
        // ToArray must come after this block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("Daten.txt").Open())) writer.Write("Spieldaten");
            if (withInstaller) zip.CreateEntryFromFile(InstallerExe, "Andromeda_Installer_Parts.exe");
        }
        return stream.ToArray();
    }

    // Starts the setup, answers the dialog whose name matches with the keys, and returns what it printed until its exit.
    static string Run(string dir, string? url = null, string? dialog = null, string keys = "Return")
    {
        var start = new ProcessStartInfo("mono", "Andromeda_Safe_Setup.exe") { WorkingDirectory = dir, RedirectStandardOutput = true };
        // Removed first so a value from the test's own environment never reaches a run given no
        // url.
        start.Environment.Remove("ANDROMEDA_DOWNLOAD_URL");
        if (url != null) start.Environment["ANDROMEDA_DOWNLOAD_URL"] = url;
        using var setup = Process.Start(start)!;
        try
        {
            // Reading starts before the dialog is answered, so a full pipe cannot stall the setup.
            var output = setup.StandardOutput.ReadToEndAsync();
            if (dialog != null)
            {
                string window = Window(dialog);
                Process.Start("xdotool", $"key --window {window} {keys}").WaitForExit();
            }
            // A failed assertion falls to finally, which kills the whole process tree.
            Assert.True(setup.WaitForExit(60000), "the setup did not exit");
            Assert.Equal(0, setup.ExitCode);
            return output.Result;
        }
        finally { if (!setup.HasExited) setup.Kill(true); }
    }

    // Waits for the window whose name matches and returns its id.
    static string Window(string name)
    {
        // timeout bounds the synced search to 30 seconds; on expiry the output is empty and the
        // assertion fails.
        var search = new ProcessStartInfo("timeout") { RedirectStandardOutput = true, ArgumentList = { "30", "xdotool", "search", "--sync", "--name", name } };
        string window = Process.Start(search)!.StandardOutput.ReadToEnd().Split('\n')[0];
        Assert.True(window != "", "no window " + name);
        Thread.Sleep(500);
        return window;
    }

    // Closes the window as its close button does, with WM_DELETE_WINDOW (python3-xlib), a second after it appears.
    static void Close(string name)
    {
        const string script = """
            import sys
            from Xlib import display, X
            from Xlib.protocol import event
            d = display.Display()
            w = d.create_resource_object('window', int(sys.argv[1]))
            w.send_event(event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'), data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))
            d.flush()
            """;
        string window = Window(name);
        // With Window's pause this makes one second after the window appears.
        Thread.Sleep(500);
        Process.Start("/usr/bin/python3", ["-c", script, window])!.WaitForExit();
    }

    // The download server's stand-in on loopback: every GET gets the package, in pieces over some seconds like a slow line, or 404 where there is none.
    static HttpListener Serve(byte[]? package, out string url)
    {
        // Binding port 0 lets the system pick a free port, which is released for the HttpListener
        // to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The status must be set before the first write, since headers go out with it.
                context.Response.StatusCode = package == null ? 404 : 200;
                // A 5000-byte package goes out as 50 pieces, about 4 seconds.
                for (int i = 0; package != null && i < package.Length; i += 100)
                {
                    await context.Response.OutputStream.WriteAsync(package.AsMemory(i, Math.Min(100, package.Length - i)));
                    await Task.Delay(80);
                }
                context.Response.Close();
            }
        });
        // Added after the prefix is registered, since a prefix must end with "/"; the listener
        // answers any path under it.
        url += "Andromeda_Files_v0.6.0.zip";
        return listener;
    }
}
