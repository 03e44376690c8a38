/*
 * Asks for a collection folder and a template name, then turns them into a template file path with
 * TemplateLibrary.MasterPath. It confirms before overwriting an existing file and leaves the
 * chosen path in Master when it closes with OK. The collection list joins the existing folders
 * under the library root with four fixed names, with case-insensitive duplicates removed.
 */
using System.Windows.Forms;

namespace SlideStudio;

internal sealed class SaveTemplateDialog : Form
{
    public string Master { get; private set; } = "";

    public SaveTemplateDialog(string title)
    {
        Ui.FormStyle(this);
        Text = "Save as Template"; ClientSize = new(430, 225); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        var grid = Ui.Grid(1); grid.Padding = new(16); Controls.Add(grid);
        Ui.Row(grid, Ui.Label("Game or collection"), 26);
        var game = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
        game.Items.AddRange([.. TemplateLibrary.Games(TemplateLibrary.Root).Concat(["Mind Games Trivia", "Jukebox Bingo", "Q&A Trivia", "General"]).Distinct(StringComparer.OrdinalIgnoreCase)]);
        // The default collection comes from the title: "Ante Up Bonus" maps to "Mind Games
        // Trivia", "Jukebox Bingo" maps to itself, and any other title maps to "General". The user
        // can still type a new collection.
        game.Text = title == "Ante Up Bonus" ? "Mind Games Trivia" : title == "Jukebox Bingo" ? "Jukebox Bingo" : "General";
        Ui.Row(grid, game, 35);
        Ui.Row(grid, Ui.Label("Template name"), 26);
        var name = new TextBox { Dock = DockStyle.Fill, Text = title };
        Ui.Row(grid, name, 39);
        var ok = Ui.Button("Save template", () =>
        {
            try
            {
                var path = TemplateLibrary.MasterPath(TemplateLibrary.Root, game.Text.Trim(), name.Text.Trim());
                // Invalid names make MasterPath throw, and the catch below shows the message.
                // Declining the overwrite keeps the dialog open with Master unchanged.
                if (File.Exists(path) && MessageBox.Show(this, "Replace the existing template in this collection?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Master = path; DialogResult = DialogResult.OK;
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, Text); }
        }, true);
        Ui.Row(grid, ok, 38); AcceptButton = ok;
    }
}
