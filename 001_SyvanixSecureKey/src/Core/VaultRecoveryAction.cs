namespace Syvanix.SecureKey.Core;

/// <summary>
/// Accion del usuario sobre una copia de recuperacion: ver o restaurar.
/// </summary>
public enum VaultRecoveryAction
{
    /// <summary>
    /// Ver is zero, so the default action views the copy and does not restore it.
    /// </summary>
    Ver = 0,
    Restaurar = 1
}
