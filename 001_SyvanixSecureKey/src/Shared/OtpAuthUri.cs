/*
 * Parses an otpauth TOTP URI into a TotpKey and decodes Base32 secrets. Parse walks the query
 * string as a span, splits it on '&' and then '=', sends the secret value to Base32.Decode and
 * checks the algorithm, digits and period against fixed rules. Parameters it does not recognise
 * are ignored. On any failure, each method zeroes whatever secret bytes it already holds before
 * the exception leaves, so a caller only ever receives key bytes inside a finished TotpKey.
 */
namespace Syvanix.SecureKey.Shared;

/// <summary>
/// Lee URIs <c>otpauth://totp/Etiqueta?secret=...&amp;algorithm=...&amp;digits=...&amp;period=...&amp;issuer=...</c>.
/// </summary>
public static class OtpAuthUri
{
    /// <summary>Devuelve la clave TOTP del URI; el secreto se decodifica sin pasar por string.</summary>
    public static TotpKey Parse(ReadOnlySpan<char> uri)
    {
        const string prefix = "otpauth://totp/";
        // The scheme and type are matched ignoring case. The label between the prefix and '?' is
        // never read.
        if (!uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new OtpFormatException("El URI no es otpauth://totp/.");
        // The query starts at the first '?'. A URI with a label but no query is rejected.
        int q = uri.IndexOf('?');
        if (q < 0)
            throw new OtpFormatException("El URI otpauth no tiene parámetros.");

        // These defaults apply to any parameter that is absent.
        byte[]? secret = null;
        OtpAlgorithm alg = OtpAlgorithm.Sha1;
        int digits = 6, period = 30;
        try
        {
            ReadOnlySpan<char> rest = uri.Slice(q + 1);
            // If a key repeats, the later value replaces the earlier one for algorithm, digits and
            // period.
            while (!rest.IsEmpty)
            {
                int amp = rest.IndexOf('&');
                ReadOnlySpan<char> pair = amp < 0 ? rest : rest.Slice(0, amp);
                rest = amp < 0 ? ReadOnlySpan<char>.Empty : rest.Slice(amp + 1);
                int eq = pair.IndexOf('=');
                // Pairs with no '=' or an empty key, such as "=x" or the empty piece between "&&",
                // are skipped.
                if (eq <= 0) continue;
                ReadOnlySpan<char> key = pair.Slice(0, eq), val = pair.Slice(eq + 1);
                // Key names ignore case. The secret value goes to Base32.Decode as it is, without
                // percent-unescaping, while the algorithm value is unescaped first.
                if (key.Equals("secret", StringComparison.OrdinalIgnoreCase))
                    secret = Base32.Decode(val);
                else if (key.Equals("algorithm", StringComparison.OrdinalIgnoreCase))
                    alg = Uri.UnescapeDataString(val.ToString()).ToUpperInvariant() switch
                    {
                        "SHA1" => OtpAlgorithm.Sha1,
                        "SHA256" => OtpAlgorithm.Sha256,
                        "SHA512" => OtpAlgorithm.Sha512,
                        _ => throw new OtpFormatException("Algoritmo TOTP desconocido.")
                    };
                else if (key.Equals("digits", StringComparison.OrdinalIgnoreCase))
                {
                    // Accepts 6, 7 or 8. For example, "digits=10" or "digits=x" throws.
                    if (!int.TryParse(val, out digits) || digits < 6 || digits > 8)
                        throw new OtpFormatException("Dígitos TOTP fuera de rango (6-8).");
                }
                else if (key.Equals("period", StringComparison.OrdinalIgnoreCase))
                {
                    // The period must be positive because TotpKey divides the clock by it.
                    if (!int.TryParse(val, out period) || period <= 0)
                        throw new OtpFormatException("Periodo TOTP no válido.");
                }
                // issuer y demás parámetros sólo describen la cuenta.
            }
            if (secret == null)
                throw new OtpFormatException("El URI otpauth no lleva secreto.");
            return new TotpKey(secret, new TotpSettings { Algorithm = alg, Digits = digits, Period = period });
        }
        catch
        {
            // If a later parameter fails, such as "algorithm=MD5" after the secret, the decoded
            // bytes are cleared first. The bare throw then rethrows the original exception.
            if (secret != null) Array.Clear(secret);
            throw;
        }
    }
}

/// <summary>Base32 de RFC 4648 (mayúsculas o minúsculas; espacios, guiones y relleno se ignoran).</summary>
public static class Base32
{
    /// <summary>
    /// A character's index in this string is its 5-bit value.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] Decode(ReadOnlySpan<char> text)
    {
        // Upper bound of 5 bits per input character; 16 characters give 10 bytes. Ignored
        // characters also count, so the buffer can be too large and is trimmed below.
        var result = new byte[text.Length * 5 / 8];
        int n = 0, bits = 0, buffer = 0;
        foreach (char c in text)
        {
            if (c == ' ' || c == '-' || c == '=') continue;
            int v = Alphabet.IndexOf(char.ToUpperInvariant(c));
            if (v < 0)
            {
                // Clears the bytes decoded so far before rejecting the input.
                Array.Clear(result);
                throw new OtpFormatException("El secreto TOTP no es Base32.");
            }
            // Each character shifts 5 new bits in. Older high bits fall off the int, but only the
            // low pending bits are ever read.
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                // Emits the top 8 of the pending bits. Leftover bits at the end are dropped: "ME"
                // gives 10 bits, which is one byte, and 2 bits are lost.
                result[n++] = (byte)(buffer >> bits);
            }
        }
        buffer = 0;
        // Input made only of padding, spaces or hyphens, or a single character (5 bits), yields no
        // bytes and is rejected.
        if (n == 0)
            throw new OtpFormatException("El secreto TOTP está vacío.");
        // Copies the exact length out, then zeroes the oversized work buffer.
        byte[] exact = result.AsSpan(0, n).ToArray();
        Array.Clear(result);
        return exact;
    }
}
