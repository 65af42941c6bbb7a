/*
 * Collects the suggestion feedback that training uses. It reads every *.feedback.json under the
 * batch folder, including subfolders, in ordinal path order so the list is stable between runs. A
 * missing folder gives an empty list.
 */
using System.Text.Json;

namespace VeldaRo;

public sealed partial class BertOptimizedTrainingCoordinator
{
    /// <summary>Reads the suggestion feedback that ImportText stores beside each imported document.</summary>
    private static IReadOnlyList<OptimizedConfidenceFeedback> ReadConfidenceFeedback(ModelSettings settings)
    {
        if (!Directory.Exists(settings.BatchFolderPath))
            return Array.Empty<OptimizedConfidenceFeedback>();
        // Each file must hold suggestion, confidence and accepted; a missing property makes
        // GetProperty throw, and a null suggestion throws an InvalidDataException naming the file.
        return Directory.EnumerateFiles(settings.BatchFolderPath, "*.feedback.json", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .Select(path =>
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                JsonElement root = document.RootElement;
                return new OptimizedConfidenceFeedback(
                    root.GetProperty("suggestion").GetString() ?? throw new InvalidDataException($"Feedback '{path}' has no suggestion."),
                    root.GetProperty("confidence").GetDouble(),
                    root.GetProperty("accepted").GetBoolean());
            })
            .ToArray();
    }
}
