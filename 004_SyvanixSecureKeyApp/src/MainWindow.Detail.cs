/*
 * Fills the entry detail pane with type-specific content: a live TOTP code, custom field rows with
 * reveal and copy buttons, a certificate summary, and the metadata, attachment and history
 * sections. RenderRichDetail first clears every section through ClearRichDetailVisuals and then
 * calls the section renderers in a fixed order. The same code drives the hygiene panel: it wraps
 * the session's entries in snapshots whose secrets are read through delegates and passes them to
 * VaultHygieneAnalyzer. It also imports an AINCERT JSON bundle into the selected certificate entry
 * or into a new one. m_activeTotpKey and m_tmTotp are shared by LoadAndStartTotp,
 * UpdateTotpDisplay and CopyTotp_Click, and decrypted byte and char buffers are zeroed in finally
 * blocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Syvanix.SecureKey.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resets each rich-detail section to empty or hidden, disposes the active TOTP key and
        /// closes any preview. RenderRichDetail calls it before its null check, so a null entry
        /// still leaves a blank pane and no running TOTP key.
        /// </summary>
        private void ClearRichDetailVisuals()
        {
            DisposeActiveTotpKey();
            ClosePreview_Click(null, null);

            DTotpPanel.IsVisible = false;
            DTotpCodeText.Text = string.Empty;
            DTotpCountdownText.Text = string.Empty;

            DTypeBadge.IsVisible = false;
            DTypeText.Text = string.Empty;
            DCustomFieldsList.Children.Clear();
            DTagsText.IsVisible = false;
            DExpiryText.IsVisible = false;
            DMetaPanel.IsVisible = false;

            DAttachmentsList.Children.Clear();
            // Formats the header with a count of 0 so the previous entry's attachment count is not
            // left on screen.
            DAttachmentsLabel.Text = UiStrings.Format("detail.attachments", m_lang, 0);
            DHistoryList.Children.Clear();
            DHistorySection.IsVisible = false;
            DCertInspectorPanel.IsVisible = false;
            DCertStatusText.Text = string.Empty;
            DCertSummaryText.Text = string.Empty;
        }

        /// <summary>
        /// Runs ClearRichDetailVisuals first, so every section renderer starts from an empty pane.
        /// EnsureCustomTemplatesLoaded must run before GetById, because the lookup receives
        /// m_customTemplates and needs it filled for custom type ids.
        /// </summary>
        private void RenderRichDetail(VaultEntry ve)
        {
            ClearRichDetailVisuals();
            if (ve == null) return;

            EnsureCustomTemplatesLoaded();
            EntryTypeDefinition def = EntryTypeCatalog.GetById(ve.TypeId, m_customTemplates);

            DTypeText.Text = def.GetName(m_lang);
            DTypeBadge.IsVisible = true;

            // The TOTP panel is set up first. Later sections never read m_activeTotpKey, so their
            // order affects only the order of work, not their results.
            LoadAndStartTotp(ve);
            RenderDetailCustomFields(ve, def);
            RenderDetailCertInspector(ve);
            RenderDetailMeta(ve);
            RenderDetailAttachments(ve);
            RenderDetailHistory(ve);
        }

        /// <summary>
        /// Returns null when the key is missing or the resource is not a brush. Callers assign the
        /// result straight to Foreground, so a missing key gives a null foreground.
        /// </summary>
        private IBrush ResolveThemeBrush(string key)
        {
            if (this.TryFindResource(key, out object? res) && res is IBrush brush) return brush;
            return null;
        }

        /// <summary>
        /// Looks for certificate data in priority order: the first attachment whose name passes
        /// LooksLikeCertificateFile and has non-empty bytes, then the visible CertificateFile
        /// field, then the notes. The last two are used only if they contain a PEM marker. If
        /// nothing is found, the panel stays hidden unless the entry's type is "certificate"; in
        /// that case it shows a "no data" status.
        /// </summary>
        private void RenderDetailCertInspector(VaultEntry ve)
        {
            // Resets the panel here as well, so the result does not depend on the caller having
            // cleared it first.
            DCertInspectorPanel.IsVisible = false;
            DCertStatusText.Text = string.Empty;
            DCertSummaryText.Text = string.Empty;

            if (ve == null) return;

            bool certType = string.Equals(ve.TypeId, "certificate", StringComparison.OrdinalIgnoreCase);
            byte[] buf = null;
            string srcName = string.Empty;

            foreach (VaultAttachmentInfo ai in ve.GetAttachments())
            {
                if (CertificateInspector.LooksLikeCertificateFile(ai.Name))
                {
                    byte[] b = ve.ReadAttachmentBytes(ai.Name);
                    // Empty or null reads are skipped, so a later matching attachment can still be
                    // used. The break keeps the first attachment that yields data.
                    if (b != null && b.Length > 0) { buf = b; srcName = ai.Name; break; }
                }
            }

            if (buf == null)
            {
                string visibleCertText = ve.ReadCustomVisibleField("CertificateFile");
                // The ordinal search for "CERTIFICATE-----" matches both the BEGIN and END lines
                // of PEM text. The text is encoded to UTF-8 so InspectBytes receives bytes, just
                // as it does for attachments.
                if (!string.IsNullOrWhiteSpace(visibleCertText) && visibleCertText.Contains("CERTIFICATE-----", StringComparison.Ordinal))
                {
                    buf = Encoding.UTF8.GetBytes(visibleCertText);
                    srcName = "CertificateFile";
                }
                else if (!string.IsNullOrWhiteSpace(ve.Notes) && ve.Notes.Contains("CERTIFICATE-----", StringComparison.Ordinal))
                {
                    buf = Encoding.UTF8.GetBytes(ve.Notes);
                    srcName = "Notes";
                }
            }

            if (buf == null)
            {
                // Entries of other types with no certificate data show no inspector at all.
                if (!certType) return;
                DCertInspectorPanel.IsVisible = true;
                DCertStatusText.Text = "○ " + UiStrings.Get("cert.no_data", m_lang);
                DCertStatusText.Foreground = ResolveThemeBrush("Muted");
                DCertSummaryText.Text = string.Empty;
                return;
            }

            // The PFX password comes from a protected custom field and is decoded to chars for the
            // inspector. Both buffers are wiped in the finally block even if InspectBytes throws.
            // With no password, an empty span is passed.
            byte[] pw = ve.ReadCustomProtectedUtf8("CertificatePassword");
            char[] pwChars = null;
            CertInspectionResult r;
            try
            {
                if (pw != null && pw.Length > 0) pwChars = Encoding.UTF8.GetChars(pw);
                r = CertificateInspector.InspectBytes(buf, pwChars == null ? ReadOnlySpan<char>.Empty : pwChars.AsSpan());
            }
            finally
            {
                if (pw != null && pw.Length > 0) CryptographicOperations.ZeroMemory(pw);
                if (pwChars != null && pwChars.Length > 0) Array.Clear(pwChars, 0, pwChars.Length);
            }

            DCertInspectorPanel.IsVisible = true;
            // For an unparseable certificate, the summary shows only where the data came from.
            if (!r.ValidFormat)
            {
                DCertStatusText.Text = "✕ " + UiStrings.Format("hygiene.state.error", m_lang, r.ErrorMessage);
                DCertStatusText.Foreground = ResolveThemeBrush("Warn");
                DCertSummaryText.Text = srcName;
                return;
            }

            // Expired and ExpiringSoon use the Warn brush. Any other expiry state is treated as
            // valid and shown with the Focus brush and the days remaining.
            if (r.ExpiryState == CertExpiryState.Expired)
            {
                DCertStatusText.Text = "✕ " + UiStrings.Get("cert.state.expired", m_lang);
                DCertStatusText.Foreground = ResolveThemeBrush("Warn");
            }
            else if (r.ExpiryState == CertExpiryState.ExpiringSoon)
            {
                DCertStatusText.Text = "▲ " + UiStrings.Format("cert.state.soon", m_lang, r.DaysRemaining);
                DCertStatusText.Foreground = ResolveThemeBrush("Warn");
            }
            else
            {
                DCertStatusText.Text = "✓ " + UiStrings.Format("cert.state.valid", m_lang, r.DaysRemaining);
                DCertStatusText.Foreground = ResolveThemeBrush("Focus");
            }

            // Builds a multi-line summary. The private-key flag, the key algorithm and size, the
            // thumbprint, the EKU line and the SAN line appear only when the inspection result has
            // that data. The expiry date is written as year-month-day in the invariant culture.
            StringBuilder sb = new StringBuilder();
            sb.Append("Archivo: ").Append(srcName).Append(" · Formato: ").Append(r.Format);
            if (r.HasPrivateKey) sb.Append(" · Con clave privada");
            sb.Append('\n').Append("Sujeto: ").Append(r.Subject);
            sb.Append('\n').Append("Emisor: ").Append(r.Issuer);
            sb.Append('\n').Append("Serie: ").Append(r.SerialHex).Append(" · Vence UTC: ")
              .Append(r.NotAfterUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (!String.IsNullOrEmpty(r.KeyAlgorithm))
                sb.Append(" · ").Append(r.KeyAlgorithm).Append(' ').Append(r.KeySizeBits).Append(" bit");
            if (!String.IsNullOrEmpty(r.Sha256Thumbprint))
                sb.Append('\n').Append("SHA-256: ").Append(r.Sha256Thumbprint);
            if (r.ExtendedKeyUsages.Count > 0)
                sb.Append('\n').Append("EKU: ").Append(string.Join(", ", r.ExtendedKeyUsages));
            if (r.SubjectAlternativeNames.Count > 0)
                sb.Append('\n').Append("SAN: ").Append(string.Join(", ", r.SubjectAlternativeNames));
            DCertSummaryText.Text = sb.ToString();
        }

        /// <summary>
        /// Does nothing while the session is closed. A click on an open panel only hides it; the
        /// report is recomputed only when the panel is opened.
        /// </summary>
        private void Hygiene_Click(object sender, RoutedEventArgs e)
        {
            if (!m_session.IsOpen) return;
            if (HygienePanel.IsVisible) { HygienePanel.IsVisible = false; return; }
            HygienePanel.IsVisible = true;
            RefreshHygienePanel();
        }

        private void HygieneClose_Click(object sender, RoutedEventArgs e)
        {
            HygienePanel.IsVisible = false;
        }

        /// <summary>
        /// Returns the report it shows so callers can check the state. bPreviewLoadingOnly returns
        /// a Loading report, and simulatedError returns an ErrorRecoverable report; both paths skip
        /// the session and the analyzer. Each path clears the findings list first.
        /// </summary>
        public VaultHygieneReport RefreshHygienePanel(bool bPreviewLoadingOnly = false, Exception simulatedError = null)
        {
            HygieneFindingsList.Children.Clear();

            if (bPreviewLoadingOnly)
            {
                HygieneStateText.Text = "◌ " + UiStrings.Get("hygiene.state.loading", m_lang);
                HygieneStateText.Foreground = ResolveThemeBrush("Focus");
                return new VaultHygieneReport { State = HygieneUiState.Loading };
            }

            if (simulatedError != null)
            {
                HygieneStateText.Text = "✕ " + UiStrings.Format("hygiene.state.error", m_lang, simulatedError.Message);
                HygieneStateText.Foreground = ResolveThemeBrush("Warn");
                return new VaultHygieneReport { State = HygieneUiState.ErrorRecoverable, ErrorMessage = simulatedError.Message };
            }

            // The switch below replaces this text for the four states it handles. Any other state
            // keeps the loading text with the previous foreground.
            HygieneStateText.Text = "◌ " + UiStrings.Get("hygiene.state.loading", m_lang);

            List<VaultEntry> entries = m_session.GetEntries(null, null);
            List<HygieneEntrySnapshot> snapshots = new List<HygieneEntrySnapshot>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                VaultEntry ve = entries[i];
                // Copies the plain metadata now but passes lambdas for the password and
                // certificate attachments, so the analyzer reads those secrets only when it calls
                // them. Each lambda captures the loop-local ve, so every snapshot reads its own
                // entry.
                snapshots.Add(new HygieneEntrySnapshot
                {
                    Uuid = ve.Uuid,
                    Title = ve.Title,
                    TypeId = ve.TypeId,
                    Expires = ve.Expires,
                    ExpiryTimeUtc = ve.ExpiryTimeUtc,
                    ReadPasswordUtf8 = () => ve.ReadPasswordUtf8(),
                    ReadCertAttachments = () => EnumerateCertAttachments(ve)
                });
            }

            VaultHygieneReport report = VaultHygieneAnalyzer.Analyze(snapshots);

            switch (report.State)
            {
                case HygieneUiState.Empty:
                    HygieneStateText.Text = "○ " + UiStrings.Get("hygiene.state.empty", m_lang);
                    HygieneStateText.Foreground = ResolveThemeBrush("Muted");
                    break;
                case HygieneUiState.Ideal:
                    HygieneStateText.Text = "✓ " + UiStrings.Format("hygiene.state.ideal", m_lang, report.Score);
                    HygieneStateText.Foreground = ResolveThemeBrush("Focus");
                    break;
                case HygieneUiState.WarningEdge:
                    HygieneStateText.Text = "▲ " + UiStrings.Format("hygiene.state.edge", m_lang,
                        report.WeakPasswordCount, report.ReusedPasswordCount,
                        report.ExpiredEntryCount, report.ExpiringCertificateCount);
                    HygieneStateText.Foreground = ResolveThemeBrush("Warn");
                    break;
                case HygieneUiState.ErrorRecoverable:
                    HygieneStateText.Text = "✕ " + UiStrings.Format("hygiene.state.error", m_lang, report.ErrorMessage);
                    HygieneStateText.Foreground = ResolveThemeBrush("Warn");
                    break;
            }

            // Shows at most 12 findings. For example, 15 findings give 12 rows plus a final "+3"
            // line, and 5 findings give 5 rows with no extra line.
            int maxRows = Math.Min(12, report.Findings.Count);
            for (int i = 0; i < maxRows; i++)
            {
                VaultHygieneFinding f = report.Findings[i];
                HygieneFindingsList.Children.Add(new TextBlock
                {
                    Text = "• " + f.EntryTitle + " [" + f.Kind + "]: " + f.Detail,
                    FontSize = 11.5,
                    Foreground = ResolveThemeBrush("Muted"),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            if (report.Findings.Count > maxRows)
            {
                HygieneFindingsList.Children.Add(new TextBlock
                {
                    Text = "+" + (report.Findings.Count - maxRows).ToString(CultureInfo.InvariantCulture),
                    FontSize = 11,
                    Foreground = ResolveThemeBrush("Muted")
                });
            }

            return report;
        }

        /// <summary>
        /// A lazy iterator: each attachment is read only when enumeration reaches it. It uses the
        /// same name filter as the certificate inspector but yields every match with data, not just
        /// the first.
        /// </summary>
        private static IEnumerable<ValueTuple<string, byte[]>> EnumerateCertAttachments(VaultEntry ve)
        {
            foreach (VaultAttachmentInfo ai in ve.GetAttachments())
            {
                if (!CertificateInspector.LooksLikeCertificateFile(ai.Name)) continue;
                byte[] b = ve.ReadAttachmentBytes(ai.Name);
                if (b != null && b.Length > 0) yield return new ValueTuple<string, byte[]>(ai.Name, b);
            }
        }

        /// <summary>
        /// Ignored while saving, locked or read-only. If AinCertBundlePickerAsync is set it
        /// replaces the file dialog. A cancelled pick returns an empty path and stops here.
        /// </summary>
        private async void ImportAinCertBundle_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusySaving || !m_session.IsOpen || m_session.IsReadOnly) return;

            string p = null;
            if (AinCertBundlePickerAsync != null)
            {
                p = await AinCertBundlePickerAsync();
            }
            else
            {
                p = await PickFileAsync(UiStrings.Get("cert.import_aincert", m_lang), "AINCERT JSON", new[] { "*.json" });
            }

            if (string.IsNullOrEmpty(p)) return;

            // Read and import errors, including the InvalidOperationException from the import's
            // own guard, are shown in the save banner instead of escaping this async void handler.
            try
            {
                string json = File.ReadAllText(p, Encoding.UTF8);
                ImportAinCertBundleFromJson(json);
            }
            catch (Exception ex)
            {
                ShowSaveBanner(ex.Message, true);
            }
        }

        /// <summary>
        /// Repeats the handler's guard and throws instead of returning, since this public method
        /// can be called without the button. The title is the subject, or the suggested file name
        /// if the subject is blank. A NotAfterUtc of MinValue means no expiry: Expires is false,
        /// ExpiryTimeUtc is null and CertExpiry is empty.
        /// </summary>
        public VaultEntry ImportAinCertBundleFromJson(string json, string password = null)
        {
            if (!m_session.IsOpen || m_session.IsReadOnly || IsBusySaving)
                throw new InvalidOperationException("Vault is locked or read-only.");

            var bundle = CertificateInspector.ParseAinCertVaultBundle(json, password == null ? ReadOnlySpan<char>.Empty : password.AsSpan());

            VaultEntryFields f = new VaultEntryFields { TypeId = "certificate" };
            f.Title = !String.IsNullOrWhiteSpace(bundle.Subject) ? bundle.Subject : bundle.SuggestedFileName;
            f.Expires = bundle.NotAfterUtc != DateTimeOffset.MinValue;
            f.ExpiryTimeUtc = bundle.NotAfterUtc == DateTimeOffset.MinValue ? null : bundle.NotAfterUtc.UtcDateTime;
            f.CustomFields = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Issuer"] = bundle.Issuer,
                ["Subject"] = bundle.Subject,
                ["CertificateFile"] = bundle.SuggestedFileName,
                ["CertExpiry"] = bundle.NotAfterUtc == DateTimeOffset.MinValue ? String.Empty : bundle.NotAfterUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };

            VaultEntry ve;
            // If the current entry is a certificate, the bundle overwrites its fields but keeps
            // its existing title. Otherwise a new entry is created in the selected group, or with
            // a null group if none is selected, with an empty password.
            if (m_entry != null && String.Equals(m_entry.TypeId, "certificate", StringComparison.OrdinalIgnoreCase))
            {
                f.Title = m_entry.Title;
                ve = m_session.EditEntry(m_entry, f, (byte[]?)null);
            }
            else
            {
                GroupRow gr = GroupList.SelectedItem as GroupRow;
                ve = m_session.CreateEntry(gr != null ? gr.Group : null, f, new byte[0]);
            }

            // The bundle bytes are attached after the entry exists, under the suggested file name.
            // RefreshGroups then re-selects the entry by its Uuid, and the hygiene report is
            // recomputed only if its panel is open.
            m_session.SetEntryAttachment(ve, bundle.SuggestedFileName, bundle.AttachmentBytes);
            RefreshGroups(null, ve.Uuid);
            UpdateUiState();
            if (HygienePanel.IsVisible) RefreshHygienePanel();

            // Only the language code "en" gets the English message; every other language gets the
            // Spanish one.
            ShowSaveBanner(m_lang == "en" ? "Imported AINCERT certificate: " + bundle.Subject : "Certificado AINCERT importado: " + bundle.Subject, false);
            return ve;
        }

        private void LoadAndStartTotp(VaultEntry ve)
        {
            byte[] seedU8 = ve.ReadCustomProtectedUtf8("TotpSecret");
            if (seedU8 == null || seedU8.Length == 0) return;

            // Sized with GetCharCount so the decode fits exactly. The count returned by GetChars
            // still bounds the span.
            char[] chars = new char[Encoding.UTF8.GetCharCount(seedU8)];
            try
            {
                int count = Encoding.UTF8.GetChars(seedU8, 0, seedU8.Length, chars, 0);
                ReadOnlySpan<char> sp = new ReadOnlySpan<char>(chars, 0, count).Trim();
                if (sp.IsEmpty) return;

                if (sp.StartsWith("otpauth://".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    m_activeTotpKey = OtpAuthUri.Parse(sp);
                }
                else
                {
                    byte[] decoded = Base32.Decode(sp);
                    m_activeTotpKey = new TotpKey(decoded, new TotpSettings());
                }

                // The panel must be visible before UpdateTotpDisplay runs, because that method
                // stops the timer and returns while the panel is hidden.
                DTotpPanel.IsVisible = true;
                UpdateTotpDisplay();
                m_tmTotp.Start();
            }
            catch (OtpFormatException)
            {
                DTotpCodeText.Text = "TOTP inválido";
                DTotpCountdownText.Text = string.Empty;
                DTotpPanel.IsVisible = true;
            }
            finally
            {
                ByteUtil.ZeroMemory(seedU8);
                Array.Clear(chars, 0, chars.Length);
            }
        }

        /// <summary>
        /// Stops the timer when there is no usable key or when the TOTP panel or vault view is
        /// hidden, so it does not tick unseen. Any exception from code generation also stops it and
        /// leaves the last shown code in place.
        /// </summary>
        private void UpdateTotpDisplay()
        {
            if (m_activeTotpKey == null || m_activeTotpKey.IsDisposed || !DTotpPanel.IsVisible || !VaultView.IsVisible)
            {
                m_tmTotp.Stop();
                return;
            }

            try
            {
                string code = m_activeTotpKey.GetCode(SystemOtpClock.Instance);
                int rem = m_activeTotpKey.SecondsRemaining(SystemOtpClock.Instance);
                DTotpCodeText.Text = code;
                DTotpCountdownText.Text = UiStrings.Format("detail.totp_remaining", m_lang, rem);
            }
            catch (Exception)
            {
                m_tmTotp.Stop();
            }
        }

        private async void CopyTotp_Click(object sender, RoutedEventArgs e)
        {
            if (m_activeTotpKey == null || m_activeTotpKey.IsDisposed) return;
            // Generates a fresh code at click time instead of copying the displayed text, which
            // may belong to the previous time step.
            string code = m_activeTotpKey.GetCode(SystemOtpClock.Instance);
            await CopyCharsAsync(code.ToCharArray(), "TOTP");
        }

        /// <summary>
        /// Runs two passes. The first renders template fields in definition order, skipping
        /// standard fields and the TOTP secret, which the TOTP panel shows. The second renders
        /// stored keys the template lacks, except the two internal keys; each uses its key as the
        /// label and no masking. A field counts as protected if either the template or the entry
        /// marks it so.
        /// </summary>
        private void RenderDetailCustomFields(VaultEntry ve, EntryTypeDefinition def)
        {
            HashSet<string> inDef = new HashSet<string>(StringComparer.Ordinal);
            foreach (EntryFieldTemplate tpl in def.Fields)
            {
                inDef.Add(tpl.Key);
                if (tpl.IsStandardField || tpl.Kind == EntryFieldKind.TotpSecret) continue;
                string label = tpl.GetLabel(m_lang);
                bool isPw = tpl.IsProtected || ve.IsCustomFieldProtected(tpl.Key);
                AddDetailFieldRow(ve, tpl.Key, label, isPw, tpl.IsMaskedDisplay);
            }

            var extra = ve.GetCustomFieldKeys();
            foreach (string k in extra)
            {
                if (inDef.Contains(k)) continue;
                if (string.Equals(k, "_securekey_type", StringComparison.Ordinal) ||
                    string.Equals(k, "_securekey_custom_schema", StringComparison.Ordinal)) continue;

                AddDetailFieldRow(ve, k, k, ve.IsCustomFieldProtected(k), false);
            }
        }

        /// <summary>
        /// Adds a row only when the field has a value. The default display depends on the field:
        /// the Mask constant for protected, unmasked fields; the masked form of the decrypted text
        /// for protected, masked fields; and the plain or masked visible text otherwise.
        /// </summary>
        private void AddDetailFieldRow(VaultEntry ve, string strKey, string strLabel, bool bProtected, bool bMaskedDisplay)
        {
            bool hasVal = false;
            if (bProtected)
            {
                byte[] pb = ve.ReadCustomProtectedUtf8(strKey);
                if (pb != null && pb.Length > 0) hasVal = true;
                if (pb != null) ByteUtil.ZeroMemory(pb);
            }
            else if (!string.IsNullOrEmpty(ve.ReadCustomVisibleField(strKey)))
            {
                hasVal = true;
            }
            if (!hasVal) return;

            string strDefaultDisplay = Mask;
            if (!bProtected)
            {
                string raw = ve.ReadCustomVisibleField(strKey);
                strDefaultDisplay = FormatMaskedOrPlain(strKey, raw, bMaskedDisplay);
            }
            else if (bMaskedDisplay)
            {
                byte[] pb = ve.ReadCustomProtectedUtf8(strKey);
                try
                {
                    string txt = Encoding.UTF8.GetString(pb);
                    strDefaultDisplay = FormatMaskedOrPlain(strKey, txt, true);
                }
                finally
                {
                    ByteUtil.ZeroMemory(pb);
                }
            }

            TextBlock lblTb = new TextBlock { Text = strLabel };
            lblTb.Classes.Add("label");
            DCustomFieldsList.Children.Add(lblTb);

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            // Columns are the stretching value, an optional reveal button and the copy button. col
            // therefore puts the copy button in column 1 without reveal and column 2 with it.
            if (bProtected || bMaskedDisplay)
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            TextBlock valTb = new TextBlock { Text = strDefaultDisplay, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            row.Children.Add(valTb);

            int col = 1;
            if (bProtected || bMaskedDisplay)
            {
                // The revealed flag is captured per row. Each reveal re-reads the current value,
                // and hiding restores the default display computed when the row was built.
                bool bFieldRevealed = false;
                Button btnRev = new Button { Content = UiStrings.Get("detail.reveal", m_lang), Margin = new Thickness(6, 0, 6, 0) };
                btnRev.Click += (s, ev) =>
                {
                    bFieldRevealed = !bFieldRevealed;
                    if (bFieldRevealed)
                    {
                        if (bProtected)
                        {
                            byte[] pb = ve.ReadCustomProtectedUtf8(strKey);
                            try { valTb.Text = Encoding.UTF8.GetString(pb); }
                            finally { ByteUtil.ZeroMemory(pb); }
                        }
                        else
                        {
                            valTb.Text = ve.ReadCustomVisibleField(strKey);
                        }
                        btnRev.Content = UiStrings.Get("detail.hide", m_lang);
                    }
                    else
                    {
                        valTb.Text = strDefaultDisplay;
                        btnRev.Content = UiStrings.Get("detail.reveal", m_lang);
                    }
                };
                Grid.SetColumn(btnRev, col++);
                row.Children.Add(btnRev);
            }

            Button btnCopy = new Button { Content = UiStrings.Get("detail.copy", m_lang) };
            btnCopy.Click += async (s, ev) =>
            {
                if (bProtected)
                {
                    byte[] pb = ve.ReadCustomProtectedUtf8(strKey);
                    char[] chars = null;
                    try
                    {
                        // An empty protected value copies nothing. The finally block still runs
                        // and zeroes the buffer.
                        if (pb.Length == 0) return;
                        chars = new char[Encoding.UTF8.GetCharCount(pb)];
                        Encoding.UTF8.GetChars(pb, 0, pb.Length, chars, 0);
                        await CopyCharsAsync(chars, strLabel);
                    }
                    finally
                    {
                        ByteUtil.ZeroMemory(pb);
                        if (chars != null) Array.Clear(chars, 0, chars.Length);
                    }
                }
                else
                {
                    // Visible values go to CopySecret as a string. Protected ones go through char
                    // buffers that are cleared afterwards.
                    CopySecret(ve.ReadCustomVisibleField(strKey), strLabel);
                }
            };
            Grid.SetColumn(btnCopy, col);
            row.Children.Add(btnCopy);
            DCustomFieldsList.Children.Add(row);
        }

        /// <summary>
        /// Returns the raw value when masking is off or the value is empty. Keys containing "IBAN"
        /// in any case, such as "BankIban", use MaskIban; every other masked key uses
        /// MaskCardNumber.
        /// </summary>
        private static string FormatMaskedOrPlain(string strKey, string strRaw, bool bMasked)
        {
            if (!bMasked || string.IsNullOrEmpty(strRaw)) return strRaw;
            if (strKey.IndexOf("IBAN", StringComparison.OrdinalIgnoreCase) >= 0)
                return EntryTypeCatalog.MaskIban(strRaw);
            return EntryTypeCatalog.MaskCardNumber(strRaw);
        }
    }
}
