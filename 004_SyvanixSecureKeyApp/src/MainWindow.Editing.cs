/*
 * Handles the vault window's editing actions: resolving a vault file that changed on disk (save a
 * copy, overwrite, cancel, take control), the unsaved-changes prompt before closing or locking,
 * saving an out-of-memory emergency buffer, the group and entry edit panels, and copying secrets
 * to the clipboard with a timed clear. The save handlers share one pattern. They bail out when
 * IsBusySaving is true, increment m_nSavesInFlight, call UpdateUiState, await RunSession, and
 * decrement the counter in a finally block. After each await they re-check m_bClosed,
 * m_session.IsOpen and VaultView visibility before touching the UI. Secret byte and char buffers
 * are zeroed in finally blocks once used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;

namespace Syvanix.SecureKey.App
{
	public partial class MainWindow : Window
	{
		#region External change

		/// <summary>
		/// Sugiere una ruta junto a la del fichero actual añadiendo "-copia-" y la fecha antes de la extensión.
		/// Si la ruta tiene otra extensión se conserva; si no = .askey.
		/// </summary>
		static string SuggestCopyPath(string strBasePath)
		{
			// A null or empty base path yields an empty suggestion, so the copy box stays blank
			// instead of pointing at a path built from nothing.
			if (string.IsNullOrEmpty(strBasePath))
				return string.Empty;
			string strDir = Path.GetDirectoryName(strBasePath) ?? string.Empty;
			string strName = Path.GetFileNameWithoutExtension(strBasePath);
			string strExt = Path.GetExtension(strBasePath);
			// The stamp is UTC in yyyyMMdd-HHmmss with invariant culture, so its digits do not
			// depend on the user's locale. For example "D:\v\datos" (no extension) becomes
			// "D:\v\datos-copia-<stamp>.askey", and "D:\v\datos.kdb" keeps ".kdb".
			if (string.IsNullOrEmpty(strExt)) strExt = ".askey";
			string strStamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
			string strSuggest = Path.Combine(strDir, strName + "-copia-" + strStamp) + strExt;
			// Si ya existe (improbable pero posible), añadimos un sufijo numérico.
			int i = 2;
			// On a collision the counter starts at 2, giving "datos-copia-<stamp>-2.askey", then
			// "-3", and so on until a name is not taken.
			while (File.Exists(strSuggest))
			{
				strSuggest = Path.Combine(strDir, strName + "-copia-" + strStamp + "-" + i.ToString(CultureInfo.InvariantCulture)) + strExt;
				i++;
			}
			return strSuggest;
		}

		void ShowExternalChangeBanner(string strMessage)
		{
			// The confirm panel and error text are reset each time, so state from an earlier
			// conflict is not carried into this one; the copy path is recomputed from the
			// session's current file path.
			ExternalChangeText.Text = strMessage ?? string.Empty;
			ExtCopyPathBox.Text = SuggestCopyPath(m_session.FilePath);
			ExtOverwriteConfirmPanel.IsVisible = false;
			ExtErrorText.IsVisible = false;
			ExternalChangeBanner.IsVisible = true;
		}

		void HideExternalChangeBanner()
		{
			// The error text is also emptied, so the next display of the banner starts without a
			// stale message.
			ExternalChangeBanner.IsVisible = false;
			ExtOverwriteConfirmPanel.IsVisible = false;
			ExtErrorText.IsVisible = false;
			ExtErrorText.Text = string.Empty;
		}

		async void ExtCopyBrowse_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// The picker starts from the file name currently in the box, falling back to
			// "copia.askey" when the box is empty or ends in a separator. A null result (dialog
			// cancelled) leaves the box unchanged.
			string strCurrent = (ExtCopyPathBox.Text ?? string.Empty).Trim();
			string strStartName = Path.GetFileName(strCurrent);
			if (string.IsNullOrEmpty(strStartName)) strStartName = "copia.askey";
			string strFn = await PickSaveFileAsync(
				"Guardar copia de la bóveda",
				strStartName,
				"askey",
				"Bóvedas SYVANIX SecureKey",
				new[] { "*.askey" },
				true);
			if (strFn != null)
				ExtCopyPathBox.Text = strFn;
		}

		async void MemoryRecoveryBrowse_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// Same pattern as the copy browse handler, with "recuperacion.askey" as the fallback
			// start name.
			string strCurrent = (MemoryRecoverySaveBox.Text ?? string.Empty).Trim();
			string strStartName = Path.GetFileName(strCurrent);
			if (string.IsNullOrEmpty(strStartName))
				strStartName = "recuperacion.askey";
			string strFn = await PickSaveFileAsync(
				"Guardar recuperación en disco",
				strStartName,
				"askey",
				"Bóvedas SYVANIX SecureKey",
				new[] { "*.askey" },
				true);
			if (strFn != null)
				MemoryRecoverySaveBox.Text = strFn;
		}

		async void ExtSaveCopy_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving) return;
			if (m_bClosed || !m_session.IsOpen) return;
			// Whitespace is trimmed first and then surrounding double quotes, so a path pasted
			// with quotes still works.
			string strPath = (ExtCopyPathBox.Text ?? string.Empty).Trim().Trim('"');
			if (strPath.Length == 0)
			{
				ExtErrorText.Text = "Indique una ruta para guardar la copia.";
				ExtErrorText.IsVisible = true;
				return;
			}
			ExtErrorText.IsVisible = false;
			// The counter is raised before UpdateUiState so the UI shows the busy state during the
			// await; the finally block lowers it even if the session call throws.
			m_nSavesInFlight++;
			UpdateUiState();
			VaultSaveResult res = null;
			Exception exErr = null;
			try
			{
				// The exception is captured rather than left to escape, because an exception
				// leaving an async void handler would be raised on the UI synchronization context.
				res = await RunSession(() => m_session.SaveCopy(strPath));
			}
			catch (Exception ex)
			{
				exErr = ex;
			}
			finally
			{
				m_nSavesInFlight--;
			}
			// During the await the window may have closed, the vault may have locked or the view
			// may have changed; in those cases no UI is updated at all.
			if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
				return;
			UpdateUiState();
			if (exErr != null)
			{
				ExtErrorText.Text = "No se pudo guardar la copia: " + exErr.Message;
				ExtErrorText.IsVisible = true;
			}
			else if (res != null)
			{
				// Only a Guardado outcome hides the banner. Any other outcome keeps it open with
				// the session's message, so the user can pick another path or option.
				if (res.Outcome == VaultSaveOutcome.Guardado)
				{
					HideExternalChangeBanner();
					ShowSaveBanner(
						"Copia guardada en «" + Path.GetFileName(strPath) + "»; la base original sigue con cambios sin guardar.",
						false);
				}
				else
				{
					ExtErrorText.Text = res.Message;
					ExtErrorText.IsVisible = true;
				}
			}
		}

		void ExtOverwritePrompt_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving) return;
			ExtErrorText.IsVisible = false;
			// Overwriting takes two steps: this button only toggles the confirmation panel, and
			// ExtOverwriteConfirm_Click performs the overwrite.
			ExtOverwriteConfirmPanel.IsVisible = !ExtOverwriteConfirmPanel.IsVisible;
		}

		void ExtOverwriteAbort_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			ExtOverwriteConfirmPanel.IsVisible = false;
			ExtErrorText.IsVisible = false;
		}

		async void ExtOverwriteConfirm_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving) return;
			if (m_bClosed || !m_session.IsOpen) return;
			ExtErrorText.IsVisible = false;
			m_nSavesInFlight++;
			UpdateUiState();
			VaultSaveResult res = null;
			Exception exErr = null;
			try
			{
				res = await RunSession(() => m_session.SaveOverwrite(null));
			}
			catch (Exception ex)
			{
				exErr = ex;
			}
			finally
			{
				m_nSavesInFlight--;
			}
			if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
				return;
			UpdateUiState();
			if (exErr != null)
			{
				ExtErrorText.Text = "No se pudo sobrescribir la base: " + exErr.Message;
				ExtErrorText.IsVisible = true;
			}
			else if (res != null)
			{
				if (res.Outcome == VaultSaveOutcome.Guardado)
				{
					HideExternalChangeBanner();
					string strMsg = "Base sobrescrita y guardada.";
					// A non-empty AsidePath means the external version of the file was kept under
					// another name, and the banner names that file.
					if (!string.IsNullOrEmpty(res.AsidePath))
					{
						strMsg = "Base sobrescrita y guardada (fichero externo apartado como «" +
							Path.GetFileName(res.AsidePath) + "»).";
					}
					ShowSaveBanner(strMsg, false);
				}
				else if (res.Outcome == VaultSaveOutcome.CambioExterno)
				{
					// If the file changed again during the attempt, the banner is refreshed with
					// the new message and a fresh copy-path suggestion, and the save banner shows
					// the same message as an error.
					ShowExternalChangeBanner(res.Message);
					ShowSaveBanner(res.Message, true);
				}
				else
				{
					ExtErrorText.Text = res.Message;
					ExtErrorText.IsVisible = true;
				}
			}
		}

		void ExtCancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// Cancelling only hides the banner; nothing is written and the in-memory changes stay
			// pending.
			HideExternalChangeBanner();
			ShowSaveBanner("Guardado cancelado; los cambios siguen en memoria sin guardar.", false);
		}

		string ReadOnlySaveMessage()
		{
			return "La base está abierta en solo lectura; no se puede guardar.";
		}

		void TakeControl_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving || !m_session.CanTakeControl)
				return;
			// Only toggles the confirmation panel, and only when the session reports it can take
			// control.
			TakeControlConfirmPanel.IsVisible = !TakeControlConfirmPanel.IsVisible;
		}

		void TakeControlCancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			TakeControlConfirmPanel.IsVisible = false;
		}

		async void TakeControlConfirm_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving) return;
			if (m_bClosed || !m_session.IsOpen || !m_session.CanTakeControl)
				return;
			// The confirmation panel is hidden before the await, so its confirm button cannot be
			// clicked again while the call runs.
			TakeControlConfirmPanel.IsVisible = false;
			VaultTakeControlResult res = null;
			Exception exErr = null;
			try
			{
				res = await RunSession(() => m_session.TakeControl());
			}
			catch (Exception ex)
			{
				exErr = ex;
			}
			if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
				return;
			UpdateUiState();
			// A captured exception is shown as an error; otherwise the result's message is shown,
			// flagged as an error when Succeeded is false.
			if (exErr != null)
				ShowSaveBanner("No se pudo tomar el control: " + exErr.Message, true);
			else if (res != null)
				ShowSaveBanner(res.Message, !res.Succeeded);
		}

		#endregion

		#region Unsaved-changes close prompt

		void UnsavedCancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// Clearing the pending action ensures a later save does not resume a close or lock the
			// user backed out of.
			m_pendingLeave = PendingLeaveAction.None;
			UnsavedClosePanel.IsVisible = false;
		}

		async void UnsavedDiscard_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving) return;
			// The action is read and reset before anything runs, so it executes at most once. Any
			// value other than Close, None included, leads to locking.
			var act = m_pendingLeave;
			m_pendingLeave = PendingLeaveAction.None;
			UnsavedClosePanel.IsVisible = false;
			if (act == PendingLeaveAction.Close)
				ForceClose();
			else
				await LockVaultCore(null);
		}

		async void UnsavedSave_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving) return;
			if (m_bClosed || !m_session.IsOpen) return;
			var act = m_pendingLeave;
			m_pendingLeave = PendingLeaveAction.None;
			UnsavedClosePanel.IsVisible = false;
			// The pending action is already cleared here, so if the draft cannot be committed the
			// user has to start the close or lock again.
			if (!TryCommitPendingDraftForLeave(false)) return;
			await SaveVaultAsync();
			if (m_bClosed || !m_session.IsOpen) return;
			// Si el guardado falló (archivo externo cambió, etc.) no continuamos la
			// acción original: el usuario debe verlo y arreglar antes.
			if (m_session.IsModified) return;
			// Unlike discard, only Close and Lock continue here; a None action just stays after
			// the save.
			if (act == PendingLeaveAction.Close)
				ForceClose();
			else if (act == PendingLeaveAction.Lock)
				await LockVaultCore(null);
		}

		#endregion

		#region Memory recovery (out-of-memory path.)

		void MemoryRecoveryDiscard_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// Discarding drops the emergency buffer and hides the banner; nothing is written to
			// disk.
			ClearMemoryEmergencyBuffer();
			MemoryRecoveryErrorText.IsVisible = false;
			MemoryRecoveryBanner.IsVisible = false;
		}

		async void MemoryRecoverySave_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving || m_bClosed || !m_session.IsOpen || m_pbMemoryEmergency == null) return;
			string strTarget = (MemoryRecoverySaveBox.Text ?? string.Empty).Trim();
			MemoryRecoveryErrorText.IsVisible = false;
			if (strTarget.Length == 0)
			{
				MemoryRecoveryErrorText.Text = "Indique dónde guardar la copia recuperada.";
				MemoryRecoveryErrorText.IsVisible = true;
				return;
			}
			// The lambda uses this local reference, so the save works on the buffer present at
			// click time even if the field changes during the await.
			byte[] pbCopy = m_pbMemoryEmergency;
			m_nSavesInFlight++;
			UpdateUiState();
			VaultSaveResult res = null;
			Exception exErr = null;
			try
			{
				res = await RunSession(() => m_session.SaveMemoryEmergencyCopy(pbCopy, strTarget));
			}
			catch (Exception ex)
			{
				exErr = ex;
			}
			finally
			{
				m_nSavesInFlight--;
			}
			if (m_bClosed || !m_session.IsOpen || !VaultView.IsVisible)
				return;
			UpdateUiState();
			if (exErr != null)
			{
				MemoryRecoveryErrorText.Text = "No se pudo guardar la copia: " + exErr.Message;
				MemoryRecoveryErrorText.IsVisible = true;
			}
			else if (res != null && res.Outcome == VaultSaveOutcome.Guardado)
			{
				ClearMemoryEmergencyBuffer();
				MemoryRecoveryBanner.IsVisible = false;
				ShowSaveBanner(res.Message, false);
			}
			else if (res != null)
			{
				MemoryRecoveryErrorText.Text = res.Message;
				MemoryRecoveryErrorText.IsVisible = true;
			}
		}

		#endregion

		#region Group editing

		/// <summary>
		/// Abre el panel de edición de grupo en el modo indicado; el campo de
		/// nombre y el combo de destino se muestran y rellenan según el modo.
		/// </summary>
		void OpenGroupPanel(GroupPanelMode mode, VaultGroup vgTarget)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			if (m_session.IsReadOnly)
			{
				ShowSaveBanner(m_session.ReadOnlyReason ?? ReadOnlySaveMessage(), true);
				return;
			}
			m_groupPanelMode = mode;
			m_editingGroup = vgTarget;
			GroupErrorText.IsVisible = false;
			// The name row appears for Create and Rename, and the parent combo for Create and
			// Move. The title switch gives every other mode, Move included, "Mover grupo a:".
			bool bNameRow = mode == GroupPanelMode.Create || mode == GroupPanelMode.Rename;
			bool bParentRow = mode == GroupPanelMode.Create || mode == GroupPanelMode.Move;
			GroupNameBox.IsVisible = bNameRow;
			GroupParentCombo.IsVisible = bParentRow;
			GroupEditTitle.Text = mode switch
			{
				GroupPanelMode.Rename => "Renombrar grupo",
				GroupPanelMode.Create => "Grupo nuevo",
				_ => "Mover grupo a:"
			};
			// The name is prefilled only for Rename; Create and Move start with an empty box.
			GroupNameBox.Text = (mode == GroupPanelMode.Rename && vgTarget != null) ? vgTarget.Name : string.Empty;

			if (bParentRow)
			{
				List<GroupChoice> lstChoices = BuildGroupChoices();
				GroupParentCombo.ItemsSource = lstChoices;
				// The first choice is the default parent, or null when BuildGroupChoices returns
				// an empty list.
				GroupChoice chDefault = lstChoices.Count > 0 ? lstChoices[0] : null;
				// For Create, the group selected in the list becomes the default parent. It is
				// matched by Uuid against the freshly built choices, and targets with no Uuid keep
				// the first choice.
				if (mode == GroupPanelMode.Create && vgTarget != null && !string.IsNullOrEmpty(vgTarget.Uuid))
				{
					foreach (GroupChoice c in lstChoices)
						if (c.Group.Uuid == vgTarget.Uuid)
						{
							chDefault = c;
							break;
						}
				}
				GroupParentCombo.SelectedItem = chDefault;
			}

			GroupEditPanel.IsVisible = true;
			// Focus goes to the name box only when it is visible, that is for Create and Rename.
			if (bNameRow) GroupNameBox.Focus();
		}

		void NewGroup_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			GroupRow row = GroupList.SelectedItem as GroupRow;
			// The selected group, if any, is passed along so OpenGroupPanel can preselect it as
			// the new group's parent.
			OpenGroupPanel(GroupPanelMode.Create, row != null ? row.Group : null);
		}

		void EditGroup_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			GroupRow row = GroupList.SelectedItem as GroupRow;
			if (row == null || row.Group == null || string.IsNullOrEmpty(row.Group.Uuid)) return;
			OpenGroupPanel(GroupPanelMode.Rename, row.Group);
		}

		void MoveGroup_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			GroupRow row = GroupList.SelectedItem as GroupRow;
			// Los grupos de profundidad 0 no se mueven: la carpeta raíz no tiene destino.
			if (row == null || row.Group == null || string.IsNullOrEmpty(row.Group.Uuid) || row.Group.Depth == 0) return;
			OpenGroupPanel(GroupPanelMode.Move, row.Group);
		}

		void CancelGroup_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			m_groupPanelMode = GroupPanelMode.None;
			m_editingGroup = null;
			GroupEditPanel.IsVisible = false;
			GroupErrorText.IsVisible = false;
		}

		void SaveGroup_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			GroupErrorText.IsVisible = false;
			try
			{
				VaultGroup vgNew = null;
				// Each mode calls its own session method. Invalid input surfaces as an exception,
				// whose message is shown in GroupErrorText while the panel stays open. If the mode
				// is None, none of the branches runs, and the panel just closes and the list
				// refreshes.
				if (m_groupPanelMode == GroupPanelMode.Create)
				{
					GroupChoice gcParent = GroupParentCombo.SelectedItem as GroupChoice;
					string strName = (GroupNameBox.Text ?? string.Empty).Trim();
					vgNew = m_session.CreateGroup(gcParent != null ? gcParent.Group : null, strName);
				}
				else if (m_groupPanelMode == GroupPanelMode.Rename)
				{
					string strName = (GroupNameBox.Text ?? string.Empty).Trim();
					vgNew = m_session.EditGroup(m_editingGroup, strName, null);
				}
				else if (m_groupPanelMode == GroupPanelMode.Move)
				{
					GroupChoice gcParent = GroupParentCombo.SelectedItem as GroupChoice;
					vgNew = m_session.MoveGroup(m_editingGroup, gcParent != null ? gcParent.Group : null);
				}
				// These resets run only when the session call did not throw. RefreshGroups then
				// receives the Uuid of the returned group, so that group can be selected again.
				m_groupPanelMode = GroupPanelMode.None;
				m_editingGroup = null;
				GroupEditPanel.IsVisible = false;
				RefreshGroups(vgNew != null ? vgNew.Uuid : null, null);
				UpdateUiState();
			}
			catch (Exception ex)
			{
				GroupErrorText.Text = ex.Message;
				GroupErrorText.IsVisible = true;
			}
		}

		void DeleteGroup_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			GroupRow row = GroupList.SelectedItem as GroupRow;
			// Depth-0 groups are excluded here too, as in MoveGroup_Click, so the root folder
			// cannot be deleted.
			if (row == null || row.Group == null || string.IsNullOrEmpty(row.Group.Uuid) || row.Group.Depth == 0) return;
			try
			{
				VaultDeleteOutcome outc = m_session.DeleteGroup(row.Group);
				m_groupPanelMode = GroupPanelMode.None;
				GroupEditPanel.IsVisible = false;
				RefreshGroups(string.Empty, null);
				// A Papelera outcome means the group went to the recycle bin; any other outcome is
				// reported as a permanent deletion.
				ShowSaveBanner(
					outc == VaultDeleteOutcome.Papelera
						? "Grupo enviado a la Papelera."
						: "Grupo eliminado definitivamente.",
					false);
				UpdateUiState();
			}
			catch (Exception ex)
			{
				ShowSaveBanner(ex.Message, true);
			}
		}

		#endregion

		#region Entry editing

		void OnEditPwChanged(object sender, EventArgs e)
		{
			// Any change to the password box marks the password for saving; SaveEntryForm_Click
			// reads the box only when this flag is set or the entry is new.
			m_bPwDirty = true;
		}

		void CloseEntryEditForm()
		{
			// Wiping the password box and clearing the flags here matters because
			// OpenEntryEditForm calls this first, so no password or flag from a previous form
			// carries over.
			EditPwBox.Wipe();
			ClearDynamicEditControls();
			m_editingEntry = null;
			m_bPwLoadedOk = false;
			m_bPwDirty = false;
			EditPwRevealBtn.Content = UiStrings.Get("detail.reveal", m_lang);
			EditGenPopover.IsVisible = false;
			EntryFormErrorText.IsVisible = false;
			EntryEditView.IsVisible = false;
		}

		void OpenEntryEditForm(VaultEntry veEdit)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			if (m_session.IsReadOnly)
			{
				ShowSaveBanner(m_session.ReadOnlyReason ?? ReadOnlySaveMessage(), true);
				return;
			}
			CloseEntryEditForm();
			MoveEntryPanel.IsVisible = false;
			m_editingEntry = veEdit;
			DetailView.IsVisible = false;
			NoEntryText.IsVisible = false;
			if (veEdit == null)
			{
				EntryFormTitle.Text = m_lang == "en" ? "New entry" : "Nueva entrada";
				EditTitleBox.Text = string.Empty;
				EditUserBox.Text = string.Empty;
				EditUrlBox.Text = string.Empty;
				EditNotesBox.Text = string.Empty;
				// For a new entry both flags are true, so whatever is in the password box, even if
				// empty, is always sent on save.
				m_bPwLoadedOk = true;
				m_bPwDirty = true;
			}
			else
			{
				EntryFormTitle.Text = m_lang == "en" ? "Edit entry" : "Editar entrada";
				EditTitleBox.Text = veEdit.Title;
				EditUserBox.Text = veEdit.UserName;
				EditUrlBox.Text = veEdit.Url;
				EditNotesBox.Text = veEdit.Notes;
				// The UTF-8 bytes are zeroed in the finally block even if LoadUtf8 throws. The
				// dirty flag is reset after loading, so only later changes mark the password for
				// saving.
				byte[] pb = veEdit.ReadPasswordUtf8();
				try { m_bPwLoadedOk = EditPwBox.LoadUtf8(pb); }
				finally { ByteUtil.ZeroMemory(pb); }
				m_bPwDirty = false;
				// When loading fails, the box cannot show the stored password. Because the dirty
				// flag is false, saving without typing a new one passes a null password.
				if (!m_bPwLoadedOk)
				{
					EntryFormErrorText.Text =
						"La contraseña actual es demasiado larga o no es UTF-8 válido; no se modificará si no escribe otra nueva.";
					EntryFormErrorText.IsVisible = true;
				}
			}
			PrepareRichEditForm(veEdit);
			EntryEditView.IsVisible = true;
			UpdateUiState();
			EditTitleBox.Focus();
		}

		void NewEntry_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			OpenEntryEditForm(null);
		}

		void EditEntry_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (m_entry == null) return;
			OpenEntryEditForm(m_entry);
		}

		void EditPwReveal_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			EditPwBox.Revealed = !EditPwBox.Revealed;
			// The button label is looked up in UiStrings for the current language and follows the
			// new reveal state.
			EditPwRevealBtn.Content = UiStrings.Get(EditPwBox.Revealed ? "detail.hide" : "detail.reveal", m_lang);
		}

		void EditPwGen_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				// Uses default generator options; a failure is shown inline in the form instead of
				// closing it.
				EditPwBox.Generate(new PasswordGenOptions());
				m_bPwDirty = true;
			}
			catch (Exception ex)
			{
				EntryFormErrorText.Text = ex.Message;
				EntryFormErrorText.IsVisible = true;
			}
		}

		void EditPwPhrase_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			try
			{
				EditPwBox.GeneratePassphrase(new PassphraseGenOptions());
				m_bPwDirty = true;
			}
			catch (Exception ex)
			{
				EntryFormErrorText.Text = ex.Message;
				EntryFormErrorText.IsVisible = true;
			}
		}

		void CancelEntryForm_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// Cancelling returns to the detail view when an entry is selected (m_entry), otherwise
			// to the "no entry" placeholder.
			VaultEntry veBack = m_entry;
			CloseEntryEditForm();
			DetailView.IsVisible = (veBack != null);
			NoEntryText.IsVisible = (veBack == null);
			UpdateUiState();
		}

		void SaveEntryForm_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			EntryFormErrorText.IsVisible = false;
			VaultEntryFields vf = new VaultEntryFields
			{
				Title = EditTitleBox.Text ?? string.Empty,
				UserName = EditUserBox.Text ?? string.Empty,
				Url = EditUrlBox.Text ?? string.Empty,
				Notes = EditNotesBox.Text ?? string.Empty
			};
			byte[] pbNew = null;
			IDictionary<string, byte[]> extTextNew = null;
			// Password bytes are collected only for a new entry or a changed password; otherwise
			// pbNew stays null for the edit call.
			if (m_editingEntry == null || m_bPwDirty)
				pbNew = EditPwBox.GetUtf8();
			try
			{
				// CollectRichEditFields fills extra fields into vf and outputs a dictionary of
				// byte arrays, which the finally block zeroes along with the password.
				CollectRichEditFields(vf, out extTextNew);
				VaultEntry veSaved;
				if (m_editingEntry == null)
				{
					// A new entry goes into the group selected in the list, or a null group when
					// nothing is selected.
					GroupRow row = GroupList.SelectedItem as GroupRow;
					veSaved = m_session.CreateEntry(row != null ? row.Group : null, vf, pbNew, extTextNew);
				}
				else
				{
					veSaved = m_session.EditEntry(m_editingEntry, vf, pbNew, extTextNew);
				}
				// The form closes and the list refreshes only after the session call succeeds; on
				// an exception the form stays open with the error shown.
				CloseEntryEditForm();
				RefreshGroups(null, veSaved != null ? veSaved.Uuid : null);
				UpdateUiState();
			}
			catch (Exception ex)
			{
				EntryFormErrorText.Text = ex.Message;
				EntryFormErrorText.IsVisible = true;
			}
			finally
			{
				// The finally block zeroes the password and every extra-field buffer on both
				// success and failure.
				if (pbNew != null) ByteUtil.ZeroMemory(pbNew);
				if (extTextNew != null)
				{
					foreach (byte[] pbX in extTextNew.Values)
						if (pbX != null) ByteUtil.ZeroMemory(pbX);
				}
			}
		}

		void MoveEntry_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			if (m_entry == null) return;
			List<GroupChoice> lstChoices = BuildGroupChoices();
			MoveEntryTargetCombo.ItemsSource = lstChoices;
			// With no choices the index is -1, and ConfirmMoveEntry_Click then returns early
			// because the selection is null.
			MoveEntryTargetCombo.SelectedIndex = lstChoices.Count > 0 ? 0 : -1;
			MoveEntryErrorText.IsVisible = false;
			MoveEntryPanel.IsVisible = true;
			UpdateUiState();
		}

		void CancelMoveEntry_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			MoveEntryPanel.IsVisible = false;
			MoveEntryErrorText.IsVisible = false;
		}

		void ConfirmMoveEntry_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			if (m_entry == null) return;
			GroupChoice gc = MoveEntryTargetCombo.SelectedItem as GroupChoice;
			if (gc == null) return;
			try
			{
				VaultEntry veSaved = m_session.MoveEntry(m_entry, gc.Group);
				MoveEntryPanel.IsVisible = false;
				// After the move, the list refreshes with the target group and the moved entry
				// selected.
				RefreshGroups(gc.Group.Uuid, veSaved.Uuid);
				UpdateUiState();
			}
			catch (Exception ex)
			{
				MoveEntryErrorText.Text = ex.Message;
				MoveEntryErrorText.IsVisible = true;
			}
		}

		void DeleteEntry_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (IsBusySaving)
			{
				ShowSaveBanner("Hay un guardado en curso; espere a que termine para editar.", true);
				return;
			}
			if (m_entry == null) return;
			try
			{
				VaultDeleteOutcome outc = m_session.DeleteEntry(m_entry);
				// The selection is cleared before refreshing, so the detail view does not keep
				// showing the deleted entry.
				m_entry = null;
				RefreshGroups(null, null);
				ShowSaveBanner(
					outc == VaultDeleteOutcome.Papelera
						? "Entrada enviada a la Papelera."
						: "Entrada eliminada definitivamente.",
					false);
				UpdateUiState();
			}
			catch (Exception ex)
			{
				ShowSaveBanner(ex.Message, true);
			}
		}

		#endregion

		#region Clipboard

		async void CopySecret(string str, string strWhat)
		{
			if (string.IsNullOrEmpty(str)) return;
			// The secret is copied into a char array that is cleared once the clipboard call
			// finishes, whether it succeeds or throws.
			char[] pChars = str.ToCharArray();
			try
			{
				await CopyCharsAsync(pChars, strWhat);
			}
			finally
			{
				Array.Clear(pChars, 0, pChars.Length);
			}
		}

		async Task CopyCharsAsync(char[] pChars, string strWhat)
		{
			ISecretClipboard clip = SecretClipboard;
			// Nothing happens for a null or empty buffer or when no clipboard service is present.
			if (pChars == null || pChars.Length == 0 || clip == null) return;
			try
			{
				await clip.SetAsync(pChars);
			}
			catch (Exception)
			{
				// On failure the method returns before the hash and timer steps, so no clear is
				// scheduled for a copy that did not happen.
				StatusText.Text = "No se pudo copiar: el portapapeles está ocupado.";
				return;
			}
			// Guardamos una huella del secreto copiado.
			ZeroClipHash();
			m_pbClipHash = SecretHash.Of(pChars);
			m_tmClip.Stop();
			m_tmClip.Start();
			StatusText.Text =
				strWhat + " en el portapapeles; se borra en " +
				((int)Math.Round(m_tmClip.Interval.TotalSeconds)).ToString() +
				" segundos.";
		}

		void ZeroClipHash()
		{
			// The bytes are cleared before the reference is dropped, so the array holds no usable
			// hash even if it stays in memory.
			if (m_pbClipHash != null)
				Array.Clear(m_pbClipHash, 0, m_pbClipHash.Length);
			m_pbClipHash = null;
		}

		#endregion
	}
}
