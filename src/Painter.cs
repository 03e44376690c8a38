/*
 * Draws a slide scene (its background and time-dependent layers) into any rectangle of a Graphics.
 * Draw maps scene coordinates into that rectangle, then computes each layer's progress, alpha and
 * entrance offset. Plain layers go straight to DrawContent. Layers with motion, or sliding in with
 * a whip, are first rasterised offscreen and then handed to MotionPainter. Frame and Thumbnail
 * wrap Draw for a full-size bitmap or a fixed preview. Fit and Crop compute aspect-preserving
 * rectangles that MotionVideo also uses. DrawImage works around an image placement difference
 * outside Windows.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SlideStudio;

// Rendering for the video editor: clips are drawn over a frame at the clip's own time.
// Images use ImageAttributes with Matrix33 as their alpha.
public static class Painter {
    /// <summary>
    /// ColorOf accepts any HTML colour string; Hex writes only RGB, so alpha is dropped.
    /// </summary>
    public static Color ColorOf(string s) => ColorTranslator.FromHtml(s);
    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Scales w×h to fit inside area and centres it. For example, 1920×1080 into 212×123 uses scale
    /// 0.1104, giving 212×119.25 at y offset 1.875.
    /// </summary>
    public static RectangleF Fit(float w, float h, RectangleF area) {
        float scale = Math.Min(area.Width / w, area.Height / h);
        return new(area.X + (area.Width - w * scale) / 2, area.Y + (area.Height - h * scale) / 2,
            w * scale, h * scale);
    }

    public static Bitmap Frame(Scene s, Assets a, double time) {
        var bmp = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp)) Draw(g, s, a, new(0, 0, s.Width, s.Height), time);
        return bmp;
    }

    public static Bitmap Thumbnail(Scene scene, Assets assets) {
        const int W = 212, H = 123;
        var bmp = new Bitmap(W, H);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Ui.Dark);
        // Drawing at the scene's Duration shows the layout after its entrances have played.
        Draw(g, scene, assets, Fit(scene.Width, scene.Height, new Rectangle(0, 0, W, H)), scene.Duration);
        return bmp;
    }

    // Source rectangle for a zoomed, panned fill of the picture frame.
    public static RectangleF Crop(Image image, Layer layer) {
        // fit is the cover scale times CropZoom. The source is what the layer can show, capped at
        // the image size. CropX and CropY place the leftover slack, from 0 (start) to 1 (end). For
        // example, an 800×800 image in a 400×300 layer at zoom 1 gives an 800×600 source, and
        // CropY 0.5 gives y 100.
        float fit = Math.Max(layer.W / image.Width, layer.H / image.Height) * layer.CropZoom;
        float sourceW = Math.Min(image.Width, layer.W / fit);
        float sourceH = Math.Min(image.Height, layer.H / fit);
        return new((image.Width - sourceW) * layer.CropX, (image.Height - sourceH) * layer.CropY,
            sourceW, sourceH);
    }

    public static void Draw(Graphics g, Scene s, Assets a, RectangleF area, double time, bool paintBackground = true) {
        // Save and Restore leave the caller's clip and transform unchanged after drawing.
        var saved = g.Save();
        try {
            g.SetClip(area);
            g.TranslateTransform(area.X, area.Y);
            g.ScaleTransform(area.Width / s.Width, area.Height / s.Height);
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (paintBackground) using (var b = new SolidBrush(ColorOf(s.Background)))
                g.FillRectangle(b, 0, 0, s.Width, s.Height);

            foreach (var l in s.Layers) {
                if (time < l.Start) continue;
                // The 0.05 s floor keeps zero-length entrances from dividing by zero. eased is a
                // quadratic ease-out, so progress 0.5 gives 0.75.
                float progress = (float)Math.Clamp((time - l.Start) / Math.Max(.05f, l.Seconds), 0, 1);
                float eased = 1 - (1 - progress) * (1 - progress);
                float alpha = l.Effect == Entrance.Fade ? eased : 1;
                if (l.Effect == Entrance.Pulse) {
                    // Pulse repeats each Seconds cycle, dimming over the first 40% and recovering
                    // over the last 40%. Alpha goes from 1 down to 0.32 mid-cycle.
                    double t = ((time - l.Start) / Math.Max(.05f, l.Seconds)) % 1, fadeAt = 0.4;
                    double fade = Math.Min(1, Math.Min(t, 1 - t) / fadeAt);
                    alpha = (float)(1 - 0.68 * fade);
                }
                if (alpha <= 0) continue;
                var r = new RectangleF(l.X, l.Y, l.W, l.H);
                // The fly offsets start at 16% of the scene height below and 18% of the width to
                // the left, and shrink to zero as eased reaches 1.
                if (l.Effect == Entrance.FlyUp) r.Y += (1 - eased) * s.Height * 0.16f;
                if (l.Effect == Entrance.FlyLeft) r.X -= (1 - eased) * s.Width * 0.18f;
                var layerState = g.Save();
                try {
                    // Zoom grows the layer from 65% to 100% about its centre by moving the origin
                    // there.
                    if (l.Effect == Entrance.Zoom) {
                        float scale = 0.65f + 0.35f * eased;
                        g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
                        g.ScaleTransform(scale, scale);
                        r.X = -r.Width / 2;
                        r.Y = -r.Height / 2;
                    }
                    // Wipe reveals the layer from left to right.
                    if (l.Effect == Entrance.Wipe) g.SetClip(new RectangleF(r.X, r.Y, r.Width * eased, r.Height));
                    double elapsed = time - l.Start;
                    bool slidingIn = l.Effect == Entrance.WhipSlide && elapsed < l.Seconds;
                    // The continue still passes through the finally, so the per-layer state is
                    // restored.
                    if (l.Motion == MotionKind.None && !slidingIn) { DrawContent(g, r, l, a, elapsed, alpha); continue; }
                    // The bounds grow to hold a text layer's shadow.
                    var bounds = r;
                    if (l.Kind == LayerKind.Text && l.Shadow is { Opacity: > 0 } shadow) {
                        var box = r;
                        box.Offset(shadow.X, shadow.Y);
                        box.Inflate(shadow.Blur + l.Outline + 2, shadow.Blur + l.Outline + 2);
                        bounds = RectangleF.Union(r, box);
                    }
                    // The layer is rasterised at most at its own size and at most 4096 pixels wide,
                    // then drawn with its motion.
                    float scaleUp = Math.Min(1f, Math.Min(4096 / Math.Max(bounds.Width, bounds.Height),
                        area.Width / s.Width));
                    using var bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(bounds.Width * scaleUp)),
                        Math.Max(1, (int)Math.Ceiling(bounds.Height * scaleUp)));
                    using (var og = Graphics.FromImage(bmp)) {
                        og.SmoothingMode = SmoothingMode.HighQuality;
                        og.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Content is drawn at full opacity here; the layer's alpha is applied
                        // once, by MotionPainter.
                        og.ScaleTransform(bmp.Width / bounds.Width, bmp.Height / bounds.Height);
                        DrawContent(og, new(r.X - bounds.X, r.Y - bounds.Y, r.Width, r.Height), l, a, elapsed, 1);
                    }
                    // Motion runs from the layer's start to the end of the scene; the whip
                    // duration is passed only while the layer is sliding in.
                    MotionPainter.Draw(g, bmp, bounds, l.Motion, l.Strength, elapsed,
                        s.Duration - l.Start, slidingIn ? l.Seconds : 0, l.PictureFrame, alpha);
                } finally { g.Restore(layerState); }
            }
        } finally { g.Restore(saved); }
    }

    /// <summary>
    /// Draws the source rectangle onto the parallelogram of three points. libgdiplus (Mono's GDI+
    /// off Windows) misplaces this DrawImage overload under a scale transform and blends the
    /// picture's edges with transparency whatever the wrap mode, so there the picture is filled in
    /// as a texture that mirrors at its edges, faded by alpha first.
    /// </summary>
    internal static void DrawImage(Graphics g, Image image, PointF[] points, RectangleF source, ImageAttributes attributes, float alpha) {
        if (Compat.Windows) { g.DrawImage(image, points, source, GraphicsUnit.Pixel, attributes); return; }
        Bitmap? faded = null;
        try {
            // Alpha is applied to a copy first, since the texture fill takes no ImageAttributes;
            // the copy then becomes the image and source.
            if (alpha < 1) {
                faded = new Bitmap(Math.Max(1, (int)Math.Ceiling(source.Width)), Math.Max(1, (int)Math.Ceiling(source.Height)), PixelFormat.Format32bppPArgb);
                using (var fg = Graphics.FromImage(faded))
                    fg.DrawImage(image, new Rectangle(0, 0, faded.Width, faded.Height), source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                image = faded; source = new RectangleF(0, 0, faded.Width, faded.Height);
            }
            using var brush = new TextureBrush(image, WrapMode.TileFlipXY, source);
            // The transform maps the source rectangle onto the three points; the fourth corner of
            // the parallelogram is p1 + p2 − p0.
            brush.Transform = new Matrix(new RectangleF(0, 0, source.Width, source.Height), points);
            g.FillPolygon(brush, [points[0], points[1], new(points[1].X + points[2].X - points[0].X, points[1].Y + points[2].Y - points[0].Y), points[2]]);
        } finally { faded?.Dispose(); }
    }

    private static void DrawContent(Graphics g, RectangleF r, Layer l, Assets a, double elapsed, float alpha) {
        if (l.Kind == LayerKind.Image) {
            var img = a[l.Asset].At(elapsed);
            // A picture frame fills r with the cropped region; otherwise the whole image is fitted
            // inside r.
            var bounds = l.PictureFrame ? r : Fit(img.Width, img.Height, r);
            var source = l.PictureFrame ? Crop(img, l) : new RectangleF(0, 0, img.Width, img.Height);
            using var attributes = new ImageAttributes();
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            // Matrix33 scales each pixel's alpha channel.
            if (alpha < 1) attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
            DrawImage(g, img, [new(bounds.Left, bounds.Top), new(bounds.Right, bounds.Top),
                new(bounds.Left, bounds.Bottom)], source, attributes, alpha);
            return;
        }
        // Shapes and text carry their alpha in the brush and pen colours.
        int a8 = (int)Math.Round(alpha * 255);
        using var brush = new SolidBrush(Color.FromArgb(a8, ColorOf(l.Fill)));
        if (l.Kind == LayerKind.Rectangle) { g.FillRectangle(brush, r); return; }
        if (l.Kind == LayerKind.Ellipse) { g.FillEllipse(brush, r); return; }
        using var font = new Font(l.Font, l.Size, l.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var family = font.FontFamily;
        using var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = (StringAlignment)l.Align,
            Trimming = StringTrimming.None };
        using var path = new GraphicsPath();
        // GenericTypographic drops GDI+'s extra padding so the text path sits exactly inside r.
        path.AddString(l.Text, family, (int)font.Style, l.Size, r, format);
        // The shadow is drawn before clipping so it can extend outside the layer box.
        HeadlineStyle.DrawShadow(g, path, l.Shadow, alpha, l.Outline);
        g.SetClip(r, CombineMode.Intersect);
        if (l.Outline > 0) {
            // The stroke is centred on the outline and its inner half is covered by the fill drawn
            // next, so doubling the width leaves Outline pixels visible.
            using var pen = new Pen(Color.FromArgb(a8, ColorOf(l.Stroke)), l.Outline * 2) { LineJoin = LineJoin.Round };
            g.DrawPath(pen, path);
        }
        g.FillPath(brush, path);
    }
}
