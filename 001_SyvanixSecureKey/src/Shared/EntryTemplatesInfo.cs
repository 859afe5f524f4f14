/*
 * Describes entry types, which are read-only from outside once built, with Spanish and English
 * names and a list of field templates. EntryFieldTemplate and EntryTypeDefinition fill missing
 * text from the other language or from the key. Both pick a language through the same IsEnglish
 * test. CustomEntryTemplate is the mutable, user-edited form, and ToDefinition turns it into an
 * EntryTypeDefinition.
 */
using System;
using System.Collections.Generic;

namespace Syvanix.SecureKey.Shared;

/// <summary>
/// Metadata for one field of an entry type.
/// </summary>
public sealed class EntryFieldTemplate
{
    public string Key { get; private set; }

    public string LabelEs { get; private set; }

    public string LabelEn { get; private set; }

    public EntryFieldKind Kind { get; private set; }

    public bool IsProtected { get; private set; }

    /// <summary>
    /// Whether the value is shown masked by default.
    /// </summary>
    public bool IsMaskedDisplay { get; private set; }

    /// <summary>
    /// True for standard fields shown on every entry template.
    /// </summary>
    public bool IsStandardField { get; private set; }

    public EntryFieldTemplate(
        string strKey,
        string strLabelEs,
        string strLabelEn,
        EntryFieldKind kind,
        bool bProtected = false,
        bool bMaskedDisplay = false,
        bool bStandardField = false)
    {
        // Null fallbacks chain: a missing Spanish label becomes the key, and a missing English
        // label becomes the Spanish label.
        Key = strKey ?? string.Empty;
        LabelEs = strLabelEs ?? Key;
        LabelEn = strLabelEn ?? LabelEs;
        Kind = kind;
        // A Protected kind forces IsProtected even when bProtected is false, while masked display
        // is set independently of both.
        IsProtected = bProtected || kind == EntryFieldKind.Protected;
        IsMaskedDisplay = bMaskedDisplay;
        IsStandardField = bStandardField;
    }

    public string GetLabel(string strLang)
    {
        return IsEnglish(strLang) ? LabelEn : LabelEs;
    }

    internal static bool IsEnglish(string strLang)
    {
        // Any tag starting with "en" in any case, such as "en-GB" or "EN", picks English. Null,
        // empty and every other tag pick Spanish.
        return !string.IsNullOrEmpty(strLang) && strLang.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// One entry type with its list of fields.
/// </summary>
public sealed class EntryTypeDefinition
{
    public int Number { get; private set; }

    public string Id { get; private set; }

    public string NameEs { get; private set; }

    public string NameEn { get; private set; }

    public string IconKey { get; private set; }

    public bool IsUserCustom { get; private set; }

    public IList<EntryFieldTemplate> Fields { get; private set; }

    public EntryTypeDefinition(
        int nNumber,
        string strId,
        string strNameEs,
        string strNameEn,
        string strIconKey,
        IList<EntryFieldTemplate> lFields,
        bool bUserCustom = false)
    {
        Number = nNumber;
        Id = strId ?? "login";
        NameEs = strNameEs ?? Id;
        NameEn = strNameEn ?? NameEs;
        IconKey = strIconKey ?? "key";
        IsUserCustom = bUserCustom;

        // Fields are copied into a new read-only list, so later changes to the caller's list never
        // show here. A null list gives an empty one.
        var lCopy = new List<EntryFieldTemplate>();
        if (lFields != null)
        {
            lCopy.AddRange(lFields);
        }

        Fields = lCopy.AsReadOnly();
    }

    public string GetName(string strLang)
    {
        return EntryFieldTemplate.IsEnglish(strLang) ? NameEn : NameEs;
    }

    /// <summary>
    /// True for the password field and for fields flagged as protected.
    /// </summary>
    public bool IsFieldProtected(string strFieldKey)
    {
        if (string.IsNullOrEmpty(strFieldKey))
        {
            return false;
        }

        // Password counts as protected even when no template lists it. Otherwise the first
        // template with the exact, case-sensitive key decides, and unknown keys are unprotected.
        if (string.Equals(strFieldKey, "Password", StringComparison.Ordinal))
        {
            return true;
        }

        foreach (var f in Fields)
        {
            if (string.Equals(f.Key, strFieldKey, StringComparison.Ordinal))
            {
                return f.IsProtected;
            }
        }

        return false;
    }
}

public sealed class CustomEntryTemplate
{
    public string Id { get; set; }

    public string Name { get; set; }

    public List<EntryFieldTemplate> Fields { get; set; }

    public CustomEntryTemplate()
    {
        Id = string.Empty;
        Name = string.Empty;
        Fields = new List<EntryFieldTemplate>();
    }

    public EntryTypeDefinition ToDefinition()
    {
        // Adds the "custom:" prefix once: "bank" becomes "custom:bank", and "custom:bank" stays as
        // is. Every custom definition gets number 18, icon key "custom", the same name in both
        // languages, and IsUserCustom set.
        string fullId = Id.StartsWith("custom:", StringComparison.Ordinal) ? Id : "custom:" + Id;
        return new EntryTypeDefinition(18, fullId, Name, Name, "custom", Fields, true);
    }
}
