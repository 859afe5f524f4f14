namespace Syvanix.SecureKey.Core;

/// <summary>
/// Origen de la copia de recuperacion.
/// </summary>
public enum VaultRecoverySource
{
    /// <summary>
    /// Temporal is zero and is the default when no source is set.
    /// </summary>
    Temporal = 0,
    CopiaPrevia = 1,
    Emergencia = 2
}
