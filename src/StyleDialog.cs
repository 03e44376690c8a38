/*
 * Edits a headline style: font, size, bold, fill, outline and shadow colors, outline width, and
 * shadow offset, softness and opacity. SetStyleValues pushes a HeadlineStyle into the controls,
 * and Result builds a fresh style from them on each read. The preview, saving to a style file and
 * the caller therefore all see the current control values. Colors exist only as hex text on swatch
 * buttons that ColorField registers by name, so they must be registered before SetColor or Hex
 * run. The preview panel repaints after each edit by drawing a one-layer Scene through Painter.
 */
using System.Windows.Forms;

namespace SlideStudio;

internal sealed class StyleDialog : Form
{
    private readonly ComboBox fonts = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox bold = new() { Text = "Bold", Dock = DockStyle.Fill };
    private readonly CheckBox shadow = new() { Text = "Drop shadow", Dock = DockStyle.Fill };
    /// <summary>
    /// Size and outline width take one decimal place. Offsets run from -256 to 256, and blur and
    /// opacity take whole numbers from 0 to 100.
    /// </summary>
    private readonly NumericUpDown size = Number(1, 2000, 1), outline = Number(0, 1000, 1), dx = Number(-256, 256), dy = Number(-256, 256), blur = Number(0, 100), opacity = Number(0, 100);
    private readonly Panel sample = new() { Dock = DockStyle.Fill, BackColor = Ui.Workspace };
    /// <summary>
    /// Keyed "Fill", "Outline" and "Shadow"; each button's Text is the hex string that Hex returns.
    /// </summary>
    private readonly Dictionary<string, Button> swatches = [];
    private readonly string headline;
    /// <summary>
    /// Passed to LogoPicker for the eyedropper and may be null.
    /// </summary>
    private readonly Func<Bitmap?>? source;

    /// <summary>
    /// When the checkbox is off, Shadow is null, so the shadow color and offsets are dropped from
    /// the result.
    /// </summary>
    internal HeadlineStyle Result => new()
    {
        Font = fonts.Text, Size = (float)size.Value, Bold = bold.Checked, Fill = Hex("Fill"),
        Stroke = Hex("Outline"), Outline = (float)outline.Value,
        Shadow = shadow.Checked ? new TextShadow { Color = Hex("Shadow"), X = (int)dx.Value, Y = (int)dy.Value, Blur = (int)blur.Value, Opacity = (int)opacity.Value } : null
    };

    private string Hex(string name) => swatches[name].Text;

    internal StyleDialog(HeadlineStyle style, string text, Func<Bitmap?>? source = null)
    {
        this.source = source;
        // Blank text falls back to a sample phrase so the preview always has something to draw.
        headline = string.IsNullOrWhiteSpace(text) ? "Game night" : text;
        Ui.FormStyle(this);
        Text = "Headline style";
        ClientSize = new(505, 510);
        MinimumSize = new(470, 485);
        var grid = Ui.Grid(1);
        grid.Padding = new Padding(12);
        Controls.Add(grid);
        Ui.Row(grid, sample, 0);
        Field("Windows font", fonts);
        fonts.Items.AddRange(MainWindow.Fonts);
        Field("Size (px)", Ui.Strip((size, 0), (bold, 100)));
        Field("Fill color", ColorField("Fill"));
        Field("Outline color", ColorField("Outline"));
        Field("Outline width (px)", outline);
        Ui.Row(grid, shadow, 26);
        Field("Shadow color", ColorField("Shadow"));
        Field("Offset (px)", Ui.Strip((Ui.Label("X", 9.5f), 24), (dx, 0), (Ui.Label("  Y", 9.5f), 30), (dy, 0)));
        Field("Softness (px)", Ui.Strip((blur, 0), (Ui.Label("  Opacity (%)", 9.5f), 93), (opacity, 0)));
        Ui.Row(grid, Ui.Strip((Ui.Button("Open style…", () => FileAction(false)), 0), (Ui.Button("Save style as…", () => FileAction(true)), 0)), 39);
        var apply = Ui.Button("Apply style", () => DialogResult = DialogResult.OK, true);
        var cancel = Ui.Button("Cancel", () => DialogResult = DialogResult.Cancel);
        CancelButton = cancel;
        AcceptButton = apply;
        Ui.Row(grid, Ui.Strip((new Panel(), 0), (cancel, 80), (apply, 112)), 40);
        // This must run after the Field calls above, because those create all three swatches and
        // SetColor looks them up by name.
        SetStyleValues(style);
        foreach (var n in new[] { size, outline, dx, dy, blur, opacity })
            n.ValueChanged += (_, _) => sample.Invalidate();
        fonts.SelectedIndexChanged += (_, _) => sample.Invalidate();
        bold.CheckedChanged += (_, _) => sample.Invalidate();
        shadow.CheckedChanged += (_, _) => sample.Invalidate();
        sample.Paint += (_, e) =>
        {
            var style = Result;
            using var assets = new Assets();
            // The scene is twice the panel's pixel size, at least 2 by 2, and is drawn into the
            // panel's client rectangle.
            var scene = new Scene { Width = Math.Max(2, sample.Width * 2), Height = Math.Max(2, sample.Height * 2), Background = "#525960" };
            var layer = new Layer { Kind = LayerKind.Text, Text = headline, Align = Align.Center, X = 8, Y = 8, W = scene.Width - 16, H = scene.Height - 8 };
            style.Apply(layer);
            // Text only shrinks when its size exceeds 62% of the scene height. For a height of 400
            // and size 300, fit is min(1, 248/300), about 0.83, so the size becomes 248. A size of
            // 100 keeps fit at 1. Outline and shadow use the same factor so they stay in
            // proportion.
            var fit = Math.Min(1, scene.Height * .62f / layer.Size);
            layer.Size *= fit; layer.Outline *= fit; layer.Shadow = layer.Shadow?.Scale(fit);
            scene.Layers.Add(layer);
            Painter.Draw(e.Graphics, scene, assets, sample.ClientRectangle, 0, true);
        };

        void Field(string label, Control field) => Ui.Row(grid, Ui.Strip((Ui.Label(label, 9.5f), 123), (field, 0)), 33);
    }

    private Control ColorField(string name)
    {
        // The action is empty; the real click handler is attached below so it can refer to the
        // swatch itself.
        var swatch = Ui.Button("", () => { });
        swatches[name] = swatch;
        swatch.Click += (_, _) =>
        {
            using var d = new ColorDialog { FullOpen = true, Color = swatch.BackColor };
            if (d.ShowDialog(this) == DialogResult.OK) SetColor(name, Painter.Hex(d.Color));
        };
        var pick = Ui.Button("Eyedropper…", () =>
        {
            // The picker gets the optional image source, and any error it throws is shown instead
            // of closing the dialog.
            try { using var picker = new LogoPicker(source); if (picker.ShowDialog(this) == DialogResult.OK && picker.Hex is not null) SetColor(name, picker.Hex); }
            catch (Exception error) { MessageBox.Show(this, error.Message, Text); }
        });
        return Ui.Strip((swatch, 0), (pick, 113));
    }

    private void SetColor(string name, string hex)
    {
        var b = swatches[name];
        b.Text = hex;
        b.BackColor = Painter.ColorOf(hex);
        // Black text goes on swatches brighter than 0.55 and white text on darker ones, so the hex
        // code stays readable.
        b.ForeColor = b.BackColor.GetBrightness() > .55f ? System.Drawing.Color.Black : System.Drawing.Color.White;
        sample.Invalidate();
    }

    internal void SetStyleValues(HeadlineStyle s)
    {
        // A font missing from the list is added first, because a DropDownList can only select
        // existing items.
        if (!fonts.Items.Contains(s.Font)) fonts.Items.Add(s.Font);
        fonts.SelectedItem = s.Font;
        // The size is clamped to the control's 1–2000 range before it is assigned.
        size.Value = Math.Clamp((decimal)s.Size, 1, 2000);
        bold.Checked = s.Bold;
        outline.Value = (decimal)s.Outline;
        SetColor("Fill", s.Fill); SetColor("Outline", s.Stroke);
        // Without a shadow, a default TextShadow fills the shadow controls and the checkbox is
        // left off.
        var values = s.Shadow ?? new TextShadow();
        shadow.Checked = s.Shadow is not null;
        dx.Value = values.X; dy.Value = values.Y; blur.Value = values.Blur; opacity.Value = values.Opacity;
        SetColor("Shadow", values.Color);
    }

    private void FileAction(bool save)
    {
        try
        {
            // Creating the folder lets both file dialogs open in the style library.
            Directory.CreateDirectory(HeadlineStyle.Library);
            FileDialog d = save ? new SaveFileDialog { FileName = "Game headline", DefaultExt = "sgstyle" } : new OpenFileDialog();
            using (d)
            {
                d.InitialDirectory = HeadlineStyle.Library;
                d.Filter = "Slide Studio headline style|*.sgstyle"; d.RestoreDirectory = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Saving writes the current Result. Opening replaces every control value through
                // SetStyleValues.
                if (save) Result.Save(d.FileName); else SetStyleValues(HeadlineStyle.Read(d.FileName));
            }
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, Text); }
    }

    private static NumericUpDown Number(int min, int max, int precision = 0) => new() { Dock = DockStyle.Fill, Minimum = min, Maximum = max, DecimalPlaces = precision };
}
