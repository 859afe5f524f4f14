/*
 * Imports a KeePass KDBX file of major version 3 or 4 into the vault model from the file bytes
 * held in memory. ImportFromFile reads the outer header into a field map and runs the key
 * derivation for the version: AesKdf, or RunKdf4 on the variant dictionary. Version 3 decrypts
 * first, then checks the start bytes and hashed blocks; version 4 checks the header hash, the
 * header HMAC and the HMAC blocks before it decrypts. After optional gunzip, version 4 strips the
 * inner header and the XML is loaded. Protected values are decrypted in place with the inner
 * stream cipher, and BuildModel, ReadGroup and ReadEntry then map the XML onto groups and entries,
 * resolving attachments from a shared list.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Syvanix.SecureKey.Core;

/// <summary>
/// Reads a KeePass KDBX 3.1 or 4.x file into an <see cref="AskeyDatabaseModel"/>: outer header,
/// AES-KDF or Argon2, AES-256-CBC or ChaCha20 payload, hashed (3.1) or HMAC (4.x) blocks, gzip,
/// inner Salsa20/ChaCha20 protected values and the XML tree.
/// </summary>
public static class KdbxCleanRoomImporter
{
    /// <summary>
    /// Cipher and KDF IDs are matched against header and variant-dictionary values after those are
    /// hex-encoded in lowercase.
    /// </summary>
    private const string CipherAes = "31c1f2e6bf714350be5805216afc5aff";
    private const string CipherChaCha20 = "d6038a2b8b6f4cb5a524339a31dbb59a";
    private const string KdfAes3 = "c9d9f39a628a4460bf740d08c18a4fea";
    private const string KdfAes4 = "7c02bb8279a74ac0927d114a00648238";
    private const string KdfArgon2d = "ef636ddf8c29444b91f7a9a403e30a0c";
    private const string KdfArgon2id = "9e298b1956db4773b23dfc3ec6f0a1e6";
    private const string WrongKey = "Contraseña o fichero de clave incorrectos para el archivo KDBX.";

    public static AskeyDatabaseModel ImportFromFile(string path, CompositeSecretKey key)
    {
        // The whole file stays in memory: the header is parsed through the reader, while blocks
        // and header checks are later taken from the array by offset.
        byte[] file = File.ReadAllBytes(path);
        using var br = new BinaryReader(new MemoryStream(file, false));
        // The length check runs first so the two signature words can be read, and both must match
        // exactly.
        if (file.Length < 12 || br.ReadUInt32() != 0x9AA2D903u || br.ReadUInt32() != 0xB54BFB67u)
        {
            throw new InvalidDataException("El archivo no es una base de datos KDBX.");
        }
        // The version word keeps the major version in its upper 16 bits; e.g. 0x00040001 gives 4
        // and 0x00030001 gives 3.
        int major = (int)(br.ReadUInt32() >> 16);
        if (major != 3 && major != 4)
        {
            throw new InvalidDataException("Versión de KDBX no admitida: " + major + ".");
        }

        var header = new Dictionary<byte, byte[]>();
        // Each field is an id byte, a length (2 bytes in version 3, 4 in version 4) and its data.
        // Id 0 ends the header, and its data is read too, so the position lands just past the
        // header.
        while (true)
        {
            byte id = br.ReadByte();
            int size = major == 3 ? br.ReadUInt16() : br.ReadInt32();
            byte[] data = br.ReadBytes(size);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so this
            // comparison is what catches a cut-off header.
            if (data.Length != size)
            {
                throw new InvalidDataException("La cabecera KDBX está truncada.");
            }
            if (id == 0)
            {
                break;
            }
            // A repeated id keeps the last value.
            header[id] = data;
        }
        // The length includes the end field, and this span is exactly what the version 4 hash and
        // HMAC cover.
        int headerLength = (int)br.BaseStream.Position;
        byte[] masterSeed = Field(header, 4);
        string cipher = Convert.ToHexString(Field(header, 2)).ToLowerInvariant();
        // A compression flag of 1 means gzip; any other value leaves the payload as is.
        bool gzip = BitConverter.ToUInt32(Field(header, 3)) == 1;

        // The key's seed feeds the KDF; AesKdf transforms exactly its first 32 bytes.
        byte[] composite = key.ComputeLegacyImportSeed32();
        byte[] transformed = major == 3
            ? AesKdf(composite, Field(header, 5), BitConverter.ToUInt64(Field(header, 6)))
            : RunKdf4(composite, ReadVariantDictionary(Field(header, 11)));
        // The cipher key is SHA-256 of the master seed followed by the KDF output.
        byte[] cipherKey = SHA256.HashData(Concat(masterSeed, transformed));

        byte[] payload;
        if (major == 3)
        {
            // Version 3 encrypts everything after the header as one CBC stream, and a padding
            // failure here reports a wrong key.
            byte[] plain = Decrypt(cipher, cipherKey, Field(header, 7), file[headerLength..], true);
            byte[] start = Field(header, 9);
            // The first 32 plaintext bytes must equal the header's start bytes, which is the
            // version 3 key check; the hashed blocks follow from offset 32.
            if (plain.Length < 32 || !CryptographicOperations.FixedTimeEquals(plain.AsSpan(0, 32), start))
            {
                throw new InvalidVaultKeyException(WrongKey);
            }
            payload = ReadHashedBlocks(plain, 32);
        }
        else
        {
            // The HMAC base is SHA-512 of the master seed, the KDF output and a single byte 1;
            // every block key is derived from it.
            byte[] hmacBase = SHA512.HashData(Concat(masterSeed, transformed, new byte[] { 1 }));
            // The plain SHA-256 over the header needs no key and is checked first, so a damaged
            // header is told apart from a wrong key.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(file.AsSpan(0, headerLength)), file.AsSpan(headerLength, 32)))
            {
                throw new InvalidDataException("La cabecera KDBX está dañada.");
            }
            // The header HMAC uses the block key for index ulong.MaxValue. Since the header
            // already passed its hash, a mismatch here means the key is wrong.
            byte[] headerMac = HMACSHA256.HashData(BlockKey(ulong.MaxValue, hmacBase), file.AsSpan(0, headerLength));
            if (!CryptographicOperations.FixedTimeEquals(headerMac, file.AsSpan(headerLength + 32, 32)))
            {
                throw new InvalidVaultKeyException(WrongKey);
            }
            // Blocks start after the 32-byte hash and the 32-byte HMAC, and all of them are
            // verified before any decryption.
            byte[] encrypted = ReadHmacBlocks(file, headerLength + 64, hmacBase);
            payload = Decrypt(cipher, cipherKey, Field(header, 7), encrypted, false);
        }
        if (gzip)
        {
            // Decompression follows decryption in both versions; in version 4 it also covers the
            // inner header.
            payload = Gunzip(payload);
        }

        var binaries = new List<byte[]>();
        int streamId;
        byte[] streamKey;
        int xmlStart = 0;
        if (major == 3)
        {
            // Version 3 keeps the inner stream id and key in the outer header.
            streamId = (int)BitConverter.ToUInt32(Field(header, 10));
            streamKey = Field(header, 8);
        }
        else
        {
            var innerHeader = new Dictionary<byte, byte[]>();
            while (true)
            {
                // Inner header fields are an id byte, a 4-byte length and data; xmlStart advances
                // past each field and ends at the first XML byte.
                byte id = payload[xmlStart];
                int size = BitConverter.ToInt32(payload, xmlStart + 1);
                byte[] data = payload[(xmlStart + 5)..(xmlStart + 5 + size)];
                xmlStart += 5 + size;
                if (id == 0)
                {
                    break;
                }
                if (id == 3)
                {
                    // Attachments drop their leading byte and are appended in file order, so their
                    // list index is the Ref number that entries use.
                    binaries.Add(data[1..]);
                }
                else
                {
                    innerHeader[id] = data;
                }
            }
            // A stream id or key missing from the inner header throws through Field.
            streamId = (int)BitConverter.ToUInt32(Field(innerHeader, 1));
            streamKey = Field(innerHeader, 2);
        }

        XDocument doc;
        // Only the bytes from xmlStart onwards are parsed as the XML document.
        using (var xmlMs = new MemoryStream(payload, xmlStart, payload.Length - xmlStart))
        {
            doc = XDocument.Load(xmlMs);
        }
        // The stream id picks the cipher: only ids 2 and 3 are handled, and any other id throws.
        IStreamCipher inner = InnerStream(streamId, streamKey);
        // Protected values share one key stream, consumed in document order (history included).
        foreach (XElement val in doc.Descendants("Value"))
        {
            if (IsTrue((string?)val.Attribute("Protected")))
            {
                // The Base64 bytes are XORed with the next enc.Length key-stream bytes, so
                // skipping or reordering one value would shift every later one.
                byte[] enc = Convert.FromBase64String(val.Value);
                var dec = new byte[enc.Length];
                inner.ProcessBytes(enc, 0, enc.Length, dec, 0);
                // The decrypted text replaces the element's value, so ReadEntry reads plain text;
                // the Protected attribute remains and keeps the field marked as protected.
                val.Value = ByteUtil.Utf8.GetString(dec);
                ByteUtil.ZeroMemory(dec);
            }
        }
        return BuildModel(doc, binaries);
    }

    private static byte[] Field(Dictionary<byte, byte[]> fields, byte id)
    {
        // Any missing id throws, so every field a caller asks for is required.
        return fields.TryGetValue(id, out byte[]? v) ? v : throw new InvalidDataException("Falta el campo " + id + " en la cabecera KDBX.");
    }

    private static byte[] Gunzip(byte[] data)
    {
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var outMs = new MemoryStream();
        // Reads the whole decompressed stream; a corrupt gzip stream throws from GZipStream.
        gz.CopyTo(outMs);
        return outMs.ToArray();
    }

    private static byte[] Concat(params byte[][] parts)
    {
        // Joins the parts in argument order into one new array.
        return parts.SelectMany(p => p).ToArray();
    }

    private static byte[] BlockKey(ulong index, byte[] hmacBase)
    {
        // The index comes first as 8 bytes in BitConverter order, then the base; SHA-512 of both
        // gives the 64-byte HMAC key.
        return SHA512.HashData(Concat(BitConverter.GetBytes(index), hmacBase));
    }

    private static byte[] AesKdf(byte[] composite, byte[] seed, ulong rounds)
    {
        using Aes aes = Aes.Create();
        // The seed is the AES key and the composite is the data: each round encrypts both 16-byte
        // halves in ECB, and the final buffer is hashed with SHA-256.
        aes.Key = seed;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using ICryptoTransform enc = aes.CreateEncryptor();
        byte[] buf = (byte[])composite.Clone();
        // The round count comes straight from the file; zero rounds hash the composite unchanged.
        for (ulong i = 0; i < rounds; i++)
        {
            enc.TransformBlock(buf, 0, 32, buf, 0);
        }
        return SHA256.HashData(buf);
    }

    private static byte[] RunKdf4(byte[] composite, Dictionary<string, byte[]> p)
    {
        // $UUID selects the KDF: the AES variants read seed S and rounds R, and the Argon2
        // variants read V, I, M, P and S.
        string uuid = Convert.ToHexString(p["$UUID"]).ToLowerInvariant();
        if (uuid == KdfAes3 || uuid == KdfAes4)
        {
            return AesKdf(composite, p["S"], BitConverter.ToUInt64(p["R"]));
        }
        if (uuid != KdfArgon2d && uuid != KdfArgon2id)
        {
            throw new InvalidDataException("Función de derivación de clave KDBX no admitida.");
        }
        // The Argon2 type follows the UUID. M is stored in bytes while the builder takes KiB, e.g.
        // M = 67,108,864 gives 65,536; the 64-bit values are cast to int.
        var b = new Argon2Parameters.Builder(uuid == KdfArgon2d ? Argon2Parameters.Argon2d : Argon2Parameters.Argon2id)
            .WithVersion((int)BitConverter.ToUInt32(p["V"]))
            .WithIterations((int)BitConverter.ToUInt64(p["I"]))
            .WithMemoryAsKB((int)(BitConverter.ToUInt64(p["M"]) / 1024))
            .WithParallelism((int)BitConverter.ToUInt32(p["P"]))
            .WithSalt(p["S"]);
        // The optional secret K and associated data A are passed only when present.
        if (p.TryGetValue("K", out byte[]? secret))
        {
            b.WithSecret(secret);
        }
        if (p.TryGetValue("A", out byte[]? assoc))
        {
            b.WithAdditional(assoc);
        }
        var gen = new Argon2BytesGenerator();
        gen.Init(b.Build());
        var result = new byte[32];
        // Argon2 hashes the composite seed into a 32-byte output.
        gen.GenerateBytes(composite, result);
        return result;
    }

    /// <summary>KDBX 4 variant dictionary: every value is kept as its raw little-endian bytes.</summary>
    private static Dictionary<string, byte[]> ReadVariantDictionary(byte[] data)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        using var r = new BinaryReader(new MemoryStream(data));
        // The 2-byte dictionary version is read and ignored.
        r.ReadUInt16();
        // Each item starts with a type byte, and a zero type ends the list. The type is not kept,
        // so callers decode values by key with BitConverter.
        while (r.ReadByte() != 0)
        {
            string name = ByteUtil.Utf8.GetString(r.ReadBytes(r.ReadInt32()));
            // A repeated name keeps the last value.
            result[name] = r.ReadBytes(r.ReadInt32());
        }
        return result;
    }

    private static byte[] Decrypt(string cipher, byte[] key, byte[] iv, byte[] data, bool wrongKeyOnPadding)
    {
        // ChaCha20 has no padding to check, so a wrong key yields garbage rather than an
        // exception; in version 4 the header HMAC has already checked the key.
        if (cipher == CipherChaCha20)
        {
            var chacha = new ChaCha7539Engine();
            chacha.Init(false, new ParametersWithIV(new KeyParameter(key), iv));
            var plain = new byte[data.Length];
            chacha.ProcessBytes(data, 0, data.Length, plain, 0);
            return plain;
        }
        if (cipher != CipherAes)
        {
            throw new InvalidDataException("Cifrado KDBX no admitido.");
        }
        using Aes aes = Aes.Create();
        aes.Key = key;
        try
        {
            // DecryptCbc uses PKCS7 padding by default; version 4 passes false, so its padding
            // errors remain CryptographicException.
            return aes.DecryptCbc(data, iv);
        }
        catch (CryptographicException ex) when (wrongKeyOnPadding)
        {
            // KDBX 3.1 has no header MAC: with a wrong key the padding check is the first to fail.
            throw new InvalidVaultKeyException(WrongKey, ex);
        }
    }

    private static byte[] ReadHashedBlocks(byte[] plain, int offset)
    {
        using var outMs = new MemoryStream();
        while (true)
        {
            // Each block is a 4-byte index, a 32-byte SHA-256, a 4-byte size and data. E.g. a
            // first block at offset 32 with size 100 has its hash at 36, its size at 68, its data
            // at 72-171, and the next block starts at 172.
            int size = BitConverter.ToInt32(plain, offset + 36);
            // A zero-size block ends the stream.
            if (size == 0)
            {
                return outMs.ToArray();
            }
            ReadOnlySpan<byte> block = plain.AsSpan(offset + 40, size);
            // A hash mismatch counts as damage rather than a wrong key, since the start bytes have
            // already matched.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(block), plain.AsSpan(offset + 4, 32)))
            {
                throw new InvalidDataException("Un bloque del archivo KDBX está dañado.");
            }
            outMs.Write(block);
            offset += 40 + size;
        }
    }

    private static byte[] ReadHmacBlocks(byte[] file, int offset, byte[] hmacBase)
    {
        using var outMs = new MemoryStream();
        for (ulong index = 0; ; index++)
        {
            // Each block is a 32-byte HMAC, a 4-byte size and data; the HMAC covers the 8-byte
            // block index followed by the size and data.
            int size = BitConverter.ToInt32(file, offset + 32);
            byte[] signed = Concat(BitConverter.GetBytes(index), file[(offset + 32)..(offset + 36 + size)]);
            // Each block's key depends on its index, so reordered or dropped blocks fail. The
            // zero-size final block is verified before it ends the loop.
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(BlockKey(index, hmacBase), signed), file.AsSpan(offset, 32)))
            {
                throw new InvalidDataException("Un bloque del archivo KDBX está dañado.");
            }
            if (size == 0)
            {
                return outMs.ToArray();
            }
            outMs.Write(file, offset + 36, size);
            offset += 36 + size;
        }
    }

    private static IStreamCipher InnerStream(int id, byte[] key)
    {
        if (id == 2)
        {
            var salsa = new Salsa20Engine();
            // The Salsa20 key is SHA-256 of the stream key, used with a fixed 8-byte IV.
            salsa.Init(false, new ParametersWithIV(new KeyParameter(SHA256.HashData(key)), new byte[] { 0xE8, 0x30, 0x09, 0x4B, 0x97, 0x20, 0x5D, 0x2A }));
            return salsa;
        }
        if (id == 3)
        {
            // ChaCha20 takes the first 32 bytes of SHA-512 of the stream key as its key and the
            // next 12 bytes as its nonce.
            byte[] h = SHA512.HashData(key);
            var chacha = new ChaCha7539Engine();
            chacha.Init(false, new ParametersWithIV(new KeyParameter(h[..32]), h[32..44]));
            return chacha;
        }
        // Any other id, 0 included, is rejected.
        throw new InvalidDataException("Flujo interno de KDBX no admitido.");
    }

    /// <summary>
    /// Case-insensitive, so "True" and "true" both count; null or any other text is false.
    /// </summary>
    private static bool IsTrue(string? s) => string.Equals(s, "True", StringComparison.OrdinalIgnoreCase);

    private static string Uuid(XElement? e)
    {
        // A missing or empty UUID gets a fresh one. Otherwise the Base64 bytes become lowercase
        // hex, so a 16-byte UUID gives 32 characters, the same format as NewUuid.
        return e is null || e.Value.Length == 0 ? GroupNode.NewUuid() : Convert.ToHexString(Convert.FromBase64String(e.Value)).ToLowerInvariant();
    }

    /// <summary>ISO 8601 text (KDBX 3.1) or Base64 of the seconds since 0001-01-01 (KDBX 4).</summary>
    private static DateTime Time(XElement? e)
    {
        // Missing or empty times become the moment of import.
        if (e is null || e.Value.Length == 0)
        {
            return DateTime.UtcNow;
        }
        if (DateTime.TryParse(e.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t))
        {
            return t;
        }
        // As a fallback, the value is read as Base64 of an 8-byte count of seconds multiplied by
        // TicksPerSecond, e.g. 1 second is 10,000,000 ticks after 0001-01-01, marked as UTC.
        return new DateTime(BitConverter.ToInt64(Convert.FromBase64String(e.Value)) * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    private static AskeyDatabaseModel BuildModel(XDocument doc, List<byte[]> binaries)
    {
        XElement file = doc.Root ?? throw new InvalidDataException("El XML del archivo KDBX está vacío.");
        // A missing Meta becomes an empty element, so the lookups below simply find nothing.
        XElement meta = file.Element("Meta") ?? new XElement("Meta");
        // KDBX 3.1 keeps attachments in Meta, by ID; KDBX 4 in the inner header, in order.
        foreach (XElement bin in meta.Element("Binaries")?.Elements("Binary") ?? Enumerable.Empty<XElement>())
        {
            byte[] data = Convert.FromBase64String(bin.Value);
            if (IsTrue((string?)bin.Attribute("Compressed")))
            {
                data = Gunzip(data);
            }
            // Without an ID the attachment is appended. With one, the list is padded with empty
            // arrays up to it, e.g. ID 2 on an empty list adds three items and fills index 2,
            // replacing any inner-header binary already at that index.
            int id = (int?)bin.Attribute("ID") ?? binaries.Count;
            while (binaries.Count <= id)
            {
                binaries.Add(Array.Empty<byte>());
            }
            binaries[id] = data;
        }

        // Only the first Group under Root becomes the tree, and a missing one is an error.
        XElement root = file.Element("Root")?.Element("Group") ?? throw new InvalidDataException("El archivo KDBX no tiene grupo raíz.");
        // RecycleBinEnabled defaults to true when the element is absent; created and modified
        // times are set to the moment of import, not read from the file.
        var model = new AskeyDatabaseModel
        {
            Name = (string?)meta.Element("DatabaseName") ?? string.Empty,
            RootGroup = ReadGroup(root, binaries),
            RecycleBinEnabled = meta.Element("RecycleBinEnabled") is null || IsTrue(meta.Element("RecycleBinEnabled")!.Value),
            RecycleBinChangedUtc = Time(meta.Element("RecycleBinChanged")),
            CreatedUtc = DateTime.UtcNow,
            ModifiedUtc = DateTime.UtcNow,
        };
        string recycleBinUuid = Uuid(meta.Element("RecycleBinUUID"));
        // The bin UUID is cleared when it is all zeros or names no group in the imported tree. A
        // missing element gives a fresh random UUID from Uuid, which matches no group, so it is
        // cleared too.
        model.RecycleBinUuid = recycleBinUuid.Trim('0').Length == 0 || model.RootGroup.FindGroup(recycleBinUuid) is null ? string.Empty : recycleBinUuid;
        // The null-forgiving access relies on the Root check made above.
        foreach (XElement d in file.Element("Root")!.Element("DeletedObjects")?.Elements("DeletedObject") ?? Enumerable.Empty<XElement>())
        {
            model.DeletedObjects.Add(new DeletedItemRecord { Uuid = Uuid(d.Element("UUID")), DeletionTimeUtc = Time(d.Element("DeletionTime")) });
        }
        return model;
    }

    private static GroupNode ReadGroup(XElement x, List<byte[]> binaries)
    {
        // Without IconID the group gets the Folder icon; a numeric IconID is cast directly to
        // SecureKeyIcon.
        var g = new GroupNode
        {
            Uuid = Uuid(x.Element("UUID")),
            Name = (string?)x.Element("Name") ?? string.Empty,
            Notes = (string?)x.Element("Notes") ?? string.Empty,
            Icon = (SecureKeyIcon)((int?)x.Element("IconID") ?? (int)SecureKeyIcon.Folder),
            LastModificationTimeUtc = Time(x.Element("Times")?.Element("LastModificationTime")),
        };
        foreach (XElement e in x.Elements("Entry"))
        {
            g.AddEntry(ReadEntry(e, binaries));
        }
        foreach (XElement c in x.Elements("Group"))
        {
            g.AddGroup(ReadGroup(c, binaries));
        }
        return g;
    }

    private static EntryNode ReadEntry(XElement x, List<byte[]> binaries)
    {
        XElement? times = x.Element("Times");
        // Tags are split on ';' or ',', trimmed, and blanks are dropped, e.g. "web; mail,,bank"
        // gives web, mail and bank.
        var e = new EntryNode
        {
            Uuid = Uuid(x.Element("UUID")),
            Tags = ((string?)x.Element("Tags") ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Expires = IsTrue((string?)times?.Element("Expires")),
            ExpiryTimeUtc = Time(times?.Element("ExpiryTime")),
            CreationTimeUtc = Time(times?.Element("CreationTime")),
            LastModificationTimeUtc = Time(times?.Element("LastModificationTime")),
        };
        foreach (XElement s in x.Elements("String"))
        {
            XElement? val = s.Element("Value");
            // Protected is read from the Value element, whose text ImportFromFile has already
            // decrypted.
            e.SetField((string?)s.Element("Key") ?? string.Empty, IsTrue((string?)val?.Attribute("Protected")), val?.Value ?? string.Empty);
        }
        foreach (XElement b in x.Elements("Binary"))
        {
            XElement? val = b.Element("Value");
            int? reference = (int?)val?.Attribute("Ref");
            // A Ref inside the list gets its own copy of the shared bytes, so entries do not share
            // one array. Otherwise the Value text is decoded as inline Base64, and an empty value
            // gives an empty attachment.
            e.Binaries[(string?)b.Element("Key") ?? string.Empty] = reference is int r && r < binaries.Count
                ? (byte[])binaries[r].Clone()
                : Convert.FromBase64String(val?.Value ?? string.Empty);
        }
        foreach (XElement h in x.Element("History")?.Elements("Entry") ?? Enumerable.Empty<XElement>())
        {
            // History entries are read with the same rules and the same attachment list.
            e.History.Add(ReadEntry(h, binaries));
        }
        return e;
    }
}
