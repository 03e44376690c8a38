/*
 * A non-modal window that scans the configured library folders in the background, shows them as a
 * folder tree, filters the scanned items by folder, media type and search text, and shows the
 * results as thumbnail tiles, 24 per page. Reload replaces the item list and rebuilds the tree,
 * then Filter computes the matches and ShowPage fills the current page, after which FillThumbnails
 * loads images one at a time into a bounded cache. Two cancellation sources, scan and loading, let
 * a newer reload or page change abandon older work, and each async method clears its field only if
 * it still owns it. A selected item can be previewed, inserted through the supplied callback, or
 * dragged out as a file drop.
 */
namespace SlideStudio;

internal sealed class MediaBrowser : Form
{
    /// <summary>
    /// Page count is a ceiling division in ShowPage, so 50 matches give (50 + 23) / 24 = 3 pages.
    /// </summary>
    private const int PageSize = 24;
    private readonly TreeView folders = new()
    {
        Dock = DockStyle.Fill,
        HideSelection = false,
        ShowNodeToolTips = true,
        BackColor = Ui.Dark,
        ForeColor = Ui.Text,
        BorderStyle = BorderStyle.None,
        AccessibleName = "Library folders"
    };
    private readonly TextBox search = new()
    {
        Dock = DockStyle.Fill,
        AccessibleName = "Search media"
    };
    private readonly ComboBox type = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Media type"
    };
    private readonly ListView tiles = new()
    {
        Dock = DockStyle.Fill,
        View = View.LargeIcon,
        MultiSelect = false,
        HideSelection = false,
        ShowItemToolTips = true,
        BackColor = Ui.Workspace,
        ForeColor = Ui.Text,
        BorderStyle = BorderStyle.None,
        AccessibleName = "Media thumbnails"
    };
    private readonly ImageList icons = new()
    {
        ImageSize = new Size(144, 90),
        ColorDepth = ColorDepth.Depth32Bit
    };
    private readonly Label count = Ui.Label("", 9F, false, Ui.Muted);
    private readonly Label selection = Ui.Label("Select an item.");
    private readonly Button previous;
    private readonly Button next;
    private readonly Button add;
    private readonly Button preview;
    private readonly Button remove;
    /// <summary>
    /// Cache keyed by path using the library's path comparer, capped at 96 entries in
    /// FillThumbnails, and disposed in ClearThumbnails on every reload and on Dispose.
    /// </summary>
    private readonly Dictionary<string, Bitmap> thumbnails =
        new(MediaLibrary.Paths);
    /// <summary>
    /// Callback that InsertSelected awaits with the chosen item.
    /// </summary>
    private readonly Func<LibraryItem, Task> insert;
    private readonly bool timeline;
    private readonly string preferences;
    /// <summary>
    /// Roots as last read from preferences; all holds the full scan result, and matches holds the
    /// filtered subset that ShowPage pages through.
    /// </summary>
    private string[] roots = [];
    private List<LibraryItem> all = [];
    private List<LibraryItem> matches = [];
    private int page;
    /// <summary>
    /// Set while BuildFolders replaces nodes, so the AfterSelect handler does not run Filter
    /// against a half-built tree.
    /// </summary>
    private bool updatingTree;
    /// <summary>
    /// True while Reload runs, so Filter and the Activated check do nothing until the new scan
    /// result is in place.
    /// </summary>
    private bool scanning;
    private bool inserting;
    /// <summary>
    /// Set once in Dispose; async continuations check it before touching controls.
    /// </summary>
    private bool closed;
    private CancellationTokenSource? scan;
    private CancellationTokenSource? loading;

    /// <summary>
    /// Null unless exactly one tile is selected and its Tag is a LibraryItem.
    /// </summary>
    private LibraryItem? Selected =>
        tiles.SelectedItems.Count == 1
            ? tiles.SelectedItems[0].Tag as LibraryItem
            : null;

    /// <summary>
    /// Only one browser exists per owner: if one is already open it is shown and focused, and it
    /// keeps the timeline flag and callback it was created with.
    /// </summary>
    internal static void Open(Form owner, bool timeline, Func<LibraryItem, Task> insert)
    {
        if (owner.OwnedForms.OfType<MediaBrowser>().FirstOrDefault() is { } existing)
        {
            existing.Show();
            existing.Activate();
            return;
        }

        new MediaBrowser(timeline, insert).Show(owner);
    }

    internal MediaBrowser(
        bool timeline,
        Func<LibraryItem, Task> insert,
        string? preferences = null)
    {
        this.timeline = timeline;
        this.insert = insert;
        // The constructor does not scan; the first Reload runs from the Shown handler.
        this.preferences = preferences ?? MediaLibrary.Settings;

        Ui.FormStyle(this);
        Text = "Media Library — SOLVERO Slide Studio";
        ClientSize = new Size(940, 570);
        MinimumSize = new Size(670, 420);
        ShowInTaskbar = false;

        var layout = Ui.Grid(1);
        layout.Padding = new Padding(10);
        Controls.Add(layout);

        // The index order matters, because Filter treats 0 as every item, 2 as video only and 1 as
        // non-video only.
        type.Items.AddRange(["All media", "Artwork", "Video backgrounds"]);
        type.SelectedIndex = 0;

        Ui.Row(
            layout,
            Ui.Strip(
                (Ui.Label("Media Library", 15F, true), 175),
                (search, 0),
                (type, 155),
                (Ui.Button("Refresh", () => _ = Reload(), false), 84)),
            44,
            1);

        var folder = Ui.Grid(1);
        folder.Padding = new Padding(0, 0, 6, 0);
        Ui.Row(folder, Ui.Label("Folders", 10F, true), 28, 1);
        Ui.Row(folder, folders, span: 1);
        remove = Ui.Button("Unlink folder", Unlink, false);
        Ui.Row(
            folder,
            Ui.Strip(
                (Ui.Button("Add folder…", AddFolder, false), 0),
                (remove, 0)),
            36,
            1);

        var gallery = Ui.Grid(1);
        Ui.Row(gallery, tiles, span: 1);
        previous = Ui.Button("Previous", () => ShowPage(page - 1), false);
        next = Ui.Button("Next", () => ShowPage(page + 1), false);
        Ui.Row(
            gallery,
            Ui.Strip(
                (count, 0),
                (previous, 82),
                (next, 72)),
            36,
            1);

        Ui.Row(
            layout,
            Ui.Strip(
                (folder, 228),
                (gallery, 0)),
            span: 1);

        preview = Ui.Button("Preview", Preview, false);
        add = Ui.Button(
            timeline ? "Add to timeline" : "Add to slide",
            () => _ = InsertSelected());
        Ui.Row(
            layout,
            Ui.Strip(
                (selection, 0),
                (preview, 86),
                (add, 155)),
            43,
            1);

        tiles.LargeImageList = icons;
        folders.AfterSelect += (_, _) =>
        {
            if (!updatingTree) Filter();
        };
        type.SelectedIndexChanged += (_, _) => Filter();
        search.TextChanged += (_, _) => Filter();
        tiles.SelectedIndexChanged += (_, _) => UpdateSelection();
        tiles.ItemActivate += (_, _) => _ = InsertSelected();
        // A drag starts only if the file still exists, and it carries the path as a file drop plus
        // a custom marker format.
        tiles.ItemDrag += (_, eventArguments) =>
        {
            if (eventArguments.Item is not ListViewItem { Tag: LibraryItem item } ||
                !File.Exists(item.Path))
            {
                return;
            }

            var data = new DataObject();
            data.SetData(DataFormats.FileDrop, new[] { item.Path });
            data.SetData("SOLVERO.SlideStudio.LibraryItem", "1");
            tiles.DoDragDrop(data, DragDropEffects.Copy);
        };
        Shown += (_, _) => _ = Reload();
        // When the window regains focus, roots are re-read and the library reloads if they differ.
        // The check is skipped before the first tree exists and during a scan, and SequenceEqual
        // also treats a reordering as a change.
        Activated += (_, _) =>
        {
            if (!IsHandleCreated || scanning || folders.Nodes.Count == 0) return;

            try
            {
                var currentRoots = MediaLibrary.Roots(this.preferences);
                if (!currentRoots.SequenceEqual(roots, MediaLibrary.Paths))
                {
                    _ = Reload();
                }
            }
            catch (Exception error)
            {
                count.Text = error.Message;
            }
        };
        UpdateSelection();
    }

    /// <summary>
    /// Cancels any earlier scan and thumbnail load, then scans on a worker thread and applies the
    /// result on the UI thread.
    /// </summary>
    private async Task Reload()
    {
        scan?.Cancel();
        loading?.Cancel();
        using var current = new CancellationTokenSource();
        scan = current;
        scanning = true;
        // The selected folder path is remembered so BuildFolders can restore it after rebuilding
        // the tree.
        var old = folders.SelectedNode?.Tag as string;
        try
        {
            roots = MediaLibrary.Roots(preferences);
            count.Text = "Reading folders…";
            var scanned = await Task.Run(
                () => MediaLibrary.Scan(roots, current.Token, !timeline));
            // A newer Reload cancelled this one, or the window closed, so the scan result is
            // discarded.
            if (current.IsCancellationRequested || closed) return;
            all = scanned;
            ClearThumbnails();
            BuildFolders(old);
            // Cleared before Filter because Filter returns early while scanning is set.
            scanning = false;
            Filter();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (!closed) count.Text = error.Message;
        }
        finally
        {
            // Only the Reload that still owns scan resets it; an older one finishing late must not
            // clear the state of a newer scan.
            if (ReferenceEquals(scan, current))
            {
                scan = null;
                scanning = false;
            }
        }
    }

    /// <summary>
    /// Builds an "All folders" node with no Tag, which makes Filter show everything. Under it go
    /// one node per root, then nodes for the subdirectories taken from each item's relative path.
    /// </summary>
    private void BuildFolders(string? old)
    {
        updatingTree = true;
        folders.BeginUpdate();
        try
        {
            folders.Nodes.Clear();
            var root = folders.Nodes.Add("All folders");
            var byPath = new Dictionary<string, TreeNode>(MediaLibrary.Paths);

            foreach (var sourceFolder in roots)
            {
                var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourceFolder));
                // For a root such as a drive root, GetFileName yields an empty string, so the full
                // path is shown instead.
                if (name.Length == 0) name = sourceFolder;
                var node = root.Nodes.Add(
                    name + (Directory.Exists(sourceFolder) ? "" : " (unavailable)"));
                node.Tag = sourceFolder;
                node.ToolTipText = sourceFolder;
                byPath[sourceFolder] = node;
            }

            foreach (var item in all)
            {
                var current = item.Root;
                // SkipLast(1) drops the file name: under root R, Relative "Trips\Beach\a.jpg"
                // creates nodes R\Trips and then R\Trips\Beach.
                foreach (var segment in item.Relative.Split(
                             Path.DirectorySeparatorChar).SkipLast(1))
                {
                    var path = Path.Combine(current, segment);
                    if (!byPath.ContainsKey(path))
                    {
                        // The parent node is always present in byPath, since roots are registered
                        // first and the segments are walked parent before child.
                        var node = byPath[current].Nodes.Add(segment);
                        node.Tag = path;
                        node.ToolTipText = path;
                        byPath.Add(path, node);
                    }
                    current = path;
                }
            }

            root.Expand();
            foreach (TreeNode node in root.Nodes) node.Expand();
            // Restores the earlier selection if that path still exists, otherwise All folders;
            // this happens while updatingTree is set, so Reload runs Filter itself afterwards.
            folders.SelectedNode =
                old is not null && byPath.TryGetValue(old, out var previous)
                    ? previous
                    : root;
        }
        finally
        {
            folders.EndUpdate();
            updatingTree = false;
        }
    }

    private void Filter()
    {
        // Does nothing during a scan or after close.
        if (scanning || closed) return;
        var query = search.Text.Trim();
        var folder = folders.SelectedNode?.Tag as string;
        // Unlink is enabled only for a top-level root, not for subfolders or All folders.
        remove.Enabled = folder is not null &&
            roots.Contains(folder, MediaLibrary.Paths);
        // The search text is matched case-insensitively against the root's folder name joined to
        // the relative path, so "beach" finds Relative "Beach\a.jpg" under root "Photos" through
        // "Photos\Beach\a.jpg".
        matches = all.Where(item =>
            (folder is null || MediaLibrary.Within(item.Path, folder)) &&
            (type.SelectedIndex == 0 ||
             item.Video == (type.SelectedIndex == 2)) &&
            (query.Length == 0 ||
             (Path.GetFileName(item.Root) + Path.DirectorySeparatorChar + item.Relative)
                 .Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        ShowPage(0);
    }

    private void ShowPage(int requested)
    {
        loading?.Cancel();
        // Math.Max keeps one page when there are no matches, so the clamp below always has a valid
        // range, and Previous or Next beyond the ends simply stay in place.
        var pages = Math.Max(1, (matches.Count + PageSize - 1) / PageSize);
        page = Math.Clamp(requested, 0, pages - 1);
        previous.Enabled = page > 0;
        next.Enabled = page + 1 < pages;
        count.Text = matches.Count == 0
            ? roots.Length == 0
                ? "Add a folder to browse your media."
                : "No matching media."
            : $"{matches.Count:N0} items   ·   Page {page + 1} of {pages}";

        tiles.BeginUpdate();
        try
        {
            // The image list is rebuilt per page, and the placeholder at index 0 is what every new
            // tile shows until its thumbnail arrives.
            tiles.Items.Clear();
            icons.Images.Clear();
            using var placeholder = new Bitmap(144, 90);
            // Reading Handle creates the native image list before the placeholder is added.
            _ = icons.Handle;
            icons.Images.Add(placeholder);

            foreach (var item in matches.Skip(page * PageSize).Take(PageSize))
            {
                tiles.Items.Add(new ListViewItem(item.Name, 0)
                {
                    Tag = item,
                    ToolTipText = item.Relative
                });
            }
        }
        finally
        {
            tiles.EndUpdate();
        }

        UpdateSelection();
        // Not awaited; the earlier thumbnail load was already cancelled at the top of ShowPage.
        _ = FillThumbnails();
    }

    /// <summary>
    /// Works through a snapshot of the page's tiles in order. A cache hit is reused directly, while
    /// a miss is loaded on a worker thread. A failed load keeps the placeholder and notes it in the
    /// tooltip.
    /// </summary>
    private async Task FillThumbnails()
    {
        using var current = new CancellationTokenSource();
        loading = current;
        try
        {
            foreach (var tile in tiles.Items.Cast<ListViewItem>().ToArray())
            {
                var item = (LibraryItem)tile.Tag!;
                if (!thumbnails.TryGetValue(item.Path, out var image))
                {
                    try
                    {
                        image = await Task.Run(
                            () => MediaLibrary.Thumbnail(item, current.Token),
                            current.Token);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        if (!current.IsCancellationRequested && !closed)
                        {
                            tile.ToolTipText = item.Relative + " — thumbnail unavailable";
                        }
                        continue;
                    }

                    // A page change or close happened during the load, so the unused image is
                    // disposed and loading stops.
                    if (current.IsCancellationRequested || closed)
                    {
                        image.Dispose();
                        return;
                    }
                    // When the cache holds 96 images (four pages' worth), the first key the
                    // dictionary enumerates is disposed and evicted.
                    if (thumbnails.Count >= 96)
                    {
                        var stale = thumbnails.Keys.First();
                        thumbnails[stale].Dispose();
                        thumbnails.Remove(stale);
                    }
                    thumbnails.Add(item.Path, image);
                }

                if (current.IsCancellationRequested || closed) return;
                // Because icons is cleared on each page, the appended index is valid only for the
                // current page.
                icons.Images.Add(image);
                tile.ImageIndex = icons.Images.Count - 1;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Same ownership check as in Reload, so a cancelled load does not clear a newer load's
            // source.
            if (ReferenceEquals(loading, current)) loading = null;
        }
    }

    private void UpdateSelection()
    {
        var item = Selected;
        add.Enabled = item is not null && !inserting;
        preview.Enabled = item is not null;
        // In slide mode, a video item's button reads "Open in new timeline" instead.
        add.Text = timeline
            ? "Add to timeline"
            : item?.Video == true ? "Open in new timeline" : "Add to slide";
        selection.Text = item?.Relative ?? "Select an item to preview, add, or drag.";
    }

    private void Preview()
    {
        var item = Selected;
        if (item is null) return;
        using var preview = new LibraryPreview(item);
        preview.ShowDialog(this);
    }

    private async Task InsertSelected()
    {
        // The item is captured once, so a selection change during the await does not alter what is
        // inserted; inserting blocks a second concurrent insert.
        if (inserting || Selected is not { } item) return;
        inserting = true;
        UpdateSelection();
        try
        {
            // Checked before calling the callback, so a disconnected drive yields a readable
            // message.
            if (!File.Exists(item.Path))
            {
                throw new FileNotFoundException(
                    "This file is unavailable. Reconnect the drive or refresh the library.");
            }
            await insert(item);
        }
        catch (Exception error)
        {
            if (!closed) MessageBox.Show(this, error.Message, Text);
        }
        finally
        {
            inserting = false;
            if (!closed) UpdateSelection();
        }
    }

    private void AddFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a media folder"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The trailing separator is trimmed so the stored root matches the way other paths are
        // compared and combined.
        ChangeRoots(list => list.Append(
            Path.TrimEndingDirectorySeparator(dialog.SelectedPath)));
    }

    private void Unlink()
    {
        if (folders.SelectedNode?.Tag is not string folder) return;
        // Removes the selected root using the library's path comparer.
        ChangeRoots(list => list.Where(path => !MediaLibrary.Paths.Equals(path, folder)));
    }

    private void ChangeRoots(Func<string[], IEnumerable<string>> change)
    {
        try
        {
            // Applies the change to the roots freshly read from preferences rather than to the
            // in-memory field, saves them, then reloads.
            MediaLibrary.SaveRoots(preferences, change(MediaLibrary.Roots(preferences)));
            _ = Reload();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, Text);
        }
    }

    private void ClearThumbnails()
    {
        foreach (var image in thumbnails.Values) image.Dispose();
        thumbnails.Clear();
    }

    /// <summary>
    /// The closed guard makes cleanup run once: it cancels pending work, detaches the image list
    /// before disposing it, and disposes the cached thumbnails.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !closed)
        {
            closed = true;
            scan?.Cancel();
            loading?.Cancel();
            tiles.LargeImageList = null;
            icons.Dispose();
            ClearThumbnails();
        }
        base.Dispose(disposing);
    }
}
