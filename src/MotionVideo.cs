/*
 * Renders one clip (a slide, a still picture, a logo, a title, or a stretch of video) into a 30
 * fps file by drawing each frame with GDI+ and writing raw BGRA bytes to an ffmpeg encoder's
 * stdin. For video clips, a second ffmpeg process decodes the source, and its stdout supplies each
 * frame. CacheName hashes every setting that affects the pixels, and TrimCache removes cache files
 * that the project's motion and slide clips no longer name. Prepare owns both processes: it starts
 * them, kills them on cancellation or on exit, waits for them and disposes them.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace SlideStudio;

// One intro/outro/headline clip is composited and piped through ffmpeg once,
// into an already-finished video. Cache names change with every visible input,
// and cached files that no clip of the project still needs are deleted.
internal static class MotionVideo {
    /// <summary>
    /// Serialising all pixel-relevant settings into one hash means any change yields a new name, so
    /// an outdated file is not picked up. Title text joins the hash only for title clips, so
    /// renaming any other clip keeps its cache name.
    /// </summary>
    internal static string CacheName(VideoProject p, Clip c) {
        byte[] hash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
            p.Width, p.Height, c.Kind, c.File, c.VideoStream, c.In, c.Length, c.Position,
            c.Motion, c.FillFrame, c.TitleFont, c.TitleColor, c.TitleSize, c.TitleBold,
            c.TitleStroke, c.TitleOutline, c.Shadow, c.Strength, c.WhipSlide,
            c.EntranceFrames, c.MotionOffset, c.MotionSpan,
            Text = c.Kind == ClipKind.Title ? c.Name : "" }));
        // The extension follows the same IsVisual choice Prepare makes for its container: mkv for
        // lossless RGB H.264, mov for QuickTime Animation with alpha.
        return "motion-cache-" + Convert.ToHexString(hash) + (c.IsVisual ? ".mkv" : ".mov");
    }

    internal static void TrimCache(VideoWorkspace ws, VideoProject p) {
        if (!Directory.Exists(ws.Folder)) return;
        // Only clips with motion and slide clips count as needed, so cache files of removed or
        // changed clips fall outside this set and are deleted.
        HashSet<string> keep = p.Items
            .Where(c => c.HasMotion || c.Kind == ClipKind.Slide)
            .Select(c => CacheName(p, c))
            .ToHashSet();
        foreach (string path in Directory.EnumerateFiles(ws.Folder, "motion-cache-*"))
            if (!keep.Contains(Path.GetFileName(path))) {
                try { File.Delete(path); } catch (IOException) { } // Locked by a running preview.
            }
    }

    // Renders the clip frame by frame and encodes it into the job folder.
    internal static string Prepare(
        VideoProject p, Clip c, string path, Rectangle titleBounds, string job, int index, Action<int> advanced, CancellationToken token) {
        int w = p.Width, h = p.Height;
        // The index keeps clips rendered into the same job folder from overwriting each other.
        string output = Path.Combine(job, $"motion-{index}.{(c.IsVisual ? "mkv" : "mov")}");
        (Scene? scene, Assets? assets) = c.Kind == ClipKind.Slide ? ProjectFile.Open(path) : default;
        // Assets opened for a slide clip are released by the outermost finally, even when
        // rendering throws.
        try {
            using Bitmap? source = c.Kind is ClipKind.Slide or ClipKind.Video ? null : new Bitmap(path);
            var frame = new RectangleF(0, 0, w, h);
            // Title clips draw only the titleBounds region, and the same rectangle is later used
            // as the source crop, so the text lands where it was laid out.
            if (c.Kind == ClipKind.Title) frame = titleBounds;
            // A logo is fitted into a third of the output size and centred horizontally. For
            // example, a square logo on 1920×1080 becomes 360×360 at x 780, and Top puts it at y
            // 75.6.
            if (c.Kind == ClipKind.Logo) {
                var size = Painter.Fit(source!.Width, source.Height, new(0, 0, w / 3f, h / 3f));
                float top = c.Position == ClipPosition.Top ? h * .07f
                    : c.Position == ClipPosition.Center ? (h - size.Height) / 2f : h * .93f - size.Height;
                frame = new((w - size.Width) / 2, top, size.Width, size.Height);
            }
            // This bitmap holds the clip's picture before motion. It is at least 1×1 so an empty
            // frame rectangle cannot make GDI+ fail.
            using var bmp = new Bitmap(Math.Max(1, (int)Math.Round(frame.Width)), Math.Max(1, (int)Math.Round(frame.Height)), PixelFormat.Format32bppPArgb);
            if (source is not null) using (var g = Graphics.FromImage(bmp)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                var area = new RectangleF(0, 0, bmp.Width, bmp.Height);
                // Visual clips are letterboxed on black; other kinds keep transparency around the
                // stretched source.
                if (c.IsVisual) { g.Clear(Color.Black); area = Painter.Fit(source.Width, source.Height, area); }
                var src = c.Kind == ClipKind.Title ? titleBounds : new Rectangle(0, 0, source.Width, source.Height);
                g.DrawImage(source, area, src, GraphicsUnit.Pixel);
            }
            // The decoder seeks to the clip's In point, limits output to its Length, and picks the
            // chosen stream. It resets timestamps, resamples to 30 fps, and scales with
            // FrameFilter to exactly w×h BGRA, so each frame matches the pixels buffer.
            var decoder = c.Kind == ClipKind.Video ? ProcessFor(false, new[] {
                "-threads", "2", "-ss", Sec(c.In), "-t", Sec(c.Length), "-i", path,
                "-map", $"0:{c.VideoStream}", "-an", "-vf", $"setpts=PTS-STARTPTS,fps=30,{VideoRenderer.FrameFilter(w, h, c.FillFrame)}",
                "-threads", "1",
                "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1" }) : null;
            var outputArguments = new List<string> {
                "-f", "rawvideo", "-pixel_format", "bgra", "-video_size", $"{w}x{h}",
                "-framerate", "30", "-i", "pipe:0", "-an" };
            outputArguments.AddRange(c.IsVisual
                ? new[] { "-c:v", "libx264rgb", "-crf", "0", "-preset", "ultrafast" }
                : new[] { "-c:v", "qtrle", "-pix_fmt", "argb" });
            outputArguments.AddRange(new[] { "-threads", "2", output });
            var encoder = ProcessFor(true, outputArguments);
            try {
                // Both stderr streams are drained from the start so a full pipe cannot stall
                // ffmpeg while frames are still being exchanged.
                var encoderError = encoder.StandardError.ReadToEndAsync();
                var decoderError = decoder?.StandardError.ReadToEndAsync();
                // Killing the processes on cancellation unblocks any pending pipe read or write;
                // the IOException this causes is turned into OperationCanceledException further
                // down.
                using var stop = token.Register(() => { Kill(encoder); if (decoder is not null) Kill(decoder); });
                using var raster = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
                // The checked product throws on overflow instead of allocating a buffer too small
                // for a frame.
                byte[] pixels = new byte[checked(w * h * 4)];
                bool decoderFinished = false;
                try {
                    // Disposing stdin after the loop signals end of input, which lets the encoder
                    // finish before WaitForExit.
                    using (Stream input = encoder.StandardInput.BaseStream) for (int i = 0; i < c.Length; i++) {
                        token.ThrowIfCancellationRequested();
                        if (scene is not null) {
                            // The slide is drawn into the frame-sized bitmap at the clip's time.
                            using var g = Graphics.FromImage(bmp);
                            g.Clear(Color.Black);
                            // The slide is drawn at the clip's own time: with Fps 30, In 60 and
                            // frame 15 give 2.5 s.
                            Painter.Draw(g, scene, assets!, Painter.Fit(scene.Width, scene.Height, frame), (c.In + i) / (double)VideoProject.Fps, true);
                        }
                        if (decoder is not null && !decoderFinished) {
                            // A full read replaces the picture. A short read is an error on the
                            // first frame or when it is partial. A clean zero-byte read afterwards
                            // leaves bmp holding the last decoded frame, which is repeated for the
                            // remaining frames.
                            int read = decoder.StandardOutput.BaseStream.ReadAtLeast(pixels, pixels.Length, false);
                            if (read == pixels.Length) Transfer(bmp, pixels, true);
                            else if (i == 0 || read != 0) throw new InvalidDataException("Could not decode a complete video frame.");
                            else decoderFinished = true; // FFmpeg can close before a buffered copy drains.
                        }
                        if (c.HasMotion) {
                            using var g = Graphics.FromImage(raster);
                            g.Clear(c.IsVisual ? Color.Black : Color.Transparent);
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            // The motion span is MotionSpan, or the clip length if that is not
                            // set, with at least 2 frames, minus one frame so the last frame
                            // reaches the end. For example, 90 frames at 30 fps give 89/30 s. A
                            // whip entrance lasts EntranceFrames.
                            MotionPainter.Draw(g, bmp, frame, c.Motion, c.Strength, (c.MotionOffset + i) / (double)VideoProject.Fps,
                                (Math.Max(2, c.MotionSpan > 0 ? c.MotionSpan : c.Length) - 1) / (double)VideoProject.Fps, c.WhipSlide ? c.EntranceFrames / (double)VideoProject.Fps : 0,
                                c.IsVisual, 1f);
                        }
                        Transfer(c.HasMotion ? raster : bmp, pixels, false);
                        Exporter.WriteFrame(input, pixels, encoder, encoderError, token);
                        // Progress is reported every sixth frame and on the last one, as the count
                        // of frames written.
                        if (i % 6 == 0 || i + 1 == c.Length) advanced(i + 1);
                    }
                    encoder.WaitForExit();
                    token.ThrowIfCancellationRequested();
                    if (encoder.ExitCode != 0) throw new IOException("Motion encoder: " + encoderError.GetAwaiter().GetResult());
                    // The decoder is judged only if it has already exited; a decoder that is still
                    // running after the last frame is not treated as a failure.
                    if (decoder is not null && decoder.HasExited && decoder.ExitCode != 0)
                        throw new IOException("Video decoder: " + decoderError!.GetAwaiter().GetResult());
                    return output;
                } catch (IOException) when (token.IsCancellationRequested) {
                    throw new OperationCanceledException(token);
                } finally {
                    // After success both processes have exited and Kill does nothing; on any other
                    // path it stops them first, so the waits below cannot hang.
                    Kill(encoder);
                    if (decoder is not null) Kill(decoder);
                    encoder.WaitForExit();
                    decoder?.WaitForExit();
                }
            } finally { encoder.Dispose(); decoder?.Dispose(); }
        } finally { assets?.Dispose(); }
    }

    /// <summary>
    /// Converts frames to seconds with the invariant culture so ffmpeg always sees a dot: 45 frames
    /// at 30 fps give "1.5".
    /// </summary>
    private static string Sec(int frames) => (frames / (double)VideoProject.Fps).ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A writer process redirects only stdin and a reader only stdout; stderr is always captured.
    /// The leading options silence the banner, log only errors, disable interactive input and
    /// overwrite the output.
    /// </summary>
    private static Process ProcessFor(bool writer, IEnumerable<string> arguments) {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Encoder", "ffmpeg.exe")) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = writer, RedirectStandardOutput = !writer, RedirectStandardError = true,
        };
        foreach (string argument in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-y" }.Concat(arguments))
            info.ArgumentList.Add(argument);
        return Process.Start(info) ?? throw new IOException("Could not start the motion renderer.");
    }

    /// <summary>
    /// InvalidOperationException is ignored because it means there is no process left to kill.
    /// </summary>
    private static void Kill(Process p) { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } }

    /// <summary>
    /// Copies exactly bytes.Length bytes between the array and the locked pixels; 32-bit rows carry
    /// no padding, so a w×h bitmap maps straight onto a w*h*4 buffer.
    /// </summary>
    private static void Transfer(Bitmap bmp, byte[] bytes, bool write) {
        var data = bmp.LockBits(new(0, 0, bmp.Width, bmp.Height), write ? ImageLockMode.WriteOnly : ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try {
            if (write) Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            else Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        } finally { bmp.UnlockBits(data); }
    }
}
