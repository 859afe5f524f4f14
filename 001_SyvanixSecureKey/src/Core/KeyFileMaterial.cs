/*
 * Turns a key file on disk into key bytes and writes new XML key files. LoadKeyFileBytes tries the
 * formats in a fixed order: an XML KeyFile document, then a raw 32-byte file, then 64 hex
 * characters, and finally the SHA-256 of the whole file. Because of that last step, any readable
 * file yields key material, except a version 2 XML file whose hash check fails. The raw buffer is
 * zeroed once parsing ends. CreateXmlV2KeyFile writes the hex layout and hash prefix that the XML
 * branch reads back and checks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Syvanix.SecureKey.Core;

/// <summary>Carga de ficheros de clave (XML KeyFile v1/v2, hex o bytes brutos), lectura XML y utilidades de creación.</summary>
public static class KeyFileMaterial
{
    /// <summary>
    /// Throws FileNotFoundException for a blank or missing path. Otherwise it returns a new array,
    /// so the caller owns the result and may zero it.
    /// </summary>
    public static byte[] LoadKeyFileBytes(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException("No se encontró el fichero de clave.", path);
        }

        // The whole file is held in memory. The finally block zeroes it on every exit, whether the
        // method returns or throws.
        var raw = File.ReadAllBytes(path);
        try
        {
            // XML is tried before the length checks. An InvalidVaultKeyException from a failed
            // hash check propagates out of this method.
            var fromXml = TryParseXmlKeyFile(raw);
            if (fromXml is not null)
            {
                return fromXml;
            }

            if (raw.Length == 32)
            {
                // Returns a clone because raw is zeroed in the finally block before the caller
                // could use it.
                return (byte[])raw.Clone();
            }

            // Only a file of exactly 64 bytes qualifies here. The trimmed text must still be 64
            // hex characters, so a file padded with spaces falls through.
            if (raw.Length == 64)
            {
                var asAscii = Encoding.ASCII.GetString(raw).Trim();
                if (asAscii.Length == 64 && IsAllHex(asAscii))
                {
                    try
                    {
                        return Convert.FromHexString(asAscii);
                    }
                    catch
                    {
                        // continúa
                    }
                }
            }

            // Second chance for hex text with surrounding whitespace. For example, 64 hex
            // characters plus CRLF make 66 bytes, which the previous branch skipped; trimming
            // leaves 64 characters, which decode to 32 bytes.
            var asciiTrim = TryReadAsciiTrimmed(raw);
            if (asciiTrim is not null && asciiTrim.Length == 64 && IsAllHex(asciiTrim))
            {
                try
                {
                    return Convert.FromHexString(asciiTrim);
                }
                catch
                {
                    // continúa
                }
            }

            // Anything else is hashed whole, so the result is always 32 bytes whatever the file
            // size.
            return SHA256.HashData(raw);
        }
        finally
        {
            ByteUtil.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Returns null for files over 128 bytes, which skips text decoding for large files. It also
    /// returns null if decoding throws.
    /// </summary>
    private static string? TryReadAsciiTrimmed(byte[] raw)
    {
        if (raw.Length > 128)
        {
            return null;
        }

        try
        {
            return ByteUtil.Utf8.GetString(raw).Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The empty string passes, but both callers require a length of 64 first.
    /// </summary>
    private static bool IsAllHex(string s)
    {
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c is (< '0' or > '9') and (< 'a' or > 'f') and (< 'A' or > 'F'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns null when the data doesn't start like XML, fails to parse, or has no Data text, so
    /// the caller moves on to the other formats. Only a hash mismatch escapes as an exception.
    /// </summary>
    private static byte[]? TryParseXmlKeyFile(byte[] raw)
    {
        // Files under 10 bytes, or starting with a zero byte, skip XML entirely.
        if (raw.Length < 10 || raw[0] == 0)
        {
            return null;
        }

        // Only the first 256 bytes are decoded. After a BOM and whitespace are stripped, the first
        // character must be '<'.
        var head = ByteUtil.Utf8.GetString(raw, 0, Math.Min(raw.Length, 256));
        var t = head.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (!t.StartsWith("<", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            // With DTDs prohibited and no resolver, a document that declares a DTD makes the
            // reader throw. The catch-all below turns that into null.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = true
            };
            using var ms = new MemoryStream(raw, false);
            using var reader = XmlReader.Create(ms, settings);
            string? meta = null;
            string? dataB64 = null;
            string? dataHash = null;
            // These flags scope the matches: Meta and Key count only inside KeyFile, Version only
            // inside Meta, and Data only inside Key. If several Data elements appear, the last one
            // wins.
            var inKeyFile = false;
            var inMeta = false;
            var inKey = false;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "KeyFile")
                    {
                        inKeyFile = true;
                    }
                    else if (inKeyFile && reader.Name == "Meta")
                    {
                        inMeta = true;
                    }
                    else if (inKeyFile && reader.Name == "Key")
                    {
                        inKey = true;
                    }
                    else if (inMeta && reader.Name == "Version")
                    {
                        meta = reader.ReadElementContentAsString().Trim();
                    }
                    else if (inKey && reader.Name == "Data")
                    {
                        // The Hash attribute is read first because ReadElementContentAsString
                        // moves the reader past the element.
                        dataHash = reader.GetAttribute("Hash");
                        dataB64 = reader.ReadElementContentAsString();
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Name == "Meta")
                    {
                        inMeta = false;
                    }
                    else if (reader.Name == "Key")
                    {
                        inKey = false;
                    }
                    else if (reader.Name == "KeyFile")
                    {
                        inKeyFile = false;
                    }
                }
            }

            if (string.IsNullOrEmpty(dataB64))
            {
                return null;
            }

            // A Version starting with "2." means whitespace-separated hex. Any other version, or
            // none at all, falls to the Base64 branch below.
            if (meta is not null && meta.StartsWith("2.", StringComparison.Ordinal))
            {
                // Strips the spaces, newlines and tabs that CreateXmlV2KeyFile puts between the
                // hex groups.
                var sb = new StringBuilder(dataB64.Length);
                for (var i = 0; i < dataB64.Length; i++)
                {
                    var c = dataB64[i];
                    if (!char.IsWhiteSpace(c))
                    {
                        _ = sb.Append(c);
                    }
                }

                var key2 = Convert.FromHexString(sb.ToString());
                // The Hash attribute is optional. When present, it must decode to exactly 4 bytes
                // equal to the first 4 bytes of the SHA-256 of the key.
                if (!string.IsNullOrWhiteSpace(dataHash))
                {
                    var expect = Convert.FromHexString(dataHash.Trim());
                    var actual = SHA256.HashData(key2);
                    if (expect.Length != 4 ||
                        actual[0] != expect[0] ||
                        actual[1] != expect[1] ||
                        actual[2] != expect[2] ||
                        actual[3] !=
                        expect[3])
                    {
                        ByteUtil.ZeroMemory(key2);
                        throw new InvalidVaultKeyException(
                            "El fichero de clave .keyx está dañado (el resumen Hash no coincide).");
                    }
                }

                return key2;
            }

            // Version 1 or unversioned data is Base64. Invalid Base64 throws, the catch below
            // returns null, and the file ends up hashed whole.
            return Convert.FromBase64String(dataB64.Trim());
        }
        catch (InvalidVaultKeyException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Crea un fichero .keyx XML v2 con 32 B (256 bit); crea la carpeta de destino si falta.</summary>
    public static void CreateXmlV2KeyFile(string targetPath)
    {
        // The key is zeroed in the finally block once the file is written.
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The Hash attribute is the hex of the first 4 SHA-256 bytes of the key, which is
            // exactly what TryParseXmlKeyFile compares.
            var prefix = Convert.ToHexString(SHA256.HashData(key).AsSpan(0, 4));
            var hex = Convert.ToHexString(key);
            var wrapped = new StringBuilder();
            // Splits the 64 hex characters into eight groups of 8. Groups are separated by a
            // space, except that at i == 32 a newline and three tabs start a second line, giving
            // two lines of four groups.
            for (var i = 0; i < hex.Length; i += 8)
            {
                if (i > 0)
                {
                    _ = wrapped.Append(i == 32 ? "\n\t\t\t" : " ");
                }

                _ = wrapped.Append(hex.AsSpan(i, Math.Min(8, hex.Length - i)));
            }

            var xml =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<KeyFile>\n" +
                "\t<Meta>\n" +
                "\t\t<Version>2.0</Version>\n" +
                "\t</Meta>\n" +
                "\t<Key>\n" +
                "\t\t<Data Hash=\"" + prefix + "\">\n" +
                "\t\t\t" + wrapped + "\n" +
                "\t\t</Data>\n" +
                "\t</Key>\n" +
                "</KeyFile>\n";
            // Directory creation succeeds even if the folder already exists. An empty directory
            // name, as for a bare root path, skips creation.
            var dest = Path.GetFullPath(targetPath);
            var dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir))
            {
                _ = Directory.CreateDirectory(dir);
            }

            File.WriteAllText(targetPath, xml, ByteUtil.Utf8);
        }
        finally
        {
            ByteUtil.ZeroMemory(key);
        }
    }
}
