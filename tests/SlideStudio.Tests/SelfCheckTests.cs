/*
 * Builds test media with ffmpeg once per test class and shares it with every test through the
 * class fixture. Each test runs the built program with one mode switch and a new check folder,
 * with HOME and TMPDIR pointed into a throwaway root. A test may first fill that folder or home.
 * The test passes only when the program exits with 0 and the result file it wrote starts with
 * PASS.
 */
using System.Diagnostics;

namespace SlideStudio.Tests;

/// <summary>
/// Media that the self-checks read from their folder, made once with ffmpeg: input-a.mp4 with a
/// sound track, input-b.mp4 without one, and soundtrack.mp3, long enough for the checks' trims.
/// </summary>
public sealed class CheckInputs : IDisposable
{
    /// <summary>
    /// The property initializer creates the folder when the fixture is constructed, and the Guid
    /// keeps it apart from other runs; Dispose removes it with its contents.
    /// </summary>
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slide-studio-inputs-" + Guid.NewGuid().ToString("N"))).FullName;

    public CheckInputs()
    {
        // Both inputs last 8 s, so -shortest does not cut the 30 fps picture and leaves an 8 s
        // clip with sound.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=s=320x240:r=30:d=8", "-f", "lavfi", "-i", "sine=f=440:d=8",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Path.Combine(Folder, "input-a.mp4"));
        Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=320x240:r=30:d=6", "-c:v", "libx264", "-pix_fmt", "yuv420p", Path.Combine(Folder, "input-b.mp4"));
        Ffmpeg("-f", "lavfi", "-i", "sine=f=330:d=12", "-c:a", "libmp3lame", Path.Combine(Folder, "soundtrack.mp3"));
    }

    internal static void Ffmpeg(params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { UseShellExecute = false };
        // The fixed flags come first: -v error keeps the log to errors, -nostdin stops ffmpeg from
        // reading the console, and -y overwrites. ArgumentList passes each argument whole, so
        // paths with spaces need no quoting.
        foreach (var argument in new[] { "-v", "error", "-nostdin", "-y" }.Concat(arguments)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        // A failed encode fails the assertion here; inside the fixture's constructor that fails
        // every test in the class.
        Assert.Equal(0, process.ExitCode);
    }

    internal void CopyTo(string folder)
    {
        // File.Copy does not overwrite, so this relies on the check folder being newly created and
        // empty.
        foreach (var file in Directory.GetFiles(Folder)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

/// <summary>
/// Each of the program's own self-checks, run as the built program in a fresh folder with its own
/// HOME and TMPDIR, so settings, templates, groups and drafts are the test's own.
/// </summary>
public sealed class SelfCheckTests(CheckInputs inputs) : IClassFixture<CheckInputs>
{
    /// <summary>
    /// The program built beside this test project, where its Encoder links to ffmpeg are.
    /// </summary>
    static string Program
    {
        get
        {
            // Trimming the trailing separator makes Name the last folder rather than empty.
            // Example: …/tests/SlideStudio.Tests/bin/Debug/net48 gives output "net48" and
            // configuration "Debug". Five parents up is the repository root, so the result is
            // root/src/bin/Debug/net48/SlideStudio.exe.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var configuration = output.Parent!.Name;
            var root = output.Parent.Parent!.Parent!.Parent!.Parent!.FullName;
            return Path.Combine(root, "src", "bin", configuration, output.Name, "SlideStudio.exe");
        }
    }

    static void Check(string mode, string result, Action<string, string>? prepare = null)
    {
        // The check, home and tmp folders all sit under one root, so the single delete at the end
        // clears them. A failed Assert throws before that delete, so the root stays.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slide-studio-check-" + Guid.NewGuid().ToString("N"))).FullName;
        string folder = Directory.CreateDirectory(Path.Combine(root, "check")).FullName, home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        prepare?.Invoke(folder, home);
        var start = new ProcessStartInfo(Program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(mode);
        start.ArgumentList.Add(folder);
        start.Environment["HOME"] = home;
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        // Without the XDG variables, per-user data and settings paths fall back to folders under
        // the new HOME, such as .local/share.
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME" }) start.Environment.Remove(name);
        using var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        // Both redirected streams are read asynchronously and their lines dropped, so a full pipe
        // cannot stall the program.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The program gets at most 20 minutes and is killed after that. The report is then
        // whatever result file exists.
        if (!process.WaitForExit(20 * 60_000)) process.Kill();
        var path = Path.Combine(folder, result);
        var report = File.Exists(path) ? File.ReadAllText(path) : "No " + result + " was written.";
        // The report text, or the note that none was written, becomes the failure message.
        Assert.True(process.HasExited && process.ExitCode == 0 && report.StartsWith("PASS"), report);
        Directory.Delete(root, true);
    }

    [Fact]
    public void Designer_templates_editing_export_and_pictures() => Check("--verify", "result.txt");

    [Fact]
    public void Headline_styles() => Check("--verify-styles", "styles-result.txt");

    [Fact]
    public void Reusable_groups_and_clip_framing() => Check("--verify-groups", "groups-result.txt", (_, home) =>
    {
        // Debian has no Georgia, which the check picks from the installed fonts: fontconfig shows
        // a copy of an installed serif under that family name.
        var fonts = Directory.CreateDirectory(Path.Combine(home, "fonts")).FullName;
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf", Path.Combine(fonts, "DejaVuSerif.ttf"));
        var config = Directory.CreateDirectory(Path.Combine(home, ".config", "fontconfig")).FullName;
        // Fontconfig reads this per-user file under the new HOME. The scan rule assigns the family
        // name to every font file under the fonts folder, and the cachedir keeps the font cache
        // inside home.
        File.WriteAllText(Path.Combine(config, "fonts.conf"), $"""
            <?xml version="1.0"?>
            <!DOCTYPE fontconfig SYSTEM "fonts.dtd">
            <fontconfig>
              <dir>{fonts}</dir>
              <cachedir>{Path.Combine(home, ".cache", "fontconfig")}</cachedir>
              <match target="scan">
                <test name="file" compare="contains"><string>{fonts}</string></test>
                <edit name="family" mode="assign" binding="strong"><string>Georgia</string></edit>
              </match>
            </fontconfig>
            """);
    });

    [Fact]
    public void Media_library() => Check("--verify-library", "library-result.txt", (folder, home) =>
    {
        // A linked library with a pack of artwork and more than a page of short videos, linked
        // through the settings file the library itself reads.
        var library = Path.Combine(Path.GetDirectoryName(folder)!, "library");
        var pack = Directory.CreateDirectory(Path.Combine(library, "Creature Feature Horror Show")).FullName;
        using (var poster = new Bitmap(320, 200))
        {
            using (var g = Graphics.FromImage(poster)) g.Clear(Color.DarkOliveGreen);
            poster.Save(Path.Combine(pack, "poster.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        CheckInputs.Ffmpeg("-f", "lavfi", "-i", "testsrc=s=320x180:r=30:d=2", "-c:v", "libx264", "-pix_fmt", "yuv420p", Path.Combine(pack, "night-emptyLot.mp4"));
        // The original plus 25 copies gives 26 videos in the pack.
        for (int i = 1; i <= 25; i++) File.Copy(Path.Combine(pack, "night-emptyLot.mp4"), Path.Combine(pack, $"loop-{i:00}.mp4"));
        var settings = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "SOLVERO Software", "Slide Studio")).FullName;
        // The settings file holds a JSON array with one folder path, the form MediaLibrary.Roots
        // reads.
        File.WriteAllText(Path.Combine(settings, "media-folders.json"), System.Text.Json.JsonSerializer.Serialize(new[] { library }));
    });

    /// <summary>
    /// Copies the fixture's three media files into the check folder before the program starts.
    /// </summary>
    [Fact]
    public void Ongoing_motion_and_the_countdown_example() => Check("--verify-motion", "motion-result.txt", (folder, _) => inputs.CopyTo(folder));

    [Fact]
    public void Video_timeline() => Check("--verify-video", "video-result.txt", (folder, _) => inputs.CopyTo(folder));

    [Fact]
    public void Crash_recovery() => Check("--verify-recovery", "recovery-result.txt", (folder, _) => inputs.CopyTo(folder));
}
