namespace SlideStudio;

public sealed partial class MainWindow
{
    /// <summary>
    /// Opens <paramref name="file"/>, or the first starter template. A timeline that edits one of
    /// its slides passes its own name as <paramref name="context"/> and hears of each save through
    /// <paramref name="saveEmbedded"/>.
    /// </summary>
    internal MainWindow(string? file, string? context, Action<string, Scene>? saveEmbedded)
    {
        this.saveEmbedded = saveEmbedded;
        Ui.FormStyle(this);
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(1000, 640);
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1380, 860);
        Size = new Size(Math.Min(1380, area.Width), Math.Min(860, area.Height));
        Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "studio.ico"));

        timer = new System.Windows.Forms.Timer { Interval = 33 };
        canvas = new CanvasView(this);
        inspector = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Panel };
        layers = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 46, IntegralHeight = false,
            BackColor = Ui.Panel, ForeColor = Ui.Text, BorderStyle = BorderStyle.None };
        title = Ui.Label("", 16, true);
        title.Padding = new Padding(12, 0, 0, 0);
        dimensions = Ui.Label("", 9, false, Ui.Muted);
        time = Ui.Label("", 10, true);
        scrub = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None };
        play = Ui.Button("Play", TogglePlay, true);
        loopPreview = new CheckBox { Text = "Loop preview", Dock = DockStyle.Fill, ForeColor = Ui.Text };
        // A null capture means nothing to record: the design has no unsaved edits.
        autosave = new Autosave(() => dirty ? RecoveryCapture.ForSlide(Scene, Art, filename, context) : null,
            note => { recoveryNote = note; UpdateTitle(); });

        var root = Ui.Grid(1);
        Controls.Add(root);
        var top = Ui.Strip((title, 0), (Ui.Button("New", () => NewDesign()), 60), (Ui.Button("My Templates", () => NewDesign(true)), 110),
                           (Ui.Button("Open", Open), 62), (Ui.Button("Save", () => Save(false)), 60), (Ui.Button("Save as…", () => Save(true)), 80),
                           (Ui.Button("Undo", () => History(false)), 60), (Ui.Button("Redo", () => History(true)), 60),
                           (Ui.Button("Recovery…", () => RecoveryDialog.Browse(this)), 88), (Ui.Button("PNG", () => Export(".png")), 56),
                           (Ui.Button("GIF", () => Export(".gif")), 52), (Ui.Button("Export MP4", () => Export(".mp4"), true), 104));
        top.BackColor = Ui.Dark;
        top.Padding = new Padding(8, 4, 8, 4);
        Ui.Row(root, top, 52);

        var middle = Ui.Grid(1);
        middle.BackColor = Ui.Workspace;
        dimensions.Padding = new Padding(24, 0, 0, 0);
        Ui.Row(middle, dimensions, 26);
        Ui.Row(middle, canvas, 0);
        Ui.Row(middle, Ui.Strip((play, 82), (scrub, 0), (time, 110), (loopPreview, 120)), 40);
        Ui.Row(root, Ui.Strip((BuildLeft(), 250), (middle, 0), (inspector, 300)), 0);

        layers.DrawItem += DrawLayer;
        // Rows chosen by the user select their layer; the updating flag marks changes made from code.
        layers.SelectedIndexChanged += (_, _) => { if (!updating && layers.SelectedItem is Layer l) SelectLayer(l); };
        scrub.ValueChanged += (_, _) => { if (!updating) Seek(scrub.Value * Scene.Duration / 1000.0); };
        // The playhead runs from where play started. At the end it wraps to 0 while Loop preview is
        // checked, and otherwise stops exactly on the last frame.
        timer.Tick += (_, _) =>
        {
            Playhead = from + clock.Elapsed.TotalSeconds;
            if (Playhead >= Scene.Duration)
            {
                if (!loopPreview.Checked) { StopPlayback(true); return; }
                from = 0; Playhead = 0; clock.Restart();
            }
            UpdateTime();
        };
        Shown += (_, _) => autosave.Start();
        FormClosing += (_, e) => { if (!Abandon()) e.Cancel = true; };
        FormClosed += (_, _) => autosave.Clear();

        var assets = new Assets();
        Replace(Templates.Make(0, assets), assets, null);
        if (file != null) LoadFile(file);
    }
}
