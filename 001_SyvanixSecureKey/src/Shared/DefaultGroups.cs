/*
 * Supplies a fixed, ordered table of 32 stock group names with icons, and creates one child group
 * per entry under a given root. GetNames and GetIcons both return fresh arrays in table order, so
 * index i in one pairs with index i in the other. AddTo relies on that pairing: it takes names
 * from GetNames and icons straight from the table. An optional override replaces only the leading
 * names, never the icons.
 */
using System;
using System.Collections.Generic;
using Syvanix.SecureKey.Core;

namespace Syvanix.SecureKey.Shared;

/// <summary>
/// Stock category groups added under a root group.
/// </summary>
public static class DefaultGroups
{
    /// <summary>Number of leading names that callers may override.</summary>
    public const int LegacyCount = 6;

    public static int Count => g_vItems.Length;

    /// <summary>
    /// Read-only wrapper over the table, so callers cannot replace entries, and Item exposes only
    /// readonly fields.
    /// </summary>
    public static IList<Item> Items => Array.AsReadOnly(g_vItems);

    public static string[] GetNames(string[]? overrideLeading = null)
    {
        // An override must supply exactly LegacyCount names. Null means every position uses its
        // stock name.
        if (overrideLeading != null && overrideLeading.Length != LegacyCount)
        {
            throw new ArgumentException(nameof(overrideLeading));
        }

        var result = new string[g_vItems.Length];
        for (int i = 0; i < result.Length; i++)
        {
            // Only positions 0 to 5 take override names, so with 32 entries, indices 6 to 31
            // always keep their stock names.
            result[i] = overrideLeading != null && i < LegacyCount ? overrideLeading[i] : g_vItems[i].Name;
        }

        return result;
    }

    public static SecureKeyIcon[] GetIcons()
    {
        var result = new SecureKeyIcon[g_vItems.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = g_vItems[i].Icon;
        }

        return result;
    }

    internal static void AddTo(GroupNode root, string[]? overrideLeading = null)
    {
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        var names = GetNames(overrideLeading);
        for (int i = 0; i < names.Length; i++)
        {
            // Icons always come from the table, so an overridden name keeps the icon of the stock
            // entry it replaces. Each group gets a fresh uuid from GroupNode.NewUuid, added in
            // table order.
            root.AddGroup(new GroupNode { Uuid = GroupNode.NewUuid(), Name = names[i], Icon = g_vItems[i].Icon });
        }
    }

    public sealed class Item
    {
        public readonly string Name;

        public readonly SecureKeyIcon Icon;

        internal Item(string name, SecureKeyIcon icon)
        {
            Name = name;
            Icon = icon;
        }
    }

    /// <summary>
    /// Order matters: the first six entries are the ones an override replaces. Reordering changes
    /// which name pairs with which icon for any caller that combines GetNames and GetIcons by
    /// index.
    /// </summary>
    private static readonly Item[] g_vItems =
    {
        new("General", SecureKeyIcon.Folder),
        new("Windows", SecureKeyIcon.DriveWindows),
        new("Red", SecureKeyIcon.NetworkServer),
        new("Internet", SecureKeyIcon.World),
        new("Correo electrónico", SecureKeyIcon.EMail),
        new("Banca electrónica", SecureKeyIcon.Homebanking),
        new("Tarjetas", SecureKeyIcon.Money),
        new("Inversiones y criptomonedas", SecureKeyIcon.Money),
        new("Seguros", SecureKeyIcon.Certificate),
        new("Impuestos y administración pública", SecureKeyIcon.PaperLocked),
        new("Documentos de identidad", SecureKeyIcon.Identity),
        new("Salud", SecureKeyIcon.Info),
        new("Trabajo", SecureKeyIcon.UserKey),
        new("Compras", SecureKeyIcon.Package),
        new("Redes sociales", SecureKeyIcon.World),
        new("Mensajería", SecureKeyIcon.IRCommunication),
        new("Vídeo, música y ocio", SecureKeyIcon.Monitor),
        new("Juegos", SecureKeyIcon.Star),
        new("Viajes y transporte", SecureKeyIcon.WorldStar),
        new("Educación", SecureKeyIcon.Book),
        new("Hogar y suministros", SecureKeyIcon.Home),
        new("Telefonía e Internet", SecureKeyIcon.BlackBerry),
        new("Wifi y routers", SecureKeyIcon.WorldSocket),
        new("Dispositivos", SecureKeyIcon.WorldComputer),
        new("Servidores y acceso remoto", SecureKeyIcon.TerminalEncrypted),
        new("Desarrollo y claves de API", SecureKeyIcon.Console),
        new("Nube y copias de seguridad", SecureKeyIcon.Archive),
        new("Licencias de software", SecureKeyIcon.PaperReady),
        new("Vehículos", SecureKeyIcon.Key),
        new("Familia", SecureKeyIcon.UserCommunication),
        new("Legal y contratos", SecureKeyIcon.Pen),
        new("Notas seguras", SecureKeyIcon.Note),
    };
}
