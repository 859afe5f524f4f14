/*
 * Certificate expiry states; Unknown equals zero, so default(CertExpiryState) is Unknown.
 */
namespace Syvanix.SecureKey.Shared;

/// <summary>Caducidad del certificado.</summary>
public enum CertExpiryState
{
    Unknown = 0,
    Valid = 1,
    ExpiringSoon = 2,
    Expired = 3
}
