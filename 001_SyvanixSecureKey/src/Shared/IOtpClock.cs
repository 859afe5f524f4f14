namespace Syvanix.SecureKey.Shared;

/// <summary>
/// Fuente de tiempo unix para TOTP.
/// </summary>
public interface IOtpClock
{
    /// <summary>Segundos unix para derivar periodos TOTP.</summary>
    long GetUnixTimeSeconds();
}
