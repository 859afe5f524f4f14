using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Syvanix.SecureKey.Shared;

/// <summary>Parámetros TOTP: algoritmo, dígitos y periodo en segundos.</summary>
public sealed class TotpSettings
{
    public OtpAlgorithm Algorithm { get; init; } = OtpAlgorithm.Sha1;
    public int Digits { get; init; } = 6;
    public int Period { get; init; } = 30;
}

/// <summary>
/// Clave TOTP (RFC 6238). Se queda con el secreto recibido y lo borra en Dispose.
/// </summary>
public sealed class TotpKey : IDisposable
{
    private readonly byte[] m_pbSecret;
    private readonly TotpSettings m_settings;

    public TotpKey(byte[] secret, TotpSettings settings)
    {
        m_pbSecret = secret ?? throw new ArgumentNullException(nameof(secret));
        m_settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public bool IsDisposed { get; private set; }

    /// <summary>Código del periodo actual, con ceros a la izquierda.</summary>
    public string GetCode(IOtpClock clock)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, clock.GetUnixTimeSeconds() / m_settings.Period);
        byte[] mac = m_settings.Algorithm switch
        {
            OtpAlgorithm.Sha256 => HMACSHA256.HashData(m_pbSecret, counter),
            OtpAlgorithm.Sha512 => HMACSHA512.HashData(m_pbSecret, counter),
            _ => HMACSHA1.HashData(m_pbSecret, counter)
        };
        int offset = mac[^1] & 0x0F;
        long bin = BinaryPrimitives.ReadInt32BigEndian(mac.AsSpan(offset)) & 0x7FFFFFFF;
        return (bin % (long)Math.Pow(10, m_settings.Digits)).ToString(new string('0', m_settings.Digits));
    }

    /// <summary>Segundos que le quedan al código actual.</summary>
    public int SecondsRemaining(IOtpClock clock)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        return m_settings.Period - (int)(clock.GetUnixTimeSeconds() % m_settings.Period);
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(m_pbSecret);
        IsDisposed = true;
    }
}

/// <summary>Reloj del sistema en UTC.</summary>
public sealed class SystemOtpClock : IOtpClock
{
    public static readonly SystemOtpClock Instance = new();

    private SystemOtpClock() { }

    public long GetUnixTimeSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

/// <summary>Secreto Base32 o URI otpauth no válidos.</summary>
public sealed class OtpFormatException : FormatException
{
    public OtpFormatException(string message) : base(message) { }
}
