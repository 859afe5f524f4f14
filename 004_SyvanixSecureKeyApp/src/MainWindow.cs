/*
 * Holds the main window's fixed display strings and its per-instance state: the selected and
 * edited vault items, group panel mode, status flags, counters, clipboard handle, TOTP key and
 * preview bitmap.
 */
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Syvanix.SecureKey.App;

public partial class MainWindow : Window
{
    private const string Mask = "••••••••••";
    private const string StatusIdle = "Solo lectura · se bloquea a los 10 minutos sin uso";
    
    private byte[]? m_pbClipHash;
    private VaultEntry? m_entry;
    private VaultEntry? m_editingEntry;
    private VaultGroup? m_editingGroup;
    /// <summary>
    /// The group panel starts in Rename mode until another mode is assigned.
    /// </summary>
    private GroupPanelMode m_groupPanelMode = GroupPanelMode.Rename;
    private bool m_bPwLoadedOk;
    private bool m_bPwDirty;
    private bool m_bRevealed;
    private ISecretClipboard? m_clip;
    /// <summary>
    /// Both integer counters start at zero, the default for int fields.
    /// </summary>
    private int m_nSavesInFlight;
    private int m_nLockGen;
    private bool m_bLockHooked;
    private bool m_bClosed;
    private bool m_bForceClose;
    private bool m_bRefreshingUi;
    /// <summary>
    /// Starts with no pending leave action recorded.
    /// </summary>
    private PendingLeaveAction m_pendingLeave = PendingLeaveAction.None;
    private bool m_bAutoLockRunning; // guard against concurrent AutoLock invocations
    private byte[]? m_pbMemoryEmergency;
    private string? m_strMemoryEmergencyDbPath;
    private string? m_strExtremeLockWarning;
    private TotpKey? m_activeTotpKey;
    private Bitmap? m_previewBitmap;           // inline file preview
    private string? m_strLoadedCustomTemplatesPath;
    private bool m_bAboutShowingThirdParty;
}
