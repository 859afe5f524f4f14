using System.Security.Cryptography;
using System.Text;

namespace Syvanix.SecureKey.Core;

/// <summary>Utilidades de bytes: UTF-8 sin BOM, borrado y comparación en tiempo constante.</summary>
public static class ByteUtil
{
    public static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>Null-safe; zeroes the whole array in place.</summary>
    public static void ZeroMemory(byte[]? pb)
    {
        if (pb != null)
        {
            CryptographicOperations.ZeroMemory(pb);
        }
    }

    /// <summary>Two nulls are equal; a null never equals an array.</summary>
    public static bool FixedTimeEquals(byte[]? pbA, byte[]? pbB)
    {
        if (pbA is null || pbB is null)
        {
            return pbA is null && pbB is null;
        }

        return CryptographicOperations.FixedTimeEquals(pbA, pbB);
    }
}

/// <summary>La clave compuesta (contraseña y/o fichero de clave) no descifra la bóveda.</summary>
public sealed class InvalidVaultKeyException : Exception
{
    public InvalidVaultKeyException(string message)
        : base(message)
    {
    }

    public InvalidVaultKeyException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
