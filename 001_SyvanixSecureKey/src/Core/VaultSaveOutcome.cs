namespace Syvanix.SecureKey.Core;

/// <summary>
/// Resultado del guardado de un .askey.
/// </summary>
public enum VaultSaveOutcome
{
    /// <summary>El guardado se completo correctamente.</summary>
    Guardado = 0,

    /// <summary>
    /// El archivo cambio por fuera desde que se abrio.
    /// </summary>
    CambioExterno = 1,

    /// <summary>Cualquier otro error.</summary>
    Error = 2
}
