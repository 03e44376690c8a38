/*
 * Manages recovery folders under a per-user root: it lists them, deletes them and turns one into a
 * normal project file. Each folder has a GUID name and holds a JSON manifest with a
 * RecoveryDocument, a media subfolder and a session.lock file. Every operation first opens that
 * lock exclusively, so a copy still held by an editing window is skipped or fails with
 * IOException. Discard and Recover delete the manifest under the lock and remove the folder
 * afterwards. A folder that then fails to delete has no manifest and is handled later by
 * CleanIncomplete.
 */
using System.IO.Compression;
using System.Text.Json;

namespace SlideStudio;

sealed record RecoveryEntry(string Folder, string Title, string? Original, string Extension, DateTime Saved);

static class RecoveryStore
{
    internal const string Manifest = "project.json";
    internal static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLVERO Software", "Slide Studio", "Recovery");

    /// <summary>
    /// The exclusive open fails with IOException while another window or running instance holds the
    /// copy.
    /// </summary>
    internal static FileStream Lock(string folder) => ExclusiveFile.Open(
        Path.Combine(folder, "session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite);

    static RecoveryDocument Read(string folder)
    {
        using var stream = File.OpenRead(Path.Combine(folder, Manifest));
        var document = JsonSerializer.Deserialize<RecoveryDocument>(stream) ?? throw new InvalidDataException("Empty recovery copy.");
        // Exactly one of Slide and Video must be present; both or neither is rejected.
        if ((document.Slide is null) == (document.Video is null)) throw new InvalidDataException("Unreadable recovery project.");
        return document;
    }

    internal static List<RecoveryEntry> Available()
    {
        var found = new List<RecoveryEntry>();
        if (!Directory.Exists(Root)) return found;
        foreach (var folder in Directory.GetDirectories(Root))
        {
            // Only names in GUID "N" form (32 hex digits, no hyphens) are considered; other
            // folders are ignored.
            if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out _)) continue;
            var manifest = Path.Combine(folder, Manifest);
            if (!File.Exists(manifest)) { CleanIncomplete(folder); continue; }
            try
            {
                // The lock is held only while reading; Recover and Discard take it again later.
                using var session = Lock(folder);
                var saved = File.GetLastWriteTime(manifest);
                try
                {
                    var document = Read(folder);
                    found.Add(new(folder, document.Title, document.Original, document.Slide is null ? ".sgclip" : ".sgslide", saved));
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException)
                {
                    // An unreadable manifest is still listed, with an empty extension, so the user
                    // can discard it.
                    found.Add(new(folder, "Unreadable recovery copy", null, "", saved));
                }
            }
            catch (IOException)
            {
                // Another editing window owns this copy. Never remove a folder while its lock is held.
            }
        }
        return found.OrderByDescending(e => e.Saved).ToList();
    }

    static void CleanIncomplete(string folder)
    {
        try
        {
            // Reparse points are left alone so the recursive delete never runs through a link.
            // Folders written within the last 24 hours are also kept.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 || Directory.GetLastWriteTimeUtc(folder) > DateTime.UtcNow.AddDays(-1)) return;
            // A missing lock file throws FileNotFoundException, an IOException, so the folder is
            // kept.
            using var stream = ExclusiveFile.Open(Path.Combine(folder, "session.lock"), FileMode.Open, FileAccess.Read);
            // The folder is removed only when the lock file's first byte is 1 and the manifest
            // still does not exist now that the lock is held.
            if (stream.ReadByte() != 1 || File.Exists(Path.Combine(folder, Manifest))) return;
            // The lock file is closed first, because while open it would keep the folder from
            // being deleted.
            stream.Close();
            RemoveOwnedFolder(folder);
        }
        catch (IOException) { } // Held by another process; leave an unclassifiable copy alone.
        catch (UnauthorizedAccessException) { } // Damage is confined to one unclassifiable copy.
    }

    internal static void RemoveOwnedFolder(string folder)
    {
        // Only a GUID-named folder directly inside Root, compared by full path and ignoring case,
        // is deleted; failures are silently ignored.
        if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out _) ||
            !StringComparer.OrdinalIgnoreCase.Equals(Path.GetDirectoryName(Path.GetFullPath(folder)), Path.GetFullPath(Root))) return;
        try { Directory.Delete(folder, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void Discard(RecoveryEntry entry)
    {
        using (Lock(entry.Folder)) File.Delete(Path.Combine(entry.Folder, Manifest));
        RemoveOwnedFolder(entry.Folder);
    }

    internal static void Recover(RecoveryEntry entry, string destination)
    {
        using (Lock(entry.Folder))
        {
            var document = Read(entry.Folder);
            var path = Path.GetFullPath(destination);
            // The destination must be new and must not be the original project, compared by full
            // path ignoring case.
            if (File.Exists(path) || document.Original != null && StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(document.Original), path))
                throw new IOException("Choose a new file name for the recovered project.");
            var extension = document.Slide is null ? ".sgclip" : ".sgslide";
            // The extension must match the document type, and the file may not be placed inside
            // Root.
            if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase) || MediaLibrary.Within(path, Root))
                throw new IOException($"Choose a project folder and a new {extension} file.");
            // The project is written beside the destination under a unique name. The finally block
            // deletes it if validation or the move fails.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var assets = Path.Combine(entry.Folder, "media");
                if (document.Video is { } video)
                    VideoWorkspace.SaveFrom(temporary, video, name => File.OpenRead(Path.Combine(assets, name)), CancellationToken.None);
                else
                {
                    var scene = document.Slide!;
                    using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
                    {
                        using (var output = archive.CreateEntry("scene.json").Open()) JsonSerializer.Serialize(output, scene);
                        foreach (var name in scene.Layers.Where(l => l.Kind == LayerKind.Image).Select(l => l.Asset).Distinct())
                        {
                            // Artwork names must be 64 hex characters, so no path separator or
                            // ".." can reach Path.Combine.
                            if (name.Length != 64 || !name.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid artwork reference.");
                            using var source = File.OpenRead(Path.Combine(assets, name));
                            using var output = archive.CreateEntry("art/" + name).Open();
                            source.CopyTo(output);
                        }
                    }
                    ProjectFile.Open(temporary).Assets.Dispose();
                    // The whole project is validated in temporary file before it appears at the chosen destination.
                }
                // The two-argument Move throws if the destination appeared after the earlier
                // check.
                File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // The manifest is deleted only after the move succeeded, so a failed recovery leaves
            // the copy listed.
            File.Delete(Path.Combine(entry.Folder, Manifest));
        }
        RemoveOwnedFolder(entry.Folder);
    }
}
