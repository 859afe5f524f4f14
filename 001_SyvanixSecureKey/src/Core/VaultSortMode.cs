namespace Syvanix.SecureKey.Core;

/// <summary>
/// Orden de la lista.
/// </summary>
public enum VaultSortMode
{
    /// <summary>Titulo ascendente.</summary>
    TitleAsc = 0,

    /// <summary>Mas recientemente modificados primero.</summary>
    ModifiedDesc = 1,

    /// <summary>Por tipo.</summary>
    Type = 2
}
