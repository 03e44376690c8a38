/*
 * Turns media files into timeline clips and renders a project to MP4 by driving the bundled
 * ffprobe and ffmpeg executables. Import copies a chosen file into the workspace under a fresh
 * name, then reads its streams and duration through Tool. Render rasterises titles into PNGs with
 * TitleImage and prepares or reuses cached motion videos. It then builds one filtergraph script
 * that lays out visual clips end to end, places overlays and delayed audio by frame, and runs
 * ffmpeg while turning its progress lines into a percentage. Tool is the only place a process is
 * started, and the temporary render directory is removed whether the run succeeds or fails.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SlideStudio;

// FFmpeg inter-process boundaries.
internal static class VideoRenderer
{
    /// <summary>
    /// Invariant formatting keeps the decimal point a '.', both in ffmpeg arguments and when
    /// parsing ffprobe output, whatever the user's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Converts a frame count to seconds with up to nine decimals and no trailing zeros, so 45
    /// frames at 30 fps gives "1.5".
    /// </summary>
    static string Seconds(int frames) => (frames / (double)VideoProject.Fps).ToString("0.#########", Inv);

    /// <summary>
    /// Runs a tool from the Encoder folder beside the application, passing each argument separately
    /// so none needs quoting. It returns the collected stdout, which stays empty when a progress
    /// callback takes every line instead.
    /// </summary>
    internal static async Task<string> Tool(string tool, IEnumerable<string> args,
        CancellationToken token = default, Action<string>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Encoder", tool + ".exe"))
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo) ??
            throw new IOException("Could not start " + tool + ".");
        // Cancelling kills the whole process tree, which ends the stdout loop below and lets the
        // method finish.
        using var cancellation = token.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { } // Process already exited.
        });
        // Drain stderr concurrently so ffmpeg can neither block nor deadlock on a full pipe.
        var error = process.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        // Reads stdout line by line so ffmpeg's -progress key=value lines reach the callback while
        // encoding still runs.
        for (string? line; (line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null;)
        {
            if (progress != null) progress(line);
            else output.AppendLine(line);
        }
        await process.WaitForExitAsync().ConfigureAwait(false);
        var text = await error.ConfigureAwait(false);
        // Cancellation is checked before the exit code, so a killed process surfaces as
        // cancellation rather than as a media error.
        token.ThrowIfCancellationRequested();
        // A failure carries ffmpeg's own trimmed stderr, cut to at most 1800 characters, or a
        // generic message when stderr is blank.
        if (process.ExitCode != 0) throw new InvalidDataException(
            string.IsNullOrWhiteSpace(text) ? tool + " could not process this media." :
            text.Trim()[..Math.Min(text.Trim().Length, 1800)]);
        return output.ToString();
    }

    /// <summary>
    /// Only picture files can become logos; every other extension fixes the kind, and `requested`
    /// is ignored for them.
    /// </summary>
    public static async Task<Clip> Import(string path, VideoWorkspace workspace, ClipKind? requested = null,
        CancellationToken token = default)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var kind = extension switch
        {
            ".sgslide" => ClipKind.Slide, ".mp4" => ClipKind.Video, ".mp3" => ClipKind.Music,
            ".png" or ".jpg" or ".bmp" or ".jpeg" => requested == ClipKind.Logo ? ClipKind.Logo : ClipKind.Photo,
            _ => throw new InvalidDataException("Choose a slide design, MP4, MP3, PNG, JPEG, or BMP file."),
        };
        // The stored copy gets a random name with the original extension, so two imports of the
        // same file never collide. Length starts at 150 frames until a real duration is read.
        var clip = new Clip { Kind = kind, Name = Path.GetFileName(path), File = Guid.NewGuid().ToString("N") + extension,
            Length = 150, FillFrame = kind == ClipKind.Video };
        var destination = workspace.PathFor(clip.File);
        // Any failure, cancellation included, deletes the partial copy and rethrows, so the
        // workspace keeps no orphan file.
        try
        {
            // Copy through a private stream handle, never through the user's chosen path again.
            using (var source = File.OpenRead(path))
            {
                // CreateNew refuses to overwrite an existing file.
                using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, true);
                await source.CopyToAsync(target, token).ConfigureAwait(false);
            }
            if (kind == ClipKind.Slide)
            {
                // Slide designs take their title and length from the scene; the asset bundle is
                // only opened to be released again.
                var (scene, assets) = ProjectFile.Open(destination);
                try
                {
                    clip.Name = scene.Title;
                    clip.SourceFrames = clip.Length = scene.Duration * VideoProject.Fps;
                }
                finally { assets?.Dispose(); }
                return clip;
            }
            // ffprobe runs against the workspace copy, not the user's path, and reports every
            // stream and the container format as JSON.
            using var json = JsonDocument.Parse(await Tool("ffprobe",
                ["-v", "error", "-show_streams", "-show_format", "-of", "json", destination], token).ConfigureAwait(false));
            double duration = 0;
            foreach (var item in json.RootElement.GetProperty("streams").EnumerateArray())
            {
                var type = item.GetProperty("codec_type").GetString();
                var index = item.GetProperty("index").GetInt32();
                // Negative stream indexes mean not yet chosen, so the first real video stream
                // wins; streams marked attached_pic, such as embedded cover art, are skipped.
                if (type == "video" && clip.VideoStream < 0 &&
                    item.GetProperty("disposition").GetProperty("attached_pic").GetInt32() == 0)
                {
                    clip.VideoStream = index;
                    if (kind == ClipKind.Video) duration = Duration(item);
                }
                if (type == "audio" && clip.AudioStream < 0)
                {
                    clip.AudioStream = index;
                    if (kind == ClipKind.Music) duration = Duration(item);
                }
            }
            // Music needs an audio stream; every other kind needs a picture stream.
            if (kind == ClipKind.Music ? clip.AudioStream < 0 : clip.VideoStream < 0)
                throw new InvalidDataException("The file has no usable " + (kind == ClipKind.Music ? "audio" : "picture") + " stream.");
            if (clip.IsTimedSource)
            {
                // When the chosen stream gives no duration, the container's duration is used
                // instead. Anything over 86,400 seconds, a day, is rejected.
                if (duration <= 0) duration = Duration(json.RootElement.GetProperty("format"));
                if (!double.IsFinite(duration) || duration <= 0 || duration > 86_400)
                    throw new InvalidDataException("The media duration could not be used.");
                // Rounds to whole frames with a floor of one; 12.52 seconds at 30 fps becomes 376
                // frames.
                clip.SourceFrames = clip.Length = Math.Max(1, (int)Math.Round(duration * VideoProject.Fps));
            }
            return clip;
        }
        catch { File.Delete(destination); throw; }
    }

    /// <summary>
    /// Returns 0 when the element has no duration or it does not parse, which callers treat as
    /// unknown.
    /// </summary>
    static double Duration(JsonElement item)
        => item.TryGetProperty("duration", out var value) &&
            double.TryParse(value.ToString(), NumberStyles.Float, Inv, out var result) ? result : 0;

    /// <summary>
    /// Fill scales up and crops the overflow; fit scales down and pads evenly. Even sizes suit
    /// yuv420p. setsar=1 stands for scale's reset_sar, which the ffmpeg 5 of this machine lacks.
    /// </summary>
    internal static string FrameFilter(int w, int h, bool fill)
        => fill
            ? $"scale={w}:{h}:force_original_aspect_ratio=increase:force_divisible_by=2,setsar=1,crop={w}:{h}"
            : $"scale={w}:{h}:force_original_aspect_ratio=decrease:force_divisible_by=2,setsar=1,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2";

    /// <summary>
    /// Draws the clip's name on a transparent full-frame PNG and returns the pixel rectangle it may
    /// have changed, clipped to the frame.
    /// </summary>
    internal static Rectangle TitleImage(string path, Clip c, int w, int h)
    {
        using var image = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Without a set size the text height follows the frame: 1080 pixels tall gives about
        // 74.5-pixel type.
        var size = c.TitleSize > 0 ? c.TitleSize : h * .069f;
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        using var font = new Font(c.TitleFont, size,
            c.TitleBold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        var textWidth = w * .89f;
        var measured = graphics.MeasureString(c.Name, font, (int)textWidth, format);
        // The layout box is the measured text plus a small margin, capped at 80% of the height.
        var layoutHeight = Math.Min(h * .8f, measured.Height + h * .036f);
        // Top places the box at 7% of the height, Bottom ends it at 93%, and any other position
        // centres it.
        var y = c.Position switch { ClipPosition.Top => h * .07f, ClipPosition.Bottom => h * .93f - layoutHeight, _ => (h - layoutHeight) / 2 };
        // The dark band is the text width plus 5% of the frame, capped at 97%, and centred
        // horizontally.
        var bandWidth = Math.Min(w * .97f, measured.Width + w * .05f);
        using var band = new SolidBrush(Color.FromArgb(192, 14, 22, 24));
        graphics.FillRectangle(band, (w - bandWidth) / 2, y, bandWidth, layoutHeight);
        using var brush = new SolidBrush(Painter.ColorOf(c.TitleColor));
        var layout = new RectangleF((w - textWidth) / 2, y, textWidth, layoutHeight);
        // Record every pixel the text may have touched.
        var rect = new RectangleF((w - bandWidth) / 2 - 2, y - 2, bandWidth + 4, layoutHeight + 4);
        using var shape = new GraphicsPath();
        using var family = font.FontFamily;
        shape.AddString(c.Name, family, (int)font.Style, size, layout, format);
        // Shadow is drawn first, then the outline stroke, then the fill, so the fill stays on top.
        // The pen is twice the outline width because half of a stroke lies inside the glyph edge.
        HeadlineStyle.DrawShadow(graphics, shape, c.Shadow, 1f, c.TitleOutline);
        if (c.TitleOutline > 0)
        {
            using var stroke = new Pen(Painter.ColorOf(c.TitleStroke), 2f * c.TitleOutline)
            { LineJoin = LineJoin.Round };
            graphics.DrawPath(stroke, shape);
        }
        graphics.FillPath(brush, shape);
        var textBounds = shape.GetBounds();
        // Widens the glyph bounds by the outline plus two pixels for antialiasing; the shadow copy
        // is also offset and grown by its blur.
        textBounds.Inflate(c.TitleOutline + 2f, c.TitleOutline + 2f);
        rect = RectangleF.Union(rect, textBounds);
        if (c.Shadow is { Opacity: > 0 } shadow)
        {
            textBounds.Offset(shadow.X, shadow.Y);
            textBounds.Inflate(shadow.Blur + 2, shadow.Blur + 2);
            rect = RectangleF.Union(rect, textBounds);
        }
        image.Save(path, ImageFormat.Png);
        // Rounds outward to whole pixels so a partly covered pixel still counts.
        return Rectangle.Intersect(new Rectangle(0, 0, w, h), Rectangle.FromLTRB(
            (int)Math.Floor(rect.Left), (int)Math.Floor(rect.Top),
            (int)Math.Ceiling(rect.Right), (int)Math.Ceiling(rect.Bottom)));
    }

    /// <summary>
    /// Inputs are added once per item in timeline order, so item i is ffmpeg input i. Prepared
    /// motion files for non-slide clips are appended after all items.
    /// </summary>
    public static async Task Render(VideoProject p, VideoWorkspace ws, string output,
        IProgress<int>? progress = null, CancellationToken token = default)
    {
        p.Validate();
        if (p.End == 0) throw new InvalidDataException("Import media or add a title first.");
        // Each render gets its own directory for title images, generated files and the filter
        // script; the finally block deletes it recursively.
        var job = Directory.CreateDirectory(ws.PathFor("render-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // -progress pipe:1 makes ffmpeg write key=value progress lines to stdout, which Tool
            // hands to the callback below.
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-progress", "pipe:1", "-stats_period", "0.25", "-filter_complex_threads", "2" };
            var filters = new List<string>();
            var visuals = new List<string>();
            var audios = new List<string> { "[silence]" };
            var titleOverlays = new List<(Clip Clip, int Input)>();
            var motionInputs = new List<string>();
            // Progress spans two phases: preparing every animated clip, then encoding the whole
            // timeline. The total adds up frames from both.
            long workload = p.Items.Where(c => c.HasMotion || c.Kind == ClipKind.Slide)
                .Sum(c => (long)c.Length);
            long doneFrames = 0;
            workload += p.End;
            string end = Seconds(p.End);
            // Silent audio exactly End frames long is always the first audio input. 1600 samples
            // per frame matches 48 kHz at 30 frames per second.
            filters.Add($"anullsrc=r=48000:cl=stereo,atrim=end_sample={p.End * 1600L}[silence]");
            int timelineVideoFrames = 0;
            for (int i = 0; i < p.Items.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var c = p.Items[i];
                var source = ws.PathFor(c.File);
                var titleRegion = Rectangle.Empty;
                if (c.Kind == ClipKind.Title)
                {
                    source = Path.Combine(job, $"title{i}.png");
                    titleRegion = TitleImage(source, c, p.Width, p.Height);
                }
                // A motion source gets a private secondary-input index.
                int inputIndex = p.Items.Count + motionInputs.Count;
                bool animated = c.HasMotion || c.Kind == ClipKind.Slide;
                if (animated)
                {
                    // Prepared motion videos are cached in the workspace under a name derived from
                    // project and clip, so later renders skip the preparation step.
                    string prepared = ws.PathFor(MotionVideo.CacheName(p, c));
                    if (!File.Exists(prepared))
                    {
                        string generated = MotionVideo.Prepare(p, c, source, titleRegion, job, i,
                            n => progress?.Report((int)((doneFrames + n) * 100L / workload)), token);
                        // Persist only a completed file into the cache.
                        token.ThrowIfCancellationRequested();
                        // If another render stored the same cache file first, the move fails and
                        // that existing file is used.
                        try { File.Move(generated, prepared); }
                        catch (IOException) when (File.Exists(prepared)) { }
                    }
                    // A slide's prepared video replaces its own input. Other motion clips keep
                    // their original input and gain an extra one.
                    if (c.Kind == ClipKind.Slide) { source = prepared; inputIndex = i; }
                    else motionInputs.Add(prepared);
                    doneFrames += c.Length;
                }
                args.AddRange(["-threads", "2", "-protocol_whitelist", "file,pipe"]);
                // Timed sources are cut at the input to Length frames starting at In; photos are
                // looped at 30 fps for the clip's length.
                if (c.IsTimedSource && c.Kind != ClipKind.Slide)
                    args.AddRange(["-ss", Seconds(c.In), "-t", Seconds(c.Length)]);
                if (c.Kind == ClipKind.Photo)
                    args.AddRange(["-loop", "1", "-framerate", "30", "-t", Seconds(c.Length)]);
                args.AddRange(["-i", source]);
                // Visual clips play back to back, so their start is the running total of earlier
                // visual lengths; every other clip starts at its own At.
                int streamStart = c.IsVisual ? timelineVideoFrames : c.At;
                if (c.IsVisual)
                {
                    if (animated)
                    {
                        // Animated sources already contain their exact offset frames.
                        filters.Add($"[{inputIndex}:v:0]setsar=1,format=yuv420p,setpts=N/(30*TB)[v{i}]");
                    }
                    else
                    {
                        // Pads by repeating the last frame, then trims to exactly Length frames. A
                        // 100-frame source in a 150-frame clip holds its last frame for 50 frames.
                        filters.Add($"[{i}:{c.VideoStream}]setpts=PTS-STARTPTS,fps=30,{FrameFilter(p.Width, p.Height, c.FillFrame)},setsar=1,format=yuv420p,tpad=stop_mode=clone:stop_duration={Seconds(c.Length)},trim=end_frame={c.Length},setpts=N/(30*TB)[v{i}]");
                    }
                    visuals.Add($"[v{i}]");
                    timelineVideoFrames += c.Length;
                }
                else if (c.Track == 1) titleOverlays.Add((c, c.HasMotion ? inputIndex : i));
                // Only an unmuted timed source with an audio stream and volume above zero joins
                // the mix.
                if (c.AudioStream >= 0 && !c.Muted && c.Volume > 0 && c.IsTimedSource)
                {
                    // Volume is a percentage, so 80 becomes a factor of 0.8; the trim caps the
                    // audio at the clip's length in samples.
                    string audio = $"[{i}:{c.AudioStream}]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,asetpts=PTS-STARTPTS,atrim=end_sample={c.Length * 1600L},volume={(c.Volume / 100.0).ToString("0.##", Inv)}";
                    if (c.FadeIn > 0) audio += ",afade=t=in:d=" + Seconds(Math.Min(c.FadeIn, c.Length));
                    if (c.FadeOut > 0)
                    {
                        int fade = Math.Min(c.FadeOut, c.Length);
                        // Both fades are capped at the clip length; the fade-out starts that many
                        // frames before the clip ends.
                        audio += ",afade=t=out:st=" + Seconds(c.Length - fade) + ":d=" + Seconds(fade);
                    }
                    // Delays every channel by the clip's start in samples: a start of 90 frames is
                    // 144,000 samples, three seconds.
                    filters.Add(audio + $",adelay={streamStart * 1600L}S:all=1[a{i}]");
                    audios.Add($"[a{i}]");
                }
            }
            // Appended after every item input so their indexes begin at Items.Count, in the order
            // they were counted above.
            foreach (var generated in motionInputs)
                args.AddRange(["-threads", "2", "-i", generated]);
            // Black frames fill any gap between the end of the visual clips and the project end.
            if (timelineVideoFrames < p.End)
            {
                filters.Add($"color=c=black:s={p.Width}x{p.Height}:r=30,trim=end_frame={p.End - timelineVideoFrames},setsar=1,format=yuv420p[black]");
                visuals.Add("[black]");
            }
            // All visual segments are joined in order into one base stream of End frames.
            filters.Add(string.Concat(visuals) + $"concat=n={visuals.Count}:v=1:a=0[base]");
            string video = "base";
            foreach (var (c, i) in titleOverlays)
            {
                // Each overlay is stacked on the previous result, so later items draw above
                // earlier ones.
                string x = "(W-w)/2", y = c.Position switch { ClipPosition.Top => "H*0.07", ClipPosition.Center => "(H-h)/2", _ => "H*0.93-h" };
                string overlay = $"{i}:v:0";
                // Text and logos are static images. Motion sources come from the
                // prepared inputs above instead.
                if (c.HasMotion)
                {
                    // Prepared motion frames are renumbered to start at the clip's At frame and
                    // cover the full frame, so they sit at 0,0.
                    filters.Add($"[{overlay}]settb=1/30,setpts=N+{c.At},format=rgba[animated{i}]");
                    overlay = $"animated{i}"; x = "0"; y = "0";
                }
                else if (c.Kind == ClipKind.Logo)
                {
                    // Logos are shrunk to fit within a third of the frame in each direction and
                    // keep their aspect ratio.
                    filters.Add($"[{overlay}]scale={p.Width / 3}:{p.Height / 3}:force_original_aspect_ratio=decrease,setsar=1,format=rgba[logo{i}]");
                    overlay = $"logo{i}";
                }
                else { x = "0"; y = "0"; }
                // The overlay shows from frame At up to but not including At + Length, using the
                // output time rounded to frames.
                filters.Add($"[{video}][{overlay}]overlay=x={x}:y={y}:enable='gte(round(t*30),{c.At})*lt(round(t*30),{c.At + c.Length})'[over{i}]");
                video = $"over{i}";
            }
            // normalize=0 keeps each input's level instead of dividing by the input count; the
            // limiter catches the resulting peaks. duration=first ends the mix with the silence
            // track.
            filters.Add(string.Concat(audios) + $"amix=inputs={audios.Count}:duration=first:normalize=0,alimiter=level=false:latency=1,atrim=end_sample={p.End * 1600L}[mix]");
            string script = Path.Combine(job, "filters.txt");
            await File.WriteAllTextAsync(script, string.Join(";\n", filters), token).ConfigureAwait(false);
            // ffmpeg reads the filtergraph from the script file, not the command line. The
            // ffmpeg 5 of this machine's packages knows only -filter_complex_script for that.
            args.AddRange(["-filter_complex_script", script, "-map", "[" + video + "]", "-map", "[mix]", "-t", end,
                "-c:v", "libx264", "-threads", "4", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-ar", "48000", "-movflags", "+faststart",
                "-f", "mp4", output]);
            // out_time_us counts microseconds, and multiplying by 3e-5 turns them into frames at
            // 30 fps, so 2,000,000 gives 60 frames. The result is added to the finished
            // preparation frames and clamped to 0–100.
            await Tool("ffmpeg", args, token, line =>
            {
                if (line.StartsWith("out_time_us=") && long.TryParse(line.AsSpan(12), out var microseconds))
                    progress?.Report(Math.Clamp((int)((doneFrames + microseconds * 3e-5) * 100.0 / workload), 0, 100));
            }).ConfigureAwait(false);
        }
        finally { Directory.Delete(job, true); }
    }
}
