/*
 * Edits a timeline of video, picture, title, logo, slide and song clips, renders it in the
 * background to one cached MP4, plays that file through LibVLC, and saves or exports the project.
 * Every edit goes through Change or a direct swap of Project, then AfterEdit, which marks the
 * project dirty, discards the current preview and restarts a debounce timer that later calls
 * PreviewAsync. PreviewAsync obtains the file from EnsureRender's shared render task, and a 65 ms
 * poll timer turns player state back into the frame playhead. Import, open, save and export are
 * busy operations bracketed by BeginBusy and EndBusy; while busyCancel is set, edits, history,
 * preview and most shortcuts are refused. The revision and request counters let late render and
 * preview results notice an edit and drop themselves. The internal Verify and Seed methods drive
 * the window through scripted edits and check renders, playback and recovery.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace SlideStudio;

/// <summary>Edits a linked sequence of video, picture and song clips.</summary>
internal sealed class VideoWindow : Form
{
  /// <summary>
  /// Captures a recovery snapshot only while the project is dirty and the window is not closing;
  /// the capture lambda returns null otherwise.
  /// </summary>
  private readonly Autosave autosave;
  /// <summary>
  /// Replaced wholesale by undo, redo, open and embedded slide saves, so code that needs the
  /// selected clip looks it up again by Id through Current.
  /// </summary>
  internal VideoProject Project { get; private set; } = new();
  /// <summary>
  /// Folder holding the project's media copies and renders; Switch replaces it and hands the old
  /// one to ReleaseLater so running renders can finish first.
  /// </summary>
  VideoWorkspace workspace = new();
  readonly ClipTimeline timeline = new();
  readonly Panel screen = new() { BackColor = Color.Black, Dock = DockStyle.Fill };
  readonly Button play, cancel, animations, editLayers;
  readonly Label status = Ui.Label("Import an MP4, a picture, or an MP3 to begin.", 9, false, Ui.Muted);
  readonly Label recoveryStatus = Ui.Label("", 9, false, Ui.Muted);
  readonly Label readout = Ui.Label("0.00 / 0.00 s", 10, true);
  readonly Label details = Ui.Label("Select a clip on the timeline.");
  readonly Label empty = Ui.Label("Video preview", 14, true, Ui.Muted);
  readonly ComboBox sizes = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
  readonly ListBox list = new()
  { Dock = DockStyle.Fill, BackColor = Ui.Dark, ForeColor = Ui.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };
  readonly TableLayoutPanel content = Ui.Grid(1);
  /// <summary>
  /// Each entry is a full project copy, not a diff; undo and redo swap whole projects.
  /// </summary>
  readonly Stack<VideoProject> undo = new(), redo = new();
  /// <summary>
  /// The poll timer turns player state into the playhead; the debounce timer waits 650 ms after the
  /// last edit before starting a preview render.
  /// </summary>
  readonly System.Windows.Forms.Timer poll = new() { Interval = 65 }, debounce = new() { Interval = 650 };
  /// <summary>
  /// Render tasks still being tracked; ReleaseLater waits on them before disposing a workspace, and
  /// cache trimming only runs when at most one is unfinished.
  /// </summary>
  readonly HashSet<Task<string>> jobs = new();
  LibVLC? vlc;
  MediaPlayer? player;
  CancellationTokenSource? renderCancel, busyCancel;
  /// <summary>
  /// The single render shared by preview and export; cleared on every invalidation so the next
  /// request starts over from the current project.
  /// </summary>
  Task<string>? render;
  /// <summary>
  /// cached is the finished preview MP4 for the current revision, loaded is the file given to the
  /// player, and projectPath stays null for untitled projects and fresh countdown copies.
  /// </summary>
  string? cached, loaded, projectPath;
  /// <summary>
  /// revision rises on each invalidation so an older render's result is discarded; request rises
  /// per preview request and invalidation so stale PreviewAsync continuations return early; head is
  /// the playhead in frames.
  /// </summary>
  int revision, request, head;
  Guid? selected;
  /// <summary>
  /// updating mutes the list and size handlers while the UI is filled in code; openingPlayback
  /// covers the gap between Play() and the first seekable Playing state, when PollPlayer positions
  /// the file; released makes Dispose run its cleanup once.
  /// </summary>
  bool dirty, updating, playing, openingPlayback, playAfterOpen, closing, released;

  public VideoWindow(string? path = null)
  {
    Ui.FormStyle(this);
    StartPosition = FormStartPosition.Manual;
    MinimumSize = new Size(900, 635);
    // The status callback writes autosave notes into the bottom bar beside the main status text.
    autosave = new Autosave(
      () => !dirty || closing ? null : RecoveryCapture.ForVideo(Project, workspace, projectPath),
      note => recoveryStatus.Text = note);
    Shown += (_, _) => autosave.Start();
    FormClosed += (_, _) => autosave.Clear();
    // The window asks for 1360 × 860 but never exceeds the primary screen's working area, falling
    // back to a 1300 × 800 area when no primary screen is reported.
    var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1300, 800);
    Size = new Size(Math.Min(1360, area.Width), Math.Min(860, area.Height));
    Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "studio.ico"));
    Text = "Video Clip — SOLVERO Slide Studio";

    var root = Ui.Grid(1);
    Controls.Add(root);
    Ui.Row(root, content, 0, 1);
    var title = Ui.Label("Video Clip", 16, true);
    title.Padding = new Padding(12, 0, 0, 0);
    var top = Ui.Strip((title, 0), (Ui.Button("New", NewProject), 64), (Ui.Button("Open", () => PickOpen()), 68),
                       (Ui.Button("Save", () => _ = SaveAsync(false)), 65), (Ui.Button("Save as…", () => _ = SaveAsync(true)), 82),
                       (Ui.Button("Recovery…", () => RecoveryDialog.Browse(this)), 90), (Ui.Button("Undo", () => History(false)), 65),
                       (Ui.Button("Redo", () => History(true)), 65), (Ui.Button("Export MP4…", () => _ = ExportAsync(), true), 125));
    top.BackColor = Ui.Dark;
    top.Padding = new Padding(8, 4, 8, 4);
    Ui.Row(content, top, 52, 1);

    var workspaceGrid = Ui.Grid(2);
    workspaceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    workspaceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 264));
    workspaceGrid.RowCount = 1;
    workspaceGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    var preview = Ui.Grid(1);
    preview.Padding = new Padding(14, 10, 10, 7);
    empty.TextAlign = ContentAlignment.MiddleCenter;
    screen.Controls.Add(empty);
    Ui.Row(preview, screen, 0, 1);
    play = Ui.Button("Play", Toggle);
    var transport = Ui.Strip((play, 82), (Ui.Button("Start", () => Seek(0)), 65), (readout, 0));
    Ui.Row(preview, transport, 38, 1);
    workspaceGrid.Controls.Add(preview, 0, 0);
    var side = Ui.Grid(1);
    side.Padding = new Padding(8, 8, 12, 6);
    Ui.Row(side, Ui.Label("Output size", 9, true), 25, 1);
    // The size handler parses these strings by splitting on '×', so every entry must keep the
    // "width × height" form with that character.
    sizes.Items.AddRange(new object[] { "1280 × 720", "1280 × 768", "1920 × 1080", "1080 × 1080", "1080 × 1920" });
    Ui.Row(side, sizes, 31, 1);
    Ui.Row(side, Ui.Label("Timeline items", 11, true), 29, 1);
    Ui.Row(side, list, 0, 1);
    details.AutoEllipsis = true;
    Ui.Row(side, details, 49, 1);
    animations = Ui.Button("Animations…", EditAnimation);
    Ui.Row(side, animations, 34, 1);
    editLayers = Ui.Button("Edit slide layers…", EditSlideLayers);
    Ui.Row(side, editLayers, 34, 1);
    Ui.Row(side, Ui.Button("Edit selected clip…", EditSelected), 34, 1);
    workspaceGrid.Controls.Add(side, 1, 0);
    Ui.Row(content, workspaceGrid, 0, 1);

    var buttons = Ui.Strip((Ui.Button("+ Media…", () => ChooseImport(null)), 100), (Ui.Button("Media Library…", OpenLibrary), 115),
                           (Ui.Button("+ Title", AddTitle), 78),
                           (Ui.Button("+ Logo…", () => ChooseImport(ClipKind.Logo)), 90), (Ui.Button("Split at playhead", Split), 135),
                           (Ui.Button("Remove", Remove), 80),
                           (Ui.Label("Drag clips to move them or drag an edge to trim.", 9, color: Ui.Muted), 0));
    buttons.Padding = new Padding(6, 0, 6, 0);
    Ui.Row(content, buttons, 40, 1);
    Ui.Row(content, timeline, 168, 1);

    cancel = Ui.Button("Cancel", () => { busyCancel?.Cancel(); renderCancel?.Cancel(); });
    cancel.Enabled = false;
    recoveryStatus.AutoEllipsis = true;
    var bottom = Ui.Strip((status, 0), (recoveryStatus, 225), (cancel, 75));
    bottom.Padding = new Padding(12, 0, 6, 0);
    Ui.Row(root, bottom, 35, 1);

    // List rows are filled in Project.Items order by RefreshUi, so the row index is also the item
    // index.
    list.SelectedIndexChanged += (_, _) => { if (!updating && list.SelectedIndex >= 0) Select(Project.Items[list.SelectedIndex]); };
    list.DoubleClick += (_, _) => EditSelected();
    sizes.SelectedIndexChanged += (_, _) =>
    {
      if (updating || sizes.SelectedItem is not string s) return;
      // "1920 × 1080" splits into "1920 " and " 1080"; int.Parse accepts the surrounding spaces,
      // giving 1920 and 1080.
      var parts = s.Split('×');
      Change(() => { Project.Width = int.Parse(parts[0]); Project.Height = int.Parse(parts[1]); });
    };
    timeline.SelectedClip += Select;
    timeline.Seek += Seek;
    timeline.Edited += DragEdit;
    timeline.EditDetails += EditSelected;
    AllowDrop = true;
    // File drops are refused while an import, open, save or export is running.
    DragEnter += (_, e) => { if (busyCancel == null && e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
    DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] p) _ = ImportAsync(p, null); };
    timeline.AllowDrop = true;
    timeline.DragEnter += (_, e) =>
    {
      if (busyCancel == null && e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    };
    timeline.DragDrop += (_, e) =>
    {
      if (e.Data?.GetData(DataFormats.FileDrop) is not string[] p) return;
      var local = timeline.PointToClient(new Point(e.X, e.Y));
      // The drop point becomes a frame so ImportAsync can insert new visuals before the clip under
      // the pointer.
      int dropFrame = timeline.FrameAt(local.X);
      _ = ImportAsync(p, null, dropFrame: dropFrame);
    };
    poll.Tick += (_, _) => PollPlayer();
    poll.Start();
    // The debounce timer is one-shot: it stops itself and then starts a preview without autoplay.
    debounce.Tick += (_, _) => { debounce.Stop(); _ = PreviewAsync(false); };
    // A close during a busy operation cancels that operation and refuses this close, so the user
    // must close again. A dirty project cancels the close and asks asynchronously; AskClose sets
    // closing and closes again, which then falls through to discarding the preview.
    FormClosing += (_, e) =>
    {
      if (busyCancel != null) { busyCancel.Cancel(); e.Cancel = true; return; }
      if (!closing && dirty) { e.Cancel = true; _ = AskClose(); return; }
      closing = true;
      InvalidatePreview();
    };
    RefreshUi();
    // Opening waits for Shown so any error dialog has a visible owner.
    if (path != null) Shown += async (_, _) => await OpenAsync(path);
  }

  /// <summary>
  /// OpenAsync compares opened paths with this one to treat the shipped countdown as a template.
  /// </summary>
  internal static string CountdownExample => Path.Combine(AppContext.BaseDirectory, "Examples", "The List - Editable Countdown.sgclip");

  /// <summary>
  /// Shrinks the project to 640 × 360 with clips of at most 30 frames, saves, reopens and exports
  /// it, stopping the debounce timer so no automatic preview competes with the explicit render.
  /// </summary>
  internal async Task VerifyLibraryExport(string folder)
  {
    Change(() =>
    {
      Project.Width = 640;
      Project.Height = 360;
      foreach (var c in Project.Items) c.Length = Math.Min(30, c.Length);
    });
    debounce.Stop();
    string saved = Path.Combine(folder, "library-test.sgclip");
    workspace.Save(saved, Project);
    await OpenAsync(saved);
    debounce.Stop();
    await CopyExport(await EnsureRender(), Path.Combine(folder, "library-test.mp4"), CancellationToken.None);
  }

  /// <summary>Renders, exports and plays every supported motion splice.</summary>
  internal async Task VerifyMotion(string folder)
  {
    static void Check(bool ok, string why)
    {
      if (!ok) throw new InvalidDataException(why);
    }

    // A scratch workspace keeps these imports and renders apart from the window's own project.
    using var ws = new VideoWorkspace();
    string chips = Path.Combine(AppContext.BaseDirectory, "Assets", "chips.png");
    var card = await VideoRenderer.Import(chips, ws);
    var overlay = await VideoRenderer.Import(chips, ws, ClipKind.Logo);
    var source = await VideoRenderer.Import(Path.Combine(folder, "input-a.mp4"), ws);
    var edit = new VideoProject { Width = 640, Height = 360 };
    // One 45-frame card per motion kind; only the None card gets a whip slide, so that entrance is
    // also exercised.
    foreach (var kind in new[] { MotionKind.Shake, MotionKind.SlowZoom, MotionKind.ChromaWaveRipple, MotionKind.SlowWave, MotionKind.None })
    {
      var item = card.Copy();
      item.Id = Guid.NewGuid();
      item.Length = 45;
      item.Motion = kind;
      item.WhipSlide = kind == MotionKind.None;
      item.Strength = 85;
      edit.Items.Add(item);
    }
    var portrait = source.Copy();
    portrait.Id = Guid.NewGuid();
    portrait.In = 15;
    portrait.Length = 45;
    portrait.WhipSlide = true;
    portrait.Motion = MotionKind.SlowZoom;
    edit.Items.Add(portrait);
    overlay.At = 30;
    overlay.Length = 52;
    overlay.WhipSlide = true;
    overlay.Motion = MotionKind.ChromaWaveRipple;
    edit.Items.Add(overlay);
    edit.Items.Add(new Clip { Kind = ClipKind.Title, Name = "MOTION", At = 105, Length = 40,
                              WhipSlide = true, Motion = MotionKind.SlowWave });
    // Splitting a copy 17 frames into the second card must leave the tail with MotionOffset 17 and
    // both halves with MotionSpan 45, so the motion continues instead of starting over in the
    // tail.
    var verifiedProject = edit.Copy();
    var verifiedChips = verifiedProject.Items[1];
    var trimmedChips = verifiedProject.Split(verifiedChips, verifiedProject.Start(verifiedChips) + 17);
    Check(trimmedChips?.MotionOffset == 17 && trimmedChips.MotionSpan == 45 &&
          verifiedChips.MotionSpan == 45, "Split restarted the motion clock.");
    ws.Save(Path.Combine(folder, "Five effects.sgclip"), edit);
    using (var dialog = new MotionDialog(portrait))
      Check(dialog.Result.Motion == MotionKind.SlowZoom && dialog.Result.WhipSlide,
            "The animation editor lost the selected settings.");

    await Task.Run(() => VideoRenderer.Render(edit, ws, Path.Combine(folder, "Five effects.mp4")));
    // Records each motion cache file with its write time so the next render can show it reused
    // them.
    var caches = Directory.GetFiles(ws.Folder, "motion-cache-*")
      .ToDictionary(file => file, File.GetLastWriteTimeUtc);
    Check(caches.Count == 8, "Missing reusable motion streams.");
    // Muting the portrait changes only audio; the second render must leave every motion cache
    // file's timestamp unchanged.
    portrait.Muted = true;
    await Task.Run(() => VideoRenderer.Render(edit, ws, ws.PathFor("muted.mp4")));
    Check(caches.All(file => File.GetLastWriteTimeUtc(file.Key) == file.Value), "An audio edit rerendered the motion streams.");
    using (var assets = new Assets())
    {
      var template = Templates.Make(0, assets);
      var chipLayer = template.Layers.Single(l => l.Name == "Poker chips");
      // For every motion except None, the chips area at 0.9 s and 2.1 s is encoded to PNG and the
      // bytes must differ, showing the layer moved.
      foreach (MotionKind motion in Enum.GetValues<MotionKind>().Where(m => m != MotionKind.None))
      {
        chipLayer.Effect = Entrance.WhipSlide;
        chipLayer.Motion = motion;
        chipLayer.Strength = 80;
        using var start = Painter.Frame(template, assets, 0.9);
        using var peak = Painter.Frame(template, assets, 2.1);
        var area = new Rectangle(875, 20, 387, 257);
        using var first = start.Clone(area, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var second = peak.Clone(area, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var firstStream = new MemoryStream();
        using var peakStream = new MemoryStream();
        first.Save(firstStream, System.Drawing.Imaging.ImageFormat.Png);
        second.Save(peakStream, System.Drawing.Imaging.ImageFormat.Png);
        Check(!firstStream.ToArray().SequenceEqual(peakStream.ToArray()), "Slide motion did not change the chips: " + motion);
      }
    }
    // The countdown must reopen as 900 frames holding seven slide clips, with the second clip's
    // layers still carrying their motion and entrance.
    await OpenAsync(CountdownExample);
    debounce.Stop();
    Check(Project.End == 900 && Project.Items.Count(c => c.Kind == ClipKind.Slide) == 7,
          "The countdown did not reopen as seven editable scenes.");
    var editedClip = Project.Items[1];
    Select(editedClip);
    Check(editLayers.Enabled, "Slide editor action unavailable.");
    var (countdown, imported) = ProjectFile.Open(workspace.PathFor(editedClip.File));
    using (imported)
    {
      Check(countdown.Layers.Single(l => l.Name.StartsWith("Portrait ·")).Motion == MotionKind.SlowZoom, "Missing portrait motion.");
      Check(countdown.Layers.Single(l => l.Name == "Rank").Effect == Entrance.WhipSlide, "Missing rank entrance.");
      using var still = Painter.Frame(countdown, imported, 3);
      still.Save(Path.Combine(folder, "Countdown card.png"), System.Drawing.Imaging.ImageFormat.Png);
    }
    string rendered = await EnsureRender();
    string export = Path.Combine(folder, "The List - Countdown.mp4");
    await CopyExport(rendered, export, CancellationToken.None);
    // Export copies the cached render byte for byte, so the preview and exported files must hash
    // the same.
    using (var previewBytes = File.OpenRead(rendered))
    using (var outputBytes = File.OpenRead(export))
      Check(SHA256.HashData(previewBytes).SequenceEqual(SHA256.HashData(outputBytes)), "Video preview and export differed.");

    Seek(135);
    debounce.Stop();
    await PreviewAsync(autoplay: true);
    var clock = Stopwatch.StartNew();
    // The first native Windows decoder can spend several seconds warming up.
    while (clock.Elapsed.TotalSeconds < 15 && head < 165) await Task.Delay(60);
    Check(player != null && playing && head >= 165,
           "Countdown preview failed: " + status.Text);
    using var media = player.Media!;
    var countdownStats = media.Statistics;
    Check(countdownStats.DisplayedPictures > 0 && countdownStats.PlayedAudioBuffers > 0,
          "Countdown picture or sound did not play.");
    File.WriteAllText(Path.Combine(folder, "motion-playback.txt"),
                      $"Position {player.Time} ms; displayed {countdownStats.DisplayedPictures}; played audio buffers {countdownStats.PlayedAudioBuffers}.");
    // Playback stops before the slide editor opens.
    Pause();
    var originalFile = editedClip.File;
    Exception? editFailure = null;
    // EditSlideLayers blocks in ShowDialog, so this timer runs inside the modal loop, finds the
    // visible modal editor, edits the Fact text, saves and closes it.
    using var driveEditor = new System.Windows.Forms.Timer { Interval = 100 };
    driveEditor.Tick += (_, _) =>
    {
      var editor = Application.OpenForms.OfType<MainWindow>().FirstOrDefault(w => w.Visible && w.Modal);
      if (editor == null) return;
      driveEditor.Stop();
      try
      {
        editor.SelectLayer(editor.Scene.Layers.Single(l => l.Name == "Fact"));
        editor.All().OfType<TextBox>().First(t => t.Multiline).Text = "Edited countdown fact";
        editor.All().OfType<Button>().Single(b => b.Text == "Save").PerformClick();
      }
      catch (Exception ex) { editFailure = ex; }
      editor.Close();
    };
    driveEditor.Start();
    EditSlideLayers();
    debounce.Stop();
    // A failure inside the timer is held until the dialog returns and then rethrown here.
    if (editFailure != null) throw editFailure;
    var replacement = Project.Items[1];
    // The saved edit must land under a new asset file, and projectPath stays null because the
    // countdown was opened as a fresh copy.
    Check(replacement.File != originalFile && projectPath == null, "The edited card did not become a new project asset.");
    var (edited, scene) = ProjectFile.Open(workspace.PathFor(replacement.File));
    using (scene)
      Check(edited.Layers.Single(l => l.Name == "Fact").Text == "Edited countdown fact", "The edited text did not reach the timeline.");
    // One undo must bring back the clip that pointed at the original slide file.
    History(false);
    debounce.Stop();
    Check(Project.Items[1].File == originalFile, "Undo failed to restore the original card.");
  }

  /// <summary>
  /// Imports a video and a song, optionally saves under a name, then makes one more edit so the
  /// project is left dirty for autosave to capture.
  /// </summary>
  internal async Task SeedRecovery(string folder, bool named)
  {
    await ImportAsync([Path.Combine(folder, "input-a.mp4"), Path.Combine(folder, "soundtrack.mp3")], null);
    Program.Require(Project.Items.Count == 2, "Test video and soundtrack import failed.");
    if (named)
    {
      projectPath = Path.Combine(folder, "Original.sgclip");
      Program.Require(await SaveAsync(false), "Initial video save failed.");
    }
    Change(() =>
    {
      var video = Project.Items.Single(c => c.Kind == ClipKind.Video);
      video.In += 3;
      video.Length -= 6;
      video.FillFrame = true;
      Project.Items.Single(c => c.Kind == ClipKind.Music).Volume = 42;
      Project.Items.Add(new Clip { Kind = ClipKind.Title, Name = "Recovered headline", TitleSize = 55,
                                    Shadow = new TextShadow(), Length = 45 });
    });
    debounce.Stop();
  }

  /// <summary>
  /// Imports a slide design and has the modal editor save twice while it stays open, writing
  /// ready.txt on success or child-error.txt and disposing the editor on failure.
  /// </summary>
  internal async Task SaveEmbeddedAndStayOpen(string folder)
  {
    await ImportAsync([Path.Combine(folder, "Original.sgslide")], null);
    Select(Project.Items.Single(c => c.Kind == ClipKind.Slide));
    using var drive = new System.Windows.Forms.Timer { Interval = 100 };
    drive.Tick += (_, _) =>
    {
      var editor = Application.OpenForms.OfType<MainWindow>().SingleOrDefault(w => w.Owner == this && w.Modal);
      if (editor == null) return;
      drive.Stop();
      try
      {
        editor.SelectLayer(editor.Scene.Layers.First(l => l.Kind == LayerKind.Text));
        var text = editor.All().OfType<TextBox>().First(t => t.Multiline);
        text.Text = "First embedded save";
        Program.Require(editor.SaveRecoveryTest(), "First embedded save failed.");
        text.Text = "Latest embedded save";
        Program.Require(editor.SaveRecoveryTest(), "Second embedded save failed.");
        File.WriteAllText(Path.Combine(folder, "ready.txt"), "Two saves completed with Edit slide layers still open.");
      }
      catch (Exception ex)
      {
        File.WriteAllText(Path.Combine(folder, "child-error.txt"), ex.ToString());
        editor.Dispose();
      }
    };
    drive.Start();
    EditSlideLayers();
  }

  internal Task<bool> SaveRecoveryTest() => SaveAsync(false);

  /// <summary>
  /// Setting closing first makes FormClosing skip the unsaved-changes prompt.
  /// </summary>
  internal void FinishVerification()
  {
    closing = true;
    Close();
  }

  /// <summary>Imports, divides and reopens a heterogeneous timeline.</summary>
  internal async Task VerifyTimeline(string folder)
  {
    static void Check(bool ok, string message)
    {
      if (!ok) throw new InvalidDataException(message);
    }

    await ImportAsync([Path.Combine(folder, "input-a.mp4"), Path.Combine(folder, "input-b.mp4"), Path.Combine(folder, "soundtrack.mp3")], null);
    Check(Project.Items.Count == 3, "Import did not produce three timeline items.");
    var a = Project.Items[0];
    var b = Project.Items[1];
    var music = Project.Items[2];
    Check(a.AudioStream >= 0 && b.AudioStream < 0 && music.Kind == ClipKind.Music, "Source streams were misidentified.");

    // Moving the first clip past the end must put the second video first among visuals; the undo
    // restores the original order.
    DragEdit(a, DragPart.Move, Project.End + 100);
    Check(Project.Items.Where(c => c.IsVisual).First() == b, "Reordering failed.");
    History(false);
    a = Project.Items[0];
    b = Project.Items[1];
    music = Project.Items[2];

    // The In drag trims 30 frames from a's start; each Out drag then sets length to exactly 150,
    // since value = 150 - Length, so the visual end becomes 300.
    DragEdit(a, DragPart.In, 30);
    DragEdit(a, DragPart.Out, 150 - a.Length);
    DragEdit(b, DragPart.Out, 150 - b.Length);
    Change(() =>
    {
      music.At = 30;
      music.In = 30;
      music.Length = 240;
      music.Volume = 50;
      music.FadeIn = music.FadeOut = 15;
      a.Name = "Jukebox Bingo";
      b.Name = "Ante Up Bonus";
      music.Name = "Test soundtrack";
      Project.Items.Add(new Clip { Kind = ClipKind.Title, Name = "GAME NIGHT", At = 135,
                                    Length = 30, Position = ClipPosition.Center });
    });
    Select(a);
    // Splitting a at frame 65 leaves the second half starting 65 frames further into the source,
    // at In 30 + 65 = 95, and keeps the visual end at 300.
    head = 65;
    Split();
    Check(Project.Items.Where(c => c.IsVisual).ElementAt(1).In == 95 && Project.VisualEnd == 300,
          "Split lost source timing.");
    History(false);
    Select(Project.Items[0]);
    Seek(0);

    string saved = Path.Combine(folder, "Game Night.sgclip");
    workspace.Save(saved, Project);
    await OpenAsync(saved);
    Check(Project.End == 300 && Project.Items.Count == 4, "Reopened project differs from the edit.");
    debounce.Stop();
    string rendered = await EnsureRender();
    string export = Path.Combine(folder, "Game Night.mp4");
    await CopyExport(rendered, export, CancellationToken.None);
    using (var previewBytes = File.OpenRead(rendered))
    using (var outputBytes = File.OpenRead(export))
      Check(SHA256.HashData(previewBytes).SequenceEqual(SHA256.HashData(outputBytes)),
            "Export differs from the rendered preview.");

    // The real playback engine must be able to initialize and move its
    // visual output across the published cut. Native video presentation is
    // deliberately not inferred from a screenshot.
    Seek(120);
    debounce.Stop();
    await PreviewAsync(autoplay: true);
    var clock = Stopwatch.StartNew();
    while (clock.Elapsed.TotalSeconds < 15 && head < 180) await Task.Delay(60);
    Check(player != null && playing && head >= 180,
          $"Preview did not play across the cut. {status.Text} State {player?.State}");
    using var media = player.Media!;
    var stats = media.Statistics;
    File.WriteAllText(Path.Combine(folder, "playback.txt"),
                      $"Time {player.Time} ms; audio tracks {player.AudioTrackCount}; decoded audio {stats.DecodedAudio}; played buffers {stats.PlayedAudioBuffers}; decoded video {stats.DecodedVideo}; displayed pictures {stats.DisplayedPictures}; mute {player.Mute}; volume {player.Volume}");
    Check(player.AudioTrackCount >= 1 && !player.Mute && player.Volume > 0 && stats.DecodedAudio > 0 &&
          stats.DisplayedPictures > 0, "Preview output inactive: " + File.ReadAllText(Path.Combine(folder, "playback.txt")));

    // Pausing must never discard the playhead.
    Pause();
    // Pausing must freeze head; PollPlayer only updates it while playing.
    int pausedAt = head;
    await Task.Delay(300);
    Check(pausedAt == head, "Pause did not hold the playhead.");
    Seek(156);
    await Task.Delay(450);
    string framePath = Path.Combine(folder, "preview-at-cut.png");
    if (File.Exists(framePath)) File.Delete(framePath);
    Check(player.TakeSnapshot(0, framePath, 0, 0), "Native video snapshot failed.");
    clock.Restart();
    while (!File.Exists(framePath) && clock.ElapsedMilliseconds < 3500) await Task.Delay(60);
    Check(File.Exists(framePath), "No video frame was captured from the player.");
    Seek(30);
    await Task.Delay(350);
    // Seek(30) while paused must set the player within 420 ms of one second.
    Check(Math.Abs(player.Time - 1000) < 420, "Paused seek failed.");
    Toggle();
    await Task.Delay(650);
    Check(playing && head > 30, "Resume failed.");
    Pause();

    using var bitmap = new Bitmap(Width, Height);
    // Captures only this window, not the rest of the screen.
    DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
    bitmap.Save(Path.Combine(folder, "timeline-ui.png"));

    // A still, a logo overlay and a muted song must render together.
    using var scratch = new VideoWorkspace();
    var card = await VideoRenderer.Import(Path.Combine(AppContext.BaseDirectory, "Assets", "jukebox.png"), scratch);
    var logo = await VideoRenderer.Import(Path.Combine(AppContext.BaseDirectory, "Assets", "chips.png"), scratch, ClipKind.Logo);
    var song = await VideoRenderer.Import(Path.Combine(folder, "soundtrack.mp3"), scratch);
    card.Length = song.Length = 45;
    song.Muted = true;
    logo.At = 15;
    logo.Length = 15;
    logo.Position = ClipPosition.Top;
    // Renders a still, a logo overlay and a muted song together into a 640 × 360 file.
    await VideoRenderer.Render(new VideoProject { Width = 640, Height = 360, Items = [card, song, logo] }, scratch,
                               Path.Combine(folder, "still-logo-muted.mp4"));
  }

  /// <summary>
  /// Looks the selection up by Id so it survives project swaps; null once the clip is gone.
  /// </summary>
  Clip? Current => Project.Items.Find(c => c.Id == selected);
  internal string? CurrentRender => cached;

  /// <summary>
  /// Bumps both counters so any render or preview already in flight discards its result, stops the
  /// player, deletes the cached file and shows the placeholder. Runs on every edit, project switch
  /// and close.
  /// </summary>
  void InvalidatePreview()
  {
    revision++;
    request++;
    debounce.Stop();
    renderCancel?.Cancel();
    render = null;
    openingPlayback = playing = false;
    play.Text = "Play";
    if (loaded != null)
    {
      player?.Stop();
      if (player != null) player.Media = null;
      loaded = null;
    }
    if (cached != null)
    {
      RemovePreview(cached);
      cached = null;
    }
    empty.Visible = true;
    empty.Text = Project.End > 0 ? "Preparing preview…" : "Video preview";
  }

  static void RemovePreview(string path)
  {
    // An IOException, such as a file still in use, leaves the file behind instead of failing the
    // edit that triggered it.
    try { File.Delete(path); }
    catch (IOException) { }
  }

  Task<string> EnsureRender()
  {
    // A finished render for the current revision is reused; a running one is shared, while a
    // canceled or faulted one is replaced by a new attempt.
    if (cached != null) return Task.FromResult(cached);
    if (render is { IsCanceled: false, IsFaulted: false }) return render;
    var source = renderCancel = new CancellationTokenSource();
    int version = revision;
    var ws = workspace;
    // The render works on a copy and a unique file, so edits made meanwhile cannot change what is
    // being encoded.
    var snapshot = Project.Copy();
    string path = ws.PathFor("preview-" + Guid.NewGuid().ToString("N") + ".mp4");
    cancel.Enabled = true;
    var progress = new Progress<int>(percent =>
    { if (!closing && version == revision) status.Text = $"Rendering video · {percent}%"; });
    async Task<string> Work()
    {
      try
      {
        await Task.Run(() => VideoRenderer.Render(snapshot, ws, path, progress, source.Token));
        source.Token.ThrowIfCancellationRequested();
        // An edit or close during rendering turns the result into a cancellation, and the catch
        // below deletes the file.
        if (version != revision || closing) throw new OperationCanceledException();
        cached = path;
        return path;
      }
      catch
      {
        RemovePreview(path);
        throw;
      }
      finally
      {
        // A newer render may already own renderCancel, so only this render's own source is
        // cleared; Cancel stays enabled only while a busy operation runs.
        if (renderCancel == source)
        {
          renderCancel = null;
          if (!closing) cancel.Enabled = busyCancel != null;
        }
        // A late cancellation belongs to the previous workspace.
        if (!closing && ws == workspace && jobs.Count(j => !j.IsCompleted) <= 1)
          MotionVideo.TrimCache(ws, Project);
        source.Dispose();
      }
    }
    var job = Work();
    render = job;
    jobs.Add(job);
    // The continuation runs on the UI thread, observes any exception so it is not reported as
    // unobserved, and drops the job from jobs.
    job.ContinueWith(t => { _ = t.Exception; jobs.Remove(t); },
                     CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    return job;
  }

  void Seek(int frame)
  {
    // The playhead is clamped to 0..End.
    head = Math.Clamp(frame, 0, Project.End);
    Times();
    // With nothing loaded, a seek only schedules a preview, which opens at the new head.
    if (loaded == null)
    {
      if (Project.End > 0 && busyCancel == null) Schedule();
      return;
    }
    Pause();
    // An ended or stopped player is reopened through PreviewAsync, which positions at head;
    // otherwise the time is set directly.
    if (player.State is VLCState.Ended or VLCState.Stopped) _ = PreviewAsync(false);
    else player.Time = TargetTime();
  }

  /// <summary>
  /// Frames become milliseconds, capped at End - 1 so a seek to the end shows the last frame
  /// instead of running past it; for End 300, head 300 maps to frame 299. Max(0, …) covers End 0,
  /// which would give -1.
  /// </summary>
  long TargetTime() => Math.Max(0, (long)Math.Round(Math.Min(head, Project.End - 1) * 1000d / VideoProject.Fps));

  void Toggle()
  {
    if (Project.End == 0 || busyCancel != null) return;
    // An open still waiting to autoplay counts as playing, so a second press cancels it.
    if (playing || openingPlayback && playAfterOpen) Pause();
    else
    {
      // At the end, Play restarts from frame 0.
      if (head >= Project.End) head = 0;
      _ = PreviewAsync(true);
    }
  }

  void Pause()
  {
    // Clearing playAfterOpen makes PollPlayer leave a still-opening preview paused.
    if (openingPlayback) playAfterOpen = false;
    if (playing && player != null) player.SetPause(true);
    playing = false;
    play.Text = "Play";
  }

  async Task PreviewAsync(bool autoplay)
  {
    // Nothing previews while closing, busy or empty.
    if (closing || busyCancel != null || Project.End == 0) return;
    debounce.Stop();
    int ticket = ++request;
    try
    {
      string path = await EnsureRender();
      // A newer request, an invalidation, a close or a busy operation during the render makes this
      // call stop.
      if (closing || ticket != request || busyCancel != null) return;
      if (player == null)
      {
        // The native engine is created lazily on the first preview.
        Vlc.Initialize();
        vlc = new LibVLC("--no-video-title-show", "--no-osd", "--no-snapshot-preview");
        player = new MediaPlayer(vlc) { EnableHardwareDecoding = false,
                                        EnableMouseInput = false, EnableKeyInput = false };
        Vlc.Show(player, screen);
      }
      bool sameFile = path == loaded;
      // A file already open and paused or playing is only resumed or paused, skipping a reload.
      bool ready = sameFile && !openingPlayback && player.State is VLCState.Paused or VLCState.Playing;
      if (ready)
      {
        // Pausing and pressing Space should not recache or relocate a file
        // whose player is already positioned correctly.
        if (head == 0) player.Time = 0;
        player.SetPause(!autoplay);
        playing = autoplay;
        play.Text = autoplay ? "Pause" : "Play";
        return;
      }
      // Loading a different file stops the old one first; the new media starts muted and
      // PollPlayer applies the seek, sound and pause state once it is playing.
      if (loaded != null) player.Stop();
      using var media = new Media(vlc, path, FromType.FromPath);
      player.Media = media;
      loaded = path;
      openingPlayback = true;
      playAfterOpen = autoplay;
      player.Mute = true;
      empty.Visible = false;
      if (!player.Play()) throw new IOException("The Windows preview player could not start.");
      status.Text = "Opening preview…";
    }
    catch (OperationCanceledException) { if (!closing && ticket == request) { status.Text = "Preview canceled. Click Play to retry."; empty.Text = "Preview canceled"; } }
    catch (Exception ex)
    {
      if (!closing && ticket == request)
      {
        playing = openingPlayback = false;
        empty.Visible = true;
        empty.Text = "Preview unavailable";
        status.Text = ex.Message;
        play.Text = "Play";
      }
    }
  }

  /// <summary>
  /// Runs every 65 ms; does nothing until a file is loaded.
  /// </summary>
  void PollPlayer()
  {
    if (player == null || loaded == null || closing) return;
    var state = player.State;
    if (state == VLCState.Error)
    {
      player.Stop();
      loaded = null;
      openingPlayback = playing = false;
      play.Text = "Play";
      empty.Visible = true;
      empty.Text = "Preview unavailable";
      status.Text = "Playback failed. Click Play to retry.";
      return;
    }
    // Opening completes at the first seekable Playing state: pause unless autoplay was asked, seek
    // to head, then restore sound.
    if (openingPlayback && state == VLCState.Playing && player.IsSeekable)
    {
      if (!playAfterOpen) player.SetPause(true);
      player.Time = TargetTime();
      // The preview opened muted; sound returns once the seek is set.
      player.Mute = false;
      player.Volume = 100;
      openingPlayback = false;
      playing = playAfterOpen;
      play.Text = playing ? "Pause" : "Play";
      status.Text = "Preview ready.";
      return;
    }
    if (state == VLCState.Ended)
    {
      // At the end of the file the playhead is placed on End.
      if (playing || openingPlayback) { playing = openingPlayback = false; head = Project.End; play.Text = "Play"; Times(); }
    }
    else if (playing && state == VLCState.Playing)
    {
      // Player milliseconds become frames, clamped to 0..End.
      head = Math.Clamp((int)Math.Round(player.Time * VideoProject.Fps / 1000d), 0, Project.End);
      Times();
    }
  }

  void Times()
  {
    timeline.Playhead = head;
    timeline.Invalidate();
    // Shows the playhead and total length in seconds to two decimals.
    readout.Text = $"   {head / (double)VideoProject.Fps:0.00} / {Project.End / (double)VideoProject.Fps:0.00} s";
  }

  void Select(Clip? clip)
  {
    selected = clip?.Id;
    // updating stops the list handler from calling Select again for this programmatic change.
    updating = true;
    list.SelectedIndex = clip == null ? -1 : Project.Items.IndexOf(clip);
    updating = false;
    SelectionInfo();
  }

  void SelectionInfo()
  {
    var c = Current;
    timeline.Selected = c;
    // Animations are offered for every kind but music; slide layers only for slide clips.
    animations.Enabled = c != null && c.Kind != ClipKind.Music;
    editLayers.Enabled = c?.Kind == ClipKind.Slide;
    details.Text = c == null ? "Select a clip on the timeline." :
      $"{c.Kind}   ·   {c.Length / (double)VideoProject.Fps:0.00} s\nStarts at {Project.Start(c) / (double)VideoProject.Fps:0.00} s" +
      (c.AudioStream >= 0 ? "   ·   " + (c.Muted ? "Muted" : c.Volume + "% volume") : "");
    timeline.Invalidate();
  }

  void RefreshUi()
  {
    updating = true;
    list.BeginUpdate();
    list.Items.Clear();
    foreach (var c in Project.Items) list.Items.Add(c.Name);
    list.SelectedIndex = Project.Items.FindIndex(c => c.Id == selected);
    list.EndUpdate();
    string size = $"{Project.Width} × {Project.Height}";
    // A size outside the presets, as from an opened project, is added to the box so it can be
    // shown as selected.
    if (!sizes.Items.Contains(size)) sizes.Items.Add(size);
    sizes.SelectedItem = size;
    updating = false;
    timeline.Project = Project;
    // The playhead is clamped again because the new project may be shorter.
    head = Math.Clamp(head, 0, Project.End);
    Times();
    SelectionInfo();
    Text = (dirty ? "* " : "") + (projectPath == null ? "Untitled video" : Path.GetFileNameWithoutExtension(projectPath)) +
           " — Slide Studio Video Clip";
  }

  void Change(Action change)
  {
    // While busy, the edit is dropped; the action never runs.
    if (busyCancel != null) return;
    var snapshot = Project.Copy();
    try
    {
      // The action mutates the live project; on an exception or failed validation the untouched
      // copy taken before it becomes Project again.
      change();
      Project.Validate();
    }
    catch (Exception ex)
    {
      Project = snapshot;
      RefreshUi();
      Error(ex);
      return;
    }
    // Only a validated edit creates an undo entry, and any new edit clears redo.
    undo.Push(snapshot);
    redo.Clear();
    AfterEdit();
  }

  void AfterEdit()
  {
    dirty = true;
    InvalidatePreview();
    RefreshUi();
    Schedule();
  }

  void Schedule()
  {
    // Restarting the timer means a preview begins only 650 ms after the last edit.
    if (Project.End > 0 && busyCancel == null && !closing) { debounce.Stop(); debounce.Start(); }
  }

  void History(bool forward)
  {
    var from = forward ? redo : undo;
    var to = forward ? undo : redo;
    if (from.Count == 0 || busyCancel != null) return;
    // The live project is copied onto the opposite stack, and the popped snapshot itself becomes
    // the live project.
    to.Push(Project.Copy());
    Project = from.Pop();
    AfterEdit();
  }

  void DragEdit(Clip c, DragPart part, int value) => Change(() =>
  {
    if (part == DragPart.Move)
    {
      // For visuals, value goes to MoveVisual; for other clips it is a frame delta applied to At,
      // clamped so the clip stays within 0..MaxFrames.
      if (c.IsVisual) Project.MoveVisual(c, value);
      else c.At = Math.Clamp(c.At + value, 0, VideoProject.MaxFrames - c.Length);
    }
    else if (part == DragPart.In)
    {
      // An In drag cannot go before the source start for timed sources or before frame 0 for
      // non-visual clips, and must leave at least one frame. With In 10 and Length 100, a drag of
      // -25 clamps to -10, giving In 0 and Length 110.
      int minimum = c.IsTimedSource ? -c.In : -VideoProject.MaxFrames;
      if (!c.IsVisual) minimum = Math.Max(minimum, -c.At);
      int delta = Math.Clamp(value, minimum, c.Length - 1);
      if (c.IsTimedSource) c.In += delta;
      if (!c.IsVisual) c.At += delta;
      c.Length -= delta;
    }
    else
    {
      // An Out drag keeps at least one frame and, for timed sources, no more than the source left
      // after In.
      c.Length = Math.Clamp(c.Length + value, 1,
                            c.IsTimedSource ? c.SourceFrames - c.In : VideoProject.MaxFrames);
    }
    // Fades are capped at the new length.
    c.FadeIn = Math.Min(c.FadeIn, c.Length);
    c.FadeOut = Math.Min(c.FadeOut, c.Length);
  });

  void EditSelected()
  {
    var c = Current;
    if (c == null) return;
    Pause();
    using var d = new ClipEditDialog(c, Project.Height);
    if (d.ShowDialog(this) == DialogResult.OK)
      Change(() => Project.Items[Project.Items.IndexOf(c)] = d.Result);
  }

  void EditAnimation()
  {
    var c = Current;
    if (c == null || c.Kind == ClipKind.Music) return;
    Pause();
    using var d = new MotionDialog(c);
    if (d.ShowDialog(this) == DialogResult.OK)
      Change(() => Project.Items[Project.Items.IndexOf(c)] = d.Result);
  }

  void EditSlideLayers()
  {
    var clip = Current;
    if (clip == null || clip.Kind != ClipKind.Slide) return;
    Pause();
    // The debounce is stopped and request bumped so no pending preview starts while the editor
    // owns the scene.
    debounce.Stop();
    // Invalidate any already-running preview/export read before the
    // independent editor receives the scene for exclusive in-memory work.
    request++;
    string cachePath = Guid.NewGuid().ToString("N") + ".sgslide";
    string temp = workspace.PathFor(cachePath);
    try
    {
      // The editor works on a copy under a new name; the clip's file stays untouched until
      // SaveEmbeddedSlide commits.
      File.Copy(workspace.PathFor(clip.File), temp);
      string name = Path.GetFileNameWithoutExtension(projectPath ?? "Untitled video");
      using var editor = new MainWindow(temp, name, (saved, scene) => SaveEmbeddedSlide(clip.Id, saved, scene));
      editor.ShowDialog(this);
    }
    catch (Exception ex) { Error(ex); }
    finally
    {
      // A successful edit becomes a new project asset. Otherwise the temporary
      // working copy is an unreferenced cache entry, not a project file.
      if (!Project.Items.Any(c => c.File == cachePath) && File.Exists(temp)) File.Delete(temp);
    }
  }

  /// <summary>Commits a saved independent editor result inside this live video project.</summary>
  void SaveEmbeddedSlide(Guid id, string saved, Scene scene)
  {
    var updated = Project.Copy();
    var clip = updated.Items.Single(c => c.Id == id);
    // The new frame count comes from the scene's duration. A clip that ran to its source end keeps
    // doing so: source 300 frames, In 60, Length 240, new 240 frames gives In 60 and Length 180; a
    // 100-frame clip there stays 100.
    int frames = scene.Duration * VideoProject.Fps;
    bool keepsTail = clip.In + clip.Length == clip.SourceFrames;
    clip.In = Math.Min(clip.In, frames - 1);
    clip.Length = keepsTail ? frames - clip.In : Math.Min(clip.Length, frames - clip.In);
    clip.Name = scene.Title;
    clip.SourceFrames = frames;
    // The edited slide becomes a new asset file, so undo can still point at the old one.
    clip.File = Guid.NewGuid().ToString("N") + ".sgslide";
    updated.Validate();
    string destination = workspace.PathFor(clip.File);
    try
    {
      File.Copy(saved, destination);
      // Checkpoint before mutating the live timeline, so a crash after the
      // editor saved cannot leave the only materialized material copy
      // reachable solely through ordinary-save state.
      autosave.Commit(RecoveryCapture.ForVideo(updated, workspace, projectPath));
    }
    catch
    {
      // If copying or the checkpoint fails, the new asset is removed and the error reaches the
      // editor.
      if (File.Exists(destination)) File.Delete(destination);
      throw;
    }
    // The live project itself goes onto undo, since updated replaces it.
    undo.Push(Project);
    redo.Clear();
    Project = updated;
    AfterEdit();
  }

  void AddTitle()
  {
    Pause();
    // The title starts at the playhead and fills up to 90 frames.
    var c = new Clip { Kind = ClipKind.Title, Name = "Your title", At = head, Length = DefaultSpan(90) };
    using var d = new ClipEditDialog(c, Project.Height);
    if (d.ShowDialog(this) == DialogResult.OK)
      Change(() => { Project.Items.Add(d.Result); selected = c.Id; });
  }

  /// <summary>
  /// Caps the span at the remaining visual length: VisualEnd 300 and head 250 give 50; at or past
  /// the visual end the full n is used.
  /// </summary>
  int DefaultSpan(int n) => Project.VisualEnd > head ? Math.Min(n, Project.VisualEnd - head) : n;

  void Remove()
  {
    if (Current is { } clip) Change(() => { Project.Items.Remove(clip); selected = null; });
  }

  void Split()
  {
    if (Current is not { } clip) return;
    // The playhead must be strictly inside the clip: for a clip starting at 100 with length 50,
    // heads 100 and 150 are rejected and 120 splits.
    int offset = head - Project.Start(clip);
    if (offset <= 0 || offset >= clip.Length)
    {
      status.Text = "Place the playhead inside the selected clip to split it.";
      return;
    }
    Change(() => selected = Project.Split(clip, head).Id);
  }

  void ChooseImport(ClipKind? kind)
  {
    using var d = new OpenFileDialog
    {
      Title = kind == ClipKind.Logo ? "Import logo overlay" : "Import video, pictures, or music",
      Multiselect = true,
      Filter = kind == ClipKind.Logo ? "Picture|*.png;*.jpg;*.jpeg;*.bmp" :
               "Video, audio, pictures and slide designs|*.mp4;*.mp3;*.png;*.jpg;*.jpeg;*.bmp;*.sgslide"
    };
    // Several files can be picked; the kind, here Logo or null, is passed on to every one of them.
    if (d.ShowDialog(this) == DialogResult.OK) _ = ImportAsync(d.FileNames, kind);
  }

  /// <summary>Adds a shared project-library asset at the current playhead.
  /// The imported copy remains optional after the video is sent back.</summary>
  void OpenLibrary()
  {
    Pause();
    MediaBrowser.Open(this, true, item =>
    {
      // The exception tells the library browser that nothing can be added now.
      if (busyCancel != null) throw new InvalidOperationException("Wait for the current import or export to finish.");
      return ImportAsync([item.Path], null);
    });
  }

  internal async Task ImportAsync(string[] paths, ClipKind? kind = null, int? dropFrame = null)
  {
    // An empty path list or a running operation does nothing.
    if (busyCancel != null || paths.Length == 0) return;
    using var operation = BeginBusy("Importing media…");
    var imported = new List<Clip>();
    try
    {
      // External media is copied/re-encoded into the project before the
      // timeline references it; the source files remain untouched.
      foreach (string path in paths)
      {
        status.Text = "Importing " + Path.GetFileName(path) + "…";
        // Files are imported one at a time; a cancel or failure midway leaves Project unchanged,
        // since it is only swapped after all succeed.
        imported.Add(await VideoRenderer.Import(path, workspace, kind, operation.Token));
      }
      var updated = Project.Copy();
      // Songs are laid end to end from the drop frame, capped at the project end, or from the
      // playhead when there was no drop.
      int nextMusic = dropFrame == null ? head : Math.Min(dropFrame.Value, updated.End);
      var firstVisual = dropFrame == null ? null : updated.Items.FirstOrDefault(
        c => c.IsVisual && dropFrame.Value < updated.Start(c) + c.Length / 2.0);
      int visualInsert = firstVisual == null ? updated.Items.Count : updated.Items.IndexOf(firstVisual);
      updated.Items.InsertRange(visualInsert, imported.Where(c => c.IsVisual));
      foreach (var clip in imported.Where(c => !c.IsVisual))
      {
        clip.At = clip.Kind == ClipKind.Music ? nextMusic : head;
        // The cut rule remains true even before the first render: a song
        // cannot visually end while ordinary video or slides are still on.
        if (updated.VisualEnd > clip.At) clip.Length = Math.Min(clip.Length, updated.VisualEnd - clip.At);
        if (clip.Kind == ClipKind.Music) nextMusic += clip.Length;
        updated.Items.Add(clip);
      }
      updated.Validate();
      // The whole import is one undo step, and the last imported item is selected.
      undo.Push(Project);
      redo.Clear();
      Project = updated;
      selected = imported[^1].Id;
      AfterEdit();
      status.Text = $"Imported {imported.Count} item(s).";
    }
    catch (OperationCanceledException) { status.Text = "Import canceled."; }
    catch (Exception ex) { Error(ex); }
    finally { EndBusy(operation); Schedule(); }
  }

  /// <summary>
  /// Stops the debounce and pauses playback, disables the editing area and returns the source that
  /// EndBusy must be handed back.
  /// </summary>
  CancellationTokenSource BeginBusy(string msg)
  {
    debounce.Stop();
    Pause();
    busyCancel = new CancellationTokenSource();
    content.Enabled = false;
    cancel.Enabled = true;
    status.Text = msg;
    return busyCancel;
  }

  void EndBusy(CancellationTokenSource source)
  {
    // A source that is no longer current is ignored, so an older operation cannot clear a newer
    // one.
    if (busyCancel != source) return;
    busyCancel = null;
    content.Enabled = true;
    // Cancel stays available while a render still runs.
    cancel.Enabled = render is { IsCompleted: false };
  }

  void Error(Exception ex)
  {
    status.Text = ex.Message;
    MessageBox.Show(this, ex.Message, "Slide Studio Video Clip", MessageBoxButtons.OK, MessageBoxIcon.Warning);
  }

  async Task<bool> ConfirmLeave()
  {
    if (!dirty) return true;
    var r = MessageBox.Show(this, "Save changes to this video project?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
    // Yes continues only if the save succeeds; Cancel or a failed save keeps the current project.
    return r == DialogResult.No || (r == DialogResult.Yes && await SaveAsync(false));
  }

  async Task AskClose()
  {
    if (await ConfirmLeave())
    {
      closing = true;
      // Closing is posted so it runs after the FormClosing handler that started this has returned.
      BeginInvoke(Close);
    }
  }

  async void NewProject()
  {
    if (!await ConfirmLeave()) return;
    Switch(new VideoProject(), new VideoWorkspace(), null);
  }

  async void PickOpen()
  {
    using var picker = new OpenFileDialog { Filter = "Slide Studio video project|*.sgclip" };
    if (picker.ShowDialog(this) != DialogResult.OK || !await ConfirmLeave()) return;
    await OpenAsync(picker.FileName);
  }

  void Switch(VideoProject p, VideoWorkspace ws, string? path)
  {
    // The old autosave is cleared before switching, the preview is discarded and the old workspace
    // is released once its renders finish.
    autosave.Clear();
    Project = p;
    InvalidatePreview();
    ReleaseLater(workspace);
    workspace = ws;
    projectPath = path;
    // The first clip is selected, the playhead resets and history is emptied.
    selected = p.Items.FirstOrDefault()?.Id;
    head = 0;
    dirty = false;
    undo.Clear();
    redo.Clear();
    RefreshUi();
    Schedule();
  }

  async Task OpenAsync(string path)
  {
    using var operation = BeginBusy("Opening video project…");
    var next = new VideoWorkspace();
    try
    {
      // The project opens into a new workspace off the UI thread; on failure that workspace is
      // disposed and the current project stays as it was.
      var loaded = await Task.Run(() => next.Open(path, operation.Token));
      // The distributed countdown is a template. Its project stays immutable;
      // every opening receives a fresh workspace for independent editing.
      bool fresh = string.Equals(Path.GetFullPath(path), CountdownExample, StringComparison.OrdinalIgnoreCase);
      Switch(loaded, next, fresh ? null : path);
      status.Text = fresh ? "Opened a fresh copy of the countdown." : "Project opened.";
    }
    catch (OperationCanceledException)
    {
      next.Dispose();
      status.Text = "Open canceled.";
    }
    catch (Exception ex)
    {
      next.Dispose();
      Error(ex);
    }
    finally
    {
      EndBusy(operation);
      Schedule();
    }
  }

  async Task<bool> SaveAsync(bool copy)
  {
    if (busyCancel != null) return false;
    var file = projectPath;
    // Save as, or a first save, asks for a file; cancelling the dialog returns false.
    if (copy || file == null)
    {
      using var d = new SaveFileDialog { Filter = "Slide Studio video project|*.sgclip",
        DefaultExt = "sgclip", FileName = file == null ? "Video clip" : Path.GetFileName(file) };
      if (d.ShowDialog(this) != DialogResult.OK) return false;
      file = d.FileName;
    }
    using var operation = BeginBusy("Saving project and media…");
    try
    {
      // Clean state and the path are set only after the save succeeds, and the recovery copy is
      // then cleared.
      await Task.Run(() => workspace.Save(file, Project, operation.Token));
      dirty = false;
      projectPath = file;
      autosave.Clear();
      RefreshUi();
      status.Text = "Project saved.";
      return true;
    }
    catch (OperationCanceledException) { status.Text = "Save canceled."; return false; }
    catch (Exception ex) { Error(ex); return false; }
    finally { EndBusy(operation); }
  }

  async Task ExportAsync()
  {
    if (Project.End == 0 || busyCancel != null) return;
    using var d = new SaveFileDialog { Filter = "MP4 video|*.mp4", DefaultExt = "mp4",
                                        FileName = Path.GetFileNameWithoutExtension(projectPath ?? "Video clip") + ".mp4" };
    if (d.ShowDialog(this) != DialogResult.OK) return;
    using var operation = BeginBusy("Preparing MP4…");
    try
    {
      // Export reuses the preview render, so the file matches what was previewed.
      string rendered = await EnsureRender();
      operation.Token.ThrowIfCancellationRequested();
      await CopyExport(rendered, d.FileName, operation.Token);
      status.Text = "Exported " + Path.GetFileName(d.FileName);
    }
    catch (OperationCanceledException) { status.Text = "Export canceled."; }
    catch (Exception ex) { Error(ex); }
    finally { EndBusy(operation); }
  }

  static Task CopyExport(string rendered, string destination, CancellationToken token) =>
    Task.Run(() => ProjectFile.Atomic(destination, tmp =>
    {
      using var input = File.OpenRead(rendered);
      using var output = File.Create(tmp);
      // Cancellation is checked again after the copy so a late cancel still discards the result.
      input.CopyToAsync(output, token).GetAwaiter().GetResult();
      token.ThrowIfCancellationRequested();
    }));

  void ReleaseLater(VideoWorkspace old)
  {
    var unfinished = jobs.ToArray();
    // The workspace is disposed now when no renders are tracked, otherwise after all of them end,
    // failed ones included, whose exceptions are observed.
    if (unfinished.Length == 0) old.Dispose();
    else Task.WhenAll(unfinished).ContinueWith(t => { _ = t.Exception; old.Dispose(); }, TaskScheduler.Default);
  }

  protected override void Dispose(bool disposing)
  {
    // released makes a second Dispose skip this cleanup; closing tells callbacks to ignore late
    // results.
    if (disposing && !released)
    {
      released = true;
      closing = true;
      autosave.Dispose();
      InvalidatePreview();
      poll.Dispose();
      debounce.Dispose();
      player?.Dispose();
      vlc?.Dispose();
      ReleaseLater(workspace);
    }
    base.Dispose(disposing);
  }

  protected override bool ProcessCmdKey(ref Message msg, Keys key)
  {
    // F1 works even while busy.
    if (key == Keys.F1) { MainWindow.OpenManual(this); return true; }
    // While busy, the other shortcuts go to normal key handling.
    if (busyCancel != null) return base.ProcessCmdKey(ref msg, key);
    switch (key)
    {
      case Keys.Space: Toggle(); return true;
      case Keys.Control | Keys.S: _ = SaveAsync(false); return true;
      case Keys.Control | Keys.Z: History(false); return true;
      case Keys.Control | Keys.Y: History(true); return true;
      case Keys.Delete: Remove(); return true;
      // The arrow keys move the playhead one frame, staying within 0..End.
      case Keys.Left: Seek(Math.Max(0, head - 1)); return true;
      case Keys.Right: Seek(Math.Min(Project.End, head + 1)); return true;
      default: return base.ProcessCmdKey(ref msg, key);
    }
  }
}
