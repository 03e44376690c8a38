/*
 * Shows a small fixed dialog with a progress bar while Exporter.Write encodes the scene on a
 * thread-pool task, starting once the window is shown. The image data of the scene's image layers
 * is copied into a separate Assets owned by the background work. The cancel button and any attempt
 * to close the window both cancel the shared token. Closing is refused until the task has ended,
 * then the dialog closes itself and Failure holds any non-cancellation exception for the caller.
 */
namespace SlideStudio;

public sealed class ExportDialog : Form
{
    public Exception? Failure { get; private set; }
    /// <summary>
    /// Set only in the Shown handler's finally; while false, every close attempt becomes a
    /// cancellation request instead.
    /// </summary>
    private bool done;
    private readonly CancellationTokenSource cts = new();

    public ExportDialog(string path, Scene scene, Assets assets, double time)
    {
        Ui.FormStyle(this); Text = "Export design"; ClientSize = new(440, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;

        var layout = Ui.Grid();
        layout.Padding = new(16);
        Controls.Add(layout);
        var label = Ui.Label("Exporting " + Path.GetFileName(path), 11, true);
        Ui.Row(layout, label, 35);
        var bar = new ProgressBar { Dock = DockStyle.Fill, Margin = new(3, 6, 3, 6) };
        Ui.Row(layout, bar, 34);
        var cancel = Ui.Button("Cancel export", () => cts.Cancel(), false);
        Ui.Row(layout, cancel, 39);
        FormClosing += (_, e) =>
        {
            if (done) return;
            // Keeping the form open until the task unwinds means cts is not disposed while the
            // export still observes its token; the final Close succeeds because done is then true.
            cts.Cancel(); e.Cancel = true;
        };
        // Start once the form has painted, so the window is visible during the encode.
        Shown += async (_, _) =>
        {
            try
            {
                // Progress<int> is created on the UI thread, so reports run there; the IsDisposed
                // check ignores reports arriving after the form is gone.
                var progress = new Progress<int>(n => { if (!IsDisposed) bar.Value = n; });
                // Distinct keys mean each image's data is copied once, and it is read here on the
                // UI thread before the background task starts.
                var artwork = scene.Layers.Where(l => l.Kind == LayerKind.Image)
                    .Select(l => l.Asset).Distinct().Select(k => assets[k].Data).ToArray();
                await Task.Run(() =>
                {
                    // The export can run for minutes: give it its own assets, so redrawing
                    // the designer while it encodes can never invalidate its image cache.
                    using var exportAssets = new Assets();
                    foreach (var data in artwork) exportAssets.Add(data);
                    Exporter.Write(path, scene, exportAssets, time, progress, cts.Token);
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Failure = ex; }
            finally
            {
                done = true;
                Close();
            }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) cts.Dispose();
        base.Dispose(disposing);
    }
}
