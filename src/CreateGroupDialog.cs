/*
 * A modal dialog that asks for a group name and which layers to put in it. Only layers that are
 * not the background and belong to no group are offered. The layer passed in starts checked. OK is
 * allowed only with a non-blank name and at least one checked layer.
 */
namespace SlideStudio;

internal sealed class CreateGroupDialog : Form
{
    private readonly CheckedListBox choices = new() { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = Ui.Dark, ForeColor = Ui.Text, DisplayMember = nameof(Layer.Name) };
    private readonly TextBox name = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Built again from the checked items on every read.
    /// </summary>
    internal List<Layer> Members => choices.CheckedItems.Cast<Layer>().ToList();
    internal string GroupName => name.Text.Trim();

    internal CreateGroupDialog(Scene scene, Layer selected)
    {
        Ui.FormStyle(this);
        Text = "Create reusable group";
        ClientSize = new(420, 405);
        var root = Ui.Grid(); root.Padding = new(14); Controls.Add(root);
        Ui.Row(root, Ui.Label("Group name", 10, true), 26);
        Ui.Row(root, name, 34); Ui.Row(root, Ui.Label("Choose layers to keep together", 10, true), 32);
        Ui.Row(root, choices, 0);
        // The scene's layer order is reversed for display.
        foreach (var layer in scene.Layers.AsEnumerable().Reverse().Where(l => l.Id != scene.BackgroundLayerId && l.GroupId is null))
        {
            choices.Items.Add(layer, layer == selected);
        }
        var save = Ui.Button("Create and save", () =>
        {
            // The name is trimmed, so a name of only spaces counts as empty.
            if (GroupName.Length == 0 || Members.Count == 0)
            {
                MessageBox.Show(this, "Enter a name and check at least one layer.");
                return;
            }
            DialogResult = DialogResult.OK;
        }, true);
        Ui.Row(root, Ui.Strip((new Panel(), 0), (Ui.Button("Cancel", () => DialogResult = DialogResult.Cancel), 80), (save, 135)), 40);
        AcceptButton = save;
    }
}
