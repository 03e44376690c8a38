/*
 * Draws the project as three horizontal tracks under a time ruler and turns mouse gestures into
 * events for the owner to act on. Every paint rebuilds the list of clip rectangles that the mouse
 * handlers hit-test, so a press finds clips as they were last drawn. A press on empty space or the
 * ruler starts seeking. A press on a clip selects it, freezes the time scale and picks move,
 * trim-in or trim-out from where it landed. Mouse moves only preview the drag, and the release
 * reports a single Edited event.
 */
using System.ComponentModel;

namespace SlideStudio;

/// <summary>Three tracks plus a time ruler. Drag a clip to move, drag its start or end
/// to trim, drag the ruler to seek. Double-click opens details.</summary>
internal sealed class ClipTimeline : Control
{
   /// <summary>
   /// Width in pixels of the track-name column; presses left of it are ignored, and frame 0 starts
   /// here.
   /// </summary>
   private const int MarginLeft = 86;
   /// <summary>
   /// Height in pixels of the time ruler above the tracks.
   /// </summary>
   private const int Ruler = 31;
   /// <summary>
   /// Pixel point of the press, used as the origin for drag offsets.
   /// </summary>
   private Point mouseDown;
   private Clip? dragging;
   private bool seeking;
   /// <summary>
   /// Which part of the clip the drag edits, chosen at press time.
   /// </summary>
   private DragPart part;
   /// <summary>
   /// Live pixel offset, used only to draw the drag preview.
   /// </summary>
   private int dragDx;
   /// <summary>
   /// Domain captured at the press; it also converts the release distance into frames.
   /// </summary>
   private int dragDomain;

   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   internal Clip? Selected { get; set; }
   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   internal int Playhead { get; set; }
   public event Action<Clip>? SelectedClip;
   public event Action<int>? Seek;
   /// <summary>
   /// Carries the clip, the part and a frame value. The value is a signed frame delta for trims and
   /// non-visual moves, and the absolute frame under the mouse when a visual clip is moved.
   /// </summary>
   public event Action<Clip, DragPart, int>? Edited;
   public event Action? EditDetails;

   /// <summary>
   /// Frames spanned by the track width: 8% past the project end and at least 150, so End 1000
   /// gives 1080.
   /// </summary>
   private int Domain => Math.Max(150,
      (int)Math.Ceiling(Project.End * 1.08));
   // Freeze the time domain while a drag is active so X() and FrameAt() agree under the mouse.
   private int DisplayDomain => dragging is null ? Domain : dragDomain;
   private float TrackWidth => Math.Max(1, Width - MarginLeft - 15);
   private float X(int frame) => MarginLeft + frame * TrackWidth / DisplayDomain;

   /// <summary>
   /// The inverse of X, rounded and floored at 0 but with no upper bound.
   /// </summary>
   internal int FrameAt(int x)
   {
      return Math.Max(0, (int)Math.Round((x - MarginLeft) * (float)DisplayDomain / TrackWidth));
   }

   [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
   internal VideoProject Project { get; set; } = new();
   /// <summary>
   /// Clip rectangles from the last paint, in Project.Items order and without drag offsets, used
   /// for hit tests.
   /// </summary>
   private readonly List<(Clip Clip, RectangleF Box)> boxes = [];

   public ClipTimeline()
   {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Ui.Dark;
      Dock = DockStyle.Fill;
      TabStop = true;
      AccessibleName = "Video editing timeline";
   }

   protected override void OnPaint(PaintEventArgs e)
   {
      var g = e.Graphics;
      g.Clear(BackColor);
      boxes.Clear();
      using var grid = new Pen(Ui.Field);
      using var small = Ui.Font(8);
      using var bold = Ui.Font(9, true);
      string[] names = ["Video", "Overlay", "Audio"];
      // Splits the height below the ruler into three equal track rows; painting stops after the
      // clear if that leaves less than a pixel per row.
      float rows = (Height - Ruler - 5) / 3f;
      if (rows < 1) return;
      for (int track = 0; track < 3; track++)
      {
         int y = (int)(Ruler + track * rows);
         g.DrawLine(grid, 0, y, Width, y);
         TextRenderer.DrawText(g, names[track], bold,
            new Rectangle(8, y, MarginLeft - 12, (int)rows), Ui.Muted, TextFormatFlags.VerticalCenter);
      }

      // Grows the label step from 30 frames by 30 up to 150 and then doubles it, until labels sit
      // at least 58 pixels apart. For example, 600 pixels over 1080 frames tries 30, 60 and 90,
      // then settles on 120 at about 67 pixels.
      int step = 30;
      while (step * TrackWidth / DisplayDomain < 58)
         step = step < 150 ? step + 30 : step * 2;
      for (int frame = 0; frame <= DisplayDomain; frame += step)
      {
         int x = (int)X(frame);
         g.DrawLine(grid, x, Ruler - 4, x, Height);
         TimeSpan stamp = TimeSpan.FromSeconds(frame / (double)VideoProject.Fps);
         TextRenderer.DrawText(g, stamp.ToString(
            frame >= VideoProject.Fps * 3600 ? @"h\:mm\:ss" : @"m\:ss"),
            small, new Point((int)X(frame) + 2, 6), Ui.Muted);
      }

      foreach (Clip clip in Project.Items)
      {
         // Boxes are inset 5 pixels within the clip's track row and are at least 3 pixels wide.
         float row = Ruler + clip.Track * rows + 5;
         float left = X(Project.Start(clip)), right = X(Project.Start(clip) + clip.Length);
         var box = new RectangleF(left, row, Math.Max(3, right - left - 1), rows - 10);
         // Stored before the drag offset is applied, so hit testing keeps the clip's committed
         // position.
         boxes.Add((clip, box));
         if (clip == dragging)
         {
            // Preview only: a move shifts the box, an out trim resizes it, and an in trim moves
            // the left edge while leaving at least 3 pixels.
            if (part == DragPart.Move) box.X += dragDx;
            else if (part == DragPart.Out) box.Width = Math.Max(3, box.Width + dragDx);
            else { float shift = Math.Min(dragDx, box.Width - 3); box.X += shift; box.Width -= shift; }
         }
         Color fill = clip.Track switch
         {
            0 => Color.FromArgb(49, 96, 84),
            1 => Color.FromArgb(100, 77, 125),
            _ => Color.FromArgb(60, 82, 122)
         };
         using var brush = new SolidBrush(fill);
         g.FillRectangle(brush, box);
         if (clip == Selected)
         {
            using var edge = new Pen(Ui.Mint, 2);
            g.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
         }
         if (box.Width > 19)
            TextRenderer.DrawText(g, clip.Name, small,
               Rectangle.Round(new RectangleF(box.X + 4, box.Y, box.Width - 7, box.Height)),
               Color.White, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
      }

      float cursor = X(Playhead);
      using var pen = new Pen(Ui.Mint, 2);
      g.DrawLine(pen, cursor, Ruler - 15, cursor, Height);
      using var handle = new SolidBrush(Ui.Mint);
      g.FillPolygon(handle, [new PointF(cursor - 5, 13), new PointF(cursor + 5, 13), new PointF(cursor, 22)]);
   }

   protected override void OnMouseDown(MouseEventArgs e)
   {
      if (e.Button != MouseButtons.Left || e.X < MarginLeft) return;
      Focus();
      mouseDown = e.Location;
      dragDx = 0;
      (Clip Clip, RectangleF Box) hit = boxes.LastOrDefault(b => b.Box.Contains(e.Location));
      // LastOrDefault picks the last-drawn, topmost box. A press on the ruler seeks even over a
      // clip, and the seek frame is capped at the project end.
      if (hit.Clip is null || e.Y < Ruler)
      {
         seeking = true;
         Capture = true;
         Seek?.Invoke(Math.Min(Project.End, FrameAt(e.X)));
         return;
      }
      SelectedClip?.Invoke(hit.Clip);
      // Freezes the scale for the whole drag, so the preview and the release use the same frames
      // per pixel.
      dragDomain = Domain;
      dragging = hit.Clip;
      Capture = true;
      // Edge zones are at most 6 pixels and at most a quarter of the box, so a 16-pixel box gets
      // 4-pixel zones.
      int edge = (int)Math.Min(6f, hit.Box.Width / 4);
      part = e.X <= hit.Box.Left + edge ? DragPart.In
         : e.X >= hit.Box.Right - edge ? DragPart.Out
         : DragPart.Move;
      Invalidate();
   }

   protected override void OnMouseMove(MouseEventArgs e)
   {
      if (seeking) { Seek?.Invoke(Math.Min(Project.End, FrameAt(e.X))); return; }
      // During a drag only the preview offset changes, and nothing is reported until release.
      if (dragging is not null) { dragDx = e.X - mouseDown.X; Invalidate(); return; }
      (Clip Clip, RectangleF Box) hit = boxes.LastOrDefault(b => b.Box.Contains(e.Location));
      // Shows the resize cursor within 6 pixels of either clip edge.
      Cursor = hit.Clip is null ? Cursors.Default
         : Math.Min(e.X - hit.Box.Left, hit.Box.Right - e.X) < 6 ? Cursors.SizeWE : Cursors.Hand;
   }

   protected override void OnMouseUp(MouseEventArgs e)
   {
      Clip? clip = dragging;
      // Converts the pixel distance with the frozen domain; for example, 50 pixels over a
      // 600-pixel track at 1080 frames gives 90.
      int dx = (int)Math.Round((e.X - mouseDown.X) * (float)dragDomain / TrackWidth);
      int frame = FrameAt(e.X);
      dragging = null;
      seeking = false;
      Capture = false;
      dragDx = 0;
      // Presses that move less than 3 pixels count as clicks, and trims that round to zero frames
      // are dropped, while a move is reported even at zero frames.
      if (clip is not null && Math.Abs(e.X - mouseDown.X) >= 3 && (dx != 0 || part == DragPart.Move))
         Edited?.Invoke(clip, part, part == DragPart.Move && clip.IsVisual ? frame : dx);
      Invalidate();
   }

   protected override void OnMouseDoubleClick(MouseEventArgs e)
   {
      // Open details only over a clip, and cancel the drag begun by the first click.
      if (boxes.Any(b => b.Box.Contains(e.Location)))
      {
         // With dragging cleared, a later mouse-up finds no clip and raises no Edited.
         dragging = null;
         Capture = false;
         EditDetails?.Invoke();
      }
   }
}
