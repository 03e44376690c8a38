/*
 * A modal eyedropper that shows a bitmap scaled into a picture box and reports the color under the
 * mouse as the user moves it. A left click on a non-transparent pixel stores that color's hex
 * string in Hex and sets DialogResult to OK. The bitmap comes from the canvas callback if one is
 * given; otherwise a file dialog opens when the form is first shown. Each newly loaded bitmap
 * replaces and disposes the previous one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SlideStudio;

sealed class LogoPicker : Form
{
    readonly PictureBox image = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Workspace, Cursor = Cursors.Cross };
    readonly Label value = Ui.Label("Click a color in the image.");
    internal string? Hex { get; private set; }
    internal LogoPicker(Func<Bitmap>? canvas)
    {
        Ui.FormStyle(this); Text = "Eyedropper"; ClientSize = new(650, 430); MinimumSize = new(380, 260);
        var root = Ui.Grid(1); root.Padding = new(10); Controls.Add(root);
        Ui.Row(root, Ui.Strip((Ui.Button("Open logo image…", () => Load(), false), 150), (value, 0)), 40);
        Ui.Row(root, image);
        image.MouseMove += (_, e) => { var sample = Sample(image.Image as Bitmap, image.ClientSize, e.Location); value.Text = sample == null ? "Click a solid color in the image." : Painter.Hex(sample.Value); };
        image.MouseClick += (_, e) => { if (e.Button != MouseButtons.Left || Sample(image.Image as Bitmap, image.ClientSize, e.Location) is not { } color) return; Hex = Painter.Hex(color); DialogResult = DialogResult.OK; };
        // Without a canvas, the file dialog waits for Shown so that it has a visible owner window.
        if (canvas != null) Load(canvas()); else Shown += (_, _) => Load();
    }
    internal static Color? Sample(Bitmap? source, Size view, Point at)
    {
        if (source == null || view.Width < 1 || view.Height < 1) return null;
        // Maps the view point back to source pixels through the rectangle that Painter.Fit gives.
        // For example, with a 200x100 source drawn at (0,100,400,200), a point at (100,150)
        // samples pixel (100*200/400, 50*100/200) = (50,25). The long casts keep the
        // multiplication from overflowing int.
        var drawn = Rectangle.Truncate(Painter.Fit(source.Width, source.Height, new Rectangle(Point.Empty, view)));
        if (!drawn.Contains(at)) return null;
        var color = source.GetPixel((int)((long)(at.X - drawn.X) * source.Width / drawn.Width), (int)((long)(at.Y - drawn.Y) * source.Height / drawn.Height));
        // Fully transparent pixels count as no color, so hovering them shows the prompt and
        // clicking them does nothing.
        return color.A == 0 ? null : color;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { image.Image?.Dispose(); image.Image = null; }
        base.Dispose(disposing);
    }
    void Load(Bitmap replacement)
    {
        // The new image is assigned before the old one is disposed, so the picture box never holds
        // a disposed bitmap.
        var previous = image.Image; image.Image = replacement; previous?.Dispose();
    }
    void Load()
    {
        using var open = new OpenFileDialog { Filter = "Logo or artwork|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // Copying into a new Bitmap lets the file-backed image be disposed at once while the copy
        // stays usable.
        try { using var loaded = Image.FromFile(open.FileName); Load(new(loaded)); } catch (Exception error) { MessageBox.Show(this, error.Message, Text); }
    }
}
