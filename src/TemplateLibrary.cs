/*
 * Keeps user templates in a per-user local application data folder, where each subfolder is a
 * collection. It checks names before building a .sgtemplate path and reads a template's preview
 * image from its zip archive.
 */
using System.IO.Compression;

namespace SlideStudio;

internal static class TemplateLibrary
{
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SOLVERO Software", "Slide Studio", "My Templates");

    internal static string[] Games(string root) =>
        Directory.Exists(root) ? Directory.GetDirectories(root).Select(Path.GetFileName)!.Order(StringComparer.CurrentCultureIgnoreCase).ToArray() : [];

    internal static string MasterPath(string root, string game, string title)
    {
        // Both game and title must be non-blank, at most 100 characters, not end in a dot, contain
        // no invalid file name characters, and not be a reserved device name such as CON or
        // COM1.txt. Otherwise an ArgumentException is thrown. Nothing is created on disk.
        foreach (var value in new[] { game, title })
            if (string.IsNullOrWhiteSpace(value) || value.Length > 100 || value.EndsWith('.') || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                System.Text.RegularExpressions.Regex.IsMatch(value, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new ArgumentException("Use a valid Windows folder and file name for the game and template.");
        return Path.Combine(root, game, title + ".sgtemplate");
    }

    internal static Bitmap ReadPreview(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        using var input = (archive.GetEntry("preview.png") ?? throw new InvalidDataException("Missing preview.")).Open();
        using var image = Image.FromStream(input);
        // The image is copied into a new Bitmap so it stays usable after the stream and archive
        // are disposed.
        return new(image);
    }
}
