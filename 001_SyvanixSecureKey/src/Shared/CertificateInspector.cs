/*
 * Identifies certificate material in raw bytes and reduces it to a flat summary of identity,
 * validity window, key type and main extensions. InspectBytes tries its formats in a fixed order:
 * bundle JSON, PEM text, DER, then PKCS#12. It hands any loaded certificate to AnalyzeCertificate,
 * which fills a CertInspectionResult. ParseAinCertVaultBundle decodes the bundle JSON, sends its
 * embedded bytes back through InspectBytes, and fills missing identity fields from the bundle's
 * own metadata. VerifyAgainstCustomRoot builds a chain anchored only in a root the caller
 * supplies, and the class keeps no static state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Syvanix.SecureKey.Shared;

/// <summary>
/// Summary returned by every inspection path. On failure, ValidFormat is false, ErrorMessage is set
/// and usually Format is set, while the other fields keep their defaults such as empty strings,
/// zero and default dates.
/// </summary>
public sealed class CertInspectionResult
{
    public bool ValidFormat { get; set; }

    public string Format { get; set; } = string.Empty;

    public bool HasPrivateKey { get; set; }

    public string Subject { get; set; } = string.Empty;

    public string Issuer { get; set; } = string.Empty;

    public string SerialHex { get; set; } = string.Empty;

    /// <summary>
    /// Lowercase hex SHA-256 of the DER encoding, 64 characters long, which differs from the SHA-1
    /// value that X509Certificate2.Thumbprint gives.
    /// </summary>
    public string Sha256Thumbprint { get; set; } = string.Empty;

    public DateTimeOffset NotBeforeUtc { get; set; }

    public DateTimeOffset NotAfterUtc { get; set; }

    /// <summary>
    /// Whole days from the reference time to NotAfter, rounded down, so it turns negative once the
    /// certificate has expired.
    /// </summary>
    public int DaysRemaining { get; set; }

    public CertExpiryState ExpiryState { get; set; }

    public string KeyAlgorithm { get; set; } = string.Empty;

    /// <summary>
    /// Stays 0 when the public key is neither RSA nor ECDSA.
    /// </summary>
    public int KeySizeBits { get; set; }

    public bool BasicConstraintsCa { get; set; }

    /// <summary>
    /// Null when the certificate has no basic constraints or they carry no path length.
    /// </summary>
    public int? PathLengthConstraint { get; set; }

    public List<string> ExtendedKeyUsages { get; } = new();

    public List<string> SubjectAlternativeNames { get; } = new();

    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Identity fields prefer the inspected certificate and fall back to the bundle's metadata, while
/// AttachmentBytes holds whichever embedded payload the parser chose.
/// </summary>
public sealed class AinCertBundleImport
{
    public string Schema { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string Issuer { get; set; } = string.Empty;

    public string SerialNumberHex { get; set; } = string.Empty;

    public string Sha256Thumbprint { get; set; } = string.Empty;

    public DateTimeOffset NotAfterUtc { get; set; }

    public bool HasPrivateKey { get; set; }

    /// <summary>
    /// This default applies only to instances created directly, because the parser substitutes its
    /// own fallback name.
    /// </summary>
    public string SuggestedFileName { get; set; } = "certificate.cer";

    public byte[] AttachmentBytes { get; set; } = Array.Empty<byte>();

    public CertInspectionResult Inspection { get; set; } = new();
}

/// <summary>
/// Inspects X.509 material supplied as DER, PEM, PKCS#12 or vault bundle JSON bytes.
/// </summary>
public static class CertificateInspector
{
    /// <summary>
    /// Decides by the lowercased extension alone, so "CERT.PEM" matches. The content is never read,
    /// so any .json file passes this test.
    /// </summary>
    public static bool LooksLikeCertificateFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension is ".cer" or ".crt" or ".pem" or ".der" or ".pfx" or ".p12" or ".json";
    }

    /// <summary>
    /// Auto-detects X.509, PEM, PKCS#12 or AINCERT JSON vault bundle bytes and summarizes expiry + identity.
    /// </summary>
    public static CertInspectionResult InspectBytes(byte[] rawBytes, ReadOnlySpan<char> optionalPassword = default, DateTimeOffset? referenceUtc = null)
    {
        if (rawBytes == null || rawBytes.Length == 0)
        {
            return new CertInspectionResult { ValidFormat = false, ErrorMessage = "Empty certificate buffer." };
        }

        // One reference time is fixed here so that nested inspections, including those reached
        // through the bundle path, judge expiry against the same instant.
        var reference = referenceUtc ?? DateTimeOffset.UtcNow;

        // Bundle JSON (AINCERT metadata export).
        var firstNonWs = 0;
        // Skips only ASCII space, tab, CR and LF, so a byte order mark before the brace sends the
        // buffer down the non-JSON paths.
        while (firstNonWs < rawBytes.Length
            && (rawBytes[firstNonWs] == ' ' || rawBytes[firstNonWs] == '\t' || rawBytes[firstNonWs] == '\r' || rawBytes[firstNonWs] == '\n'))
        {
            firstNonWs++;
        }

        if (firstNonWs < rawBytes.Length && rawBytes[firstNonWs] == '{')
        {
            try
            {
                var jsonText = Encoding.UTF8.GetString(rawBytes);
                // Only the Inspection part of the import is returned, so the metadata fallbacks on
                // the import's own fields do not reach this caller. Bad JSON or bad base64 ends in
                // the catch below as an AINCERT-JSON failure.
                return ParseAinCertVaultBundle(jsonText, optionalPassword, reference).Inspection;
            }
            catch (Exception ex)
            {
                return new CertInspectionResult { ValidFormat = false, Format = "AINCERT-JSON", ErrorMessage = ex.Message };
            }
        }

        var text = Encoding.UTF8.GetString(rawBytes);
        // Any buffer containing a certificate PEM label is committed to the PEM path, and a PEM
        // load failure is returned directly without trying DER or PKCS#12.
        if (text.Contains("CERTIFICATE-----", StringComparison.Ordinal))
        {
            try
            {
                using var fromPem = X509Certificate2.CreateFromPem(text.AsSpan());
                // hasPrivateKey is passed as false, but AnalyzeCertificate still ORs in
                // cert.HasPrivateKey.
                return AnalyzeCertificate(fromPem, "PEM", false, reference);
            }
            catch (Exception ex)
            {
                return new CertInspectionResult { ValidFormat = false, Format = "PEM", ErrorMessage = ex.Message };
            }
        }

        try
        {
            // A CryptographicException here is swallowed so that PKCS#12 gets a try. Any error
            // reported after this point is labelled PKCS12, even for input meant as DER.
            using var der = X509CertificateLoader.LoadCertificate(rawBytes);
            return AnalyzeCertificate(der, "DER", false, reference);
        }
        catch (CryptographicException)
        {
            // Fallback to PKCS#12 below; we only surface ex from the final failure mode.
        }

        try
        {
            // EphemeralKeySet keeps any private key in memory rather than in a key store, and the
            // using block disposes it once the analysis is done.
            using var pfx = X509CertificateLoader.LoadPkcs12(rawBytes, optionalPassword, X509KeyStorageFlags.EphemeralKeySet);
            return AnalyzeCertificate(pfx, "PKCS12", pfx.HasPrivateKey, reference);
        }
        catch (Exception ex)
        {
            return new CertInspectionResult { ValidFormat = false, Format = "PKCS12", ErrorMessage = ex.Message };
        }
    }

    public static CertInspectionResult AnalyzeCertificate(X509Certificate2 cert, string format, bool hasPrivateKey, DateTimeOffset? referenceUtc = null)
    {
        if (cert == null)
        {
            throw new ArgumentNullException(nameof(cert));
        }

        var reference = referenceUtc ?? DateTimeOffset.UtcNow;
        // Both bounds get a zero offset in UTC, so comparisons with the reference do not depend on
        // the local time zone.
        var notBefore = new DateTimeOffset(cert.NotBefore.ToUniversalTime(), TimeSpan.Zero);
        var notAfter = new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        // Example: a NotAfter 10.7 days after the reference gives 10, and one 0.4 days before it
        // gives -1, because Floor rounds toward negative infinity.
        var days = (int)Math.Floor((notAfter - reference).TotalDays);

        // A reference earlier than NotBefore is also reported as Expired. Otherwise, 30 days or
        // fewer left (including 0 and the last partial day) is ExpiringSoon, and 31 or more is
        // Valid.
        var state = reference < notBefore || reference > notAfter
            ? CertExpiryState.Expired
            : days <= 30
                ? CertExpiryState.ExpiringSoon
                : CertExpiryState.Valid;

        // Hashing the exported DER makes the value the same whether the certificate arrived as
        // PEM, DER or PKCS#12.
        var thumbprint = Convert.ToHexString(SHA256.HashData(cert.Export(X509ContentType.Cert))).ToLowerInvariant();

        var result = new CertInspectionResult
        {
            ValidFormat = true,
            HasPrivateKey = hasPrivateKey || cert.HasPrivateKey,
            Format = format,
            Subject = cert.Subject ?? string.Empty,
            Issuer = cert.Issuer ?? string.Empty,
            SerialHex = cert.SerialNumber ?? string.Empty,
            Sha256Thumbprint = thumbprint,
            NotBeforeUtc = notBefore,
            NotAfterUtc = notAfter,
            DaysRemaining = days,
            ExpiryState = state,
        };

        // RSA is probed first, then ECDSA, and each key object is disposed after its size is read.
        // Any other key type gets the OID friendly name, or "PublicKey" when that is null, and
        // KeySizeBits stays 0.
        using var rsa = cert.GetRSAPublicKey();
        if (rsa != null)
        {
            result.KeyAlgorithm = "RSA";
            result.KeySizeBits = rsa.KeySize;
        }
        else
        {
            using var ecdsa = cert.GetECDsaPublicKey();
            if (ecdsa != null)
            {
                result.KeyAlgorithm = "ECDSA";
                result.KeySizeBits = ecdsa.KeySize;
            }
            else
            {
                result.KeyAlgorithm = cert.PublicKey?.Oid?.FriendlyName ?? "PublicKey";
            }
        }

        foreach (var ext in cert.Extensions)
        {
            // If an extension appears more than once, later basic constraints overwrite earlier
            // ones, while usages and alternative names accumulate.
            if (ext is X509BasicConstraintsExtension bc)
            {
                result.BasicConstraintsCa = bc.CertificateAuthority;
                if (bc.HasPathLengthConstraint)
                {
                    result.PathLengthConstraint = bc.PathLengthConstraint;
                }
            }
            else if (ext is X509EnhancedKeyUsageExtension eku)
            {
                foreach (var oid in eku.EnhancedKeyUsages)
                {
                    // Each usage is shown as "Friendly name (oid)" when the platform knows a name
                    // for the OID, otherwise as the bare dotted OID.
                    var usage = !string.IsNullOrEmpty(oid.FriendlyName)
                        ? $"{oid.FriendlyName} ({oid.Value})"
                        : oid.Value ?? string.Empty;
                    result.ExtendedKeyUsages.Add(usage);
                }
            }
            else if (ext.Oid?.Value == "2.5.29.17")
            {
                var raw = ext.Format(false);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        result.SubjectAlternativeNames.Add(part);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a chain for the leaf that trusts ONLY the root bytes supplied by the caller
    /// (machine stores are not consulted). Extra intermediates may be supplied.
    /// </summary>
    public static bool VerifyAgainstCustomRoot(byte[] leafRaw, byte[] rootRaw, out string statusSummary, IEnumerable<byte[]>? extraIntermediates = null)
    {
        statusSummary = string.Empty;

        // Leaf and root are parsed before the try, so unreadable bytes throw to the caller instead
        // of producing a status summary.
        using var leaf = X509CertificateLoader.LoadCertificate(leafRaw);
        using var root = X509CertificateLoader.LoadCertificate(rootRaw);
        var intermediaries = new List<X509Certificate2>();

        try
        {
            using var chain = new X509Chain();
            // With only this root in CustomTrustStore, system roots cannot anchor the chain.
            // Revocation is not checked, and the time is always the current UTC time because no
            // reference time is accepted here.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationTime = DateTime.UtcNow;

            if (extraIntermediates != null)
            {
                foreach (var bytes in extraIntermediates)
                {
                    // Null or empty entries are skipped. Each loaded intermediate is tracked so
                    // that the finally block disposes it even if a later load throws.
                    if (bytes is { Length: > 0 })
                    {
                        var extra = X509CertificateLoader.LoadCertificate(bytes);
                        intermediaries.Add(extra);
                        chain.ChainPolicy.ExtraStore.Add(extra);
                    }
                }
            }

            var ok = chain.Build(leaf);
            // On failure, each chain status becomes "Status:information" with the information
            // trimmed, and the entries are joined by "; ".
            statusSummary = ok
                ? "OK:CustomRootTrust"
                : string.Join("; ", chain.ChainStatus.Select(s => $"{s.Status}:{s.StatusInformation?.Trim()}"));
            return ok;
        }
        finally
        {
            foreach (var intermediary in intermediaries)
            {
                intermediary.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads a vault bundle JSON document whose schema starts with <c>aincert-vault-bundle</c>.
    /// </summary>
    public static AinCertBundleImport ParseAinCertVaultBundle(string json, ReadOnlySpan<char> optionalPfxPassword = default, DateTimeOffset? referenceUtc = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FormatException("Empty AINCERT bundle JSON.");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("Bundle root must be a JSON object.");
        }

        // Property names match case-insensitively and only string values count, so a numeric
        // Schema reads as missing and fails the prefix test.
        var schema = GetStringCI(root, "Schema") ?? string.Empty;
        if (!schema.StartsWith("aincert-vault-bundle", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Unrecognized bundle schema.");
        }

        var certificateB64 = GetStringCI(root, "CertificateCerBase64");
        var pfxB64 = GetStringCI(root, "Pkcs12Base64");
        var chainPem = GetStringCI(root, "ChainPem") ?? string.Empty;
        var suggestedName = GetStringCI(root, "SuggestedFileName") ?? "aincert-bundle.cer";
        // True only for a JSON boolean true. A string such as "true" reads as false.
        var hasPrivateKey = GetBoolCI(root, "HasPrivateKey");

        // Invalid base64 throws FormatException here, before any inspection runs.
        var cerBytes = !string.IsNullOrWhiteSpace(certificateB64)
            ? Convert.FromBase64String(certificateB64)
            : Array.Empty<byte>();

        var pfxBytes = !string.IsNullOrWhiteSpace(pfxB64)
            ? Convert.FromBase64String(pfxB64)
            : Array.Empty<byte>();

        CertInspectionResult inspection;
        byte[] attachment;

        // Payload priority is PKCS#12 first, then the DER certificate, then the chain PEM text,
        // and the chosen payload becomes the attachment.
        if (pfxBytes.Length > 0)
        {
            attachment = pfxBytes;
            // Without a password the PKCS#12 is not opened, and the companion certificate is
            // inspected instead if present. Otherwise a metadata-only result is built that claims
            // ValidFormat and carries no dates, so the import's NotAfterUtc falls back to the JSON
            // string. That string is parsed invariantly, with offset-less times taken as UTC, or
            // the current time is used if it is absent or unparsable.
            inspection = !optionalPfxPassword.IsEmpty
                ? InspectBytes(pfxBytes, optionalPfxPassword, referenceUtc)
                : cerBytes.Length == 0
                    ? new CertInspectionResult
                    {
                        ValidFormat = true,
                        Format = "PKCS12",
                        HasPrivateKey = true,
                        Subject = GetStringCI(root, "Subject") ?? string.Empty,
                        Issuer = GetStringCI(root, "Issuer") ?? string.Empty,
                        SerialHex = GetStringCI(root, "SerialNumberHex") ?? string.Empty,
                        Sha256Thumbprint = GetStringCI(root, "Sha256Thumbprint") ?? string.Empty,
                    }
                    : InspectBytes(cerBytes, default, referenceUtc);
        }
        else if (cerBytes.Length > 0)
        {
            attachment = cerBytes;
            inspection = InspectBytes(cerBytes, default, referenceUtc);
        }
        else if (!string.IsNullOrWhiteSpace(chainPem))
        {
            // The PEM text itself becomes the attachment and goes through the PEM path of
            // InspectBytes.
            attachment = Encoding.UTF8.GetBytes(chainPem);
            inspection = InspectBytes(attachment, default, referenceUtc);
        }
        else
        {
            throw new FormatException("Bundle does not contain certificate bytes.");
        }

        // Fall back to the bundle's metadata where the inspection left identity fields empty.
        return new AinCertBundleImport
        {
            Schema = schema,
            Subject = string.IsNullOrEmpty(inspection.Subject) ? (GetStringCI(root, "Subject") ?? string.Empty) : inspection.Subject,
            Issuer = string.IsNullOrEmpty(inspection.Issuer) ? (GetStringCI(root, "Issuer") ?? string.Empty) : inspection.Issuer,
            SerialNumberHex = string.IsNullOrEmpty(inspection.SerialHex) ? (GetStringCI(root, "SerialNumberHex") ?? string.Empty) : inspection.SerialHex,
            Sha256Thumbprint = string.IsNullOrEmpty(inspection.Sha256Thumbprint) ? (GetStringCI(root, "Sha256Thumbprint") ?? string.Empty) : inspection.Sha256Thumbprint,
            NotAfterUtc = inspection.NotAfterUtc != default
                ? inspection.NotAfterUtc
                : DateTimeOffset.TryParse(
                    GetStringCI(root, "NotAfterUtc"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var fallbackExpiry)
                    ? fallbackExpiry
                    : DateTimeOffset.UtcNow,
            SuggestedFileName = suggestedName,
            AttachmentBytes = attachment,
            HasPrivateKey = hasPrivateKey || pfxBytes.Length > 0,
            Inspection = inspection,
        };
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case and whose value is a string. A
    /// matching name with another value kind is passed over, and null means nothing matched.
    /// </summary>
    private static string? GetStringCI(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == JsonValueKind.String)
            {
                return prop.Value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// The first matching property that holds true or false decides. Matching names with other
    /// value kinds are skipped, and no match gives false.
    /// </summary>
    private static bool GetBoolCI(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (!string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (prop.Value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (prop.Value.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }
        return false;
    }
}
