using System.Buffers.Binary;
using System.Security.Cryptography;
using RPFView.Core.Archives;
using RPFView.Core.Hashing;

namespace RPFView.Core.Crypto;

/// <summary>
/// The GTA V decryptors: AES-256-ECB with the archive key, and the managed NG cipher (17 table rounds with one
/// of the 101 NG keys, chosen by the name and length of what is decrypted). Both work on whole 16-byte blocks
/// in place; a trailing partial block stays as it is.
/// </summary>
internal static class GtaCrypto
{
    /// <summary>An AES decryptor over <see cref="GtaKeys.AesKeySpan"/>.</summary>
    /// <exception cref="RpfKeysRequiredException">The key set has no AES key.</exception>
    public static BlockTransform CreateAesDecryptor(GtaKeys keys)
    {
        if (!keys.HasAesKey)
            throw new RpfKeysRequiredException(RpfEncryption.Aes, "This archive is AES-encrypted and no GTA V AES key is set up.");

        var aes = Aes.Create();
        aes.Key = keys.AesKeySpan.ToArray();
        return data =>
        {
            // ECB without padding on the whole blocks only.
            var whole = data[..(data.Length & ~15)];
            if (whole.Length > 0)
            {
                lock (aes)
                    aes.DecryptEcb(whole, whole, PaddingMode.None);
            }
        };
    }

    /// <summary>An NG decryptor with the key selected by <paramref name="name"/> and <paramref name="length"/>.</summary>
    /// <exception cref="RpfKeysRequiredException">The key set has no NG keys or tables.</exception>
    public static BlockTransform CreateNgDecryptor(GtaKeys keys, string name, uint length)
    {
        if (!keys.HasNgKeys)
            throw new RpfKeysRequiredException(RpfEncryption.Ng, "This archive is NG-encrypted and no GTA V NG keys are set up.");

        uint index = NgKeyIndex(keys, name, length);
        uint[] key = keys.NgKeyWordsFlat.AsSpan((int)index * GtaKeys.NgKeyWords, GtaKeys.NgKeyWords).ToArray();
        uint[] tables = keys.NgTablesFlat!;
        return data =>
        {
            for (var offset = 0; offset + 16 <= data.Length; offset += 16)
                DecryptNgBlock(data.Slice(offset, 16), key, tables);
        };
    }

    /// <summary>The index (0..100) of the NG key for a name and length (32-bit sum, wrapping as the game's does).</summary>
    public static uint NgKeyIndex(GtaKeys keys, string name, uint length)
        => unchecked(Jenkins.Hash(name, keys.HashLutSpan) + length + 61) % GtaKeys.NgKeyCount;

    private static void DecryptNgBlock(Span<byte> block, uint[] key, uint[] tables)
    {
        Span<uint> x = stackalloc uint[4];
        for (var round = 0; round < GtaKeys.NgRounds; round++)
        {
            var t = tables.AsSpan(round * GtaKeys.NgTablesPerRound * 256, GtaKeys.NgTablesPerRound * 256);
            int k = round * 4;
            // Rounds 0, 1 and the last are type A; the 14 between them are type B.
            if (round is < 2 or GtaKeys.NgRounds - 1)
            {
                // Type A: each word from its own four bytes.
                for (var w = 0; w < 4; w++)
                {
                    int b = w * 4;
                    x[w] = t[b * 256 + block[b]] ^ t[(b + 1) * 256 + block[b + 1]]
                        ^ t[(b + 2) * 256 + block[b + 2]] ^ t[(b + 3) * 256 + block[b + 3]] ^ key[k + w];
                }
            }
            else
            {
                // Type B: each word mixes bytes from all four columns.
                x[0] = T(t, 0, block) ^ T(t, 7, block) ^ T(t, 10, block) ^ T(t, 13, block) ^ key[k];
                x[1] = T(t, 1, block) ^ T(t, 4, block) ^ T(t, 11, block) ^ T(t, 14, block) ^ key[k + 1];
                x[2] = T(t, 2, block) ^ T(t, 5, block) ^ T(t, 8, block) ^ T(t, 15, block) ^ key[k + 2];
                x[3] = T(t, 3, block) ^ T(t, 6, block) ^ T(t, 9, block) ^ T(t, 12, block) ^ key[k + 3];
            }

            for (var w = 0; w < 4; w++)
                BinaryPrimitives.WriteUInt32LittleEndian(block[(w * 4)..], x[w]);
        }

        static uint T(ReadOnlySpan<uint> t, int table, ReadOnlySpan<byte> block) => t[table * 256 + block[table]];
    }
}
