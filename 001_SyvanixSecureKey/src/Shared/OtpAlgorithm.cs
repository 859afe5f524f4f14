namespace Syvanix.SecureKey.Shared;

/// <summary>Algoritmo HMAC de TOTP.</summary>
public enum OtpAlgorithm
{
    /// <summary>
    /// Sha1 is zero, so an unset algorithm means SHA-1.
    /// </summary>
    Sha1 = 0,
    Sha256 = 1,
    Sha512 = 2
}
