namespace Syvanix.SecureKey.Shared;

/// <summary>Error detectable al configurar el generador.</summary>
public enum PasswordGenError
{
    None = 0,
    /// <summary>
    /// These values are implicit (1 upward), so inserting a member renumbers every later one.
    /// </summary>
    NullOptions,
    NoCharSet,
    UnknownCharSet,
    LengthOutOfRange,
    MinPerSetOutOfRange,
    MinimumsExceedLength,
    WordCountOutOfRange,
    SeparatorInvalid
}
