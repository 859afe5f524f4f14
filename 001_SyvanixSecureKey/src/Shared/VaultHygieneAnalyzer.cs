/*
 * Scores how healthy a vault is from a list of entry snapshots. Analyze makes one pass over the
 * entries: it reads each password through its delegate, estimates its strength, groups it by
 * SHA-256 hash and then zeroes it; it also checks entry expiry and inspects certificate
 * attachments. A second pass over the hash groups reports reused passwords. The report records the
 * counts, one finding per problem, a score equal to the share of entries with no findings, and a
 * UI state. If anything throws during the passes, the partial report is replaced by an error
 * report.
 */
using System.Security.Cryptography;

namespace Syvanix.SecureKey.Shared;

/// <summary>Vista de una entrada para el análisis de higiene; los secretos se leen bajo demanda.</summary>
public sealed class HygieneEntrySnapshot
{
    /// <summary>
    /// Findings carry this value, and the score counts distinct values, so an entry with several
    /// findings counts once.
    /// </summary>
    public string Uuid { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string TypeId { get; set; } = string.Empty;
    public bool Expires { get; set; }
    /// <summary>
    /// Checked only when Expires is true, and compared with DateTime.UtcNow.
    /// </summary>
    public DateTime ExpiryTimeUtc { get; set; }
    /// <summary>Clave en UTF-8; el analizador borra el array tras usarlo.</summary>
    public Func<byte[]?>? ReadPasswordUtf8 { get; set; }
    /// <summary>Adjuntos de certificado como (nombre, bytes).</summary>
    public Func<IEnumerable<(string, byte[])>>? ReadCertAttachments { get; set; }
}

/// <summary>Hallazgo de higiene de una entrada.</summary>
public sealed class VaultHygieneFinding
{
    public string EntryUuid { get; set; } = string.Empty;
    public string EntryTitle { get; set; } = string.Empty;
    /// <summary>WeakPassword, ReusedPassword, ExpiredEntry o ExpiringCertificate.</summary>
    public string Kind { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}

/// <summary>Resultado del análisis de higiene.</summary>
public sealed class VaultHygieneReport
{
    /// <summary>
    /// Set only by Analyze: Empty, ErrorRecoverable, Ideal or WarningEdge.
    /// </summary>
    public HygieneUiState State { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>0-100: porcentaje de entradas sin hallazgos.</summary>
    public int Score { get; set; }
    /// <summary>
    /// An entry can have several findings, one for each problem or attachment.
    /// </summary>
    public List<VaultHygieneFinding> Findings { get; } = new();
    public int WeakPasswordCount { get; set; }
    /// <summary>Claves distintas usadas en más de una entrada.</summary>
    public int ReusedPasswordCount { get; set; }
    public int ExpiredEntryCount { get; set; }
    public int ExpiringCertificateCount { get; set; }
}

/// <summary>
/// Analiza claves débiles, claves reutilizadas (por hash SHA-256, no por texto), entradas caducadas
/// y certificados adjuntos caducados o por caducar.
/// </summary>
public static class VaultHygieneAnalyzer
{
    /// <summary>Por debajo de estos bits estimados (longitud × log2 del alfabeto usado) una clave es débil.</summary>
    private const double WeakBits = 60;

    public static VaultHygieneReport Analyze(IReadOnlyList<HygieneEntrySnapshot> snapshots)
    {
        var report = new VaultHygieneReport();
        // A null or empty list returns straight away with a zero score and no findings.
        if (snapshots == null || snapshots.Count == 0)
        {
            report.State = HygieneUiState.Empty;
            return report;
        }

        try
        {
            // Groups entries by the hex SHA-256 of their password, so reuse is found without
            // keeping any plaintext.
            var byHash = new Dictionary<string, List<HygieneEntrySnapshot>>();
            DateTime now = DateTime.UtcNow;
            foreach (HygieneEntrySnapshot s in snapshots)
            {
                // The delegate is called once per entry. A missing delegate, a null result or an
                // empty array skips both the weak-password and reuse checks.
                byte[]? pw = s.ReadPasswordUtf8?.Invoke();
                if (pw != null && pw.Length > 0)
                {
                    try
                    {
                        double bits = EstimateBits(pw);
                        // Example: "Password1" has 9 characters using lower, upper and digit (62),
                        // so 9 × log2 62 ≈ 53.6 < 60. It is reported as "~53 bits".
                        if (bits < WeakBits)
                        {
                            report.WeakPasswordCount++;
                            Add(report, s, "WeakPassword", $"clave débil (~{(int)bits} bits)");
                        }
                        string h = Convert.ToHexString(SHA256.HashData(pw));
                        if (!byHash.TryGetValue(h, out var list)) byHash[h] = list = new List<HygieneEntrySnapshot>();
                        list.Add(s);
                    }
                    finally
                    {
                        // Runs even if hashing throws, so whoever supplies the password must
                        // return an array it can afford to lose.
                        CryptographicOperations.ZeroMemory(pw);
                    }
                }

                // Uses ≤, so an entry expiring at this exact moment already counts as expired.
                if (s.Expires && s.ExpiryTimeUtc <= now)
                {
                    report.ExpiredEntryCount++;
                    Add(report, s, "ExpiredEntry", "caducó el " + s.ExpiryTimeUtc.ToString("yyyy-MM-dd"));
                }

                // A null attachment delegate gives an empty sequence, so entries without
                // certificates are skipped.
                foreach ((string name, byte[] bytes) in s.ReadCertAttachments?.Invoke() ?? Enumerable.Empty<(string, byte[])>())
                {
                    CertInspectionResult r = CertificateInspector.InspectBytes(bytes);
                    // Skips attachments whose format is invalid and those in any state other than
                    // ExpiringSoon or Expired.
                    if (!r.ValidFormat || (r.ExpiryState != CertExpiryState.ExpiringSoon && r.ExpiryState != CertExpiryState.Expired)) continue;
                    report.ExpiringCertificateCount++;
                    Add(report, s, "ExpiringCertificate", r.ExpiryState == CertExpiryState.Expired
                        ? name + ": certificado caducado"
                        : name + $": caduca en {r.DaysRemaining} días");
                }
            }

            // Runs after every entry is hashed. Three entries with one password add 1 to
            // ReusedPasswordCount and one finding each, saying "compartida con 2".
            foreach (List<HygieneEntrySnapshot> same in byHash.Values)
            {
                if (same.Count < 2) continue;
                report.ReusedPasswordCount++;
                foreach (HygieneEntrySnapshot s in same)
                    Add(report, s, "ReusedPassword", $"clave compartida con {same.Count - 1} entrada(s) más");
            }
        }
        catch (Exception ex)
        {
            // Any exception discards all counts and findings gathered so far and returns only the
            // message.
            return new VaultHygieneReport { State = HygieneUiState.ErrorRecoverable, ErrorMessage = ex.Message };
        }

        int flagged = report.Findings.Select(f => f.EntryUuid).Distinct().Count();
        // Integer percentage, rounded down: 10 entries with 3 flagged give 70, and 3 entries with
        // 1 flagged give 66.
        report.Score = 100 * (snapshots.Count - flagged) / snapshots.Count;
        // Any finding at all gives WarningEdge, even if the score is high.
        report.State = report.Findings.Count == 0 ? HygieneUiState.Ideal : HygieneUiState.WarningEdge;
        return report;
    }

    private static void Add(VaultHygieneReport report, HygieneEntrySnapshot s, string kind, string detail)
        => report.Findings.Add(new VaultHygieneFinding { EntryUuid = s.Uuid, EntryTitle = s.Title, Kind = kind, Detail = detail });

    /// <summary>Longitud en caracteres × log2 del tamaño de las clases presentes (26/26/10/33, y 100 fuera de ASCII).</summary>
    private static double EstimateBits(byte[] utf8)
    {
        int pool = 0, len = 0;
        bool lower = false, upper = false, digit = false, symbol = false, other = false;
        foreach (byte b in utf8)
        {
            if ((b & 0xC0) == 0x80) continue; // byte de continuación UTF-8
            len++;
            if (b >= 'a' && b <= 'z') lower = true;
            else if (b >= 'A' && b <= 'Z') upper = true;
            else if (b >= '0' && b <= '9') digit = true;
            else if (b < 0x80) symbol = true;
            else other = true;
        }
        pool += lower ? 26 : 0;
        pool += upper ? 26 : 0;
        pool += digit ? 10 : 0;
        pool += symbol ? 33 : 0;
        // Any non-ASCII character adds 100 to the alphabet, so one accented letter raises the
        // estimate sharply.
        pool += other ? 100 : 0;
        return len * Math.Log2(pool);
    }
}
