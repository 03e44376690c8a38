using LibVLCSharp.Shared;

namespace SlideStudio;

/// <summary>
/// Where the preview players find libvlc and draw: on Windows the libvlc folder shipped beside the
/// app and the panel's window handle; elsewhere the system's libvlc, drawing into the panel's X
/// window (LibVLCSharp refuses a libvlc folder there, and libvlc ignores Hwnd).
/// </summary>
static class Vlc
{
    internal static void Initialize()
    {
        if (Compat.Windows) Core.Initialize(Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64"));
        else Core.Initialize();
    }

    internal static void Show(MediaPlayer player, Control surface)
    {
        if (Compat.Windows) player.Hwnd = surface.Handle;
        else player.XWindow = (uint)surface.Handle;
    }
}
