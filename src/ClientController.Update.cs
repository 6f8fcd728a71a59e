/*
 * Downloads the pending update with progress on the page, stops capture, then hands the file to
 * Bootstrapper.ApplyAndRestart. A non-null updateProgress blocks a second start and is reset on
 * failure.
 */
namespace Companion;

public sealed partial class ClientController
{
    private async Task ApplyUpdateAsync()
    {
        Bootstrapper.UpdateInfo? update = pendingUpdate;
        if (update == null || updateProgress != null)
        {
            return;
        }

        updateProgress = 0;
        updateError = null;
        PushState(false);

        try
        {
            Progress<int> progress = new(OnUpdateProgress);
            string path = await new Bootstrapper(DownloadHttp).DownloadAsync(update, progress, default);
            updateProgress = 100;
            PushState(false);
            await Task.Delay(700);
            await StopCaptureAsync();
            Bootstrapper.ApplyAndRestart(path);
        }
        catch (Exception ex)
        {
            Program.LogException(ex);
            updateProgress = null;
            // InvalidOperationException messages are shown as-is; any other failure gets a generic
            // download-again hint.
            updateError = ex is InvalidOperationException
                ? ex.Message
                : "не получилось подменить файл программы — скачай новую версию с сайта";
            PushState(false);
        }
    }
}
