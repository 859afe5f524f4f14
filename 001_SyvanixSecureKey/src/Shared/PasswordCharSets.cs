namespace Syvanix.SecureKey.Shared;

/// <summary>
/// Clases de caracteres para el generador de claves.
/// </summary>
[System.Flags]
public enum PasswordCharSets
{
    None = 0,
    Lower = 1,
    Upper = 2,
    Digits = 4,
    Symbols = 8,
    /// <summary>
    /// All is Lower|Upper|Digits|Symbols, which is 1+2+4+8 = 15. Update it if a set is added.
    /// </summary>
    All = 15
}
