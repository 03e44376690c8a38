/*
 * Each test opens a main window on the first starter template, shows it off-screen and pumps
 * messages so the canvas has its real size, then calls the canvas's protected mouse handlers by
 * reflection. Scene points become canvas pixels through the same fit and 24/20 px margins the
 * canvas uses, so a drag of n pixels should change a layer by n divided by the view scale. Layers
 * are found by their template names. Each test gets a new instance and so a new window, which
 * Dispose closes.
 */
using System.Reflection;

namespace SlideStudio.Tests;

/// <summary>
/// Moving and resizing on the designer's canvas, driven through the canvas's own mouse handlers on
/// a window as the program opens it, and dragging a picture in the crop dialog.
/// </summary>
public sealed class CanvasTests : IDisposable
{
    readonly MainWindow window = new(null) { StartPosition = FormStartPosition.Manual, Location = new(-4000, 0), ShowInTaskbar = false, Size = new(1380, 860) };
    readonly CanvasView canvas;

    public CanvasTests()
    {
        // Showing and pumping messages lays out the docked canvas; At and Scale read its Width and
        // Height, which are only right after this.
        window.Show();
        Application.DoEvents();
        canvas = window.All().OfType<CanvasView>().Single();
    }

    /// <summary>The canvas point of a scene point, with the canvas's 24/20 px margins.</summary>
    Point At(float x, float y)
    {
        // Unlike the canvas's own View, this has no Math.Max(1, …) guard, so it relies on the
        // shown window having a canvas larger than its margins.
        var view = Painter.Fit(window.Scene.Width, window.Scene.Height, new RectangleF(24, 20, canvas.Width - 48, canvas.Height - 40));
        return new((int)Math.Round(view.X + x * view.Width / window.Scene.Width), (int)Math.Round(view.Y + y * view.Height / window.Scene.Height));
    }

    /// <summary>
    /// View pixels per scene unit: with a 1920-wide scene fitted into 960 px it is 0.5, so a 60 px
    /// drag should move a layer 120 units.
    /// </summary>
    float Scale => Painter.Fit(window.Scene.Width, window.Scene.Height, new RectangleF(24, 20, canvas.Width - 48, canvas.Height - 40)).Width / window.Scene.Width;

    void Drag(Point from, Point to)
    {
        void Send(string handler, Point p) => typeof(CanvasView).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(canvas, [new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0)]);
        Send("OnMouseDown", from);
        // The midpoint move passes the canvas's 3 px jitter threshold and takes the undo
        // checkpoint; the last move still sets the position from the press point, so the offsets
        // do not add up.
        Send("OnMouseMove", new((from.X + to.X) / 2, (from.Y + to.Y) / 2));
        Send("OnMouseMove", to);
        Send("OnMouseUp", to);
    }

    [Fact]
    public void Dragging_moves_the_layer_and_the_corner_handle_resizes_it_one_undo_step_each()
    {
        var headline = window.Scene.Layers.Single(l => l.Name == "Headline");
        float x = headline.X, y = headline.Y, w = headline.W, h = headline.H;
        var grab = At(x + w / 2, y + h / 2);
        Drag(grab, new(grab.X + 60, grab.Y + 30));
        Assert.Same(headline, window.Selected);
        Assert.Equal(x + 60 / Scale, headline.X, 2);
        Assert.Equal(y + 30 / Scale, headline.Y, 2);
        Assert.Equal(w, headline.W);

        // The grip is centred on the layer's lower-right corner, so this press resizes only that
        // layer rather than moving it.
        var corner = At(headline.X + headline.W, headline.Y + headline.H);
        Drag(corner, new(corner.X + 40, corner.Y + 20));
        Assert.Equal(w + 40 / Scale, headline.W, 2);
        Assert.Equal(h + 20 / Scale, headline.H, 2);
        Assert.Equal(x + 60 / Scale, headline.X, 2);

        // Each drag took one checkpoint: the first undo reverts the resize, the second the move.
        window.History(false);
        Assert.Equal(w, window.Selected!.W);
        Assert.NotEqual(x, window.Selected.X);
        window.History(false);
        Assert.Equal((x, y), (window.Selected!.X, window.Selected.Y));
    }

    [Fact]
    public void A_locked_layer_is_selected_but_does_not_move_and_empty_canvas_selects_nothing()
    {
        var chips = window.Scene.Layers.Single(l => l.Name == "Poker chips");
        float x = chips.X, y = chips.Y;
        var grab = At(x + chips.W / 2, y + chips.H / 2);
        // A locked layer is still selected by the press, but OnMouseDown returns before filling
        // the moving list, so the moves change nothing and take no checkpoint.
        Drag(grab, new(grab.X - 80, grab.Y + 40));
        Assert.Same(chips, window.Selected);
        Assert.Equal((x, y), (chips.X, chips.Y));
        window.History(false);
        Assert.Same(chips, window.Scene.Layers.Single(l => l.Name == "Poker chips"));

        var empty = At(1270, 760);
        Drag(empty, empty);
        Assert.Null(window.Selected);
    }

    [Fact]
    public void The_crop_dialog_moves_the_picture_only_for_a_drag_that_starts_on_it()
    {
        using Bitmap image = new(300, 100);
        using CropDialog dialog = new(new Layer { Kind = LayerKind.Image, W = 100, H = 100, CropX = .5f }, image) { StartPosition = FormStartPosition.Manual, Location = new(-4000, 0), ShowInTaskbar = false };
        dialog.Show();
        Application.DoEvents();
        var view = dialog.All().OfType<PictureBox>().Single();
        // Window messages, so the control takes the mouse capture on a press as it does for a user.
        void Drag(Point from, Point to)
        {
            // The last argument packs y into the high 16 bits and x into the low ones: (60, 2)
            // gives 2 << 16 | 60 = 131132.
            void Send(int message, Point p, int buttons) => typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(view, [Message.Create(view.Handle, message, (IntPtr)buttons, (IntPtr)(p.Y << 16 | p.X))]);
            Send(0x201, from, 1);
            Send(0x200, to, 1);
            Send(0x202, to, 0);
        }
        // A drag starting near the box's corner, off the picture, must leave CropX at .5; one from
        // the centre must change it.
        Drag(new(2, 2), new(60, 2));
        Assert.Equal(.5f, dialog.CropLayer.CropX);
        Point centre = new(view.Width / 2, view.Height / 2);
        Drag(centre, new(centre.X + 20, centre.Y));
        Assert.InRange(dialog.CropLayer.CropX, .01f, .49f);
    }

    public void Dispose() => window.Dispose();
}
