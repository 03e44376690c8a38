/*
 * Defines the saved design model, with scenes of layers and their decoded artwork, and the zip
 * project format that stores it. Artwork bytes are keyed by their SHA-256 hex in Assets, and image
 * layers refer to them by that key. Save writes scene.json, an optional preview and one art entry
 * per distinct key into a temporary file, then moves it over the target. Open checks every scene
 * and layer field against fixed limits, then reads each referenced art entry and re-hashes it to
 * confirm the key. The caller owns and must dispose the Assets that Open returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace SlideStudio;

public sealed class Layer
{
    /// <summary>
    /// Each new layer gets a fresh 32-character hex id, and Open rejects projects where two layers
    /// share one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public LayerKind Kind { get; set; }
    public string Name { get; set; } = "Text";
    public string Text { get; set; } = "Your text";
    public string Font { get; set; } = "Segoe UI";
    public float Size { get; set; } = 60;
    public bool Bold { get; set; } = true;
    public float CropZoom { get; set; } = 1;
    public float CropX { get; set; } = .5f;
    public float CropY { get; set; } = .5f;
    public string Fill { get; set; } = "#FFFFFF";
    public string Stroke { get; set; } = "#142235";
    public float X { get; set; } = 80;
    public float Y { get; set; } = 120;
    public float W { get; set; } = 950;
    public float H { get; set; } = 140;
    public float Seconds { get; set; } = .65f;
    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    public float Outline { get; set; }
    public TextShadow? Shadow { get; set; }
    public float Start { get; set; }
    public bool Locked { get; set; }
    public bool PictureFrame { get; set; }
    public Entrance Effect { get; set; }
    public MotionKind Motion { get; set; }
    public Align Align { get; set; }
    public string Asset { get; set; } = "";
    public int Strength { get; set; } = 50;
    /// <summary>
    /// A shallow clone: every property value is copied as it stands, including the Id, so a copy
    /// keeps its source's identity.
    /// </summary>
    public Layer Copy() => (Layer)MemberwiseClone();
}

public sealed class Scene
{
    public string Title { get; set; } = "Untitled design";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 768;
    public int Duration { get; set; } = 10;
    public string Background { get; set; } = "#032341";
    public string? BackgroundLayerId { get; set; }
    public List<Layer> Layers { get; set; } = [];
    /// <summary>
    /// Layers are copied one by one, so editing a copy's layer list or its layers leaves the
    /// original scene untouched.
    /// </summary>
    public Scene Copy() { var copy = (Scene)MemberwiseClone(); copy.Layers = Layers.Select(l => l.Copy()).ToList(); return copy; }
    public int Version { get; set; } = 1;
}

public sealed class Artwork : IDisposable
{
    readonly MemoryStream stream; readonly int[] ends; int active; public byte[] Data { get; }
    public Image Image { get; }
    public Artwork(byte[] data)
    {
        // The stream stays open for the Artwork's lifetime because an image created from a stream
        // needs that stream while it is in use.
        Data = data; stream = new MemoryStream(data, false); Image = Image.FromStream(stream, true, true);
        // The pixel count is computed in long before it is compared; an oversized image frees its
        // image and stream before the throw.
        if ((long)Image.Width * Image.Height > 64000000) { Dispose(); throw new InvalidDataException("Choose an image under 64 megapixels."); }
        if (!Image.FrameDimensionsList.Contains(FrameDimension.Time.Guid)) { ends = []; return; }
        // When property 0x5100 is present, its bytes are read as one 32-bit centisecond delay per
        // frame. Missing entries default to 10, and each delay is clamped to 1..60000. ends holds
        // the running totals, so delays 10, 20 and 30 give [10, 30, 60].
        var count = Image.GetFrameCount(FrameDimension.Time); var timing = Image.PropertyIdList.Contains(0x5100) ? Image.GetPropertyItem(0x5100)?.Value : null; ends = new int[count]; var total = 0;
        for (var i = 0; i < count; i++) { var centiseconds = timing != null && timing.Length >= (i + 1) * 4 ? BitConverter.ToInt32(timing, i * 4) : 10; total += Math.Clamp(centiseconds, 1, 60000); ends[i] = total; }
    }
    public Image At(double seconds)
    {
        if (ends.Length > 1)
        {
            // The time wraps around the total loop length, and the search for frame+1 picks the
            // first frame whose end is past it. With ends [10, 30, 60], 0.29 s searches for 30 and
            // finds frame 1, while 0.45 s gives 45, searches for 46 and gets insertion point 2.
            var centiseconds = (int)Math.Floor(Math.Max(0, seconds) * 100); var frame = centiseconds % ends[^1]; var wanted = Array.BinarySearch(ends, frame + 1); if (wanted < 0) wanted = ~wanted;
            // The active frame is changed only when it differs, since the caller receives the same
            // Image object every time.
            if (active != wanted) { Image.SelectActiveFrame(FrameDimension.Time, wanted); active = wanted; }
        }
        return Image;
    }
    public void Dispose() { Image.Dispose(); stream.Dispose(); }
}

public sealed class Assets : IDisposable
{
    readonly Dictionary<string, Artwork> items = [];
    public Artwork this[string key] => items[key];
    public string Add(byte[] bytes)
    {
        // The key is the 64-character hex SHA-256 of the bytes, so identical artwork is decoded
        // once and stored under one key.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        if (!items.ContainsKey(key)) items[key] = new Artwork(bytes);
        return key;
    }
    public void Dispose() { foreach (var art in items.Values) art.Dispose(); items.Clear(); }
}

public static class ProjectFile
{
    public static void Atomic(string path, Action<string> write)
    {
        // The temporary file sits beside the target, and the finally removes it when write or the
        // move throws.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { write(temporary); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static void Save(string path, Scene s, Assets assets)
    {
        Atomic(path, tmp =>
        {
        using var archive = System.IO.Compression.ZipFile.Open(tmp, ZipArchiveMode.Create);
        using (var entry = archive.CreateEntry("scene.json").Open()) JsonSerializer.Serialize(entry, s);
        // The preview entry is written only when the target path has the .sgtemplate extension.
        if (Path.GetExtension(path).Equals(".sgtemplate", StringComparison.OrdinalIgnoreCase))
        {
            using var preview = Painter.Thumbnail(s, assets);
            using var entry = archive.CreateEntry("preview.png", CompressionLevel.NoCompression).Open();
            preview.Save(entry, ImageFormat.Png);
        }
        // Distinct keys mean artwork shared by several image layers is stored once; an unknown key
        // makes the indexer throw and aborts the save.
        foreach (var asset in s.Layers.Where(l => l.Kind == LayerKind.Image).Select(l => l.Asset).Distinct())
        {
            using var entry = archive.CreateEntry("art/" + asset, CompressionLevel.NoCompression).Open(); entry.Write(assets[asset].Data);
        }
        });
    }

    public static (Scene Scene, Assets Assets) Open(string path)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(path);
        using var sceneEntry = (archive.GetEntry("scene.json") ?? throw new InvalidDataException("Missing scene.")).Open();
        var s = JsonSerializer.Deserialize<Scene>(sceneEntry) ?? throw new InvalidDataException("Empty project.");
        // Accepted scenes are version 1, with even width and height between 64 and 4096 and a
        // duration of 1 to 60.
        if (s.Version != 1 || s.Width is < 64 or > 4096 || s.Height is < 64 or > 4096 || s.Width % 2 != 0 || s.Height % 2 != 0 ||
            s.Duration is < 1 or > 60 || s.Layers == null)
            throw new InvalidDataException("Unsupported project size, timing, or version.");
        if (string.IsNullOrWhiteSpace(s.Background) || s.Title == null || s.Layers.Count > 10000) throw new InvalidDataException("Invalid scene settings.");
        // The returned color is discarded, so the call runs only for its effect on the background
        // string.
        Painter.ColorOf(s.Background);
        var ids = new HashSet<string>();
        foreach (var layer in s.Layers)
        {
            // A layer is rejected if its id is missing or repeated, a number is out of range or
            // not finite, an enum value is undefined, or an image layer's asset is not a
            // 64-character key.
            if (layer == null || string.IsNullOrEmpty(layer.Id) || !ids.Add(layer.Id) || layer.Name == null || layer.Text == null ||
                string.IsNullOrWhiteSpace(layer.Font) || layer.Strength is < 1 or > 100 || layer.Shadow?.Valid == false ||
                !Enum.IsDefined(layer.Kind) || !Enum.IsDefined(layer.Effect) || !Enum.IsDefined(layer.Align) || !Enum.IsDefined(layer.Motion) ||
                !float.IsFinite(layer.X) || !float.IsFinite(layer.Y) || !float.IsFinite(layer.W) || !float.IsFinite(layer.H) ||
                layer.CropZoom is < 1 or > 5 || layer.CropX is < 0 or > 1 || layer.CropY is < 0 or > 1 ||
                layer.W <= 0 || layer.H <= 0 || layer.Size <= 0 || layer.Size > 2000 ||
                layer.Outline is < 0 or > 1000 || layer.Start is < 0 or > 60 ||
                layer.Seconds <= 0 || layer.Seconds > 60 ||
                string.IsNullOrWhiteSpace(layer.Fill) || string.IsNullOrWhiteSpace(layer.Stroke) ||
                layer.Kind == LayerKind.Image && (layer.Asset == null || layer.Asset.Length != 64)) throw new InvalidDataException("The project contains an invalid layer.");
            Painter.ColorOf(layer.Fill); Painter.ColorOf(layer.Stroke);
        }
        var assets = new Assets();
        try
        {
            foreach (var key in s.Layers.Where(l => l.Kind == LayerKind.Image).Select(l => l.Asset).Distinct())
            {
                var entry = archive.GetEntry("art/" + key) ?? throw new InvalidDataException("Missing artwork.");
                // Entries whose stated length exceeds 268435456 bytes (256 MiB) are refused before
                // they are read.
                if (entry.Length > 268435456L) throw new InvalidDataException("Artwork is too large.");
                using var raw = entry.Open();
                using var bytes = new MemoryStream();
                raw.CopyTo(bytes);
                // Re-hashing the bytes must reproduce the key named in the scene, so an altered
                // entry fails here.
                if (assets.Add(bytes.ToArray()) != key) throw new InvalidDataException("Artwork is damaged.");
            }
            return (s, assets);
        }
        catch { assets.Dispose(); throw; }
    }
}
