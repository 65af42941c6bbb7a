/*
 * Records for classifier training imports: one labeled text with its source, group and profile,
 * the count of imported and duplicate items, and per-item metadata carrying a hash.
 */
using CEClassifierModel;

namespace VeldaRo;

public sealed record ClassifierTrainingImport(
    string Label,
    string Text,
    string Source,
    string GroupId,
    string TextProfile);

public sealed record ClassifierImportResult(int Imported, int Duplicates);

public sealed record ClassifierImportMetadata(
    string Hash,
    string Label,
    string Source,
    string GroupId,
    string TextProfile);
