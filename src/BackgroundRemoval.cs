using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SlideStudio;

// "Remove solid background": the upper-left colour becomes transparent wherever it touches the
// edges, found by a flood from the border; everything else keeps its pixels.
public static class BackgroundRemoval {
    /// <summary>
    /// Returns PNG bytes at the source's own pixel size, whatever its resolution.
    /// </summary>
    public static byte[] Run(Image image) {
        int w = image.Width, h = image.Height;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) {
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // A destination rectangle in pixels keeps the DPI from resizing the drawing.
            g.DrawImage(image, new Rectangle(0, 0, w, h), new Rectangle(0, 0, w, h), GraphicsUnit.Pixel);
        }
        var pixels = new int[w * h];
        var area = new Rectangle(0, 0, w, h);
        var data = bmp.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try {
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            int key = pixels[0];
            var seen = new bool[pixels.Length];
            var pending = new Stack<int>();
            void Visit(int i) { if (!seen[i] && pixels[i] == key) { seen[i] = true; pending.Push(i); } }
            for (int x = 0; x < w; x++) { Visit(x); Visit((h - 1) * w + x); }
            for (int y = 0; y < h; y++) { Visit(y * w); Visit(y * w + w - 1); }
            while (pending.Count > 0) {
                int i = pending.Pop(), x = i % w;
                pixels[i] = 0;
                if (x > 0) Visit(i - 1);
                if (x < w - 1) Visit(i + 1);
                if (i >= w) Visit(i - w);
                if (i < (h - 1) * w) Visit(i + w);
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        } finally { bmp.UnlockBits(data); }
        using var png = new MemoryStream();
        bmp.Save(png, ImageFormat.Png);
        return png.ToArray();
    }
}
