/*
 * Drives the unlock, create and import screens of the main window and the browsing of an open
 * vault. Every open, create, import and save call runs through RunSession off the UI thread. The
 * password travels as its own byte array, which is zeroed afterwards. m_nLockGen is read before
 * each such call and compared afterwards, so a lock that happened during the await takes
 * precedence over the result. A successful open or create ends in ShowVault, which calls
 * RefreshGroups, then RefreshEntries and ShowEntry, while UpdateUiState recomputes which controls
 * are enabled from session state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Syvanix.SecureKey.App
{
    /// <summary>
    /// Ventana principal: abrir base .askey + clave, explorar grupos y entradas, copiar sin mostrar contraseña.
    /// </summary>
    public partial class MainWindow : Window
    {
        // --- Desbloqueo ------------------------------------------------------

        private async void BrowseKey_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same picker filter as BrowseNewKey_Click. A cancelled picker returns null
            // and leaves the current key path untouched.
            string? strPath = await PickFileAsync("Fichero de clave",
                "Ficheros de clave", new[] { "*.keyx", "*.key" });
            if (strPath != null) KeyBox.Text = strPath;
        }

        /// <summary>
        /// Shared by the unlock and import flows; the create form reports its errors through
        /// ShowCreateError instead.
        /// </summary>
        private void ShowError(string str)
        {
            ErrorText.Text = str;
            ErrorText.IsVisible = true;
        }

        // Apertura = E/S síncrona con derivación PBKDF2: TODO fuera del hilo
        // de UI (RunSession). La contraseña sigue viajando como bytes UTF-8
        // propios que se borran al acabar.
        private async void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding quotes are stripped, so a path pasted with quotes around it still
            // resolves. An empty KeyBox means no key file is used.
            string strPath = (PathBox.Text ?? string.Empty).Trim().Trim('"');
            string strKey = (KeyBox.Text ?? string.Empty).Trim().Trim('"');

            // Defensa UX: no llevan a la sesión rutas evidentemente inexistentes
            // (además evita un FileNotFoundException poco claro en la sesión).
            if (strPath.Length == 0) { ShowError("Indique la base de datos."); return; }
            // The check passes when the file itself exists, or when only its path + ".tmp" or path
            // + ".bak" companion does. A database whose main file is missing but which has such a
            // companion therefore still reaches TryOpen.
            if (!File.Exists(strPath) && !File.Exists(strPath + ".tmp")
                && !File.Exists(strPath + ".bak")) { ShowError("No existe ese fichero."); return; }
            // The key file is optional, but a path that was typed must exist.
            if (strKey.Length != 0 && !File.Exists(strKey)) { ShowError("No existe el fichero de clave."); return; }

            // The password is copied into its own byte array and the box is cleared at once. From
            // here on only bPassword carries it, and the finally block zeroes it whether the open
            // succeeds, fails or throws.
            byte[] bPassword = PwBox.GetUtf8();
            PwBox.Clear(); // ya en bytes aparte
            ErrorText.IsVisible = false;
            UnlockBtn.IsEnabled = false;
            UnlockBtn.Content = "Abriendo…";

            // The lock generation is captured before the await. If m_nLockGen differs afterwards,
            // the window was locked while the session was opening and the result must not be
            // shown.
            int nGen = m_nLockGen;
            string? strError = null;
            VaultOpenResult? r = null;
            try
            {
                // An exception leaves r null and fills strError. A failure that does not throw
                // comes back as a result with Opened false.
                r = await RunSession(() => m_session.TryOpen(strPath, bPassword, strKey));
            }
            catch (Exception ex) { strError = "No se pudo abrir: " + ex.Message; }
            finally
            {
                Array.Clear(bPassword, 0, bPassword.Length);
                UnlockBtn.IsEnabled = true;
                UnlockBtn.Content = "Desbloquear";
            }

            // A failed open always closes the session and builds its message from the result,
            // including recovery offers and notices.
            if (r != null && !r.Opened)
            {
                strError = OpenFailureText(r);
                await CloseSessionAsync(); // sesión siempre cerrada tras un fallo de apertura
            }
            else if (r != null && nGen != m_nLockGen)
            {
                // Lo bloquearon mientras se abría: no hay desbloqueo que rehacer.
                await CloseSessionAsync();
                return;
            }
            // Reached either through an exception (r null) or through a failed open; focus returns
            // to the password box for a retry.
            if (strError != null)
            {
                ShowError(strError);
                PwBox.Focus();
                return;
            }

            // The open result is passed on so that its notices can appear in the save banner.
            ShowVault(r);
        }

        /// <summary>
        /// Builds one line of text: a base message chosen by error type, one sentence per recovery
        /// offer, every notice, and a closing remark if there was any offer. Example: a wrong key
        /// with one offer for b.askey and no notices gives «Clave incorrecta. Recuperable:
        /// «b.askey» (its time as dd/MM/yyyy HH:mm) abre con esta clave. Esta pantalla todavía no
        /// aplica recuperaciones: no se ha tocado nada.»
        /// </summary>
        private static string OpenFailureText(VaultOpenResult r)
        {
            string str;
            // A missing error falls through to the generic message, with "?" in place of the text.
            if (r.Error is InvalidVaultKeyException) str = "Clave incorrecta.";
            else if (r.Error is FileNotFoundException) str = "No existe ese fichero.";
            else str = "No se pudo abrir: " + (r.Error?.Message ?? "?");
            foreach (VaultRecoveryOffer offer in r.Offers)
                str += " Recuperable: «" + Path.GetFileName(offer.RecoveryPath)
                    + "» (" + offer.RecoveryFileTime.ToString("dd/MM/yyyy HH:mm")
                    + ") abre con esta clave.";
            foreach (string strNotice in r.Notices) str += " " + strNotice;
            // Offers are only reported here; nothing is restored.
            if (r.Offers.Count != 0)
                str += " Esta pantalla todavía no aplica recuperaciones: no se ha tocado nada.";
            return str;
        }

        /// Punto único de entrada a la vista de bóveda. Muestra/oculta paneles
        /// por código. Devuelve false si la sesión ya no está abierta o se está
        /// guardando (no hay vista que montar sobre un cierre en vuelo).
        private bool ShowVault(VaultOpenResult? rOpen = null)
        {
            // Refuses to build the vault view over a closed session or while a save is in
            // progress; callers treat false as "not shown".
            if (!m_session.IsOpen || IsBusySaving) return false;

            // Resets the last-input time, so time since the last input starts counting when the
            // vault appears.
            m_dtLastInput = DateTime.UtcNow;
            DbName.Text = m_session.Name;
            DbProtection.Text = m_session.Protection;
            Title = m_session.Name + " - SYVANIX SecureKey";
            // ShowCreateView(false) also wipes the new-password boxes and makes UnlockView
            // visible, which the next line hides again.
            ShowCreateView(false);
            UnlockView.IsVisible = false;
            SaveBanner.IsVisible = false;
            UnsavedClosePanel.IsVisible = false;
            MemoryRecoveryBanner.IsVisible = false;
            VaultView.IsVisible = true;
            // RefreshGroups returns early unless VaultView is visible, so it must come after the
            // view is switched on.
            RefreshGroups();
            UpdateUiState();
            // The in-memory encrypted copy is offered only when it belongs to the same full path
            // as the database just opened. The suggested save path is a new file beside that
            // database.
            if (m_pbMemoryEmergency != null &&
                SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
            {
                MemoryRecoveryText.Text =
                    "Hay una copia cifrada en memoria de un bloqueo automático anterior que no pudo escribir en disco. " +
                    "Puede guardarla ahora como copia independiente.";
                MemoryRecoverySaveBox.Text = SuggestMemoryRecoveryPath(m_session.FilePath);
                MemoryRecoveryErrorText.IsVisible = false;
                MemoryRecoveryBanner.IsVisible = true;
            }
            // Un aviso pendiente del guardado previo se muestra en la pantalla
            // de bóveda con prioridad sobre los avisos de la apertura.
            if (!string.IsNullOrEmpty(m_strExtremeLockWarning))
            {
                // The pending warning is shown once and then cleared; in that case the open
                // notices are not shown.
                ShowSaveBanner(m_strExtremeLockWarning!, fError: true);
                m_strExtremeLockWarning = null;
            }
            else if (rOpen?.Notices.Count > 0)
            {
                // Empty notices are dropped, and so are notices equal to the read-only reason,
                // because UpdateUiState already shows that text in the read-only banner. If
                // nothing remains, the save banner stays hidden.
                List<string> filtered = new List<string>();
                for (int i = 0; i < rOpen.Notices.Count; i++)
                {
                    string notice = rOpen.Notices[i];
                    if (!string.IsNullOrEmpty(notice) && !string.Equals(notice, m_session.ReadOnlyReason, StringComparison.Ordinal))
                        filtered.Add(notice);
                }
                if (filtered.Count != 0) ShowSaveBanner(string.Join(" ", filtered));
            }
            return true;
        }

        /// <summary>
        /// Builds a sibling file name from the database name plus a UTC stamp. For Vault.askey in
        /// folder D it returns D/Vault.recuperada-yyyyMMdd-HHmmss.askey, with the current UTC time
        /// filled in. A null directory becomes an empty one, so only the file name is returned.
        /// </summary>
        private static string SuggestMemoryRecoveryPath(string strDbPath)
        {
            string strDir = Path.GetDirectoryName(strDbPath) ?? string.Empty;
            string strBase = Path.GetFileNameWithoutExtension(strDbPath);
            string strStamp = DateTime.UtcNow.ToString(
                "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            return Path.Combine(strDir,
                strBase + ".recuperada-" + strStamp + ".askey");
        }

        // --- Crear base nueva ------------------------------------------------

        private void ShowCreateView(bool bCreate)
        {
            // The new-password boxes are wiped when leaving the create form, so a half-typed
            // password does not stay behind in the hidden view.
            if (!bCreate)
            {
                NewPwBox.Clear();
                NewPwConfirmBox.Clear();
            }
            CreateErrorText.IsVisible = false;
            CreateView.IsVisible = bCreate;
            UnlockView.IsVisible = !bCreate;
            CreateBtn.IsDefault = bCreate;  // Enter crea solo en el visible
            UnlockBtn.IsDefault = !bCreate;
        }

        /// <summary>
        /// Opens the create form only when no vault is shown and no session is open.
        /// </summary>
        private async void ShowCreate_Click(object sender, RoutedEventArgs e)
        {
            // Solo se crea con la sesión cerrada. Si hay una operación de
            // sesión en vuelo, se espera a que termine antes de decidir.
            if (VaultView.IsVisible) return;
            // m_tSession is the pending session task. Its exception is ignored here because only
            // its completion matters before deciding.
            if (!m_tSession.IsCompleted)
            {
                try { await m_tSession; } catch (Exception) { }
                // Un await deja entrar otro evento: la bóveda puede haberse
                // montado mientras esperábamos.
                if (VaultView.IsVisible) return;
            }
            // Final check after any await: creation is refused while a session is open, even if
            // VaultView is hidden.
            if (m_session.IsOpen) return;
            // The unlock password is cleared before switching, so it does not linger behind the
            // create form.
            PwBox.Clear();
            ErrorText.IsVisible = false;
            ShowCreateView(true);
            NewPathBox.Focus();
        }

        private void CancelCreate_Click(object sender, RoutedEventArgs e)
        {
            ShowCreateView(false);
            PwBox.Focus();
        }

        // --- Importar KeePass .kdbx -------------------------------------------

        private async void ImportKdbx_Click(object sender, RoutedEventArgs e)
        {
            // Guards against an open session and against a second click during an import, while
            // the button is disabled.
            if (m_session.IsOpen || !ImportKdbxBtn.IsEnabled) return;
            ErrorText.IsVisible = false;
            string strKey = (KeyBox.Text ?? string.Empty).Trim().Trim('"');
            if (strKey.Length != 0 && !File.Exists(strKey)) { ShowError("No existe el fichero de clave."); return; }
            byte[] bPassword = PwBox.GetUtf8();
            // An import needs a password or a key file. The empty byte array is still zeroed
            // before returning.
            if (bPassword.Length == 0 && strKey.Length == 0)
            {
                ByteUtil.ZeroMemory(bPassword);
                ShowError("Escriba arriba la contraseña maestra (o seleccione un fichero de clave) de la bóveda .kdbx antes de pulsar Importar.");
                PwBox.Focus();
                return;
            }

            // From here every exit, including a cancelled picker, goes through the finally block,
            // which zeroes bPassword and restores both buttons.
            string? strSrc = null, strDst = null;
            try
            {
                strSrc = await PickFileAsync("Importar bóveda externa (.kdbx)", "Bóvedas .kdbx", new[] { "*.kdbx" });
                if (string.IsNullOrEmpty(strSrc)) return;
                // For a source named Home.kdbx, the save dialog suggests Home.askey.
                string strSuggested = Path.GetFileNameWithoutExtension(strSrc) + ".askey";
                strDst = await PickSaveFileAsync("Guardar bóveda soberana (.askey)", strSuggested,
                    "askey", "Bóvedas SYVANIX SecureKey", new[] { "*.askey" });
                if (string.IsNullOrEmpty(strDst)) return;

                ImportKdbxBtn.IsEnabled = false;
                UnlockBtn.IsEnabled = false;
                ImportKdbxBtn.Content = "Importando…";
                // Captured so that a lock during the import or the open below prevents the vault
                // from being shown.
                int nGen = m_nLockGen;
                // The same password and key file read the .kdbx and then open the new .askey, so
                // bPassword must stay intact until the TryOpen below.
                VaultSaveResult r = await RunSession(() =>
                    VaultSession.ImportKdbxFile(strSrc, bPassword, strKey, strDst, 600000u));
                // On failure the password box keeps its text, so the user can correct the source
                // and retry.
                if (r.Outcome != VaultSaveOutcome.Guardado)
                {
                    ShowError("No se pudo importar: " + r.Message);
                    return;
                }
                // The password box is cleared only after a successful import. PathBox receives the
                // new file, so Desbloquear can open it later.
                PwBox.Clear();
                PathBox.Text = strDst;
                VaultOpenResult rOpen = await RunSession(() => m_session.TryOpen(strDst, bPassword, strKey));
                // If the open fails or a lock happened meanwhile, the session is closed and the
                // user is told the file exists and can be unlocked by hand.
                if (rOpen != null && rOpen.Opened && nGen == m_nLockGen)
                {
                    ShowVault(rOpen);
                    ShowSaveBanner("Bóveda importada en formato soberano .askey: " + Path.GetFileName(strDst));
                }
                else
                {
                    await CloseSessionAsync();
                    ShowError("Bóveda migrada a «" + Path.GetFileName(strDst) + "». Pulse Desbloquear para abrirla.");
                }
            }
            catch (Exception ex) { ShowError("Error al importar: " + ex.Message); }
            finally
            {
                ByteUtil.ZeroMemory(bPassword);
                ImportKdbxBtn.IsEnabled = true;
                UnlockBtn.IsEnabled = true;
                ImportKdbxBtn.Content = "Importar bóveda externa (.kdbx)…";
            }
        }

        /// <summary>
        /// Once a path is chosen, focus moves straight to the new password.
        /// </summary>
        private async void BrowseNewDb_Click(object sender, RoutedEventArgs e)
        {
            string? strPath = await PickSaveFileAsync("Crear bóveda nueva",
                "Boveda.askey", "askey", "Bóvedas SYVANIX SecureKey", new[] { "*.askey" });
            if (strPath != null)
            {
                NewPathBox.Text = strPath;
                NewPwBox.Focus();
            }
        }

        private async void BrowseNewKey_Click(object sender, RoutedEventArgs e)
        {
            string? strPath = await PickFileAsync("Fichero de clave",
                "Ficheros de clave", new[] { "*.keyx", "*.key" });
            if (strPath != null) NewKeyBox.Text = strPath;
        }

        private void ShowCreateError(string str)
        {
            CreateErrorText.Text = str;
            CreateErrorText.IsVisible = true;
        }

        // Creación = PBKDF2 + escritura atómica + apertura del nuevo fichero:
        // mismo criterio que Unlock_Click (fuera del hilo de UI, contraseña en
        // bytes propios que se borran siempre).
        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            if (m_session.IsOpen || !CreateBtn.IsEnabled) return;
            string strPath = (NewPathBox.Text ?? string.Empty).Trim().Trim('"');
            string strKey = (NewKeyBox.Text ?? string.Empty).Trim().Trim('"');
            CreateErrorText.IsVisible = false;

            // Both entries are read into byte arrays and compared with FixedTimeEquals, whose
            // running time does not depend on where the bytes first differ. The confirmation copy
            // is cleared right after the comparison.
            byte[] bPassword = NewPwBox.GetUtf8();
            byte[] bConfirm = NewPwConfirmBox.GetUtf8();
            bool fMatch;
            try { fMatch = CryptographicOperations.FixedTimeEquals(bPassword, bConfirm); }
            finally { Array.Clear(bConfirm, 0, bConfirm.Length); }
            // Both boxes are cleared before validation, so any error below requires the password
            // to be typed again.
            NewPwBox.Clear();
            NewPwConfirmBox.Clear();

            string? strError = null;
            // Checks run in this order and only the first failure is reported: mismatch, no
            // password and no key file, empty path, existing file or folder (never overwritten),
            // missing key file.
            if (!fMatch) strError = "Las contraseñas no coinciden; escríbalas de nuevo.";
            else if (bPassword.Length == 0 && strKey.Length == 0)
                strError = "Escriba una contraseña maestra o elija un fichero de clave.";
            else if (strPath.Length == 0) strError = "Indique dónde guardar la base nueva.";
            else if (File.Exists(strPath) || Directory.Exists(strPath))
                strError = "Ya existe un fichero con ese nombre y no se sobrescribe; elija otro nombre.";
            else if (strKey.Length != 0 && !File.Exists(strKey)) strError = "No existe el fichero de clave.";

            // The error path zeroes the password itself, because the finally block below is not
            // reached.
            if (strError != null)
            {
                Array.Clear(bPassword, 0, bPassword.Length);
                ShowCreateError(strError);
                NewPwBox.Focus();
                return;
            }

            CreateBtn.IsEnabled = false;
            CreateBtn.Content = "Creando…";
            // Compared after the await to detect a lock during creation.
            int nGen = m_nLockGen;
            VaultSaveResult? r = null;
            try
            {
                // Create writes the new file and opens it in m_session, which is why ShowVault
                // below is called without an open result.
                r = await RunSession(() => m_session.Create(strPath, bPassword, strKey));
            }
            catch (Exception ex) { strError = "No se ha creado la base: " + ex.Message; }
            finally
            {
                Array.Clear(bPassword, 0, bPassword.Length);
                CreateBtn.IsEnabled = true;
                CreateBtn.Content = "Crear base";
            }
            // A failure that does not throw comes back as an outcome other than Guardado, and its
            // message is shown.
            if (strError == null && r.Outcome != VaultSaveOutcome.Guardado) strError = r.Message;
            if (strError != null)
            {
                ShowCreateError(strError);
                NewPwBox.Focus();
                return;
            }

            // The full path and the key file go into the unlock form, so after a later lock the
            // same database can be unlocked without browsing; the create fields are emptied.
            string strCreated = Path.GetFullPath(strPath);
            PathBox.Text = strCreated;
            KeyBox.Text = strKey;
            NewPathBox.Text = string.Empty;
            NewKeyBox.Text = string.Empty;
            // Evaluation order matters: ShowVault runs only if no lock happened and the session is
            // still open. A false result from it also closes the session and returns to the unlock
            // view.
            if (nGen != m_nLockGen || !m_session.IsOpen || !ShowVault())
            {
                await CloseSessionAsync();
                ShowCreateView(false);
                ShowError("Se ha creado la base «" + Path.GetFileName(strCreated) +
                          "», pero se ha bloqueado antes de mostrarla; desbloquéela para usarla.");
                PwBox.Focus();
                return;
            }
            // Reached only when the vault is on screen; the create result's message goes to the
            // status line.
            StatusText.Text = r.Message;
        }

        /// <summary>
        /// Flattens m_session.GetGroups into labelled choices, indented two spaces per depth level.
        /// A group at depth 2 gets four leading spaces, and a depth-0 group named X is labelled
        /// «Raíz (X)». Groups without a Uuid are left out.
        /// </summary>
        private List<GroupChoice> BuildGroupChoices()
        {
            List<GroupChoice> l = new List<GroupChoice>();
            // Sesión cerrada/en vuelo de cierre: lista vacía, sin tocar el handle.
            if (!m_session.IsOpen || IsBusySaving) return l;
            foreach (VaultGroup g in m_session.GetGroups())
            {
                if (string.IsNullOrEmpty(g.Uuid)) continue;
                string prefix = new string(' ', g.Depth * 2); // 2 espacios por nivel de profundidad
                l.Add(new GroupChoice
                {
                    Group = g,
                    Label = prefix + (g.Depth == 0 ? "Raíz (" + g.Name + ")" : g.Name),
                });
            }
            return l;
        }

        /// <summary>
        /// Selects the row whose group Uuid matches. When the Uuid is null, empty or no longer
        /// present, the first row (the root) is selected instead. An empty or missing list selects
        /// nothing.
        /// </summary>
        private void SelectGroupByUuid(string? strUuid)
        {
            List<GroupRow>? l = GroupList.ItemsSource as List<GroupRow>;
            if (l == null || l.Count == 0) return;
            if (!string.IsNullOrEmpty(strUuid))
            {
                foreach (GroupRow gr in l)
                {
                    if (gr.Group.Uuid == strUuid)
                    {
                        GroupList.SelectedItem = gr;
                        return;
                    }
                }
            }
            GroupList.SelectedIndex = 0; // raíz
        }

        /// <summary>
        /// Rebuilds the group list and restores the selection, keeping the current group when no
        /// Uuid is given. m_bRefreshingUi makes Group_SelectionChanged ignore selection changes
        /// caused by replacing ItemsSource, and it is reset in finally even if this throws. The
        /// entry list is then refreshed once, explicitly.
        /// </summary>
        private void RefreshGroups(string? strSelectUuid = null, string? strSelectEntryUuid = null)
        {
            if (!m_session.IsOpen || !VaultView.IsVisible || IsBusySaving) return;
            if (strSelectUuid == null && GroupList.SelectedItem is GroupRow selGr) strSelectUuid = selGr.Group.Uuid;
            m_bRefreshingUi = true;
            try
            {
                List<GroupRow> l = new List<GroupRow>();
                foreach (VaultGroup g in m_session.GetGroups()) l.Add(new GroupRow { Group = g });
                GroupList.ItemsSource = l;
                SelectGroupByUuid(strSelectUuid);
            }
            finally { m_bRefreshingUi = false; }
            RefreshEntries(strSelectEntryUuid);
        }

        /// <summary>
        /// Lists the selected group's entries, filtered by the trimmed search text and ordered by
        /// the chosen sort. It then reselects the requested entry, or the current one when none is
        /// given. If that entry is no longer listed, the selection and the detail pane are cleared.
        /// </summary>
        private void RefreshEntries(string? strSelectEntryUuid = null)
        {
            if (!m_session.IsOpen || !VaultView.IsVisible || IsBusySaving) return;
            // Conserva la entrada seleccionada si sigue en la lista.
            if (strSelectEntryUuid == null && m_entry != null) strSelectEntryUuid = m_entry.Uuid;
            GroupRow? gr = GroupList.SelectedItem as GroupRow;
            List<VaultEntry> l = m_session.GetEntries(gr?.Group, (SearchBox.Text ?? string.Empty).Trim(), GetSelectedSortMode());
            EntryList.ItemsSource = l;
            // An empty result, including one from a search with no matches, shows the empty-list
            // text.
            EmptyText.IsVisible = l.Count == 0;
            VaultEntry? sel = null;
            if (!string.IsNullOrEmpty(strSelectEntryUuid))
            {
                foreach (VaultEntry ve in l)
                    if (ve.Uuid == strSelectEntryUuid) { sel = ve; break; }
            }
            if (sel != null)
            {
                EntryList.SelectedItem = sel;
                ShowEntry(sel);
            }
            else
            {
                EntryList.SelectedItem = null;
                ShowEntry(null);
            }
        }

        /// <summary>
        /// Every call, even for the same entry, masks the password again and closes the edit and
        /// move panels. Switching entries therefore never carries over a revealed password or a
        /// half-open form. The real password is read only in Reveal_Click.
        /// </summary>
        private void ShowEntry(VaultEntry? ve)
        {
            m_entry = ve;
            m_bRevealed = false;
            RevealBtn.Content = UiStrings.Get("detail.reveal", m_lang);
            CloseEntryEditForm();
            MoveEntryPanel.IsVisible = false;
            bool fHas = ve != null;
            DetailView.IsVisible = fHas;
            NoEntryText.IsVisible = !fHas;
            DTitle.Text = fHas ? ve!.Title : string.Empty;
            DPath.Text = fHas ? ve!.GroupPath : string.Empty;
            DUser.Text = fHas ? ve!.UserName : string.Empty;
            DPassword.Text = fHas ? Mask : string.Empty;
            DUrl.Text = fHas ? ve!.Url : string.Empty;
            DNotes.Text = fHas ? ve!.Notes : string.Empty;
            RenderRichDetail(ve);
            UpdateUiState();
        }

        /// <summary>
        /// fOpen needs an open session and a visible vault view; fWrite also needs the session to
        /// be neither read-only nor saving. Browsing and cancel controls follow fOpen &amp;&amp;
        /// !fBusy, while anything that changes the vault follows fWrite, plus a selected entry
        /// where one is needed.
        /// </summary>
        private void UpdateUiState()
        {
            bool fOpen = m_session.IsOpen && VaultView.IsVisible;
            bool fBusy = IsBusySaving;
            // Solo lectura: se congela todo lo que escribe y se muestran el
            // banner y «Tomar control».
            bool fRo = m_session.IsReadOnly;
            bool fWrite = fOpen && !fRo && !fBusy;

            GroupRow? selGr = GroupList.SelectedItem as GroupRow;
            // Any group with a Uuid can be edited. A top-level group (depth 0) cannot be moved or
            // deleted.
            bool fGroupIsEditable = selGr != null && selGr.Group != null && !string.IsNullOrEmpty(selGr.Group.Uuid);
            bool fGroupIsTop = selGr != null && selGr.Group != null && selGr.Group.Depth == 0 && !string.IsNullOrEmpty(selGr.Group.Uuid);

            UnsavedBadge.IsVisible = fOpen && m_session.IsModified;
            ReadOnlyBanner.IsVisible = fOpen && fRo;
            ReadOnlyBannerText.Text = fRo ? (m_session.ReadOnlyReason ?? string.Empty) : string.Empty;
            TakeControlBtn.IsVisible = fOpen && fRo && m_session.CanTakeControl;
            TakeControlBtn.IsEnabled = fOpen && !fBusy && m_session.CanTakeControl;
            TakeControlConfirmBtn.IsEnabled = fOpen && !fBusy && m_session.CanTakeControl;
            TakeControlCancelBtn.IsEnabled = fOpen && !fBusy;
            // The confirmation panel closes whenever taking control is no longer possible.
            if (!fOpen || !fRo || !m_session.CanTakeControl)
                TakeControlConfirmPanel.IsVisible = false;
            // While a save runs, the banner is forced to the saving text. It is not hidden here
            // afterwards; SaveVaultAsync replaces it with the result.
            if (fBusy)
            {
                SaveBannerText.Text = "Guardando base de datos…";
                SaveBanner.IsVisible = true;
            }
            GroupList.IsEnabled = fOpen && !fBusy;
            EntryList.IsEnabled = fOpen && !fBusy;
            SearchBox.IsEnabled = fOpen && !fBusy;
            SortCombo.IsEnabled = fOpen && !fBusy;
            TrashBtn.IsEnabled = fOpen && !fBusy; // consulta siempre disponible (solo lectura)
            SaveVaultBtn.IsEnabled = fWrite;
            ChangeKeyBtn.IsEnabled = fWrite;
            HygieneBtn.IsEnabled = fOpen && !fBusy; // la consulta funciona en sólo lectura; el cambio interno queda bloqueado
            ImportAinCertBundleBtn.IsEnabled = fWrite;
            // Con la sesión cerrada el panel de higiene se oculta.
            if (!fOpen && HygienePanel != null) HygienePanel.IsVisible = false;
            AddAttachmentBtn.IsEnabled = fWrite && m_entry != null;
            ConfirmChangeKeyBtn.IsEnabled = fWrite;
            CancelChangeKeyBtn.IsEnabled = fOpen && !fBusy;
            PurgeConfirmBtn.IsEnabled = fWrite;
            PurgeSkipBtn.IsEnabled = fOpen && !fBusy; // "Cancelar" de ese panel
            NewGroupBtn.IsEnabled = fWrite;
            EditGroupBtn.IsEnabled = fWrite && fGroupIsEditable;
            MoveGroupBtn.IsEnabled = fWrite && fGroupIsEditable && !fGroupIsTop;
            DeleteGroupBtn.IsEnabled = fWrite && fGroupIsEditable && !fGroupIsTop;
            SaveGroupBtn.IsEnabled = fWrite;
            NewEntryBtn.IsEnabled = fWrite;
            EditEntryBtn.IsEnabled = fWrite && m_entry != null;
            EditEntryInlineBtn.IsEnabled = fWrite && m_entry != null;
            MoveEntryBtn.IsEnabled = fWrite && m_entry != null;
            DeleteEntryBtn.IsEnabled = fWrite && m_entry != null;
            ConfirmMoveEntryBtn.IsEnabled = fWrite && m_entry != null;
            SaveEntryFormBtn.IsEnabled = fWrite;
            ExtCopyPathBox.IsEnabled = fWrite;
            ExtCopyBrowseBtn.IsEnabled = fWrite;
            ExtSaveCopyBtn.IsEnabled = fWrite;
            ExtOverwritePromptBtn.IsEnabled = fWrite;
            ExtOverwriteConfirmBtn.IsEnabled = fWrite;
            ExtOverwriteAbortBtn.IsEnabled = fOpen && !fBusy;
            ExtCancelBtn.IsEnabled = fOpen && !fBusy;
            UnsavedSaveBtn.IsEnabled = fWrite;
            UnsavedDiscardBtn.IsEnabled = fOpen && !fBusy; // cerrar sin guardar: no depende de solo lectura
            UnsavedCancelBtn.IsEnabled = fOpen && !fBusy;
            MemoryRecoverySaveBox.IsEnabled = fOpen && !fBusy;
            MemoryRecoveryBrowseBtn.IsEnabled = fOpen && !fBusy;
            MemoryRecoverySaveBtn.IsEnabled = fOpen && !fBusy;
            MemoryRecoveryDiscardBtn.IsEnabled = fOpen && !fBusy;
        }

        /// <summary>
        /// A null or empty message hides the banner. The colour comes from the Warn resource for
        /// errors and Muted otherwise; if the resource is missing or is not a brush, the previous
        /// colour stays.
        /// </summary>
        private void ShowSaveBanner(string strMessage, bool fError = false)
        {
            SaveBannerText.Text = strMessage ?? string.Empty;
            if (this.TryFindResource(fError ? "Warn" : "Muted", out object? res) && res is IBrush b)
                SaveBannerText.Foreground = b;
            SaveBanner.IsVisible = !string.IsNullOrEmpty(strMessage);
        }

        /// <summary>
        /// Clearing m_entry first stops RefreshEntries from keeping the previous entry, so a new
        /// group starts with no entry selected.
        /// </summary>
        private void Group_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (m_bRefreshingUi || IsBusySaving) return;
            m_entry = null;
            RefreshEntries();
            UpdateUiState();
        }

        /// <summary>
        /// Same as for a group change: each keystroke in the search box clears the selected entry
        /// and relists.
        /// </summary>
        private void Search_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (m_bRefreshingUi || IsBusySaving) return;
            m_entry = null;
            RefreshEntries();
        }

        private void Entry_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (m_bRefreshingUi || IsBusySaving) return;
            ShowEntry(EntryList.SelectedItem as VaultEntry);
        }

        /// <summary>
        /// Toggles between Mask and the entry's password, which is read through ReadPassword only
        /// when it is being revealed.
        /// </summary>
        private void Reveal_Click(object? sender, RoutedEventArgs e)
        {
            if (m_entry == null) return;
            m_bRevealed = !m_bRevealed;
            DPassword.Text = m_bRevealed ? m_entry.ReadPassword() : Mask;
            RevealBtn.Content = UiStrings.Get(m_bRevealed ? "detail.hide" : "detail.reveal", m_lang);
        }

        private void SaveVault_Click(object? sender, RoutedEventArgs e)
        {
            // Guardar = I/O de disco con limpieza: fuera del hilo de UI
            // (RunSession).
            SaveVault();
        }

        /// <summary>
        /// An async void wrapper lets the click handler start the save without waiting.
        /// SaveVaultAsync returns a Task for callers that must await it.
        /// </summary>
        private async void SaveVault()
        {
            await SaveVaultAsync();
        }

        private async Task SaveVaultAsync()
        {
            // Nothing is saved when the window is closed, the session is closed or the vault is
            // not on screen. A read-only session gets an error banner instead of a save attempt.
            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible) return;
            if (m_session.IsReadOnly)
            {
                ShowSaveBanner(m_session.ReadOnlyReason ?? ReadOnlySaveMessage(), fError: true);
                return;
            }
            // m_nSavesInFlight is raised before UpdateUiState and lowered in finally even if Save
            // throws, so the counter returns to its previous value on every path.
            m_nSavesInFlight++;
            UpdateUiState();

            VaultSaveResult? r = null;
            Exception? exErr = null;
            try
            {
                r = await RunSession(() => m_session.Save(null));
            }
            catch (Exception ex) { exErr = ex; }
            finally { m_nSavesInFlight--; }

            // The window may have been closed or locked during the await; in that case no banner
            // is shown.
            if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible) return; // bloqueada entretanto
            UpdateUiState();
            if (exErr != null)
                ShowSaveBanner("No se pudo guardar: " + exErr.Message, fError: true);
            else if (r != null)
            {
                // An external change shows both the external-change banner and an error banner
                // with the same message.
                if (r.Outcome == VaultSaveOutcome.CambioExterno)
                {
                    ShowExternalChangeBanner(r.Message);
                    ShowSaveBanner(r.Message, fError: true);
                }
                else
                {
                    // After a successful save of the database that owns the in-memory emergency
                    // copy, that copy is discarded and its banner hidden. Any outcome other than
                    // Guardado is shown in the warning colour.
                    if (r.Outcome == VaultSaveOutcome.Guardado)
                    {
                        HideExternalChangeBanner();
                        if (SameFullPath(m_strMemoryEmergencyDbPath, m_session.FilePath))
                        {
                            ClearMemoryEmergencyBuffer();
                            MemoryRecoveryBanner.IsVisible = false;
                        }
                    }
                    ShowSaveBanner(r.Message, r.Outcome != VaultSaveOutcome.Guardado);
                }
            }
        }
    }
}
