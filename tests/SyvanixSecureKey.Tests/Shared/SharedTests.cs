/*
 * Tests the shared helpers: TOTP parsing and code generation, Base32 decoding and key wiping,
 * password and passphrase generation with their option errors, certificate bundle inspection at a
 * given reference time, and vault hygiene scoring. FixedClock injects a fixed Unix time, so OTP
 * codes and the seconds remaining are deterministic.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Syvanix.SecureKey.Shared;
using Xunit;

namespace Syvanix.SecureKey.Tests;

public sealed class SharedTests
{
    /// <summary>
    /// The primary-constructor parameter t is captured and returned on every call.
    /// </summary>
    private sealed class FixedClock(long t) : IOtpClock
    {
        public long GetUnixTimeSeconds() => t;
    }

    // RFC 6238 appendix B, T = 59 and T = 1111111109, 8 digits.
    [Theory]
    [InlineData("SHA1", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "94287082", "07081804")]
    [InlineData("SHA256", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA====", "46119246", "68084774")]
    [InlineData("SHA512", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNA=", "90693936", "25091201")]
    public void TotpUriGivesRfc6238Codes(string alg, string secret, string at59, string at1111111109)
    {
        using TotpKey key = OtpAuthUri.Parse($"otpauth://totp/Test:ana?secret={secret}&algorithm={alg}&digits=8&period=30&issuer=Test");
        Assert.Equal(at59, key.GetCode(new FixedClock(59)));
        // With a 30-second period, T = 59 falls in the step covering 30 to 59, so 60 − 59 = 1
        // second remains.
        Assert.Equal(1, key.SecondsRemaining(new FixedClock(59)));
        Assert.Equal(at1111111109, key.GetCode(new FixedClock(1111111109)));
    }

    [Fact]
    public void PlainBase32SecretUsesDefaultsAndIsWipedOnDispose()
    {
        // This is the SHA1 row's secret written in lowercase with spaces, so Decode accepts both.
        byte[] decoded = Base32.Decode("gezd gnbv gy3t qojq gezd gnbv gy3t qojq");
        var key = new TotpKey(decoded, new TotpSettings());
        // Default settings give six digits: 287082 is the last six digits of the eight-digit code
        // 94287082 from the SHA1 row at T = 59.
        Assert.Equal("287082", key.GetCode(new FixedClock(59)));
        key.Dispose();
        Assert.True(key.IsDisposed);
        // Every byte of the caller's own array is zero after Dispose, so TotpKey wipes the very
        // array it was handed.
        Assert.All(decoded, b => Assert.Equal(0, b));
    }

    /// <summary>
    /// Each row breaks one rule: an hotp type, a missing secret, characters outside the Base32
    /// alphabet ("1" and "!"), an unsupported algorithm, and twelve digits.
    /// </summary>
    [Theory]
    [InlineData("otpauth://hotp/x?secret=GEZDGNBV")]
    [InlineData("otpauth://totp/x?issuer=Test")]
    [InlineData("otpauth://totp/x?secret=GEZ1!")]
    [InlineData("otpauth://totp/x?secret=GEZDGNBV&algorithm=MD5")]
    [InlineData("otpauth://totp/x?secret=GEZDGNBV&digits=12")]
    public void BadOtpAuthUriThrows(string uri)
    {
        Assert.Throws<OtpFormatException>(() => OtpAuthUri.Parse(uri));
    }

    [Fact]
    public void PasswordHoldsOnlyAndAllChosenSets()
    {
        // Three sets at two each reserve 6 of the 8 characters, leaving 2 free, and AvoidAmbiguous
        // removes look-alike characters.
        char[] pw = PasswordGenerator.Generate(new PasswordGenOptions { Length = 8, Sets = PasswordCharSets.Upper | PasswordCharSets.Digits | PasswordCharSets.Symbols, AvoidAmbiguous = true, MinPerSet = 2 });
        Assert.Equal(8, pw.Length);
        // Every character must be an uppercase letter, a digit or one of the listed symbols.
        Assert.All(pw, c => Assert.True(char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || "!#$%&()*+,-./:;<=>?@[]^_{}~".Contains(c)));
        Assert.True(pw.Count(char.IsAsciiLetterUpper) >= 2 && pw.Count(char.IsAsciiDigit) >= 2);
        Assert.DoesNotContain(pw, c => "O0I1|".Contains(c));
    }

    /// <summary>
    /// No sets gives NoCharSet, length 2 is out of range, and all sets at two each need more than
    /// six characters, which gives MinimumsExceedLength.
    /// </summary>
    [Theory]
    [InlineData(PasswordCharSets.None, 20, 1, PasswordGenError.NoCharSet)]
    [InlineData(PasswordCharSets.All, 2, 0, PasswordGenError.LengthOutOfRange)]
    [InlineData(PasswordCharSets.All, 6, 2, PasswordGenError.MinimumsExceedLength)]
    public void BadPasswordOptionsGiveTheirError(PasswordCharSets sets, int length, int minPerSet, PasswordGenError expected)
    {
        var ex = Assert.Throws<PasswordGenException>(() => PasswordGenerator.Generate(new PasswordGenOptions { Sets = sets, Length = length, MinPerSet = minPerSet }));
        Assert.Equal(expected, ex.Error);
    }

    [Fact]
    public void PassphraseHasWordCountAndSeparator()
    {
        // GeneratePassphrase returns a char array, so it is wrapped in a string before splitting
        // on the separator.
        string[] words = new string(PasswordGenerator.GeneratePassphrase(new PassphraseGenOptions { WordCount = 6, Separator = "_" })).Split('_');
        Assert.Equal(6, words.Length);
        Assert.All(words, w => Assert.Matches("^[a-z]+$", w));
        // A letter used as separator is rejected with SeparatorInvalid.
        Assert.Equal(PasswordGenError.SeparatorInvalid,
            Assert.Throws<PasswordGenException>(() => PasswordGenerator.GeneratePassphrase(new PassphraseGenOptions { Separator = "x" })).Error);
    }

    [Fact]
    public void BundleJsonIsJudgedAtTheReferenceTime()
    {
        using ECDsa key = ECDsa.Create();
        // A fixed notAfter, with a reference time ten days before it, makes DaysRemaining 10
        // whatever the current date is.
        var notAfter = new DateTimeOffset(2030, 1, 31, 0, 0, 0, TimeSpan.Zero);
        using X509Certificate2 cert = new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256).CreateSelfSigned(notAfter.AddYears(-1), notAfter);
        // The bundle is JSON carrying a schema name and the certificate's DER bytes in Base64,
        // which InspectBytes reads in place of a raw certificate.
        string json = $"{{\"Schema\":\"aincert-vault-bundle-v1\",\"CertificateCerBase64\":\"{Convert.ToBase64String(cert.RawData)}\"}}";
        CertInspectionResult r = CertificateInspector.InspectBytes(Encoding.UTF8.GetBytes(json), default, notAfter.AddDays(-10));
        // Ten days left falls in the ExpiringSoon state.
        Assert.Equal((10, CertExpiryState.ExpiringSoon), (r.DaysRemaining, r.ExpiryState));
    }

    [Fact]
    public void HygieneCountsWeakReusedAndExpiredOnce()
    {
        // Expired entries get an expiry time one day in the past, the others thirty days ahead;
        // the password is read through a delegate as UTF-8 bytes.
        static HygieneEntrySnapshot E(string id, string pw, bool expired = false) => new()
        {
            Uuid = id, Title = id, Expires = expired, ExpiryTimeUtc = DateTime.UtcNow.AddDays(expired ? -1 : 30),
            ReadPasswordUtf8 = () => Encoding.UTF8.GetBytes(pw)
        };
        // One weak password, the pair a and b sharing a password (counted as 1 reused), one
        // expired entry and one sound entry.
        VaultHygieneReport r = VaultHygieneAnalyzer.Analyze(new List<HygieneEntrySnapshot>
        {
            E("weak", "abc123"), E("a", "Str0ng&Unique#Pass1"), E("b", "Str0ng&Unique#Pass1"),
            E("old", "An0ther$Strong!Pass", expired: true), E("ok", "Fine-Long*Pass-99x")
        });
        Assert.Equal(HygieneUiState.WarningEdge, r.State);
        Assert.Equal((1, 1, 1, 0), (r.WeakPasswordCount, r.ReusedPasswordCount, r.ExpiredEntryCount, r.ExpiringCertificateCount));
        Assert.Equal(20, r.Score);
        // A single strong, unexpired, unshared entry yields the Ideal state.
        Assert.Equal(HygieneUiState.Ideal, VaultHygieneAnalyzer.Analyze(new List<HygieneEntrySnapshot> { E("ok", "Fine-Long*Pass-99x") }).State);
    }
}
