/*
 * Handles copying entry fields to the clipboard and clearing them later, changing the master key
 * with an optional purge of older copies, and the window's language, theme, sort and settings
 * handling. The change-key handler reads three password boxes as UTF-8 byte arrays and passes two
 * of them into an awaited session call through RunSession. Every buffer is zeroed in a finally
 * block. Around each awaited session call it raises m_nSavesInFlight and calls UpdateUiState, and
 * handlers return early while IsBusySaving is set. After each await, the code checks m_bClosed,
 * the session and VaultView again before it touches any panel. The language and theme setters save
 * a whole UiSettings snapshot, including the session's attachment limits, and then reapply the
 * labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;
using Avalonia.Threading;

namespace Syvanix.SecureKey.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears the clipboard only if it still holds what this window copied there. It compares the
    /// current clipboard hash with m_pbClipHash, so text the user copied elsewhere in the meantime
    /// is left alone.
    /// </summary>
    private async Task ClearClipboardAsync()
    {
        m_tmClip.Stop();
        byte[]? pbMine = m_pbClipHash;
        // The field is emptied before any await, so a second call returns at once. A copy made
        // during the await stores a new hash that this call will not clear.
        m_pbClipHash = null;
        ISecretClipboard? cb = SecretClipboard;
        if (pbMine == null || cb == null)
        {
            return;
        }
        // Failures to read or clear the clipboard are ignored, but the recorded hash is still
        // zeroed in the finally block.
        try
        {
            byte[] pbNow = await cb.GetHashAsync();
            if (SecretHash.Equal(pbNow, pbMine))
            {
                await cb.ClearAsync();
            }
        }
        catch
        {
            // clipboard no disponible
        }
        finally
        {
            Array.Clear(pbMine, 0, pbMine.Length);
        }
        // Runs only when a hash was held, including after a clipboard exception, so the status
        // resets even when the clear itself failed.
        StatusText.Text = StatusIdle;
    }

    // ==================== Copiar datos avanzados ====================

    private void CopyUser_Click(object? sender, RoutedEventArgs e)
    {
        if (m_entry != null)
        {
            CopySecret(m_entry.UserName, "Usuario");
        }
    }

    /// <summary>
    /// The password stays as bytes until it is decoded into a char array for CopyCharsAsync. Both
    /// buffers are wiped in the finally block, which also runs on the early return for an empty
    /// password.
    /// </summary>
    private async void CopyPassword_Click(object? sender, RoutedEventArgs e)
    {
        if (m_entry == null)
        {
            return;
        }
        byte[] pb = m_entry.ReadPasswordUtf8();
        char[]? chars = null;
        try
        {
            if (pb.Length == 0)
            {
                return;
            }
            // The array is sized by character count, not byte length. For example, "ñ" is two
            // UTF-8 bytes but a single char.
            chars = new char[ByteUtil.Utf8.GetCharCount(pb, 0, pb.Length)];
            ByteUtil.Utf8.GetChars(pb, 0, pb.Length, chars, 0);
            await CopyCharsAsync(chars, "Contraseña");
        }
        finally
        {
            ByteUtil.ZeroMemory(pb);
            if (chars != null)
            {
                Array.Clear(chars, 0, chars.Length);
            }
        }
    }

    private void CopyUrl_Click(object? sender, RoutedEventArgs e)
    {
        if (m_entry != null)
        {
            CopySecret(m_entry.Url, "Dirección");
        }
    }

    // ==================== Cambio de clave maestra ====================

    private void ClearChangeKeyBoxes()
    {
        CurrentMasterPwBox.Clear();
        NewMasterPwBox.Clear();
        ConfirmMasterPwBox.Clear();
    }

    /// <summary>
    /// Toggles the change-key panel. It does nothing while saving, when no vault is open, or when
    /// the vault is read-only.
    /// </summary>
    private void ChangeKey_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusySaving || !m_session.IsOpen || m_session.IsReadOnly)
        {
            return;
        }
        // The boxes are cleared on every toggle, so reopening the panel never shows old input.
        ClearChangeKeyBoxes();
        ChangeKeyErrorText.IsVisible = false;
        ChangeKeyNoteText.Text = m_session.HasKeyFile
            ? "El fichero de clave actual se conservará junto con la nueva contraseña."
            : "Use tres entradas limpias; los búferes se ponen a cero al terminar.";
        // Only one of the two panels shows at a time: opening this one hides the purge
        // confirmation.
        PurgeConfirmPanel.IsVisible = false;
        // A second click closes the panel again.
        ChangeKeyPanel.IsVisible = !ChangeKeyPanel.IsVisible;
        if (ChangeKeyPanel.IsVisible)
        {
            CurrentMasterPwBox.Focus();
        }
    }

    private void CancelChangeKey_Click(object? sender, RoutedEventArgs e)
    {
        ClearChangeKeyBoxes();
        ChangeKeyErrorText.IsVisible = false;
        ChangeKeyPanel.IsVisible = false;
    }

    /// <summary>
    /// Checks the input, runs the key change, then either shows the purge confirmation or runs a
    /// purge with no selected paths. The three password buffers are zeroed on every exit path.
    /// </summary>
    private async void ConfirmChangeKey_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusySaving || m_bClosed || !m_session.IsOpen)
        {
            return;
        }
        ChangeKeyErrorText.IsVisible = false;
        byte[]? pbCurrent = CurrentMasterPwBox.GetUtf8();
        byte[]? pbNew = NewMasterPwBox.GetUtf8();
        byte[]? pbConfirm = ConfirmMasterPwBox.GetUtf8();
        try
        {
            // The new password and its confirmation are compared first. On a mismatch the panel
            // stays open with a message, and the outer finally zeroes all three buffers.
            if (!VaultSession.FixedTimeEquals(pbNew, pbConfirm))
            {
                ChangeKeyErrorText.Text = "La contraseña nueva y su confirmación no coinciden.";
                ChangeKeyErrorText.IsVisible = true;
                return;
            }
            // An empty new password is rejected unless the session has a key file, which
            // ChangeKey_Click's note says is kept.
            if (pbNew.Length == 0 && !m_session.HasKeyFile)
            {
                ChangeKeyErrorText.Text = "Escriba una contraseña maestra nueva.";
                ChangeKeyErrorText.IsVisible = true;
                return;
            }
            // The confirmation is no longer needed, so it is wiped here instead of waiting for the
            // outer finally.
            ByteUtil.ZeroMemory(pbConfirm);
            pbConfirm = null;

            m_nSavesInFlight++;
            UpdateUiState();
            // Ownership moves to the captured locals, and the originals are set to null. This way
            // each buffer is zeroed once, by the inner finally, after the session call has
            // finished.
            byte[] pbCurArg = pbCurrent;
            byte[] pbNewArg = pbNew;
            pbCurrent = null;
            pbNew = null;
            VaultChangeKeyResult? r = null;
            Exception? exErr = null;
            try
            {
                r = await RunSession(() => m_session.ChangeMasterKey(
                    pbCurArg, pbNewArg, null, false));
            }
            catch (Exception ex)
            {
                exErr = ex;
            }
            finally
            {
                if (pbCurArg != null)
                {
                    ByteUtil.ZeroMemory(pbCurArg);
                }
                if (pbNewArg != null)
                {
                    ByteUtil.ZeroMemory(pbNewArg);
                }
                // The counter drops before the state checks below, so any later UpdateUiState no
                // longer reports busy.
                m_nSavesInFlight--;
            }
            // If the window closed, the vault locked or the view was hidden during the await, the
            // method returns without touching the panels. The outer finally still clears the
            // boxes.
            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
            {
                return;
            }
            // The protection label is refreshed before the result is examined, so it matches the
            // session whatever the outcome.
            DbProtection.Text = m_session.Protection;
            UpdateUiState();
            ShowSaveBanner(string.Empty);
            if (exErr != null)
            {
                ChangeKeyErrorText.Text = "No se pudo cambiar la clave: " + exErr.Message;
                ChangeKeyErrorText.IsVisible = true;
                return;
            }
            // A null result with no exception ends the method quietly and leaves the panel open.
            if (r == null)
            {
                return;
            }
            // Any status other than Guardado shows the session's own message and keeps the panel
            // open.
            if (r.Status != VaultChangeKeyStatus.Guardado)
            {
                ChangeKeyErrorText.Text = r.Message;
                ChangeKeyErrorText.IsVisible = true;
                return;
            }
            ChangeKeyPanel.IsVisible = false;
            // After a successful change, the in-memory emergency buffer is dropped when it belongs
            // to this same vault file.
            if (SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
            {
                ClearMemoryEmergencyBuffer();
                MemoryRecoveryBanner.IsVisible = false;
            }
            // When candidates exist, the purge is left to PurgeConfirm_Click or PurgeSkip_Click,
            // and the panel shown here waits for the user.
            if (r.PurgeCandidates != null && r.PurgeCandidates.Count > 0)
            {
                ShowPurgeConfirmation(r.PurgeCandidates);
                ShowSaveBanner(
                    "Clave maestra cambiada. Confirme la purga de las copias con la clave anterior.",
                    false);
                return;
            }
            // pr may be null here, so the notice and the failure flag both handle the null case.
            // As in PurgeConfirm_Click, the busy counter blocks other saves meanwhile and a failure
            // is shown rather than thrown.
            VaultPurgeResult? pr = null;
            m_nSavesInFlight++;
            UpdateUiState();
            try
            {
                // With no candidates, the purge still runs, with an empty path list and true as
                // the flag that PurgeConfirm_Click computes as bRefreshBak.
                pr = await RunSession(() =>
                    m_session.ExecuteConfirmedPurge(new string[0], true));
            }
            catch (Exception ex)
            {
                // The variable exErr is reused here; it is null at this point, because every
                // earlier non-null case has already returned.
                exErr = ex;
            }
            finally
            {
                m_nSavesInFlight--;
            }
            UpdateUiState();
            // The banner is marked as an error when the purge threw or when any path failed.
            ShowSaveBanner(exErr != null
                ? "No se pudo completar la purga: " + exErr.Message
                : "Clave maestra cambiada. " + (pr == null ? string.Empty : pr.ResidualDataNotice),
                exErr != null || (pr != null && pr.FailedPaths.Count > 0));
        }
        finally
        {
            // Zeroes whatever is still held here. On the validation returns that is all three
            // buffers; after the hand-off it is none of them.
            if (pbCurrent != null)
            {
                ByteUtil.ZeroMemory(pbCurrent);
            }
            if (pbNew != null)
            {
                ByteUtil.ZeroMemory(pbNew);
            }
            if (pbConfirm != null)
            {
                ByteUtil.ZeroMemory(pbConfirm);
            }
            ClearChangeKeyBoxes();
        }
    }

    // ==================== Purga tras cambio de clave ====================

    private void ShowPurgeConfirmation(IList<VaultPurgeCandidate> lCandidates)
    {
        // Rebuilds the list on each call. Each candidate becomes a StackPanel whose first child is
        // a CheckBox with the file path in its Tag. PurgeConfirm_Click depends on exactly this
        // layout to read the selection back.
        PurgeCandidatesList.Children.Clear();
        foreach (VaultPurgeCandidate c in lCandidates)
        {
            StackPanel sp = new StackPanel { Spacing = 2 };
            CheckBox cb = new CheckBox
            {
                Content = c.DisplayName + " — " + c.FilePath,
                Tag = c.FilePath,
                IsChecked = c.SelectedByDefault
            };
            sp.Children.Add(cb);
            if (!string.IsNullOrEmpty(c.Warning))
            {
                TextBlock tb = new TextBlock
                {
                    Text = c.Warning,
                    FontSize = 11,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(24, 0, 0, 0)
                };
                // The warning line uses the "Warn" brush when that resource resolves to a brush;
                // otherwise it keeps the default foreground.
                if (this.TryFindResource("Warn", out object? wb))
                {
                    if (wb is Avalonia.Media.IBrush wBrush)
                    {
                        tb.Foreground = wBrush;
                    }
                }
                sp.Children.Add(tb);
            }
            PurgeCandidatesList.Children.Add(sp);
        }
        PurgeNoticeText.Text =
            "Aviso (R10): los soportes SSD (TRIM) o copias del sistema pueden conservar " +
            "sectores previos fuera de SYVANIX SecureKey.";
        PurgeConfirmPanel.IsVisible = true;
        UpdateUiState();
    }

    /// <summary>
    /// Gathers the ticked paths from the CheckBox Tags, then runs the purge as a counted save and
    /// reports the result in the banner.
    /// </summary>
    private async void PurgeConfirm_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusySaving || m_bClosed || !m_session.IsOpen)
        {
            return;
        }
        List<string> lSelected = new List<string>();
        foreach (object? child in PurgeCandidatesList.Children)
        {
            if (child is not StackPanel sp)
            {
                continue;
            }
            foreach (object? inChild in sp.Children)
            {
                if (inChild is not CheckBox cb || cb.IsChecked != true)
                {
                    continue;
                }
                if (cb.Tag is string p)
                {
                    lSelected.Add(p);
                }
            }
        }

        m_nSavesInFlight++;
        UpdateUiState();
        VaultPurgeResult? res = null;
        Exception? exErr = null;
        try
        {
            // The backup path is the vault path plus ".bak", made absolute. On platforms that use
            // a backslash separator the comparison ignores case; elsewhere it is ordinal.
            string strBak = Path.GetFullPath(m_session.FilePath + ".bak");
            StringComparison cmp = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool bBakIn = false;
            foreach (string p in lSelected)
            {
                if (string.Equals(Path.GetFullPath(p), strBak, cmp))
                {
                    bBakIn = true;
                    break;
                }
            }
            // Example: for a vault at C:\v\a.db, ticking C:\v\a.db.bak gives true. Leaving it
            // unticked while that file exists gives false. If no such file exists, the result is
            // true whatever is ticked.
            bool bRefreshBak = bBakIn || !File.Exists(strBak);
            res = await RunSession(() => m_session.ExecuteConfirmedPurge(
                lSelected, bRefreshBak));
        }
        catch (Exception ex)
        {
            exErr = ex;
        }
        finally
        {
            m_nSavesInFlight--;
        }
        // The same checks after the await as in ConfirmChangeKey_Click: nothing is touched once
        // the vault view is gone.
        if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
        {
            return;
        }
        // The panel closes and the list is emptied even after a failure, so the purge cannot be
        // retried from this panel.
        PurgeConfirmPanel.IsVisible = false;
        PurgeCandidatesList.Children.Clear();
        UpdateUiState();
        if (exErr != null)
        {
            ShowSaveBanner("No se pudo completar la purga: " + exErr.Message, true);
        }
        else if (res != null)
        {
            // The session's message is shown, flagged as an error when any path could not be
            // purged.
            ShowSaveBanner(res.Message, res.FailedPaths.Count > 0);
        }
    }

    /// <summary>
    /// Dismisses the purge without touching any file; the old copies stay where they are.
    /// </summary>
    private void PurgeSkip_Click(object? sender, RoutedEventArgs e)
    {
        PurgeConfirmPanel.IsVisible = false;
        PurgeCandidatesList.Children.Clear();
        ShowSaveBanner(
            "Purga omitida por el usuario: las copias anteriores permanecen en disco.",
            false);
        UpdateUiState();
    }

    // ==================== UI avanzada: idioma / temas / TOTP / orden ====================

    /// <summary>Fichero de ajustes (idioma, tema). Null usa el por defecto del sistema.</summary>
    public string? SettingsFilePath { get; set; }

    /// <summary>Fichero de plantillas de entrada persistidas (<see cref="Syvanix.SecureKey.Shared.CustomEntryTemplateStore.DefaultFilePath"/>).</summary>
    public string? CustomTemplatesFilePath { get; set; }

    /// <summary>Diálogo «abrir» para adjuntos; lo inyecta el host de escritorio (StorageProvider).</summary>
    public Func<Task<string?>>? AttachmentOpenPickerAsync { get; set; }

    /// <summary>Diálogo «guardar como» para exportar un binario protegido.</summary>
    public Func<string, Task<string?>>? AttachmentSavePickerAsync { get; set; }

    /// <summary>Diálogo de importación de paquetes AINCERT-1 bajo demanda.</summary>
    public Func<Task<string?>>? AinCertBundlePickerAsync { get; set; }

    public string CurrentLanguage => m_lang;

    public string CurrentTheme => m_theme;

    /// <summary>
    /// Sets the TOTP display to update once a second and fills both combos before ReloadUiSettings.
    /// Those combos are then relabelled through ApplyLanguage.
    /// </summary>
    private void InitRichUi()
    {
        m_tmTotp.Interval = TimeSpan.FromSeconds(1);
        m_tmTotp.Tick += (_, _) => UpdateTotpDisplay();
        GroupList.ItemTemplate = s_groupRowTemplate;
        EntryList.ItemTemplate = s_entryRowTemplate;
        PopulateCustomKindCombo();
        PopulateSortCombo();
        ReloadUiSettings();
        ReloadCustomTemplates();
        ApplyLanguage();
    }

    /// <summary>Recarga idioma y tema desde el fichero de ajustes compartido.</summary>
    public void ReloadUiSettings()
    {
        // With no SettingsFilePath, the store's default path is used. If the file is missing, the
        // current language, theme and limits stay as they are, but the theme and language are
        // still applied.
        string strPath = SettingsFilePath ?? UiSettingsStore.DefaultFilePath();
        if (!string.IsNullOrEmpty(strPath) && File.Exists(strPath))
        {
            UiSettings s = UiSettingsStore.Load(strPath);
            m_lang = UiStrings.NormalizeLang(s.Language);
            m_theme = UiStrings.NormalizeTheme(s.Theme);
            // The attachment size limits read from settings are pushed straight into the session.
            m_session.WarnAttachmentBytes = s.WarnAttachmentBytes;
            m_session.MaxAttachmentBytes = s.MaxAttachmentBytes;
        }
        ApplyTheme();
        ApplyLanguage();
    }

    /// <summary>Recarga las plantillas personalizadas.</summary>
    public void ReloadCustomTemplates()
    {
        string strPath = CustomTemplatesFilePath ?? CustomEntryTemplateStore.DefaultFilePath();
        // The path is remembered so EnsureCustomTemplatesLoaded can tell when
        // CustomTemplatesFilePath has changed.
        m_strLoadedCustomTemplatesPath = strPath;
        m_customTemplates = CustomEntryTemplateStore.Load(strPath);
    }

    private void EnsureCustomTemplatesLoaded()
    {
        string strPath = CustomTemplatesFilePath ?? CustomEntryTemplateStore.DefaultFilePath();
        // The paths are compared ordinally, so a change that differs only in case also triggers a
        // reload.
        if (!string.Equals(strPath, m_strLoadedCustomTemplatesPath, StringComparison.Ordinal))
        {
            ReloadCustomTemplates();
        }
    }

    /// <summary>Persiste el idioma y aplica todas las etiquetas de la interfaz.</summary>
    public void SetLanguage(string strLang, bool bPersist = true)
    {
        // The language is normalized before it is stored and saved.
        m_lang = UiStrings.NormalizeLang(strLang);
        if (bPersist)
        {
            string strPath = SettingsFilePath ?? UiSettingsStore.DefaultFilePath();
            // The full snapshot is written, including the theme and limits, so saving the language
            // does not drop values the other setter saved.
            UiSettingsStore.Save(new UiSettings
            {
                Language = m_lang,
                Theme = m_theme,
                WarnAttachmentBytes = m_session.WarnAttachmentBytes,
                MaxAttachmentBytes = m_session.MaxAttachmentBytes
            }, strPath);
        }
        ApplyLanguage();
    }

    /// <summary>Persiste el tema (si bPersist) y repinta.</summary>
    public void SetTheme(string strTheme, bool bPersist = true)
    {
        m_theme = UiStrings.NormalizeTheme(strTheme);
        if (bPersist)
        {
            string strPath = SettingsFilePath ?? UiSettingsStore.DefaultFilePath();
            // Mirrors SetLanguage: it keeps the current language and limits in the saved file.
            UiSettingsStore.Save(new UiSettings
            {
                Language = m_lang,
                Theme = m_theme,
                WarnAttachmentBytes = m_session.WarnAttachmentBytes,
                MaxAttachmentBytes = m_session.MaxAttachmentBytes
            }, strPath);
        }
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        // The palette is applied first, then the toolbar labels are refreshed, because the theme
        // toggle's label shows the theme's name.
        ThemePalette.Apply(Application.Current, this, m_theme);
        RefreshToolbarLabels();
    }

    private void ThemeToggle_Click(object? sender, RoutedEventArgs e)
    {
        // Moves to whatever theme ThemePalette.NextThemeId returns for the current one, and saves
        // it.
        SetTheme(ThemePalette.NextThemeId(m_theme));
    }

    private void RefreshToolbarLabels()
    {
        // The lookup key is "theme." followed by the theme id; the looked-up name is then
        // formatted into the toolbar text.
        string strThemeName = UiStrings.Get("theme." + m_theme, m_lang);
        ThemeToggleBtn.Content = UiStrings.Format("toolbar.theme", m_lang, strThemeName);
        HygieneBtn.Content = UiStrings.Get("toolbar.hygiene", m_lang);
        ImportAinCertBundleBtn.Content = UiStrings.Get("cert.import_aincert", m_lang);
        HygieneTitleText.Text = UiStrings.Get("hygiene.title", m_lang);
        HygieneCloseBtn.Content = m_lang == "en" ? "Close" : "Cerrar";
        DCertInspectorHeader.Text = UiStrings.Get("cert.inspector_title", m_lang);
        // Views whose text depends on the language are re-rendered: the hygiene panel, the
        // certificate inspector, the groups and the recycle bin. The groups and bin are skipped
        // while a save is running.
        if (HygienePanel.IsVisible && m_session.IsOpen)
        {
            RefreshHygienePanel();
        }
        if (m_entry != null)
        {
            RenderDetailCertInspector(m_entry);
        }
        if (m_session.IsOpen && VaultView.IsVisible && !IsBusySaving)
        {
            // The group list is rebuilt with the current entry's Uuid passed in, keeping that
            // entry selected.
            RefreshGroups(null, m_entry != null ? m_entry.Uuid : null);
            if (RecycleBinPanel.IsVisible)
            {
                RefreshRecycleBinPanel();
            }
        }
    }

    private void LangToggle_Click(object? sender, RoutedEventArgs e)
    {
        // Switches between only "es" and "en"; any other current value moves to "es".
        SetLanguage(m_lang == "es" ? "en" : "es");
    }

    /// <summary>Aplica el diccionario del idioma actual a toda la interfaz.</summary>
    private void ApplyLanguage()
    {
        // Many labels take a Spanish literal unless the language is "en", and only then read the
        // dictionary. Others always read UiStrings with m_lang.
        bool bEn = m_lang == "en";

        // Barra de herramientas.
        SaveVaultBtn.Content = bEn ? UiStrings.Get("toolbar.save", "en") : "Guardar";
        ChangeKeyBtn.Content = bEn ? UiStrings.Get("toolbar.change_key", "en") : "Clave maestra";
        TrashBtn.Content = bEn ? UiStrings.Get("toolbar.recycle_bin", "en") : "Papelera";
        LockBtn.Content = bEn ? UiStrings.Get("toolbar.lock", "en") : "Bloquear";
        UnsavedBadgeText.Text = bEn ? UiStrings.Get("toolbar.save_pending", "en") : "Cambios sin guardar";
        SearchBox.Watermark = bEn ? UiStrings.Get("search.placeholder", "en") : "Buscar (Ctrl+F)";

        // Panel de detalle.
        DUserLabel.Text = bEn ? "Username" : "Usuario";
        DPasswordLabel.Text = bEn ? "Password" : "Contraseña";
        DUrlLabel.Text = bEn ? "Address / URL" : "Dirección";
        DNotesLabel.Text = bEn ? "Notes" : "Notas";
        DTotpLabelText.Text = UiStrings.Get("detail.totp_code", m_lang);
        CopyUserBtn.Content = UiStrings.Get("detail.copy", m_lang);
        CopyPwBtn.Content = UiStrings.Get("detail.copy", m_lang);
        CopyUrlBtn.Content = UiStrings.Get("detail.copy", m_lang);
        DTotpCopyBtn.Content = UiStrings.Get("detail.copy", m_lang);
        RevealBtn.Content = UiStrings.Get(m_bRevealed ? "detail.hide" : "detail.reveal", m_lang);
        EditEntryInlineBtn.Content = UiStrings.Get("detail.edit", m_lang);
        AddAttachmentBtn.Content = UiStrings.Get("attach.add", m_lang);

        // Papelera.
        RecycleBinTitleText.Text = UiStrings.Get("trash.title", m_lang);
        EmptyTrashBtn.Content = UiStrings.Get("trash.empty", m_lang);

        // Formulario de entrada.
        EditTypeLabel.Text = UiStrings.Get("edit.type_label", m_lang);
        EditTitleLabel.Text = UiStrings.Get("edit.title_label", m_lang);
        EditUserLabel.Text = bEn ? "Username" : "Usuario";
        EditPasswordLabel.Text = bEn ? "Password" : "Contraseña";
        EditUrlLabel.Text = bEn ? "Address / URL" : "Dirección";
        EditNotesLabel.Text = UiStrings.Get("edit.notes_label", m_lang);
        EditTagsLabel.Text = UiStrings.Get("edit.tags_label", m_lang);
        EditExpiresCheck.Content = UiStrings.Get("edit.expires_check", m_lang);
        SaveEntryFormBtn.Content = UiStrings.Get("edit.save", m_lang);
        CancelEntryFormBtn.Content = UiStrings.Get("edit.cancel", m_lang);
        EditPwRevealBtn.Content = UiStrings.Get(EditPwBox.Revealed ? "detail.hide" : "detail.reveal", m_lang);

        // Toolbar secundario.
        NewEntryBtn.Content = UiStrings.Get("toolbar.new_entry", m_lang);
        NewGroupBtn.Content = UiStrings.Get("toolbar.new_group", m_lang);
        AboutBtn.Content = UiStrings.Get("toolbar.about", m_lang);

        // Pantalla de bloqueo.
        UnlockAboutBtn.Content = UiStrings.Get("about.title", m_lang);
        BrowseDbBtn.Content = UiStrings.Get("unlock.browse", m_lang);
        BrowseKeyBtn.Content = UiStrings.Get("unlock.browse", m_lang);
        BrowseNewKeyBtn.Content = UiStrings.Get("unlock.browse", m_lang);
        BrowseNewDbBtn.Content = bEn ? "Choose…" : "Elegir…";
        ExtCopyBrowseBtn.Content = bEn ? "Choose…" : "Elegir…";
        MemoryRecoveryBrowseBtn.Content = bEn ? "Choose…" : "Elegir…";

        EmptyText.Text = bEn ? "No entries" : "Sin entradas";
        NoEntryText.Text = bEn ? "Select an entry" : "Seleccione una entrada";

        // Acerca de (etiquetas; el notice es dinámico).
        PopulateAboutLabels();
        // The notices are rebuilt only while the About overlay is open.
        if (AboutOverlay.IsVisible)
        {
            PopulateAboutNotices(m_bAboutShowingThirdParty);
        }

        // The sort combo is rebuilt so its labels follow the language; PopulateSortCombo keeps the
        // current selection.
        PopulateSortCombo();
        RefreshToolbarLabels();
    }

    /// <summary>
    /// Called from InitRichUi. The type labels are fixed strings, and ApplyLanguage does not
    /// rebuild this combo.
    /// </summary>
    private void PopulateCustomKindCombo()
    {
        NewCustomKindCombo.ItemsSource = new[]
        {
            new KindChoice { Kind = EntryFieldKind.Text, Label = "Texto" },
            new KindChoice { Kind = EntryFieldKind.Protected, Label = "Secreto protegido" },
            new KindChoice { Kind = EntryFieldKind.Date, Label = "Fecha" },
            new KindChoice { Kind = EntryFieldKind.Number, Label = "Número" },
            new KindChoice { Kind = EntryFieldKind.Url, Label = "URL" },
            new KindChoice { Kind = EntryFieldKind.Multiline, Label = "Multilínea" }
        };
        NewCustomKindCombo.SelectedIndex = 0;
    }

    private void PopulateSortCombo()
    {
        // Conserva la selección; el indicador evita que repoblar dispare RefreshEntries
        // desde SelectionChanged.
        int nIdx = SortCombo.SelectedIndex;
        // The previous flag value is restored rather than set to false, so a call made during
        // another refresh does not end that refresh's suppression.
        bool bSaved = m_bRefreshingUi;
        m_bRefreshingUi = true;
        try
        {
            SortCombo.ItemsSource = new[]
            {
                new SortChoice { Mode = VaultSortMode.TitleAsc, Label = UiStrings.Get("sort.title_asc", m_lang) },
                new SortChoice { Mode = VaultSortMode.ModifiedDesc, Label = UiStrings.Get("sort.modified_desc", m_lang) },
                new SortChoice { Mode = VaultSortMode.Type, Label = UiStrings.Get("sort.type", m_lang) }
            };
            // The old index is kept if it is valid for the three items (0 to 2); otherwise it
            // becomes 0. For example, -1 on the first fill becomes 0.
            SortCombo.SelectedIndex = nIdx >= 0 && nIdx < 3 ? nIdx : 0;
        }
        finally
        {
            m_bRefreshingUi = bSaved;
        }
    }

    /// <summary>Criterio de orden seleccionado (por defecto, por título ascendente).</summary>
    private VaultSortMode GetSelectedSortMode()
    {
        // With no selection, or an item of another type, sorting falls back to ascending title.
        return SortCombo.SelectedItem is SortChoice choice
            ? choice.Mode : VaultSortMode.TitleAsc;
    }

    private void Sort_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while the combo is being refilled, while saving, or with no vault
        // open.
        if (m_bRefreshingUi || IsBusySaving || !m_session.IsOpen)
        {
            return;
        }
        // Re-sorts the entries and keeps the current entry selected by its Uuid.
        RefreshEntries(m_entry != null ? m_entry.Uuid : null);
    }

    /// <summary>
    /// The timer stops before the key is disposed, so no tick reads a disposed key.
    /// </summary>
    private void DisposeActiveTotpKey()
    {
        m_tmTotp.Stop();
        if (m_activeTotpKey != null)
        {
            m_activeTotpKey.Dispose();
            m_activeTotpKey = null;
        }
    }

    private void DisposePreviewBitmap()
    {
        // The image source is detached before the bitmap is disposed, so the control is not left
        // holding a disposed bitmap.
        if (m_previewBitmap != null)
        {
            DPreviewImage.Source = null;
            m_previewBitmap.Dispose();
            m_previewBitmap = null;
        }
    }

    /// <summary>
    /// Frees the bitmap, then hides and empties every part of the preview.
    /// </summary>
    private void ClosePreview_Click(object? sender, RoutedEventArgs e)
    {
        DisposePreviewBitmap();
        DPreviewImage.IsVisible = false;
        DPreviewText.IsVisible = false;
        DPreviewText.Text = string.Empty;
        DPreviewPanel.IsVisible = false;
    }
}
