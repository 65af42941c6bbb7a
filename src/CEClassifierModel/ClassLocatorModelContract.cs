/*
 * Reads a model's labels from onnx/config.json and checks them against a catalog. The inspector
 * returns labels in numeric id2label order. ValidateLabels rejects an empty or blank label list,
 * labels that repeat regardless of case, and any catalog label the model lacks.
 */
using System.Globalization;
using System.Text.Json;

namespace CEClassifierModel;

/// <summary>The labels of a classifier model in the order of its logits.</summary>
public sealed record ClassLocatorModelContract(IReadOnlyList<string> Labels);

public static class ClassLocatorModelContractInspector
{
    /// <summary>Reads the labels in <c>id2label</c> order from the model folder's onnx/config.json.</summary>
    public static ClassLocatorModelContract InspectActiveModelFolder(string modelFolder)
    {
        string config = Path.Combine(modelFolder, "onnx", "config.json");
        if (!File.Exists(config))
            throw new InvalidDataException($"The model folder '{modelFolder}' has no onnx/config.json.");
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(config));
        // A missing or non-object id2label yields an empty contract instead of throwing;
        // ValidateLabels later rejects it.
        if (!document.RootElement.TryGetProperty("id2label", out JsonElement id2label) || id2label.ValueKind != JsonValueKind.Object)
            return new ClassLocatorModelContract(Array.Empty<string>());
        // Keys are sorted as integers, not strings, so "10" comes after "9"; a non-integer key
        // throws FormatException. A null label becomes an empty string, which is later rejected as
        // blank.
        return new ClassLocatorModelContract(id2label.EnumerateObject()
            .OrderBy(item => int.Parse(item.Name, CultureInfo.InvariantCulture))
            .Select(item => item.Value.GetString() ?? string.Empty)
            .ToArray());
    }

    public static void ValidateLabels(ClassLocatorModelContract contract, IReadOnlyList<string> catalogLabels)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(catalogLabels);
        if (contract.Labels.Count == 0 || contract.Labels.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("The model has no document labels.");
        // Duplicates are found ignoring case, so "Invoice" and "invoice" are rejected together,
        // even though the catalog match below is ordinal.
        if (contract.Labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != contract.Labels.Count)
            throw new InvalidDataException("The model has duplicate document labels.");
        // Model labels that are not in the catalog are allowed; only catalog labels missing from
        // the model fail.
        string[] missing = catalogLabels.Where(label => !contract.Labels.Contains(label, StringComparer.Ordinal)).ToArray();
        if (missing.Length > 0)
            throw new InvalidDataException("The model is missing catalog labels: " + string.Join(", ", missing) + ".");
    }
}
