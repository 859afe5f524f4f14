/*
 * Defines the fixed set of built-in entry types and resolves a stored type id to its definition.
 * Each definition is built once, in a static array, by Type, which puts five standard fields in
 * front of the extra fields made by F. ResolveEffectiveTypeId turns an id into the canonical id,
 * and GetById turns an id into a definition: custom templates are tried first, then FindBuiltIn
 * scans the array case-insensitively. MaskIban and MaskCardNumber are standalone helpers that hide
 * all but a few characters of a value for display.
 */
using System;
using System.Collections.Generic;

namespace Syvanix.SecureKey.Shared;

/// <summary>
/// Catálogo de tipos de entrada integrados. Cada tipo lleva los cinco campos estándar y sus campos propios.
/// </summary>
public static class EntryTypeCatalog
{
    /// <summary>
    /// Fallback id for empty and unrecognised ids. GetById passes the resolved id to FindBuiltIn
    /// and returns the result with its null check suppressed, so this value must stay equal to the
    /// id of some entry in g_vAll.
    /// </summary>
    public const string DefaultTypeId = "login";

    /// <summary>
    /// Array order is the order All exposes. FindBuiltIn compares ids ignoring case, so ids must
    /// differ by more than case. CardNumber and IBAN are the only fields that pass bMasked true.
    /// </summary>
    private static readonly EntryTypeDefinition[] g_vAll =
    {
        Type(1, "login", "Inicio de sesión", "Login", "key",
            F("TotpSecret", "Secreto TOTP", "TOTP secret", EntryFieldKind.TotpSecret, true)),
        Type(2, "card", "Tarjeta bancaria", "Payment card", "money",
            F("CardHolder", "Titular", "Cardholder", EntryFieldKind.Text),
            F("CardNumber", "Número de tarjeta", "Card number", EntryFieldKind.Text, false, true),
            F("CardExpiry", "Caducidad", "Expiry", EntryFieldKind.Date),
            F("CardCvv", "CVV", "CVV", EntryFieldKind.Protected, true),
            F("CardPin", "PIN", "PIN", EntryFieldKind.Protected, true)),
        Type(3, "bank", "Cuenta bancaria", "Bank account", "homebanking",
            F("BankName", "Banco", "Bank", EntryFieldKind.Text),
            F("IBAN", "IBAN", "IBAN", EntryFieldKind.Text, false, true),
            F("Swift", "BIC/SWIFT", "BIC/SWIFT", EntryFieldKind.Text)),
        Type(4, "identity", "Documento de identidad", "Identity document", "identity",
            F("FullName", "Nombre completo", "Full name", EntryFieldKind.Text),
            F("DocumentNumber", "Número de documento", "Document number", EntryFieldKind.Text),
            F("BirthDate", "Fecha de nacimiento", "Birth date", EntryFieldKind.Date),
            F("DocumentExpiry", "Caducidad", "Expiry", EntryFieldKind.Date)),
        Type(5, "note", "Nota segura", "Secure note", "note"),
        Type(6, "wifi", "Red wifi", "Wi-Fi network", "worldsocket",
            F("Ssid", "SSID", "SSID", EntryFieldKind.Text),
            F("Security", "Seguridad", "Security", EntryFieldKind.Text)),
        Type(7, "server", "Servidor", "Server", "networkserver",
            F("Host", "Host", "Host", EntryFieldKind.Text),
            F("Port", "Puerto", "Port", EntryFieldKind.Number),
            F("PrivateKey", "Clave privada", "Private key", EntryFieldKind.Protected, true)),
        Type(8, "email", "Correo electrónico", "Email account", "email",
            F("ImapServer", "Servidor IMAP", "IMAP server", EntryFieldKind.Text),
            F("SmtpServer", "Servidor SMTP", "SMTP server", EntryFieldKind.Text)),
        Type(9, "database", "Base de datos", "Database", "configuration",
            F("Host", "Host", "Host", EntryFieldKind.Text),
            F("Port", "Puerto", "Port", EntryFieldKind.Number),
            F("DatabaseName", "Base de datos", "Database", EntryFieldKind.Text)),
        Type(10, "license", "Licencia de software", "Software licence", "package",
            F("LicenseKey", "Clave de licencia", "Licence key", EntryFieldKind.Protected, true),
            F("LicensedTo", "Licenciatario", "Licensed to", EntryFieldKind.Text)),
        Type(11, "apikey", "Clave de API", "API key", "parts",
            F("ApiKey", "Clave de API", "API key", EntryFieldKind.Protected, true),
            F("ApiSecret", "Secreto de API", "API secret", EntryFieldKind.Protected, true)),
        Type(12, "crypto", "Monedero de criptomonedas", "Crypto wallet", "money",
            F("WalletAddress", "Dirección", "Address", EntryFieldKind.Text),
            F("SeedPhrase", "Frase semilla", "Seed phrase", EntryFieldKind.Protected, true)),
        Type(13, "certificate", "Certificado", "Certificate", "certificate",
            F("Issuer", "Emisor", "Issuer", EntryFieldKind.Text),
            F("Subject", "Sujeto", "Subject", EntryFieldKind.Text),
            F("CertificateFile", "Fichero de certificado", "Certificate file", EntryFieldKind.Text),
            F("CertExpiry", "Caducidad", "Expiry", EntryFieldKind.Date)),
        Type(17, "custom", "Personalizado", "Custom", "custom"),
    };

    /// <summary>Built-in types in display order.</summary>
    public static IReadOnlyList<EntryTypeDefinition> All => g_vAll;

    /// <summary>
    /// A built-in id (any case) gives its canonical id, a "custom:" id stays as it is, and an
    /// unknown or empty id gives the default type.
    /// </summary>
    public static string ResolveEffectiveTypeId(string? strTypeId)
    {
        // Whitespace-only ids count as empty, so "  " resolves to "login".
        if (string.IsNullOrWhiteSpace(strTypeId))
        {
            return DefaultTypeId;
        }

        // The prefix test is ordinal and case-sensitive, so "Custom:x" is not treated as custom;
        // FindBuiltIn finds no match and the result is "login". A "custom:" id is returned without
        // checking that any template defines it.
        if (strTypeId.StartsWith("custom:", StringComparison.Ordinal))
        {
            return strTypeId;
        }

        // Returns the catalogue's own casing: "CARD" gives "card". A plain "custom" with no colon
        // matches the built-in type numbered 17.
        EntryTypeDefinition? def = FindBuiltIn(strTypeId);
        return def != null ? def.Id : DefaultTypeId;
    }

    /// <summary>Custom templates resolve through ToDefinition; anything unknown gives the default type.</summary>
    public static EntryTypeDefinition GetById(string? strTypeId, IEnumerable<CustomEntryTemplate>? customTemplates)
    {
        // Templates are searched only when the id has the exact "custom:" prefix and a template
        // list was supplied. Any other case goes straight to the built-in lookup.
        if (!string.IsNullOrEmpty(strTypeId) && strTypeId.StartsWith("custom:", StringComparison.Ordinal) && customTemplates != null)
        {
            foreach (CustomEntryTemplate ct in customTemplates)
            {
                // ToDefinition is called on each template in turn, on every call, until one
                // produces an ordinally equal id. The first match wins.
                EntryTypeDefinition def = ct.ToDefinition();
                if (string.Equals(def.Id, strTypeId, StringComparison.Ordinal))
                {
                    return def;
                }
            }
        }

        // Built-in path. "Wifi" resolves to "wifi" and its definition is returned; a null or empty
        // id gives the "login" definition.
        return FindBuiltIn(ResolveEffectiveTypeId(strTypeId))!;
    }

    /// <summary>Keeps the first four and last four characters (spaces dropped), e.g. "ES91 **** 1332".</summary>
    public static string MaskIban(string strIban)
    {
        // A null input is treated as empty. Only spaces are removed, so other separators stay and
        // count toward the length.
        string s = (strIban ?? string.Empty).Replace(" ", string.Empty);
        // Example: "ES91 2100 0418 4502 0005 1332" becomes 24 characters, giving "ES91 **** 1332".
        // The middle is always " **** " whatever the length. Eight characters or fewer are fully
        // starred, so "ABCDEFGH" gives "********".
        return s.Length <= 8 ? new string('*', s.Length) : s.Substring(0, 4) + " **** " + s.Substring(s.Length - 4);
    }

    /// <summary>Shows only the last four digits, e.g. "**** **** **** 4242".</summary>
    public static string MaskCardNumber(string strNumber)
    {
        // Spaces and hyphens are dropped, so "4242-4242-4242-4242" becomes 16 digits.
        string s = (strNumber ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
        // The three starred groups are fixed, so a 15-digit number also shows four groups. Four
        // characters or fewer become that many asterisks.
        return s.Length <= 4 ? new string('*', s.Length) : "**** **** **** " + s.Substring(s.Length - 4);
    }

    private static EntryTypeDefinition? FindBuiltIn(string strTypeId)
    {
        // Linear scan that returns the first match in display order, or null.
        foreach (EntryTypeDefinition def in g_vAll)
        {
            if (string.Equals(def.Id, strTypeId, StringComparison.OrdinalIgnoreCase))
            {
                return def;
            }
        }
        return null;
    }

    private static EntryTypeDefinition Type(int nNumber, string strId, string strNameEs, string strNameEn, string strIconKey, params EntryFieldTemplate[] vExtra)
    {
        // Every type, including "note" and "custom" with no extras, starts with these five fields
        // in this order. They pass a seventh argument, true, that F never passes. Password is the
        // only standard field marked protected.
        var fields = new List<EntryFieldTemplate>
        {
            new("Title", "Título", "Title", EntryFieldKind.Text, false, false, true),
            new("UserName", "Usuario", "User name", EntryFieldKind.Text, false, false, true),
            new("Password", "Contraseña", "Password", EntryFieldKind.Protected, true, false, true),
            new("URL", "URL", "URL", EntryFieldKind.Url, false, false, true),
            new("Notes", "Notas", "Notes", EntryFieldKind.Multiline, false, false, true),
        };
        // Type-specific fields follow the standard ones, in the order given.
        fields.AddRange(vExtra);
        return new EntryTypeDefinition(nNumber, strId, strNameEs, strNameEn, strIconKey, fields);
    }

    private static EntryFieldTemplate F(string strKey, string strLabelEs, string strLabelEn, EntryFieldKind kind, bool bProtected = false, bool bMasked = false)
    {
        return new EntryFieldTemplate(strKey, strLabelEs, strLabelEn, kind, bProtected, bMasked);
    }
}
