/*
 * Builds the entry editor's custom-field rows, reads them back for saving and change detection,
 * and drives the About overlay. RebuildDynamicFieldsForType captures what the user has typed,
 * clears the rows, and recreates them from three sources in turn: the type definition, the entry's
 * stored custom keys, and fields added this session. Later sources skip keys already shown and
 * keys in m_removedCustomKeys. AddDynamicFieldRow builds a secret box or a text box and records it
 * in m_dynamicEditFields, which CollectRichEditFields and HasPendingRichEditorInput later read.
 * The About notices come from a file on disk, then an embedded resource, then a localized fallback
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Syvanix.SecureKey.Core;
using Syvanix.SecureKey.Shared;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Syvanix.SecureKey.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the rows for def while carrying typed values across, so switching type or adding a
    /// field keeps unsaved input; veSource supplies stored values and is null for a new entry.
    /// </summary>
    private void RebuildDynamicFieldsForType(EntryTypeDefinition def, VaultEntry? veSource)
    {
        // Every visible box's text is captured, but only secret boxes marked Dirty are, so
        // untouched secrets are reread from the entry rather than copied through memory.
        var dVisible = new Dictionary<string, string>(StringComparer.Ordinal);
        var dProtect = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            foreach (DynamicEditField df in m_dynamicEditFields)
            {
                if (df.IsProtected && df.ProtectedBox != null && df.Dirty)
                {
                    // These byte arrays are zeroed in the finally block once the new rows exist.
                    dProtect[df.Template.Key] = df.ProtectedBox.GetUtf8();
                }
                else if (!df.IsProtected && df.VisibleBox != null)
                {
                    dVisible[df.Template.Key] = df.VisibleBox.Text ?? string.Empty;
                }
            }

            // This must come after the capture loop, because clearing drops the old controls the
            // values are read from.
            ClearDynamicEditControls();
            // Keys that already have a row; the entry-key and session-field loops check it, so a
            // stored key or a re-added key never gets a second row beside the template's.
            var added = new HashSet<string>(StringComparer.Ordinal);

            // Campos definidos por la plantilla (sin estándar ni marcados como eliminados)
            foreach (EntryFieldTemplate ft in def.Fields)
            {
                // Standard fields and TOTP fields get no dynamic row here.
                if (ft.IsStandardField || ft.Kind == EntryFieldKind.Totp)
                {
                    continue;
                }

                if (m_removedCustomKeys.Contains(ft.Key))
                {
                    continue;
                }

                added.Add(ft.Key);
                AddDynamicFieldRow(ft, veSource, dVisible, dProtect, false);
            }

            // Campos custom existentes en la entrada que no están en la plantilla inicial
            if (veSource != null)
            {
                foreach (string key in veSource.GetCustomFieldKeys())
                {
                    if (added.Contains(key) || m_removedCustomKeys.Contains(key))
                    {
                        continue;
                    }

                    // These two reserved keys are never offered as editable rows.
                    if (string.Equals(key, "_securekey_type", StringComparison.Ordinal)
                        || string.Equals(key, "_securekey_custom_schema", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    added.Add(key);
                    // A stored key outside the template gets a template made on the fly, with the
                    // key in all three string arguments and a kind that follows whether the entry
                    // marks it protected.
                    bool bProt = veSource.IsCustomFieldProtected(key);
                    var ft = new EntryFieldTemplate(
                        key,
                        key,
                        key,
                        bProt ? EntryFieldKind.Protected : EntryFieldKind.Text,
                        bProt,
                        false,
                        false);
                    AddDynamicFieldRow(ft, veSource, dVisible, dProtect, true);
                }
            }

            // Campos recién añadidos en esta sesión
            foreach (EntryFieldTemplate ft in m_extraCustomTemplates)
            {
                if (added.Contains(ft.Key) || m_removedCustomKeys.Contains(ft.Key))
                {
                    continue;
                }

                added.Add(ft.Key);
                AddDynamicFieldRow(ft, veSource, dVisible, dProtect, true);
            }

            // The builder panel shows for the "custom" type, for user-defined types, or whenever
            // fields were added this session, whatever the selected type.
            EditCustomBuilderPanel.IsVisible = def.Id == "custom" || def.IsUserCustom || m_extraCustomTemplates.Count > 0;
        }
        finally
        {
            // Runs even if building a row throws, so every captured secret is wiped either way.
            foreach (byte[] b in dProtect.Values)
            {
                if (b != null)
                {
                    ByteUtil.ZeroMemory(b);
                }
            }
        }
    }

    /// <summary>
    /// A row's value comes from the preserved input of the previous rows first, then from veSource,
    /// else it stays empty; bAddedCustom marks rows that did not come from the type definition.
    /// </summary>
    private void AddDynamicFieldRow(
        EntryFieldTemplate ft,
        VaultEntry? veSource,
        Dictionary<string, string> dPreservedVisible,
        Dictionary<string, byte[]> dPreservedProtected,
        bool bAddedCustom)
    {
        var container = new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
        var label = new TextBlock { Text = ft.GetLabel(m_lang), Classes = { "label" }, Margin = new Thickness(0, 4, 0, 2) };
        container.Children.Add(label);

        // A field is protected if the template says so or the entry already stores it protected,
        // so a stored secret stays masked even under a template that lists it as text.
        var df = new DynamicEditField
        {
            Template = ft,
            IsProtected = ft.IsProtected || (veSource?.IsCustomFieldProtected(ft.Key) == true),
            IsAddedCustom = bAddedCustom,
            Container = container
        };

        if (df.IsProtected)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var seb = new SecretEditBox();
            if (dPreservedProtected.TryGetValue(ft.Key, out byte[]? preserved))
            {
                seb.LoadUtf8(preserved);
                // A secret is only preserved if it was Dirty, so it stays Dirty; otherwise
                // CollectRichEditFields would skip it for an existing entry and the typed value
                // would be lost.
                df.Dirty = true;
            }
            else if (veSource != null)
            {
                // The stored bytes are zeroed in the finally block whether or not loading throws;
                // an empty value leaves the box blank.
                byte[] cur = veSource.ReadCustomProtectedUtf8(ft.Key);
                try
                {
                    if (cur.Length > 0)
                    {
                        seb.LoadUtf8(cur);
                    }
                }
                finally
                {
                    ByteUtil.ZeroMemory(cur);
                }
            }

            // For an existing entry, CollectRichEditFields sends a protected value only when this
            // flag is set.
            seb.Changed += (_, _) => { df.Dirty = true; };
            grid.Children.Add(seb);
            var btnRev = new Button { Content = UiStrings.Get("detail.reveal", m_lang), Margin = new Thickness(6, 0, 0, 0) };
            // Toggles masking and swaps the button text between the localized reveal and hide
            // labels.
            btnRev.Click += (_, _) =>
            {
                seb.Revealed = !seb.Revealed;
                btnRev.Content = UiStrings.Get(seb.Revealed ? "detail.hide" : "detail.reveal", m_lang);
            };
            Grid.SetColumn(btnRev, 1);
            grid.Children.Add(btnRev);
            var btnGen = new Button { Content = "🎲", Margin = new Thickness(6, 0, 0, 0) };
            // Fills the box with a password from default options and marks the row Dirty directly.
            btnGen.Click += (_, _) =>
            {
                seb.Generate(new PasswordGenOptions());
                df.Dirty = true;
            };
            Grid.SetColumn(btnGen, 2);
            grid.Children.Add(btnGen);
            df.ProtectedBox = seb;
            df.RevealButton = btnRev;
            container.Children.Add(grid);
        }
        else
        {
            // Multiline fields accept Enter, wrap, and start at 64 units tall instead of 32.
            var tb = new TextBox
            {
                AcceptsReturn = ft.Kind == EntryFieldKind.Multiline,
                TextWrapping = ft.Kind == EntryFieldKind.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = ft.Kind == EntryFieldKind.Multiline ? 64 : 32
            };
            if (dPreservedVisible.TryGetValue(ft.Key, out string? v))
            {
                tb.Text = v;
                // As for secrets, a carried-over value that differs from what is stored stays
                // Dirty.
                df.Dirty = v != veSource?.ReadCustomVisibleField(ft.Key);
            }
            else if (veSource != null)
            {
                tb.Text = veSource.ReadCustomVisibleField(ft.Key);
            }

            // Subscribed after the initial Text is set, so loading the value does not mark the row
            // Dirty through this handler.
            tb.TextChanged += (_, _) => { df.Dirty = true; };
            df.VisibleBox = tb;
            container.Children.Add(tb);
        }

        // The list keeps panel order, and SaveCustomTemplate_Click saves the field templates in
        // this same order.
        m_dynamicEditFields.Add(df);
        EditDynamicFieldsPanel.Children.Add(container);
    }

    /// <summary>
    /// An empty or blank name shows an error and adds nothing. The kind comes from the combo,
    /// defaulting to Text, and only the Protected kind is protected. The key is taken out of
    /// m_removedCustomKeys so a removed key can come back. The rebuild then uses the selected type,
    /// or the "custom" definition when none is selected; a key that already has a row is skipped
    /// there through the added set.
    /// </summary>
    private void AddCustomField_Click(object? sender, RoutedEventArgs e)
    {
        string strKey = (NewCustomKeyBox.Text ?? string.Empty).Trim();
        if (strKey.Length == 0)
        {
            EntryFormErrorText.Text = "Indique un nombre para el campo propio.";
            EntryFormErrorText.IsVisible = true;
            return;
        }

        var ch = NewCustomKindCombo.SelectedItem as KindChoice;
        EntryFieldKind kind = ch?.Kind ?? EntryFieldKind.Text;
        bool isProtected = kind == EntryFieldKind.Protected;
        var ft = new EntryFieldTemplate(strKey, strKey, strKey, kind, isProtected, false, false);
        m_extraCustomTemplates.Add(ft);
        m_removedCustomKeys.Remove(strKey);
        NewCustomKeyBox.Text = string.Empty;
        EntryFormErrorText.IsVisible = false;

        TypeChoice? tc = EditTypeCombo.SelectedItem as TypeChoice;
        EntryTypeDefinition def = tc?.Definition ?? EntryTypeCatalog.GetById("custom", m_customTemplates);
        RebuildDynamicFieldsForType(def, m_editingEntry);
    }

    /// <summary>
    /// Saves only the field definitions of the current rows, not their values. Ids match
    /// case-insensitively, so "Mi Banco" and "mi banco!" both slug to "mi-banco" and the second
    /// save replaces the first. The list is written to CustomTemplatesFilePath or the default path,
    /// and the type combo is then repopulated with "custom:" plus the id selected.
    /// </summary>
    private void SaveCustomTemplate_Click(object? sender, RoutedEventArgs e)
    {
        string strName = (CustomTemplateNameBox.Text ?? string.Empty).Trim();
        if (strName.Length == 0)
        {
            EntryFormErrorText.Text = "Indique un nombre para guardar la plantilla.";
            EntryFormErrorText.IsVisible = true;
            return;
        }

        var ct = new CustomEntryTemplate
        {
            Id = SlugifyTemplateId(strName),
            Name = strName
        };
        foreach (DynamicEditField df in m_dynamicEditFields)
        {
            ct.Fields.Add(df.Template);
        }

        EnsureCustomTemplatesLoaded();
        m_customTemplates.RemoveAll(t => string.Equals(t.Id, ct.Id, StringComparison.OrdinalIgnoreCase));
        m_customTemplates.Add(ct);
        string path = CustomTemplatesFilePath ?? CustomEntryTemplateStore.DefaultFilePath();
        CustomEntryTemplateStore.Save(m_customTemplates, path);
        CustomTemplateNameBox.Text = string.Empty;
        EntryFormErrorText.IsVisible = false;
        PopulateTypeCombo("custom:" + ct.Id);
        ShowSaveBanner("Plantilla guardada: «" + ct.Name + "».", false);
    }

    /// <summary>
    /// Lowercases, keeps only ASCII letters and digits, and turns each run of other characters into
    /// one hyphen, never leading. Accented letters count as separators: "Tarjeta Crédito 2" gives
    /// "tarjeta-cr-dito-2". A name with no kept characters gives "custom".
    /// </summary>
    private static string SlugifyTemplateId(string strName)
    {
        var sb = new StringBuilder();
        string l = strName.ToLowerInvariant();
        foreach (char c in l)
        {
            if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9')
            {
                sb.Append(c);
            }
            else if (sb.Length > 0 && sb[sb.Length - 1] != '-')
            {
                sb.Append('-');
            }
        }

        string r = sb.ToString().Trim('-');
        return r.Length > 0 ? r : "custom";
    }

    /// <summary>
    /// Fills f from the editor and hands secret values out through dProtCustom as byte arrays the
    /// caller receives. The expiry date is parsed before any secret is copied, so an invalid date
    /// throws with dProtCustom still empty.
    /// </summary>
    private void CollectRichEditFields(VaultEntryFields f, out IDictionary<string, byte[]> dProtCustom)
    {
        dProtCustom = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        f.TypeId = GetSelectedEditTypeId();

        if (f.CustomFields == null)
        {
            f.CustomFields = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        if (f.RemoveCustomFields == null)
        {
            f.RemoveCustomFields = new List<string>();
        }

        var agTags = new List<string>();
        // Tags are split on commas, trimmed, and empty or exact duplicate tags are dropped with
        // first-seen order kept: "a, b,,a , c" gives a, b, c.
        foreach (string part in (EditTagsBox.Text ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string t = part.Trim();
            if (t.Length > 0 && !agTags.Contains(t))
            {
                agTags.Add(t);
            }
        }

        f.Tags = agTags;

        // An indeterminate check state counts as unchecked. If the box is checked but the date
        // text is empty, Expires is set while ExpiryTimeUtc keeps whatever f already held.
        bool bExp = EditExpiresCheck.IsChecked.GetValueOrDefault();
        f.Expires = bExp;
        if (bExp)
        {
            string strDate = (EditExpiryBox.Text ?? string.Empty).Trim();
            if (strDate.Length > 0)
            {
                // Only the exact yyyy-MM-dd form in the invariant culture is accepted, and it is
                // read as midnight UTC.
                if (!DateTime.TryParseExact(
                        strDate,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out DateTime dtU))
                {
                    throw new ArgumentException("Fecha de caducidad inválida; use AAAA-MM-DD.");
                }

                f.ExpiryTimeUtc = dtU;
            }
        }

        foreach (DynamicEditField df in m_dynamicEditFields)
        {
            if (df.IsProtected)
            {
                // A new entry gets every protected value, empty ones included; an existing entry
                // gets only rows marked Dirty, so untouched stored secrets are left as they are.
                // Visible fields are always written.
                if (m_editingEntry == null || df.Dirty)
                {
                    dProtCustom[df.Template.Key] = df.ProtectedBox!.GetUtf8();
                }
            }
            else
            {
                f.CustomFields[df.Template.Key] = df.VisibleBox!.Text ?? string.Empty;
            }
        }

        // Removed keys are appended to whatever list f already held.
        foreach (string rKey in m_removedCustomKeys)
        {
            f.RemoveCustomFields.Add(rKey);
        }
    }

    /// <summary>
    /// A new entry has pending input if the tags box holds any non-blank text, expiry is checked,
    /// or any row is non-empty. An existing entry is compared on type id, ignoring case, then on
    /// the expiry flag, the date text, the tags text, and finally any Dirty row.
    /// </summary>
    private bool HasPendingRichEditorInput()
    {
        if (m_editingEntry == null)
        {
            if (!string.IsNullOrWhiteSpace(EditTagsBox.Text) || (EditExpiresCheck.IsChecked ?? false))
            {
                return true;
            }

            foreach (DynamicEditField df in m_dynamicEditFields)
            {
                if (df.IsProtected && df.ProtectedBox != null && !df.ProtectedBox.IsEmpty)
                {
                    return true;
                }

                if (!df.IsProtected && df.VisibleBox != null && !string.IsNullOrEmpty(df.VisibleBox.Text))
                {
                    return true;
                }
            }

            return false;
        }

        if (!string.Equals(GetSelectedEditTypeId(), m_editingEntry.TypeId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if ((EditExpiresCheck.IsChecked ?? false) != m_editingEntry.Expires)
        {
            return true;
        }

        // The date is compared as the editor shows it, so changing only the day counts too.
        if (m_editingEntry.Expires && !string.Equals((EditExpiryBox.Text ?? string.Empty).Trim(),
                m_editingEntry.ExpiryTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            return true;
        }

        // Stored tags are joined with ", ", so typing "a,b" for stored a and b counts as a change.
        string strCur = m_editingEntry.Tags != null ? string.Join(", ", m_editingEntry.Tags) : string.Empty;
        if (!string.Equals((EditTagsBox.Text ?? string.Empty).Trim(), strCur, StringComparison.Ordinal))
        {
            return true;
        }

        foreach (DynamicEditField df in m_dynamicEditFields)
        {
            if (df.Dirty)
            {
                return true;
            }
        }

        return false;
    }

    // --- Panel / dialog "Acerca de" ---
    private void About_Click(object? sender, RoutedEventArgs e) => OpenAboutDialog();
    private void CloseAbout_Click(object? sender, RoutedEventArgs e) => CloseAboutDialog();

    /// <summary>
    /// Flips between the two notice files and refreshes the labels so the button names the file not
    /// currently shown.
    /// </summary>
    private void AboutLoadThirdParty_Click(object? sender, RoutedEventArgs e)
    {
        m_bAboutShowingThirdParty = !m_bAboutShowingThirdParty;
        PopulateAboutLabels();
        PopulateAboutNotices(m_bAboutShowingThirdParty);
    }

    /// <summary>
    /// Opening always starts on NOTICE.txt, whatever was shown the last time the overlay was open.
    /// </summary>
    public void OpenAboutDialog()
    {
        m_bAboutShowingThirdParty = false;
        PopulateAboutLabels();
        PopulateAboutNotices(false);
        AboutOverlay.IsVisible = true;
    }

    public void CloseAboutDialog()
    {
        AboutOverlay.IsVisible = false;
    }

    private void PopulateAboutLabels()
    {
        // Any language other than "en" gets the Spanish text.
        bool en = m_lang == "en";
        AboutTitleText.Text = UiStrings.Get("about.title", m_lang);
        AboutVersionText.Text = "SYVANIX SecureKey · v1.0.0 · SkiaSharp 4.156.1 · branding-v2.20261103.1";
        AboutSummaryText.Text = en
            ? "Sovereign proprietary credential vault by SYVANIX Global Intelligence over a clean-room .NET 10 engine (.askey AES-256-GCM + PBKDF2-SHA512), with clean-room .kdbx migration importer, in-memory X.509 AINCERT inspector and local agentic MCP server. Built over MIT permissive components (Avalonia UI 11.3.23, SkiaSharp 4.156.1). Canon SHA-256: 54c489c7659f79e4205ee7f7fbc965e39d525e7d0ed4d827985c5e0e8956664a."
            : "Bóveda criptográfica propietaria y soberana de SYVANIX Global Intelligence sobre motor clean-room .NET 10 (.askey AES-256-GCM + PBKDF2-SHA512), con importador clean-room de migración .kdbx, inspector X.509 AINCERT en memoria y servidor MCP agéntico local. Componentes permisivos MIT (Avalonia UI 11.3.23, SkiaSharp 4.156.1). Canon SHA-256: 54c489c7659f79e4205ee7f7fbc965e39d525e7d0ed4d827985c5e0e8956664a.";
        AboutLoadThirdPartyBtn.Content = m_bAboutShowingThirdParty
            ? (en ? "View NOTICE.txt" : "Ver NOTICE.txt")
            : (en ? "View full third-party notices" : "Ver avisos de terceros");
        CloseAboutBtn.Content = en ? "Close" : "Cerrar";
    }

    /// <summary>
    /// A read error on the disk file falls through to the embedded resource, and a missing or
    /// failing resource falls through to the localized about text followed by the list of document
    /// names.
    /// </summary>
    private void PopulateAboutNotices(bool bThirdParty)
    {
        string strFile = bThirdParty ? "THIRD-PARTY-NOTICES.md" : "NOTICE.txt";
        string? path = FindAppDocFile(strFile);
        if (path != null)
        {
            try
            {
                AboutNoticesBox.Text = File.ReadAllText(path, Encoding.UTF8);
                return;
            }
            catch (Exception)
            {
                // fallback a recurso embebido
            }
        }

        try
        {
            using Stream? s = typeof(MainWindow).Assembly.GetManifestResourceStream("Syvanix.SecureKey.App.Docs." + strFile);
            if (s != null)
            {
                using var sr = new StreamReader(s, Encoding.UTF8);
                AboutNoticesBox.Text = sr.ReadToEnd();
                return;
            }
        }
        catch (Exception)
        {
            // sin recurso
        }

        AboutNoticesBox.Text = UiStrings.Get("about.body", m_lang)
            + Environment.NewLine
            + "LICENSE.txt · NOTICE.txt · THIRD-PARTY-NOTICES.md";
    }

    /// <summary>
    /// Searches the application base directory, then the SECUREKEY_REPO_ROOT variable, then the
    /// current directory, skipping blank roots. Each root and up to five of its parents are
    /// checked, six directories in all, and the first existing file wins; from a/b/c/d/e/f/g the
    /// search checks g, f, e, d, c and b.
    /// </summary>
    private static string? FindAppDocFile(string strFileName)
    {
        var roots = new[]
        {
            AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable("SECUREKEY_REPO_ROOT"),
            Directory.GetCurrentDirectory()
        };
        foreach (string? root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            var di = new DirectoryInfo(root);
            for (int i = 0; i < 6 && di != null; i++)
            {
                string p = Path.Combine(di.FullName, strFileName);
                if (File.Exists(p))
                {
                    return p;
                }

                di = di.Parent;
            }
        }

        return null;
    }
}
