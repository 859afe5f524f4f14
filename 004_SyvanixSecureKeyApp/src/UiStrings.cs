using System;
using System.Collections.Generic;

namespace Syvanix.SecureKey.App;

/// <summary>
/// Textos de la interfaz en español (idioma por defecto) e inglés, por clave.
/// </summary>
public static class UiStrings
{
    // Clave -> { español, inglés }.
    static readonly Dictionary<string, string[]> s_texts = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["toolbar.save"] = new[] { "Guardar", "Save" },
        ["toolbar.change_key"] = new[] { "Clave maestra", "Master key" },
        ["toolbar.recycle_bin"] = new[] { "Papelera", "Recycle bin" },
        ["toolbar.lock"] = new[] { "Bloquear", "Lock" },
        ["toolbar.save_pending"] = new[] { "Cambios sin guardar", "Unsaved changes" },
        ["toolbar.new_entry"] = new[] { "Nueva entrada", "New entry" },
        ["toolbar.new_group"] = new[] { "Nuevo grupo", "New group" },
        ["toolbar.about"] = new[] { "Acerca de", "About" },
        ["toolbar.hygiene"] = new[] { "Higiene", "Hygiene" },
        ["toolbar.theme"] = new[] { "Tema: {0}", "Theme: {0}" },
        ["theme.dark"] = new[] { "Oscuro", "Dark" },
        ["theme.light"] = new[] { "Claro", "Light" },
        ["search.placeholder"] = new[] { "Buscar (Ctrl+F)", "Search (Ctrl+F)" },
        ["sort.title_asc"] = new[] { "Título (A-Z)", "Title (A-Z)" },
        ["sort.modified_desc"] = new[] { "Modificadas recientemente", "Recently modified" },
        ["sort.type"] = new[] { "Tipo", "Type" },
        ["unlock.browse"] = new[] { "Examinar…", "Browse…" },
        ["detail.copy"] = new[] { "Copiar", "Copy" },
        ["detail.reveal"] = new[] { "Mostrar", "Show" },
        ["detail.hide"] = new[] { "Ocultar", "Hide" },
        ["detail.edit"] = new[] { "Editar", "Edit" },
        ["detail.totp_code"] = new[] { "Código TOTP", "TOTP code" },
        ["detail.totp_remaining"] = new[] { "Caduca en {0} s", "Expires in {0} s" },
        ["detail.tags"] = new[] { "Etiquetas", "Tags" },
        ["detail.expiry"] = new[] { "Caduca", "Expires" },
        ["detail.attachments"] = new[] { "Adjuntos ({0})", "Attachments ({0})" },
        ["detail.history"] = new[] { "Historial ({0})", "History ({0})" },
        ["history.restore"] = new[] { "Restaurar", "Restore" },
        ["attach.add"] = new[] { "Añadir adjunto", "Add attachment" },
        ["attach.preview"] = new[] { "Vista previa", "Preview" },
        ["attach.export"] = new[] { "Exportar", "Export" },
        ["attach.remove"] = new[] { "Quitar", "Remove" },
        ["trash.title"] = new[] { "Papelera", "Recycle bin" },
        ["trash.empty"] = new[] { "Vaciar papelera", "Empty recycle bin" },
        ["trash.restore"] = new[] { "Restaurar", "Restore" },
        ["edit.type_label"] = new[] { "Tipo de entrada", "Entry type" },
        ["edit.title_label"] = new[] { "Título", "Title" },
        ["edit.notes_label"] = new[] { "Notas", "Notes" },
        ["edit.tags_label"] = new[] { "Etiquetas (separadas por comas)", "Tags (comma separated)" },
        ["edit.expires_check"] = new[] { "Caduca", "Expires" },
        ["edit.save"] = new[] { "Guardar", "Save" },
        ["edit.cancel"] = new[] { "Cancelar", "Cancel" },
        ["about.title"] = new[] { "Acerca de", "About" },
        ["about.body"] = new[] { "SYVANIX SecureKey: bóveda de credenciales local. Avisos legales en:", "SYVANIX SecureKey: local credential vault. Legal notices in:" },
        ["hygiene.title"] = new[] { "Higiene de la bóveda", "Vault hygiene" },
        ["hygiene.state.loading"] = new[] { "Analizando…", "Analysing…" },
        ["hygiene.state.empty"] = new[] { "No hay entradas que analizar", "No entries to analyse" },
        ["hygiene.state.ideal"] = new[] { "Todo en orden · puntuación {0}", "All good · score {0}" },
        ["hygiene.state.edge"] = new[] { "{0} débiles · {1} reutilizadas · {2} caducadas · {3} certificados por caducar", "{0} weak · {1} reused · {2} expired · {3} certificates expiring" },
        ["hygiene.state.error"] = new[] { "Error: {0}", "Error: {0}" },
        ["cert.inspector_title"] = new[] { "Certificado", "Certificate" },
        ["cert.import_aincert"] = new[] { "Importar AINCERT", "Import AINCERT" },
        ["cert.no_data"] = new[] { "Sin datos de certificado", "No certificate data" },
        ["cert.state.expired"] = new[] { "Caducado", "Expired" },
        ["cert.state.soon"] = new[] { "Caduca en {0} días", "Expires in {0} days" },
        ["cert.state.valid"] = new[] { "Válido · {0} días restantes", "Valid · {0} days left" }
    };

    /// <summary>Texto de la clave en el idioma; una clave desconocida se devuelve tal cual.</summary>
    public static string Get(string strKey, string? strLang = null)
        => s_texts.TryGetValue(strKey, out string[]? v) ? v[NormalizeLang(strLang) == "en" ? 1 : 0] : strKey;

    /// <summary>Texto de la clave con los argumentos en {0}, {1}...</summary>
    public static string Format(string strKey, string? strLang, params object?[] args)
        => string.Format(Get(strKey, strLang), args);

    /// <summary>"en" para cualquier etiqueta que empiece por "en"; todo lo demás, "es".</summary>
    public static string NormalizeLang(string? strLang)
        => strLang != null && strLang.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "es";

    /// <summary>Un tema conocido de ThemePalette; cualquier otro valor, el oscuro.</summary>
    public static string NormalizeTheme(string? strTheme)
        => Array.Find(ThemePalette.ThemeIds, t => string.Equals(t, strTheme, StringComparison.OrdinalIgnoreCase))
           ?? ThemePalette.ThemeIds[0];
}
