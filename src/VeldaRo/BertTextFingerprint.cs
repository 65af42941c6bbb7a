/*
 * Builds a 64-bit SimHash of text. The text is lowercased and split into words at
 * non-alphanumerics, each run of up to five words is hashed with SHA-256, and a bit is set where
 * most shingle hashes have it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VeldaRo;

public static class BertTextFingerprint
{
    public static ulong ComputeSimHash(string text)
    {
        string normalised = new(text.ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : ' ').ToArray());
        string[] words = normalised.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Text with no letters or digits yields 0.
        if (words.Length == 0)
            return 0;
        int[] votes = new int[64];
        // Shorter texts form one shingle of all words, so three words give a single shingle.
        int shingleSize = Math.Min(5, words.Length);
        for (int index = 0; index <= words.Length - shingleSize; index++)
        {
            string shingle = string.Join(' ', words.AsSpan(index, shingleSize).ToArray());
            ulong hash = BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(shingle)));
            for (int bit = 0; bit < 64; bit++)
                votes[bit] += (hash & (1UL << bit)) != 0 ? 1 : -1;
        }
        ulong fingerprint = 0;
        for (int bit = 0; bit < 64; bit++)
            if (votes[bit] >= 0)
                fingerprint |= 1UL << bit;
        return fingerprint;
    }
}
