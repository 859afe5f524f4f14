/*
 * Builds random passwords and passphrases, using RandomNumberGenerator for every choice, and
 * returns them as char arrays. Generate checks the options, builds one pool per selected character
 * class (minus ambiguous characters if asked), draws MinPerSet characters from each pool and fills
 * the rest from their union. A Fisher-Yates shuffle then spreads the required characters through
 * the result. GeneratePassphrase checks the word count and separator, draws words independently
 * from PassphraseWords.All and copies them into an array of exactly the right size. Invalid
 * options raise PasswordGenException, whose Error value tells which check failed.
 */
using System.Security.Cryptography;

namespace Syvanix.SecureKey.Shared;

/// <summary>Opciones del generador de claves.</summary>
public sealed class PasswordGenOptions
{
    /// <summary>
    /// Defaults: 20 characters drawn from all classes, with at least one of each.
    /// </summary>
    public int Length { get; set; } = 20;
    public PasswordCharSets Sets { get; set; } = PasswordCharSets.All;
    /// <summary>Quita caracteres fáciles de confundir (Il1O0o|).</summary>
    public bool AvoidAmbiguous { get; set; }
    /// <summary>Mínimo de caracteres de cada clase elegida.</summary>
    public int MinPerSet { get; set; } = 1;
}

/// <summary>Opciones del generador de frases de paso.</summary>
public sealed class PassphraseGenOptions
{
    public int WordCount { get; set; } = 5;
    public string Separator { get; set; } = "-";
}

/// <summary>Opciones del generador no válidas; <see cref="Error"/> dice cuál.</summary>
public sealed class PasswordGenException : ArgumentException
{
    public PasswordGenException(PasswordGenError error, string message) : base(message) => Error = error;

    public PasswordGenError Error { get; }
}

/// <summary>
/// Genera claves y frases de paso con el RNG criptográfico. Devuelve char[] para que el llamador lo borre.
/// </summary>
public static class PasswordGenerator
{
    /// <summary>
    /// Bounds checked by Generate (length) and GeneratePassphrase (word count). Both ends are
    /// inclusive.
    /// </summary>
    private const int MinLength = 4, MaxLength = 1024, MinWords = 3, MaxWords = 20;

    /// <summary>
    /// Pools are taken in this fixed order and share no character, so each character appears once
    /// in the combined pool.
    /// </summary>
    private static readonly (PasswordCharSets Set, string Chars)[] g_vSets =
    {
        (PasswordCharSets.Lower, "abcdefghijklmnopqrstuvwxyz"),
        (PasswordCharSets.Upper, "ABCDEFGHIJKLMNOPQRSTUVWXYZ"),
        (PasswordCharSets.Digits, "0123456789"),
        (PasswordCharSets.Symbols, "!#$%&()*+,-./:;<=>?@[]^_{|}~")
    };

    /// <summary>
    /// With AvoidAmbiguous, lower and upper shrink to 24 characters each, digits to 8 and symbols
    /// from 28 to 27.
    /// </summary>
    private const string Ambiguous = "Il1O0o|";

    public static char[] Generate(PasswordGenOptions opts)
    {
        if (opts == null) throw Fail(PasswordGenError.NullOptions, "Faltan las opciones del generador.");
        if (opts.Sets == PasswordCharSets.None) throw Fail(PasswordGenError.NoCharSet, "Elige al menos un tipo de carácter.");
        // Rejects any flag bit outside All, even if known bits are also set.
        if ((opts.Sets & ~PasswordCharSets.All) != 0) throw Fail(PasswordGenError.UnknownCharSet, "Tipo de carácter desconocido.");
        if (opts.Length < MinLength || opts.Length > MaxLength)
            throw Fail(PasswordGenError.LengthOutOfRange, $"La longitud debe estar entre {MinLength} y {MaxLength}.");
        // A quick bound check; the check after the pools are built also counts the number of
        // classes.
        if (opts.MinPerSet < 0 || opts.MinPerSet > opts.Length)
            throw Fail(PasswordGenError.MinPerSetOutOfRange, "Mínimo por tipo fuera de rango.");

        var pools = new List<string>();
        foreach (var (set, chars) in g_vSets)
        {
            if ((opts.Sets & set) == 0) continue;
            pools.Add(opts.AvoidAmbiguous ? string.Concat(chars.Where(c => Ambiguous.IndexOf(c) < 0)) : chars);
        }
        // Example: Length 4 with all four classes allows MinPerSet 1 (4 ≤ 4), but MinPerSet 2
        // needs 8 and throws.
        if (opts.MinPerSet * pools.Count > opts.Length)
            throw Fail(PasswordGenError.MinimumsExceedLength, "Los mínimos por tipo superan la longitud.");

        // Filler characters are uniform over the union, so a larger class supplies filler more
        // often.
        string all = string.Concat(pools);
        var result = new char[opts.Length];
        int n = 0;
        // The required characters go first; the shuffle below moves them.
        foreach (string pool in pools)
            for (int i = 0; i < opts.MinPerSet; i++)
                result[n++] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        while (n < result.Length)
            result[n++] = all[RandomNumberGenerator.GetInt32(all.Length)];
        // Fisher-Yates para que los mínimos no queden al principio.
        for (int i = result.Length - 1; i > 0; i--)
        {
            // j runs from 0 to i inclusive, which gives every permutation the same chance.
            int j = RandomNumberGenerator.GetInt32(i + 1);
            (result[i], result[j]) = (result[j], result[i]);
        }
        // The caller owns the array and can clear it after use.
        return result;
    }

    public static char[] GeneratePassphrase(PassphraseGenOptions opts)
    {
        if (opts == null) throw Fail(PasswordGenError.NullOptions, "Faltan las opciones del generador.");
        if (opts.WordCount < MinWords || opts.WordCount > MaxWords)
            throw Fail(PasswordGenError.WordCountOutOfRange, $"El número de palabras debe estar entre {MinWords} y {MaxWords}.");
        // Allows at most three characters, none a letter, digit or control character. An empty
        // separator passes, and the words are then joined directly.
        if (opts.Separator == null || opts.Separator.Length > 3 || opts.Separator.Any(c => char.IsLetterOrDigit(c) || char.IsControl(c)))
            throw Fail(PasswordGenError.SeparatorInvalid, "Separador no válido.");

        var words = new string[opts.WordCount];
        for (int i = 0; i < words.Length; i++)
            words[i] = PassphraseWords.All[RandomNumberGenerator.GetInt32(PassphraseWords.All.Length)];
        // Exact size: "apple", "river", "zinc" with "-" gives 5+5+4+2 = 16 characters,
        // "apple-river-zinc".
        var result = new char[words.Sum(w => w.Length) + opts.Separator.Length * (words.Length - 1)];
        int n = 0;
        for (int i = 0; i < words.Length; i++)
        {
            // The separator goes before every word except the first.
            if (i > 0) { opts.Separator.CopyTo(0, result, n, opts.Separator.Length); n += opts.Separator.Length; }
            words[i].CopyTo(0, result, n, words[i].Length);
            n += words[i].Length;
        }
        return result;
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so each check reads "throw Fail(...)".
    /// </summary>
    private static PasswordGenException Fail(PasswordGenError error, string message) => new PasswordGenException(error, message);
}
