/*
 * Builds a dialog of clickable cards: one per built-in starter template and one per saved template
 * file, grouped by collection folders under the library root. Clicking a card records the pick, in
 * Choice for a starter or in Master for a saved file path, then closes the dialog with OK. Unless
 * personal is set, two extra buttons close it with VideoClip set, the countdown one also filling
 * VideoFile. A combo box hides saved cards outside the chosen collection. Thumbnails and the
 * shared Assets are owned by the form and released in Dispose.
 */
using System.Drawing.Imaging;
using System.Linq;

namespace SlideStudio;

public sealed class TemplatePicker : Form
{
    /// <summary>
    /// Choice defaults to 0 and only a starter card changes it, so a caller tells a saved pick
    /// apart by Master being non-null.
    /// </summary>
    public int Choice { get; private set; }
    public bool VideoClip { get; private set; }
    public string? VideoFile { get; private set; }
    public string? Master { get; private set; }
    /// <summary>
    /// Every starter scene and its thumbnail are built against this one Assets instance, which
    /// lives as long as the form.
    /// </summary>
    private readonly Assets art = new();
    private readonly List<Image> previews = [];

    public TemplatePicker(bool personal = false, string? libraryRoot = null)
    {
        libraryRoot ??= TemplateLibrary.Root;
        Ui.FormStyle(this); Text = "New design"; ClientSize = new(785, 550); MinimumSize = new(620, 400); ShowInTaskbar = false;
        var layout = Ui.Grid();
        layout.Padding = new(18);
        Controls.Add(layout);
        Ui.Row(layout, Ui.Label("Choose a starting point", 16, true), 50);
        if (!personal)
        {
            var clip = Ui.Button("Video Clip   ·   Open video and audio timeline", () => { VideoClip = true; DialogResult = DialogResult.OK; Close(); }, true);
            var countdown = Ui.Button("Editable countdown video", () => { VideoFile = VideoWindow.CountdownExample; VideoClip = true; DialogResult = DialogResult.OK; Close(); });
            Ui.Row(layout, Ui.Strip([(clip, 0), (countdown, 230)]), 40);
        }
        var tabs = new TabControl { Dock = DockStyle.Fill }; Ui.Row(layout, tabs);
        var starterPage = new TabPage("Starter templates"); var savedPage = new TabPage("My Templates");
        tabs.TabPages.AddRange([starterPage, savedPage]);
        var startersView = CollectionView(); starterPage.Controls.Add(startersView);
        for (var i = 0; i < Templates.Names.Length; i++)
        {
            // index copies the loop variable; a C# for loop shares i across iterations, so
            // capturing i would make every card pick the last template.
            var index = i; var scene = Templates.Make(i, art);
            AddCard(startersView, scene.Title, Painter.Thumbnail(scene, art), () => Choice = index);
        }
        var saved = Ui.Grid(); savedPage.Controls.Add(saved); saved.BackColor = Ui.Panel;
        ComboBox filter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        var collections = TemplateLibrary.Games(libraryRoot);
        filter.Items.Add("All collections"); filter.Items.AddRange(collections); filter.SelectedIndex = 0;
        Ui.Row(saved, filter, 32);
        var savedView = CollectionView(); Ui.Row(saved, savedView);
        foreach (var game in collections) foreach (var file in Directory.GetFiles(Path.Combine(libraryRoot, game), "*.sgtemplate").Order(StringComparer.CurrentCultureIgnoreCase))
        {
            Bitmap? preview = null;
            // An unreadable preview leaves the card without an image rather than failing the
            // dialog; only IO, invalid-data and argument exceptions are swallowed.
            try { preview = TemplateLibrary.ReadPreview(file); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException) { }
            AddCard(savedView, Path.GetFileNameWithoutExtension(file) + "\n" + game, preview, () => Master = file);
            // Controls[^1] is the button AddCard just appended; its collection name is what the
            // filter compares against.
            savedView.Controls[^1].Tag = game;
        }
        // This placeholder has a null Tag, so choosing any specific collection in the filter hides
        // it.
        if (savedView.Controls.Count == 0) savedView.Controls.Add(new Label { Text = "Use Save as Template to add your first design.", AutoSize = true, ForeColor = Ui.Text, Padding = new(10) });
        // Index 0 is "All collections" and shows every card; otherwise a card stays visible only
        // when its Tag string equals the selected collection name.
        filter.SelectedIndexChanged += (_, _) =>
        {
            foreach (Control card in savedView.Controls)
                card.Visible = filter.SelectedIndex == 0 || Equals(card.Tag, filter.SelectedItem);
        };
        tabs.SelectedTab = personal ? savedPage : starterPage;
    }

    protected override void Dispose(bool disposing)
    {
        // Buttons only reference these images, so the form disposes them here together with the
        // template assets.
        if (disposing) { foreach (var image in previews) image.Dispose(); art.Dispose(); }
        base.Dispose(disposing);
    }


    internal static FlowLayoutPanel CollectionView() => new() { AutoScroll = true, Dock = DockStyle.Fill, BackColor = Ui.Dark, Padding = new(8) };

    private void AddCard(FlowLayoutPanel container, string title, Bitmap? thumb, Action select)
    {
        // Only non-null thumbnails are tracked, since those are the ones to dispose.
        if (thumb is not null) previews.Add(thumb);
        var button = new Button
        {
            Width = 222,
            Height = 169,
            Image = thumb,
            Text = title,
            TextImageRelation = TextImageRelation.ImageAboveText,
            Font = Ui.Font(9, true),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Ui.Field,
            ForeColor = Ui.Text,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Margin = new(6)
        };
        button.FlatAppearance.BorderSize = 0;
        // select runs first so Choice or Master is already set when the OK result ends the dialog.
        button.Click += (_, _) => { select(); DialogResult = DialogResult.OK; Close(); };
        container.Controls.Add(button);
    }
}
