namespace Syvanix.SecureKey.Shared;

/// <summary>Tipo de campo de una entrada.</summary>
public enum EntryFieldKind
{
    /// <summary>Texto plano.</summary>
    Text = 0,
    /// <summary>Secreto protegido.</summary>
    Protected = 1,
    /// <summary>Fecha/hora.</summary>
    Date = 2,
    /// <summary>Numero.</summary>
    Number = 3,
    /// <summary>URL.</summary>
    Url = 4,
    /// <summary>Texto multilinea.</summary>
    Multiline = 5,
    /// <summary>Binario adjunto.</summary>
    Attachment = 6,
    /// <summary>URI otpauth:// de TOTP.</summary>
    Totp = 7,
    /// <summary>Secreto TOTP en Base32.</summary>
    TotpSecret = 8
}
