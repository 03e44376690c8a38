namespace SlideStudio;

/// <summary>Edits a clip's animation: ongoing motion, its strength and the whip slide entrance.</summary>
internal sealed class MotionDialog : Form
{
   public Clip Result { get; }

   public MotionDialog(Clip clip)
   {
      // Edits go to a copy, so Cancel leaves the caller's clip untouched.
      Result = clip.Copy();
      var grid = ClipEditDialog.Layout(this, "Animations");

      void Field(string label, Control field) =>
         Ui.Row(grid, Ui.Strip((Ui.Label(label, 9.5f), 155), (field, 0)), 37);

      Ui.Row(grid, Ui.Label(clip.Name, bold: true), 28);
      var motions = Enum.GetValues<MotionKind>();
      var motion = new ComboBox
      {
         Dock = DockStyle.Fill,
         DropDownStyle = ComboBoxStyle.DropDownList,
         AccessibleName = "Clip motion"
      };
      motion.Items.AddRange(motions.Select(MotionPainter.Label).ToArray());
      motion.SelectedIndex = Array.IndexOf(motions, clip.Motion);
      Field("Ongoing motion", motion);
      var strength = ClipEditDialog.NumberBox(clip.Strength, 1, 100, 0);
      strength.AccessibleName = "Motion strength";
      Field("Motion strength (%)", strength);
      var whip = new CheckBox { Text = "Whip slide in", Checked = clip.WhipSlide, Dock = DockStyle.Fill };
      Field("Entrance", whip);
      // The entrance is stored in frames at 30 fps: 1 to 300 frames, shown as seconds.
      var length = ClipEditDialog.NumberBox(clip.EntranceFrames / 30m, 1 / 30m, 10);
      length.AccessibleName = "Whip length";
      Field("Whip length (s)", length);

      var apply = Ui.Button("Apply", () =>
      {
         Result.Motion = motions[motion.SelectedIndex];
         Result.Strength = (int)strength.Value;
         Result.WhipSlide = whip.Checked;
         Result.EntranceFrames = Math.Clamp(ClipEditDialog.Frames(length), 1, 300);
         DialogResult = DialogResult.OK;
      }, true);
      ClipEditDialog.Finish(this, grid, apply);
   }
}
