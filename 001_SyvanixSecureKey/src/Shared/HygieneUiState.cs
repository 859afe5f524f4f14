namespace Syvanix.SecureKey.Shared;

/// <summary>Estado normalizado para la UI del Detalle de higiene.</summary>
public enum HygieneUiState
{
    /// <summary>Sin datos.</summary>
    Empty = 0,

    /// <summary>Carga pendiente.</summary>
    Loading = 1,

    /// <summary>Higiene en territorio ideal.</summary>
    Ideal = 2,

    /// <summary>Aviso de frontera.</summary>
    WarningEdge = 3,

    /// <summary>Error recuperable.</summary>
    ErrorRecoverable = 4
}
