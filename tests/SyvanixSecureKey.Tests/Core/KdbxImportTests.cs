/*
 * Imports KeePass kdbx files from the test Data folder into a new vault file through
 * VaultSession.ImportKdbxFile. It then opens the result in a session to check the groups, the
 * entry fields, protected and custom fields, tags, expiry, attachments, history and the recycle
 * bin. Each test instance has its own temp folder and session, and Dispose closes the session and
 * deletes the folder. Failure cases check the exception type and that no output file is written.
 */
using System.Text;
using Syvanix.SecureKey.Core;
using Xunit;

namespace Syvanix.SecureKey.Tests;

/// <summary>Data/kdbx: made with keepassxc-cli 2.7.4 (import of source.xml; db-create with a key file).</summary>
public sealed class KdbxImportTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory("skey-kdbx-").FullName;
    private readonly VaultSession m_session = new();

    /// <summary>
    /// The test data is read from the Data/kdbx folder next to the test assembly.
    /// </summary>
    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", "kdbx", name);

    private VaultSaveResult Import(string file, string pw, string? keyFile = null)
    {
        // A null key file name stays null, so an import without a key file passes no key file
        // path.
        return VaultSession.ImportKdbxFile(Data(file), Encoding.UTF8.GetBytes(pw), keyFile is null ? null : Data(keyFile), Path.Combine(m_dir, "out.askey"), 1000);
    }

    public void Dispose()
    {
        m_session.Close();
        Directory.Delete(m_dir, true);
    }

    [Theory]
    [InlineData("kdbx31.kdbx")]
    [InlineData("kdbx4.kdbx")]
    public void ImportKeepsGroupsEntriesFieldsAttachmentsHistoryAndRecycleBin(string file)
    {
        // Guardado is the success outcome. The imported vault then opens with the same password
        // and no key file.
        Assert.Equal(VaultSaveOutcome.Guardado, Import(file, "demo-pw").Outcome);
        m_session.Open(Path.Combine(m_dir, "out.askey"), Encoding.UTF8.GetBytes("demo-pw"), null);

        Assert.Equal(new[] { "Root", "Internet", "Shops", "Recycle Bin" }, m_session.GetGroups().Select(g => g.Name));
        // Groups()[0] is Root, where the Mail entry must be found by its title.
        VaultEntry mail = Assert.Single(m_session.GetEntries(m_session.GetGroups()[0], "Mail"));
        Assert.Equal(("ana@example.test", "https://mail.example.test", "two\nlines"), (mail.UserName, mail.Url, mail.Notes));
        Assert.Equal("m@il-Secret", mail.ReadPassword());
        Assert.Equal("4321", mail.ReadProtectedField("PIN"));
        Assert.True(mail.IsCustomFieldProtected("PIN"));
        Assert.Equal("A-77", mail.ReadCustomVisibleField("Account"));
        Assert.Equal(new[] { "mail", "work" }, mail.Tags);
        Assert.True(mail.Expires);
        Assert.Equal(new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc), mail.ExpiryTimeUtc);
        Assert.Equal("hello attachment", Encoding.UTF8.GetString(m_session.ReadEntryAttachment(mail, "readme.txt")!));
        // The single history snapshot keeps the old title, and restoring index 0 brings back its
        // password.
        Assert.Equal("Mail old", Assert.Single(m_session.GetEntryHistory(mail)).Title);
        Assert.Equal("old-Secret", m_session.RestoreEntryHistory(mail, 0).ReadPassword());

        // Groups()[2] is Shops. A null search lists all of its entries, and exactly one is
        // expected.
        Assert.Equal("sh0p-Secret", Assert.Single(m_session.GetEntries(m_session.GetGroups()[2], null)).ReadPassword());
        Assert.Equal("Old", Assert.Single(m_session.GetRecycleBinEntries()).Title);
    }

    [Fact]
    public void ImportWithKeyFileNeedsTheKeyFile()
    {
        // Without the key file the import reports an invalid key instead of throwing.
        Assert.IsType<InvalidVaultKeyException>(Import("keyfile.kdbx", "key-pw").Exception);
        Assert.Equal(VaultSaveOutcome.Guardado, Import("keyfile.kdbx", "key-pw", "key.keyx").Outcome);
        m_session.Open(Path.Combine(m_dir, "out.askey"), Encoding.UTF8.GetBytes("key-pw"), Data("key.keyx"));
        VaultEntry e = Assert.Single(m_session.GetEntries(m_session.GetGroups()[0], "Keyed"));
        Assert.Equal(("carol", "https://k.test"), (e.UserName, e.Url));
    }

    [Theory]
    [InlineData("kdbx31.kdbx")]
    [InlineData("kdbx4.kdbx")]
    public void WrongPasswordIsRefusedAndWritesNothing(string file)
    {
        VaultSaveResult r = Import(file, "wrong");
        Assert.Equal(VaultSaveOutcome.Error, r.Outcome);
        Assert.IsType<InvalidVaultKeyException>(r.Exception);
        // A refused import must not create the output file.
        Assert.False(File.Exists(Path.Combine(m_dir, "out.askey")));
    }

    [Fact]
    public void NotKdbxFailsAndWritesNothing()
    {
        // An XML file is not a kdbx file and fails as InvalidDataException.
        VaultSaveResult r = Import("source.xml", "demo-pw");
        Assert.IsType<InvalidDataException>(r.Exception);
        Assert.False(File.Exists(Path.Combine(m_dir, "out.askey")));
    }
}
