/*
 * Builds a temporary application folder, zip patches holding a command list and their files, and
 * an info.json naming them, then runs Patcher in batch mode, window mode or with -elevate. Each
 * test checks the exit code, the log or the drawn screen, and a snapshot of the folders. Diff uses
 * BinaryDiff directly to build the payloads for E commands.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// Runs the Patcher executable as its users do: a child process with arguments, its exit code,
// its screen (standard output) and its log (standard error).
public class PatcherRunTests
{
    /// <summary>
    /// The Patcher executable is expected beside the test assembly.
    /// </summary>
    static readonly string PatcherPath = Path.Combine(AppContext.BaseDirectory, "Patcher");

    // A test folder whose path holds a space, with the application folder "app dir" in it.
    static string NewRoot(params (string path, string text)[] appFiles)
    {
        // The GUID gives each test its own root.
        var root = Path.Combine(Path.GetTempPath(), "patcher test " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "app dir"));
        foreach (var (path, text) in appFiles)
            File.WriteAllText(Path.Combine(root, "app dir", path), text);
        return root;
    }

    // Writes <name>.patch beside info.json and gives its name, each patch its own.
    static string AddPatch(string root, string commands, params (string path, byte[] data)[] files)
    {
        var name = "p" + Guid.NewGuid().ToString("N");
        using var zip = ZipFile.Open(Path.Combine(root, name + ".patch"), ZipArchiveMode.Create);
        // The commands text is spliced into the JSON as it is, so callers pass comma-separated
        // JSON objects; the command entry is written after the patch's files.
        foreach (var (path, data) in files.Append(("PATCHDATA.MINEVEL", Encoding.UTF8.GetBytes("{\"commands\": [" + commands + "]}"))))
        {
            using var s = zip.CreateEntry(path).Open();
            s.Write(data);
        }
        return name;
    }

    static string WriteInfo(string root, params string[] patches)
    {
        var info = Path.Combine(root, "info.json");
        // Patches are listed by name without ".patch", in the order they are to be applied.
        File.WriteAllText(info, JsonSerializer.Serialize(new { appPath = Path.Combine(root, "app dir"), patches }));
        return info;
    }

    static byte[] Diff(string oldText, string newText)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "old"), oldText);
        File.WriteAllText(Path.Combine(dir, "new"), newText);
        // Passes 4 where the BinaryDiff tests pass 64, since these texts are only a few dozen
        // bytes long.
        BinaryDiff.BinaryDiff.CreateDiff(Path.Combine(dir, "old"), Path.Combine(dir, "new"), Path.Combine(dir, "diff"), 4, false);
        return File.ReadAllBytes(Path.Combine(dir, "diff"));
    }

    static string[] Snapshot(string dir)
    {
        // Ordinal order keeps the array stable across runs; folders end in "/" and files in "="
        // plus their text, so one array compare checks names, kinds and contents.
        return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(x => Path.GetRelativePath(dir, x) + (File.Exists(x) ? "=" + File.ReadAllText(x) : "/")).ToArray();
    }

    static Process Start(string pathFirst, params string[] args)
    {
        // Standard input is redirected so a test can send clicks as "X Y" lines, or close it to
        // send none.
        var psi = new ProcessStartInfo(PatcherPath) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        if (pathFirst != null)
            psi.Environment["PATH"] = pathFirst + Path.PathSeparator + psi.Environment["PATH"];
        var p = Process.Start(psi);
        // After 60 seconds a patcher that has not exited is killed with all its child processes,
        // so a hang fails the test rather than blocking it.
        Task.Delay(60000).ContinueWith(_ => { if (!p.HasExited) p.Kill(true); });
        return p;
    }

    static (int exit, string screen, string log) Run(string pathFirst, params string[] args)
    {
        using var p = Start(pathFirst, args);
        // Closing input ends the player's click reader and sends no clicks.
        p.StandardInput.Close();
        // Output is read asynchronously while the log is read to its end, so neither pipe can fill
        // up and stall the child.
        var screen = p.StandardOutput.ReadToEndAsync();
        var log = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, screen.Result, log);
    }

    static string GoodPatch(string root)
    {
        // Creates docs and adds docs/readme.txt holding "new readme", the content the success
        // tests expect in their snapshots.
        return AddPatch(root, "{\"cmd\": \"C\", \"file\": \"docs\"}, {\"cmd\": \"N\", \"file\": \"docs/readme.txt\"}",
            ("docs/readme.txt", Encoding.UTF8.GetBytes("new readme")));
    }

    [Fact]
    public void BatchModeAppliesThePatchesInOrder()
    {
        var root = NewRoot(("keep.txt", "keep"), ("data.bin", "first data, old"), ("old.txt", "old"), ("tool.sh", "echo tool"));
        // The first patch uses each command kind once: C, N, E on data.bin, R on old.txt, and P
        // setting tool.sh to 750.
        var first = AddPatch(root,
            "{\"cmd\": \"C\", \"file\": \"docs\"}, {\"cmd\": \"N\", \"file\": \"docs/readme.txt\"}, {\"cmd\": \"E\", \"file\": \"data.bin\"}," +
            "{\"cmd\": \"R\", \"file\": \"old.txt\"}, {\"cmd\": \"P\", \"file\": \"tool.sh\", \"perm\": \"750\"}",
            ("docs/readme.txt", Encoding.UTF8.GetBytes("readme 1")), ("data.bin", Diff("first data, old", "first data, new!")));
        // The second patch's diff is based on "readme 1", the text the first patch writes, so it
        // only applies if the patches run in the listed order.
        var second = AddPatch(root, "{\"cmd\": \"E\", \"file\": \"docs/readme.txt\"}", ("docs/readme.txt", Diff("readme 1", "readme 2, longer")));

        var (exit, _, log) = Run(null, "-batchmode", "-patchInfo=" + WriteInfo(root, first, second));

        Assert.Equal(0, exit);
        Assert.Contains("Applied patch " + first, log);
        Assert.Contains("Applied patch " + second, log);
        // old.txt is gone and keep.txt is unchanged.
        Assert.Equal(new[] { "data.bin=first data, new!", "docs/", "docs/readme.txt=readme 2, longer", "keep.txt=keep", "tool.sh=echo tool" },
            Snapshot(Path.Combine(root, "app dir")));
        // Octal 750 is read, write and execute for the user, read and execute for the group, and
        // nothing for others.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute,
            File.GetUnixFileMode(Path.Combine(root, "app dir", "tool.sh")));
        // No "app dir.tmp" folder is left next to the application folder after success.
        Assert.False(Directory.Exists(Path.Combine(root, "app dir.tmp")));
    }

    [Theory]
    [InlineData("no patch info", "Missing patch info argument")]
    [InlineData("not a zip", "Couldn't unzip the latest update")]
    [InlineData("wrong base", "Base hash does not match")]
    [InlineData("leaves its folder", "Path \"../x\" is outside of")]
    public void BatchModeFailureIsLoggedAndChangesNothing(string failure, string message)
    {
        var root = NewRoot(("data.bin", "base data"));
        // For "wrong base" the diff is built from "BASE DATA" while the file holds "base data";
        // every other case gets a C command on "../x", which only the "leaves its folder" case
        // reaches.
        var patch = failure == "wrong base"
            ? AddPatch(root, "{\"cmd\": \"E\", \"file\": \"data.bin\"}", ("data.bin", Diff("BASE DATA", "new data")))
            : AddPatch(root, "{\"cmd\": \"C\", \"file\": \"../x\"}");
        if (failure == "not a zip")
            File.WriteAllText(Path.Combine(root, patch + ".patch"), "not a zip");
        // A good patch after the failing one must not be applied either.
        var info = WriteInfo(root, patch, GoodPatch(root));
        // The whole root is snapshotted, so a folder made at root/x by "../x", a leftover
        // temporary folder, or a changed app file would all show up.
        var before = Snapshot(root);

        var (exit, _, log) = failure == "no patch info" ? Run(null, "-batchmode") : Run(null, "-batchmode", "-patchInfo=" + info);

        // A failed update still exits with 0; the failure shows only in the log.
        Assert.Equal(0, exit);
        Assert.Contains(message, log);
        Assert.Equal(before, Snapshot(root));
    }

    [Fact]
    public void WindowShowsProgressAndQuitsWhenDone()
    {
        var root = NewRoot(("keep.txt", "keep"));

        // Without -batchmode the player draws frames to standard output, and with input closed no
        // click is ever given.
        var (exit, screen, _) = Run(null, "-patchInfo=" + WriteInfo(root, GoodPatch(root)));

        Assert.Equal(0, exit);
        // The run returns only because the patcher quits by itself once the update is done.
        Assert.Contains("Label \"Updating Please wait ...\"", screen);
        Assert.Contains("Label \"Up to date!\"", screen);
        Assert.Equal(new[] { "docs/", "docs/readme.txt=new readme", "keep.txt=keep" }, Snapshot(Path.Combine(root, "app dir")));
    }

    [Fact]
    public async Task WindowShowsTheErrorUntilCloseIsClicked()
    {
        var root = NewRoot(("keep.txt", "keep"));
        var patch = GoodPatch(root);
        // Replacing the patch with text makes unzipping fail, which puts the error screen up.
        File.WriteAllText(Path.Combine(root, patch + ".patch"), "not a zip");
        using var p = Start(null, "-patchInfo=" + WriteInfo(root, patch));
        // The log is drained in the background while the screen is read line by line.
        var log = p.StandardError.ReadToEndAsync();
        var screen = new StringBuilder();
        string line;
        // Reads until the first drawing of the Close button; the error labels checked below must
        // come before it in the output.
        while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("Button \"Close\""))
            screen.AppendLine(line);

        // A null line means the output ended without ever showing the button.
        Assert.NotNull(line);
        Assert.Contains("Label \"Error during update\"", screen.ToString());
        Assert.Contains("Label \"Couldn't unzip the latest update.", screen.ToString());
        // After half a second the patcher must still be running, waiting on the error screen.
        Thread.Sleep(500);
        Assert.False(p.HasExited);

        // Takes the four numbers of the button's "(x, y, width, height)" text; Skip(1) drops the
        // group that holds the whole match.
        var rect = Regex.Match(line, @"\(([\d.]+), ([\d.]+), ([\d.]+), ([\d.]+)\)").Groups.Values.Skip(1).Select(g => float.Parse(g.Value)).ToArray();
        // Clicks the button's centre: a rect of (10, 20, 100, 30) sends "60 35", which the player
        // passes to the next frame.
        p.StandardInput.WriteLine($"{rect[0] + rect[2] / 2} {rect[1] + rect[3] / 2}");
        p.StandardInput.Flush();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        // The error is also logged with the "Error: " prefix.
        Assert.Contains("Error: Couldn't unzip", await log);
    }

    [Fact]
    public void ElevateRelaunchesThePatcherThenStartsTheRunProgram()
    {
        var root = NewRoot(("keep.txt", "keep"));
        var run = Path.Combine(root, "run.sh");
        // The script creates "ran" beside itself, which is how the test sees that it was started.
        File.WriteAllText(run, "#!/bin/sh\ntouch \"$(dirname \"$0\")/ran\"\n");
        File.SetUnixFileMode(run, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the folder holding stubs/osascript.
        while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "osascript")))
            stubs = stubs.Parent;

        // The log line "=== Patcher ExitCode: 0 ===" is expected from the patcher run started
        // under -elevate.
        var (exit, _, log) = Run(Path.Combine(stubs.FullName, "stubs"), "-batchmode", "-elevate", "-patchInfo=" + WriteInfo(root, GoodPatch(root)), "-run=" + run);

        Assert.Equal(0, exit);
        Assert.Contains("=== Patcher ExitCode: 0 ===", log);
        Assert.Equal(new[] { "docs/", "docs/readme.txt=new readme", "keep.txt=keep" }, Snapshot(Path.Combine(root, "app dir")));
        // The run program may start after the patcher has exited, so this polls up to 100 times
        // 100 ms, 10 seconds.
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(root, "ran")); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(root, "ran")));
    }
}
