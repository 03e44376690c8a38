/*
 * Runs the slide and video editor normally, or, when started with a `--verify…` switch and a
 * folder, runs one self-check and returns its result. In normal mode, Main cleans abandoned video
 * workspaces, offers crash recovery, then opens the video window or the slide editor. Each
 * self-check drives the real windows off-screen, checks files, pixels and saved-and-reopened
 * projects, writes PASS or the exception text to a result file in that folder, and returns 0 or 1.
 * The shared helpers cover walking the control tree (All), throwing on a failed condition (Ensure,
 * Require, Check), waiting while the UI keeps running (WaitFor, WaitUntil, PumpUntil), and
 * simulating drops by reflection (DropFile). The recovery check spans two processes: the parent
 * starts this executable with `--verify-recovery-child`, waits for ready.txt, kills the child and
 * then recovers the drafts it left.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text.Json;

namespace SlideStudio;

/// <summary>
/// Declared static so that All can be an extension method on Control.
/// </summary>
static class Program {
    /// <summary>
    /// Exercises reusable groups: it inserts a bundled starter group, edits its text, exports it,
    /// inserts a second independent instance, saves a custom group and reopens a project. It then
    /// covers video framing and title styling through their dialogs, renders with ffmpeg and
    /// samples output frames. Any failed check throws into the outer catch, which records the text
    /// and returns 1.
    /// </summary>
    static int VerifyGroups(string folder) {
        // Throws InvalidDataException so the outer catch writes the reason into groups-result.txt.
        static void Check(bool yes, string why) { if (!yes) throw new InvalidDataException(why); }
        // Calls below bind to this local ShowTest rather than the class-level one; it also pumps
        // messages once so handles and layout exist before controls are searched.
        static void ShowTest(Form f) { f.StartPosition = FormStartPosition.Manual; f.Location = new(-4000, 0); f.ShowInTaskbar = false; f.Show(); Application.DoEvents(); }
        // Created first because every Output path and the failure report in the catch are written
        // here.
        Directory.CreateDirectory(folder);
        try {
            // Disposed in the finally near the end, so a failure at any later step still closes
            // the window.
            MainWindow slide = new(null);
            try {
                ShowTest(slide);
                // The same starter file is inserted twice below, which is what lets the code
                // compare two instances of one group.
                string bundled = Path.Combine(ReusableGroups.Starters, "Round badge.sggroup");
                using (GroupPicker picker = new()) {
                    ShowTest(picker);
                    // Single throws if the picker has zero or several list boxes or picture boxes,
                    // which also lands in the catch; the list must hold at least two groups and
                    // the preview must show an image.
                    Check(picker.All().OfType<ListBox>().Single().Items.Count >= 2
                        && picker.All().OfType<PictureBox>().Single().Image != null, "Group library previews");
                }
                // After insertion the new group is selected; first keeps the layers Unit returns
                // for it, used later for its GroupId and layer count.
                slide.InsertGroupFile(bundled);
                var first = slide.Unit(slide.Selected);
                // Single fails on zero or several layers with this name.
                var number = first.Single(l => l.Name == "Round number");
                slide.SelectLayer(number);
                // The text editor is reached through a timer because Tick runs on the UI thread,
                // including inside a modal message loop. That lets it fill in the editor while the
                // click that opened it is still running. The timer is started before the click for
                // that reason.
                using (System.Windows.Forms.Timer quick = new() { Interval = 80 }) {
                    quick.Tick += (_, _) => {
                        // Early ticks return quietly until a form titled "Edit group text" is
                        // open.
                        if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Edit group text") is not { } editor) return;
                        // Stopped before touching the editor so a later tick cannot fill it a
                        // second time.
                        quick.Stop();
                        editor.All().OfType<TextBox>().Single(d => d.AccessibleName == "Round number").Text = "07";
                        editor.All().OfType<Button>().Single(e => e.Text == "Apply").PerformClick();
                    };
                    quick.Start();
                    slide.All().OfType<Button>().Single(b => b.Text == "Edit group text…").PerformClick();
                }
                // number is the layer object found before editing, so this passes only if the
                // editor wrote into the scene's own layer.
                Check(number.Text == "07", "Quick group text editor");

                // The export of the selection must be about 180 px square; 179 to 182 allows a
                // pixel or two of rounding. The top-left pixel must be transparent, and the pixel
                // at the middle column, 15 px down, must be fully opaque.
                slide.ExportSelection(Output("Round 07.png"));
                using (Bitmap tight = new(Output("Round 07.png"))) {
                    Check(tight.Width is >= 179 and <= 182 && tight.Height is >= 179 and <= 182, "Badge tight bounds");
                    Check(tight.GetPixel(0, 0).A == 0 && tight.GetPixel(tight.Width / 2, 15).A == 255, "Badge alpha");
                }
                // The second copy must get a new GroupId and still read "01", so the "07" edit
                // stayed in the first instance only.
                slide.InsertGroupFile(bundled);
                var second = slide.Unit(slide.Selected);
                Check(first[0].GroupId != second[0].GroupId && second.Single(l => l.Name == "Round number").Text == "01",
                    "Independent group instances");
                // The lower third is exported only as an output image; nothing checks it.
                slide.InsertGroupFile(Path.Combine(ReusableGroups.Starters, "Game lower third.sggroup"));
                slide.ExportSelection(Output("Game lower third.png"));

                // Takes up to two ungrouped layers that are not the canvas background. It then
                // makes sure an image layer is included, so the saved group has to carry artwork;
                // First throws if there is no such image.
                var custom = slide.Scene.Layers.Where(l => string.IsNullOrEmpty(l.GroupId) && l.Id != slide.Scene.BackgroundLayerId).Take(2).ToList();
                var image = slide.Scene.Layers.First(l => l.Kind == LayerKind.Image && l.Id != slide.Scene.BackgroundLayerId);
                if (!custom.Contains(image)) custom.Add(image);
                // Reinserting the saved group must give the same number of layers, none reusing an
                // Id from custom, and at least one pointing at the same Asset as the image.
                slide.CreateAndSaveGroup(Output("My artwork.sggroup"), custom, "My artwork");
                slide.InsertGroupFile(Output("My artwork.sggroup"));
                var copy = slide.Unit(slide.Selected);
                Check(copy.Count == custom.Count && copy.All(l => !custom.Any(m => m.Id == l.Id)) &&
                    copy.Any(l => l.Asset == image.Asset), "Bundled artwork and new IDs");

                // Save and reopen: the reopened scene must hold as many layers with the first
                // group's GroupId as the first insertion had, and the number layer, found by Id,
                // must keep "07".
                ProjectFile.Save(Output("Edited groups.sgslide"), slide.Scene, slide.Art);
                var (opened, assets) = ProjectFile.Open(Output("Edited groups.sgslide"));
                using (assets) {
                    Check(opened.Layers.Count(l => l.GroupId == number.GroupId) == first.Count &&
                        opened.Layers.Single(l => l.Id == number.Id).Text == "07", "Project group round trip");
                }
                // Deserializing "{}" stands for a clip saved before these properties existed, so
                // the values come from the type's defaults: no fill, size 0, white text and the
                // default font.
                var older = JsonSerializer.Deserialize<Clip>("{}")!;
                Check(!older.FillFrame && older.TitleSize == 0 && older.TitleColor == "#FFFFFF" &&
                    older.TitleFont == "Segoe UI", "Old project defaults");

                using VideoWorkspace workspace = new();
                // ffmpeg writes a one-second 160×240 portrait clip at 30 fps in H.264/yuv420p.
                // -nostdin stops it waiting on input, -y overwrites earlier runs, and GetResult
                // blocks until the file exists.
                VideoRenderer.Tool("ffmpeg", ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i",
                    "color=c=0x2399aa:s=160x240:d=1:r=30", "-c:v", "libx264", "-pix_fmt", "yuv420p",
                    Output("portrait.mp4")]).GetAwaiter().GetResult();
                // A freshly imported video must default to filling the frame.
                Clip movie = VideoRenderer.Import(Output("portrait.mp4"), workspace).GetAwaiter().GetResult();
                Check(movie.FillFrame, "New video fill default");
                using (ClipEditDialog edit = new(movie, 720)) {
                    ShowTest(edit);
                    // Index 0 of "Video framing" is the choice later checked as FillFrame false on
                    // Items[0].
                    edit.All().OfType<ComboBox>().Single(c => c.AccessibleName == "Video framing").SelectedIndex = 0;
                    edit.All().OfType<Button>().Single(b => b.Text == "Apply").PerformClick();
                    Clip fitted = edit.Result;
                    // Fresh Ids keep fitted and moving distinct from movie, which also stays in
                    // the project.
                    fitted.Id = Guid.NewGuid();
                    Clip moving = movie.Copy();
                    moving.Id = Guid.NewGuid();
                    moving.Motion = MotionKind.SlowZoom;
                    Clip title = new() { Kind = ClipKind.Title, Name = "GAME", At = 30, Length = 60,
                        Position = ClipPosition.Center };
                    using (ClipEditDialog titleEdit = new(title, 720)) {
                        ShowTest(titleEdit);
                        // Font, size and colour are found by accessible name; Single throws if a
                        // control is missing.
                        titleEdit.All().OfType<ComboBox>().Single(c => c.AccessibleName == "Title font").SelectedItem = "Georgia";
                        titleEdit.All().OfType<NumericUpDown>().Single(c => c.AccessibleName == "Title size").Value = 42;
                        titleEdit.All().OfType<TextBox>().Single(c => c.AccessibleName == "Title color hex").Text = "#FF2838";
                        titleEdit.All().OfType<Button>().Single(b => b.Text == "Apply").PerformClick();
                        var styled = titleEdit.Result;
                        // differentAnimation is a copy of the styled title starting at 60 with
                        // length 30 and SlowWave motion, while styled itself is cut to length 30.
                        Clip differentAnimation = styled.Copy();
                        differentAnimation.Id = Guid.NewGuid(); differentAnimation.At = 60;
                        differentAnimation.Length = 30; differentAnimation.Motion = MotionKind.SlowWave;
                        styled.Length = 30;
                        // Item order matters: the round-trip check reads index 0 as fitted, 1 as
                        // movie and 3 as styled.
                        VideoProject project = new() { Width = 320, Height = 180, Items = [fitted, movie, moving, styled, differentAnimation] };
                        // The cache name must change with the title style, or a render of the
                        // unstyled title could be reused.
                        Check(MotionVideo.CacheName(project, styled) != MotionVideo.CacheName(project, title),
                            "Title cache invalidation");
                        workspace.Save(Output("Title and framing.sgclip"), project);
                        // A second workspace opens the saved file; it is disposed in the finally
                        // below rather than by using.
                        VideoWorkspace reopened = new();
                        try {
                            VideoProject loaded = reopened.Open(Output("Title and framing.sgclip"));
                            Check(!loaded.Items[0].FillFrame && loaded.Items[1].FillFrame && loaded.Items[3].TitleFont == "Georgia" &&
                                loaded.Items[3].TitleSize == 42 && loaded.Items[3].TitleColor == "#FF2838",
                                "Video style round trip");
                            // Render runs on a pool thread and is waited synchronously; GetResult
                            // rethrows the original exception.
                            Task.Run(() => VideoRenderer.Render(loaded, reopened, Output("Title and framing.mp4"))).GetAwaiter().GetResult();
                            // Frames are grabbed at 0.5, 1.5 and 2.5 seconds. The green value at
                            // (8,12) must be low in the first second, where the fitted item is
                            // placed, and high in the later two.
                            for (int i = 0; i < 3; i++) {
                                string capture = Output($"framing-{i}.png");
                                VideoRenderer.Tool("ffmpeg", ["-v", "error", "-nostdin", "-y", "-ss", $"{i}.5", "-i",
                                    Output("Title and framing.mp4"), "-frames:v", "1", capture]).GetAwaiter().GetResult();
                                using Bitmap frame = new(capture);
                                Check((frame.GetPixel(8, 12).G > 90) == (i > 0), "Output framing " + i);
                                // Counts strongly red pixels on every second pixel of x 60–258 and
                                // y 15–163, which is 100 × 75 = 7500 samples. The title colour
                                // #FF2838 has R 255 and G 40, so it passes the R > 150 and G < 95
                                // test.
                                int red = 0;
                                for (int y = 15; y < 165; y += 2) for (int x = 60; x < 260; x += 2) {
                                    var c = frame.GetPixel(x, y);
                                    if (c.R > 150 && c.G < 95) red++;
                                }
                                // No title pixels may appear at 0.5 s, while each later frame
                                // needs more than 80 red samples.
                                Check((i == 0) ? red == 0 : red > 80, "Styled text in rendered output " + i);
                            }
                            // PASS is written only after every check above has held.
                            File.WriteAllText(Output("groups-result.txt"), "PASS");
                            return 0;
                        } finally { reopened.Dispose(); }
                    }
                }
            } finally { slide.Dispose(); }
        } catch (Exception exception) {
            // The full exception text, including the Check message, becomes the report.
            File.WriteAllText(Output("groups-result.txt"), exception.ToString()); return 1;
        }
        // A local function can be declared after the return statements and still be used anywhere
        // in the method.
        string Output(string name) => Path.Combine(folder, name);
    }

    /// <summary>
    /// Starts the checks from the Shown handler, so they run inside Application.Run's message loop
    /// with the window visible, and each await resumes on the UI thread.
    /// </summary>
    static int VerifyLibrary(string folder) {
        Directory.CreateDirectory(folder);
        using MainWindow slide = new(null) { StartPosition = FormStartPosition.Manual,
            Location = new(-4_000, 0), ShowInTaskbar = false };
        // Captured by the handler; it stays 1 unless ExerciseLibrary finishes without throwing.
        int exit = 1;
        slide.Shown += async (_, _) => {
            string report = Path.Combine(folder, "library-result.txt");
            try {
                await ExerciseLibrary(slide, folder);
                File.WriteAllText(report, "PASS"); exit = 0;
            } catch (Exception exception) { File.WriteAllText(report, exception.ToString()); }
            finally { Application.ExitThread(); }
        };
        // Blocks until the handler's finally calls ExitThread.
        Application.Run(slide);
        return exit;
    }

    /// <summary>
    /// Checks media-folder settings and scanning first, then drives the media library from the
    /// slide editor and from the video window. Each Ensure or WaitFor failure throws back to
    /// VerifyLibrary.
    /// </summary>
    static async Task ExerciseLibrary(MainWindow slide, string folder) {
        string linked = Path.Combine(folder, "linked folder");
        string nested = Directory.CreateDirectory(Path.Combine(linked, "nested")).FullName;
        string settings = Path.Combine(folder, "test-media-folders.json");
        // "{" is malformed JSON; Roots must return an empty list rather than throw.
        File.WriteAllText(settings, "{");
        Ensure(MediaLibrary.Roots(settings).Length == 0, "Damaged folder settings prevented relinking.");
        using (Bitmap sample = new(12, 12)) {
            sample.Save(Path.Combine(nested, "test.gif"), ImageFormat.Gif);
            sample.Save(Path.Combine(nested, "test.tiff"), ImageFormat.Tiff);
        }
        // With the last argument true, the scan must find both the GIF and the TIFF; with false,
        // it must find neither.
        Ensure(MediaLibrary.Scan(new[] { linked }, default, true).Count == 2 &&
            MediaLibrary.Scan(new[] { linked }, default, false).Count == 0, "Slide-only GIF/TIFF filter failed.");
        // Saving nested, linked, linked must persist only linked: the duplicate is dropped, and so
        // is nested, which lies inside linked.
        MediaLibrary.SaveRoots(settings, [nested, linked, linked]);
        Ensure(MediaLibrary.Roots(settings).SequenceEqual(new[] { linked }), "Linked folders did not persist or overlap.");
        // Saving an empty list must leave nothing to reopen.
        MediaLibrary.SaveRoots(settings, Array.Empty<string>());
        Ensure(MediaLibrary.Roots(settings).Length == 0, "Unlinked folders returned after reopening.");

        ButtonNamed(slide, "Media Library…").PerformClick();
        // The browser opens as a form owned by the editor and is moved off-screen.
        MediaBrowser library = slide.OwnedForms.OfType<MediaBrowser>().Single();
        library.Location = new(-4_000, 0);
        var items = library.All().OfType<ListView>().Single();
        var tree = library.All().OfType<TreeView>().Single();
        var type = library.All().OfType<ComboBox>().Single();
        var search = library.All().OfType<TextBox>().Single();
        // Polling lets loading that continues after the click finish; WaitFor gives up after 60 s
        // with the stage name.
        await WaitFor(() => tree.Nodes.Count > 0 && items.Items.Count > 0, "Load linked packs");
        // Looks two levels below the first root node for the pack; Single throws if it is absent
        // or repeated.
        tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>())
            .Single(n => n.Text == "Creature Feature Horror Show");
        type.SelectedItem = "Artwork";
        // An ImageIndex above 0 is taken as a sign that the tile's thumbnail is in place.
        await WaitFor(() => items.Items.Count > 0 && items.Items[0].ImageIndex > 0, "Picture thumbnail");
        items.Items[0].Selected = true;
        LibraryItem artwork = (LibraryItem)items.Items[0].Tag!;
        // The count is taken before adding, so the add must give one more layer, selected and
        // named after the item.
        int count = slide.Scene.Layers.Count;
        ButtonNamed(library, "Add to slide").PerformClick();
        Ensure(slide.Scene.Layers.Count == count + 1 && slide.Selected?.Name == artwork.Name, "Add to slide");
        // The add is undone, so the library drop below is what brings the count back to one extra
        // layer.
        slide.History(false);
        var canvas = slide.All().OfType<CanvasView>().Single();
        DropFile(canvas, artwork.Path, new(canvas.Width / 2, canvas.Height / 2));
        Ensure(slide.Scene.Layers.Count == count + 1, "Drop artwork onto canvas");
        // Without the library marker the drop acts like one from Explorer; dropped on an ordinary
        // image, it must add a layer (count + 2) rather than replace that image.
        DropFile(canvas, artwork.Path, new(canvas.Width / 2, canvas.Height / 2), false);
        Ensure(slide.Scene.Layers.Count == count + 2, "Explorer drop on ordinary image replaced it.");

        type.SelectedItem = "Video backgrounds";
        await WaitFor(() => items.Items.Count > 0 && items.Items[0].ImageIndex > 0, "Video thumbnails");
        // After Next there must still be tiles, and Previous must be enabled.
        ButtonNamed(library, "Next").PerformClick();
        Ensure(items.Items.Count > 0 && ButtonNamed(library, "Previous").Enabled, "Pack pagination");
        // The search must narrow the list to exactly one tile with a thumbnail.
        search.Text = "emptyLot";
        await WaitFor(() => items.Items.Count == 1 && items.Items[0].ImageIndex > 0, "Search by filename");
        items.Items[0].Selected = true;
        LibraryItem clip = (LibraryItem)items.Items[0].Tag!;
        // Posting the click lets this method reach WaitFor before the preview runs, so the wait
        // can observe it even if the click does not return until the preview closes. The preview
        // counts only once PlaybackTime reaches 400.
        library.BeginInvoke(new Action(() => ButtonNamed(library, "Preview").PerformClick()));
        await WaitFor(() => Application.OpenForms.OfType<LibraryPreview>().Any(v => v.PlaybackTime >= 400),
            "Local motion preview");
        Application.OpenForms.OfType<LibraryPreview>().Single().Close();
        search.Text = "";
        // Clearing the search restores the full grid; the first four tiles need thumbnails before
        // the screenshot.
        await WaitFor(() => items.Items.Cast<ListViewItem>().Take(4).All(i => i.ImageIndex > 0), "Load initial poster grid");
        using (Bitmap image = new(library.Width, library.Height)) {
            library.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(folder, "media-library.png"));
        }
        library.Close();

        using VideoWindow video = new(null) { StartPosition = FormStartPosition.Manual,
            Location = new(-4_000, 0), ShowInTaskbar = false };
        video.Show();
        // FinishVerification runs in the finally, so the video window is always handed back even
        // after a failure.
        try {
            ButtonNamed(video, "Media Library…").PerformClick();
            MediaBrowser timelineLibrary = video.OwnedForms.OfType<MediaBrowser>().Single();
            timelineLibrary.Location = new(-4_000, 0);
            var timelineTiles = timelineLibrary.All().OfType<ListView>().Single();
            // Searching by the clip's own name should leave exactly one tile.
            timelineLibrary.All().OfType<TextBox>().Single().Text = clip.Name;
            await WaitFor(() => timelineTiles.Items.Count == 1, "Timeline library search");
            timelineTiles.Items[0].Selected = true;
            ButtonNamed(timelineLibrary, "Add to timeline").PerformClick();
            await WaitFor(() => video.Project.Items.Count == 1, "Import library video");
            Ensure(video.Project.Items[0].Kind == ClipKind.Video, "Timeline import type");
            var timeline = video.All().OfType<ClipTimeline>().Single();
            // The drop lands at x 87, a third of the way down the timeline, and must be placed
            // before the existing video, giving Photo then Video.
            DropFile(timeline, artwork.Path, new(87, timeline.Height / 3));
            await WaitFor(() => video.Project.Items.Count == 2, "Drop before existing clip");
            Ensure(video.Project.Items[0].Kind == ClipKind.Photo && video.Project.Items[1].Kind == ClipKind.Video, "Drop order");
            await video.VerifyLibraryExport(folder);
        } finally { video.FinishVerification(); }
    }

    /// <summary>
    /// Windows Forms and OLE drag-and-drop need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        // Must run before any form is created.
        ApplicationConfiguration.Initialize();
        // Any verify mode keeps its drafts in "Test recovery" under the given folder, away from
        // ordinary recovery data. GetFullPath ties it to an absolute path, so the child process
        // and the parent agree.
        if (args.Length == 2 && args[0].StartsWith("--verify", StringComparison.Ordinal)) {
            RecoveryStore.Root = Path.Combine(Path.GetFullPath(args[1]), "Test recovery");
        }
        // Every mode needs exactly two arguments and an exact switch; any other two-argument form
        // falls through to a normal start.
        if (args.Length == 2 && args[0] == "--verify-recovery") return VerifyRecovery(args[1]);
        if (args.Length == 2 && args[0] == "--verify-recovery-child") return RecoveryChild(args[1]);
        if (args.Length == 2 && args[0] == "--verify-styles") return VerifyStyles(args[1]);
        if (args.Length == 2 && args[0] == "--verify-groups") return VerifyGroups(args[1]);
        if (args.Length == 2 && args[0] == "--verify-library") return VerifyLibrary(args[1]);
        if (args.Length == 2 && args[0] == "--verify-motion") return VerifyVideo(args[1], true);
        if (args.Length == 2 && args[0] == "--verify-video") return VerifyVideo(args[1]);
        if (args.Length == 2 && args[0] == "--verify") return Verify(args[1]);
        // Normal start: workspace folders left under the system temp folder are cleaned first.
        VideoWorkspace.CleanAbandoned(Path.GetTempPath());

        // A recovered file path, or null. With no arguments, the recovered file becomes the one to
        // open; otherwise it opens in its own editor and the requested file opens afterwards.
        string? recovered = RecoveryDialog.Choose(null, true);
        if (recovered != null) {
            if (args.Length == 0) args = [recovered];
            else using (Form prompt = RecoveryDialog.Editor(recovered)) prompt.ShowDialog();
        }
        // A single "--video" opens an empty video window, and a ".sgclip" file in any letter case
        // opens in the video window. For example, "Show.SGCLIP" goes to the video window while
        // "deck.sgslide" goes to MainWindow.
        if (args.Length == 1 && (args[0] == "--video" ||
            Path.GetExtension(args[0]).Equals(".sgclip", StringComparison.OrdinalIgnoreCase))) {
            using (VideoWindow video = new(args[0] == "--video" ? null : args[0])) {
                Application.Run(video);
                return 0;
            }
        }
        using MainWindow window = new(args.Length == 1 ? args[0] : null);
        Application.Run(window);
        return 0;
    }

    /// <summary>
    /// Depth-first, in order: each child is yielded, followed by all of its descendants, before the
    /// next sibling. Enumeration is lazy and recursive.
    /// </summary>
    internal static IEnumerable<Control> All(this Control parent) {
        foreach (Control child in parent.Controls) {
            yield return child; foreach (var grandchild in All(child)) yield return grandchild;
        }
    }

    /// <summary>
    /// Checks the template workflow, each starter template's render, and the first three templates'
    /// saved-and-reopened projects. It then drives the editor window, checks exports, background
    /// removal and the encoder failure message, and writes result.txt.
    /// </summary>
    static int Verify(string folder) {
        Directory.CreateDirectory(folder);
        try {
            using Assets assets = new();
            VerifyTemplateWorkflow(folder);

            // Every template's title must equal its name, and its final frame (at Duration) is
            // saved as template-i.png.
            for (int i = 0; i < Templates.Names.Length; i++) {
                Scene scene = Templates.Make(i, assets);
                Require(scene.Title == Templates.Names[i], "Wrong starter title: " + scene.Title);
                using Bitmap expected = Painter.Frame(scene, assets, scene.Duration);
                expected.Save(Path.Combine(folder, $"template-{i}.png"));
                // Only templates 0–2 go through the save-and-reopen check.
                if (i > 2) continue;
                string projectPath = Path.Combine(folder, $"template-{i}.sgslide");
                ProjectFile.Save(projectPath, scene, assets);
                var (openedScene, openedAssets) = ProjectFile.Open(projectPath);
                using (openedAssets) {
                    // The reopened scene must have the same layer count, and no image layer may
                    // point at an empty asset.
                    if (openedScene.Layers.Count != scene.Layers.Count ||
                        openedScene.Layers.Any(l => l.Kind == LayerKind.Image && openedAssets[l.Asset].Data.Length == 0))
                        throw new Exception("Project round-trip failed.");
                    using Bitmap reopened = Painter.Frame(openedScene, openedAssets, openedScene.Duration);
                    // Both frames go through the same PNG encoder, so equal byte arrays mean equal
                    // pixels.
                    using var reopenedPng = new MemoryStream();
                    reopened.Save(reopenedPng, ImageFormat.Png);
                    using var expectedPng = new MemoryStream();
                    expected.Save(expectedPng, ImageFormat.Png);
                    if (!reopenedPng.ToArray().SequenceEqual(expectedPng.ToArray()))
                        throw new Exception("Round-trip pixels changed.");
                }
            }

            {
                using MainWindow win = new(null);
                // A fixed size keeps the editor.png screenshot comparable across runs.
                win.Size = new Size(1380, 860); win.StartPosition = FormStartPosition.Manual;
                win.Location = new(-10000, -10000); win.ShowInTaskbar = false; win.Show();
                Application.DoEvents(); win.PerformLayout();
                using (Bitmap image = new(win.Width, win.Height))
                { win.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height)); image.Save(Path.Combine(folder, "editor.png")); }
                var lockedArtwork = win.Scene.Layers.Single(l => l.Name == "Poker chips");
                win.SelectLayer(lockedArtwork);
                var lockedAnimation = win.All().OfType<ComboBox>()
                    .Single(c => c.AccessibleName == "Layer animation");
                // The locked chip layer must still offer a visible, enabled animation list set to
                // "Pulse (repeat)".
                if (!lockedArtwork.Locked || !lockedAnimation.Visible || !lockedAnimation.Enabled ||
                    !Equals(lockedAnimation.SelectedItem, "Pulse (repeat)"))
                    throw new Exception("Locked chip animation controls are unavailable.");
                // Choosing None must clear Effect; Pulse is then restored for the timing check.
                lockedAnimation.SelectedItem = "None";
                if (lockedArtwork.Effect != Entrance.None) throw new Exception("Could not disable the chip animation.");
                lockedAnimation.SelectedItem = "Pulse (repeat)";
                // The only two-decimal spinner is set to 2.4. At 1.2 s, half a cycle, the chip's
                // red must drop by at least 100; at 7.2 s, three full cycles, it must return to
                // within 3 of the start.
                win.All().OfType<NumericUpDown>().Single(n => n.DecimalPlaces == 2).Value = 2.4M;
                int ChipRed(double t) {
                    using Bitmap frame = Painter.Frame(win.Scene, win.Art, t);
                    return frame.GetPixel(1077, 202).R;
                }
                if (ChipRed(0) - ChipRed(1.2) < 100 || Math.Abs(ChipRed(0) - ChipRed(7.2)) > 3)
                    throw new Exception("Adjusted cycle did not repeat at the requested timing.");
                // A single undo must restore the previous value 1.08, within 0.001.
                win.History(false);
                if (Math.Abs(win.Selected!.Seconds - 1.08f) > 0.001f) throw new Exception("Pulse timing undo failed.");
                // The first layer's text goes through edit, undo back to "ANTE UP BONUS", and
                // redo.
                win.SelectLayer(win.Scene.Layers[0]);
                win.All().OfType<TextBox>().First(t => t.Multiline).Text = "Edited headline";
                if (win.Selected?.Text != "Edited headline") throw new Exception("Text editing failed.");
                win.History(false);
                if (win.Selected?.Text != "ANTE UP BONUS") throw new Exception("Undo failed.");
                win.History(true);
                if (win.Selected?.Text != "Edited headline") throw new Exception("Redo failed.");
                var name = win.Selected?.Name;
                win.All().OfType<Button>().First(b => b.Text == "Duplicate").PerformClick();
                // A duplicate must be selected and named after the original plus " copy"; deleting
                // it must leave 6 layers.
                if (win.Selected?.Name != $"{name} copy") throw new Exception("Duplicate failed.");
                win.All().OfType<Button>().First(b => b.Text == "Delete").PerformClick();
                if (win.Scene.Layers.Count != 6) throw new Exception("Delete failed.");
            }

            // The four exports use different extensions from the same templates and settings.
            Exporter.Write(Path.Combine(folder, "ante-up.gif"), Templates.Make(0, assets), assets, 10, null);
            Exporter.Write(Path.Combine(folder, "ante-up.mp4"), Templates.Make(0, assets), assets, 10, null);
            Exporter.Write(Path.Combine(folder, "jukebox.mp4"), Templates.Make(1, assets), assets, 10, null);
            Exporter.Write(Path.Combine(folder, "thumbnail.png"), Templates.Make(2, assets), assets, 10, null);
            // Frames 0 and 6 of the exported GIF are compared every 5 px; the first difference
            // ends both loops, since the outer condition tests moved.
            using (Artwork sheet = new(File.ReadAllBytes(Path.Combine(folder, "ante-up.gif"))))
            using (Bitmap beginning = new(sheet.At(0)))
            using (Bitmap later = new(sheet.At(6))) {
                bool moved = false;
                for (int y = 300; y < 680 && !moved; y += 5)
                for (int x = 30; x < 1100; x += 5)
                    if (beginning.GetPixel(x, y) != later.GetPixel(x, y)) { moved = true; break; }
                if (!moved) throw new Exception("Animated artwork did not advance.");
            }
            // A 30×30 white image with a red 10×10 square at 6..15. At 72, 96 and 300 dpi, removal
            // must leave exactly the square opaque and everything else transparent, so resolution
            // metadata cannot shift or scale the result.
            using (Bitmap disc = new(30, 30)) {
                using (Graphics face = Graphics.FromImage(disc)) {
                    face.Clear(Color.White);
                    face.FillRectangle(Brushes.Red, 6, 6, 10, 10);
                }
                foreach (int dpi in new[] { 72, 96, 300 }) {
                    disc.SetResolution(dpi, dpi);
                    using Artwork clean = new(BackgroundRemoval.Run(disc));
                    using Bitmap png = new(clean.Image);
                    for (int y = 0; y < 30; y++)
                        for (int x = 0; x < 30; x++) {
                            bool inside = x >= 6 && x < 16 && y >= 6 && y < 16;
                            Require(png.GetPixel(x, y).A == (inside ? 255 : 0),
                                "Background removal changed pixel geometry at " + dpi + " dpi.");
                        }
                }
            }
            bool failed = false;
            // The output folder does not exist. The export must throw IOException with a message
            // that starts with "Encoder error:" and names the path; other exception types reach
            // the outer catch.
            try { Exporter.Write(Path.Combine(folder, "absent-" + Guid.NewGuid(), "slide.mp4"), Templates.Make(0, assets), assets, 0, null); }
            catch (IOException exception) { failed = exception.Message.StartsWith("Encoder error:") && exception.Message.Contains("absent-"); }
            Require(failed, "Missing encoder failure details.");
            File.WriteAllText(Path.Combine(folder, "result.txt"), "PASS");
            return 0;
        } catch (Exception exception) { File.WriteAllText(Path.Combine(folder, "result.txt"), exception.ToString()); return 1; }
    }

    /// <summary>
    /// Throws InvalidOperationException with the given message, which the callers' catch blocks
    /// write to their report files.
    /// </summary>
    internal static void Require(bool passed, string message) { if (!passed) throw new InvalidOperationException(message); }

    /// <summary>
    /// Places the form far off-screen without pumping messages; callers pump separately.
    /// </summary>
    static void ShowTest(Form f) {
        f.ShowInTaskbar = false; f.StartPosition = FormStartPosition.Manual; f.Location = new(-12000, -12000); f.Show();
    }

    /// <summary>
    /// Child side of the crash check. It saves template 0 as Original.sgslide and opens it next to
    /// an untitled slide and two video windows. Posted async work then edits them and waits for
    /// autosaves. The message loop runs with no main form, so the process lives until ExitThread or
    /// until the parent kills it.
    /// </summary>
    static int RecoveryChild(string folder) {
        try {
            // Exceptions on the UI thread are not routed to a ThreadException dialog, which would
            // stall a hidden process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            using (Assets assets = new()) ProjectFile.Save(Path.Combine(folder, "Original.sgslide"),
                Templates.Make(0, assets), assets);
            using MainWindow saved = new(Path.Combine(folder, "Original.sgslide"));
            using MainWindow fresh = new(null);
            using VideoWindow video = new(null);
            using VideoWindow untitled = new(null);
            ShowTest(saved); ShowTest(fresh); ShowTest(video); ShowTest(untitled);
            // The async lambda runs as fire-and-forget, so its own catch writes child-error.txt
            // and ends the loop.
            saved.BeginInvoke(new Action(async () => {
                try {
                    foreach (var window in new[] { saved, fresh }) {
                        // Checkpoint comes before the edits, which change the title and the first
                        // text layer in both slide windows.
                        window.Checkpoint();
                        window.Scene.Title = "Crash recovery slide";
                        window.Scene.Layers.First(l => l.Kind == LayerKind.Text).Text = "First edit";
                    }
                    await video.SeedRecovery(folder, true);
                    await untitled.SeedRecovery(folder, false);
                    // Waits, up to 300 × 150 ms, for four project.json snapshots: two slides and
                    // two videos.
                    await WaitUntil(() => Snapshots().Length == 4);
                    // Drafts of a session that is still running must not be offered.
                    Require(RecoveryStore.Available().Count == 0, "A live document was offered for recovery.");
                    // A newer project snapshot may rewrite project.json, but
                    // media must not be rewritten.
                    var media = Directory.GetFiles(RecoveryStore.Root, "*.*", SearchOption.AllDirectories)
                        .Where(f => Path.GetFileName(Path.GetDirectoryName(f)) == "media")
                        .ToDictionary(f => f, File.GetLastWriteTimeUtc);
                    // A second text edit must reach both slide snapshots, while the media write
                    // times recorded above stay unchanged.
                    foreach (var window in new[] { saved, fresh })
                        window.Scene.Layers.First(l => l.Kind == LayerKind.Text).Text = "Last headline edit";
                    await WaitUntil(() => Snapshots().Count(p => File.ReadAllText(p).Contains("Last headline edit")) == 2);
                    Require(media.All(pair => File.GetLastWriteTimeUtc(pair.Key) == pair.Value),
                        "A text change rewrote media.");
                    await video.SaveEmbeddedAndStayOpen(folder);
                } catch (Exception exception) {
                    File.WriteAllText(Path.Combine(folder, "child-error.txt"), exception.ToString());
                    Application.ExitThread();
                }
            }));
            Application.Run();
            return 0;
        } catch (Exception exception) {
            File.WriteAllText(Path.Combine(folder, "child-error.txt"), exception.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Parent side of the crash check. It runs the child, kills it once the autosaves are done,
    /// then checks workspace cleanup, stale-draft cleanup, the recovery dialog, recovery of every
    /// draft and normal saves clearing drafts. It writes recovery-result.txt.
    /// </summary>
    static int VerifyRecovery(string directory) {
        string folder = Path.GetFullPath(directory);
        Directory.CreateDirectory(folder);
        string report = Path.Combine(folder, "recovery-result.txt");
        try {
            // A ready.txt left from an earlier run would end the wait at once, so a fresh folder
            // is required.
            Require(!File.Exists(Path.Combine(folder, "ready.txt")), "Choose a fresh verification directory.");
            ProcessStartInfo start = new(Application.ExecutablePath) { UseShellExecute = false,
                CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // Pointing TEMP, TMP and TMPDIR here puts the child's temporary workspaces under the
            // verification folder, where cleanup can be checked later.
            string childTemp = Directory.CreateDirectory(Path.Combine(folder, "Child temp")).FullName;
            start.Environment["TEMP"] = childTemp;
            start.Environment["TMP"] = childTemp;
            start.Environment["TMPDIR"] = childTemp;
            start.ArgumentList.Add("--verify-recovery-child");
            start.ArgumentList.Add(folder);
            using (Process child = Process.Start(start) ?? throw new IOException("Cannot start crash test.")) {
                try {
                    Stopwatch wait = Stopwatch.StartNew();
                    // Polls every 150 ms, for at most 100 s, until the child exits or ready.txt
                    // appears.
                    while (!child.HasExited && !File.Exists(Path.Combine(folder, "ready.txt")) && wait.Elapsed.TotalSeconds < 100)
                        Thread.Sleep(150);
                    // A child error replaces every other outcome with the child's exception text.
                    if (File.Exists(Path.Combine(folder, "child-error.txt")))
                        throw new Exception(File.ReadAllText(Path.Combine(folder, "child-error.txt")));
                    Require(!child.HasExited && File.Exists(Path.Combine(folder, "ready.txt")),
                        "Timed out before completed autosaves.");
                    // Even from a second process, the live child's drafts must not be listed.
                    Require(RecoveryStore.Available().Count == 0, "Second process could access live drafts.");
                } finally {
                    // Killing the whole tree stands in for a crash; WaitForExit makes sure the
                    // process is gone before recovery reads its files.
                    if (!child.HasExited) { child.Kill(true); child.WaitForExit(); }
                }
            }

            // Two new workspace-style folders are made, and one is held open through a lock file
            // with FileShare.None. After cleanup both must still exist and be the only such
            // folders, so everything the killed child left was removed.
            string liveTemp = Directory.CreateDirectory(Path.Combine(childTemp,
                "SOLVERO-Clip-" + Guid.NewGuid().ToString("N"))).FullName;
            string owned = Directory.CreateDirectory(Path.Combine(childTemp,
                "SOLVERO-Clip-" + Guid.NewGuid().ToString("N"))).FullName;
            using (new FileStream(Path.Combine(owned, "studio-workspace.lock"), FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None)) {
                VideoWorkspace.CleanAbandoned(childTemp);
                Require(Directory.Exists(liveTemp) && Directory.Exists(owned) &&
                    Directory.GetDirectories(childTemp, "SOLVERO-Clip-*").Length == 2,
                    "Workspace cleanup removed an unowned folder or missed crashed workspaces.");
            }
            // A draft folder with only a session.lock and a write time two days back must be
            // deleted by Available. The time is set after writing the file, because writing the
            // file updates the folder's time.
            string stale = Directory.CreateDirectory(Path.Combine(RecoveryStore.Root, Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllBytes(Path.Combine(stale, "session.lock"), [1]);
            Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
            var drafts = RecoveryStore.Available();
            Require(!Directory.Exists(stale), "Abandoned incomplete snapshot was not cleaned.");
            // Two named drafts (one slide, one video) and two untitled ones.
            Require(drafts.Count == 4 && drafts.Count(e => e.Original == null) == 2, "Missing named or untitled drafts.");
            using (RecoveryDialog dialog = new(drafts)) {
                // The work is posted from Shown, so the list is filled and the dialog is drawn
                // before the count check, the screenshot and the "Keep for later" click.
                dialog.Shown += (_, _) => dialog.BeginInvoke(new Action(() => {
                    Require(dialog.All().OfType<ListView>().Single().Items.Count == 4,
                        "Recovery chooser dropped projects.");
                    using Bitmap recoveryImage = new(dialog.Width, dialog.Height);
                    dialog.DrawToBitmap(recoveryImage, new Rectangle(0, 0, dialog.Width,
                        dialog.Height));
                    recoveryImage.Save(Path.Combine(folder, "Recovery window.png"));
                    dialog.All().OfType<Button>().Single(d => d.Text == "Keep for later").PerformClick();
                }));
                dialog.StartPosition = FormStartPosition.Manual; dialog.Location = new(-12000, -12000);
                dialog.ShowInTaskbar = false; dialog.ShowDialog();
            }
            Require(RecoveryStore.Available().Count == 4, "Keep for later removed recovery copies.");

            // For each named draft, recovering over its original must throw IOException and keep
            // the draft's project.json. Every draft is then recovered to a new file and checked,
            // and the original must stay byte-for-byte the same.
            foreach (var draft in drafts) {
                byte[]? original = null;
                if (draft.Original != null) {
                    original = File.ReadAllBytes(draft.Original);
                    bool refused = false;
                    try { RecoveryStore.Recover(draft, draft.Original); } catch (IOException) { refused = true; }
                    Require(refused && File.Exists(Path.Combine(draft.Folder, "project.json")),
                        "Failed recovery removed original or backup.");
                }
                // For example, a named slide draft becomes "Recovered named.sgslide" and an
                // untitled video "Recovered untitled.sgclip". The extension keeps the two named
                // drafts apart.
                string recovered = Path.Combine(folder, (draft.Original == null ? "Recovered untitled" : "Recovered named") +
                    draft.Extension);
                RecoveryStore.Recover(draft, recovered);
                if (draft.Extension == ".sgslide") {
                    var (scene, art) = ProjectFile.Open(recovered);
                    using (art) {
                        Require(scene.Layers.First(l => l.Kind == LayerKind.Text).Text == "Last headline edit", "Slide edits missing.");
                        Require(scene.Layers.Any(l => l.Kind == LayerKind.Image && art[l.Asset].Data.Length > 0), "Artwork missing.");
                        // Painting the recovered scene must not throw.
                        using var frame = Painter.Frame(scene, art, scene.Duration);
                    }
                } else {
                    using VideoWorkspace reopened = new();
                    var project = reopened.Open(recovered);
                    var lastClip = project.Items.Single(c => c.Kind == ClipKind.Video);
                    var music = project.Items.Single(c => c.Kind == ClipKind.Music);
                    // The recovered timeline must keep the trimmed In, the fill setting, the music
                    // volume and the title shadow.
                    Require(lastClip.In == 3 && lastClip.FillFrame &&
                        music.Volume == 42 && project.Items.Single(c => c.Kind == ClipKind.Title).Shadow != null,
                        "Timeline edits missing.");
                    if (draft.Original != null) {
                        // Only the named video draft holds an embedded slide, and its text must be
                        // the latest embedded save.
                        var embedded = project.Items.Single(c => c.Kind == ClipKind.Slide);
                        var (sceneSnapshot, artSnapshot) = ProjectFile.Open(reopened.PathFor(embedded.File));
                        using (artSnapshot) Require(sceneSnapshot.Layers.First(l => l.Kind == LayerKind.Text).Text ==
                            "Latest embedded save", "Saved embedded slide missing from recovered timeline.");
                    }
                    // Embedded video and MP3 bytes must equal the source files in the folder.
                    foreach (var (clip, input) in new[] { (lastClip, "input-a.mp4"), (music, "soundtrack.mp3") })
                        Require(File.ReadAllBytes(reopened.PathFor(clip.File)).SequenceEqual(
                            File.ReadAllBytes(Path.Combine(folder, input))), "Embedded media differs.");
                }
                if (original != null) Require(original.SequenceEqual(File.ReadAllBytes(draft.Original)), "Original changed.");
            }
            Require(RecoveryStore.Available().Count == 0, "Completed recoveries still displayed.");

            // A normal save must clear drafts. The window is edited, its single snapshot is
            // awaited, and then it is saved.
            using (MainWindow normal = new(Path.Combine(folder, "Recovered named.sgslide"))) {
                ShowTest(normal); normal.Checkpoint(); normal.Scene.Title = "Normal save";
                PumpUntil(() => Directory.GetFiles(RecoveryStore.Root, "project.json", SearchOption.AllDirectories).Length == 1);
                Require(normal.SaveRecoveryTest(), "Normal slide save failed.");
                normal.Close();
            }
            using (VideoWindow normal = new(null)) {
                ShowTest(normal);
                // PumpUntil keeps messages flowing, so continuations that need the UI thread can
                // finish; GetResult rethrows a failure.
                var seeding = normal.SeedRecovery(folder, true);
                PumpUntil(() => seeding.IsCompleted);
                seeding.GetAwaiter().GetResult();
                PumpUntil(() => Directory.GetFiles(RecoveryStore.Root, "project.json", SearchOption.AllDirectories).Length == 1);
                var save = normal.SaveRecoveryTest();
                PumpUntil(() => save.IsCompleted);
                Require(save.Result, "Normal video save failed.");
                normal.Close();
            }
            // Both saves must leave no project.json in the recovery root.
            Require(!Directory.GetFiles(RecoveryStore.Root, "project.json", SearchOption.AllDirectories).Any(),
                "Save left a recoverable draft.");
            File.WriteAllText(report, "PASS: forced process termination; two slides and two videos; latest embedded slide recovered after two saves with layer editor still open; original files protected; latest text; named and untitled recovery; clip trimming, title styling, graphic and MP3/MP4 bytes; live-session exclusion; unchanged media reuse; Keep for later; normal saves clear drafts.");
            return 0;
        } catch (Exception exception) { File.WriteAllText(report, exception.ToString()); return 1; }
    }

    /// <summary>
    /// Synchronous wait for code that cannot await: it pumps messages and sleeps 15 ms per round,
    /// and gives up after 40 s.
    /// </summary>
    static void PumpUntil(Func<bool> test) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!test()) {
            Application.DoEvents(); Thread.Sleep(15);
            if (watch.Elapsed.TotalSeconds > 40) throw new TimeoutException("UI operation did not finish.");
        }
    }

    /// <summary>
    /// Checks logo colour sampling, saving and applying a headline style in the slide editor and
    /// the title editor, shadow rendering, title placement that does not depend on the style, cache
    /// names and a styled render. It writes styles-result.txt.
    /// </summary>
    static int VerifyStyles(string folder) {
        static void Check(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
        static void ShowTest(Form f) {
            f.StartPosition = FormStartPosition.Manual; f.Location = new(-4_000, 0);
            f.ShowInTaskbar = false; f.Show(); Application.DoEvents();
        }
        Directory.CreateDirectory(folder);
        try {
            Color? sampled;
            // The logo's left half is transparent and its right half is RGB 123, 232, 186, which
            // is #7BE8BA.
            using (Bitmap logo = new(100, 50)) {
                using (Graphics g = Graphics.FromImage(logo)) {
                    g.Clear(Color.Transparent);
                    using (var brush = new SolidBrush(Color.FromArgb(123, 232, 186))) g.FillRectangle(brush, 50, 0, 50, 50);
                }
                // The expected results match a 2:1 logo fitted into 300×200 at scale 3 and
                // centred, spanning y 25–175. Point (202,90) maps to about (67,21), in the
                // coloured half. Point (20,70) maps to the transparent half, and (90,12) falls in
                // the top band, so both give null.
                sampled = LogoPicker.Sample(logo, new Size(300, 200), new Point(202, 90));
                Check(sampled != null && Painter.Hex(sampled.Value) == "#7BE8BA" &&
                    LogoPicker.Sample(logo, new Size(300, 200), new Point(20, 70)) == null &&
                    LogoPicker.Sample(logo, new Size(300, 200), new Point(90, 12)) == null,
                    "Logo coordinates, alpha or letterboxing.");
            }
            MainWindow slide = new(null);
            try {
                ShowTest(slide);
                var layer = slide.Scene.Layers.First(l => l.Kind == LayerKind.Text && !l.Locked);
                slide.SelectLayer(layer);
                // The style uses the sampled colour and is saved to a file that the dialog reloads
                // on each use.
                HeadlineStyle visual = new() { Font = "Segoe UI", Size = 62, Bold = true,
                    Fill = Painter.Hex(sampled!.Value), Outline = 2, Stroke = "#0B2632",
                    Shadow = new() { Color = "#061626", X = 8, Y = 8, Blur = 7, Opacity = 85 } };
                visual.Save(Path.Combine(folder, "Game night.sgstyle"));
                string text = layer.Text;
                void OpenStyle(Control owner) => owner.All().OfType<Button>()
                    .Single(b => b.Text == "Headline style…").PerformClick();
                // Uses the same timer pattern as the group text editor: the timer starts before
                // launch. It fills the dialog from the style file, optionally takes a screenshot,
                // and clicks "Apply style".
                void UseStyleDialog(Action launch, bool capture) {
                    using System.Windows.Forms.Timer timer = new() { Interval = 100 };
                    timer.Tick += (_, _) => {
                        if (Application.OpenForms.Cast<Form>().OfType<StyleDialog>().FirstOrDefault() is not { } dialog)
                            return;
                        timer.Stop();
                        dialog.SetStyleValues(HeadlineStyle.Read(Path.Combine(folder, "Game night.sgstyle")));
                        if (capture) {
                            dialog.Refresh();
                            using (Bitmap image = new(dialog.Width, dialog.Height))
                            { dialog.DrawToBitmap(image, new(0, 0, image.Width, image.Height)); image.Save(Path.Combine(folder, "headline-style.png")); }
                        }
                        dialog.All().OfType<Button>().Single(b => b.Text == "Apply style").PerformClick();
                    };
                    timer.Start();
                    launch();
                }
                UseStyleDialog(() => OpenStyle(slide), true);
                // The applied style must read back equal to visual, and the layer's text must be
                // unchanged.
                Check(HeadlineStyle.From(layer) == visual && layer.Text == text, "Slide style application.");
                ProjectFile.Save(Path.Combine(folder, "Styled slide.sgslide"), slide.Scene, slide.Art);
                var (opened, styledAssets) = ProjectFile.Open(Path.Combine(folder, "Styled slide.sgslide"));
                using (styledAssets) Check(HeadlineStyle.From(opened.Layers.Single(l => l.Id == layer.Id)) == visual,
                    "Slide style persistence.");
                // One undo must remove the applied style's shadow.
                slide.History(false);
                Check(slide.Selected?.Shadow == null, "Undo style.");

                using Assets art = new();
                // A standalone 410×150 scene renders the same layer with and without its shadow;
                // more than 150 pixels must differ.
                Layer chip = new() { Text = "Game Night", X = 10, Y = 10, W = 385, H = 128 };
                visual.Apply(chip);
                Scene scene = new() { Width = 410, Height = 150, Layers = [chip] };
                using Bitmap shadowed = Painter.Frame(scene, art, 1);
                chip.Shadow = null;
                using Bitmap plain = Painter.Frame(scene, art, 1);
                int changed = 0;
                for (int y = 0; y < shadowed.Height; y++) for (int x = 0; x < shadowed.Width; x++)
                        if (shadowed.GetPixel(x, y) != plain.GetPixel(x, y)) changed++;
                Check(changed > 150, "Shadow pixels missing.");
                shadowed.Save(Path.Combine(folder, "styled-headline.png"));

                Clip title = new() { Kind = ClipKind.Title, Name = "NEXT GAME", Length = 20, Motion = MotionKind.SlowWave };
                Clip expected = title.Copy();
                string withShadow = Path.Combine(folder, "Title plain.png"), invisible = Path.Combine(folder, "Title invisible shadow.png");
                // A shadow with opacity 0 must give the same bounds and identical PNG bytes, so a
                // style change cannot move the title.
                var bounds = VideoRenderer.TitleImage(withShadow, expected, 640, 360);
                expected.Shadow = new() { Opacity = 0 };
                Check(VideoRenderer.TitleImage(invisible, expected, 640, 360) == bounds &&
                    File.ReadAllBytes(withShadow).SequenceEqual(File.ReadAllBytes(invisible)), "Title shifted when the style changed.");
                using ClipEditDialog editor = new(title, 360);
                // The same style applied through the title editor must read back equal to visual
                // at height 360, and the name must be kept.
                ShowTest(editor); UseStyleDialog(() => OpenStyle(editor), false);
                editor.All().OfType<Button>().Single(b => b.Text == "Apply").PerformClick();
                Check(HeadlineStyle.From(editor.Result, 360) == visual && editor.Result.Name == "NEXT GAME",
                    "Cross-editor title style.");
                using VideoWorkspace workspace = new();
                VideoProject project = new() { Width = 640, Height = 360, Items = [editor.Result] };
                workspace.Save(Path.Combine(folder, "Styled title.sgclip"), project);
                using VideoWorkspace reopened = new();
                VideoProject loaded = reopened.Open(Path.Combine(folder, "Styled title.sgclip"));
                Check(HeadlineStyle.From(loaded.Items[0], 360) == visual, "Saved video style.");
                Clip without = loaded.Items[0].Copy(); without.Shadow = null;
                // Removing the shadow must change the cache name.
                Check(MotionVideo.CacheName(loaded, loaded.Items[0]) != MotionVideo.CacheName(loaded, without),
                    "Stale title cache.");
                Task.Run(() => VideoRenderer.Render(loaded, reopened, Path.Combine(folder, "Styled title.mp4"))).GetAwaiter().GetResult();
                File.WriteAllText(Path.Combine(folder, "styles-result.txt"), "PASS");
                return 0;
            } finally { slide.Dispose(); }
        } catch (Exception exception) { File.WriteAllText(Path.Combine(folder, "styles-result.txt"), exception.ToString()); return 1; }
    }
    /// <summary>
    /// Checks that a template master opens as an untitled copy, picture-frame drops and their undo,
    /// crop isolation and rendering, and that the master is unchanged. It then checks the canvas
    /// background and loop preview.
    /// </summary>
    static void VerifyTemplateWorkflow(string folder) {
        string library = Path.Combine(folder, "Test library");
        // The master file's bytes are kept so the end of the method can prove editing never wrote
        // to it.
        string master = TemplateLibrary.MasterPath(library, "Q&A Trivia", "Weekly thumbnail");
        Directory.CreateDirectory(Path.GetDirectoryName(master)!);
        using Assets assets = new();
        Scene scene = Templates.Make(2, assets);
        ProjectFile.Save(master, scene, assets);
        byte[] before = File.ReadAllBytes(master);

        // The gallery must show the design's button with a preview image, and clicking it must
        // select exactly this master.
        using (TemplatePicker picker = new(true, library)) {
            picker.ShowInTaskbar = false; picker.StartPosition = FormStartPosition.Manual;
            picker.Location = new(-10000, -10000); picker.Show(); Application.DoEvents();
            var button = picker.All().OfType<Button>().Single(b => b.Text.StartsWith("Weekly thumbnail"));
            if (!button.Visible || button.Image == null) throw new Exception("Missing template gallery preview.");
            button.PerformClick();
            if (picker.Master != master) throw new Exception("Gallery opened the wrong master.");
        }

        using MainWindow win = new(master);
        win.ShowInTaskbar = false; win.StartPosition = FormStartPosition.Manual;
        win.Location = new(-10000, -10000); win.Show(); Application.DoEvents();
        // The private filename field must be null, so saving cannot overwrite the master.
        if (typeof(MainWindow).GetField("filename", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(win) != null)
            throw new Exception("A template was opened as a writable project.");

        var picture = win.Scene.Layers.Single(l => l.PictureFrame);
        var beforeDrop = picture.Copy();
        string path = Path.Combine(folder, "crop-test.png");
        // Red on the left 60 px, lime green in the middle, blue on the right 60 px.
        using (Bitmap source = new(180, 60)) {
            using (Graphics g = Graphics.FromImage(source)) {
                g.Clear(Color.LimeGreen); g.FillRectangle(Brushes.Red, 0, 0, 60, 60);
                g.FillRectangle(Brushes.Blue, 120, 0, 60, 60);
            }
            source.Save(path, ImageFormat.Png);
        }
        var canvas = win.All().OfType<CanvasView>().Single();
        // Maps the frame's centre into screen coordinates. The scene is fitted inside the canvas
        // less 24 px left/right and 20 px top/bottom margins. Each scene coordinate is scaled by
        // viewport size over scene size and offset by the viewport origin. For example, a centre x
        // of 600 in a 1280-wide scene shown 640 px wide from x 24 lands at 24 + 300 = 324.
        var viewport = Painter.Fit(win.Scene.Width, win.Scene.Height, new RectangleF(24, 20,
            canvas.Width - 48, canvas.Height - 40));
        Point target = canvas.PointToScreen(new(
            (int)(viewport.X + (picture.X + picture.W / 2) * viewport.Width / win.Scene.Width),
            (int)(viewport.Y + (picture.Y + picture.H / 2) * viewport.Height / win.Scene.Height)));
        DataObject data = new(); data.SetData(DataFormats.FileDrop, new[] { path });
        var drag = new DragEventArgs(data, 0, target.X, target.Y, DragDropEffects.Copy, DragDropEffects.None);
        void DragEvent(string method) => typeof(Control)
            .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(canvas, [drag]);
        // Enter and drop are invoked through reflection because they are protected; Enter must
        // accept with Copy.
        DragEvent("OnDragEnter");
        if (drag.Effect != DragDropEffects.Copy) throw new Exception("Canvas rejected a picture frame drop.");
        DragEvent("OnDragDrop");
        // The drop must swap only the artwork, keeping the lock, position, width and layer count.
        if (picture.Asset == beforeDrop.Asset || !picture.Locked ||
            picture.X != beforeDrop.X || picture.W != beforeDrop.W ||
            win.Scene.Layers.Count != scene.Layers.Count)
            throw new Exception("Drop did not preserve the existing picture frame.");
        win.History(false);
        if (win.Selected?.Asset != beforeDrop.Asset) throw new Exception("Drop undo failed.");
        win.History(true);
        // Later steps use the layer taken from the selection after redo.
        picture = win.Selected!;

        // The dialog edits its own CropLayer: zoom 200 gives CropZoom 2 there, while the real
        // layer stays at 1 because Apply is never pressed.
        using (CropDialog dialog = new(picture, win.Art[picture.Asset].Image)) {
            dialog.All().OfType<TrackBar>().Single().Value = 200;
            if (dialog.CropLayer.CropZoom != 2 || picture.CropZoom != 1)
                throw new Exception("Crop changes escaped the dialog before applying.");
        }
        // With the crop set directly and the project saved and reopened, the frame's centre must
        // render strongly blue.
        picture.CropZoom = 2; picture.CropX = 1;
        string copy = Path.Combine(folder, "thumbnail-copy.sgslide");
        ProjectFile.Save(copy, win.Scene, win.Art);
        var (opened, openedAssets) = ProjectFile.Open(copy);
        using (openedAssets) using (Bitmap rendered = Painter.Frame(opened, openedAssets, opened.Duration)) {
            if (rendered.GetPixel((int)(picture.X + picture.W / 2), (int)(picture.Y + picture.H / 2)).B < 240)
                throw new Exception("Saved crop and artwork did not render.");
        }
        if (!File.ReadAllBytes(master).SequenceEqual(before))
            throw new Exception("Editing the design changed its master.");

        VerifyBackground(win, path, folder);

        using MainWindow loopWindow = new(null);
        loopWindow.ShowInTaskbar = false; loopWindow.StartPosition = FormStartPosition.Manual;
        loopWindow.Location = new(-10000, -10000); loopWindow.Show(); Application.DoEvents();
        loopWindow.Scene.Duration = 1;
        loopWindow.StopPlayback(true);
        var loop = loopWindow.All().OfType<CheckBox>().Single(b => b.Text == "Loop preview");
        loop.Checked = true;
        loopWindow.All().OfType<Button>().Single(b => b.Text == "Play").PerformClick();
        Stopwatch watch = Stopwatch.StartNew();
        double last = 0;
        bool wrapped = false;
        while (watch.Elapsed.TotalSeconds < 4 && !wrapped) {
            // A wrap is detected when the previous sample is greater than the current one.
            Application.DoEvents(); wrapped = last > loopWindow.Playhead; last = loopWindow.Playhead;
            Thread.Sleep(10);
        }
        if (!wrapped || !loopWindow.IsPlaying) throw new Exception("Loop preview did not wrap.");
        loop.Checked = false; watch.Restart();
        while (loopWindow.IsPlaying && watch.Elapsed.TotalSeconds < 3) { Application.DoEvents(); Thread.Sleep(10); }
        if (loopWindow.IsPlaying || loopWindow.Playhead != 1) throw new Exception("Single-play preview did not stop.");
    }

    /// <summary>
    /// Checks turning an imported image into the canvas background, with undo and redo, following a
    /// canvas resize, saving and exporting. It then checks replacing and removing the background
    /// and undoing both.
    /// </summary>
    static void VerifyBackground(MainWindow win, string artPath, string folder) {
        win.ApplyArtwork(artPath);
        Layer original = win.Selected!.Copy();
        int count = win.Scene.Layers.Count;
        void Command(string caption) => win.All().OfType<Button>().Single(b => b.Text == caption).PerformClick();
        Command("Set as canvas background");
        Layer background = win.Scene.Layers[0];
        // The same layer must become layer 0, the background, locked and a picture frame, covering
        // the whole canvas, with the layer count unchanged.
        if (background.Id != original.Id || win.Scene.BackgroundLayerId != background.Id ||
            win.Scene.Layers.Count != count || !background.Locked || !background.PictureFrame ||
            background.X != 0 || background.Y != 0 || background.W != win.Scene.Width || background.H != win.Scene.Height)
            throw new Exception("Setting an imported image as the canvas background failed.");

        win.History(false);
        // Undo must clear the background and restore the image's width and lock state; after redo,
        // the selection is cleared before the resize.
        if (win.Scene.BackgroundLayerId != null || win.Selected?.W != original.W || win.Selected.Locked != original.Locked)
            throw new Exception("Undo did not restore the original image.");
        win.History(true);
        win.SelectLayer(null);

        // The background must follow the canvas to 1080×1080.
        win.All().OfType<ComboBox>().Single(c => c.Items.Contains("1080 × 1080")).SelectedItem = "1080 × 1080";
        background = win.Scene.Layers[0];
        if (background.W != 1080 || background.H != 1080) throw new Exception("Background did not follow the canvas resize.");
        win.Scene.Duration = 1;
        string projectPath = Path.Combine(folder, "background.sgslide");
        ProjectFile.Save(projectPath, win.Scene, win.Art);
        var (scene, art) = ProjectFile.Open(projectPath);
        using (art) {
            if (scene.BackgroundLayerId != background.Id) throw new Exception("Saved design lost the background.");
            using Bitmap frame = Painter.Frame(scene, art, 0);
            // If the 180×60 image is scaled to cover and centred, the scale is 18 and source x
            // 60–120, the green band, fills the canvas. So x 40 near the top and bottom must be
            // lime, while the third sample must show #21463E from the content drawn over it.
            if (frame.GetPixel(40, 2).ToArgb() != Color.LimeGreen.ToArgb() ||
                frame.GetPixel(40, 1077).ToArgb() != Color.LimeGreen.ToArgb() ||
                frame.GetPixel(1077, 2).ToArgb() != Painter.ColorOf("#21463E").ToArgb())
                throw new Exception("Background crop or foreground stacking failed.");
            foreach (var extension in new[] { "png", "gif", "mp4" })
                Exporter.Write(Path.Combine(folder, "background." + extension), scene, art, 0, null);
        }

        win.ApplyArtwork(artPath);
        Command("Set as canvas background");
        // Applying new artwork adds a layer (count + 1), and making it the background must remove
        // the old one (back to count). Removing it then gives count − 1.
        if (win.Scene.Layers.Count != count || win.Scene.Layers.Any(l => l.Id == background.Id))
            throw new Exception("Background replacement left a duplicate.");
        Command("Remove background image");
        if (win.Scene.BackgroundLayerId != null || win.Scene.Layers.Count != count - 1)
            throw new Exception("Background removal failed.");
        // Two undos step back through the removal and the replacement, so the previous background
        // returns.
        win.History(false); win.History(false);
        if (win.Scene.BackgroundLayerId != background.Id) throw new Exception("Undo lost the previous background.");
    }

    /// <summary>
    /// Same Shown-handler pattern as VerifyLibrary. The flag picks the motion or timeline check and
    /// the report name, and FinishVerification runs in every case before Application.Run returns.
    /// </summary>
    static int VerifyVideo(string folder, bool motion = false) {
        Directory.CreateDirectory(folder);
        int code = 1;
        using VideoWindow win = new(null) { StartPosition = FormStartPosition.Manual,
            Location = new(-3_000, 0), ShowInTaskbar = false };
        win.Shown += async (_, _) => {
            string report = Path.Combine(folder, motion ? "motion-result.txt" : "video-result.txt");
            try {
                if (motion) await win.VerifyMotion(folder);
                else await win.VerifyTimeline(folder);
                File.WriteAllText(report, "PASS"); code = 0;
            } catch (Exception exception) { File.WriteAllText(report, exception.ToString()); }
            finally { win.FinishVerification(); }
        };
        Application.Run(win);
        return code;
    }

    /// <summary>
    /// Throws InvalidDataException with the given message.
    /// </summary>
    internal static void Ensure(bool value, string message) { if (!value) throw new InvalidDataException(message); }

    /// <summary>
    /// Awaited polling every 60 ms that keeps the UI thread free; after 60 s it throws
    /// TimeoutException carrying the stage name.
    /// </summary>
    internal static async Task WaitFor(Func<bool> condition, string stage) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition()) {
            if (watch.Elapsed.TotalSeconds > 60) throw new TimeoutException(stage);
            await Task.Delay(60);
        }
    }

    /// <summary>
    /// Matches Text exactly; Single throws if there is no such button or more than one.
    /// </summary>
    internal static Button ButtonNamed(Form f, string name) => f.All().OfType<Button>().Single(b => b.Text == name);

    /// <summary>
    /// Simulates a file drop. The custom data format marks it as coming from the library unless
    /// library is false. DragEventArgs carries screen coordinates, so the client point is
    /// converted, and the protected OnDragDrop is found on the control's runtime type and invoked
    /// directly without OnDragEnter.
    /// </summary>
    internal static void DropFile(Control control, string file, Point point, bool library = true) {
        DataObject data = new(); data.SetData(DataFormats.FileDrop, new[] { file });
        if (library) data.SetData("SOLVERO.SlideStudio.LibraryItem", "1");
        Point screen = control.PointToScreen(point);
        DragEventArgs drag = new(data, 0, screen.X, screen.Y, DragDropEffects.Copy, DragDropEffects.Copy);
        control.GetType().GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(control, [drag]);
    }

    /// <summary>
    /// Tries 300 times, 150 ms apart (about 45 s), before throwing.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> test) {
        for (int i = 0; i < 300; i++) { if (test()) return; await Task.Delay(150); }
        throw new TimeoutException("Editor timer failed to commit recovery.");
    }

    /// <summary>
    /// Returns no snapshots when the recovery root does not exist, otherwise every project.json
    /// beneath it.
    /// </summary>
    internal static string[] Snapshots() => !Directory.Exists(RecoveryStore.Root) ?
        [] : Directory.GetFiles(RecoveryStore.Root, "project.json", SearchOption.AllDirectories);
}
