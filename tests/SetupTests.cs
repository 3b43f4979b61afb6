/*
 * Runs the installer as a child Mono process and checks its exit code, the installed file and the
 * processes left running. Each test gets its own temporary HOME. Setup builds the child's
 * environment, Press and Xdotool answer its windows, and Until polls for results. Apps scans /proc
 * for executables under that HOME, and Dispose kills them and then deletes the HOME.
 */
using System.Diagnostics;
using Xunit;

// Runs Setup.exe under Mono end to end, with a fresh HOME and stubs/ on PATH; xdotool answers its windows.
public class SetupTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    string Installed => home + "/.local/share/Programs/Conecta IFC/ConectaIFC.exe";

    Process Setup(string arg = null, string path = null) {
        var psi = new ProcessStartInfo("mono") { ArgumentList = { Root + "src/bin/Debug/net48/Setup.exe" } };
        if (arg != null) psi.ArgumentList.Add(arg);
        // PATH is built from the runner's own HOME before the next line replaces it. A non-null
        // path argument replaces the whole PATH, with no stubs.
        psi.Environment["PATH"] = path ?? Root + "stubs:" + psi.Environment["HOME"] + "/.dotnet/tools:" + psi.Environment["PATH"];
        psi.Environment["HOME"] = home;
        return Process.Start(psi);
    }

    // The app left open: a copy of the staged stand-in, since the install can't overwrite a running file.
    Process OpenApp() {
        File.Copy(Root + "src/obj/Debug/net48/app/ConectaIFC.exe", home + "/ConectaIFC.exe");
        return Process.Start(home + "/ConectaIFC.exe");
    }

    // The processes that run a file under this test's HOME, by id.
    Dictionary<int, string> Apps() {
        var apps = new Dictionary<int, string>();
        foreach (var d in Directory.GetDirectories("/proc"))
            try {
                // A /proc entry whose exe link can't be read, or whose name isn't a number, ends
                // up in the empty catch and is skipped.
                var exe = new FileInfo(d + "/exe").LinkTarget;
                if (exe != null && exe.StartsWith(home)) apps[int.Parse(Path.GetFileName(d))] = exe;
            } catch {}
        return apps;
    }

    static void Xdotool(string args) {
        // timeout stops a hung xdotool after 60 seconds, and the non-zero exit code from timeout
        // then fails the assertion.
        var p = Process.Start("timeout", "60 xdotool " + args);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// The title is anchored with ^ and $, so "Conecta IFC" matches only that exact window name and
    /// not "Instalar Conecta IFC".
    /// </summary>
    static void Press(string title, string key) => Xdotool($"search --sync --onlyvisible --name \"^{title}$\" key {key}");

    static void Until(Func<bool> done) {
        // Up to 600 polls of 100 ms, so a condition gets about 60 seconds to become true.
        for (int i = 0; !done(); i++) { Assert.True(i < 600); Thread.Sleep(100); }
    }

    static void Exits(Process setup, int code) {
        Assert.True(setup.WaitForExit(60000));
        Assert.Equal(code, setup.ExitCode);
    }

    public void Dispose() {
        // This runs before the delete, so that nothing still running from HOME is left behind when
        // the folder is removed.
        foreach (var id in Apps().Keys) Process.GetProcessById(id).Kill();
        Directory.Delete(home, true);
    }

    [Fact]
    public void UpdateInstallsAndReopensTheApp() {
        Exits(Setup("/atualizar"), 0);
        Until(() => Apps().ContainsValue(Installed));
    }

    [Fact]
    public void InstallAsksThenOpensTheApp() {
        var setup = Setup();
        Press("Instalar Conecta IFC", "Return");
        Until(() => File.Exists(Installed));
        Press("Instalar Conecta IFC", "Return"); // "Abrir agora?": Yes
        Exits(setup, 0);
        Until(() => Apps().ContainsValue(Installed));
    }

    [Fact]
    public void CancelInstallsNothing() {
        var setup = Setup();
        Press("Instalar Conecta IFC", "Escape");
        Exits(setup, 1);
        Assert.False(Directory.Exists(home + "/.local/share/Programs"));
    }

    [Fact]
    public void UpdateWaitsWhileTheAppRuns() {
        var app = OpenApp();
        var setup = Setup("/atualizar");
        Xdotool("search --sync --onlyvisible --name Atualizando");
        // After 2 seconds the installer is still blocked by the open copy of the app.
        Assert.False(setup.WaitForExit(2000));
        Assert.False(File.Exists(Installed));
        app.Kill();
        Exits(setup, 0);
        Assert.True(File.Exists(Installed));
    }

    [Fact]
    public void ContinueButtonWorksOnlyAfterFourSeconds() {
        OpenApp();
        var setup = Setup("/atualizar");
        // The search waits for the window, and %1 points the mouse move at the first window it
        // found.
        const string click = "search --sync --onlyvisible --name Atualizando mousemove 0 0 mousemove --window %1 340 106 click 1";
        Xdotool(click);
        // The first click comes right after the window appears, and the installer is still running
        // 5 seconds later. The second click, made after that wait, lets it finish.
        Assert.False(setup.WaitForExit(5000));
        Assert.False(File.Exists(Installed));
        Xdotool(click);
        Exits(setup, 0);
        Assert.True(File.Exists(Installed));
    }

    [Fact]
    public void FailuresPassTheirCodeOn() {
        Directory.CreateDirectory(home + "/.local/share/Programs");
        File.WriteAllText(Path.GetDirectoryName(Installed), ""); // the install folder is a file
        var setup = Setup("/atualizar");
        Press("Conecta IFC", "Return"); // "A atualização falhou (código 1)"
        Exits(setup, 1);
        // Only the system directories are on PATH, so the second run fails with exit code 2.
        setup = Setup("/atualizar", "/usr/bin:/bin"); // no powershell.exe
        Press("Conecta IFC", "Return"); // "Erro na atualização"
        Exits(setup, 2);
    }
}
