/*
 * xUnit tests that drive the studio's public types one rule at a time: timeline placement, path
 * and name checks, archive integrity, background removal, motion framing, wipe and canvas
 * clipping, and media scanning. Inputs are built in memory or under a per-instance temporary
 * folder. Error cases assert the exception type, and one also checks that nothing was left on
 * disk. Dispose removes the folder and everything in it.
 */
using System.Drawing.Imaging;
using System.IO.Compression;

namespace SlideStudio.Tests;

/// <summary>The rules and error paths the jobs rest on, one part at a time.</summary>
public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps each instance's files apart; the folder is created when the
    /// field is initialised.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slide-studio-rules-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Gives a unique bare file name with the given extension; no file with that name is written
    /// here.
    /// </summary>
    static string Media(string extension) => Guid.NewGuid().ToString("N") + extension;

    [Fact]
    public void Stills_play_in_the_visual_sequence_and_titles_overlay_it()
    {
        // The video fills frames 0 to 90 and the photo follows it at 90, ending at 90 + 150 = 240.
        Clip video = new() { Kind = ClipKind.Video, File = Media(".mp4"), VideoStream = 0, Length = 90, SourceFrames = 90 };
        // The title sits at 30 to 90, inside the video, so it goes on track 1 and leaves the end
        // at 240.
        Clip title = new() { Kind = ClipKind.Title, Name = "GAME", At = 30, Length = 60 };
        Clip photo = new() { Kind = ClipKind.Photo, File = Media(".png"), Length = 150 };
        VideoProject project = new() { Items = [video, title, photo] };
        project.Validate();
        Assert.Equal(240, project.VisualEnd);
        Assert.Equal(90, project.Start(photo));
        Assert.Equal(30, project.Start(title));
        Assert.Equal((0, 1), (photo.Track, title.Track));
        Assert.Equal(240, project.End);
    }

    [Fact]
    public void Timeline_media_must_be_bare_names_inside_the_workspace()
    {
        // The "../" prefix makes the name step outside the workspace, which Validate must reject.
        Clip escaping = new() { Kind = ClipKind.Photo, File = "../" + Media(".png"), Length = 30 };
        Assert.Throws<InvalidDataException>(() => new VideoProject { Items = [escaping] }.Validate());
    }

    [Fact]
    public void A_design_whose_artwork_does_not_match_its_name_is_refused()
    {
        string path = Path.Combine(folder, "damaged.sgslide");
        using (Assets assets = new()) ProjectFile.Save(path, Templates.Make(0, assets), assets);
        // The art entry is rewritten under its old name with three arbitrary bytes, so its content
        // no longer matches its name.
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var art = archive.Entries.Single(e => e.FullName.StartsWith("art/"));
            string name = art.FullName;
            art.Delete();
            using var stream = archive.CreateEntry(name).Open();
            stream.Write([1, 2, 3], 0, 3);
        }
        // Either of two exception types counts as a refusal; the message carries the full error if
        // neither is thrown.
        var error = Assert.ThrowsAny<Exception>(() => ProjectFile.Open(path));
        Assert.True(error is InvalidDataException or ArgumentException, error.ToString());
    }

    [Fact]
    public void Background_removal_keeps_the_colour_where_it_does_not_touch_the_edges()
    {
        using Bitmap ring = new(30, 30);
        // White ground, a red square from 5 to 25, and a white hole from 10 to 20 that the red
        // encloses.
        using (var g = Graphics.FromImage(ring))
        {
            g.Clear(Color.White);
            g.FillRectangle(Brushes.Red, 5, 5, 20, 20);
            g.FillRectangle(Brushes.White, 10, 10, 10, 10);
        }
        using Artwork clean = new(BackgroundRemoval.Run(ring));
        using Bitmap result = new(clean.Image);
        // (2, 2) is white joined to the edge and must turn transparent, while the enclosed white
        // at (15, 15) must stay opaque.
        Assert.Equal(0, result.GetPixel(2, 2).A);
        Assert.Equal(Color.Red.ToArgb(), result.GetPixel(7, 7).ToArgb());
        Assert.Equal(Color.White.ToArgb(), result.GetPixel(15, 15).ToArgb());
    }

    [Fact]
    public void A_framed_picture_keeps_covering_its_frame_and_stays_inside_it_in_every_motion()
    {
        using Bitmap content = new(200, 120);
        using (var g = Graphics.FromImage(content)) g.Clear(Color.Red);
        // The frame spans x 100 to 300 and y 90 to 210, and the canvas starts transparent.
        var frame = new RectangleF(100, 90, 200, 120);
        foreach (var motion in Enum.GetValues<MotionKind>())
            foreach (var time in new[] { 0.3, 1.1, 2.7 })
            {
                using Bitmap canvas = new(400, 300);
                using (var g = Graphics.FromImage(canvas)) MotionPainter.Draw(g, content, frame, motion, 100, time, 4, 0, true, 1);
                // Probes 2 to 3 px inside each corner, plus the centre, must be fully opaque at
                // every motion and time.
                foreach (var (x, y) in new[] { (102, 92), (297, 92), (102, 207), (297, 207), (200, 150) })
                    Assert.True(canvas.GetPixel(x, y).A == 255, $"{MotionPainter.Label(motion)} at {time} s left ({x}, {y}) empty");
                // Probes 3 px outside each side must stay untouched.
                foreach (var (x, y) in new[] { (97, 150), (303, 150), (200, 87), (200, 213) })
                    Assert.True(canvas.GetPixel(x, y).A == 0, $"{MotionPainter.Label(motion)} at {time} s left its frame at ({x}, {y})");
            }
    }

    [Fact]
    public void A_wiped_text_layer_shows_its_eased_part_and_text_stays_on_the_canvas()
    {
        // At 1 s of a 4 s wipe the ease-out shows 0.4375 of the 400 px box: 175 px.
        Layer wiped = new() { Text = "MMMMMMMMMMMM", Font = "DejaVu Sans", Size = 80, X = 0, Y = 0, W = 400, H = 100, Effect = Entrance.Wipe, Seconds = 4 };
        // This layer reaches x = 800, past the 400 px scene, so everything beyond the scene's
        // right edge must stay clear.
        Layer spilling = new() { Text = "MMMMMMMMMMMM", Font = "DejaVu Sans", Size = 80, X = 200, Y = 100, W = 600, H = 100 };
        Scene scene = new() { Width = 400, Height = 200, Layers = [wiped, spilling] };
        using Assets assets = new();
        using Bitmap frame = new(500, 300);
        // The scene is drawn 1:1 at offset (50, 50), at 1 s.
        using (var g = Graphics.FromImage(frame)) Painter.Draw(g, scene, assets, new RectangleF(50, 50, 400, 200), 1.0, false);
        bool Painted(int x, int y) => frame.GetPixel(x, y).A > 0;
        // The wiped part runs from x 50 to 225, so some paint must appear in the first 170 columns
        // of the upper layer's rows.
        Assert.Contains(Enumerable.Range(50, 170), x => Enumerable.Range(50, 100).Any(y => Painted(x, y)));
        // Beyond x 228 the upper rows (50 to 149) hold only the wiped layer, so they must be
        // empty.
        Assert.DoesNotContain(Enumerable.Range(228, 222), x => Enumerable.Range(50, 100).Any(y => Painted(x, y)));
        // Columns 450 and up lie past the scene, so no row there may be painted.
        Assert.DoesNotContain(Enumerable.Range(450, 50), x => Enumerable.Range(0, 300).Any(y => Painted(x, y)));
    }

    [Fact]
    public void The_library_finds_media_by_relative_path_and_tells_folders_apart()
    {
        string root = Directory.CreateDirectory(Path.Combine(folder, "linked")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "b"));
        File.WriteAllBytes(Path.Combine(root, "b", "clip.mp4"), [0]);
        File.WriteAllBytes(Path.Combine(root, "a.PNG"), [0]);
        File.WriteAllBytes(Path.Combine(root, "notes.txt"), [0]);
        // notes.txt is left out, the upper-case .PNG is still found, and results come back ordered
        // by relative path.
        var items = MediaLibrary.Scan([root], default, false);
        Assert.Equal(["a.PNG", Path.Combine("b", "clip.mp4")], items.Select(i => i.Relative).ToArray());
        Assert.Equal([false, true], items.Select(i => i.Video).ToArray());
        Assert.True(MediaLibrary.Within(Path.Combine(root, "b", "clip.mp4"), root));
        // root + "2" begins with the same characters as root but is a sibling folder, so Within
        // must not match it.
        Assert.False(MediaLibrary.Within(root + "2", root));
    }

    [Fact]
    public void Names_and_files_that_would_be_unsafe_are_refused()
    {
        // CON is a reserved device name on Windows.
        Assert.Throws<ArgumentException>(() => TemplateLibrary.MasterPath(folder, "Trivia", "CON.txt"));
        // A ".." segment in a name must not be accepted.
        Assert.Throws<ArgumentException>(() => TemplateLibrary.MasterPath(folder, "Trivia/..", "Weekly"));
        string style = Path.Combine(folder, "short colour.sgstyle");
        // The three-digit "#FFF" fill must be refused.
        File.WriteAllText(style, """{"Font":"Segoe UI","Size":40,"Fill":"#FFF","Stroke":"#000000"}""");
        Assert.Throws<InvalidDataException>(() => HeadlineStyle.Read(style));
        string export = Path.Combine(folder, "design.webm");
        using Assets art = new();
        Assert.Throws<InvalidDataException>(() => Exporter.Write(export, Templates.Make(3, art), art, 0, null));
        // A refused export must leave no file starting with the target name behind.
        Assert.Empty(Directory.GetFiles(folder, "design.webm*"));
    }

    public void Dispose() => Directory.Delete(folder, true);
}
