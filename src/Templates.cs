/*
 * Builds the starting Scene for each entry in Names, chosen by index. Index 7 loads a bundled
 * slide file and copies its image data into art. Indexes 0 to 2 compose text, image and shape
 * layers with entrance effects. Indexes 3 to 6 only set the title and sometimes the size. Bundled
 * PNGs are read from the Assets folder beside the executable and registered through art.Add.
 */
namespace SlideStudio;

public static class Templates
{
    /// <summary>
    /// Make picks scenes by position, so reordering or inserting names changes which scene each
    /// index builds.
    /// </summary>
    public static readonly string[] Names = ["Ante Up Bonus", "Jukebox Bingo", "Trivia thumbnail", "Blank pre-game slide", "Blank YouTube thumbnail", "Blank widescreen", "Blank square", "Countdown card"];

    public static Scene Make(int index, Assets art)
    {
        if (index == 7)
        {
            var (project, source) = ProjectFile.Open(Path.Combine(AppContext.BaseDirectory, "Assets", "Countdown card.sgslide"));
            using var disposable = source;
            // Image data is copied into art while source is still open, since source is disposed
            // when Make returns.
            foreach (var layer in project.Layers.Where(l => l.Kind == LayerKind.Image))
                art.Add(source[layer.Asset].Data);
            project.Title = Names[index];
            return project;
        }
        var s = new Scene { Title = Names[index] };
        // Both helpers add the layer to s and return it so the caller can set further properties.
        Layer Text(string name, string value, float x, float y, float w, float h, float size, string color)
        { var layer = new Layer { Name = name, Text = value, X = x, Y = y, W = w, H = h, Size = size, Fill = color }; s.Layers.Add(layer); return layer; }
        Layer Picture(string file, string name, float x, float y, float w, float h)
        {
            // Picture layers are locked and point at the asset key that art.Add returns.
            var asset = art.Add(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", file + ".png")));
            var layer = new Layer { Kind = LayerKind.Image, Name = name, Asset = asset, X = x, Y = y, W = w, H = h, Locked = true };
            s.Layers.Add(layer); return layer;
        }
        if (index == 0)
        {
            var h = Text("Headline", "ANTE UP BONUS", 28, 33, 841, 202, 133, "#E49415");
            h.Font = "Impact"; h.Bold = false; h.Outline = 5; h.Stroke = "#FFFFFF";
            var chips = Picture("chips", "Poker chips", 875, 20, 387, 257); chips.Effect = Entrance.Pulse; chips.Seconds = 1.08f;
            var lines = new[] { "Wager none of your points", "Wager some of your points", "Wager all of your points", "Write your wager on your answer slip" };
            // The four lines sit at y 277, 369, 461 and 553 and start at 0.4, 1.45, 2.5 and 3.55
            // s. They alternate between white and orange.
            for (var i = 0; i < lines.Length; i++)
            {
                var line = Text("Wager line " + (i + 1), lines[i], 29, 277 + i * 92, 1230, 95, 60, i % 2 == 0 ? "#FFFFFF" : "#F5A51D");
                line.Effect = Entrance.Wipe; line.Start = .4f + i * 1.05f; line.Seconds = .65f;
            }
        }
        else if (index == 1)
        {
            Picture("jukebox", "Jukebox Bingo logo", 100, 8, 1080, 176);
            var lines = new[] { "1. Get your bingo card...", "2. Listen to the music...", "3. Win a prize..." };
            for (var i = 0; i < lines.Length; i++)
            {
                // The three lines sit at y 204, 346 and 488 and fade in at 0.4, 0.78 and 1.16 s.
                var line = Text("Instruction " + (i + 1), lines[i], 22, 204 + i * 142, 1240, 142, 91, "#F5A51D");
                line.Outline = 2; line.Stroke = "#F7E6D0"; line.Effect = Entrance.Fade; line.Start = .4f + i * .38f;
            }
        }
        else if (index == 2)
        {
            // Only this branch and the last three change the scene size; the others keep Scene's
            // defaults. Index 3 falls through to a blank titled scene.
            s.Height = 720; s.Background = "#132F2C";
            s.Layers.Add(new Layer { Kind = LayerKind.Rectangle, Name = "Side panel", X = 842, Y = 0, W = 438, H = 720, Fill = "#21463E", Locked = true });
            Picture("chips", "Featured artwork", 813, 204, 424, 282).PictureFrame = true;
            Text("Series label", "TRIVIA NIGHT", 62, 72, 660, 65, 42, "#AEE5B9");
            // "\n" breaks the question over three lines.
            Text("Question", "What is a forced\nbet in poker\ncalled?", 55, 169, 770, 416, 96, "#FFF7E7").Font = "Arial";
            Text("Episode", "EPISODE 001", 62, 616, 530, 64, 34, "#AEE5B9");
        }
        else if (index == 4) s.Height = 720;
        else if (index == 5) { s.Width = 1920; s.Height = 1080; }
        else if (index == 6) { s.Width = 1080; s.Height = 1080; }
        return s;
    }
}
