/*
 * A dialog for picking a saved group file. It lists `.sggroup` files from the user's group folder
 * and from the bundled starter folder, and shows a cropped preview of the selected one. FilePath
 * is set either from the list or from a file browser, and only together with an OK result.
 */
using System.Text.Json;

namespace SlideStudio;

internal sealed class GroupPicker : Form
{
    private readonly ListBox list = new() { Dock = DockStyle.Fill, BackColor = Ui.Dark, ForeColor = Ui.Text, DisplayMember = nameof(Entry.Label) };
    private readonly PictureBox preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Workspace };

    /// <summary>
    /// Left unset unless the dialog closes with OK.
    /// </summary>
    internal string FilePath { get; private set; }

    internal GroupPicker()
    {
        Ui.FormStyle(this);
        Text = "My Groups";
        ClientSize = new(600, 340);
        var root = Ui.Grid(); root.Padding = new(14); Controls.Add(root);
        Ui.Row(root, Ui.Label("Insert a reusable group", 14, true), 40);
        Ui.Row(root, Ui.Strip((list, 245), (preview, 0)));
        var insert = Ui.Button("Insert group", () =>
        {
            if (list.SelectedItem is Entry entry) { FilePath = entry.Path; DialogResult = DialogResult.OK; }
        }, true);
        list.DoubleClick += (_, _) => insert.PerformClick();
        list.SelectedIndexChanged += (_, _) =>
        {
            // The previous preview bitmap is disposed before it is replaced, so switching entries
            // does not pile up images.
            preview.Image?.Dispose(); preview.Image = null;
            if (list.SelectedItem is not Entry selected) return;
            try
            {
                var (scene, assets) = ProjectFile.Open(selected.Path);
                using (assets)
                {
                    // The preview is drawn at the group's end time. Artwork throws
                    // InvalidOperationException when nothing is visible there, and the filter
                    // below catches that, leaving the preview blank.
                    preview.Image = ReusableGroups.Artwork(scene, assets, scene.Duration);
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or ArgumentException or JsonException) { }
        };
        // User groups come before starters. Within each folder, files are sorted by path, and
        // starter entries get a label prefix.
        foreach (var folder in new[] { ReusableGroups.Root, ReusableGroups.Starters })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.GetFiles(folder, "*.sggroup").Order())
            {
                list.Items.Add(new Entry((folder == ReusableGroups.Starters ? "Starter · " : "") + Path.GetFileNameWithoutExtension(file), file));
            }
        }
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        var browse = Ui.Button("Browse…", () =>
        {
            using var dialog = new OpenFileDialog { Filter = "Slide Studio group|*.sggroup" };
            // A browsed file skips the list entirely and may lie outside both folders.
            if (dialog.ShowDialog(this) == DialogResult.OK) { FilePath = dialog.FileName; DialogResult = DialogResult.OK; }
        }, false);
        Ui.Row(root, Ui.Strip((browse, 90), (new Panel(), 0), (Ui.Button("Cancel", () => DialogResult = DialogResult.Cancel), 82), (insert, 105)), 42);
        AcceptButton = insert;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { preview.Image?.Dispose(); preview.Image = null; }
        base.Dispose(disposing);
    }

    private sealed record Entry(string Label, string Path);
}
