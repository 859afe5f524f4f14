namespace Syvanix.SecureKey.Core;

/// <summary>
/// Resultado del cambio de clave maestra sobre un .askey existente.
/// </summary>
public enum VaultChangeKeyStatus
{
    /// <summary>Nueva clave guardada.</summary>
    Guardado = 0,

    /// <summary>La clave actual proporcionada no es correcta.</summary>
    ClaveActualIncorrecta = 1,

    /// <summary>La nueva clave esta vacia.</summary>
    ClaveVacia = 2,

    /// <summary>Fallo antes de confirmar el cambio.</summary>
    FalloAntesDeConfirmar = 3,

    /// <summary>Fallo tras confirmar el cambio.</summary>
    FalloTrasConfirmar = 4,

    /// <summary>Cambio rechazado.</summary>
    Rechazado = 5,

    /// <summary>Nueva clave guardada; quedan copias con la clave anterior pendientes de purga.</summary>
    CompletedPendingPurge = 6
}
