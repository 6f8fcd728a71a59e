/*
 * Cancels any pending sign-in poll, then waits for capture to stop.
 */
namespace Companion;

public sealed partial class ClientController
{
    public async ValueTask DisposeAsync()
    {
        pairingCts?.Cancel();
        await capture.StopAsync();
    }
}
