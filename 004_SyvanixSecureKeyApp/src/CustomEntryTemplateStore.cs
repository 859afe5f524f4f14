using Syvanix.SecureKey.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Syvanix.SecureKey.App;

/// <summary>Lee y escribe las plantillas de entrada del usuario como JSON.</summary>
public static class CustomEntryTemplateStore
{
    // EntryFieldTemplate solo se construye por su constructor, así que el JSON pasa por estos
    // registros.
    sealed record FieldDto(string Key, string LabelEs, string LabelEn, EntryFieldKind Kind,
        bool IsProtected, bool IsMaskedDisplay, bool IsStandardField);

    sealed record TemplateDto(string Id, string Name, List<FieldDto> Fields);

    /// <summary>custom-templates.json junto a los ajustes, en la carpeta de datos de aplicación.</summary>
    public static string DefaultFilePath()
        => Path.Combine(Path.GetDirectoryName(UiSettingsStore.DefaultFilePath())!, "custom-templates.json");

    /// <summary>Un fichero que falta o no se puede leer da una lista vacía.</summary>
    public static List<CustomEntryTemplate> Load(string strPath)
    {
        try
        {
            List<TemplateDto>? l = JsonSerializer.Deserialize<List<TemplateDto>>(File.ReadAllText(strPath));
            return (l ?? new List<TemplateDto>()).Select(t => new CustomEntryTemplate
            {
                Id = t.Id,
                Name = t.Name,
                Fields = t.Fields.Select(f => new EntryFieldTemplate(f.Key, f.LabelEs, f.LabelEn, f.Kind,
                    f.IsProtected, f.IsMaskedDisplay, f.IsStandardField)).ToList()
            }).ToList();
        }
        catch (Exception)
        {
            return new List<CustomEntryTemplate>();
        }
    }

    public static void Save(IEnumerable<CustomEntryTemplate> lTemplates, string strPath)
    {
        List<TemplateDto> l = lTemplates.Select(t => new TemplateDto(t.Id, t.Name, t.Fields.Select(f =>
            new FieldDto(f.Key, f.LabelEs, f.LabelEn, f.Kind, f.IsProtected, f.IsMaskedDisplay, f.IsStandardField)).ToList())).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strPath))!);
        File.WriteAllText(strPath, JsonSerializer.Serialize(l, new JsonSerializerOptions { WriteIndented = true }));
    }
}
