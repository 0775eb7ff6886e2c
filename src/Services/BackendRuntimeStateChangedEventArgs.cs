/*
 * Carries a snapshot of backend runtime status to event handlers: availability, recovery flag,
 * port, state label and message.
 */
namespace ZalreLio.Desktop.Services;

public sealed class BackendRuntimeStateChangedEventArgs(bool isAvailable, bool isRecovering, int port, string state, string message) : EventArgs
{
    public bool IsAvailable { get; } = isAvailable;

    public bool IsRecovering { get; } = isRecovering;

    public int Port { get; } = port;

    public string State { get; } = state;

    public string Message { get; } = message;
}
