/*
 * Records for labeled text documents: single-path raw entries, multi-path source documents,
 * split-tagged rows, confidence feedback, and a versioned key-to-split map.
 */
namespace VeldaRo;

using System.Text.Json;
using CEClassifierModel;

internal sealed record RawOptimizedDocument(string Id, string Label, string Text, string Path, bool Pending);

internal sealed record OptimizedSourceDocument(string Id, string Label, string Text,
        IReadOnlyList<string> Paths, IReadOnlyList<string> PendingPaths) {
    /// <summary>
    /// Set only through an initializer, not the positional constructor, so it stays null when
    /// omitted.
    /// </summary>
    public string GroupId {get; init;}
}

internal sealed record OptimizedDocumentRow(string Id, string Label, string Text, string Split);

internal sealed record OptimizedConfidenceFeedback(string SuggestedLabel, double Confidence, bool Correct);

internal sealed record OptimizedSplitAssignment(string Label, string Split);

internal sealed record OptimizedSplitAssignments(int SchemaVersion, Dictionary<string, OptimizedSplitAssignment> Documents) {
    /// <summary>
    /// Each access builds a fresh empty map: schema version 1, case-sensitive ordinal keys.
    /// </summary>
    internal static OptimizedSplitAssignments Empty =>
        new(1, new Dictionary<string, OptimizedSplitAssignment>(StringComparer.Ordinal));
}
