/*
 * Builds the settings a classifier needs from one published model folder. Load first resolves the
 * folder and checks that the manifest, onnx/model.onnx and onnx/tokenizer.json exist. It then
 * fills the record from the manifest, taking the label order from onnx/config.json through
 * ClassLocatorModelContractInspector. Labels keep logit order, while active labels and thresholds
 * are keyed with ordinal comparison.
 */
using System.Text.Json;
using VeldaRo;

namespace CEClassifierModel;

/// <summary>What the classifier needs from a published model folder: its ONNX files, its manifest and the recipe it was trained with.</summary>
public sealed record BertModelSettings(
    string ModelFolder,
    IReadOnlyList<string> Labels,
    IReadOnlySet<string> ActiveLabels,
    int MaxLength,
    IReadOnlyDictionary<string, double> Thresholds,
    IReadOnlyDictionary<string, double> MarginThresholds,
    double EnergyThreshold,
    BertTrainingRecipe Recipe)
{
    /// <summary>
    /// A reserved label: Rank keeps it in the ranking even when it is not active, and IsConfident
    /// never marks it confident.
    /// </summary>
    public const string UnknownLabel = "__unknown__";

    /// <summary>Loads a model folder, given as a full path or as a version name under ROOT/models.</summary>
    public static BertModelSettings Load(string root, string folder)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(folder);
        // A fully qualified folder is used as given; otherwise a name such as "v3" becomes
        // ROOT/models/v3, with ROOT made absolute.
        string modelFolder = Path.IsPathFullyQualified(folder) ? folder : Path.Combine(ClassBuilderModelLayout.ResolveModelsFolder(root), folder);
        string manifestPath = ClassBuilderModelLayout.ResolveManifestPath(modelFolder)
            ?? throw new InvalidDataException($"The model '{modelFolder}' has no benchmark-manifest.json.");
        // The files are checked before any parsing, so a missing file produces an
        // InvalidDataException that names it.
        foreach (string file in new[] { "model.onnx", "tokenizer.json" })
            if (!File.Exists(Path.Combine(modelFolder, "onnx", file)))
                throw new InvalidDataException($"The model '{modelFolder}' has no onnx/{file}.");
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        JsonElement values = manifest.RootElement;
        // recipe, activeLabels, maxLength and energyThreshold are required; GetProperty throws if
        // any is missing. The two threshold maps are optional.
        BertTrainingRecipe recipe = values.GetProperty("recipe").Deserialize<BertTrainingRecipe>(BuilderWorkspace.Json)
            ?? throw new InvalidDataException($"The manifest of '{modelFolder}' has no recipe.");
        return new BertModelSettings(
            modelFolder,
            ClassLocatorModelContractInspector.InspectActiveModelFolder(modelFolder).Labels,
            values.GetProperty("activeLabels").EnumerateArray().Select(label => label.GetString()!).ToHashSet(StringComparer.Ordinal),
            values.GetProperty("maxLength").GetInt32(),
            ReadValues(values, "thresholds"),
            ReadValues(values, "marginThresholds"),
            values.GetProperty("energyThreshold").GetDouble(),
            recipe);
    }

    /// <summary>
    /// A missing map becomes empty. IsConfident then finds no threshold for any label and uses
    /// positive infinity, so no label can be confident.
    /// </summary>
    private static Dictionary<string, double> ReadValues(JsonElement manifest, string name) =>
        manifest.TryGetProperty(name, out JsonElement values)
            ? values.EnumerateObject().ToDictionary(item => item.Name, item => item.Value.GetDouble(), StringComparer.Ordinal)
            : new Dictionary<string, double>(StringComparer.Ordinal);
}
