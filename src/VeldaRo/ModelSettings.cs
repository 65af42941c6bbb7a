/*
 * Holds model settings read from settings.json, plus the loader that validates them. The loader
 * deserializes case-insensitively with enums as strings. It then derives the runtime folders
 * through InitializePaths, since those properties are JsonIgnore and never come from the file.
 * Next it resolves the recipe's base model path and checks the recipe, ONNX and device, the
 * catalog and the timeout. Every failure, thrown or not, is reported through the optional progress
 * sink and turned into a false return.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CECommon;
using CECommon.Structures;
using System;
using System.Collections.Generic;

namespace VeldaRo;

public class ModelSettings
{
    /// <summary>
    /// 2,147,483 seconds; multiplied by 1,000 that is 2,147,483,000, which still fits below
    /// int.MaxValue of 2,147,483,647.
    /// </summary>
    public const int MaximumSupportedTrainEventSeconds =
        int.MaxValue / 1_000;

    public bool AutomaticActivation { get; set; }

    public bool AutomaticTraining { get; set; }

    public BertTrainingRecipe? OptimizationRecipe { get; set; }

    public int SamplesPerType { get; set; }
    public int MinLabels { get; set; }
    public int MinSamplesPerType { get; set; }
    public int TrainingChunks { get; set; }
    public int TestValChunks { get; set; }
    public int InferenceChunks { get; set; }
    public bool AllowLabelExclusion { get; set; }

    public string PageString { get; set; } = null!;

    // Training device selection: "CPU" | "GPU".
    public string Device { get; set; } = "CPU";

    public List<string> CatalogLabels { get; set; } = [];

    /// <summary>
    /// These path properties are neither read from nor written to JSON; InitializePaths must set
    /// them after loading.
    /// </summary>
    [JsonIgnore]
    public string ActiveModelFolder { get; set; } = string.Empty;

    [JsonIgnore]
    public string ModelRootFolder { get; set; } = string.Empty;

    [JsonIgnore]
    public string BatchFolderPath { get; set; } = string.Empty;

    [JsonIgnore]
    public string TrainingDataFolderPath { get; set; } = string.Empty;

    [JsonIgnore]
    public string CsvTrainingFolderPath { get; set; } = string.Empty;

    // Upper bound for a single train() event, in seconds.
    public int MaximumTrainEventSeconds { get; set; } = 600;

    // Whether to convert the trained model to ONNX after saving
    public bool ConvertToOnnx { get; set; } = true;

    // Whether to remove intermediate checkpoint- dirs after a successful train
    public bool CleanupCheckpoints { get; set; } = true;

    // Train/validation/test split ratios
    public DataSplit DataSplit { get; set; } = new();

    /// <summary>
    /// ActiveModelFolder is the "active" subfolder of the resolved models root, while the other
    /// folders come from the layout helpers given the raw modelFolder.
    /// </summary>
    public void InitializePaths(string modelFolder)
    {
        if (string.IsNullOrWhiteSpace(modelFolder))
        {
            throw new InvalidOperationException("modelFolder is not configured.");
        }

        ModelRootFolder = ClassBuilderModelLayout.ResolveModelsFolder(modelFolder);
        ActiveModelFolder = Path.Combine(
            ModelRootFolder,
            "active");
        BatchFolderPath = ClassBuilderModelLayout.GetIncomingFolder(modelFolder);
        TrainingDataFolderPath = ClassBuilderModelLayout.GetTrainingDataFolder(modelFolder);
        CsvTrainingFolderPath = ClassBuilderModelLayout.GetIterationsFolder(modelFolder);
    }

    internal void ValidateTrainingTimeout()
    {
        int timeoutSeconds = MaximumTrainEventSeconds;
        // Inclusive range check: the default of 600 passes, while 0 or 3,000,000 throws.
        if (timeoutSeconds < 1 || timeoutSeconds > MaximumSupportedTrainEventSeconds)
        {
            throw new InvalidDataException(
                $"MaximumTrainEventSeconds must be between 1 and {MaximumSupportedTrainEventSeconds} seconds.");
        }
    }
}

public class DataSplit
{
    /// <summary>Fraction of data used for training (0.0–1.0)</summary>
    public double Train { get; set; }

    /// <summary>Fraction of data used for validation (0.0–1.0)</summary>
    public double Validation { get; set; }

    /// <summary>Fraction of data used for testing (0.0–1.0)</summary>
    public double Test { get; set; }
}
public sealed class ModelSettingsLoader(IProgress<ProgressMessage>? progress = null)
{
    private readonly IProgress<ProgressMessage>? _progress = progress;

    /// <summary>
    /// Load and validate the model settings from disk.
    /// </summary>
    public bool TryLoadFromModelRoot(string modelRoot, out ModelSettings settings)
    {
        // Callers get null in settings on every false return.
        settings = null!;
        if (string.IsNullOrWhiteSpace(modelRoot))
        {
            return false;
        }

        string settingsPath = Path.Combine(modelRoot, "settings.json");
        if (!File.Exists(settingsPath))
        {
            return false;
        }

        try
        {
            string json = File.ReadAllText(settingsPath);
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            opts.Converters.Add(new JsonStringEnumConverter());
            var loaded = JsonSerializer.Deserialize<ModelSettings>(json, opts);
            if (loaded == null)
            {
                ReportError($"Failed to parse '{settingsPath}': deserialized to null.");
                return false;
            }

            // Paths must exist before the recipe step, because a blank BaseModelPath falls back to
            // ActiveModelFolder.
            loaded.InitializePaths(modelRoot);
            // Without a recipe the load fails even though the message says inference is possible.
            if (loaded.OptimizationRecipe == null)
            {
                ReportError("This model can be used for inference, but training requires an OptimizationRecipe. The legacy Python.NET trainer is not included.");
                return false;
            }

            if (loaded.OptimizationRecipe != null)
            {
                // There are three cases: a blank path becomes the active folder, a relative path
                // is resolved against modelRoot, and a fully qualified path is kept as is.
                if (string.IsNullOrWhiteSpace(loaded.OptimizationRecipe.BaseModelPath))
                {
                    loaded.OptimizationRecipe.BaseModelPath = loaded.ActiveModelFolder;
                }
                else if (!Path.IsPathFullyQualified(loaded.OptimizationRecipe.BaseModelPath))
                {
                    loaded.OptimizationRecipe.BaseModelPath =
                        ClassBuilderModelLayout.ResolveModelPath(modelRoot, loaded.OptimizationRecipe.BaseModelPath);
                }
                loaded.OptimizationRecipe.Validate();
                // This checks the recipe's ConvertToOnnx flag, not the settings' own flag. The
                // device comparison is case-sensitive, so "gpu" is rejected.
                if (!loaded.OptimizationRecipe.ConvertToOnnx || loaded.Device is not ("CPU" or "GPU"))
                {
                    throw new InvalidDataException(
                        "ONNX export and an explicit CPU or GPU device are required.");
                }

                // An exception from the catalog or timeout check lands in the catch below like any
                // other.
                BuilderWorkspace.ValidateCatalog(modelRoot, loaded.CatalogLabels);
                loaded.ValidateTrainingTimeout();
            }

            settings = loaded;
            return true;
        }
        catch (Exception ex)
        {
            // The reported message combines the settings path with the exception message, and the
            // caller sees false rather than an exception.
            ReportError($"Failed to read '{settingsPath}': {ex.Message}");
            return false;
        }
    }

    private void ReportError(string message)
    {
        // Errors are reported with progress 0, and nothing happens when no sink was supplied.
        _progress?.Report(new ProgressMessage(message, 0, ProgressTypes.Error));
    }
}
