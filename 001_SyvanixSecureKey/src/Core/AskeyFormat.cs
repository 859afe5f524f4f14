/*
 * Turns an in-memory vault model into one encrypted .askey byte array and back. EncryptDatabase
 * serialises the model to compact UTF-8 XML through ToXml, GroupToXml and EntryToXml. It then
 * builds a 53-byte header with a fresh salt and nonce, derives the AES key from the composite key,
 * and seals the XML with AES-GCM, using that header as associated data. DecryptDatabase checks the
 * header, derives the same key from the stored salt and iteration count, and authenticates and
 * decrypts the content. It then rebuilds the tree through FromXml, GroupFromXml and EntryFromXml.
 * Plaintext and key byte arrays are zeroed in finally blocks.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Syvanix.SecureKey.Core;

/// <summary>
/// Formato de fichero .askey: cabecera "ASKY", versión 1, iteraciones PBKDF2 (uint32 LE), sal de 32 B
/// y nonce de 12 B; después el XML del modelo cifrado con AES-256-GCM y la etiqueta de 16 B. La
/// cabecera entera va como datos asociados, así que cualquier byte cambiado hace fallar el descifrado.
/// </summary>
public static class AskeyFormat
{
    /// <summary>
    /// Bytes 0-3 of the file; DecryptDatabase rejects any input whose first four bytes differ.
    /// </summary>
    private static readonly byte[] s_magic = { (byte)'A', (byte)'S', (byte)'K', (byte)'Y' };
    private const byte Version = 1;
    /// <summary>
    /// 53 bytes: magic (4), version (1), iteration count (4), salt (32) at offset 9 and nonce (12)
    /// at offset 41; the ciphertext starts at offset 53.
    /// </summary>
    private const int HeaderLength = 4 + 1 + 4 + 32 + 12;
    private const int TagLength = 16;

    public static byte[] EncryptDatabase(AskeyDatabaseModel model, CompositeSecretKey key, uint iterations)
    {
        // Formatting is disabled so the XML carries no added whitespace between elements.
        byte[] plain = ByteUtil.Utf8.GetBytes(ToXml(model).ToString(SaveOptions.DisableFormatting));
        // Starts empty so the finally block can zero it even when key derivation throws before a
        // real key exists.
        byte[] aesKey = Array.Empty<byte>();
        try
        {
            // Output size is header plus plaintext plus tag, because GCM ciphertext has the
            // plaintext's length; e.g. 1000 bytes of XML give 53 + 1000 + 16 = 1069 bytes.
            byte[] output = new byte[HeaderLength + plain.Length + TagLength];
            s_magic.CopyTo(output, 0);
            output[4] = Version;
            // Written in BitConverter's platform byte order, which is the same order
            // BitConverter.ToUInt32 uses to read it back in DecryptDatabase.
            BitConverter.TryWriteBytes(output.AsSpan(5, 4), iterations);
            // Fills the salt and nonce (44 bytes from offset 9) in one call, so every save gets a
            // new salt, hence a new derived key, and a new nonce.
            RandomNumberGenerator.Fill(output.AsSpan(9, 32 + 12));
            // The salt is copied out of the header, so the key is derived from exactly the bytes
            // that are stored and authenticated.
            aesKey = key.DeriveAskeyAes256Key(output.AsSpan(9, 32).ToArray(), iterations);
            using var aes = new AesGcm(aesKey, TagLength);
            // Ciphertext and tag are written straight into output; the header slice passed last is
            // the associated data, so magic, version, iterations, salt and nonce are all covered
            // by the tag.
            aes.Encrypt(
                output.AsSpan(41, 12),
                plain,
                output.AsSpan(HeaderLength, plain.Length),
                output.AsSpan(HeaderLength + plain.Length, TagLength),
                output.AsSpan(0, HeaderLength));
            return output;
        }
        finally
        {
            // Zeroing here runs whether encryption succeeds or throws.
            ByteUtil.ZeroMemory(plain);
            ByteUtil.ZeroMemory(aesKey);
        }
    }

    /// <summary>
    /// Throws InvalidDataException for a file that is not .askey, InvalidVaultKeyException when the
    /// key does not authenticate the content (wrong key or damaged bytes). Never returns a partial model.
    /// </summary>
    public static AskeyDatabaseModel DecryptDatabase(byte[] data, CompositeSecretKey? key)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        // The minimum length is 69 bytes (53 header plus 16 tag), which is a vault with empty
        // ciphertext. Shorter input, wrong magic or another version is reported as "not an .askey
        // file" rather than as a wrong key.
        if (data is null || data.Length < HeaderLength + TagLength || !data.AsSpan(0, 4).SequenceEqual(s_magic) || data[4] != Version)
        {
            throw new InvalidDataException("El fichero no es una bóveda .askey válida.");
        }

        // The stored count feeds key derivation. Changing it yields a different key and also
        // alters the associated data, so it ends in a tag mismatch.
        uint iterations = BitConverter.ToUInt32(data, 5);
        byte[] aesKey = key.DeriveAskeyAes256Key(data.AsSpan(9, 32).ToArray(), iterations);
        // Everything between the header and the last 16 bytes is ciphertext; e.g. a 1069-byte file
        // gives 1000 bytes.
        int cipherLength = data.Length - HeaderLength - TagLength;
        byte[] plain = new byte[cipherLength];
        try
        {
            using (var aes = new AesGcm(aesKey, TagLength))
            {
                // On a wrong key or any changed byte AesGcm throws
                // AuthenticationTagMismatchException, which the catch below turns into
                // InvalidVaultKeyException.
                aes.Decrypt(
                    data.AsSpan(41, 12),
                    data.AsSpan(HeaderLength, cipherLength),
                    data.AsSpan(HeaderLength + cipherLength, TagLength),
                    plain,
                    data.AsSpan(0, HeaderLength));
            }
            // Parsing runs inside the try so plain is zeroed afterwards; a missing root group
            // raises InvalidDataException from FromXml, which this catch does not intercept.
            return FromXml(XElement.Parse(ByteUtil.Utf8.GetString(plain)));
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new InvalidVaultKeyException("Contraseña o fichero de clave incorrectos, o el fichero está dañado.", ex);
        }
        finally
        {
            ByteUtil.ZeroMemory(plain);
            ByteUtil.ZeroMemory(aesKey);
        }
    }

    /// <summary>
    /// Uses the round-trip "O" format after conversion to UTC, so ReadTime gets full tick precision
    /// back.
    /// </summary>
    private static string FormatTime(DateTime t) => t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static DateTime ReadTime(XElement x, string name)
    {
        string? s = (string?)x.Attribute(name);
        // A missing or empty attribute gives default(DateTime); otherwise the text is parsed as
        // UTC, and AssumeUniversal covers values written without an offset.
        return string.IsNullOrEmpty(s) ? default : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    private static XElement ToXml(AskeyDatabaseModel m)
    {
        // A null name or recycle-bin UUID is written as an empty string; booleans become text that
        // FromXml reads back through a bool? cast.
        var root = new XElement("AskeyDatabase",
            new XAttribute("Name", m.Name ?? string.Empty),
            new XAttribute("Created", FormatTime(m.CreatedUtc)),
            new XAttribute("Modified", FormatTime(m.ModifiedUtc)),
            new XAttribute("RecycleBinEnabled", m.RecycleBinEnabled),
            new XAttribute("RecycleBinUuid", m.RecycleBinUuid ?? string.Empty),
            new XAttribute("RecycleBinChanged", FormatTime(m.RecycleBinChangedUtc)),
            GroupToXml(m.RootGroup));
        // Deleted records follow the Group element as siblings under the root element.
        foreach (DeletedItemRecord d in m.DeletedObjects)
        {
            root.Add(new XElement("Deleted", new XAttribute("Uuid", d.Uuid), new XAttribute("Time", FormatTime(d.DeletionTimeUtc))));
        }
        return root;
    }

    private static XElement GroupToXml(GroupNode g)
    {
        var x = new XElement("Group",
            new XAttribute("Uuid", g.Uuid),
            new XAttribute("Name", g.Name ?? string.Empty),
            new XAttribute("Icon", (int)g.Icon),
            new XAttribute("Modified", FormatTime(g.LastModificationTimeUtc)),
            new XElement("Notes", g.Notes ?? string.Empty));
        // Entries are written before child groups; the reader selects Entry and Group elements by
        // name, so order is kept within each kind.
        foreach (EntryNode e in g.Entries)
        {
            x.Add(EntryToXml(e));
        }
        foreach (GroupNode c in g.Children)
        {
            x.Add(GroupToXml(c));
        }
        return x;
    }

    private static XElement EntryToXml(EntryNode e)
    {
        var x = new XElement("Entry",
            new XAttribute("Uuid", e.Uuid),
            new XAttribute("Created", FormatTime(e.CreationTimeUtc)),
            new XAttribute("Modified", FormatTime(e.LastModificationTimeUtc)),
            new XAttribute("Expires", e.Expires),
            new XAttribute("ExpiryTime", FormatTime(e.ExpiryTimeUtc)));
        foreach (KeyValuePair<string, SecretBuffer> kv in e.Strings)
        {
            // The value is written as plain text inside the XML, which is encrypted as a whole;
            // the Protected flag is kept so that EntryFromXml can restore it.
            x.Add(new XElement("String", new XAttribute("Key", kv.Key), new XAttribute("Protected", kv.Value.IsProtected), kv.Value.ReadString()));
        }
        foreach (KeyValuePair<string, byte[]> kv in e.Binaries)
        {
            x.Add(new XElement("Binary", new XAttribute("Name", kv.Key), Convert.ToBase64String(kv.Value)));
        }
        foreach (string t in e.Tags)
        {
            x.Add(new XElement("Tag", t));
        }
        // History is written only when non-empty, and each snapshot goes through EntryToXml again,
        // so a snapshot's own history would nest as well.
        if (e.History.Count > 0)
        {
            x.Add(new XElement("History", e.History.Select(EntryToXml)));
        }
        return x;
    }

    private static AskeyDatabaseModel FromXml(XElement x)
    {
        // Missing attributes fall back to empty strings, default times and an enabled recycle bin;
        // only the root Group element is required.
        var m = new AskeyDatabaseModel
        {
            Name = (string?)x.Attribute("Name") ?? string.Empty,
            CreatedUtc = ReadTime(x, "Created"),
            ModifiedUtc = ReadTime(x, "Modified"),
            RecycleBinEnabled = (bool?)x.Attribute("RecycleBinEnabled") ?? true,
            RecycleBinUuid = (string?)x.Attribute("RecycleBinUuid") ?? string.Empty,
            RecycleBinChangedUtc = ReadTime(x, "RecycleBinChanged"),
            RootGroup = GroupFromXml(x.Element("Group") ?? throw new InvalidDataException("La bóveda no tiene grupo raíz.")),
        };
        foreach (XElement d in x.Elements("Deleted"))
        {
            // A record lacking a Uuid gets an empty string rather than being skipped.
            m.DeletedObjects.Add(new DeletedItemRecord { Uuid = (string?)d.Attribute("Uuid") ?? string.Empty, DeletionTimeUtc = ReadTime(d, "Time") });
        }
        return m;
    }

    private static GroupNode GroupFromXml(XElement x)
    {
        // An absent Icon attribute becomes icon value 0.
        var g = new GroupNode
        {
            Uuid = (string?)x.Attribute("Uuid") ?? string.Empty,
            Name = (string?)x.Attribute("Name") ?? string.Empty,
            Icon = (SecureKeyIcon)((int?)x.Attribute("Icon") ?? 0),
            LastModificationTimeUtc = ReadTime(x, "Modified"),
            Notes = (string?)x.Element("Notes") ?? string.Empty,
        };
        foreach (XElement e in x.Elements("Entry"))
        {
            // AddEntry and AddGroup set the parent links that the model's path and containment
            // lookups walk.
            g.AddEntry(EntryFromXml(e));
        }
        foreach (XElement c in x.Elements("Group"))
        {
            g.AddGroup(GroupFromXml(c));
        }
        return g;
    }

    private static EntryNode EntryFromXml(XElement x)
    {
        var e = new EntryNode
        {
            Uuid = (string?)x.Attribute("Uuid") ?? string.Empty,
            CreationTimeUtc = ReadTime(x, "Created"),
            LastModificationTimeUtc = ReadTime(x, "Modified"),
            Expires = (bool?)x.Attribute("Expires") ?? false,
            ExpiryTimeUtc = ReadTime(x, "ExpiryTime"),
            Tags = x.Elements("Tag").Select(t => t.Value).ToList(),
        };
        foreach (XElement s in x.Elements("String"))
        {
            // SetField replaces by key, so a repeated Key keeps the last value read.
            e.SetField((string?)s.Attribute("Key") ?? string.Empty, (bool?)s.Attribute("Protected") ?? false, s.Value);
        }
        foreach (XElement b in x.Elements("Binary"))
        {
            // Attachment bytes come back from Base64; a repeated Name keeps the last one.
            e.Binaries[(string?)b.Attribute("Name") ?? string.Empty] = Convert.FromBase64String(b.Value);
        }
        // Only Entry children of History are read, each parsed recursively like a live entry.
        foreach (XElement h in x.Elements("History").Elements("Entry"))
        {
            e.History.Add(EntryFromXml(h));
        }
        return e;
    }
}
