using System;
using System.Security.Cryptography;

namespace Syvanix.SecureKey.Core;

/// <summary>
/// Encapsula las fuentes de secreto: contraseña maestra y/o material de fichero .keyx.
/// El texto y el fichero no sustituyen el otro: la clave de la BD en AsKey es función de ambos (SHA-512 en secuencia).
/// </summary>
public sealed class CompositeSecretKey : IDisposable
{
    private byte[]? _passwordSha512;
    private byte[]? _passwordSha256;
    private byte[]? _keyFile32;
    private byte[]? _askeyMaterial64;

    public bool HasPassword { get; private set; }

    public bool HasKeyFile { get; private set; }

    public string? KeyFilePath { get; private set; }

    /// <summary>Etiqueta para la cabecera de la ventana.</summary>
    public string ProtectionLabel =>
        HasPassword && HasKeyFile ? "Contraseña maestra + fichero de clave" :
        HasPassword ? "Contraseña maestra" :
        HasKeyFile ? "Fichero de clave" :
        "Sin protección";

    private CompositeSecretKey()
    {
    }

    /// <summary>
    /// Crea el material a partir de la contraseña y/o del fichero .keyx (al menos uno).
    /// La contraseña suele ser UTF-8 sin normalización adicional: así «` vs ´», mayúsculas, etc. son secretos distintos.
    /// Una contraseña vacía sin fichero de clave cuenta como contraseña.
    /// </summary>
    public static CompositeSecretKey Create(byte[]? passwordUtf8, string? keyFilePath)
    {
        var k = new CompositeSecretKey();
        // A non-empty password always counts, with or without a key file; the SHA-512 hash feeds
        // AsKey and the SHA-256 hash feeds the legacy import seed.
        if (passwordUtf8 is { Length: > 0 })
        {
            k.HasPassword = true;
            k._passwordSha512 = SHA512.HashData(passwordUtf8);
            k._passwordSha256 = SHA256.HashData(passwordUtf8);
        }
        else if (passwordUtf8 is not null && string.IsNullOrWhiteSpace(keyFilePath))
        {
            k.HasPassword = true;
            k._passwordSha512 = SHA512.HashData(Array.Empty<byte>());
            k._passwordSha256 = SHA256.HashData(Array.Empty<byte>());
        }

        if (!string.IsNullOrWhiteSpace(keyFilePath))
        {
            k.HasKeyFile = true;
            k.KeyFilePath = keyFilePath;
            k._keyFile32 = KeyFileMaterial.LoadKeyFileBytes(keyFilePath);
        }

        // A null password with no key file path ends here; no key is ever built without a source.
        if (!k.HasPassword && !k.HasKeyFile)
        {
            throw new InvalidVaultKeyException("Debe indicar una contraseña maestra o un fichero de clave.");
        }

        k._askeyMaterial64 = ComputeAskeyMaterial(k.HasPassword, k._passwordSha512, k.HasKeyFile, k._keyFile32);
        return k;
    }

    /// <summary>
    /// Each source is preceded by a presence flag byte (1 or 0), so password-only and file-only
    /// inputs of equal bytes never hash alike. Order is fixed: password flag, password hash, key
    /// flag, key bytes; reordering changes every derived key.
    /// </summary>
    private static byte[] ComputeAskeyMaterial(bool hasPw, byte[]? pwSha512, bool hasKey, byte[]? keyBytes)
    {
        using var inc = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        inc.AppendData(new[] { hasPw ? (byte)1 : (byte)0 });
        if (hasPw && pwSha512 is not null)
        {
            inc.AppendData(pwSha512);
        }

        inc.AppendData(new[] { hasKey ? (byte)1 : (byte)0 });
        if (hasKey && keyBytes is not null)
        {
            inc.AppendData(keyBytes);
        }

        return inc.GetHashAndReset();
    }

    /// <summary>Clave AES-256 a partir de PBKDF2 sobre el material compuesto (64 B) y la sal.</summary>
    internal byte[] DeriveAskeyAes256Key(byte[] salt32, uint iterations)
    {
        // Dispose nulls the material, so any derivation after disposal fails here instead of using
        // zeroed bytes.
        if (_askeyMaterial64 is null)
        {
            throw new ObjectDisposedException(nameof(CompositeSecretKey));
        }

        // The checked cast throws OverflowException when iterations exceed int.MaxValue, rather
        // than wrapping to a negative count.
        return Rfc2898DeriveBytes.Pbkdf2(
            _askeyMaterial64,
            salt32,
            checked((int)iterations),
            HashAlgorithmName.SHA512,
            32);
    }

    /// <summary>32 B solo para comparar / derivar claves en import y cambio de clave (SHA-256 de contraseña y fichero).</summary>
    internal byte[] ComputeLegacyImportSeed32()
    {
        // Unlike AsKey material, no presence flags are hashed here: password then key file bytes,
        // each only if present. Changing this order breaks comparison with seeds computed before.
        using var inc = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        if (HasPassword && _passwordSha256 is not null)
        {
            inc.AppendData(_passwordSha256);
        }

        if (HasKeyFile && _keyFile32 is not null)
        {
            inc.AppendData(_keyFile32);
        }

        return inc.GetHashAndReset();
    }

    /// <summary>
    /// Deep copy of every buffer, so disposing the clone leaves the original usable and vice versa.
    /// </summary>
    public CompositeSecretKey Clone() => new()
    {
        HasPassword = HasPassword,
        HasKeyFile = HasKeyFile,
        KeyFilePath = KeyFilePath,
        _passwordSha512 = _passwordSha512 is null ? null : (byte[])_passwordSha512.Clone(),
        _passwordSha256 = _passwordSha256 is null ? null : (byte[])_passwordSha256.Clone(),
        _keyFile32 = _keyFile32 is null ? null : (byte[])_keyFile32.Clone(),
        _askeyMaterial64 = _askeyMaterial64 is null ? null : (byte[])_askeyMaterial64.Clone()
    };

    /// <summary>
    /// Buffers are zeroed before being dropped; afterwards only the flags and KeyFilePath remain.
    /// </summary>
    public void Dispose()
    {
        ByteUtil.ZeroMemory(_passwordSha512);
        ByteUtil.ZeroMemory(_passwordSha256);
        ByteUtil.ZeroMemory(_keyFile32);
        ByteUtil.ZeroMemory(_askeyMaterial64);
        _passwordSha512 = null;
        _passwordSha256 = null;
        _keyFile32 = null;
        _askeyMaterial64 = null;
    }
}
