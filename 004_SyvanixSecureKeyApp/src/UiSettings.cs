using System;
using System.IO;
using System.Text.Json;

namespace Syvanix.SecureKey.App;

/// <summary>Ajustes de la interfaz guardados entre sesiones.</summary>
public sealed class UiSettings
{
    public string Language { get; set; } = "es";

    public string Theme { get; set; } = "dark";

    /// <summary>Tamaño de adjunto a partir del cual se avisa (los mismos valores que VaultSession).</summary>
    public long WarnAttachmentBytes { get; set; } = 10 * 1024 * 1024;

    /// <summary>Tamaño máximo de un adjunto.</summary>
    public long MaxAttachmentBytes { get; set; } = 100 * 1024 * 1024;
}

/// <summary>Lee y escribe UiSettings como JSON.</summary>
public static class UiSettingsStore
{
    /// <summary>settings.json en la carpeta de datos de aplicación del usuario.</summary>
    public static string DefaultFilePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SYVANIX", "SecureKey", "settings.json");

    /// <summary>Un fichero que falta o no se puede leer da los ajustes por defecto.</summary>
    public static UiSettings Load(string strPath)
    {
        try
        {
            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(strPath)) ?? new UiSettings();
        }
        catch (Exception)
        {
            return new UiSettings();
        }
    }

    public static void Save(UiSettings s, string strPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strPath))!);
        File.WriteAllText(strPath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }
}
