/*
 * Builds a modal editor over a copy of a clip and hands the edited copy back through Result. The
 * constructor adds only the rows that suit the clip's kind, track and audio: text, font, size and
 * color for titles, framing for video, source in and out or duration, audio level and fades,
 * overlay placement and animations. Font, size, color and framing write into Result as soon as
 * they change. Name, timing, placement and audio are copied in only by Apply, after validation.
 * Times are shown in seconds and stored as whole frames at 30 per second.
 */
namespace SlideStudio;

/// <summary>Edits whole-clip details.</summary>
internal sealed class ClipEditDialog : Form
{
   /// <summary>
   /// Starts as a copy of the clip passed in. Live handlers and Apply write to it, and the
   /// animations dialog may replace it with another instance, so read it only after the dialog
   /// closes with OK.
   /// </summary>
   public Clip Result { get; private set; }

   public ClipEditDialog(Clip clip, int outputHeight = 720)
   {
      Result = clip.Copy();
      var grid = Layout(this, "Edit clip");

      // Adds one 37-pixel row with a 155-pixel label in front of the field.
      void Field(string label, Control field) =>
         Ui.Row(grid, Ui.Strip((Ui.Label(label, 9.5f), 155), (field, 0)), 37);

      // Title text gets a multiline box in a taller 65-pixel row, while other kinds get a single
      // line in a 32-pixel row.
      var name = new TextBox
      {
         Text = clip.Name,
         Dock = DockStyle.Fill,
         Multiline = clip.Kind == ClipKind.Title
      };
      Ui.Row(grid, Ui.Label(clip.Kind == ClipKind.Title ? "Title text" : "Clip name", bold: true), 28);
      Ui.Row(grid, name, clip.Kind == ClipKind.Title ? 65 : 32);

      if (clip.Kind == ClipKind.Video)
      {
         var framing = new ComboBox
         {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Video framing"
         };
         framing.Items.AddRange(new object[] { "Fit entire clip", "Fill frame (center crop)" });
         framing.SelectedIndex = clip.FillFrame ? 1 : 0;
         // Writes straight into Result, so the choice holds without Apply; index 1 means fill the
         // frame by cropping the center.
         framing.SelectedIndexChanged += (_, _) => Result.FillFrame = framing.SelectedIndex == 1;
         Field("Video framing", framing);
      }

      // These stay null unless the clip is a title, and Apply checks hex for null to skip the
      // color check.
      ComboBox? fonts = null;
      NumericUpDown? size = null;
      TextBox? hex = null;
      Button? color = null;

      if (clip.Kind == ClipKind.Title)
      {
         fonts = new ComboBox
         {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Title font"
         };
         // The clip's own font is added even if it is not installed, first so that de-duplicating
         // ignoring case keeps its spelling, then sorted, so the SelectedItem assignment below can
         // find it.
         fonts.Items.AddRange(MainWindow.Fonts
                                        .Prepend(clip.TitleFont)
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .Order()
                                        .ToArray());
         fonts.SelectedItem = clip.TitleFont;
         fonts.SelectedIndexChanged += (_, _) => Result.TitleFont = fonts!.Text;
         Field("Windows font", fonts);

         // Whole pixels from 0 to 2000, where 0 asks for automatic size, as the label says.
         size = NumberBox(clip.TitleSize, 0, 2000, 0);
         size.AccessibleName = "Title size";
         size.ValueChanged += (_, _) => Result.TitleSize = (int)size.Value;
         Field("Size (px, 0 = auto)", size);

         // The initial Text is set in the initializer, before TextChanged is subscribed, so no
         // handler runs before the color button exists.
         hex = new TextBox
         {
            Text = Result.TitleColor,
            Dock = DockStyle.Fill,
            MaxLength = 7,
            AccessibleName = "Title color hex"
         };
         // Paints the button in the current title color and picks black or white lettering by
         // brightness, so a color brighter than 0.5 gets black text. It needs color assigned, so
         // its first call comes only after the button is built.
         void SyncColor()
         {
            color!.BackColor = Painter.ColorOf(Result.TitleColor);
            color.ForeColor = color.BackColor.GetBrightness() > 0.5 ? Color.Black : Color.White;
         }
         // Accepts a leading # and surrounding spaces but commits only exactly six hex digits,
         // stored upper case with #. For example, " ff8800" becomes #FF8800, while partial input
         // leaves Result on the last valid color.
         hex.TextChanged += (_, _) =>
         {
            string hexValue = hex.Text.Trim().TrimStart('#');
            if (hexValue.Length == 6 && hexValue.All(Uri.IsHexDigit))
            {
               Result.TitleColor = "#" + hexValue.ToUpperInvariant();
               SyncColor();
            }
         };
         color = Ui.Button("Choose…", () =>
         {
            using var dialog = new ColorDialog { Color = color!.BackColor, FullOpen = true };
            // Setting the box text routes the picked color through the TextChanged handler above,
            // which updates Result and the button.
            if (dialog.ShowDialog(this) == DialogResult.OK) hex.Text = Painter.Hex(dialog.Color);
         });
         SyncColor();
         Field("Title color", Ui.Strip((hex, 0), (color, 84)));

         Field("Headline style", Ui.Button("Headline style…", () =>
         {
            // Seeds the style dialog from the current Result and output height, and on OK applies
            // the style back and reflects it in the controls. An unlisted font is added first so
            // SelectedItem can select it. Each control's own change handler then writes the same
            // value into Result again.
            using var style = new StyleDialog(HeadlineStyle.From(Result, outputHeight), name.Text, null);
            if (style.ShowDialog(this) != DialogResult.OK) return;
            style.Result.Apply(Result);
            if (!fonts.Items.Contains(Result.TitleFont)) fonts.Items.Add(Result.TitleFont);
            fonts.SelectedItem = Result.TitleFont;
            size.Value = Result.TitleSize;
            hex.Text = Result.TitleColor;
         }));
      }

      // The start box is shown only for non-visual clips, yet Apply always reads it, so when
      // hidden it writes back its clamped starting value.
      var start = NumberBox(clip.At / 30m, 0, 86400, 3);
      if (!clip.IsVisual) Field("Timeline start (s)", start);
      // Source in runs from 0 to the last source frame. The end box has a one-frame minimum and is
      // capped at the source length for timed sources, or at 86400 s otherwise. For example, In 60
      // and Length 90 show 2.000 and 5.000.
      var trim = NumberBox(clip.In / 30m, 0, Math.Max(0, clip.SourceFrames - 1) / 30m);
      var last = NumberBox((clip.In + clip.Length) / 30m, 1 / 30m, clip.IsTimedSource ? clip.SourceFrames / 30m : 86400);
      // Timed sources edit in and out points. Other clips show only the end box, labelled as
      // duration, while the hidden in box keeps the clamped In.
      if (clip.IsTimedSource)
      {
         Field("Source in (s)", trim);
         Field("Source out (s)", last);
      }
      else
         Field("Duration (s)", last);

      var volume = NumberBox(clip.Volume, 0, 200, 0);
      var mute = new CheckBox { Text = "Mute clip audio", Checked = clip.Muted, Dock = DockStyle.Fill };
      var fadeIn = NumberBox(clip.FadeIn / 30m, 0, 86400);
      var fadeOut = NumberBox(clip.FadeOut / 30m, 0, 86400);

      // Audio rows appear only for timed sources with an audio stream index of 0 or more; when
      // hidden, their boxes still feed Apply with the clip's clamped values.
      bool hasAudio = clip.AudioStream >= 0 && clip.IsTimedSource;
      if (hasAudio)
      {
         Field("Volume (%)", volume);
         Field("", mute);
         Field("Audio fade in (s)", fadeIn);
         Field("Audio fade out (s)", fadeOut);
      }

      var position = new ComboBox
      {
         Dock = DockStyle.Fill,
         DropDownStyle = ComboBoxStyle.DropDownList
      };
      // Items match enum names by position, so the index cast relies on ClipPosition values
      // counting up from 0 in declaration order.
      position.Items.AddRange(Enum.GetNames<ClipPosition>());
      position.SelectedIndex = (int)clip.Position;
      // Placement is offered only on track 1, which the timeline labels Overlay.
      if (clip.Track == 1)
         Field("Placement", position);

      if (clip.Kind != ClipKind.Music)
         Field("Visual effects",
            Ui.Button("Animations…", () =>
            {
               using var motion = new MotionDialog(Result);
               // Replaces Result with the animations dialog's instance, so later live edits and
               // Apply write to that object.
               if (motion.ShowDialog(this) == DialogResult.OK) Result = motion.Result;
            }));

      var apply = Ui.Button("Apply", () =>
      {
         // The hex handler updates Result only on valid input. So if the box text, with # added,
         // differs from Result ignoring case, it holds invalid digits and blocks Apply.
         if (hex != null
            && !string.Equals("#" + hex.Text.Trim().TrimStart('#'), Result.TitleColor, StringComparison.OrdinalIgnoreCase))
         {
            MessageBox.Show(this, "Enter six hexadecimal digits for the title color or use Choose.");
            return;
         }
         // Compares whole frames after rounding, so an out point that rounds to the same frame as
         // the in point is rejected.
         int from = Frames(trim), to = Frames(last);
         if (to <= from || string.IsNullOrWhiteSpace(name.Text))
         {
            MessageBox.Show(this, "Enter a name and an end time after the start.");
            return;
         }
         Result.Name = name.Text;
         Result.At = Frames(start);
         Result.In = from;
         Result.Length = to - from;
         Result.Position = (ClipPosition)position.SelectedIndex;
         Result.Volume = (int)volume.Value;
         Result.Muted = mute.Checked;
         // Fades are capped at the clip length; for example, a 4 s fade on a 90-frame clip becomes
         // 120 frames, cut to 90.
         Result.FadeIn = Math.Min(Frames(fadeIn), Result.Length);
         Result.FadeOut = Math.Min(Frames(fadeOut), Result.Length);
         DialogResult = DialogResult.OK;
      }, true);
      Finish(this, grid, apply);
   }

   /// <summary>
   /// Styles <paramref name="dialog"/> as a fixed dialog and returns the one-column grid that fills
   /// it.
   /// </summary>
   internal static TableLayoutPanel Layout(Form dialog, string title)
   {
      Ui.FormStyle(dialog);
      dialog.Text = title;
      dialog.ShowInTaskbar = false;
      dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
      dialog.MinimizeBox = dialog.MaximizeBox = false;
      var grid = Ui.Grid(1);
      grid.Padding = new Padding(16);
      dialog.Controls.Add(grid);
      return grid;
   }
   /// <summary>
   /// Adds the Cancel and <paramref name="apply"/> row to <paramref name="grid"/> and sizes
   /// <paramref name="dialog"/> to its rows.
   /// </summary>
   internal static void Finish(Form dialog, TableLayoutPanel grid, Button apply)
   {
      var cancel = Ui.Button("Cancel", () => dialog.DialogResult = DialogResult.Cancel);
      Ui.Row(grid, Ui.Strip((new Panel(), 0), (cancel, 85), (apply, 85)), 40);
      dialog.CancelButton = cancel;
      dialog.AcceptButton = apply;
      // The height is the sum of the grid's row-style heights plus 32 for the 16-pixel padding
      // above and below, and the width is fixed at 400.
      dialog.ClientSize = new Size(400, (int)grid.RowStyles.Cast<RowStyle>().Sum(s => s.Height) + 32);
   }
   internal static NumericUpDown NumberBox(decimal val, decimal min, decimal max, int decimals = 3)
   {
      // Minimum and Maximum are set before Value, and Value is clamped, because NumericUpDown
      // rejects values outside its range. Whole-number boxes step by 1 and decimal ones by 0.1.
      return new NumericUpDown
      {
         DecimalPlaces = decimals, Minimum = min, Maximum = max,
         Increment = decimals == 0 ? 1 : 0.1m,
         Value = Math.Clamp(val, min, max),
         Dock = DockStyle.Fill
      };
   }
   /// <summary>
   /// Converts seconds to frames at 30 per second, with decimal rounding that sends ties to even;
   /// for example, 2.517 s gives 75.51, so 76 frames.
   /// </summary>
   internal static int Frames(NumericUpDown box) => (int)Math.Round(box.Value * 30m);
}
