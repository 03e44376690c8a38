/*
 * Helpers for saving layers as a reusable group and placing one into another document. Capture
 * copies the chosen layers into a new scene, and Bind stamps layers with a shared new group id.
 * Instantiate opens a group file, rescales its layers into the destination and binds them as one
 * group. Artwork renders a group and crops it to its visible pixels for previews.
 */
using System.Drawing.Imaging;

namespace SlideStudio;

/// <summary>Shared management for targetable reusable styles and saved compound effects.</summary>
internal static class ReusableGroups
{
    internal static readonly string Root = Path.Combine(Path.GetDirectoryName(TemplateLibrary.Root)!, "My Groups");
    internal static readonly string Starters = Path.Combine(AppContext.BaseDirectory, "Assets", "Groups");

    /// <summary>
    /// An ungrouped layer stands alone. A grouped one brings every layer sharing its id, with the
    /// background left out.
    /// </summary>
    internal static List<Layer> Members(Scene scene, Layer layer)
    {
        return string.IsNullOrEmpty(layer.GroupId)
            ? [layer]
            : scene.Layers.Where(l => l.GroupId == layer.GroupId && l.Id != scene.BackgroundLayerId).ToList();
    }

    internal static RectangleF Bounds(IEnumerable<Layer> layers)
    {
        // Aggregate without a seed throws on an empty sequence, so callers must pass at least one
        // layer.
        return layers.Select(l => new RectangleF(l.X, l.Y, l.W, l.H)).Aggregate(RectangleF.Union);
    }

    internal static Scene Capture(Scene source, IEnumerable<Layer> members, string name)
    {
        var destination = new Scene
        {
            Title = name, Width = source.Width, Height = source.Height, Duration = source.Duration
        };
        var selected = members.ToHashSet();
        // A group never carries its document background back into the library.
        destination.Layers = source.Layers.Where(l => selected.Contains(l) && l.Id != source.BackgroundLayerId).Select(l => l.Copy()).ToList();
        if (destination.Layers.Count == 0)
        {
            throw new InvalidOperationException("Select at least one layer for the group.");
        }
        return destination;
    }

    internal static void Bind(IEnumerable<Layer> members, string name)
    {
        // A fresh id per call, so binding the same layers again splits them from any earlier
        // group.
        var id = Guid.NewGuid().ToString("N");
        foreach (var layer in members)
        {
            layer.GroupId = id;
            layer.GroupName = name;
        }
    }

    internal static List<Layer> Instantiate(string file, Scene destination, Assets assets)
    {
        var (source, media) = ProjectFile.Open(file);
        using (media)
        {
            var incoming = source.Layers.Where(l => l.Id != source.BackgroundLayerId).Select(l => l.Copy()).ToList();
            if (incoming.Count == 0) throw new InvalidDataException("This group has no layers.");
            // Position scales per axis but size scales uniformly, which keeps shapes undistorted.
            // Example: a 1000×1000 source into a 2000×1000 document gives xScale 2, yScale 1 and
            // scale 1. A box at x 100, width 200 has its centre at 200. That maps to 400, so
            // offsetX = 400 − 100 = 300, and the group spans 300 to 500.
            var xScale = destination.Width / (float)source.Width;
            var yScale = destination.Height / (float)source.Height;
            var scale = Math.Min(xScale, yScale);
            var box = Bounds(incoming);
            var offsetX = (box.X + box.Width / 2f) * xScale - box.Width * scale / 2f;
            var offsetY = (box.Y + box.Height / 2f) * yScale - box.Height * scale / 2f;
            foreach (var layer in incoming)
            {
                layer.Id = Guid.NewGuid().ToString("N");
                if (layer.Kind == LayerKind.Image)
                {
                    // The image data for each image layer is copied from the group file into the
                    // destination's assets before the group file is closed.
                    assets.Add(media[layer.Asset].Data);
                }
                layer.X = offsetX + (layer.X - box.X) * scale;
                layer.Y = offsetY + (layer.Y - box.Y) * scale;
                layer.W *= scale; layer.H *= scale;
                // Text size is kept within 1 to 2000 and outlines are capped at 1000, so extreme
                // scaling stays in range.
                layer.Size = Math.Clamp(layer.Size * scale, 1f, 2000f);
                layer.Outline = Math.Min(1000f, layer.Outline * scale);
                layer.Shadow = layer.Shadow?.Scale(scale);
            }
            Bind(incoming, source.Title);
            return incoming;
        }
    }

    internal static Bitmap Artwork(Scene group, Assets assets, double time)
    {
        // The image is drawn at the group's full canvas size in premultiplied ARGB, as
        // VisibleBounds expects. A cropped clone is returned so the full bitmap can be freed.
        using var image = new Bitmap(group.Width, group.Height, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(image))
        {
            Painter.Draw(graphics, group, assets, new Rectangle(0, 0, image.Width, image.Height), time, false);
        }
        var crop = VisibleBounds(image);
        if (crop.IsEmpty)
        {
            throw new InvalidOperationException("The group is invisible at this time. Move the playhead to a visible frame.");
        }
        return image.Clone(crop, image.PixelFormat);
    }

    /// <summary>
    /// A pixel counts as visible when its alpha byte is nonzero. Each row is scanned inward from
    /// both ends. The right-hand loop needs no bound because the left scan already found an opaque
    /// pixel. Example: one opaque pixel at (3, 5) gives a rectangle at 3, 5 of size 1×1.
    /// </summary>
    private static unsafe Rectangle VisibleBounds(Bitmap image)
    {
        var full = new Rectangle(0, 0, image.Width, image.Height);
        var left = image.Width; var right = -1; var top = image.Height; var bottom = -1;
        var data = image.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (var y = 0; y < full.Height; y++)
            {
                var row = (uint*)((byte*)data.Scan0 + y * data.Stride);
                int x = 0, end = full.Width - 1;
                while (x <= end && row[x] >> 24 == 0) x++;
                if (x > end) continue;
                while (row[end] >> 24 == 0) end--;
                left = Math.Min(left, x); right = Math.Max(right, end);
                // Rows are visited top to bottom, so the last visible row seen is the bottom edge.
                top = Math.Min(top, y); bottom = y;
            }
        }
        finally
        {
            image.UnlockBits(data);
        }
        // Right and bottom get one added because FromLTRB treats them as exclusive.
        return right < left ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }
}
