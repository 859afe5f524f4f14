namespace Syvanix.SecureKey.App;

/// <summary>
/// Motivo de bloqueo notificado por el sistema. Todo valor entre None y Other bloquea
/// (<see cref="LockEvents.ShouldLock"/>).
/// </summary>
public enum LockReason
{
    None = 0,
    SessionLock,
    SessionLogoff,
    ConsoleDisconnect,
    RemoteSession,
    Suspend,
    SessionEnding,
    /// <summary>Cualquier otro aviso; nunca bloquea.</summary>
    Other
}
