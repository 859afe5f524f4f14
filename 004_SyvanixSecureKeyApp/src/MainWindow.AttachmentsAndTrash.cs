/*
 * Implements the entry detail view's tag/expiry line, attachment list, history list, the
 * recycle-bin panel, and parts of the entry editor for a window whose vault work goes through
 * m_session. Each Render/Refresh method clears its container and rebuilds rows from what the
 * session returns now, so calling it again after a change is how the view stays current. Row
 * buttons capture the item name or index, but act on m_entry and re-check IsBusySaving and
 * IsReadOnly at click time. After a session change, handlers call RefreshGroups and then
 * UpdateUiState. Attachment previews stay inside the window and are never handed to the operating
 * system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;
namespace Syvanix.SecureKey.App;

public partial class MainWindow
{
    private void RenderDetailMeta(VaultEntry ve)
    {
        // A null Tags list and an empty one are both treated as "no tags", so the Join below only
        // runs when there is at least one tag.
        var hasTags = ve.Tags != null && ve.Tags.Count > 0;
        var hasExpiry = ve.Expires;
        DTagsText.IsVisible = hasTags;
        if (hasTags)
        {
            DTagsText.Text = UiStrings.Get("detail.tags", m_lang) + ": " +
                             string.Join(", ", ve.Tags!);
        }
        DExpiryText.IsVisible = hasExpiry;
        if (hasExpiry)
        {
            // The date is formatted from the UTC value with the invariant culture, so it reads the
            // same in every locale, for example 2025-03-07.
            DExpiryText.Text = UiStrings.Get("detail.expiry", m_lang) + ": " +
                               ve.ExpiryTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // The whole meta panel collapses only when neither line has anything to show.
        DMetaPanel.IsVisible = hasTags || hasExpiry;
    }

    private void RenderDetailAttachments(VaultEntry ve)
    {
        // The list is rebuilt from scratch on each call; the count shown in the label is the
        // number of attachments returned here.
        var listAtt = ve.GetAttachments();
        DAttachmentsLabel.Text = UiStrings.Format("detail.attachments", m_lang, listAtt.Count);
        DAttachmentsList.Children.Clear();
        foreach (var att in listAtt)
        {
            // Each row's buttons act by this name, so the handlers look the attachment up again
            // when clicked rather than holding its bytes.
            var strName = att.Name;
            var border = new Border
            {
                Background = this.TryFindResource("Panel", out var oBg) ? oBg as IBrush : null,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 5)
            };
            var grid = new Grid();
            // One star column for the name, which is trimmed with an ellipsis when space runs out,
            // then three auto columns for preview, export and remove.
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var tbName = new TextBlock
            {
                Text = strName + " (" + FormatByteSize(att.ByteLength) + ")",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            grid.Children.Add(tbName);
            var btnPreview = new Button
            {
                Content = UiStrings.Get("attach.preview", m_lang),
                FontSize = 11,
                Padding = new Thickness(7, 3),
                Margin = new Thickness(4, 0, 0, 0)
            };
            btnPreview.Click += (_, _) => PreviewAttachmentInMemory(strName);
            Grid.SetColumn(btnPreview, 1);
            grid.Children.Add(btnPreview);
            var btnExport = new Button
            {
                Content = UiStrings.Get("attach.export", m_lang),
                FontSize = 11,
                Padding = new Thickness(7, 3),
                Margin = new Thickness(4, 0, 0, 0)
            };
            btnExport.Click += async (_, _) => await ExportAttachmentAsync(strName);
            Grid.SetColumn(btnExport, 2);
            grid.Children.Add(btnExport);
            var btnRem = new Button
            {
                Content = UiStrings.Get("attach.remove", m_lang),
                FontSize = 11,
                Padding = new Thickness(7, 3),
                Margin = new Thickness(4, 0, 0, 0),
                IsEnabled = !m_session.IsReadOnly && !IsBusySaving
            };
            // Enabled state is computed once at render time; the handler checks read-only,
            // busy-saving and m_entry again because these can change after the row was built.
            btnRem.Click += (_, _) =>
            {
                if (m_entry == null || IsBusySaving || m_session.IsReadOnly) return;
                // The list is only refreshed when the session reports that something was removed;
                // a false result leaves the view as it is.
                if (m_session.RemoveEntryAttachment(m_entry, strName))
                {
                    RefreshGroups(null, m_entry.Uuid);
                    UpdateUiState();
                }
            };
            Grid.SetColumn(btnRem, 3);
            grid.Children.Add(btnRem);
            border.Child = grid;
            DAttachmentsList.Children.Add(border);
        }
    }

    /// <summary>
    /// Uses binary units with one decimal and invariant culture: 1023 gives "1023 B", 1536 gives
    /// "1.5 KB", 1048576 gives "1.0 MB".
    /// </summary>
    private static string FormatByteSize(long cb)
    {
        if (cb >= 1024 * 1024)
            return (cb / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        if (cb >= 1024)
            return (cb / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
        return cb.ToString(CultureInfo.InvariantCulture) + " B";
    }

    /// <summary>
    /// Solo en memoria: nunca abre el adjunto en el SO (requisito de seguridad).
    /// </summary>
    public void PreviewAttachmentInMemory(string strName)
    {
        if (m_entry == null || string.IsNullOrEmpty(strName))
            return;
        // A null result means nothing was read for this name, and the current preview is then left
        // untouched.
        var pb = m_session.ReadEntryAttachment(m_entry, strName);
        if (pb == null)
            return;

        // Soltar imagen anterior para no acumular lienzos GPU al previsualizar
        // varios adjuntos.
        DisposePreviewBitmap();
        // Both preview areas are hidden first so that only the branch chosen below makes one of
        // them visible again.
        DPreviewImage.IsVisible = false;
        DPreviewText.IsVisible = false;
        DPreviewTitle.Text = strName + " (" + FormatByteSize(pb.Length) + ")";
        try
        {
            // Format is detected from the leading bytes, in a fixed order: raster image, then PDF,
            // then text, then a hex dump for anything else. PDF is tested before text so that a
            // PDF with no zero byte in its first 4096 bytes still gets the header summary.
            if (LooksLikeRasterImage(pb))
            {
                // The stream is disposed after the Bitmap is built; the bitmap is kept in
                // m_previewBitmap so DisposePreviewBitmap can release it on the next preview.
                using (var ms = new MemoryStream(pb, false))
                    m_previewBitmap = new Bitmap(ms);
                DPreviewImage.Source = m_previewBitmap;
                DPreviewImage.IsVisible = true;
            }
            else if (StartsWithAscii(pb, "%PDF-"))
            {
                // Viewer PDF embebido es heavy; ver texto/hex inicial en memoria.
                var iPreview = Math.Min(16, pb.Length);
                // At most the first 16 bytes are decoded; line breaks are turned into spaces so
                // the header fits on one line.
                var strHead = Encoding.ASCII.GetString(pb, 0, iPreview).Replace('\r', ' ').Replace('\n', ' ').Trim();
                DPreviewText.Text = "Documento PDF en memoria · Cabecera: " + strHead +
                                    "\nTamaño: " + FormatByteSize(pb.Length) + " (" + pb.Length.ToString(CultureInfo.InvariantCulture) + " bytes)";
                DPreviewText.IsVisible = true;
            }
            else if (LooksLikeUtf8Text(pb))
            {
                // Only the first 4096 bytes are decoded, and an ellipsis line is appended when the
                // attachment is longer, so a large text file is never fully rendered.
                var iTake = Math.Min(4096, pb.Length);
                // This encoding does not throw on invalid byte sequences, so binary data that
                // passed the zero-byte test still decodes.
                var strText = new UTF8Encoding(false, false).GetString(pb, 0, iTake);
                if (pb.Length > iTake)
                    strText += "\n…";
                DPreviewText.Text = strText;
                DPreviewText.IsVisible = true;
            }
            else
            {
                // The hex header shows up to 32 bytes as two-digit uppercase values separated by
                // spaces; the trailing space is removed by TrimEnd.
                var iHex = Math.Min(32, pb.Length);
                var sb = new StringBuilder("Binario (");
                sb.Append(FormatByteSize(pb.Length)).Append(") · Cabecera hex: ");
                for (var i = 0; i < iHex; i++)
                    sb.Append(pb[i].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
                DPreviewText.Text = sb.ToString().TrimEnd();
                DPreviewText.IsVisible = true;
            }

            DPreviewPanel.IsVisible = true;
        }
        catch (Exception ex)
        {
            // Any failure while decoding, such as a corrupt image, is shown as text in the same
            // panel instead of being raised.
            DPreviewText.Text = "No se pudo previsualizar en memoria: " + ex.Message;
            DPreviewText.IsVisible = true;
            DPreviewPanel.IsVisible = true;
        }
    }

    private static bool LooksLikeRasterImage(byte[] pb)
    {
        // At least four bytes are needed for the three four-byte signatures; the shorter JPEG and
        // BMP checks also sit behind this guard.
        if (pb == null || pb.Length < 4) return false;
        if (pb[0] == 0x89 && pb[1] == 0x50 && pb[2] == 0x4E && pb[3] == 0x47) return true; // PNG
        if (pb[0] == 0xFF && pb[1] == 0xD8 && pb[2] == 0xFF) return true; // JPEG
        if (pb[0] == 0x47 && pb[1] == 0x49 && pb[2] == 0x46 && pb[3] == 0x38) return true; // GIF
        if (pb[0] == 0x42 && pb[1] == 0x4D) return true; // BMP
        // WebP: RIFF????WEBP
        if (pb.Length >= 12 && pb[0] == 0x52 && pb[1] == 0x49 && pb[2] == 0x46 && pb[3] == 0x46 &&
            pb[8] == 0x57 && pb[9] == 0x45 && pb[10] == 0x42 && pb[11] == 0x50) return true;
        return false;
    }

    private static bool StartsWithAscii(byte[] pb, string strPrefix)
    {
        // Each prefix character is compared as a single byte, so this only works for prefixes made
        // of single-byte characters.
        if (pb == null || pb.Length < strPrefix.Length) return false;
        for (var i = 0; i < strPrefix.Length; i++)
        {
            if (pb[i] != (byte) strPrefix[i]) return false;
        }
        return true;
    }

    private static bool LooksLikeUtf8Text(byte[] pb)
    {
        // An empty attachment counts as text, so it reaches the text branch and shows an empty
        // preview.
        if (pb == null || pb.Length == 0) return true;
        // Only the first 4096 bytes are scanned, the same window the text preview decodes; a zero
        // byte anywhere in it marks the data as binary.
        var iCheck = Math.Min(4096, pb.Length);
        for (var i = 0; i < iCheck; i++)
        {
            if (pb[i] == 0) return false;
        }
        return true;
    }

    private async void AddAttachment_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusySaving || m_entry == null || m_session.IsReadOnly) return;
        string? path = null;
        // An injected picker delegate takes precedence; the built-in dialog is the fallback. A
        // cancelled pick returns null or empty and nothing is attached.
        if (AttachmentOpenPickerAsync != null)
        {
            path = await AttachmentOpenPickerAsync();
        }
        else
        {
            path = await PickFileAsync("Adjuntar fichero", "Todos los ficheros", new[] { "*.*" });
        }
        if (!string.IsNullOrEmpty(path))
            AttachFileFromPath(path);
    }

    /// <summary>Scriptable attach without a file picker (e.g. automation scenarios).</summary>
    public VaultAttachmentResult? AttachFileFromPath(string strFilePath)
    {
        // Returns null both when the precondition fails and when the session call throws; a
        // non-null result is returned even if nothing was added.
        if (m_entry == null || m_session.IsReadOnly || IsBusySaving)
            return null;
        try
        {
            var res = m_session.SetEntryAttachmentFromFile(m_entry, strFilePath);
            // Exceeding the limit shows an error banner, crossing the warning threshold shows a
            // plain one, and otherwise any earlier banner is cleared with null.
            if (res.ExceedsLimit)
                ShowSaveBanner(res.Message, true);
            else if (res.ExceedsWarningThreshold)
                ShowSaveBanner(res.Message, false);
            else
                ShowSaveBanner(null, false);

            // Groups and UI state are only refreshed when the attachment was actually stored.
            if (res.Added)
            {
                RefreshGroups(null, m_entry.Uuid);
                UpdateUiState();
            }
            return res;
        }
        catch (Exception ex)
        {
            ShowSaveBanner(ex.Message, true);
            return null;
        }
    }

    /// <summary>
    /// There is no read-only check here, so export works on read-only vaults; only a missing
    /// m_entry stops it.
    /// </summary>
    private async Task ExportAttachmentAsync(string strName)
    {
        if (m_entry == null) return;
        string? path;
        if (AttachmentSavePickerAsync != null)
        {
            path = await AttachmentSavePickerAsync(strName);
        }
        else
        {
            path = await PickSaveFileAsync(
                UiStrings.Get("attach.export", m_lang),
                strName,
                null,
                null,
                null,
                true);
        }
        // The attachment is read only after a path has been chosen, so cancelling the dialog never
        // loads the bytes.
        if (string.IsNullOrEmpty(path))
            return;
        var pb = m_session.ReadEntryAttachment(m_entry, strName);
        if (pb == null)
            return;
        try
        {
            // WriteAllBytes creates the file or overwrites an existing one at the chosen path.
            File.WriteAllBytes(path, pb);
            ShowSaveBanner("Exportado «" + Path.GetFileName(path) + "».", false);
        }
        catch (Exception ex)
        {
            ShowSaveBanner(ex.Message, true);
        }
    }

    private void RenderDetailHistory(VaultEntry ve)
    {
        var listHist = m_session.GetEntryHistory(ve);
        DHistoryList.Children.Clear();
        // The section is hidden for entries with no history, and the method stops before building
        // rows.
        DHistorySection.IsVisible = listHist.Count > 0;
        DHistoryLabel.Text = UiStrings.Format("detail.history", m_lang, listHist.Count);
        if (listHist.Count == 0)
            return;

        foreach (var snap in listHist)
        {
            // The index is copied into a local so each restore button captures its own snapshot
            // index.
            var snapIndex = snap.Index;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var tb = new TextBlock
            {
                Text = snap.LastModificationUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) +
                       " · " + snap.Title + " (" + snap.AttachmentCount + " adj.)",
                FontSize = 12,
                Foreground = this.TryFindResource("Muted", out var om) ? om as IBrush : null,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            row.Children.Add(tb);
            var btn = new Button
            {
                Content = UiStrings.Get("history.restore", m_lang),
                FontSize = 11,
                Padding = new Thickness(7, 3),
                Margin = new Thickness(6, 0, 0, 0),
                IsEnabled = !m_session.IsReadOnly && !IsBusySaving
            };
            btn.Click += (_, _) =>
            {
                if (m_entry == null || m_session.IsReadOnly || IsBusySaving) return;
                // Restore works on m_entry at click time, and the entry returned by the session
                // supplies the Uuid passed to RefreshGroups.
                var veRestored = m_session.RestoreEntryHistory(m_entry, snapIndex);
                RefreshGroups(null, veRestored.Uuid);
                ShowSaveBanner("Versión restaurada del historial.", false);
                UpdateUiState();
            };
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
            DHistoryList.Children.Add(row);
        }
    }

    // Papelera ---------------------------------------------------------------

    private void Trash_Click(object? sender, RoutedEventArgs e)
    {
        // Each click toggles the panel; it is only rebuilt when it becomes visible, so hiding it
        // does no session work.
        if (IsBusySaving || !m_session.IsOpen) return;
        RecycleBinPanel.IsVisible = !RecycleBinPanel.IsVisible;
        if (RecycleBinPanel.IsVisible)
            RefreshRecycleBinPanel();
    }

    private void CloseTrash_Click(object? sender, RoutedEventArgs e)
    {
        RecycleBinPanel.IsVisible = false;
    }

    private void RefreshRecycleBinPanel()
    {
        // Rows are rebuilt from the current recycle bin; this method also runs after each restore
        // so the restored item disappears from the list.
        RecycleBinRows.Children.Clear();
        var listBin = m_session.GetRecycleBinEntries();
        RecycleBinEmptyText.IsVisible = listBin.Count == 0;
        // Emptying is only offered when the bin has items and the vault is writable and not
        // saving.
        EmptyTrashBtn.IsEnabled = !m_session.IsReadOnly && !IsBusySaving && listBin.Count > 0;
        foreach (var veCapture in listBin)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var tb = new TextBlock
            {
                Text = veCapture.Title + " · " + veCapture.UserName,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            row.Children.Add(tb);
            var btnRestore = new Button
            {
                Content = UiStrings.Get("trash.restore", m_lang),
                FontSize = 11,
                Padding = new Thickness(8, 4),
                IsEnabled = !m_session.IsReadOnly && !IsBusySaving
            };
            btnRestore.Click += (_, _) =>
            {
                if (IsBusySaving || m_session.IsReadOnly) return;
                // veRestored may be null, and RefreshGroups then receives a null Uuid.
                var veRestored = m_session.RestoreFromRecycleBin(veCapture, null);
                RefreshRecycleBinPanel();
                RefreshGroups(null, veRestored?.Uuid);
                UpdateUiState();
            };
            Grid.SetColumn(btnRestore, 1);
            row.Children.Add(btnRestore);
            RecycleBinRows.Children.Add(row);
        }
    }

    private void EmptyTrash_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusySaving || !m_session.IsOpen || m_session.IsReadOnly) return;
        // The count returned by the session is the number reported in the banner, for example "3
        // elementos eliminados definitivamente".
        var iRemoved = m_session.EmptyRecycleBin();
        RefreshRecycleBinPanel();
        RefreshGroups(null, null);
        ShowSaveBanner("Papelera vaciada (" + iRemoved.ToString(CultureInfo.InvariantCulture) +
                       " elementos eliminados definitivamente).", false);
        UpdateUiState();
    }

    // Editor -----------------------------------------------------------------

    private void EditGenToggle_Click(object? sender, RoutedEventArgs e)
    {
        EditGenPopover.IsVisible = !EditGenPopover.IsVisible;
    }

    private void GenApplyPw_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var iLen = 20;
            // TryParse sets iLen to 0 on failure, so the default of 20 must be restored; "abc"
            // gives 20 and " 12 " gives 12.
            if (!int.TryParse((GenLengthBox.Text ?? "20").Trim(), out iLen))
                iLen = 20;
            // Sets start empty and each ticked box adds its flag; MinPerSet asks for at least one
            // character from every chosen set.
            var sets = PasswordCharSets.None;
            if (GenLowerCheck.IsChecked == true) sets |= PasswordCharSets.Lower;
            if (GenUpperCheck.IsChecked == true) sets |= PasswordCharSets.Upper;
            if (GenDigitsCheck.IsChecked == true) sets |= PasswordCharSets.Digits;
            if (GenSymbolsCheck.IsChecked == true) sets |= PasswordCharSets.Symbols;
            var opts = new PasswordGenOptions
            {
                Length = iLen,
                Sets = sets,
                AvoidAmbiguous = GenNoAmbigCheck.IsChecked == true,
                MinPerSet = 1
            };
            // Any exception from generation is shown in the form's error text instead of being
            // raised, and the error text is hidden again on success.
            EditPwBox.Generate(opts);
            // Marks the password field as changed by the user.
            m_bPwDirty = true;
            EntryFormErrorText.IsVisible = false;
        }
        catch (Exception ex)
        {
            EntryFormErrorText.Text = ex.Message;
            EntryFormErrorText.IsVisible = true;
        }
    }

    private void GenApplyPhrase_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var iWords = 5;
            // Same fallback as the password length: a blank or non-numeric word count becomes 5.
            if (!int.TryParse((GenWordsBox.Text ?? "5").Trim(), out iWords))
                iWords = 5;
            var popts = new PassphraseGenOptions { WordCount = iWords, Separator = "-" };
            EditPwBox.GeneratePassphrase(popts);
            m_bPwDirty = true;
            EntryFormErrorText.IsVisible = false;
        }
        catch (Exception ex)
        {
            EntryFormErrorText.Text = ex.Message;
            EntryFormErrorText.IsVisible = true;
        }
    }

    private void ClearDynamicEditControls()
    {
        // Protected boxes are wiped before the list is cleared, so their contents are erased while
        // the references are still held.
        foreach (var field in m_dynamicEditFields)
        {
            if (field.ProtectedBox != null)
                field.ProtectedBox.Wipe();
        }
        m_dynamicEditFields.Clear();
        EditDynamicFieldsPanel.Children.Clear();
    }

    private void PrepareRichEditForm(VaultEntry? veEdit)
    {
        // Custom templates must be loaded before the combo is filled and the definition is looked
        // up, since both read m_customTemplates.
        EnsureCustomTemplatesLoaded();
        ClearDynamicEditControls();
        m_extraCustomTemplates.Clear();
        m_removedCustomKeys.Clear();
        EditGenPopover.IsVisible = false;
        // A new entry (null) defaults to the "login" type, the same fallback GetSelectedEditTypeId
        // uses.
        string strTypeId = veEdit != null ? veEdit.TypeId : "login";
        PopulateTypeCombo(strTypeId);

        if (veEdit == null)
        {
            EditTagsBox.Text = string.Empty;
            EditExpiresCheck.IsChecked = false;
            EditExpiryBox.Text = string.Empty;
        }
        else
        {
            // Tags are joined with ", " for editing; null and empty tag lists both give an empty
            // box.
            EditTagsBox.Text = veEdit.Tags != null && veEdit.Tags.Count > 0
                ? string.Join(", ", veEdit.Tags)
                : string.Empty;
            EditExpiresCheck.IsChecked = veEdit.Expires;
            // The expiry date is formatted from the UTC value, as the detail view shows it and as
            // saving reads it back.
            EditExpiryBox.Text = veEdit.Expires
                ? veEdit.ExpiryTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : string.Empty;
        }
        var def = EntryTypeCatalog.GetById(strTypeId, m_customTemplates);
        // Fields are built here explicitly, because PopulateTypeCombo suppresses the
        // selection-changed rebuild.
        RebuildDynamicFieldsForType(def, veEdit);
    }

    private void PopulateTypeCombo(string strSelectTypeId)
    {
        // Built-in types come first, then custom templates, and the selection search below follows
        // this order.
        var list = new List<TypeChoice>();
        foreach (var def in EntryTypeCatalog.All)
            list.Add(new TypeChoice { Definition = def, Lang = m_lang });
        foreach (var custom in m_customTemplates)
            list.Add(new TypeChoice { Definition = custom.ToDefinition(), Lang = m_lang });
        // Evita que EditType_SelectionChanged reconstruya los campos mientras se rellena el combo.
        var bPrev = m_bRefreshingUi;
        // The previous flag value is restored instead of false, so a caller that had already set
        // it keeps suppression after this returns.
        m_bRefreshingUi = true;
        try
        {
            EditTypeCombo.ItemsSource = list;
            var iSel = 0;
            for (var i = 0; i < list.Count; i++)
            {
                // The match ignores case and the first match wins; when no type matches, index 0
                // stays selected.
                if (string.Equals(list[i].Definition.Id, strSelectTypeId, StringComparison.OrdinalIgnoreCase))
                {
                    iSel = i;
                    break;
                }
            }
            EditTypeCombo.SelectedIndex = iSel;
        }
        finally
        {
            m_bRefreshingUi = bPrev;
        }
    }

    private string GetSelectedEditTypeId()
    {
        // With no item selected, or an item of another type, the type falls back to "login".
        if (EditTypeCombo.SelectedItem is not TypeChoice tc)
            return "login";
        return tc.Definition.Id;
    }

    private void EditType_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes made while the UI is being refilled, or while the editor is hidden, do not
        // rebuild the fields.
        if (m_bRefreshingUi || !EntryEditView.IsVisible)
            return;
        if (EditTypeCombo.SelectedItem is not TypeChoice tc)
            return;
        // Fields are rebuilt for the new type against m_editingEntry, so an existing entry's
        // values can be used for the new layout.
        RebuildDynamicFieldsForType(tc.Definition, m_editingEntry);
    }
}
