/*
 * Shows a library item in a dialog. Videos play through LibVLC into a black panel, and still
 * images appear zoomed as the panel background. Playback is started in the Shown handler, once the
 * panel exists on screen. A 250 ms timer then polls the player to refresh the time readout and the
 * button label. The button toggles pause or replays a finished clip. Load or playback failures are
 * shown in the status label and disable the button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace SlideStudio;

sealed class LibraryPreview : Form
{
    readonly Panel surface = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    readonly Button play;
    readonly Label status = Ui.Label("");
    readonly System.Windows.Forms.Timer timer = new() { Interval = 250 };
    readonly LibraryItem item;
    LibVLC? engine;
    MediaPlayer? player;
    Bitmap? picture;

    internal LibraryPreview(LibraryItem item)
    {
        this.item = item; Ui.FormStyle(this); Text = item.Name;
        ClientSize = new Size(750, 470); MinimumSize = new Size(380, 260);
        var grid = Ui.Grid(1); Controls.Add(grid); Ui.Row(grid, surface, 0, 1);
        // The pause button exists only for video items.
        play = Ui.Button("Pause", Toggle, false); play.Visible = item.Video;
        Ui.Row(grid, Ui.Strip((status, 0), (play, 88), (Ui.Button("Close", Close, false), 82)), 42, 1);
        grid.Padding = new Padding(8);
        timer.Tick += (_, _) => UpdatePlayback();
        Shown += (_, _) =>
        {
            try
            {
                if (item.Video)
                {
                    Vlc.Initialize();
                    engine = new LibVLC("--no-video-title-show", "--no-osd");
                    player = new MediaPlayer(engine)
                        { EnableHardwareDecoding = false, EnableMouseInput = false };
                    Vlc.Show(player, surface);
                    using var media = new Media(engine, item.Path, FromType.FromPath);
                    // Play returning false is turned into an exception, so the catch below reports
                    // it like any other load failure.
                    if (!player.Play(media)) throw new IOException("Could not play this clip.");
                    timer.Start();
                }
                else
                {
                    using var decoded = Image.FromFile(item.Path);
                    // The decoded image is copied into a separate Bitmap so the loaded file can be
                    // disposed right away while the copy stays on screen.
                    picture = new Bitmap(decoded); surface.BackgroundImageLayout = ImageLayout.Zoom;
                    surface.BackgroundImage = picture;
                    status.Text = $"{decoded.Width} × {decoded.Height} pixels";
                }
            }
            catch (Exception error) { status.Text = error.Message; play.Enabled = false; }
        };
    }

    void Toggle()
    {
        if (player == null) return;
        // A clip that has ended is stopped before Play is called again, so it restarts from the
        // beginning.
        if (player.State == VLCState.Ended) { player.Stop(); player.Play(); }
        else player.SetPause(player.State == VLCState.Playing);
    }

    void UpdatePlayback()
    {
        static string Clock(long ms) => TimeSpan.FromMilliseconds(Math.Max(0, ms)).ToString(@"m\:ss");
        if (player == null) return;
        // On a playback error the timer stops, so the message is not overwritten on the next tick.
        if (player.State == VLCState.Error)
        { status.Text = "Could not play this clip."; play.Enabled = false; timer.Stop(); return; }
        play.Text = player.State == VLCState.Paused ? "Play"
            : player.State == VLCState.Ended ? "Replay" : "Pause";
        status.Text = Clock(player.Time) + " / " + Clock(player.Length);
    }

    /// <summary>
    /// Reports -1 when no player exists, such as for an image or after disposal.
    /// </summary>
    internal long PlaybackTime => player?.Time ?? -1;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed first so no tick reaches a disposed player. The player is
            // released before the engine that created it.
            timer.Dispose(); player?.Dispose(); player = null; engine?.Dispose(); engine = null;
            // The background reference is cleared before the bitmap it points to is disposed.
            surface.BackgroundImage = null; picture?.Dispose(); picture = null;
        }
        base.Dispose(disposing);
    }
}
