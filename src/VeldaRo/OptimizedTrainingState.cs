/*
 * Holds a published training state: schema version, recipe, dataset and manifest hashes, publish
 * time and applied document ids. Empty gives an ordinal, empty-set baseline.
 */
namespace VeldaRo;

internal sealed record OptimizedTrainingState(
    int SchemaVersion,
    string Recipe,
    string DatasetHash,
    string ActiveManifestHash,
    DateTime PublishedUtc,
    HashSet<string> AppliedDocumentIds)
{
    public static OptimizedTrainingState Empty { get; } = new(
        1,
        string.Empty,
        string.Empty,
        string.Empty,
        DateTime.MinValue,
        new HashSet<string>(StringComparer.Ordinal));
}
