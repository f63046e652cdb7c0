using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace NoctisInstaller.Tests;

// Each test copies the built exe into a fresh install folder and starts it under mono, with HOME
// at a fresh folder and stubs/ first on PATH, then drives the dialog with xdotool on $DISPLAY.
// The tests share one class, so they run one at a time and never click into each other's window.
public sealed class UninstallerTests : IDisposable {
    // Window coordinates of the dialog's controls under Xvfb with no window manager.
    const string Uninstall = "302 309", Cancel = "427 309", RemoveDataBox = "34 189";
    static readonly string[] Names = { "Mooner", "Noctis", "Other" };

    readonly string root = Directory.CreateTempSubdirectory("uninstaller-").FullName;
    readonly List<Process> started = new();
    string Install => Path.Combine(root, "install");
    string Home => Path.Combine(root, "home");
    string Desktop => Path.Combine(Home, "Desktop");
    string SavedData(string name) => Path.Combine(Home, ".config", name);
    string Hkcu(string key) => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion", key);

    public UninstallerTests() {
        Directory.CreateDirectory(Path.Combine(Install, "plugins"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Uninstaller.exe"), Path.Combine(Install, "Uninstaller.exe"));
        File.WriteAllText(Path.Combine(Install, "Noctis.exe"), "program");
        File.WriteAllText(Path.Combine(Install, "plugins", "macros.dll"), "plugin");
        foreach (var name in Names) {
            Directory.CreateDirectory(SavedData(name));
            File.WriteAllText(Path.Combine(SavedData(name), "profiles.json"), "{}");
        }
    }

    [Fact]
    public void CancelClosesTheDialogAndChangesNothing() {
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        var app = StartUninstaller();
        Click(MainWindow(), Cancel);
        Assert.True(app.WaitForExit(10000));
        Assert.Equal(files, Directory.GetFiles(root, "*", SearchOption.AllDirectories));
    }

    // Pressing the title bar's close button while the uninstall runs must not stop it half done.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UninstallRemovesTheProgramButKeepsSavedData(bool closeWhileRunning) {
        Directory.CreateDirectory(Desktop);
        foreach (var name in Names) {
            File.WriteAllText(Path.Combine(Desktop, name + ".lnk"), "");
            var key = Directory.CreateDirectory(Hkcu("uninstall/" + name.ToLowerInvariant())).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"),
                $"<values><value name=\"DisplayName\" type=\"string\">{name}</value></values>");
        }
        Directory.CreateDirectory(Hkcu("run"));
        File.WriteAllText(Path.Combine(Hkcu("run"), "values.xml"), "<values>" + string.Concat(Names.Select(name =>
            $"<value name=\"{name}\" type=\"string\">{name}.exe</value>")) + "</values>");
        File.Copy("/bin/sleep", Path.Combine(root, "Noctis"));
        var running = Start(new ProcessStartInfo(Path.Combine(root, "Noctis"), "300"));

        RunUninstall(tickBox: false, closeWhileRunning);

        Assert.True(running.WaitForExit(5000));
        Assert.Equal(new[] { "Other.lnk" }, Directory.GetFiles(Desktop).Select(Path.GetFileName));
        Assert.Equal(new[] { "other" }, Directory.GetDirectories(Hkcu("uninstall")).Select(Path.GetFileName));
        var runValues = File.ReadAllText(Path.Combine(Hkcu("run"), "values.xml"));
        Assert.Contains("\"Other\"", runValues);
        Assert.DoesNotContain("\"Noctis\"", runValues);
        Assert.DoesNotContain("\"Mooner\"", runValues);
        Assert.All(Names, name => Assert.True(Directory.Exists(SavedData(name))));
    }

    // With a file in the first saved-data folder that cannot be deleted, that folder stays, and
    // the second is still removed.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TickedBoxAlsoRemovesSavedData(bool firstFolderLocked) {
        if (firstFolderLocked) Run("chattr", "+i", Path.Combine(SavedData("Mooner"), "profiles.json"));

        RunUninstall(tickBox: true);

        Assert.Equal(firstFolderLocked, Directory.Exists(SavedData("Mooner")));
        Assert.False(Directory.Exists(SavedData("Noctis")));
        Assert.True(Directory.Exists(SavedData("Other")));
    }

    // Clicks Uninstall, answers the completion message, and waits for the program to end and for
    // cmd.exe to remove the install folder.
    void RunUninstall(bool tickBox, bool closeWhileRunning = false) {
        var app = StartUninstaller();
        var window = MainWindow();
        if (tickBox) Click(window, RemoveDataBox);
        Click(window, Uninstall);
        if (closeWhileRunning) PressCloseButton(window);
        Run("xdotool", "windowfocus", "--sync", FindWindow("^Uninstallation Complete$"), "key", "Return");
        Assert.True(app.WaitForExit(10000));
        for (int i = 0; i < 100 && Directory.Exists(Install); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(Install));
    }

    Process StartUninstaller() {
        var psi = new ProcessStartInfo("mono", Path.Combine(Install, "Uninstaller.exe")) { WorkingDirectory = root };
        psi.Environment["HOME"] = Home;
        psi.Environment["PATH"] = StubsFolder() + ":" + psi.Environment["PATH"];
        return Start(psi);
    }

    static string StubsFolder([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source))!, "stubs");

    // A window has its title before it is mapped, and focusing it then fails, so only mapped ones count.
    static string FindWindow(string title) =>
        Run("timeout", "30", "xdotool", "search", "--sync", "--onlyvisible", "--name", title).Split('\n')[0];

    static string MainWindow() {
        var window = FindWindow("^Uninstall Noctis$");
        Thread.Sleep(1000); // lets the dialog finish drawing before it is clicked
        return window;
    }

    static void Click(string window, string point) =>
        Run("xdotool", ["mousemove", "--window", window, .. point.Split(' '), "click", "1"]);

    // Sends the window what a title bar's close button sends: a WM_DELETE_WINDOW client message,
    // laid out as a 64-bit XClientMessageEvent.
    static void PressCloseButton(string window) {
        var display = XOpenDisplay(null);
        var message = new long[24];
        message[0] = 33; // ClientMessage
        message[4] = long.Parse(window);
        message[5] = XInternAtom(display, "WM_PROTOCOLS", false);
        message[6] = 32; // format of the data
        message[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
        XSendEvent(display, message[4], false, 0, message);
        XCloseDisplay(display);
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] static extern long XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, long window, bool propagate, long mask, long[] message);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    Process Start(ProcessStartInfo psi) {
        started.Add(Process.Start(psi)!);
        return started[^1];
    }

    static string Run(string program, params string[] arguments) {
        var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} {string.Join(' ', arguments)} exited with {process.ExitCode}");
        return output.Trim();
    }

    public void Dispose() {
        foreach (var process in started) {
            if (!process.HasExited) process.Kill(true);
        }
        Run("chattr", "-R", "-i", root);
        Directory.Delete(root, true);
    }
}
