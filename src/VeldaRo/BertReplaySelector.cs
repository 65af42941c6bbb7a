/*
 * Picks at most maximumCount candidates, sorted first by ordinal id. StableContentId keeps the
 * first ids. SimHashDiversity greedily adds the remaining item farthest, by Hamming distance of
 * 64-bit fingerprints, from the anchors and every earlier pick. With no anchors, it first seeds
 * with the item nearest the bitwise majority centroid. Ties always go to the smaller id, so equal
 * inputs give equal output.
 */
namespace VeldaRo;

public static class BertReplaySelector
{
    public static IReadOnlyList<T> SelectHistorical<T>(IEnumerable<T> candidates, IReadOnlyCollection<T> anchors, int maximumCount, BertReplaySelectionStrategy strategy, Func<T, string> id, Func<T, ulong> fingerprint)
    {
        // Zero or negative counts are rejected before any candidate is enumerated.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCount, 1);
        List<T> source = candidates.OrderBy(id, StringComparer.Ordinal).ToList();
        // When everything fits, the id-sorted list is returned whatever the strategy.
        if (source.Count <= maximumCount)
            return source;
        if (strategy is BertReplaySelectionStrategy.StableContentId)
            return source.Take(maximumCount).ToArray();
        if (strategy != BertReplaySelectionStrategy.SimHashDiversity)
            throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null);

        List<Candidate<T>> remaining = source.Select(item => new Candidate<T>(item, fingerprint(item))).ToList();
        List<Candidate<T>> selected = new(maximumCount);
        // Anchors only push picks away and are never returned; duplicate anchor fingerprints are
        // dropped.
        List<ulong> selectedFingerprints = anchors.Select(fingerprint).Distinct().ToList();
        if (selectedFingerprints.Count == 0)
        {
            ulong centroid = ComputeCentroid(remaining.Select(item => item.Fingerprint));
            Candidate<T> first = remaining.OrderBy(item => System.Numerics.BitOperations.PopCount(item.Fingerprint ^ centroid)).ThenBy(item => id(item.Item), StringComparer.Ordinal).First();
            selected.Add(first);
            selectedFingerprints.Add(first.Fingerprint);
            remaining.Remove(first);
        }
        while (selected.Count < maximumCount && remaining.Count > 0)
        {
            // Each candidate scores its distance to the nearest chosen fingerprint, so one 3 bits
            // from one pick and 10 from another scores 3; the highest score wins.
            Candidate<T> next = remaining
                .OrderByDescending(item => selectedFingerprints.Min(selectedFingerprint => System.Numerics.BitOperations.PopCount(item.Fingerprint ^ selectedFingerprint)))
                .ThenBy(item => id(item.Item), StringComparer.Ordinal)
                .First();
            selected.Add(next);
            selectedFingerprints.Add(next.Fingerprint);
            remaining.Remove(next);
        }
        return selected.Select(item => item.Item).ToArray();
    }

    private static ulong ComputeCentroid(IEnumerable<ulong> fingerprints)
    {
        int[] votes = new int[64];
        int count = 0;
        foreach (ulong fingerprint in fingerprints)
        {
            count++;
            for (int bit = 0; bit < 64; bit++)
                if ((fingerprint & (1UL << bit)) != 0)
                    votes[bit]++;
        }
        ulong centroid = 0;
        for (int bit = 0; bit < 64; bit++)
            if (votes[bit] * 2 >= count)
                centroid |= 1UL << bit;
        return centroid;
    }

    private sealed record Candidate<T>(T Item, ulong Fingerprint);
}
