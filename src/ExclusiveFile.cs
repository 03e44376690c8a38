using System.Runtime.InteropServices;

namespace SlideStudio;

/// <summary>
/// Opens a lock file that no other window or running instance may open at the same time. Windows
/// enforces FileShare.None between processes; Mono enforces it only inside one process, so there
/// the open also takes flock's exclusive lock, and fails with IOException while another process
/// holds it.
/// </summary>
static class ExclusiveFile
{
    const int LockExclusive = 2, LockNonBlocking = 4;

    [DllImport("libc", SetLastError = true)]
    static extern int flock(int fd, int operation);

    internal static FileStream Open(string path, FileMode mode, FileAccess access)
    {
        var stream = new FileStream(path, mode, access, FileShare.None);
        if (Compat.Windows ||
            flock((int)stream.SafeFileHandle.DangerousGetHandle(), LockExclusive | LockNonBlocking) == 0) return stream;
        stream.Dispose();
        throw new IOException("Another running instance is using " + path + ".");
    }
}
