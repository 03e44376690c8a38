/*
 * Runs the main editing window for a slide design. It shows the layer list, the canvas and an
 * inspector panel, and handles playback, undo/redo, file handling and layer and group tools. Every
 * edit first calls Checkpoint, which pushes a copy of the scene onto the undo stack, clears redo
 * and marks the design dirty. The edit then changes the shared Scene and calls RefreshAll or
 * ShowProperties, which rebuild the list and the inspector from Scene and Selected. Layers are
 * kept bottom-to-top in Scene.Layers, and the list shows them reversed. Playback measures elapsed
 * time with the stopwatch, starting from the position saved in from.
 */
using System.Diagnostics;

namespace SlideStudio;

public sealed partial class MainWindow : Form
{
    /// <summary>
    /// Runs only while playing, so IsPlaying is read straight from it; StopPlayback resets it.
    /// </summary>
    readonly Stopwatch clock = new();
    readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// Playhead position, in seconds, at which the current playback started; the elapsed time of
    /// the clock is measured from here.
    /// </summary>
    double from;
    readonly CanvasView canvas;
    readonly Panel inspector;
    readonly ListBox layers;
    readonly Label title, dimensions, time;
    readonly TrackBar scrub;
    readonly Button play;
    readonly CheckBox loopPreview;
    /// <summary>
    /// Scene snapshots for history; each entry is a full copy, and Checkpoint keeps at most 100
    /// undo entries.
    /// </summary>
    readonly Stack<Scene> undo = new(), redo = new();
    /// <summary>
    /// Null for a new design or one opened from a template, which makes Save ask for a path.
    /// </summary>
    string? filename;
    readonly Action<string, Scene>? saveEmbedded;
    /// <summary>
    /// dirty marks unsaved changes and adds the asterisk in the window title; updating is raised
    /// while code, not the user, sets the list selection or the scrubber.
    /// </summary>
    bool dirty, updating;
    readonly Autosave autosave;
    /// <summary>
    /// Extra text appended to the dimensions line; an empty note adds nothing.
    /// </summary>
    string recoveryNote = "";
    /// <summary>
    /// Raised on each successful save, so inspector text boxes know to start a new undo step after
    /// a save.
    /// </summary>
    int saveGeneration;
    /// <summary>
    /// The multiline text box of the selected text layer, or null when the inspector has none;
    /// EditText focuses it.
    /// </summary>
    TextBox? textEditor;
    readonly ToolTip tips = new();

    /// <summary>
    /// Installed font family names, read once and sorted, used as the choices of the font dropdown.
    /// </summary>
    internal static readonly string[] Fonts = FontFamily.Families.Select(f => f.Name).Order().ToArray();
    // The inspector's boxes share one font: disposing a box on a rebuild leaves its font alive.
    static readonly Font boxFont = Ui.Font(10);

    /// <summary>
    /// A fresh window starts on template 0 with its own asset store.
    /// </summary>
    public Scene Scene { get; private set; } = Templates.Make(0, new Assets());
    public Assets Art { get; private set; } = new();
    public Layer? Selected { get; private set; }
    public double Playhead { get; private set; }
    public bool IsPlaying => clock.IsRunning;

    public MainWindow(string? file = null) : this(file, null, null) { }

    Control BuildLeft()
    {
        // One column of fixed-height rows; the layer list's row height is 0, unlike the fixed
        // heights of the rows around it.
        var grid = Ui.Grid(1); grid.BackColor = Ui.Panel; grid.Padding = new(12, 10, 10, 8);
        Ui.Row(grid, Ui.Label("Add to design", 12, true), 40);
        Ui.Row(grid, Ui.Strip(
            (Ui.Button("+ Text", () => Add(LayerKind.Text)), 0),
            (Ui.Button("+ Image", ImportImage), 0)), 38);
        Ui.Row(grid, Ui.Button("Media Library…", OpenLibrary), 36);
        Ui.Row(grid, Ui.Strip(
            (Ui.Button("Rectangle", () => Add(LayerKind.Rectangle)), 0),
            (Ui.Button("Ellipse", () => Add(LayerKind.Ellipse)), 0)), 36);
        // Groups live in a single menu so the header stays on one line however many apply.
        var groups = Ui.Button("Groups ▾", static () => { });
        // The handler is added after creation because the menu must be anchored under the button
        // itself, which does not exist yet inside its own constructor call.
        groups.Click += (_, _) => GroupsMenu(groups);
        Ui.Row(grid, Ui.Strip((Ui.Label("Layers", 12, true), 0), (groups, 91)), 48);
        Ui.Row(grid, layers, 0);
        Ui.Row(grid, Ui.Strip((Ui.Button("Forward", () => Reorder(1)), 0), (Ui.Button("Back", () => Reorder(-1)), 0)), 34);
        Ui.Row(grid, Ui.Strip((Ui.Button("Duplicate", Duplicate), 0), (Ui.Button("Delete", Delete), 0)), 34);
        Ui.Row(grid, Ui.Button("Canvas settings", () => SelectLayer(null)), 38);
        Ui.Row(grid, Ui.Button("Save as Template…", SaveTemplate), 36);
        return grid;
    }

    /// <summary>
    /// Owner-draws one entry of the layer list: a small badge holding a kind glyph, the layer name,
    /// and a muted subtitle line.
    /// </summary>
    void DrawLayer(object? sender, DrawItemEventArgs e)
    {
        // Drawing can be requested for an index outside the item range, so those calls draw
        // nothing.
        if (e.Index < 0 || e.Index >= layers.Items.Count) return;
        var l = (Layer)layers.Items[e.Index]!; var g = e.Graphics; var r = e.Bounds;
        // Compared by Id rather than by reference, so a layer still highlights after history swaps
        // in a copied scene.
        var selected = l.Id == Selected?.Id;
        using (var back = new SolidBrush(selected ? Color.FromArgb(54, 77, 67) : Ui.Panel)) g.FillRectangle(back, r);
        var badge = new Rectangle(r.Left + 5, r.Top + 10, 26, 26);
        using (var brush = new SolidBrush(selected ? Ui.Mint : Ui.Field)) g.FillRectangle(brush, badge);
        var cue = l.Kind switch { LayerKind.Text => "T", LayerKind.Image => "▧", LayerKind.Rectangle => "▰", _ => "●" };
        using var sigil = Ui.Font(10, true);
        TextRenderer.DrawText(g, cue, sigil, badge, selected ? Ui.Dark : Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, l.Name, Font, new Rectangle(r.Left + 38, r.Top + 3, r.Width - 40, 23), Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        // Subtitle precedence: an entrance effect, then picture frame, then the kind; the
        // background and group checks below then replace it, and a lock suffix is added last.
        var subtitle = l.Effect != Entrance.None ? EffectLabel(l.Effect) : l.PictureFrame ? "Picture frame" : l.Kind.ToString();
        if (l.Id == Scene.BackgroundLayerId) subtitle = "Canvas background";
        else if (l.GroupId != null) subtitle = l.GroupName ?? "Group";
        if (l.Locked) subtitle += " · Locked";
        using var small = Ui.Font(8);
        TextRenderer.DrawText(g, subtitle, small, new Rectangle(r.Left + 38, r.Top + 24, r.Width - 40, 18), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
    }

    /// <summary>
    /// Makes l (or null for canvas settings) the selection, then rebuilds the inspector and
    /// repaints the canvas and list.
    /// </summary>
    public void SelectLayer(Layer? l)
    {
        // The updating flag brackets only the list selection change, so that change counts as made
        // by code.
        Selected = l; updating = true; layers.SelectedItem = l; updating = false;
        ShowProperties(); canvas.Invalidate(); layers.Invalidate();
    }

    /// <summary>
    /// Call before any change to Scene so undo can restore the prior state; it also stops playback
    /// and empties redo, since a new edit ends the redo branch.
    /// </summary>
    public void Checkpoint()
    {
        StopPlayback(false); undo.Push(Scene.Copy()); redo.Clear();
        // A stack enumerates newest first, so Take(100) keeps the newest 100 copies; reversing
        // them and pushing again restores their order. With 101 entries only the oldest is
        // dropped.
        if (undo.Count > 100) { var kept = undo.Take(100).Reverse().ToArray(); undo.Clear(); foreach (var s in kept) undo.Push(s); }
        dirty = true; UpdateTitle();
    }

    /// <summary>
    /// Moves one step through history: forward takes from redo, otherwise from undo, and the
    /// current scene goes onto the opposite stack so the step can be reversed.
    /// </summary>
    internal void History(bool forward)
    {
        var source = forward ? redo : undo; var destination = forward ? undo : redo;
        if (source.Count == 0) return;
        StopPlayback(false);
        destination.Push(Scene.Copy());
        Scene = source.Pop();
        // The restored scene holds copies, so the selection is found again by Id; it becomes null
        // if that layer does not exist at that point in history.
        Selected = Scene.Layers.Find(x => x.Id == Selected?.Id);
        dirty = true; RefreshAll();
    }

    /// <summary>
    /// Rebuilds the layer list from Scene and refreshes the title, inspector and time display; most
    /// edits end with this call.
    /// </summary>
    internal void RefreshAll()
    {
        updating = true; layers.BeginUpdate(); layers.Items.Clear();
        // Reversed so the topmost layer, last in Scene.Layers, appears first in the list.
        foreach (var l in Scene.Layers.AsEnumerable().Reverse()) layers.Items.Add(l);
        layers.SelectedItem = Selected; layers.EndUpdate(); updating = false;
        // Clamps the playhead in case the restored or new scene is shorter.
        UpdateTitle(); Playhead = Math.Min(Playhead, Scene.Duration); ShowProperties(); UpdateTime();
    }

    void UpdateTitle()
    {
        title.Text = Scene.Title;
        // A 1920×1080 scene of 10 seconds with no note reads "1920 × 1080 px    /    10 seconds".
        dimensions.Text = $"{Scene.Width} × {Scene.Height} px    /    {Scene.Duration} seconds" + (recoveryNote.Length == 0 ? "" : "    /    " + recoveryNote);
        Text = (dirty ? "* " : "") + Scene.Title + " — SOLVERO Slide Studio";
    }

    void UpdateTime()
    {
        // Maps the playhead to the scrubber's 0–1000 range: 2.5 s of a 10 s scene gives 250; the
        // clamp keeps the value in range if the playhead is past the end.
        updating = true; scrub.Value = Math.Clamp((int)Math.Round(Playhead * 1000 / Scene.Duration), 0, 1000); updating = false;
        time.Text = $"{Playhead:0.0} / {Scene.Duration:0.0} s"; canvas.Invalidate();
    }

    /// <summary>
    /// Halts playback; with end true it also jumps the playhead to the last frame, otherwise the
    /// playhead stays where it is.
    /// </summary>
    public void StopPlayback(bool end)
    {
        clock.Reset(); timer.Stop(); play.Text = "Play";
        if (end) Playhead = Scene.Duration; UpdateTime();
    }

    /// <summary>
    /// Playback stops first, so the timer cannot move the playhead away from the sought value.
    /// </summary>
    void Seek(double value) { StopPlayback(false); Playhead = value; UpdateTime(); }

    void TogglePlay()
    {
        if (IsPlaying) { StopPlayback(false); return; }
        // Starting within 0.01 s of the end rewinds to 0: with a 10 s scene, 9.995 restarts from
        // 0, while 9.9 plays on from 9.9.
        from = Playhead >= Scene.Duration - .01 ? 0 : Playhead; Playhead = from;
        clock.Restart(); timer.Start(); play.Text = "Pause"; UpdateTime();
    }

    /// <summary>
    /// Shows a throwaway context menu under the control; each item runs its action when clicked.
    /// </summary>
    static void ShowMenu(Control at, params (string, Action)[] items)
    {
        var menu = new ContextMenuStrip();
        foreach (var (name, action) in items) menu.Items.Add(name, null, (_, _) => action());
        // Dispose is posted with BeginInvoke so the menu is not destroyed while its own Closed
        // event is still being handled.
        menu.Closed += (_, _) => at.BeginInvoke(menu.Dispose);
        menu.Show(at, 0, at.Height);
    }

    /// <summary>
    /// Returns true when the current design may be discarded: nothing unsaved, the user chose No,
    /// or chose Yes and the save succeeded. Cancel or a cancelled or failed save keeps the design.
    /// </summary>
    bool Abandon()
    {
        if (!dirty) return true;
        var answer = MessageBox.Show(this, "Save your changes to " + Scene.Title + "?", "Slide Studio", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Save runs only on Yes, because of short-circuit evaluation.
        return answer == DialogResult.No || (answer == DialogResult.Yes && Save(false));
    }

    void NewDesign(bool personal = false)
    {
        try
        {
            using var picker = new TemplatePicker(personal);
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // A video clip opens in its own window and leaves the current design in place, so no
            // discard prompt is needed.
            if (picker.VideoClip) { OpenVideo(picker.VideoFile!); return; }
            if (!Abandon()) return;
            // A chosen master file is loaded like a project; otherwise a built-in template is
            // built with a fresh asset store.
            if (picker.Master != null) LoadFile(picker.Master);
            else { var assets = new Assets(); var scene = Templates.Make(picker.Choice, assets); Replace(scene, assets, null); }
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// Writes the current design as a library master without touching the open design or its
    /// filename.
    /// </summary>
    void SaveTemplate()
    {
        try
        {
            using var dialog = new SaveTemplateDialog(Scene.Title);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The master's folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(dialog.Master)!);
            // A copy is saved so the renamed title, taken from the master's file name, does not
            // change the working scene.
            var copy = Scene.Copy(); copy.Title = Path.GetFileNameWithoutExtension(dialog.Master);
            ProjectFile.Save(dialog.Master, copy, Art);
        }
        catch (Exception ex) { Error(ex); }
    }

    void Open()
    {
        using var dialog = new OpenFileDialog { Filter = "Slide Studio projects|*.sgslide;*.sgclip|Slide designs|*.sgslide|Video clips|*.sgclip" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Clip files open in the video window; only designs replace the current scene, after the
        // discard prompt.
        if (Path.GetExtension(dialog.FileName).Equals(".sgclip", StringComparison.OrdinalIgnoreCase)) OpenVideo(dialog.FileName);
        else if (Abandon()) LoadFile(dialog.FileName);
    }

    void OpenVideo(string path)
    {
        StopPlayback(false);
        using var window = new VideoWindow(path);
        window.ShowDialog(this);
    }

    /// <summary>
    /// Any load failure is shown as a warning and leaves the current design unchanged, because
    /// Replace runs only after ProjectFile.Open returns.
    /// </summary>
    void LoadFile(string path)
    {
        try
        {
            var (scene, assets) = ProjectFile.Open(path);
            // Templates open without a filename, so the next Save asks for a new path instead of
            // writing over the master.
            var template = Path.GetExtension(path).Equals(".sgtemplate", StringComparison.OrdinalIgnoreCase);
            Replace(scene, assets, template ? null : path);
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// Swaps in a loaded or new design: clears autosave and history, releases the old assets and
    /// shows the final frame.
    /// </summary>
    void Replace(Scene s, Assets a, string? path)
    {
        autosave.Clear();
        // The old asset store is disposed before the new one replaces it, so nothing may still use
        // it after this call.
        StopPlayback(false); Art.Dispose(); Art = a; Scene = s; filename = path; Selected = null;
        undo.Clear(); redo.Clear(); dirty = false; Playhead = s.Duration; RefreshAll();
    }

    /// <summary>
    /// Saves to the current file, or asks for a path when copy is true (Save As) or the design has
    /// never been saved; returns false on cancel or failure.
    /// </summary>
    bool Save(bool copy)
    {
        var path = copy || filename == null ? null : filename;
        if (path == null)
        {
            using var dialog = new SaveFileDialog { Filter = "Slide Studio design (*.sgslide)|*.sgslide", FileName = SafeName(Scene.Title), DefaultExt = "sgslide" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            path = dialog.FileName;
        }
        try
        {
            // Guards template masters even when picked in the dialog by typing the extension; the
            // throw lands in the catch and is shown as a warning.
            if (Path.GetExtension(path).Equals(".sgtemplate", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Use Save as Template to replace a library master.");
            ProjectFile.Save(path, Scene, Art);
            saveEmbedded?.Invoke(path, Scene);
            // Clears dirty and autosave only after the write succeeded; saveGeneration is raised
            // so the next keystroke in a text box starts a new undo step.
            filename = path; dirty = false; autosave.Clear(); saveGeneration++; UpdateTitle(); return true;
        }
        catch (Exception ex) { Error(ex); return false; }

    }

    internal bool SaveRecoveryTest() => Save(false);

    /// <summary>
    /// Replaces characters not allowed in file names with underscores and trims the ends: "Q1/Q2 "
    /// becomes "Q1_Q2".
    /// </summary>
    static string SafeName(string name) => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();

    void Error(Exception ex) => MessageBox.Show(this, ex.Message, "Slide Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    // Layer tools

    void Add(LayerKind kind)
    {
        // Adds a new layer of the given kind on top, in the scene's left-upper area.
        Checkpoint();
        // On a 1280×720 canvas a text layer lands at 128, 180 with size 896×172.8; shapes take 30%
        // of each side, 384×216.
        var layer = new Layer
        {
            Kind = kind, Name = kind == LayerKind.Text ? "New text" : kind.ToString(),
            X = Scene.Width * .10f, Y = Scene.Height * .25f,
            W = Scene.Width * (kind == LayerKind.Text ? .7f : .3f), H = Scene.Height * (kind == LayerKind.Text ? .24f : .3f),
            Fill = kind == LayerKind.Text ? "#FFFFFF" : "#6DBF9B"
        };
        Scene.Layers.Add(layer); Selected = layer; RefreshAll();
        // RefreshAll has just built the inspector with the text box, so the new text is focused
        // and selected for typing.
        if (kind == LayerKind.Text) EditText();
    }

    void ImportImage() => ChooseImage(false);

    void OpenLibrary()
    {
        StopPlayback(false);
        MediaBrowser.Open(this, false, item =>
        {
            // Videos go to a new video window that starts importing the item once the window is
            // shown; still images become a new layer.
            if (item.Video) { using var window = new VideoWindow(); window.Shown += async (_, _) => await window.ImportAsync([item.Path]); window.ShowDialog(this); }
            else ApplyArtwork(item.Path, null);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Turns the selected image layer into the canvas background: full size, locked, ungrouped,
    /// unanimated and at the bottom of the stack.
    /// </summary>
    void SetCanvasBackground()
    {
        var image = Selected;
        if (image is not { Kind: LayerKind.Image } || image.Id == Scene.BackgroundLayerId) return;
        Checkpoint();
        // Removes the previous background layer and the image itself, so the image can be
        // reinserted at index 0.
        Scene.Layers.RemoveAll(l => l.Id == Scene.BackgroundLayerId || ReferenceEquals(l, image));
        image.X = 0; image.Y = 0; image.W = Scene.Width; image.H = Scene.Height; image.Start = 0; image.Effect = Entrance.None;
        image.PictureFrame = true; image.Locked = true; image.GroupId = null; image.GroupName = null; image.CropZoom = 1; image.CropX = image.CropY = .5f;
        Scene.Layers.Insert(0, image); Scene.BackgroundLayerId = image.Id; RefreshAll();
    }

    void RemoveCanvasBackground()
    {
        // Removes the background layer, if any, and clears its Id so no layer is treated as the
        // background.
        Checkpoint(); Scene.Layers.RemoveAll(l => l.Id == Scene.BackgroundLayerId); Scene.BackgroundLayerId = null;
        Selected = null; RefreshAll();
    }

    void ChooseImage(bool replace)
    {
        using var dialog = new OpenFileDialog { Filter = "Artwork|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files|*.*" };
        // With replace set, the picked file goes into the selected layer; otherwise it becomes a
        // new layer.
        if (dialog.ShowDialog(this) == DialogResult.OK) ApplyArtwork(dialog.FileName, replace ? Selected : null);
    }

    /// <summary>
    /// Puts an image into <paramref name="target"/>, or adds it as a new layer, centred on <paramref name="center"/> when given.
    /// </summary>
    internal void ApplyArtwork(string path, Layer? target = null, PointF? center = null)
    {
        // Locked layers take no new picture unless they are picture frames.
        if (target is { Locked: true, PictureFrame: false }) return;
        try
        {
            // The file is read and stored before Checkpoint, so a file that cannot be read leaves
            // no empty undo step.
            var bytes = File.ReadAllBytes(path); var id = Art.Add(bytes);
            var picture = Art[id].Image;
            Checkpoint();
            if (target != null)
            {
                // Frames keep their place and simply re-crop the new picture.
                target.Asset = id; target.CropX = target.CropY = .5f; target.CropZoom = 1; Selected = target;
            }
            else
            {
                // Fits the picture, keeping its aspect, inside the middle 70% of the canvas.
                var fit = Painter.Fit(picture.Width, picture.Height, new(Scene.Width * .15f, Scene.Height * .15f, Scene.Width * .7f, Scene.Height * .7f));
                if (center is { } point)
                {
                    // A drop point centres the picture but keeps it on the canvas: with a
                    // 1280-wide scene and a 400-wide fit, a drop at x 1200 gives 1000, clamped to
                    // 880.
                    fit.X = Math.Clamp(point.X - fit.Width / 2, 0, Scene.Width - fit.Width);
                    fit.Y = Math.Clamp(point.Y - fit.Height / 2, 0, Scene.Height - fit.Height);
                }
                var layer = new Layer
                {
                    Kind = LayerKind.Image, Name = Path.GetFileNameWithoutExtension(path), Asset = id,
                    X = fit.X, Y = fit.Y, W = fit.Width, H = fit.Height
                };
                Scene.Layers.Add(layer); Selected = layer;
            }
            RefreshAll();
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// Opens the crop dialog for a picture-frame image and copies its three crop values back after
    /// a checkpoint.
    /// </summary>
    internal void EditCrop()
    {
        var layer = Selected;
        if (layer is not { Kind: LayerKind.Image, PictureFrame: true }) return;
        StopPlayback(false);
        // The preview frame is taken at the playhead relative to the layer's start, never before
        // 0, so an image that changes over time is cropped on its current frame.
        using var dialog = new CropDialog(layer, Art[layer.Asset].At(Math.Max(0, Playhead - layer.Start)));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        Checkpoint();
        layer.CropX = dialog.CropLayer.CropX; layer.CropY = dialog.CropLayer.CropY; layer.CropZoom = dialog.CropLayer.CropZoom;
        canvas.Invalidate();
    }

    /// <summary>
    /// Every saved member that belongs with <paramref name="l"/>: the whole saved group, or just the layer.
    /// </summary>
    internal List<Layer> Unit(Layer l) => ReusableGroups.Members(Scene, l);

    /// <summary>
    /// Places <paramref name="members"/> as one saved group and writes it to <paramref name="path"/>.
    /// </summary>
    internal void CreateAndSaveGroup(string path, List<Layer> members, string name)
    {
        // The group file is written before the checkpoint, so a failed write leaves the scene and
        // history unchanged.
        var g = ReusableGroups.Capture(Scene, members, name);
        ProjectFile.Save(path, g, Art);
        Checkpoint();
        ReusableGroups.Bind(members, name);
        // Prefers a text member as the new selection so its text can be edited at once.
        Selected = members.FirstOrDefault(m => m.Kind == LayerKind.Text) ?? members[0];
        RefreshAll();
    }

    /// <summary>
    /// Builds the Groups menu each time it opens, enabling entries for the current selection.
    /// </summary>
    void GroupsMenu(Control anchor)
    {
        var menu = new ContextMenuStrip();
        void Item(string name, Action action, bool enabled = true) => menu.Items.Add(name, null, (_, _) => action()).Enabled = enabled;

        // The group-only entries are enabled only when the selected layer has a group Id.
        var grouped = Selected?.GroupId != null;
        Item("Create and save group…", CreateGroup);
        Item("Insert from My Groups…", InsertGroup);
        menu.Items.Add(new ToolStripSeparator());
        Item("Edit group text…", EditGroupText, grouped);
        Item("Save selected group as…", SaveGroup, grouped);
        Item("Export transparent PNG…", ExportGroup, Selected != null && Selected.Id != Scene.BackgroundLayerId);
        Item("Ungroup", () =>
        {
            var layer = Selected; if (layer == null) return;
            Checkpoint();
            // Clears the group on every member of the unit, not just on the selected layer.
            foreach (var member in Unit(layer)) { member.GroupId = null; member.GroupName = null; }
            RefreshAll();
        }, grouped);
        menu.Closed += (_, _) => anchor.BeginInvoke(menu.Dispose);
        menu.Show(anchor, 0, anchor.Height);
    }

    /// <summary>
    /// Edits all unlocked text layers of the selected group in one dialog and applies them as one
    /// undo step.
    /// </summary>
    void EditGroupText()
    {
        var layer = Selected;
        if (layer is not { GroupId: string }) return;
        var texts = Unit(layer).Where(l => l.Kind == LayerKind.Text && !l.Locked).ToList();
        if (texts.Count == 0) { MessageBox.Show(this, "This group has no unlocked text layers."); return; }

        using var dialog = new Form();
        Ui.FormStyle(dialog); dialog.Text = "Edit group text";
        // Grows by 80 px per text layer up to 510: two layers give 305, five would give 545 and
        // are capped.
        dialog.ClientSize = new(450, Math.Min(510, 145 + texts.Count * 80));
        var grid = Ui.Grid(1); grid.Padding = new(12); dialog.Controls.Add(grid);
        Ui.Row(grid, Ui.Label(layer.GroupName ?? "Group", 12, true), 33);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; Ui.Row(grid, scroll, 0);
        var content = Ui.Grid(1); content.Dock = DockStyle.Top; content.AutoSize = true; scroll.Controls.Add(content);
        var boxes = new List<TextBox>();
        foreach (var text in texts)
        {
            Ui.Row(content, Ui.Label(text.Name, 9, true), 25);
            var box = new TextBox { Multiline = true, Text = text.Text, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, AccessibleName = text.Name };
            Ui.Row(content, box, 53); boxes.Add(box);
        }
        Button apply = Ui.Button("Apply", () => dialog.DialogResult = DialogResult.OK, true);
        Ui.Row(grid, Ui.Strip((new Panel(), 0), (Ui.Button("Cancel", () => dialog.DialogResult = DialogResult.Cancel), 80), (apply, 80)), 38);
        // Cancel, or Apply with every box unchanged, adds no undo step.
        if (dialog.ShowDialog(this) != DialogResult.OK || !texts.Where((l, i) => l.Text != boxes[i].Text).Any()) return;
        Checkpoint();
        for (var i = 0; i < texts.Count; i++) texts[i].Text = boxes[i].Text;
        RefreshAll();
    }

    void CreateGroup()
    {
        using var dialog = new CreateGroupDialog(Scene, Selected);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The file name comes from the group name via the library path helper, with the
            // extension changed to .sggroup.
            var path = Path.ChangeExtension(TemplateLibrary.MasterPath(Path.GetDirectoryName(ReusableGroups.Root)!, "My Groups", dialog.GroupName), ".sggroup");
            Directory.CreateDirectory(ReusableGroups.Root);
            // An existing group of that name is replaced only after the user confirms.
            if (File.Exists(path) && MessageBox.Show(this, "Replace the saved group named " + dialog.GroupName + "?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            CreateAndSaveGroup(path, dialog.Members, dialog.GroupName);
        }
        catch (Exception ex) { Error(ex); }
    }

    void SaveGroup()
    {
        var layer = Selected; if (layer is not { GroupId: string }) return;
        try
        {
            Directory.CreateDirectory(ReusableGroups.Root);
            using var dialog = new SaveFileDialog { InitialDirectory = ReusableGroups.Root, RestoreDirectory = true, Filter = "Slide Studio group|*.sggroup", FileName = SafeName(layer.GroupName ?? layer.Name), DefaultExt = "sggroup" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The group is saved under the chosen file name; the scene itself is not changed, so
            // no checkpoint is taken.
            ProjectFile.Save(dialog.FileName, ReusableGroups.Capture(Scene, Unit(layer), Path.GetFileNameWithoutExtension(dialog.FileName)), Art);
        }
        catch (Exception ex) { Error(ex); }
    }

    void InsertGroup()
    {
        try
        {
            using var picker = new GroupPicker();
            if (picker.ShowDialog(this) == DialogResult.OK && picker.FilePath is { } path) InsertGroupFile(path);
        }
        catch (Exception ex) { Error(ex); }
    }

    internal void InsertGroupFile(string file)
    {
        // The group is read before Checkpoint, so a failed read leaves no undo step; its layers
        // are added on top of the stack.
        var members = ReusableGroups.Instantiate(file, Scene, Art);
        Checkpoint();
        Scene.Layers.AddRange(members);
        Selected = members.FirstOrDefault(l => l.Kind == LayerKind.Text) ?? members[0];
        RefreshAll();
    }

    void ExportGroup()
    {
        // The background layer cannot be exported this way.
        if (Selected == null || Selected.Id == Scene.BackgroundLayerId)
        {
            MessageBox.Show(this, "Select a group member or an artwork layer first."); return;
        }
        StopPlayback(false);
        using var dialog = new SaveFileDialog { Filter = "Transparent PNG|*.png", DefaultExt = "png", FileName = SafeName(Selected.GroupName ?? Selected.Name) };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { ExportSelection(dialog.FileName); }
        catch (Exception ex) { Error(ex); }
    }

    internal void ExportSelection(string path)
    {
        var layer = Selected ?? throw new InvalidOperationException("Select a layer first.");
        // Renders only the selected unit, at the current playhead, into an image that is disposed
        // after writing.
        using var picture = ReusableGroups.Artwork(ReusableGroups.Capture(Scene, Unit(layer), layer.GroupName ?? layer.Name), Art, Playhead);
        // Writes through a temporary file handed to the save callback.
        ProjectFile.Atomic(path, temp => picture.Save(temp, System.Drawing.Imaging.ImageFormat.Png));
    }

    /// <summary>
    /// Copies the selected layer's whole unit with fresh Ids, an 18 px offset and no lock, and puts
    /// the copies just above the unit.
    /// </summary>
    void Duplicate()
    {
        var first = Selected; if (first == null) return;
        var members = Unit(first);
        var copies = members.Select(l => l.Copy()).ToList();
        Checkpoint();
        foreach (var copy in copies) { copy.Id = Guid.NewGuid().ToString("N"); copy.Name += " copy"; copy.Locked = false; copy.X += 18; copy.Y += 18; }
        // Copies of a group form a new group named after the original plus " copy", separate from
        // the source group.
        if (first.GroupId != null) ReusableGroups.Bind(copies, (first.GroupName ?? "Group") + " copy");
        Scene.Layers.InsertRange(Scene.Layers.IndexOf(members[^1]) + 1, copies);
        // Selects the copy at the same position in the unit as the layer that was selected.
        Selected = copies[members.IndexOf(first)];
        RefreshAll();
    }

    void Delete()
    {
        var selected = Selected;
        if (selected == null) return;
        var members = Unit(selected);
        // A unit with any locked member is not deleted, and no message is shown.
        if (members.Any(m => m.Locked)) return;
        Checkpoint();
        Scene.Layers.RemoveAll(members.Contains);
        Selected = null; RefreshAll();
    }

    /// <summary>
    /// Moves the selected unit one step up (delta 1) or down (delta -1) past the neighbouring unit,
    /// never below the background.
    /// </summary>
    void Reorder(int delta)
    {
        var selected = Selected; if (selected == null) return;
        var members = Unit(selected);
        if (members.Any(m => m.Locked)) return;
        // The first and last members are taken as the unit's lower and upper ends.
        var target = Scene.Layers.IndexOf(delta > 0 ? members[^1] : members[0]) + delta;
        if (target < 0 || target >= Scene.Layers.Count || Scene.Layers[target].Id == Scene.BackgroundLayerId) return;
        var other = Unit(Scene.Layers[target]);
        Checkpoint(); Scene.Layers.RemoveAll(members.Contains);
        // With [bg, A, B, C, D] and unit [B, C] moving up, the neighbour is D; after removal [bg,
        // A, D] the unit goes after D, giving [bg, A, D, B, C].
        Scene.Layers.InsertRange(delta > 0 ? Scene.Layers.IndexOf(other[^1]) + 1 : Scene.Layers.IndexOf(other[0]), members);
        RefreshAll();
    }

    public void EditText() { textEditor?.Focus(); textEditor?.SelectAll(); }

    /// <summary>
    /// Global shortcuts are handled first; Delete, Space and the arrow keys act only while the
    /// canvas or layer list has focus, so they still work normally in inspector fields.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        if (key == Keys.F1) { OpenManual(this); return true; }
        switch (key)
        {
            case Keys.Control | Keys.S: Save(false); return true;
            case Keys.Control | Keys.Shift | Keys.S: Save(true); return true;
            case Keys.Control | Keys.O: Open(); return true;
            case Keys.Control | Keys.N: NewDesign(); return true;
            case Keys.Control | Keys.Z: History(false); return true;
            case Keys.Control | Keys.Y: History(true); return true;
            case Keys.Control | Keys.D: Duplicate(); return true;
        }
        if (canvas.Focused || layers.Focused)
        {
            if (key == Keys.Delete) { Delete(); return true; }
            if (key == Keys.Space) { TogglePlay(); return true; }
            var code = key & Keys.KeyCode;
            // Arrows move 1 px, or 10 px with Shift held.
            var step = (key & Keys.Shift) != 0 ? 10 : 1;
            var selected = Selected;
            if (selected is { Locked: false } && code is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
            {
                // A locked member anywhere in the unit blocks the move, but the key is still
                // consumed.
                if (Unit(selected).Any(m => m.Locked)) return true;
                // Each arrow press is its own undo step.
                Checkpoint();
                var dx = code == Keys.Right ? step : code == Keys.Left ? -step : 0;
                var dy = code == Keys.Down ? step : code == Keys.Up ? -step : 0;
                Nudge(selected, dx, dy);
                ShowProperties(); canvas.Invalidate(); return true;
            }
        }
        return base.ProcessCmdKey(ref msg, key);
    }

    internal static void OpenManual(Form owner)
    {
        var manual = Path.Combine(AppContext.BaseDirectory, "SOLVERO Slide Studio User Manual.pdf");
        // Mono's shell execute runs the file itself; elsewhere than Windows the desktop's opener does.
        try { Process.Start(Compat.Windows ? new ProcessStartInfo(manual) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + manual + "\"") { UseShellExecute = false }); }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "User manual"); }
    }

    /// <summary>
    /// Moves every member of the layer's unit by the same offset, keeping a group together.
    /// </summary>
    internal void Nudge(Layer selected, float dx, float dy)
    {
        foreach (var m in Unit(selected)) { m.X += dx; m.Y += dy; }
    }

    void Export(string ext)
    {
        StopPlayback(false);
        // ext starts with a dot: ".gif" gives the filter "GIF file|*.gif" and a file name of the
        // safe title plus ".gif".
        using var dialog = new SaveFileDialog { Filter = ext[1..].ToUpperInvariant() + " file|*" + ext, DefaultExt = ext[1..], FileName = SafeName(Scene.Title) + ext };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        using var worker = new ExportDialog(dialog.FileName, Scene, Art, Playhead);
        worker.ShowDialog(this);
        // The export dialog does the work and keeps any exception in Failure; it is shown as a
        // warning after the dialog closes.
        if (worker.Failure != null) Error(worker.Failure);
    }

    protected override void Dispose(bool disposing)
    {
        // Also releases the assets of the current design, which this window owns.
        if (disposing) { autosave.Dispose(); timer.Dispose(); tips.Dispose(); Art.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Readable names for entrance effects; values without a special name fall back to their enum
    /// name. Effect dropdowns map a chosen label back to the enum by matching these strings.
    /// </summary>
    static string EffectLabel(Entrance e) => e switch
    {
        Entrance.FlyUp => "Fly in from below",
        Entrance.FlyLeft => "Fly in from left",
        Entrance.Wipe => "Wipe right",
        Entrance.Pulse => "Pulse (repeat)",
        Entrance.WhipSlide => "Whip Slide",
        _ => e.ToString()
    };

    /// <summary>
    /// Rebuilds the whole inspector for the current selection: canvas settings when nothing is
    /// selected, background tools for the background layer, otherwise the layer's properties.
    /// </summary>
    public void ShowProperties()
    {
        inspector.SuspendLayout();
        // The old controls are disposed after removal; textEditor is cleared because its box was
        // one of them.
        var obsolete = inspector.Controls.Cast<Control>().ToList();
        inspector.Controls.Clear();
        foreach (var control in obsolete) control.Dispose();
        textEditor = null;
        var grid = Ui.Grid(1);
        grid.Dock = DockStyle.Top; grid.AutoSize = true; grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid.Padding = new Padding(15, 10, 15, 16); grid.BackColor = Ui.Panel;
        void Head(string text) => Ui.Row(grid, Ui.Label(text, 12, true), 39);
        void Label(string text) => Ui.Row(grid, Ui.Label(text, 8.5F, false, Ui.Muted), 23);
        // Any settings change ripples through the canvas, layer list and title alike.
        void Dirty() { canvas.Invalidate(); layers.Invalidate(); UpdateTitle(); }
        // Each box adds one undo step per editing run: recordedGeneration starts at -1, so the
        // first change checkpoints; later keystrokes skip it until focus leaves or a save raises
        // saveGeneration.
        TextBox Text(string value, Action<string> set, bool multi = false)
        {
            int recordedGeneration = -1;
            var box = new TextBox { Text = value, Multiline = multi, Dock = DockStyle.Fill, BackColor = Ui.Field, ForeColor = Ui.Text, BorderStyle = BorderStyle.FixedSingle, Font = boxFont, Margin = new(1, 2, 1, 2), ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None, AcceptsReturn = multi };
            box.Leave += (_, _) => recordedGeneration = -1;
            box.TextChanged += (_, _) =>
            {
                if (recordedGeneration != saveGeneration) { Checkpoint(); recordedGeneration = saveGeneration; }
                set(box.Text);
                Dirty();
            };
            Ui.Row(grid, box, multi ? 68 : 30); return box;
        }
        NumericUpDown Num(float value, decimal min, decimal max, int decimals, Action<float> set)
        {
            var n = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : .1M, BackColor = Ui.Field, ForeColor = Ui.Text, BorderStyle = BorderStyle.FixedSingle, Font = boxFont, Dock = DockStyle.Fill, Margin = new(1, 2, 2, 2) };
            // The start value is clamped into range and set before the handler is added, so
            // building the control adds no undo step; each later change adds one.
            n.Value = Math.Clamp((decimal)value, min, max);
            n.ValueChanged += (_, _) => { Checkpoint(); set((float)n.Value); Dirty(); };
            return n;
        }
        ComboBox Combo(string[] names, string current, Action<string> set)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, BackColor = Ui.Field, ForeColor = Ui.Text, FlatStyle = FlatStyle.Flat, IntegralHeight = false, DropDownHeight = 240 };
            // The current item is set before the handler is added, for the same reason.
            c.Items.AddRange(names); c.SelectedItem = current;
            c.SelectedIndexChanged += (_, _) => { if (c.SelectedItem is string s) { Checkpoint(); set(s); Dirty(); } };
            return c;
        }
        Button Color(string label, string value, Action<string> set)
        {
            var b = Ui.Button(label, static () => { });
            void Show(string hex)
            {
                var c = Painter.ColorOf(hex);
                b.BackColor = c;
                // Picks black text on bright colours (brightness over 0.57) and white otherwise,
                // so the hex label stays readable.
                b.ForeColor = c.GetBrightness() > .57 ? System.Drawing.Color.Black : System.Drawing.Color.White;
                b.Text = label + "   " + hex;
            }
            Show(value);
            b.Click += (_, _) =>
            {
                using var dialog = new ColorDialog { Color = b.BackColor, FullOpen = true };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Checkpoint(); var hex = Painter.Hex(dialog.Color); set(hex); Show(hex); Dirty();
            };
            return b;
        }
        void Pair(string left, string right, Control a, Control b)
        {
            Ui.Row(grid, Ui.Strip((Ui.Label(left, 8.5F, false, Ui.Muted), 0), (Ui.Label(right, 8.5F, false, Ui.Muted), 0)), 22);
            Ui.Row(grid, Ui.Strip((a, 0), (b, 0)), 29);
        }
        // A layer's ongoing motion, named plainly and saved on that layer.
        void Motion(Layer layer)
        {
            Label("Ongoing motion");
            var motions = Enum.GetValues<MotionKind>();
            // Labels are shown in the dropdown and mapped back to the enum by matching the chosen
            // label.
            var motion = Combo(motions.Select(MotionPainter.Label).ToArray(), MotionPainter.Label(layer.Motion),
                label => layer.Motion = motions.First(m => MotionPainter.Label(m) == label));
            motion.AccessibleName = "Ongoing motion";
            Ui.Row(grid, motion, 31);
            Label("Motion strength (%)");
            Ui.Row(grid, Num(layer.Strength, 1, 100, 0, v => layer.Strength = (int)v), 29);
        }
        if (Selected == null)
        {
            Head("Canvas settings");
            Label("Design name"); Text(Scene.Title, x => Scene.Title = x);
            Label("Canvas size"); var current = Scene.Width + " × " + Scene.Height;
            var preferred = new[] { "1280 × 768", "1280 × 720", "1920 × 1080", "1080 × 1080", "1080 × 1920" };
            // The current size is offered too; Distinct drops it when it already matches a preset.
            var options = preferred.Append(current).Distinct().ToArray();
            Ui.Row(grid, Combo(options, current, v =>
            {
                // "1920 × 1080" splits on × into "1920 " and " 1080"; int.Parse accepts the spaces
                // around the digits.
                var parts = v.Split('×'); var newW = int.Parse(parts[0]); var newH = int.Parse(parts[1]);
                // Layers scale by the ratio of new to old size; text size, outline and shadow use
                // the smaller ratio so they do not stretch: 1280×720 to 1080×1080 gives sx
                // 0.84375, sy 1.5 and a factor of 0.84375.
                var sx = (float)newW / Scene.Width; var sy = (float)newH / Scene.Height;
                foreach (var l in Scene.Layers)
                {
                    // The background layer is set to the new canvas size, not scaled.
                    if (l.Id == Scene.BackgroundLayerId) { l.W = newW; l.H = newH; continue; }
                    l.X *= sx; l.W *= sx; l.Y *= sy; l.H *= sy;
                    l.Size = Math.Clamp(l.Size * Math.Min(sx, sy), 1, 2000);
                    l.Outline *= Math.Min(sx, sy);
                    l.Shadow = l.Shadow?.Scale(Math.Min(sx, sy));
                }
                Scene.Width = newW; Scene.Height = newH;
            }), 31);
            Label("Duration (seconds)"); Ui.Row(grid, Num(Scene.Duration, 1, 60, 0, v =>
            {
                var old = Scene.Duration; Scene.Duration = (int)v;
                // A playhead at the old end follows to the new end; otherwise it is clamped: 10 s
                // to 15 s moves 10 to 15, while 4 stays 4 and, with a 3 s duration, becomes 3.
                Playhead = Playhead == old ? Scene.Duration : Math.Min(Playhead, v); UpdateTime();
            }), 29);
            Label("Background");
            Ui.Row(grid, Color("Canvas", Scene.Background, v => Scene.Background = v), 36);
            if (Scene.BackgroundLayerId != null)
                Ui.Row(grid, Ui.Button("Edit background image", () => SelectLayer(Scene.Layers.Find(item => item.Id == Scene.BackgroundLayerId))), 36);
        }
        else if (Selected.Id == Scene.BackgroundLayerId)
        {
            Head("Canvas background");
            Motion(Selected);
            Ui.Row(grid, Ui.Button("Adjust crop…", EditCrop), 36);
            Ui.Row(grid, Ui.Button("Replace image…", () => ChooseImage(true)), 36);
            Ui.Row(grid, Ui.Button("Remove background image", RemoveCanvasBackground), 36);
        }
        else
        {
            var l = Selected;
            void EditStyle()
            {
                // The style dialog gets a callback that renders the current frame at the playhead.
                using var dialog = new StyleDialog(HeadlineStyle.From(l), l.Text, () => Painter.Frame(Scene, Art, Playhead));
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Checkpoint(); dialog.Result.Apply(l); RefreshAll();
            }
            Head(l.Kind == LayerKind.Image ? "Image layer" : l.Kind == LayerKind.Text ? "Text layer" : "Shape layer");
            if (l.Kind == LayerKind.Text && !l.Locked) Ui.Row(grid, Ui.Button("Headline style…", EditStyle), 36);
            if (l.GroupId != null)
            {
                Ui.Row(grid, Ui.Label("Group · " + l.GroupName, 9, true, Ui.Mint), 25);
                if (Unit(l).Any(m => m.Kind == LayerKind.Text && !m.Locked)) Ui.Row(grid, Ui.Button("Edit group text…", EditGroupText), 34);
            }
            if (l.Kind == LayerKind.Image) Ui.Row(grid, Ui.Button("Set as canvas background", SetCanvasBackground), 36);
            var locked = new CheckBox { Text = "Lock layer", Checked = l.Locked, ForeColor = Ui.Text, Dock = DockStyle.Fill };
            // Rebuilds the inspector, because locked layers show fewer controls.
            locked.CheckedChanged += (_, _) => { Checkpoint(); l.Locked = locked.Checked; ShowProperties(); Dirty(); };
            Ui.Row(grid, locked, 28);
            Head("Animation");
            var timingLabel = Ui.Label("", 8.5F, false, Ui.Muted);
            // For Pulse the second timing value is the cycle length; for other effects it is the
            // effect's length.
            void Timing() => timingLabel.Text = l.Effect == Entrance.Pulse ? "Cycle (seconds)" : "Length (seconds)";
            var effect = Combo(Enum.GetValues<Entrance>().Select(EffectLabel).ToArray(), EffectLabel(l.Effect), v => { l.Effect = Enum.GetValues<Entrance>().First(e => EffectLabel(e) == v); Timing(); });
            effect.AccessibleName = "Layer animation";
            Ui.Row(grid, effect, 31);
            Ui.Row(grid, Ui.Strip((Ui.Label("Start (seconds)", 8.5F, false, Ui.Muted), 0), (timingLabel, 0)), 22);
            Ui.Row(grid, Ui.Strip((Num(l.Start, 0, 60, 1, v => l.Start = v), 0), (Num(l.Seconds, .1M, 60, 2, v => l.Seconds = v), 0)), 29);
            Motion(l); Timing();
            if (l.Kind == LayerKind.Image)
            {
                var frame = new CheckBox { Text = "Use as picture frame", Dock = DockStyle.Fill, Checked = l.PictureFrame, Enabled = !l.Locked };
                frame.CheckedChanged += (_, _) =>
                {
                    Checkpoint(); l.PictureFrame = frame.Checked;
                    ShowProperties(); Dirty();
                };
                Ui.Row(grid, frame, 30);
                // Locked non-frame images get no Replace button, matching the rule in
                // ApplyArtwork.
                if (!l.Locked || l.PictureFrame) Ui.Row(grid, Ui.Button("Replace image…", () => ChooseImage(true)), 36);
                if (l.PictureFrame) { Ui.Row(grid, Ui.Button("Adjust crop…", EditCrop), 35); Ui.Row(grid, Ui.Label("Drop an image onto this frame.", 8.5F, false, Ui.Muted), 23); }
            }
            if (!l.Locked)
            {
                Label("Layer name"); Text(l.Name, v => l.Name = v);
                if (l.Kind == LayerKind.Text)
                {
                    Label("Text"); textEditor = Text(l.Text, v => l.Text = v, true);
                    Label("Windows font");
                    Ui.Row(grid, Combo(Fonts, l.Font, v => l.Font = v), 30);
                    var bold = new CheckBox { Text = "Bold", Checked = l.Bold, Dock = DockStyle.Fill };
                    bold.CheckedChanged += (_, _) => { Checkpoint(); l.Bold = bold.Checked; Dirty(); };
                    Pair("Size (px)", "Style", Num(l.Size, 1, 2000, 0, v => l.Size = v), bold);
                    Label("Alignment");
                    Ui.Row(grid, Combo(Enum.GetNames<Align>(), l.Align.ToString(), v => l.Align = Enum.Parse<Align>(v)), 30);
                }
                if (l.Kind != LayerKind.Image) Ui.Row(grid, Color("Fill", l.Fill, v => l.Fill = v), 35);
                else if (!ImageAnimator.CanAnimate(Art[l.Asset].Image))
                {
                    var removal = Ui.Button("Remove solid background", () =>
                    {
                        try { UseWaitCursor = true;
                            // The processed picture is stored as a new asset before the
                            // checkpoint; if processing throws, nothing changes.
                            string id = Art.Add(BackgroundRemoval.Run(Art[l.Asset].Image)); Checkpoint();
                            l.Asset = id; Dirty(); }
                        catch (Exception ex) { Error(ex); }
                        finally { UseWaitCursor = false; }
                    });
                    tips.SetToolTip(removal, "Removes the upper-left color where it touches the edges.");
                    Ui.Row(grid, removal, 34);
                }
                if (l.Kind == LayerKind.Text)
                {
                    Label("Text outline (px)"); Ui.Row(grid, Num(l.Outline, 0, 40, 1, v => l.Outline = v), 28);
                    Ui.Row(grid, Color("Outline", l.Stroke, v => l.Stroke = v), 34);
                }
                Head("Position & size");
                Pair("Left (px)", "Top (px)", Num(l.X, -16000, 16000, 0, v => l.X = v), Num(l.Y, -16000, 16000, 0, v => l.Y = v));
                Pair("Width (px)", "Height (px)", Num(l.W, 1, 16000, 0, v => l.W = v), Num(l.H, 1, 16000, 0, v => l.H = v));
            }
        }
        // The finished grid is added at the end, and layout resumes once, so the panel lays out in
        // one pass.
        inspector.Controls.Add(grid);
        inspector.ResumeLayout();
    }
}
