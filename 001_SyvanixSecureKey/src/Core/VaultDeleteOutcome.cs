namespace Syvanix.SecureKey.Core;

/// <summary>
/// Resultado de quitar registros.
/// </summary>
public enum VaultDeleteOutcome
{
    /// <summary>Mover a papelera.</summary>
    Papelera = 0,

    /// <summary>
    /// Borrado definitivo.
    /// </summary>
    Definitivo = 1
}
