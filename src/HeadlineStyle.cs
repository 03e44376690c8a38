/*
 * Draws a soft drop shadow behind a text outline path. DrawShadow paints the path, widened by any
 * outline, in white into an offscreen ARGB bitmap, shrinking it when the shape is large or the
 * blur is wide. TintMask then blurs that bitmap's alpha in place and recolours it to the shadow
 * colour. DrawShadow finally stretches the bitmap back to full size at the shadow's offset.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SlideStudio;

sealed partial record HeadlineStyle
{
    internal static void DrawShadow(Graphics g, GraphicsPath path, TextShadow? shadow,
        float alpha, float outline)
    {
        // Nothing is drawn for a missing or fully transparent shadow, or for an empty path.
        if (shadow == null || shadow.Opacity == 0 || path.PointCount == 0) return;
        var bounds = path.GetBounds();
        // The margin leaves room for blur spread and for the outline stroke, so the blurred edge
        // is not clipped by the mask.
        bounds.Inflate(shadow.Blur + outline + 2, shadow.Blur + outline + 2);
        // The scale caps the mask's longer side at 2048 pixels and keeps the scaled blur radius
        // near 3 pixels. For example, a Blur of 30 gives a scale of 0.1 and a radius of 3 in
        // TintMask.
        float scale = Math.Min(1f, Math.Min(2048f / Math.Max(bounds.Width, bounds.Height),
            3f / Math.Max(1, shadow.Blur)));
        using var mask = new Bitmap(Math.Max(1, (int)Math.Ceiling(bounds.Width * scale)),
            Math.Max(1, (int)Math.Ceiling(bounds.Height * scale)),
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var brush = new SolidBrush(Color.White))
        using (var shape = Graphics.FromImage(mask))
        {
            shape.SmoothingMode = SmoothingMode.AntiAlias;
            shape.ScaleTransform(scale, scale);
            shape.TranslateTransform(-bounds.X, -bounds.Y);
            // The pen is centred on the path, so a width of twice the outline reaches exactly the
            // outline's distance outside the glyphs.
            if (outline > 0)
                using (var pen = new Pen(brush, outline * 2) { LineJoin = LineJoin.Round })
                    shape.DrawPath(pen, path);
            shape.FillPath(brush, path);
        }
        TintMask(mask, Math.Max(0, (int)Math.Round(shadow.Blur * scale)), Painter.ColorOf(shadow.Color),
            shadow.Opacity * alpha / 100);
        g.DrawImage(mask, new RectangleF(bounds.X + shadow.X, bounds.Y + shadow.Y,
                mask.Width / scale, mask.Height / scale),
            new RectangleF(0, 0, mask.Width, mask.Height), GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Applies a separable box blur to the alpha channel using running sums, then writes every
    /// pixel as the tint colour with the blurred alpha times opacity.
    /// </summary>
    static unsafe void TintMask(Bitmap mask, int radius, Color color, float opacity)
    {
        // The sum is always divided by the full window, even where it overhangs the edge. With
        // radius 1 the window is 3, so an opaque pixel beside a transparent border blurs to 2/3 of
        // 255, or 170.
        int width = mask.Width, height = mask.Height, window = radius * 2 + 1;
        var data = mask.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var blurred = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                var row = (uint*)((byte*)data.Scan0 + y * data.Stride);
                int sum = 0;
                for (int x = -radius; x < width; x++)
                {
                    // Each step adds the pixel entering the window on the right and drops the one
                    // leaving on the left.
                    if (x + radius < width) sum += (int)(row[x + radius] >> 24);
                    if (x - radius - 1 >= 0) sum -= (int)(row[x - radius - 1] >> 24);
                    if (x >= 0) blurred[y * width + x] = (byte)(sum / window);
                }
            }
            // Only the RGB bits of the colour are kept, because alpha comes from the blur.
            uint tint = (uint)(color.ToArgb() & 0xFFFFFF);
            for (int x = 0; x < width; x++)
            {
                int sum = 0;
                for (int y = -radius; y < height; y++)
                {
                    if (y + radius < height) sum += blurred[(y + radius) * width + x];
                    if (y - radius - 1 >= 0) sum -= blurred[(y - radius - 1) * width + x];
                    if (y >= 0) ((uint*)((byte*)data.Scan0 + y * data.Stride))[x] =
                        tint | (uint)Math.Round(sum * opacity / window) << 24;
                }
            }
        }
        finally { mask.UnlockBits(data); }
    }
}
