/*
 * Lists the recovery copies that the store reports and lets the user save one under a new file
 * name, discard it, or keep it for later. Choose loads the entries and shows the dialog modally.
 * It returns the written path only when SaveCopy succeeded and set the result to OK, and Browse
 * then opens that path in the editor chosen by its extension. A writing flag blocks a second save,
 * and blocks closing, while the copy runs on a background thread. RecoveryCapture snapshots a
 * slide or video project together with stream factories for its media.
 */
namespace SlideStudio;

sealed class RecoveryDialog : Form
{
    readonly ListView projects = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Ui.Dark, ForeColor = Ui.Text };
    /// <summary>
    /// Shows the path of the project the copy came from, or a note when it had none.
    /// </summary>
    readonly Label original = Ui.Label("", 9, false, Ui.Muted);
    readonly Button recover;
    readonly Button discard;
    /// <summary>
    /// Set only after RecoveryStore.Recover returns, so Choose never hands back a path that was not
    /// written.
    /// </summary>
    string? result;
    /// <summary>
    /// True while Recover runs in the background; FormClosing and SaveCopy both check it.
    /// </summary>
    bool writing;

    /// <summary>
    /// Null unless exactly one row is selected; each row's Tag holds its RecoveryEntry.
    /// </summary>
    RecoveryEntry? Selected => projects.SelectedItems.Count == 1 ? projects.SelectedItems[0].Tag as RecoveryEntry : null;

    internal RecoveryDialog(List<RecoveryEntry> entries)
    {
        Ui.FormStyle(this);
        Text = "Recover projects";
        ClientSize = new(680, 340);
        MinimumSize = new(545, 300);
        var layout = Ui.Grid();
        layout.Padding = new(14);
        Controls.Add(layout);
        Ui.Row(layout, Ui.Label("Recover a slide or video", 15, true), 35);
        Ui.Row(layout, Ui.Label("Choose a recovery copy to save and open as an editable project.", 9.5F), 32);
        projects.Columns.Add("Project", 270);
        projects.Columns.Add("Type", 85);
        projects.Columns.Add("Last autosave", 195);
        Ui.Row(layout, projects);
        Ui.Row(layout, original, 38);
        // The task returned by SaveCopy is dropped, which is acceptable because SaveCopy catches
        // its own errors and shows them.
        recover = Ui.Button("Recover as…", () => SaveCopy(), true);
        discard = Ui.Button("Discard…", Discard);
        var close = Ui.Button("Keep for later", Close);
        Ui.Row(layout, Ui.Strip((discard, 95), (new Panel(), 0), (close, 123), (recover, 119)), 41);
        AcceptButton = recover;
        CancelButton = close;
        projects.SelectedIndexChanged += (_, _) => UpdateSelection();
        // Double-click goes through the same guards as the button, so it does nothing on an
        // unreadable row.
        projects.DoubleClick += (_, _) => _ = SaveCopy();
        FormClosing += (_, e) => e.Cancel = writing;
        foreach (var entry in entries)
        {
            var item = new ListViewItem(entry.Title) { Tag = entry };
            // Unreadable copies carry an empty extension and show as Unknown.
            item.SubItems.Add(entry.Extension switch { ".sgslide" => "Slide", ".sgclip" => "Video", _ => "Unknown" });
            item.SubItems.Add(entry.Saved.ToString("g"));
            projects.Items.Add(item);
        }
        Shown += (_, _) =>
        {
            // When the list comes from Choose it is sorted newest first, so the most recent copy
            // is preselected.
            if (projects.Items.Count > 0) projects.Items[0].Selected = true;
            UpdateSelection();
        };
    }

    void UpdateSelection()
    {
        var entry = Selected;
        // An empty extension marks an unreadable copy, which can only be discarded.
        recover.Enabled = entry != null && entry.Extension.Length > 0;
        discard.Enabled = entry != null;
        original.Text = entry == null ? "" : entry.Original ?? "This project had never been saved.";
    }

    void Discard()
    {
        // No is the default button, so pressing Enter does not delete.
        if (Selected is not { } entry || MessageBox.Show(this, $"Delete the recovery copy of “{entry.Title}”?", "Discard recovery copy",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            RecoveryStore.Discard(entry);
            // The row is removed only after the store deleted the copy; on an exception the row
            // stays and the message is shown.
            projects.Items.Remove(projects.SelectedItems[0]);
            // Closing without setting DialogResult leaves it not OK, so Choose returns null.
            if (projects.Items.Count == 0) Close();
            else projects.Items[0].Selected = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text);
        }
    }

    async Task SaveCopy()
    {
        if (writing || Selected is not { Extension.Length: > 0 } entry) return;
        // Characters invalid in file names become underscores, e.g. "Q1/Q2" becomes "Q1_Q2".
        var name = string.Concat(entry.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        using var picker = new SaveFileDialog
        {
            Filter = $"Editable project|*{entry.Extension}",
            DefaultExt = entry.Extension[1..],
            FileName = name + " (recovered)" + entry.Extension,
            Title = "Save recovered project under a new name",
            OverwritePrompt = false
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        writing = true;
        // Controls[0] is the layout grid added first, so this disables the list and every button
        // at once.
        Controls[0].Enabled = false;
        UseWaitCursor = true;
        try
        {
            await Task.Run(() => RecoveryStore.Recover(entry, picker.FileName));
            result = picker.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            writing = false;
            Controls[0].Enabled = true;
            UseWaitCursor = false;
        }
        // Closing happens after the finally block has reset writing; closing earlier would be
        // cancelled by the FormClosing handler.
        if (result != null)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// At startup an empty store is silent; when opened from a menu the user is told nothing is
    /// waiting.
    /// </summary>
    internal static string? Choose(IWin32Window? owner, bool startup)
    {
        try
        {
            var entries = RecoveryStore.Available();
            if (entries.Count == 0)
            {
                if (!startup) MessageBox.Show(owner, "There are no projects waiting for recovery.", "Recover projects");
                return null;
            }
            using var dialog = new RecoveryDialog(entries);
            return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.result : null;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Project recovery");
            return null;
        }
    }

    /// <summary>
    /// Only a case-insensitive .sgclip opens the video editor; any other extension opens
    /// MainWindow.
    /// </summary>
    internal static Form Editor(string file) => Path.GetExtension(file)
        .Equals(".sgclip", StringComparison.OrdinalIgnoreCase) ? new VideoWindow(file) : new MainWindow(file);

    internal static void Browse(Form owner)
    {
        var file = Choose(owner, false);
        if (file == null) return;
        using var editor = Editor(file);
        editor.ShowDialog(owner);
    }
}

sealed record RecoveryDocument(string Title, string? Original, Scene? Slide, VideoProject? Video);
sealed record RecoveryCapture(RecoveryDocument Document, Dictionary<string, Func<Stream>> Media)
{
    /// <summary>
    /// Image bytes are captured at this point. Each factory returns a new read-only MemoryStream
    /// over the same array, and Distinct keeps Add from throwing on an asset that several layers
    /// share. A context turns the title "Intro" into "Deck · Intro".
    /// </summary>
    internal static RecoveryCapture ForSlide(Scene scene, Assets art, string? path, string? context = null)
    {
        var document = scene.Copy();
        var media = new Dictionary<string, Func<Stream>>();
        foreach (var name in document.Layers.Where(l => l.Kind == LayerKind.Image).Select(l => l.Asset).Distinct())
        {
            var bytes = art[name].Data;
            media.Add(name, () => new MemoryStream(bytes, false));
        }
        return new(new(context == null ? document.Title : context + " · " + document.Title, path, document, null), media);
    }

    /// <summary>
    /// Unlike slides, each media factory opens the workspace file only when it is called. The title
    /// falls back to "Untitled video" when there is no path.
    /// </summary>
    internal static RecoveryCapture ForVideo(VideoProject project, VideoWorkspace workspace, string? path)
    {
        var document = project.Copy();
        var media = new Dictionary<string, Func<Stream>>();
        foreach (var name in VideoWorkspace.MediaFiles(document))
        {
            var file = workspace.PathFor(name);
            media.Add(name, () => File.OpenRead(file));
        }
        return new(new(path == null ? "Untitled video" : Path.GetFileNameWithoutExtension(path), path, null, document), media);
    }
}
