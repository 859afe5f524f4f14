/*
 * Tests VaultSession on real files in a temp folder. They cover create and reopen with or without
 * a key file, refusing a wrong password or a damaged file, editing with a backup, changing the
 * master key, the recycle bin, history, attachment limits, external changes on disk and read-only
 * second sessions. Every session comes from NewSession, which lowers the PBKDF2 iteration count
 * and tracks the session so that Dispose closes it before the folder is deleted.
 */
using System.Text;
using Syvanix.SecureKey.Core;
using Xunit;

namespace Syvanix.SecureKey.Tests;

public sealed class VaultSessionTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("skey-core-").FullName;
    /// <summary>
    /// Every session made here is tracked, so Dispose can close it even when its test fails.
    /// </summary>
    private readonly List<VaultSession> m_sessions = new();

    private string PathOf(string name) => Path.Combine(m_dir, name);

    private static byte[] Pw(string s) => Encoding.UTF8.GetBytes(s);

    private VaultSession NewSession()
    {
        // A low iteration count keeps each key derivation short.
        var s = new VaultSession { Pbkdf2Iterations = 1000 };
        m_sessions.Add(s);
        return s;
    }

    private VaultSession CreateVault(string file, string pw, string? keyFile = null)
    {
        VaultSession s = NewSession();
        Assert.Equal(VaultSaveOutcome.Guardado, s.Create(PathOf(file), Pw(pw), keyFile).Outcome);
        return s;
    }

    private static VaultEntry AddEntry(VaultSession s, string title, string pw = "s3cret")
    {
        // Entries are created in the second group with fixed user name, URL and notes, so later
        // tests can check that edits keep them.
        return s.CreateEntry(s.GetGroups()[1], new VaultEntryFields { Title = title, UserName = "ana", Url = "https://example.test", Notes = "n" }, Pw(pw));
    }

    public void Dispose()
    {
        foreach (VaultSession s in m_sessions)
        {
            s.Close();
        }
        Directory.Delete(m_dir, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CreateThenReopenKeepsEveryField(bool withKeyFile)
    {
        string? keyFile = null;
        if (withKeyFile)
        {
            keyFile = PathOf("v.keyx");
            KeyFileMaterial.CreateXmlV2KeyFile(keyFile);
        }
        VaultSession s = CreateVault("v.askey", "pw", keyFile);
        var expiry = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // CardPin goes into the protected dictionary, separate from the visible custom field
        // CardHolder.
        VaultEntry e = s.CreateEntry(s.GetGroups()[1], new VaultEntryFields
        {
            Title = "Bank", UserName = "ana", Url = "https://bank.test", Notes = "line1\nline2", TypeId = "card",
            CustomFields = new Dictionary<string, string> { ["CardHolder"] = "Ana" },
            Tags = new List<string> { "money", "eu" }, Expires = true, ExpiryTimeUtc = expiry,
        }, Pw("p@ss"), new Dictionary<string, byte[]> { ["CardPin"] = Pw("1234") });
        s.SetEntryAttachment(e, "a.bin", new byte[] { 1, 2, 3 });
        Assert.Equal(VaultSaveOutcome.Guardado, s.Save().Outcome);
        int groups = s.GetGroups().Count;
        s.Close();

        VaultSession r = NewSession();
        Assert.True(r.Open(PathOf("v.askey"), Pw("pw"), keyFile).Opened);
        VaultEntry back = Assert.Single(r.GetEntries(null, "Bank"));
        Assert.Equal(("ana", "https://bank.test", "line1\nline2", "card"), (back.UserName, back.Url, back.Notes, back.TypeId));
        Assert.Equal("p@ss", back.ReadPassword());
        Assert.Equal("Ana", back.ReadCustomVisibleField("CardHolder"));
        Assert.True(back.IsCustomFieldProtected("CardPin"));
        Assert.Equal("1234", back.ReadProtectedField("CardPin"));
        Assert.Equal(new[] { "money", "eu" }, back.Tags);
        Assert.True(back.Expires);
        Assert.Equal(expiry, back.ExpiryTimeUtc);
        Assert.Equal(new byte[] { 1, 2, 3 }, r.ReadEntryAttachment(back, "a.bin"));
        // Adding the attachment after creation leaves exactly one history snapshot.
        Assert.Equal(1, back.HistoryCount);
        Assert.Equal(groups, r.GetGroups().Count);
        if (withKeyFile)
        {
            Assert.True(r.HasKeyFile);
            // A vault created with a key file must refuse the password alone.
            Assert.False(NewSession().TryOpen(PathOf("v.askey"), Pw("pw"), null).Opened);
        }
    }

    [Fact]
    public void WrongPasswordAndDamagedFileAreRefused()
    {
        CreateVault("v.askey", "right").Close();
        VaultOpenResult wrong = NewSession().TryOpen(PathOf("v.askey"), Pw("wrong"), null);
        Assert.False(wrong.Opened);
        Assert.IsType<InvalidVaultKeyException>(wrong.Error);

        byte[] bytes = File.ReadAllBytes(PathOf("v.askey"));
        // Flipping one bit in the middle of the file damages it. Opening must fail and the session
        // stays closed.
        bytes[bytes.Length / 2] ^= 0x40;
        File.WriteAllBytes(PathOf("v.askey"), bytes);
        VaultSession damaged = NewSession();
        Assert.False(damaged.TryOpen(PathOf("v.askey"), Pw("right"), null).Opened);
        Assert.False(damaged.IsOpen);

        File.WriteAllText(PathOf("plain.askey"), "not a vault");
        Assert.IsType<InvalidDataException>(NewSession().TryOpen(PathOf("plain.askey"), Pw("right"), null).Error);
    }

    [Fact]
    public void EditSaveAndReopen()
    {
        VaultSession s = CreateVault("v.askey", "pw");
        VaultEntry e = AddEntry(s, "Mail");
        // Only the title and password change. The unchanged user name read back below shows that
        // fields left unset keep their values.
        s.EditEntry(e, new VaultEntryFields { Title = "Mail 2", RemoveCustomFields = new List<string>() }, Pw("new"));
        Assert.True(s.IsModified);
        Assert.Equal(VaultSaveOutcome.Guardado, s.Save().Outcome);
        Assert.False(s.IsModified);
        s.Close();

        VaultSession r = NewSession();
        r.Open(PathOf("v.askey"), Pw("pw"), null);
        // The search "mail" matches "Mail 2", so it ignores case.
        VaultEntry back = Assert.Single(r.GetEntries(null, "mail"));
        Assert.Equal(("Mail 2", "ana", "new"), (back.Title, back.UserName, back.ReadPassword()));
        // Saving over an existing file leaves a .bak copy next to it.
        Assert.True(File.Exists(PathOf("v.askey.bak")));
    }

    [Fact]
    public void ChangeMasterKeyOpensWithNewKeyOnly()
    {
        VaultSession s = CreateVault("v.askey", "old");
        AddEntry(s, "X");
        Assert.Equal(VaultSaveOutcome.Guardado, s.Save().Outcome);
        // A wrong current password and an empty new key are each rejected with their own status.
        Assert.Equal(VaultChangeKeyStatus.ClaveActualIncorrecta, s.ChangeMasterKey(Pw("bad"), Pw("new")).Status);
        Assert.Equal(VaultChangeKeyStatus.ClaveVacia, s.ChangeMasterKey(Pw("old"), Array.Empty<byte>()).Status);
        VaultChangeKeyResult r = s.ChangeMasterKey(Pw("old"), Pw("new"));
        Assert.Equal(VaultChangeKeyStatus.Guardado, r.Status);
        // The only purge candidate is the .bak file. Once it is purged, that copy no longer opens
        // with the old password.
        Assert.Equal(PathOf("v.askey.bak"), Assert.Single(r.PurgeCandidates).FilePath);
        s.ExecuteConfirmedPurge(new[] { PathOf("v.askey.bak") });
        s.Close();

        Assert.False(NewSession().TryOpen(PathOf("v.askey"), Pw("old"), null).Opened);
        VaultSession n = NewSession();
        n.Open(PathOf("v.askey"), Pw("new"), null);
        Assert.Single(n.GetEntries(null, "X"));
        Assert.False(NewSession().TryOpen(PathOf("v.askey.bak"), Pw("old"), null).Opened);
    }

    [Fact]
    public void DeleteToRecycleBinRestoreAndEmpty()
    {
        VaultSession s = CreateVault("v.askey", "pw");
        VaultEntry e = AddEntry(s, "Old");
        // The first delete moves the entry to the recycle bin. Deleting it there removes it for
        // good.
        Assert.Equal(VaultDeleteOutcome.Papelera, s.DeleteEntry(e));
        Assert.Empty(s.GetEntries(null, "Old"));
        VaultEntry binned = Assert.Single(s.GetRecycleBinEntries());

        s.RestoreFromRecycleBin(binned);
        Assert.Single(s.GetEntries(null, "Old"));
        Assert.Empty(s.GetRecycleBinEntries());

        s.DeleteEntry(s.GetEntries(null, "Old")[0]);
        Assert.Equal(VaultDeleteOutcome.Definitivo, s.DeleteEntry(s.GetRecycleBinEntries()[0]));
        s.DeleteEntry(AddEntry(s, "Other"));
        // EmptyRecycleBin returns the number of entries removed, here the single "Other".
        Assert.Equal(1, s.EmptyRecycleBin());
        Assert.Empty(s.GetRecycleBinEntries());
        Assert.Empty(s.GetEntries(null, null));

        VaultGroup holder = s.CreateGroup(null, "Holder");
        // With the recycle bin group moved under Holder, deleting Holder is permanent.
        s.MoveGroup(s.GetGroups().First(g => g.Name == "Papelera"), holder);
        Assert.Equal(VaultDeleteOutcome.Definitivo, s.DeleteGroup(holder));
        Assert.DoesNotContain(s.GetGroups(), g => g.Name == "Holder");
    }

    [Fact]
    public void HistoryRestoreReturnsEarlierState()
    {
        VaultSession s = CreateVault("v.askey", "pw");
        VaultEntry e = AddEntry(s, "First", "one");
        // EditEntry returns the entry to use from now on, so e is replaced.
        e = s.EditEntry(e, new VaultEntryFields { Title = "Second" }, Pw("two"));
        VaultHistorySnapshot h = Assert.Single(s.GetEntryHistory(e));
        Assert.Equal("First", h.Title);

        e = s.RestoreEntryHistory(e, h.Index);
        Assert.Equal(("First", "one"), (e.Title, e.ReadPassword()));
        // Restoring saves the current "Second" state as history too, now at index 1.
        Assert.Equal("Second", s.GetEntryHistory(e)[1].Title);
    }

    [Fact]
    public void AttachmentSetReadRemoveAndLimit()
    {
        VaultSession s = CreateVault("v.askey", "pw");
        VaultEntry e = AddEntry(s, "Doc");
        File.WriteAllBytes(PathOf("scan.pdf"), new byte[] { 9, 8, 7 });
        Assert.True(s.SetEntryAttachmentFromFile(e, PathOf("scan.pdf")).Added);
        Assert.Equal(new byte[] { 9, 8, 7 }, s.ReadEntryAttachment(e, "scan.pdf"));
        Assert.Equal("scan.pdf", Assert.Single(e.GetAttachments()).Name);

        // With a 2-byte limit a 3-byte attachment is flagged as too big and not added.
        s.MaxAttachmentBytes = 2;
        VaultAttachmentResult big = s.SetEntryAttachment(e, "big", new byte[3]);
        Assert.True(big.ExceedsLimit);
        Assert.False(big.Added);

        Assert.True(s.RemoveEntryAttachment(e, "scan.pdf"));
        Assert.Null(s.ReadEntryAttachment(e, "scan.pdf"));
        // Removing an attachment that is already gone returns false.
        Assert.False(s.RemoveEntryAttachment(e, "scan.pdf"));
    }

    [Fact]
    public void SaveAfterExternalChangeReportsIt()
    {
        VaultSession s = CreateVault("v.askey", "pw");
        AddEntry(s, "Mine");
        CreateVault("other.askey", "pw").Close();
        // The vault file is replaced on disk behind the open session. Save reports the external
        // change and keeps the session modified.
        File.Copy(PathOf("other.askey"), PathOf("v.askey"), true);
        Assert.Equal(VaultSaveOutcome.CambioExterno, s.Save().Outcome);
        Assert.True(s.IsModified);

        // SaveOverwrite writes anyway and keeps a copy at AsidePath.
        VaultSaveResult over = s.SaveOverwrite();
        Assert.Equal(VaultSaveOutcome.Guardado, over.Outcome);
        Assert.True(File.Exists(over.AsidePath));
    }

    [Fact]
    public void SecondSessionIsReadOnlyUntilItTakesControl()
    {
        VaultSession first = CreateVault("v.askey", "pw");
        VaultSession second = NewSession();
        // While the first session has the vault open, a second session opens it read-only and may
        // take control.
        VaultOpenResult r = second.Open(PathOf("v.askey"), Pw("pw"), null);
        Assert.True(r.ReadOnly);
        Assert.True(second.CanTakeControl);
        // A read-only session refuses edits by throwing and reports Error on save.
        Assert.Throws<InvalidOperationException>(() => AddEntry(second, "No"));
        Assert.Equal(VaultSaveOutcome.Error, second.Save().Outcome);

        Assert.True(second.TakeControl().Succeeded);
        Assert.False(second.IsReadOnly);
        AddEntry(second, "Yes");
        Assert.Equal(VaultSaveOutcome.Guardado, second.Save().Outcome);
        first.Close();
        // After taking control the second session holds the vault, so the .lock file remains after
        // the first one closes.
        Assert.True(File.Exists(PathOf("v.askey.lock")));
    }
}
