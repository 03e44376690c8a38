namespace SlideStudio;

/// <summary>
/// The design surface: paints the scene at the playhead, selects, moves and resizes layers, and
/// takes dropped picture files.
/// </summary>
public sealed class CanvasView : Control
{
    const int GripSize = 10;
    readonly MainWindow window;
    List<(Layer Layer, RectangleF Start)> moving = [];
    Point anchor;
    bool resizing, recorded;

    internal CanvasView(MainWindow window)
    {
        this.window = window;
        DoubleBuffered = true; ResizeRedraw = true; TabStop = true; AllowDrop = true;
        SetStyle(ControlStyles.Selectable, true);
        BackColor = Ui.Workspace; Dock = DockStyle.Fill; AccessibleName = "Design canvas";
    }

    /// <summary>
    /// The scene fitted into the client area less 24 px left and right and 20 px top and bottom.
    /// </summary>
    RectangleF View => Painter.Fit(window.Scene.Width, window.Scene.Height,
        new RectangleF(24, 20, Math.Max(1, Width - 48), Math.Max(1, Height - 40)));

    PointF ToScene(Point p)
    {
        var view = View;
        return new((p.X - view.X) * window.Scene.Width / view.Width, (p.Y - view.Y) * window.Scene.Height / view.Height);
    }

    RectangleF ToView(RectangleF r)
    {
        var view = View; float scale = view.Width / window.Scene.Width;
        return new(view.X + r.X * scale, view.Y + r.Y * scale, r.Width * scale, r.Height * scale);
    }

    /// <summary>
    /// The topmost layer under the point that matches, never the canvas background.
    /// </summary>
    Layer? LayerAt(PointF p, Func<Layer, bool> match) => window.Scene.Layers.AsEnumerable().Reverse()
        .FirstOrDefault(l => l.Id != window.Scene.BackgroundLayerId && match(l) && new RectangleF(l.X, l.Y, l.W, l.H).Contains(p));

    RectangleF? Grip(Layer? l)
    {
        if (l is not { Locked: false } || l.Id == window.Scene.BackgroundLayerId) return null;
        var box = ToView(new(l.X, l.Y, l.W, l.H));
        return new RectangleF(box.Right - GripSize / 2f, box.Bottom - GripSize / 2f, GripSize, GripSize);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        Painter.Draw(g, window.Scene, window.Art, View, window.Playhead);
        if (window.Selected is not { } selected) return;
        var box = ToView(ReusableGroups.Bounds(window.Unit(selected)));
        using var pen = new Pen(Ui.Mint, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
        if (Grip(selected) is { } grip) using (var brush = new SolidBrush(Ui.Mint)) g.FillRectangle(brush, grip);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        anchor = e.Location; recorded = false; moving = [];
        // The corner handle of the selected layer resizes it; anywhere else picks the layer under
        // the pointer, or the canvas settings on empty canvas.
        resizing = Grip(window.Selected)?.Contains(e.Location) == true;
        var hit = resizing ? window.Selected : LayerAt(ToScene(e.Location), _ => true);
        if (hit != window.Selected) window.SelectLayer(hit);
        if (hit == null) return;
        var unit = resizing ? [hit] : window.Unit(hit);
        if (unit.Any(m => m.Locked)) return;
        moving = unit.Select(m => (m, new RectangleF(m.X, m.Y, m.W, m.H))).ToList();
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (moving.Count == 0 || e.Button != MouseButtons.Left) return;
        var view = View;
        float dx = (e.X - anchor.X) * window.Scene.Width / view.Width, dy = (e.Y - anchor.Y) * window.Scene.Height / view.Height;
        if (!recorded)
        {
            // Small jitters of a click don't count; a real drag records one undo step.
            if (Math.Abs(e.X - anchor.X) < 3 && Math.Abs(e.Y - anchor.Y) < 3) return;
            window.Checkpoint(); recorded = true;
        }
        foreach (var (layer, start) in moving)
        {
            if (resizing) { layer.W = Math.Max(1, start.Width + dx); layer.H = Math.Max(1, start.Height + dy); }
            else { layer.X = start.X + dx; layer.Y = start.Y + dy; }
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Capture = false; moving = [];
        if (recorded) { recorded = false; window.ShowProperties(); }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (window.Selected is { Kind: LayerKind.Text } && LayerAt(ToScene(e.Location), l => l == window.Selected) != null) window.EditText();
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    }

    /// <summary>
    /// A picture dropped on a picture frame goes into it; anywhere else it becomes a new layer
    /// centred on the drop point.
    /// </summary>
    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files) return;
        var point = ToScene(PointToClient(new Point(e.X, e.Y)));
        var frame = LayerAt(point, l => l is { Kind: LayerKind.Image, PictureFrame: true });
        if (frame != null) window.ApplyArtwork(files[0], frame);
        else window.ApplyArtwork(files[0], null, point);
    }
}
