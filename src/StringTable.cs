/*
 * Loads an encrypted embedded resource into an array of strings once, and serves entries by index.
 * The first Get call runs LoadEntries. It reads the resource, checks an 8-byte magic header and
 * decrypts the rest with AES-GCM. It then parses a count followed by length-prefixed UTF-16
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using StringStorage;

namespace CoreAffinity;

internal static class StringTable
{
    /// <summary>
    /// ExecutionAndPublication runs LoadEntries at most once across threads. Lazy also caches an
    /// exception thrown by the factory, so after a failed load every Get rethrows it.
    /// </summary>
    private static readonly Lazy<string[]> entries =
        new Lazy<string[]>(LoadEntries, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// An index outside the loaded array throws IndexOutOfRangeException.
    /// </summary>
    internal static string Get(Int32 index) => entries.Value[index];

    /// <summary>
    /// Decodes the key from Base64. AesGcm then accepts it only at 16, 24 or 32 bytes.
    /// </summary>
    private static Byte[] GetKey()
    {
        return Convert.FromBase64String(EncodedStrings.GetText0());
    }

    private static String[] LoadEntries()
    {
        // Layout: 8-byte magic, 12-byte nonce, 16-byte tag, then the ciphertext.
        const Int32 magicLength = 8;
        const Int32 nonceLength = 12;
        const Int32 tagLength = 16;
        using Stream? stream = typeof(StringTable)
            .Assembly
            .GetManifestResourceStream(EncodedStrings.GetText1());

        if (stream is null)
        {
            throw new InvalidDataException(EncodedStrings.GetText2());
        }

        using MemoryStream encryptedPayload = new MemoryStream();
        stream.CopyTo(encryptedPayload);
        Byte[] payload = encryptedPayload.ToArray();
        ReadOnlySpan<Byte> magic = "DDZLSTR1"u8;
        // The minimum is 8 + 12 + 16 + 4 = 40 bytes, so the ciphertext can at least hold the entry
        // count.
        if (payload.Length < magicLength + nonceLength + tagLength + sizeof(Int32)
            || !payload.AsSpan(0, magicLength).SequenceEqual(magic))
        {
            throw new InvalidDataException(EncodedStrings.GetText3());
        }

        Byte[] key = GetKey();
        // The plaintext is the same length as the ciphertext: the payload minus the 36 header
        // bytes.
        Byte[] plaintext =
            new Byte[payload.Length - magicLength - nonceLength - tagLength];
        try
        {
            using (AesGcm aes = new AesGcm(key, tagLength))
            {
                // Passing the magic as associated data binds the header to the tag. A changed
                // header, nonce, tag or ciphertext makes Decrypt throw instead of returning data.
                aes.Decrypt(
                    payload.AsSpan(magicLength, nonceLength),
                    payload.AsSpan(magicLength + nonceLength + tagLength),
                    payload.AsSpan(magicLength + nonceLength, tagLength),
                    plaintext,
                    magic);
            }

            using MemoryStream input = new MemoryStream(plaintext, writable: false);
            using BinaryReader reader = new BinaryReader(input);
            // Each entry needs at least its 4-byte length prefix. For example, a 40-byte plaintext
            // allows at most (40 - 4) / 4 = 9 entries.
            const Int32 minimumEntryLength = sizeof(Int32);
            Int32 count = reader.ReadInt32();
            if (count < 0 || count > (plaintext.Length - sizeof(Int32))
                / minimumEntryLength)
            {
                throw new InvalidDataException(EncodedStrings.GetText4());
            }

            String[] values = new String[count];

            for (Int32 index = 0; index < count; index++)
            {
                Int32 length = reader.ReadInt32();
                // Each character takes two bytes, so the length may not exceed half the bytes
                // left. This check runs before the array allocation.
                if (length < 0 || length > ((input.Length - input.Position) / sizeof(Char)))
                {
                    throw new InvalidDataException(EncodedStrings.GetText5());
                }

                Char[] characters = new Char[length];
                for (Int32 charIndex = 0; charIndex < length; charIndex += 1)
                {
                    // BinaryReader reads little-endian, so each pair of bytes becomes one UTF-16
                    // code unit.
                    characters[charIndex] = (Char)reader.ReadUInt16();
                }

                values[index] = new String(characters);
                // Interning makes equal entries share one string instance.
                values[index] = String.Intern(values[index])!;
            }

            // Bytes left over after the last declared entry count as malformed input.
            if (input.Position != input.Length)
            {
                throw new InvalidDataException(EncodedStrings.GetText6());
            }

            return values;
        }
        finally
        {
            // Runs on success and on every failure path, clearing the key and decrypted buffers.
            // The returned strings are separate copies and are not cleared.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
