using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SlideStudio;

public static class Exporter
{
    /// <summary>
    /// Rethrows the raw IOException while the encoder is still running after 3 s or exited with 0.
    /// A non-zero exit is wrapped with the encoder's error text.
    /// </summary>
    internal static void WriteFrame(Stream input, byte[] frame, Process encoder,
        Task<string> errors, CancellationToken token)
    {
        try { input.Write(frame); }
        catch (IOException ex)
        {
            // The cancellation registration kills the encoder, so a write broken by a user cancel
            // must report as a cancellation.
            token.ThrowIfCancellationRequested();
            // A non-zero exit while writing is always a genuine encoder error; let
            // its exception through rather than reporting it as our own cancellation.
            // A zero exit means the encoder finished early — e.g. ffmpeg materialises
            // the complete palette before writing the first byte.
            if (!encoder.WaitForExit(3000) || encoder.ExitCode == 0) throw;
            // Cancellation may arrive during the wait.
            token.ThrowIfCancellationRequested();
            var detail = errors.GetAwaiter().GetResult().Trim();
            throw new IOException("Encoder error: " +
                (detail.Length > 0 ? detail : $"FFmpeg exited with code {encoder.ExitCode}."), ex);
        }
    }

    public static void Write(string path, Scene s, Assets a, double time,
        IProgress<int>? progress, CancellationToken token = default)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        ProjectFile.Atomic(path, tmp =>
        {
        if (ext == ".png")
        {
            using var bmp = Painter.Frame(s, a, time);
            bmp.Save(tmp, ImageFormat.Png); // a single frame; nothing left to cancel
            // A cancel requested while saving is still reported.
            token.ThrowIfCancellationRequested();
            return;
        }
        var gif = ext == ".gif";
        // Unknown extensions fail before any encoder is started.
        if (!gif && ext != ".mp4") throw new InvalidDataException("Choose PNG, GIF, or MP4.");
        var fps = gif ? 12 : 30;
        // Duration is in whole seconds. For example, 12 s of MP4 at 30 fps gives 360 frames.
        var frames = s.Duration * fps;
        // The bundled encoder is preferred. Otherwise ffmpeg.exe is looked up on PATH.
        var local = Path.Combine(AppContext.BaseDirectory, "Encoder", "ffmpeg.exe");
        var info = new ProcessStartInfo(File.Exists(local) ? local : "ffmpeg.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardError = true
        };
        // Input is raw BGRA frames on stdin. -video_size must match the bytes written per frame.
        var common = new[] { "-hide_banner", "-loglevel", "error", "-y", "-f", "rawvideo", "-pixel_format", "bgra",
                "-video_size", $"{s.Width}x{s.Height}", "-framerate", fps.ToString(), "-i", "pipe:0", "-an" };
        // A single-core cap stalls GIF encoding: cap threads only where it is fast
        // (the GIF palette path tripled in time at -threads 1).
        var output = gif
            ? new[] { "-filter_complex_threads", "2", "-filter_complex", "split[x][y];[x]palettegen=stats_mode=single[p];[y][p]paletteuse=new=1:dither=bayer:bayer_scale=3", "-loop", "0", "-f", "gif" }
            : new[] { "-c:v", "libx264", "-threads", "4", "-pix_fmt", "yuv420p", "-crf", "18", "-preset", "veryfast", "-movflags", "+faststart", "-f", "mp4" };
        foreach (var arg in common.Concat(output).Append(tmp)) info.ArgumentList.Add(arg);
        using var proc = Process.Start(info) ?? throw new IOException("The local encoder could not start.");
        // Drain stderr from the start so a full error pipe can never block the encoder while
        // frames are written to it.
        var stderr = proc.StandardError.ReadToEndAsync();
        // Cancel the encoder promptly: killing it unblocks any pending pipe write.
        using var registration = token.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        try
        {
            // Disposing this stream closes stdin, which ends the encoder's input. It must close
            // before the WaitForExit below.
            using (var input = proc.StandardInput.BaseStream)
            {
                // One buffer for the whole export rather than one W×H×4 allocation per frame —
                // gigabytes of garbage across the encode otherwise spend seconds in the
                // collector, which is as much of "encoding" time as the encoder itself.
                var frame = new byte[checked(s.Width * s.Height * 4)];
                for (var f = 0; f < frames; f++)
                {
                    token.ThrowIfCancellationRequested();
                    using var bmp = Painter.Frame(s, a, (double)f / fps);
                    // The single copy below relies on the stride being exactly Width×4.
                    var data = bmp.LockBits(new Rectangle(0, 0, s.Width, s.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try { Marshal.Copy(data.Scan0, frame, 0, frame.Length); }
                    finally { bmp.UnlockBits(data); }
                    WriteFrame(input, frame, proc, stderr, token);
                    // With 360 frames, f = 3 gives 1 against 0 for the previous frame, so 1% is
                    // reported. The last frame reports 100.
                    var percent = (f + 1) * 100 / frames;
                    // Progress reports marshal to the UI thread; report only on a whole-percent
                    // change so a 360-frame export sends ~100 messages rather than 360 and a
                    // cancelled export stops posting the instant its task throws.
                    if (percent != f * 100 / frames) progress?.Report(percent);
                }
            }
            // A killed encoder exits non-zero, so check cancellation before treating the exit code
            // as an error.
            proc.WaitForExit(); token.ThrowIfCancellationRequested();
            if (proc.ExitCode != 0) throw new IOException("Encoder error: " + stderr.GetAwaiter().GetResult());
        }
        // If the encoder closes early while we are still feeding it, a plain BCL
        // write throws its own IOException — which would escape the cancellation
        // report below and surface as an export failure the user never asked for.
        catch (IOException) when (token.IsCancellationRequested)
        {
            throw new OperationCanceledException(token);
        }
        finally
        {
            // On any failure, kill and reap the encoder so it never outlives the export.
            if (!proc.HasExited) { proc.Kill(entireProcessTree: true); proc.WaitForExit(); }
        }
        });
    }
}
