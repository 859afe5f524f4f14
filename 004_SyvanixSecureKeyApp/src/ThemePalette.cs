using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;

namespace Syvanix.SecureKey.App;

/// <summary>
/// Paletas de la interfaz: rellena los pinceles de App.axaml con los colores del tema elegido.
/// </summary>
public static class ThemePalette
{
    /// <summary>Temas en el orden en que los recorre el botón; el primero es el de App.axaml.</summary>
    internal static readonly string[] ThemeIds = { "dark", "light" };

    // Clave de recurso -> { oscuro, claro }, en el orden de ThemeIds.
    static readonly Dictionary<string, string[]> s_brushes = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Focus"] = new[] { "#427DFC", "#1E56C5" },
        ["Bg"] = new[] { "#060F24", "#F4F7FB" },
        ["Panel"] = new[] { "#0C1B3A", "#FFFFFF" },
        ["Line"] = new[] { "#4A628A", "#B8C4D6" },
        ["Ink"] = new[] { "#E5F9FF", "#0C1B3A" },
        ["Muted"] = new[] { "#B6C7DB", "#4A5B73" },
        ["Accent"] = new[] { "#1E56C5", "#1E56C5" },
        ["PrimaryInk"] = new[] { "#FFFFFF", "#FFFFFF" },
        ["Warn"] = new[] { "#FFB4A8", "#B3261E" },
        ["BadgeBg"] = new[] { "#33427DFC", "#221E56C5" },
        ["WarnBannerBg"] = new[] { "#2A1C24", "#FDECEA" },
        ["WarnConfirmBg"] = new[] { "#361E22", "#F9DEDC" },
        ["RecoveryBannerBg"] = new[] { "#1D2A38", "#E3EEF9" },
        ["OverlayBg"] = new[] { "#B0060F24", "#B0F4F7FB" },
        ["TextControlBackground"] = new[] { "#060F24", "#FFFFFF" },
        ["TextControlBackgroundPointerOver"] = new[] { "#060F24", "#FFFFFF" },
        ["TextControlBackgroundFocused"] = new[] { "#060F24", "#FFFFFF" },
        ["TextControlBorderBrush"] = new[] { "#61778E", "#8A9BB3" },
        ["TextControlBorderBrushPointerOver"] = new[] { "#B6C7DB", "#4A5B73" },
        ["TextControlBorderBrushFocused"] = new[] { "#94DFFF", "#1E56C5" },
        ["TextControlForeground"] = new[] { "#E5F9FF", "#0C1B3A" },
        ["TextControlForegroundPointerOver"] = new[] { "#E5F9FF", "#0C1B3A" },
        ["TextControlForegroundFocused"] = new[] { "#E5F9FF", "#0C1B3A" },
        ["TextControlPlaceholderForeground"] = new[] { "#B6C7DB", "#4A5B73" },
        ["TextControlPlaceholderForegroundPointerOver"] = new[] { "#B6C7DB", "#4A5B73" },
        ["TextControlPlaceholderForegroundFocused"] = new[] { "#B6C7DB", "#4A5B73" }
    };

    /// <summary>
    /// Aplica el tema a los recursos de la aplicación (sin aplicación, a los de la ventana); un id
    /// desconocido aplica el primero.
    /// </summary>
    public static void Apply(Application? app, Window wnd, string strThemeId)
    {
        int i = Math.Max(0, Array.IndexOf(ThemeIds, strThemeId));
        ThemeVariant tv = i == 0 ? ThemeVariant.Dark : ThemeVariant.Light;
        IResourceDictionary res;
        if (app != null) { app.RequestedThemeVariant = tv; res = app.Resources; }
        else { wnd.RequestedThemeVariant = tv; res = wnd.Resources; }
        foreach (KeyValuePair<string, string[]> kv in s_brushes)
            res[kv.Key] = new SolidColorBrush(Color.Parse(kv.Value[i]));
        res["SystemAccentColor"] = Color.Parse(s_brushes["Focus"][i]);
    }

    /// <summary>El tema siguiente al dado, volviendo al primero tras el último.</summary>
    public static string NextThemeId(string strThemeId)
        => ThemeIds[(Array.IndexOf(ThemeIds, strThemeId) + 1) % ThemeIds.Length];
}
