using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SlideStudio;

// Ongoing motion for slide layers and timeline clips: the content, already rasterised opaque, is
// drawn into its bounds at the given time with the motion's offset, turn, size or colour split.
public static class MotionPainter {
    public static string Label(MotionKind motion) => motion switch {
        MotionKind.SlowZoom => "Slow zoom",
        MotionKind.ChromaWaveRipple => "Chroma wave ripple",
        MotionKind.SlowWave => "Slow wave",
        _ => motion.ToString()
    };

    /// <summary>
    /// Strength scales every motion (1–100 %). While elapsed is under entrance the content first
    /// whips in from the left. With fill the content is clipped to bounds and enlarged just enough
    /// that no empty edge shows; alpha is applied here, once.
    /// </summary>
    public static void Draw(Graphics g, Bitmap content, RectangleF bounds, MotionKind motion, int strength,
        double elapsed, double span, double entrance, bool fill, float alpha) {
        float s = Math.Clamp(strength, 1, 100) / 100f, w = bounds.Width, h = bounds.Height;
        double t = Math.Max(0, elapsed);
        float dx = 0, dy = 0, scale = 1, angle = 0;
        Bitmap? split = null;
        switch (motion) {
            case MotionKind.Shake:
                // Two unrelated sines per axis give an irregular jitter of up to 3% of the size.
                float reach = .03f * s * Math.Max(w, h);
                dx = reach * (float)(Math.Sin(t * 31) + Math.Sin(t * 17.3)) / 2;
                dy = reach * (float)(Math.Cos(t * 27.1) + Math.Sin(t * 13.7)) / 2;
                break;
            case MotionKind.SlowZoom:
                // Grows steadily to 130% at full strength by the end of the span.
                scale = 1 + .3f * s * (float)Math.Clamp(t / Math.Max(.05, span), 0, 1);
                break;
            case MotionKind.ChromaWaveRipple:
                split = Ripple(content, t, s, fill);
                break;
            case MotionKind.SlowWave:
                // A 4-second sway of up to 4 degrees with a gentle bob.
                angle = 4 * s * (float)Math.Sin(t * Math.PI / 2);
                dy = .03f * s * h * (float)Math.Sin(t * Math.PI / 2 + 1);
                break;
            case MotionKind.Pulse:
                // Breathes 6% smaller and larger every 1.6 s.
                scale = 1 + .06f * s * (float)Math.Sin(t * 2 * Math.PI / 1.6);
                break;
        }
        if (fill) {
            // A turned or shifted box still covers its frame when scaled by these factors, and it
            // never shrinks below the frame.
            double turn = Math.Abs(angle) * Math.PI / 180;
            float cover = (float)(Math.Cos(turn) + Math.Max(w / h, h / w) * Math.Sin(turn));
            scale = Math.Max(1, scale) * cover * (1 + 2 * Math.Max(Math.Abs(dx) / w, Math.Abs(dy) / h));
        }
        if (t < entrance) {
            // An ease-out from one box width (inside a frame) or from past the left edge.
            float left = (float)Math.Pow(1 - t / entrance, 3);
            dx -= left * (fill ? w : Math.Max(w, bounds.Right));
        }
        var state = g.Save();
        try {
            if (fill) g.IntersectClip(bounds);
            g.TranslateTransform(bounds.X + w / 2 + dx, bounds.Y + h / 2 + dy);
            if (angle != 0) g.RotateTransform(angle);
            g.ScaleTransform(scale, scale);
            var image = split ?? content;
            using var attributes = new ImageAttributes();
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            if (alpha < 1) attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
            Painter.DrawImage(g, image, [new(-w / 2, -h / 2), new(w / 2, -h / 2), new(-w / 2, h / 2)],
                new RectangleF(0, 0, image.Width, image.Height), attributes, alpha);
        } finally {
            g.Restore(state);
            split?.Dispose();
        }
    }

    /// <summary>
    /// Red and blue are sampled left and right of green by a wave that travels down the picture.
    /// With fill the samples stop at the edges; otherwise past the edges is transparent.
    /// </summary>
    static Bitmap Ripple(Bitmap content, double t, float s, bool fill) {
        int w = content.Width, h = content.Height;
        var source = new int[w * h];
        var result = new int[w * h];
        var area = new Rectangle(0, 0, w, h);
        var data = content.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(data.Scan0, source, 0, source.Length); } finally { content.UnlockBits(data); }
        float reach = Math.Max(1, .025f * s * w);
        for (int y = 0; y < h; y++) {
            int shift = (int)Math.Round(reach * Math.Sin(2 * Math.PI * (2.0 * y / h - t / 1.2)));
            for (int x = 0; x < w; x++) {
                int red = Sample(source, w, x - shift, y, fill), green = source[y * w + x], blue = Sample(source, w, x + shift, y, fill);
                int a = Math.Max((int)((uint)red >> 24), Math.Max((int)((uint)green >> 24), (int)((uint)blue >> 24)));
                result[y * w + x] = a << 24 | red & 0xFF0000 | green & 0xFF00 | blue & 0xFF;
            }
        }
        var split = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        data = split.LockBits(area, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(result, 0, data.Scan0, result.Length); } finally { split.UnlockBits(data); }
        return split;
    }

    static int Sample(int[] pixels, int w, int x, int y, bool fill) =>
        x >= 0 && x < w ? pixels[y * w + x] : fill ? pixels[y * w + Math.Clamp(x, 0, w - 1)] : 0;
}
