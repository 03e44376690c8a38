/*
 * Models a slide-video timeline, edits it, checks it, and packs or unpacks it as a zip archive
 * through a temporary workspace folder. Visual clips have no stored start: they play end to end in
 * list order. Music and other non-visual clips carry an absolute At frame. MoveVisual and Split
 * change Items in place. Validate runs before every save and after every open. VideoWorkspace owns
 * a folder marked by a held-open lock file; Save reads media from that folder, and Open extracts
 * media into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
namespace SlideStudio;
internal sealed class Clip {
    public Guid Id { get; set; } = Guid.NewGuid(); public ClipKind Kind { get; set; }
    public string Name { get; set; } = ""; public string File { get; set; } = "";
    /// <summary>
    /// Length 90 is three seconds at 30 fps. A stream index of -1 means none is chosen, and
    /// Validate rejects that for Video and Music clips.
    /// </summary>
    public int Length { get; set; } = 90; public int SourceFrames { get; set; } public int In { get; set; } public int At { get; set; } public int VideoStream { get; set; } = -1; public int AudioStream { get; set; } = -1;
    public bool Muted { get; set; } public int Volume { get; set; } = 100; public int FadeIn { get; set; } public int FadeOut { get; set; }
    public ClipPosition Position { get; set; } = ClipPosition.Bottom; public bool FillFrame { get; set; }
    public string TitleFont { get; set; } = "Segoe UI"; public string TitleColor { get; set; } = "#FFFFFF"; public int TitleSize { get; set; }
    public bool TitleBold { get; set; } = true; public string TitleStroke { get; set; } = "#142235"; public float TitleOutline { get; set; }
    public TextShadow Shadow { get; set; } public MotionKind Motion { get; set; } public int Strength { get; set; } = 50; public int EntranceFrames { get; set; } = 15;
    public bool WhipSlide { get; set; } public int MotionOffset { get; set; } public int MotionSpan { get; set; }
    [JsonIgnore] public bool HasMotion => Kind != ClipKind.Music && (Motion != MotionKind.None || WhipSlide);
    [JsonIgnore] public bool IsVisual => Kind == ClipKind.Video || Kind == ClipKind.Photo || Kind == ClipKind.Slide;
    [JsonIgnore] public bool IsTimedSource => Kind == ClipKind.Video || Kind == ClipKind.Music || Kind == ClipKind.Slide;
    /// <summary>
    /// Visual clips go on track 0, music on track 2, and every other kind (such as titles) on track
    /// 1.
    /// </summary>
    [JsonIgnore] public int Track => IsVisual ? 0 : Kind == ClipKind.Music ? 2 : 1;
    /// <summary>
    /// MemberwiseClone copies Id as well, so a caller that needs a distinct clip must assign a new
    /// Id, as Split does.
    /// </summary>
    public Clip Copy() => (Clip)MemberwiseClone(); }
internal sealed class VideoProject {
    public int Version { get; set; } = 1; public int Width { get; set; } = 1280; public int Height { get; set; } = 720; public const int Fps = 30;
    public List<Clip> Items { get; set; } = [];
    [JsonIgnore] public int VisualEnd => Items.Where(c => c.IsVisual).Sum(c => c.Length);
    /// <summary>
    /// DefaultIfEmpty yields 0 when there are no non-visual clips, and checked throws
    /// OverflowException instead of wrapping.
    /// </summary>
    [JsonIgnore] public int End => Math.Max(VisualEnd, Items.Where(c => !c.IsVisual).Select(c => checked(c.At + c.Length)).DefaultIfEmpty().Max());
    /// <summary>
    /// 24 hours × 3600 seconds × 30 fps = 2592000 frames.
    /// </summary>
    public const int MaxFrames = 2592000;
    /// <summary>
    /// A visual clip starts at the sum of the lengths of the visual clips listed before it. For
    /// example, with earlier visual clips of 90 and 60 frames it starts at 150.
    /// </summary>
    public int Start(Clip clip) => !clip.IsVisual ? clip.At : Items.TakeWhile(c => !ReferenceEquals(c, clip)).Where(c => c.IsVisual).Sum(c => c.Length);
    public VideoProject Copy() => new() { Width = Width, Height = Height, Items = Items.Select(c => c.Copy()).ToList() };
    /// <summary>
    /// The clip is placed before the first other visual clip whose midpoint lies after
    /// insertionFrame. Starts are measured while the clip is still in the list. With A=90, B=60 and
    /// C=60, moving A to 130 skips B (midpoint 120) and lands before C (midpoint 180), giving B, A,
    /// C.
    /// </summary>
    public void MoveVisual(Clip clip, int insertionFrame) {
        var before = Items.Where(c => c.IsVisual && !ReferenceEquals(c, clip))
            .FirstOrDefault(c => insertionFrame < Start(c) + c.Length / 2.0);
        Items.Remove(clip);
        // IndexOf runs after the removal, so the index matches the shortened list.
        Items.Insert(before is null ? Items.Count : Items.IndexOf(before), clip);
    }
    /// <summary>
    /// Returns null when the frame is on or outside the clip's edges. Otherwise the right half is
    /// inserted directly after the clip. For a clip starting at 100 with length 90, splitting at
    /// 130 gives lengths 30 and 60, and the right half's In moves forward by 30.
    /// </summary>
    public Clip Split(Clip clip, int frame) {
        int offset = frame - Start(clip);
        if (offset <= 0 || offset >= clip.Length) return null;
        // Fixing the span to the full length before cutting lets both halves share one motion
        // curve, with the right half offset into it.
        if (clip.HasMotion && clip.MotionSpan == 0) clip.MotionSpan = clip.Length;
        var right = clip.Copy(); right.Id = Guid.NewGuid(); right.Length -= offset; clip.Length = offset;
        if (clip.HasMotion) right.MotionOffset += offset;
        // Keep the later source edit/media frame attached to the later half.
        if (right.IsTimedSource) right.In += offset;
        if (!right.IsVisual) right.At = frame;
        // Fades at the cut are cleared so the two halves join without a dip.
        clip.FadeOut = right.FadeIn = 0; Items.Insert(Items.IndexOf(clip) + 1, right); return right;
    }
    public void Validate() {
        // (Width | Height) is odd if either value is odd, so both dimensions must be even.
        if (Version != 1 || Width < 64 || Width > 4096 || Height < 64 || Height > 4096 || (Width | Height) % 2 != 0 || Items is null) throw new InvalidDataException("Unsupported video project format.");
        var ids = new HashSet<Guid>();
        foreach (var c in Items) {
            // At > MaxFrames - Length tests At + Length without int overflow, and In + Length is
            // widened to long for the same reason. Title style checks apply only to Title clips.
            if (c is null || !ids.Add(c.Id) || !Enum.IsDefined(c.Kind) || !Enum.IsDefined(c.Position) || c.Name is null || c.Length < 1 || c.Length > MaxFrames || c.At < 0 || c.At > MaxFrames - c.Length || c.In < 0 || c.Volume < 0 || c.Volume > 200 || c.FadeIn < 0 || c.FadeOut < 0 || c.Kind == ClipKind.Title && (string.IsNullOrWhiteSpace(c.TitleFont) || c.TitleSize < 0 || c.TitleSize > 2000 || c.Shadow is { Valid: false } || !float.IsFinite(c.TitleOutline) || c.TitleOutline < 0 || c.TitleOutline > 1000 || !HeadlineStyle.IsColor(c.TitleStroke) || !HeadlineStyle.IsColor(c.TitleColor)) || !Enum.IsDefined(c.Motion) || c.Strength is < 1 or > 100 || c.EntranceFrames is < 1 or > 300 || c.MotionOffset is < 0 or > MaxFrames || c.MotionSpan is < 0 or > MaxFrames || c.IsTimedSource && (c.In + (long)c.Length > c.SourceFrames || c.SourceFrames > MaxFrames) || (c.Kind == ClipKind.Video && c.VideoStream < 0 || c.Kind == ClipKind.Music && c.AudioStream < 0)) throw new InvalidDataException("A clip has invalid media or timing.");
            // A media name must be a bare file name made of a 32-hex-digit GUID plus an allowed
            // extension, so it cannot carry directory parts.
            if (c.Kind != ClipKind.Title && (string.IsNullOrEmpty(c.File) || Path.GetFileName(c.File) != c.File || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(c.File), "N", out _) || Path.GetExtension(c.File).ToLowerInvariant() is not ".mp4" and not ".mp3" and not ".jpg" and not ".bmp" and not ".png" and not ".jpeg" and not ".sgslide")) throw new InvalidDataException("Invalid embedded media name.");
        }
        if (End > MaxFrames) throw new InvalidDataException("The timeline exceeds 24 hours.");
    }
}
internal sealed class VideoWorkspace : IDisposable {
    const string Marker = "studio-workspace.lock";
    /// <summary>
    /// The marker stream stays open for the workspace's lifetime to show that the folder is in use.
    /// </summary>
    private readonly FileStream lease; public string Folder { get; }
    public VideoWorkspace() {
        Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SOLVERO-Clip-" + Guid.NewGuid().ToString("N"))).FullName;
        lease = ExclusiveFile.Open(PathFor(Marker), FileMode.CreateNew, FileAccess.ReadWrite);
    }
    internal static void CleanAbandoned(string tempRoot) {
        try { foreach (string d in Directory.EnumerateDirectories(tempRoot, "SOLVERO-Clip-*")) {
            // Folders whose suffix is not an N-format GUID are left alone.
            if (!Guid.TryParseExact(Path.GetFileName(d)["SOLVERO-Clip-".Length..], "N", out _)) continue;
            try {
                // Reparse points are skipped so the recursive delete does not follow a link.
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                // The marker is opened and closed at once. If that throws, including when the
                // marker is missing, the catch below keeps the folder.
                using (ExclusiveFile.Open(Path.Combine(d, Marker), FileMode.Open, FileAccess.Read)) { }
                Directory.Delete(d, true);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        } } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    public string PathFor(string file) => Path.Combine(Folder, file);
    public void Save(string path, VideoProject project, CancellationToken token = default) => SaveFrom(path, project, file => File.OpenRead(PathFor(file)), token);
    /// <summary>
    /// The project is validated before anything is written. The archive is built at the temporary
    /// path given by ProjectFile.Atomic, with media stored uncompressed under media/.
    /// </summary>
    internal static void SaveFrom(string path, VideoProject project, Func<string, Stream> open, CancellationToken token) {
        project.Validate();
        ProjectFile.Atomic(path, tmp => { using var a = ZipFile.Open(tmp, ZipArchiveMode.Create);
            using (var j = a.CreateEntry("timeline.json").Open()) JsonSerializer.Serialize(j, project);
            foreach (var file in MediaFiles(project)) { using var input = open(file); using var e = a.CreateEntry("media/" + file, CompressionLevel.NoCompression).Open();
                input.CopyToAsync(e, token).GetAwaiter().GetResult(); }
            token.ThrowIfCancellationRequested(); });
    }
    /// <summary>
    /// Distinct stores a file shared by several clips only once.
    /// </summary>
    internal static IEnumerable<string> MediaFiles(VideoProject p) => p.Items.Where(c => c.Kind != ClipKind.Title).Select(c => c.File).Distinct();
    /// <summary>
    /// Validation runs before extraction so only checked names reach PathFor. FileMode.CreateNew
    /// throws if a media file already exists in the workspace.
    /// </summary>
    public VideoProject Open(string path, CancellationToken token = default) { using var a = ZipFile.OpenRead(path); using var j = (a.GetEntry("timeline.json") ?? throw new InvalidDataException("Missing timeline.")).Open();
        var p = JsonSerializer.Deserialize<VideoProject>(j) ?? throw new InvalidDataException("Empty timeline.");
        p.Validate();
        foreach (var file in MediaFiles(p)) { using var input = (a.GetEntry("media/" + file) ?? throw new InvalidDataException("Missing project media.")).Open(); using var o = new FileStream(PathFor(file), FileMode.CreateNew); input.CopyToAsync(o, token).GetAwaiter().GetResult(); }
        return p; }
    /// <summary>
    /// The lease is released first because the marker it holds sits inside the folder being
    /// deleted.
    /// </summary>
    public void Dispose() { lease.Dispose(); try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
