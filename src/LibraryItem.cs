/*
 * Describes one scanned media file; Name is its file name without extension.
 */
using System.Text.Json;

namespace SlideStudio;

internal record LibraryItem(
    string Path,
    string Root,
    string Relative,
    bool Video)
{
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
}
