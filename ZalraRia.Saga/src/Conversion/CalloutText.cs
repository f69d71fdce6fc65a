/*
 * Packs a callout key and up to eight string arguments into one text token, and reads such a token
 * back. Encode writes the key, then a count byte, then each argument as BinaryWriter
 * length-prefixed UTF-8 strings, and base64-encodes the bytes behind Prefix. TryDecode checks the
 * prefix and the size, reads the same layout back and applies the same key, count, length and size
 * limits, returning false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalraRia.Saga.Conversion
{
public static class CalloutText
{
    /// <summary>
    /// Marks a token as a callout; TryDecode refuses any text that does not start with it, compared
    /// ordinally.
    /// </summary>
    public const string Prefix = "~saga1:";

    public static string Encode(string key, params string[] arguments)
    {
        if (!ValidKey(key) || arguments.Length > 8)
        {
            throw new ArgumentException("Invalid Saga callout.");
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(key);
            writer.Write((byte)arguments.Length);
            foreach (var argument in arguments)
            {
                if (argument == null || argument.Length > 512)
                {
                    throw new ArgumentException(
                        "Callout argument exceeds its limit.");
                }
                writer.Write(argument);
            }
        }
        // Checked after writing because the per-argument limit counts characters, not bytes: eight
        // 512-character ASCII arguments already take 8 × (2 + 512) = 4112 bytes before the key,
        // over the limit.
        if (stream.Length > 4096)
        {
            throw new ArgumentException("Callout exceeds its limit.");
        }
        return Prefix + Convert.ToBase64String(stream.ToArray());
    }

    public static bool TryDecode(
        string text,
        out string key,
        out IReadOnlyList<string> arguments)
    {
        key = "";
        arguments = Array.Empty<string>();
        // 4096 bytes encode to 4 × 1366 = 5464 base64 characters, so longer text is refused before
        // any decoding work.
        if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal) ||
            text.Length > Prefix.Length + 5464)
        {
            return false;
        }
        try
        {
            var bytes = Convert.FromBase64String(text.Substring(Prefix.Length));
            if (bytes.Length > 4096)
            {
                return false;
            }
            using var input = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(input, Encoding.UTF8);
            var decodedKey = reader.ReadString();
            if (!ValidKey(decodedKey))
            {
                return false;
            }
            var count = reader.ReadByte();
            if (count > 8)
            {
                return false;
            }
            var values = new string[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = reader.ReadString();
                if (values[i].Length > 512)
                {
                    return false;
                }
            }
            // Trailing bytes after the last argument make the whole token invalid.
            if (input.Position != input.Length)
            {
                return false;
            }
            key = decodedKey;
            arguments = Array.AsReadOnly(values);
            return true;
        }
        catch (Exception exception) when (
            exception is FormatException ||
            exception is IOException ||
            exception is ArgumentException)
        {
            return false;
        }
    }

    private static bool ValidKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key.Length > 80)
        {
            return false;
        }
        foreach (var character in key)
        {
            if (!(character >= 'a' && character <= 'z') &&
                !(character >= '0' && character <= '9') &&
                character != '_')
            {
                return false;
            }
        }
        return true;
    }
}
}
