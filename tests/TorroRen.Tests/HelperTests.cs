/*
 * Runs the built helper as a separate dotnet process for each scenario and compares its exit code
 * and trimmed standard output, one JSON object per line, with the expected text. The Store and
 * package types that the helper calls take their data only from the STORE_UPDATES, STORE_SILENT
 * and STORE_PACKAGE environment variables. Run clears those three before applying each case's own
 * values, so settings on the test machine cannot leak into a case.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts the built helper as Synonex does and reads its JSON lines.
public class HelperTests
{
    [Fact]
    public void CheckReportsTheFirstUpdateAndTheCount()
    {
        // Two entries are offered: the expected line takes its version from the first entry, and
        // mandatory is true even though only the second entry ends in !.
        Assert.Equal((0, """{"event":"result","ok":true,"available":true,"mandatory":true,"version":"1.5.0","count":2}"""), Run("check", "STORE_UPDATES=1.5.0.0,2.0.1.3!"));
        Assert.Equal((0, """{"event":"result","ok":true,"available":false,"mandatory":false,"version":"","count":0}"""), Run(""));
    }

    [Fact]
    public void SilentDownloadReportsEachUpdate()
    {
        // Two updates give progress steps of 1/2 = 0.5 and 2/2 = 1.
        Assert.Equal((0, """
            {"event":"started","silent":true}
            {"event":"progress","value":0.5,"state":"Downloading"}
            {"event":"progress","value":1,"state":"Downloading"}
            {"event":"result","ok":true,"state":"Completed","silent":true}
            """), Run("download", "STORE_UPDATES=1.5.0.0,1.6.0.0", "STORE_SILENT=1"));
    }

    [Fact]
    public void InstallThroughTheDialogOfTheGivenWindow()
    {
        // With STORE_SILENT unset the dialog path is used; --hwnd 42 supplies a nonzero window, so
        // it succeeds, and install adds the Deploying step.
        Assert.Equal((0, """
            {"event":"started","silent":false}
            {"event":"progress","value":1,"state":"Downloading"}
            {"event":"progress","value":1,"state":"Deploying"}
            {"event":"result","ok":true,"state":"Completed","silent":false}
            """), Run("install --hwnd 42", "STORE_UPDATES=1.5.0.0"));
    }

    [Fact]
    public void StoreFailureEndsWithItsHresult()
    {
        (int code, string output) = Run("download", "STORE_UPDATES=1.5.0.0");
        // With neither STORE_SILENT nor --hwnd, the dialog has window 0 and throws HRESULT
        // 0x80070578, which as a signed int is -2147023496.
        Assert.Equal(1, code);
        Assert.EndsWith("""{"event":"result","ok":false,"error":"COMException: Invalid window handle.","hresult":-2147023496}""", output);
    }

    [Fact]
    public void CommandsWithoutWork()
    {
        // An unrecognized command gives exit code 2 and a single line, even though updates are
        // offered.
        Assert.Equal((2, """{"event":"result","ok":false,"error":"bilinmeyen komut: upgrade"}"""), Run("upgrade", "STORE_UPDATES=1.5.0.0"));
        // With no offered updates, download prints no started line and reports state None with
        // exit code 0.
        Assert.Equal((0, """{"event":"result","ok":true,"state":"None"}"""), Run("download"));
    }

    [Fact]
    public void RelaunchStartsTheWatcherBeforeTheInstall()
    {
        // Puts the stubs folder, five levels up from the output directory, first on PATH, joined
        // with the Unix separator, so programs the helper starts by name are found there.
        string path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
        (int code, string output) = Run("install --relaunch", "PATH=" + path, "STORE_PACKAGE=Synonex_1.2.0.0_x64__8wekyb3d8bbwe", "STORE_UPDATES=1.5.0.0", "STORE_SILENT=1");
        Assert.Equal(0, code);
        Assert.StartsWith("""{"event":"relauncher","ok":true,"from":"1.2.0.0"}""" + "\n" + """{"event":"started","silent":true}""", output);
        Assert.EndsWith("""{"event":"result","ok":true,"state":"Completed","silent":true}""", output);

        (code, output) = Run("install --relaunch", "STORE_UPDATES=1.5.0.0", "STORE_SILENT=1");
        Assert.Equal(0, code);
        // Without that PATH entry and a package identity the relauncher fails, yet the install
        // still completes.
        Assert.StartsWith("""{"event":"relauncher","ok":false""", output);
        Assert.EndsWith("""{"event":"result","ok":true,"state":"Completed","silent":true}""", output);
    }

    private static (int, string) Run(string args, params string[] variables)
    {
        var start = new ProcessStartInfo("dotnet", "TorroRen.dll " + args)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        };
        // Removes any inherited values first, so a variable that a case does not pass counts as
        // unset.
        foreach (string name in new[] { "STORE_UPDATES", "STORE_SILENT", "STORE_PACKAGE" }) start.Environment.Remove(name);
        // Splits at the first '=' so values may contain '='; an entry without '=' throws.
        foreach (string pair in variables) start.Environment[pair[..pair.IndexOf('=')]] = pair[(pair.IndexOf('=') + 1)..];
        using Process helper = Process.Start(start);
        // Reads all output before WaitForExit so a full pipe cannot block the child; TrimEnd drops
        // the final newline.
        string output = helper.StandardOutput.ReadToEnd().TrimEnd();
        helper.WaitForExit();
        return (helper.ExitCode, output);
    }
}
