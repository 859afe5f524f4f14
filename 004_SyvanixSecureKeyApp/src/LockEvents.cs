/*
 * Maps Windows session-switch and power-mode events to LockReason, then ShouldLock decides whether
 * that reason locks; unmapped events become Other, which never locks.
 */
using Microsoft.Win32;

namespace Syvanix.SecureKey.App;

/// <summary>Pure translation of OS lock/suspend notifications into LockReason.</summary>
public static class LockEvents
{
    /// <summary>
    /// Relies on LockReason's declared order: only values strictly between None and Other return
    /// true.
    /// </summary>
    public static bool ShouldLock(LockReason r) => r is > LockReason.None and < LockReason.Other;

    /// <summary>
    /// RemoteConnect and RemoteDisconnect both become RemoteSession.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static LockReason FromSessionSwitch(SessionSwitchReason r) => r switch
    {
        SessionSwitchReason.SessionLock => LockReason.SessionLock,
        SessionSwitchReason.SessionLogoff => LockReason.SessionLogoff,
        SessionSwitchReason.ConsoleDisconnect => LockReason.ConsoleDisconnect,
        SessionSwitchReason.RemoteConnect or SessionSwitchReason.RemoteDisconnect => LockReason.RemoteSession,
        _ => LockReason.Other,
    };

    /// <summary>
    /// Resume and StatusChange give Other, so only Suspend can lock.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static LockReason FromPowerMode(PowerModes m) => m == PowerModes.Suspend ? LockReason.Suspend : LockReason.Other;
}
