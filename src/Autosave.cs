/*
 * Keeps a crash-recovery copy of the open document in a folder of its own, on a ten-second timer
 * or on demand. Each tick takes a snapshot on the UI thread, then serializes it and writes media
 * and the manifest on a pool thread. The single worker, cancellation source, lease and last
 * written bytes are shared by Tick, Commit, Clear and Dispose. Those three all call StopWriter
 * first, so a write is cancelled and awaited before another one starts or the folder is removed.
 */
using System.Text.Json;

namespace SlideStudio;

/// <summary>
/// Coalescing recovery writer. Capture is called on the UI thread; serialization, media
/// writing and atomic manifest replacement happen off-thread from an immutable snapshot.
/// </summary>
internal sealed class Autosave : IDisposable
{
    /// <summary>
    /// Milliseconds, as used by the Forms timer below.
    /// </summary>
    internal const int Interval = 10_000;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = Interval };
    private readonly Func<RecoveryCapture> capture;
    private readonly Action<string> notify;
    private string? folder;
    private FileStream? lease;
    private CancellationTokenSource? cancel;
    /// <summary>
    /// At most one background write is tracked; Tick skips while this is set.
    /// </summary>
    private Task<byte[]>? worker;
    /// <summary>
    /// The manifest bytes last written. Write returns this same array when nothing changed, so a
    /// reference comparison tells a real save from a no-op.
    /// </summary>
    private byte[]? previous;

    internal Autosave(Func<RecoveryCapture> capture, Action<string> notify)
    {
        this.capture = capture;
        this.notify = notify;
        timer.Tick += async (_, _) => await Tick();
    }

    internal void Start() => timer.Start();

    /// <summary>
    /// A tick arriving while a write runs is dropped rather than queued. After the await, `worker
    /// == task` checks that StopWriter did not run meanwhile. If it did, the result is discarded
    /// and the newer owner's state is left untouched. A null capture means there is nothing to
    /// save.
    /// </summary>
    internal async Task Tick()
    {
        if (worker is not null)
        {
            return;
        }
        Task<byte[]>? task = null;
        try
        {
            var snapshot = capture();
            if (snapshot is null)
            {
                return;
            }
            EnsureLease();
            var token = (cancel = new()).Token;
            var target = folder!;
            var last = previous;
            worker = task = Task.Run(() => Write(target, snapshot, last, token), token);
            var hash = await task;
            // Unchanged documents return `last` itself, so `previous != hash` is false and no
            // status message appears.
            if (worker == task && previous != hash)
            {
                previous = hash;
                notify("Recovery saved " + DateTime.Now.ToString("T"));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // A null task means capture or EnsureLease threw before any worker existed, so the
            // failure is still reported.
            if (task is null || worker == task)
            {
                notify("Autosave failed · " + exception.Message);
            }
        }
        finally
        {
            // When this tick was superseded, its worker and token belong to someone else and must
            // not be cleared.
            if (worker == task)
            {
                worker = null;
                cancel?.Dispose();
                cancel = null;
            }
        }
    }

    /// <summary>
    /// The folder name survives between leases and is only reset by Clear. A new folder is created
    /// under RecoveryStore.Root on the first save after Clear. A byte is written and flushed into
    /// the lock stream.
    /// </summary>
    private void EnsureLease()
    {
        if (lease is not null)
        {
            return;
        }
        folder ??= Path.Combine(RecoveryStore.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        lease = RecoveryStore.Lock(folder);
        lease.WriteByte(1);
        lease.Flush();
    }

    /// <summary>Flushes one exact snapshot synchronously. No UI event processing happens here.</summary>
    internal void Commit(RecoveryCapture snapshot)
    {
        // Waits for any background write to finish, so two writers never touch the folder at once.
        // Passing null for `last` forces a full write even if the bytes match.
        StopWriter();
        EnsureLease();
        previous = Write(folder!, snapshot, null, CancellationToken.None);
        notify("Recovery saved " + DateTime.Now.ToString("T"));
    }

    /// <summary>
    /// Media is copied before the manifest and stale media is deleted after it. A manifest on disk
    /// therefore only ever names files that exist. Cancellation is checked before each media file
    /// and once before the manifest; after that point the write always completes.
    /// </summary>
    private static byte[] Write(string folder, RecoveryCapture snap, byte[]? last, CancellationToken token)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(snap.Document);
        if (last is not null && json.AsSpan().SequenceEqual(last))
        {
            return last;
        }
        var media = Path.Combine(folder, "media");
        Directory.CreateDirectory(media);
        foreach (var (name, open) in snap.Media)
        {
            token.ThrowIfCancellationRequested();
            var target = Path.Combine(media, name);
            // A media file that already exists under that name is not rewritten.
            if (File.Exists(target))
            {
                continue;
            }
            ProjectFile.Atomic(target, temp =>
            {
                using var source = open();
                using var file = File.Create(temp);
                source.CopyToAsync(file, token).GetAwaiter().GetResult();
                file.Flush(true);
            });
        }
        token.ThrowIfCancellationRequested();
        ProjectFile.Atomic(Path.Combine(folder, RecoveryStore.Manifest), temp =>
        {
            using var file = File.Create(temp);
            file.Write(json);
            file.Flush(true);
        });
        // Prune only after the new manifest is durable.
        foreach (var stale in Directory.EnumerateFiles(media))
        {
            if (!snap.Media.ContainsKey(Path.GetFileName(stale))) File.Delete(stale);
        }
        return json;
    }

    private void StopWriter()
    {
        cancel?.Cancel();
        // Blocks until the in-flight write stops. Any failure, including cancellation, is
        // swallowed because the caller is about to replace or discard that work.
        try { worker?.GetAwaiter().GetResult(); } catch { }
        worker = null;
        cancel?.Dispose();
        cancel = null;
    }

    /// <summary>
    /// The manifest is deleted before the lease is released and the folder removed. Resetting
    /// `folder` makes the next save use a fresh folder, and the empty message clears the status
    /// text.
    /// </summary>
    internal void Clear()
    {
        StopWriter();
        previous = null;
        var stored = folder;
        if (lease is not null && stored is not null)
        {
            try { File.Delete(Path.Combine(stored, RecoveryStore.Manifest)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            lease.Dispose(); lease = null;
            RecoveryStore.RemoveOwnedFolder(stored);
        }
        folder = null;
        notify("");
    }

    public void Dispose()
    {
        // The timer goes first so no tick can start a new write during teardown.
        timer.Dispose();
        StopWriter();
        lease?.Dispose();
        lease = null;
    }
}
