using System.Text.Json;

namespace SlideStudio;

/// <summary>
/// The folders linked into the media library, stored per user, and the media found under them.
/// </summary>
internal static class MediaLibrary
{
    /// <summary>
    /// Folder and file paths compare as Windows compares them, ignoring case.
    /// </summary>
    internal static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

    internal static readonly string Settings = Path.Combine(
        Path.GetDirectoryName(TemplateLibrary.Root)!, "media-folders.json");

    private static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp"];
    private static readonly string[] SlideOnly = [".gif", ".tif", ".tiff"];

    /// <summary>
    /// A missing or damaged settings file gives no folders rather than an error.
    /// </summary>
    internal static string[] Roots(string settings)
    {
        try
        {
            return File.Exists(settings)
                ? (JsonSerializer.Deserialize<string[]>(File.ReadAllText(settings)) ?? [])
                    .Where(folder => !string.IsNullOrWhiteSpace(folder)).ToArray()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// A folder listed twice, or lying inside another listed folder, is stored once as the outer
    /// one.
    /// </summary>
    internal static void SaveRoots(string settings, IEnumerable<string> folders)
    {
        var full = folders.Select(folder => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)))
            .Distinct(Paths).ToList();
        var kept = full.Where(folder => !full.Any(other => !Paths.Equals(other, folder) && Within(folder, other))).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        ProjectFile.Atomic(settings, temp => File.WriteAllText(temp, JsonSerializer.Serialize(kept)));
    }

    internal static bool Within(string path, string folder)
    {
        var inner = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var outer = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        return Paths.Equals(inner, outer) ||
            inner.StartsWith(outer + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Videos (MP4) and pictures under every root, sorted by root then relative path; GIF and TIFF
    /// count only for slides. Folders that cannot be read are passed over.
    /// </summary>
    internal static List<LibraryItem> Scan(IEnumerable<string> roots, CancellationToken token, bool slides)
    {
        var found = new List<LibraryItem>();
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            var folders = new Stack<string>([root]);
            var items = new List<LibraryItem>();
            while (folders.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var folder = folders.Pop();
                try
                {
                    foreach (var child in Directory.GetDirectories(folder)) folders.Push(child);
                    foreach (var file in Directory.GetFiles(folder))
                    {
                        var extension = Path.GetExtension(file).ToLowerInvariant();
                        bool video = extension == ".mp4";
                        if (!video && !Pictures.Contains(extension) && !(slides && SlideOnly.Contains(extension))) continue;
                        var relative = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        items.Add(new LibraryItem(file, root, relative, video));
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            found.AddRange(items.OrderBy(item => item.Relative, Paths));
        }
        return found;
    }

    /// <summary>
    /// The picture, or a video's first frame taken with the program's ffmpeg, fitted into a 144×90
    /// tile.
    /// </summary>
    internal static Bitmap Thumbnail(LibraryItem item, CancellationToken token)
    {
        var frame = item.Video ? Path.Combine(Path.GetTempPath(), "SOLVERO-thumbnail-" + Guid.NewGuid().ToString("N") + ".png") : null;
        try
        {
            if (frame != null)
            {
                VideoRenderer.Tool("ffmpeg", ["-v", "error", "-nostdin", "-y", "-i", item.Path, "-frames:v", "1",
                    "-vf", "scale=288:180:force_original_aspect_ratio=decrease", frame], token).GetAwaiter().GetResult();
            }
            using var stream = File.OpenRead(frame ?? item.Path);
            using var source = Image.FromStream(stream);
            var tile = new Bitmap(144, 90);
            using (var g = Graphics.FromImage(tile))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, Painter.Fit(source.Width, source.Height, new RectangleF(0, 0, 144, 90)));
            }
            return tile;
        }
        finally
        {
            if (frame != null && File.Exists(frame)) File.Delete(frame);
        }
    }
}
