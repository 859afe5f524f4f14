using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;

namespace Syvanix.SecureKey.App;

public partial class MainWindow : Window
{
    private readonly VaultSession m_session = new VaultSession();
    private readonly DispatcherTimer m_tmIdle = new DispatcherTimer();
    private readonly DispatcherTimer m_tmClip = new DispatcherTimer();
    private DateTime m_dtLastInput = DateTime.UtcNow;
    private TimeSpan m_tsIdle = TimeSpan.FromSeconds(600);
    private Task m_tSession = Task.CompletedTask;
    private string m_lang = "es";
    private string m_theme = "dark";

    // Entradas personalizadas: plantillas propias para el panel plegable «Nueva entrada».
    private List<CustomEntryTemplate> m_customTemplates = new List<CustomEntryTemplate>();
    private readonly List<DynamicEditField> m_dynamicEditFields = new List<DynamicEditField>();
    // Plantillas personalizadas añadidas durante la edición actual (aún no confirmadas).
    // Se vuelcan a m_customTemplates al pulsar el botón Guardar.
    private readonly List<EntryFieldTemplate> m_extraCustomTemplates = new List<EntryFieldTemplate>();
    private readonly HashSet<string> m_removedCustomKeys = new HashSet<string>(StringComparer.Ordinal);

    private readonly DispatcherTimer m_tmTotp = new DispatcherTimer();

    public MainWindow()
    {
        InitializeComponent();
        InitRichUi();
        m_tmIdle.Interval = TimeSpan.FromSeconds(5);
        m_tmIdle.Tick += (_, __) =>
        {
            if (!VaultView.IsVisible) { return; }
            if (!m_session.IsOpen) { return; }
            if (m_bAutoLockRunning) { return; }
            if (DateTime.UtcNow - m_dtLastInput < m_tsIdle) { return; }
            _ = AutoLockCoreAsync();
        };
        m_tmIdle.Start();
        m_tmClip.Interval = TimeSpan.FromSeconds(12);
        m_tmClip.Tick += async (_, __) => await ClearClipboardAsync();

        AddHandler(KeyDownEvent, OnAnyKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, (_, __) => m_dtLastInput = DateTime.UtcNow, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        EditPwBox.Changed += OnEditPwChanged;
        if (OperatingSystem.IsWindows()) { HookWindowsSession(true); }
        this.Opened += (_, __) =>
        {
            if (!string.IsNullOrEmpty(PathBox.Text)) { PwBox.Focus(); } else { PathBox.Focus(); }
        };
        this.Closing += OnWindowClosing;
        this.Closed += async (_, __) =>
        {
            // m_bClosed is set first so that lock requests and pending closes that arrive during
            // the awaits below stop early.
            m_bClosed = true;
            if (OperatingSystem.IsWindows()) { HookWindowsSession(false); }
            m_nLockGen++;
            EditPwBox.Wipe(); ClearDynamicEditControls(); DisposeActiveTotpKey(); DisposePreviewBitmap();
            ClearChangeKeyBoxes();
            ClearMemoryEmergencyBuffer();
            await ClearClipboardAsync(); await CloseSessionAsync();
        };
    }

    /// <summary>Carpeta de respaldo del modo emergencia. Se configura desde la capa de presentación.</summary>
    public string EmergencyRecoveryDirectory
    {
        get => m_session.EmergencyRecoveryDirectory;
        set => m_session.EmergencyRecoveryDirectory = value;
    }

    public void ForceClose()
    {
        m_bForceClose = true;
        Close();
    }

    /// <summary>
    /// The buffer is zeroed before its reference is dropped, so the encrypted copy does not stay in
    /// memory.
    /// </summary>
    private void ClearMemoryEmergencyBuffer()
    {
        if (m_pbMemoryEmergency != null)
        {
            Array.Clear(m_pbMemoryEmergency, 0, m_pbMemoryEmergency.Length);
            m_pbMemoryEmergency = null;
        }
        m_strMemoryEmergencyDbPath = null;
    }

    /// <summary>True si hay un guardado de la UI en curso.</summary>
    public bool IsUiSaving => m_nSavesInFlight > 0;

    /// <summary>Seam de inyección del selector «abrir». Si es null (producción),
    /// `PickFileAsync` usa el selector nativo real.</summary>
    public Func<string, string, string[], Task<string>> FileOpenPickerOverrideAsync { get; set; }

    /// <summary>Seam de inyección del selector «guardar». Mismo alcance que
    /// FileOpenPickerOverrideAsync.</summary>
    public Func<string, string, string, string[], Task<string>> FileSavePickerOverrideAsync { get; set; }

    bool IsBusySaving => m_nSavesInFlight > 0 || m_session.IsSaving;

    private void OnWindowClosing(object sender, WindowClosingEventArgs e)
    {
        if (HandleClosingRequest(e.CloseReason)) { e.Cancel = true; }
    }

    /// <summary>
    /// This returns true when the close has to be cancelled for now, either because it will finish
    /// asynchronously or because it waits on the unsaved-changes prompt. m_bForceClose skips every
    /// check so a deferred close can go through.
    /// </summary>
    public bool HandleClosingRequest(WindowCloseReason reason)
    {
        if (m_bForceClose) { return false; }

        // Un cierre por apagado del sistema o de la aplicación no es una salida normal del
        // usuario: no se le pregunta por cambios sin guardar. Se bloquea con guardado previo
        // y después se cierra la ventana.
        if (reason == WindowCloseReason.OSShutdown || reason == WindowCloseReason.ApplicationShutdown)
        {
            if (m_session.IsOpen && VaultView.IsVisible)
            {
                if (m_session.IsModified || HasPendingEditorInput())
                {
                    // The close is cancelled here, and FinishShutdownCloseAsync then locks with
                    // saving and closes again with m_bForceClose set.
                    _ = FinishShutdownCloseAsync();
                    return true; // cancelamos el cierre inmediato para volcar
                }
            }
            return false;
        }

        // Guardado de emergencia o persistencia a disco en curso: cierre pendiente hasta que termine.
        if (IsBusySaving || !m_tSession.IsCompleted)
        {
            // This waits for the queued session work, then checks again for unsaved changes before
            // closing.
            _ = FinishPendingSessionCloseAsync();
            return true;
        }

        // El aviso de borradores/modificaciones pendientes solo procede con ventana usable.
        // Tras bloquear, la sesión puede seguir abierta un instante (solo en background);
        // esta condición evita el aviso obsoleto y permite que la X cierre directamente.
        if (m_session.IsOpen && VaultView.IsVisible)
        {
            if (m_session.IsModified || HasPendingEditorInput())
            {
                PromptManualLeave(PendingLeaveAction.Close);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The m_bClosed check keeps this from calling Close on a window that some other path has
    /// already closed while the lock was running.
    /// </summary>
    private async Task FinishShutdownCloseAsync()
    {
        await AutoLockCoreAsync();
        if (!m_bClosed)
        {
            m_bForceClose = true;
            this.Close();
        }
    }

    private async Task FinishPendingSessionCloseAsync()
    {
        // Failures of queued work are ignored. Only its completion gates the close.
        try { await m_tSession; } catch (Exception) { }

        if (m_bClosed) { return; }

        if (m_session.IsOpen && VaultView.IsVisible)
        {
            if (m_session.IsModified || HasPendingEditorInput())
            {
                PromptManualLeave(PendingLeaveAction.Close);
                return;
            }
        }

        m_bForceClose = true;
        Close();
    }

    /// <summary>
    /// Operations on the session run one after another by chaining each one onto the previous
    /// m_tSession task. The chain is never broken, because the continuation does not look at the
    /// outcome of the previous task. Each caller sees only its own result or exception. A caller
    /// that awaits the returned task gets f's exception, while later operations still run.
    /// </summary>
    private Task<T> RunSession<T>(Func<T> f)
    {
        // Un fallo de una operación anterior NO debe cancelar las siguientes: la continuación se engancha
        // incondicionalmente y se relanza el error solo al llamador de esta tarea.
        Task<T> t = m_tSession.ContinueWith(_ => f(), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
        // Only the most recent task is kept. Awaiting m_tSession therefore waits for every
        // operation queued so far.
        m_tSession = t;
        return t;
    }

    private async Task CloseSessionAsync()
    {
        try { await RunSession(() => { m_session.Close(); return true; }); }
        catch (Exception) { }
    }

    /// <summary>Pre-rellena la ruta de la bóveda (abrir un .askey desde el Explorador de Windows).</summary>
    public void SetDatabasePath(string strPath)
    {
        // no se autopulsa Abrir: la contraseña la escribe el usuario.
        PathBox.Text = strPath ?? string.Empty;
    }
    public bool IsSessionOpen => m_session.IsOpen;
    /// <summary>Bloqueo automático por inactividad (por defecto 10 min).</summary>
    public TimeSpan IdleLockDelay { get => m_tsIdle; set
    {
        m_tsIdle = value;
        // The tick interval is a quarter of the idle delay, kept between 0.1 and 5 seconds. For
        // example, 600 s gives 5 s, 8 s gives 2 s, and 0.2 s gives 0.1 s. A short delay still gets
        // checked promptly, while a long one does not poll too often.
        double seconds = Math.Max(0.1, Math.Min(5, value.TotalSeconds / 4));
        m_tmIdle.Interval = TimeSpan.FromSeconds(seconds);
    } }
    /// <summary>Vaciado automático del portapapeles (por defecto 12 s).</summary>
    public TimeSpan ClipboardClearDelay { get => m_tmClip.Interval; set => m_tmClip.Interval = value; }
    /// <summary>Portapapeles usado para copias sensibles. En Windows, con HWND disponible, se usa el
    /// portapapeles Win32 seguro; si no, un portapapeles de texto en claro. El seam es settable.</summary>
    public ISecretClipboard SecretClipboard
    {
        get
        {
            // PlainSecretClipboard puede ser resoluble después de que exista un HWND.
            if (m_clip is null or PlainSecretClipboard)
            {
                if (OperatingSystem.IsWindows())
                {
                    Avalonia.Platform.IPlatformHandle pH = TryGetPlatformHandle();
                    if (pH != null && pH.Handle != IntPtr.Zero)
                    {
                        m_clip = new WindowsSecretClipboard(pH.Handle);
                    }
                }

                // This can still return null when there is no handle and no Avalonia clipboard.
                if (m_clip is null && Clipboard != null)
                {
                    m_clip = new PlainSecretClipboard(Clipboard);
                }
            }

            return m_clip;
        }
        set => m_clip = value;
    }

    /// <summary>True si quedaron engatillados los eventos del sistema que disparan el bloqueo
    /// (cambio de sesión de Windows, suspensión de energía, cierre de sesión).</summary>
    public bool LockEventsHooked => m_bLockHooked;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void HookWindowsSession(bool bHook)
    {
        if (bHook)
        {
            try
            {
                Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
                Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
                m_bLockHooked = true;
            }
            catch (Exception) { HookWindowsSession(false); } // la suscripción pudo quedar a medias
        }
        else
        {
            // Each removal is wrapped on its own so that one failure does not stop the rest from
            // being detached.
            try { Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch; } catch (Exception) { }
            try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch (Exception) { }
            try { Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding; } catch (Exception) { }
            m_bLockHooked = false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        => LockForEvent(LockEvents.FromSessionSwitch(e.Reason), false);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        => LockForEvent(LockEvents.FromPowerMode(e.Mode), false);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        => LockForEvent(LockReason.SessionEnding, true); // el SO termina el proceso: esperar al guardado

    /// <summary>
    /// System events can arrive on a thread other than the UI thread. The lock is marshalled to the
    /// UI thread. When bWait is set and the caller is off the UI thread, it blocks for up to 2 s so
    /// the save can finish before the process ends. Waiting on the UI thread itself could deadlock,
    /// so it does not wait there.
    /// </summary>
    private void LockForEvent(LockReason r, bool bWait)
    {
        try
        {
            Task t = LockForReason(r);
            if (bWait && !Dispatcher.UIThread.CheckAccess()) { t.Wait(2000); }
        }
        catch (Exception) { }
    }

    /// <summary>Bloqueo disparado por un evento del sistema; no hace nada en cierre propio
    /// o cuando el motivo no aplica (<see cref="LockEvents.ShouldLock"/>).</summary>
    public Task LockForReason(LockReason r)
    {
        // After the window has closed, or for a reason that does not qualify, this does nothing
        // and returns a completed task.
        if (m_bClosed || !LockEvents.ShouldLock(r)) { return Task.CompletedTask; }
        return Dispatcher.UIThread.InvokeAsync(AutoLockCoreAsync);
    }

    /// <summary>
    /// Comparing full paths means relative and absolute forms of the same file match. Case is
    /// ignored only on Windows. Null, empty or invalid paths never match.
    /// </summary>
    private static bool SameFullPath(string strA, string strB)
    {
        if (string.IsNullOrEmpty(strA) || string.IsNullOrEmpty(strB)) { return false; }
        try
        {
            return string.Equals(Path.GetFullPath(strA), Path.GetFullPath(strB),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// This locks in escalating fallbacks: a normal save, then an encrypted emergency file, then an
    /// encrypted copy in memory, then a forced lock with a critical warning. Every path ends in
    /// LockVaultCore, so the vault always gets locked even when nothing could be kept.
    /// m_bAutoLockRunning stops a second lock from starting while this one is awaiting.
    /// </summary>
    private async Task AutoLockCoreAsync()
    {
        if (m_bAutoLockRunning || m_bClosed) { return; }
        m_bAutoLockRunning = true;
        try
        {
        // Ningún auto-bloqueo destruye la vista mientras un guardado normal (Save/Esperar/EnsureSavedAsync)
        // siga en vuelo: esperar a m_tSession y, si el guardado tuvo éxito, bloquear sin ambigüedad.
        if (!m_tSession.IsCompleted)
        {
            // Exceptions are swallowed here because a failed earlier operation must not stop the
            // lock. The only thing that matters is that it has finished.
            try { await m_tSession; } catch (Exception) { }
        }
        // The window may have closed while the await above was waiting. In that case Closed has
        // already done the cleanup.
        if (m_bClosed) { return; }

        // Si el usuario ya está a mitad de una alta o edición (o de los grupos) y llega el bloqueo,
        // confirma el borrador con sus campos actuales antes del flujo de guardado/bloqueo.
        if (m_session.IsOpen && VaultView.IsVisible && HasPendingEditorInput())
        {
            // The result is ignored. If committing the draft fails, the lock still goes ahead with
            // whatever the session already holds.
            TryCommitPendingDraftForLeave(true);
        }

        // Nada que guardar: se bloquea directo.
        if (!m_session.IsOpen || !VaultView.IsVisible || !m_session.IsModified)
        {
            await LockVaultCore();
            return;
        }

        string strMsg = null;

        // Intento de guardado normal previo.
        if (!m_session.IsReadOnly)
        {
            VaultSaveResult rSave = null;
            try { rSave = await RunSession(() => m_session.Save(null)); } catch (Exception) { }
            if (rSave != null && rSave.Outcome == VaultSaveOutcome.Guardado)
            {
                // A memory copy taken earlier for this same file is now superseded by a successful
                // save, so it is wiped. A copy taken for a different vault is kept.
                if (SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
                {
                    ClearMemoryEmergencyBuffer();
                }
                strMsg = "Bloqueo automático: cambios guardados automáticamente en la base.";
                await LockVaultCore(strMsg);
                return;
            }
        }

        // Copia de emergencia cifrada en la carpeta habitual de recuperación.
        string strEmergPath = null;
        VaultSaveResult rEmerg = null;
        try { rEmerg = await RunSession(() => m_session.SaveEmergencyCopy(out strEmergPath)); } catch (Exception) { }
        if (rEmerg != null && rEmerg.Outcome == VaultSaveOutcome.Guardado && !string.IsNullOrEmpty(strEmergPath))
        {
            strMsg = "Bloqueo automático: no se pudo guardar en la base; copia de emergencia cifrada en «" +
                Path.GetFileName(strEmergPath) + "».";
            await LockVaultCore(strMsg);
            return;
        }

        // Plan relámpago: el disco (ni base ni emergencia) no respondió. Conservar una recuperación
        // cifrada en memoria RAM como último recurso.
        string strDbPath = m_session.FilePath;
        byte[] pbMem = null;
        // The path is captured before the serialization runs. This pins the memory copy to the
        // vault it came from, even after LockVaultCore closes the session.
        try { pbMem = await RunSession(() => m_session.SerializeEncryptedToMemory()); } catch (Exception) { }
        // An empty array is treated the same as a failure.
        if (pbMem != null && pbMem.Length > 0)
        {
            // Wiping the previous buffer first means only one memory copy ever exists, and the old
            // plaintext-adjacent bytes do not linger.
            ClearMemoryEmergencyBuffer();
            m_pbMemoryEmergency = pbMem;
            m_strMemoryEmergencyDbPath = strDbPath;
            strMsg = "Bloqueo automático: no se pudo escribir en disco; copia cifrada conservada en memoria mientras no cierre SYVANIX SecureKey.";
            await LockVaultCore(strMsg);
            return;
        }

        // Caso extremo: no se pudo guardar ni en disco ni en memoria. Se bloquea de todos modos
        // (la sesión queda cerrada y la clave, a cero) y se conserva el aviso crítico.
        string strExtreme = "AVISO CRÍTICO (D10): bloqueo automático forzado sin poder guardar ni en disco ni en memoria; los cambios sin guardar no se pudieron conservar.";
        m_strExtremeLockWarning = strExtreme;
        await LockVaultCore(strExtreme);
        }
        finally { m_bAutoLockRunning = false; }
    }

    /// <summary>Borrador pendiente de confirmar que afecta al cierre o bloqueo.</summary>
    private bool HasPendingEditorInput()
    {
        if (!m_session.IsOpen || !VaultView.IsVisible) { return false; }
        if (m_session.IsReadOnly) { return false; }

        if (EntryEditView.IsVisible)
        {
            if (m_editingEntry == null)
            {
                return !EditPwBox.IsEmpty ||
                       !string.IsNullOrEmpty(EditTitleBox.Text) ||
                       !string.IsNullOrEmpty(EditUserBox.Text) ||
                       !string.IsNullOrEmpty(EditUrlBox.Text) ||
                       !string.IsNullOrEmpty(EditNotesBox.Text) ||
                       HasPendingRichEditorInput();
            }

            if (!m_bPwDirty &&
                string.Equals(EditTitleBox.Text ?? string.Empty, m_editingEntry.Title, StringComparison.Ordinal) &&
                string.Equals(EditUserBox.Text ?? string.Empty, m_editingEntry.UserName, StringComparison.Ordinal) &&
                string.Equals(EditUrlBox.Text ?? string.Empty, m_editingEntry.Url, StringComparison.Ordinal) &&
                string.Equals(EditNotesBox.Text ?? string.Empty, m_editingEntry.Notes, StringComparison.Ordinal))
            {
                return HasPendingRichEditorInput();
            }
            return true;
        }

        if (GroupEditPanel.IsVisible && m_groupPanelMode != GroupPanelMode.None)
        {
            string strName = (GroupNameBox.Text ?? string.Empty).Trim();
            switch (m_groupPanelMode)
            {
                case GroupPanelMode.Create:
                    // Blank or whitespace-only names do not count as pending, because Trim makes
                    // their length zero.
                    return strName.Length > 0;
                case GroupPanelMode.Rename:
                    return strName.Length > 0 && m_editingGroup != null &&
                           !string.Equals(strName, m_editingGroup.Name, StringComparison.Ordinal);
                case GroupPanelMode.Move:
                    return GroupParentCombo.SelectedItem is GroupChoice;
            }
        }

        return false;
    }

    /// <summary>Confirma el borrador con los campos de pantalla; false si no se pudo (salida cancelada).</summary>
    private bool TryCommitPendingDraftForLeave(bool bAutoLockDraft)
    {
        if (!HasPendingEditorInput()) { return true; }

        if (EntryEditView.IsVisible)
        {
            string strTitle = EditTitleBox.Text ?? string.Empty;
            // During an auto-lock, an untitled new draft gets a placeholder title so it can still
            // be stored and is not lost.
            if (bAutoLockDraft && m_editingEntry == null && string.IsNullOrWhiteSpace(strTitle))
            {
                strTitle = "Borrador sin título";
            }

            VaultEntryFields fields = new VaultEntryFields
            {
                Title = strTitle,
                UserName = EditUserBox.Text ?? string.Empty,
                Url = EditUrlBox.Text ?? string.Empty,
                Notes = EditNotesBox.Text ?? string.Empty,
            };

            byte[] pbPw = null;
            // For an existing entry the password is passed only when it was edited. A null
            // password keeps the stored one.
            if (m_editingEntry == null || m_bPwDirty)
            {
                pbPw = EditPwBox.GetUtf8();
            }

            IDictionary<string, byte[]> rich = null;
            try
            {
                CollectRichEditFields(fields, out rich);

                VaultEntry e;
                if (m_editingEntry == null)
                {
                    GroupRow row = GroupList.SelectedItem as GroupRow;
                    e = m_session.CreateEntry(row?.Group, fields, pbPw, rich);
                }
                else
                {
                    e = m_session.EditEntry(m_editingEntry, fields, pbPw, rich);
                }

                CloseEntryEditForm();
                RefreshGroups(null, e?.Uuid);
                UpdateUiState();
                return true;
            }
            catch (Exception ex)
            {
                EntryFormErrorText.Text = ex.Message;
                EntryFormErrorText.IsVisible = true;
                return false;
            }
            finally
            {
                // The password and rich-field buffers are zeroed on both success and failure.
                if (pbPw != null) { ByteUtil.ZeroMemory(pbPw); }
                if (rich != null)
                {
                    foreach (byte[] b in rich.Values)
                    {
                        if (b != null)
                        {
                            ByteUtil.ZeroMemory(b);
                        }
                    }
                }
            }
        }

        if (GroupEditPanel.IsVisible && m_groupPanelMode != GroupPanelMode.None)
        {
            try
            {
                VaultGroup g = null;
                string strName = (GroupNameBox.Text ?? string.Empty).Trim();
                switch (m_groupPanelMode)
                {
                    case GroupPanelMode.Create:
                        GroupChoice parent = GroupParentCombo.SelectedItem as GroupChoice;
                        g = m_session.CreateGroup(parent?.Group, strName);
                        break;
                    case GroupPanelMode.Rename:
                        g = m_session.EditGroup(m_editingGroup, strName, null);
                        break;
                    case GroupPanelMode.Move:
                        GroupChoice dest = GroupParentCombo.SelectedItem as GroupChoice;
                        g = m_session.MoveGroup(m_editingGroup, dest?.Group);
                        break;
                }

                m_groupPanelMode = GroupPanelMode.None;
                m_editingGroup = null;
                GroupEditPanel.IsVisible = false;
                RefreshGroups(g?.Uuid);
                UpdateUiState();
                return true;
            }
            catch (Exception ex)
            {
                GroupErrorText.Text = ex.Message;
                GroupErrorText.IsVisible = true;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This only shows the prompt and records the action. Nothing is locked or closed until the
    /// user answers.
    /// </summary>
    private void PromptManualLeave(PendingLeaveAction action)
    {
        m_pendingLeave = action;
        UnsavedCloseText.Text = action == PendingLeaveAction.Close
            ? "Hay cambios sin guardar antes de cerrar SYVANIX SecureKey. ¿Qué desea hacer?"
            : "Hay cambios sin guardar antes de bloquear la base. ¿Qué desea hacer?";
        UnsavedClosePanel.IsVisible = true;
        UpdateUiState();
    }

    private async void RequestManualLeave(PendingLeaveAction action)
    {
        // Bloqueo manual (botón, Ctrl+L): si hay borrador o campos sin confirmar,
        // primero la pregunta de guardar; con su "No" el bloqueo continúa sin guardar.
        if (action == PendingLeaveAction.Lock && !IsBusySaving && m_session.IsOpen && VaultView.IsVisible &&
            (m_session.IsModified || HasPendingEditorInput()))
        {
            PromptManualLeave(PendingLeaveAction.Lock);
        }
        else
        {
            await LockVaultCore();
        }
    }

    private async void LockVault()
    {
        await LockVaultCore();
    }

    /// <summary>
    /// This runs whether or not a session is open. The view reset only happens when there was a
    /// vault path or a visible vault, but the clipboard and session are always cleared.
    /// </summary>
    private async Task LockVaultCore(string strLockNotice = null)
    {
        // Bumping the generation makes deferred UI work from a pending operation notice that it is
        // stale and skip applying itself.
        m_nLockGen++; // capas diferidas de una operación pendiente dejan de aplicarse
        m_pendingLeave = PendingLeaveAction.None;
        // The path is read before the session closes so that PathBox can be refilled and the user
        // only has to retype the password.
        string strPath = m_session.IsOpen ? m_session.FilePath : null;
        EditPwBox.Wipe();
        ClearDynamicEditControls(); DisposeActiveTotpKey(); DisposePreviewBitmap(); ClearRichDetailVisuals();
        ClearChangeKeyBoxes();
        m_editingEntry = null;
        m_editingGroup = null;
        m_groupPanelMode = GroupPanelMode.None;
        GroupEditPanel.IsVisible = false;
        MoveEntryPanel.IsVisible = false;
        EntryEditView.IsVisible = false;
        RecycleBinPanel.IsVisible = false;
        ReadOnlyBanner.IsVisible = false;
        TakeControlConfirmPanel.IsVisible = false;
        ChangeKeyPanel.IsVisible = false;
        PurgeConfirmPanel.IsVisible = false;
        PurgeCandidatesList.Children.Clear();
        MemoryRecoveryBanner.IsVisible = false;
        UnsavedClosePanel.IsVisible = false;
        SaveBanner.IsVisible = false;
        HideExternalChangeBanner();
        AboutOverlay.IsVisible = false;
        UnsavedBadge.IsVisible = false;
        if (strPath != null || VaultView.IsVisible)
        {
            VaultView.IsVisible = false;
            // Limpia la vista (cierre de sesión a cero y sin restos en pantalla).
            GroupList.ItemsSource = null;
            EntryList.ItemsSource = null;
            SearchBox.Text = string.Empty;
            EntryList.ItemsSource = null;
            ShowEntry(null);
            if (strPath != null) { PathBox.Text = strPath; }
            PwBox.Clear();
            if (!string.IsNullOrEmpty(strLockNotice)) { ShowError(strLockNotice); }
            else { ErrorText.IsVisible = false; }
            ShowCreateView(false);
            this.Title = "SYVANIX SecureKey";
            PwBox.Focus();
        }
        // The clipboard is cleared before the session is closed. The session close is queued
        // behind any pending session work.
        await ClearClipboardAsync();
        await CloseSessionAsync();
    }

    private void Lock_Click(object sender, RoutedEventArgs e) => RequestManualLeave(PendingLeaveAction.Lock);

    /// <summary>Escape cierra el diálogo «Acerca de». Atajos de bloqueo, búsqueda rápida y guardado
    /// (Ctrl+L / Ctrl+F / Ctrl+S): exigen Control sin más modificadores.</summary>
    private void OnAnyKey(object sender, Avalonia.Input.KeyEventArgs e)
    {
        // Every key press resets the idle timer, because the handler is registered with Tunnel and
        // sees input before the child controls do.
        m_dtLastInput = DateTime.UtcNow;
        if (e.Key == Avalonia.Input.Key.Escape && AboutOverlay.IsVisible)
        {
            CloseAboutDialog();
            e.Handled = true;
            return;
        }
        // The shortcuts need Control alone, so Ctrl+Shift+L and similar combinations are ignored.
        // They also do nothing while no session is open.
        if (!m_session.IsOpen || e.KeyModifiers != Avalonia.Input.KeyModifiers.Control) { return; }
        if (e.Key == Avalonia.Input.Key.L)
        {
            RequestManualLeave(PendingLeaveAction.Lock);
            e.Handled = true;
        }
        else if (e.Key == Avalonia.Input.Key.F)
        {
            // Enfoca el buscador rápido de la bóveda abierta y selecciona su texto (Control+F).
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Avalonia.Input.Key.S && VaultView.IsVisible)
        {
            // Guardado manual (Control+S).
            SaveVault();
            e.Handled = true;
        }
    }

    private async Task<string> PickFileAsync(string strTitle, string strTypeName, string[] vPatterns)
    {
        // Seam de pruebas: si el test ha inyectado un selector (override), se usa en vez del nativo;
        // la firma conserva (title, typeName, patterns...) para que el código de producción no varíe.
        if (FileOpenPickerOverrideAsync != null) { return await FileOpenPickerOverrideAsync(strTitle, strTypeName, vPatterns); }

        // This returns null when there is no storage provider or opening is not supported, when
        // the user cancels, or when the chosen file has no local path.
        TopLevel tl = TopLevel.GetTopLevel(this) ?? this;
        IStorageProvider sp = tl?.StorageProvider;
        if (sp == null || !sp.CanOpen) { return null; }
        FilePickerOpenOptions o = new FilePickerOpenOptions { Title = strTitle, AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(strTypeName) { Patterns = vPatterns }, FilePickerFileTypes.All } };
        IReadOnlyList<IStorageFile> r = await sp.OpenFilePickerAsync(o);
        return (r == null || r.Count == 0) ? null : r[0].TryGetLocalPath();
    }

    private async Task<string> PickSaveFileAsync(string strTitle, string strSuggestedFileName, string strDefaultExtension, string strTypeName, string[] vPatterns, bool bShowOverwritePrompt = false)
    {
        // Seam de pruebas: ídem que PickFileAsync con el selector de guardar.
        if (FileSavePickerOverrideAsync != null) { return await FileSavePickerOverrideAsync(strTitle, strSuggestedFileName, strDefaultExtension, vPatterns); }

        // This returns null under the same conditions as PickFileAsync. A type filter is added
        // only when both a name and at least one pattern are given.
        TopLevel tl = TopLevel.GetTopLevel(this) ?? this;
        IStorageProvider sp = tl?.StorageProvider;
        if (sp == null || !sp.CanSave) { return null; }
        FilePickerSaveOptions o = new FilePickerSaveOptions { Title = strTitle, SuggestedFileName = strSuggestedFileName, DefaultExtension = strDefaultExtension, ShowOverwritePrompt = bShowOverwritePrompt };
        if (!string.IsNullOrEmpty(strTypeName) && vPatterns != null && vPatterns.Length > 0)
        {
            o.FileTypeChoices = new[] { new FilePickerFileType(strTypeName) { Patterns = vPatterns } };
        }
        IStorageFile f = await sp.SaveFilePickerAsync(o);
        return f == null ? null : f.TryGetLocalPath();
    }

    private async void BrowseDb_Click(object sender, RoutedEventArgs e)
    {
        string s = await PickFileAsync("Bóveda soberana",
            "Bóvedas SYVANIX SecureKey",
            new[] { "*.askey" });
        if (s != null)
        {
            PathBox.Text = s;
            PwBox.Focus();
        }
    }
}
