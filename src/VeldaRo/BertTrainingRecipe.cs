/*
 * Holds the full set of BERT fine-tuning settings as a serializable bag of properties with
 * defaults, checks that they agree with each other, and builds preset recipes. Validate walks the
 * fields in a fixed order and throws InvalidOperationException for the first rule that fails.
 * CreateScreeningRecipes returns unvalidated variants that differ only in backbone, window
 * strategy, learning rate and per-device batch. CreateValidatedProductionRecipe sets every field
 * explicitly and validates before returning, so callers get either a consistent recipe or an
 * exception.
 */
using System.Text.Json.Serialization;

namespace VeldaRo;

[Serializable]
public sealed class BertTrainingRecipe
{
    /// <summary>
    /// Validate rejects any RecipeVersion other than this constant, so raising it makes
    /// deserialized recipes that carry the old number fail validation.
    /// </summary>
    public const int CurrentRecipeVersion = 1;
    public int RecipeVersion { get; set; } = CurrentRecipeVersion;
    public string Name { get; set; } = "robbert-base-head512";
    public BertBackboneKind Backbone { get; set; } = BertBackboneKind.RobBertBase;
    /// <summary>
    /// Empty by default and rejected by Validate when blank, so a default-constructed recipe cannot
    /// pass validation until a path is assigned.
    /// </summary>
    public string BaseModelPath { get; set; } = string.Empty;
    /// <summary>
    /// These enum settings, and the other properties without initializers, start at the enum's zero
    /// value or at false or 0.
    /// </summary>
    public BertWindowStrategy WindowStrategy { get; set; }
    public BertDocumentPooling DocumentPooling { get; set; }
    public double FirstWindowWeight { get; set; } = 2.0;
    public bool UseDocumentLevelLoss { get; set; }
    public BertUpdateStrategy UpdateStrategy { get; set; } = BertUpdateStrategy.RebuildCumulative;
    public BertReadinessMode ReadinessMode { get; set; } = BertReadinessMode.CatalogFraction;
    public int MinimumExamplesPerType { get; set; } = 30;
    /// <summary>
    /// Zero is accepted; Validate only rejects negative values.
    /// </summary>
    public int InitialMinimumLabels { get; set; }
    public double InitialCatalogFraction { get; set; } = 0.25;
    public int RetrainingBlockSize { get; set; } = 50;
    public bool TrainWhenNewLabelMatures { get; set; } = true;
    public int BalancedReplayPerLabel { get; set; } = 100;
    /// <summary>
    /// Must stay between 0 and BalancedReplayPerLabel inclusive, so raising it may also require
    /// raising the balanced replay count.
    /// </summary>
    public int HardNegativeReplayPerLabel { get; set; }
    public BertReplaySelectionStrategy ReplaySelectionStrategy { get; set; }
    public BertLossKind Loss { get; set; }
    public BertLayerFreezeMode LayerFreeze { get; set; }
    public double LearningRate { get; set; } = 2e-5;
    /// <summary>
    /// Derived by integer division and excluded from JSON so it is always recomputed from the two
    /// batch sizes. For example, 16/8 gives 2 and 16/4 gives 4, while 20/8 truncates to 2. The
    /// inner Max avoids division by zero, and the outer Max keeps the result at least 1.
    /// </summary>
    [JsonIgnore]
    public int GradientAccumulationSteps => Math.Max(1, EffectiveBatchSize / Math.Max(1, PerDeviceBatchSize));
    public int PerDeviceBatchSize { get; set; } = 8;
    /// <summary>
    /// Validate requires this to be at least PerDeviceBatchSize, so lowering it below the
    /// per-device size throws.
    /// </summary>
    public int EffectiveBatchSize { get; set; } = 16;
    public int InferenceBatchSize { get; set; } = 8;
    public int MaximumEpochs { get; set; } = 20;
    public int EarlyStoppingPatience { get; set; } = 2;
    public double WarmupRatio { get; set; } = 0.1;
    public BertSchedulerKind Scheduler { get; set; } = BertSchedulerKind.Linear;
    public double LabelSmoothing { get; set; }
    public double FocalGamma { get; set; } = 2.0;
    public bool UseBFloat16 { get; set; } = true;
    public bool UseTensorFloat32 { get; set; } = true;
    public bool FullDeterminism { get; set; } = true;
    public bool ConvertToOnnx { get; set; } = true;
    public BertOnnxQuantization OnnxQuantization { get; set; } = BertOnnxQuantization.None;
    public bool SeparateValidationAndCalibration { get; set; }
    public bool UsePerTypeThresholds { get; set; } = true;
    public bool UseMarginThresholds { get; set; }
    public bool UseErrorGuard { get; set; }
    /// <summary>
    /// Accepted only when finite and within [0, 1], both ends included.
    /// </summary>
    public double ErrorGuardMargin { get; set; } = 0.75;
    public int ErrorGuardMinimumErrors { get; set; } = 1;
    public BertThresholdCalibrationMethod ThresholdCalibrationMethod { get; set; } = BertThresholdCalibrationMethod.EmpiricalPrecision;
    /// <summary>
    /// Validate accepts values in (0, 1]; the production recipe uses the upper bound 1.
    /// </summary>
    public double TargetPrecision { get; set; } = 0.95;
    public int MinimumThresholdAcceptances { get; set; } = 3;
    public BertUnknownStrategy UnknownStrategy { get; set; } = BertUnknownStrategy.UnknownClassEnergy;
    public int Seed { get; set; } = 42;

    /// <summary>
    /// Checks single-field ranges first, then cross-field rules such as replay limits, batch sizes,
    /// window-versus-loss and quantization-versus-conversion. Only the first failure is reported,
    /// so fixing one error can reveal the next one.
    /// </summary>
    public void Validate()
    {
        if (RecipeVersion != CurrentRecipeVersion)
            throw new InvalidOperationException($"Unsupported BERT recipe version {RecipeVersion}; expected {CurrentRecipeVersion}.");
        if (string.IsNullOrWhiteSpace(Name))
            throw new InvalidOperationException("A BERT training recipe requires a name.");
        if (string.IsNullOrWhiteSpace(BaseModelPath))
            throw new InvalidOperationException("A BERT training recipe requires a local BaseModelPath.");
        if (MinimumExamplesPerType < 2)
            throw new InvalidOperationException("MinimumExamplesPerType must be at least 2.");
        if (InitialMinimumLabels < 0)
            throw new InvalidOperationException("InitialMinimumLabels cannot be negative.");
        // The range is half-open: 0 is rejected and 1 is allowed, so 0.25 passes.
        if (InitialCatalogFraction is <= 0 or > 1)
            throw new InvalidOperationException("InitialCatalogFraction must be in (0, 1].");
        // One message covers both sizes, so it does not say which of the two was below 1.
        if (RetrainingBlockSize < 1 || BalancedReplayPerLabel < 1)
            throw new InvalidOperationException("BERT block and replay sizes must be positive.");
        if (HardNegativeReplayPerLabel < 0 || HardNegativeReplayPerLabel > BalancedReplayPerLabel)
            throw new InvalidOperationException("HardNegativeReplayPerLabel must be between zero and BalancedReplayPerLabel.");
        if (!double.IsFinite(LearningRate) || LearningRate <= 0)
            throw new InvalidOperationException("LearningRate must be positive.");
        // A PerDeviceBatchSize of 4 with EffectiveBatchSize 16 passes. A PerDeviceBatchSize of 8
        // with EffectiveBatchSize 4 throws, as does any PerDeviceBatchSize below 1.
        if (PerDeviceBatchSize < 1 || EffectiveBatchSize < PerDeviceBatchSize)
            throw new InvalidOperationException("EffectiveBatchSize must be at least PerDeviceBatchSize.");
        if (InferenceBatchSize < 1)
            throw new InvalidOperationException("InferenceBatchSize must be positive.");
        if (!double.IsFinite(FirstWindowWeight) || FirstWindowWeight <= 0)
            throw new InvalidOperationException("FirstWindowWeight must be positive.");
        // Only this combination is rejected; RandomWindowTrain is accepted while
        // UseDocumentLevelLoss stays false, which is its default.
        if (UseDocumentLevelLoss && WindowStrategy == BertWindowStrategy.RandomWindowTrain)
            throw new InvalidOperationException("RandomWindowTrain cannot be combined with document-level loss.");
        // Quantization other than None is only meaningful when conversion is on, so turning
        // ConvertToOnnx off requires resetting OnnxQuantization.
        if (OnnxQuantization != BertOnnxQuantization.None && !ConvertToOnnx)
            throw new InvalidOperationException("ONNX quantization requires ConvertToOnnx.");
        if (MaximumEpochs < 1 || EarlyStoppingPatience < 1)
            throw new InvalidOperationException("Epoch and early-stopping settings must be positive.");
        if (WarmupRatio is < 0 or >= 1 || LabelSmoothing is < 0 or >= 1)
            throw new InvalidOperationException("WarmupRatio and LabelSmoothing must be in [0, 1).");
        if (FocalGamma <= 0 || TargetPrecision is <= 0 or > 1)
            throw new InvalidOperationException("FocalGamma and TargetPrecision are invalid.");
        if (MinimumThresholdAcceptances < 1)
            throw new InvalidOperationException("MinimumThresholdAcceptances must be positive.");
        if (!double.IsFinite(ErrorGuardMargin) || ErrorGuardMargin is < 0 or > 1)
            throw new InvalidOperationException("ErrorGuardMargin must be in [0, 1].");
        if (ErrorGuardMinimumErrors < 1)
            throw new InvalidOperationException("ErrorGuardMinimumErrors must be positive.");
    }

    /// <summary>
    /// Returns seven new instances without calling Validate, so a blank path surfaces only when the
    /// caller validates. The large backbone uses a per-device batch of 4, giving 4 accumulation
    /// steps; every other entry uses 8, giving 2.
    /// </summary>
    public static IReadOnlyList<BertTrainingRecipe> CreateScreeningRecipes(string robBertBasePath, string robBertLargePath, string distilBertPath)
    {
        return [
            Create("robbert-base-head512", BertBackboneKind.RobBertBase, robBertBasePath, BertWindowStrategy.Head512, 2e-5),
            Create("robbert-base-headtail", BertBackboneKind.RobBertBase, robBertBasePath, BertWindowStrategy.HeadTail, 2e-5),
            Create("robbert-base-pageaware2", BertBackboneKind.RobBertBase, robBertBasePath, BertWindowStrategy.PageAware2, 2e-5),
            Create("robbert-base-uniform3", BertBackboneKind.RobBertBase, robBertBasePath, BertWindowStrategy.Uniform3, 2e-5),
            Create("robbert-base-random-window", BertBackboneKind.RobBertBase, robBertBasePath, BertWindowStrategy.RandomWindowTrain, 2e-5),
            Create("robbert-large-head512", BertBackboneKind.RobBertLarge, robBertLargePath, BertWindowStrategy.Head512, 1e-5, 4),
            Create("distilbert-head512", BertBackboneKind.DistilBert, distilBertPath, BertWindowStrategy.Head512, 3e-5)
        ];
    }

    /// <summary>
    /// Sets every tunable field rather than relying on the defaults, so later changes to a property
    /// initializer do not alter this preset.
    /// </summary>
    public static BertTrainingRecipe CreateValidatedProductionRecipe(string robBertBasePath)
    {
        BertTrainingRecipe recipe = new()
        {
            Name = "robbert-base-first2last-docloss-margin-errorguard-replay50-v2", Backbone = BertBackboneKind.RobBertBase, BaseModelPath = robBertBasePath,
            WindowStrategy = BertWindowStrategy.FirstTwoLast, DocumentPooling = BertDocumentPooling.MeanLogits, UseDocumentLevelLoss = true,
            FirstWindowWeight = 2, UpdateStrategy = BertUpdateStrategy.BalancedReplay, ReplaySelectionStrategy = BertReplaySelectionStrategy.SimHashDiversity,
            Loss = BertLossKind.DocumentBalancedSampler, LayerFreeze = BertLayerFreezeMode.None, Scheduler = BertSchedulerKind.Linear,
            UnknownStrategy = BertUnknownStrategy.UnknownClassEnergy, ReadinessMode = BertReadinessMode.CatalogFraction,
            MinimumExamplesPerType = 5, InitialMinimumLabels = 0, InitialCatalogFraction = 0.25, RetrainingBlockSize = 50,
            TrainWhenNewLabelMatures = true, BalancedReplayPerLabel = 50, HardNegativeReplayPerLabel = 0, LearningRate = 3e-5,
            PerDeviceBatchSize = 4, EffectiveBatchSize = 16, InferenceBatchSize = 8, MaximumEpochs = 12, EarlyStoppingPatience = 2,
            WarmupRatio = 0.1, LabelSmoothing = 0, UseBFloat16 = true, UseTensorFloat32 = true, FullDeterminism = true,
            ConvertToOnnx = true, OnnxQuantization = BertOnnxQuantization.None,
            SeparateValidationAndCalibration = true, UsePerTypeThresholds = true, UseMarginThresholds = true, UseErrorGuard = true,
            ErrorGuardMargin = 0.75, ErrorGuardMinimumErrors = 1, ThresholdCalibrationMethod = BertThresholdCalibrationMethod.EmpiricalPrecision, TargetPrecision = 1,
            MinimumThresholdAcceptances = 5, Seed = 42
        };
        // Validate runs before the recipe is returned, so a blank robBertBasePath throws
        // InvalidOperationException here instead of failing later.
        recipe.Validate();
        return recipe;
    }

    /// <summary>
    /// Sets only the listed fields and fixes EffectiveBatchSize at 16; everything else keeps its
    /// property default, including UseDocumentLevelLoss = false, which lets the random-window entry
    /// pass validation.
    /// </summary>
    private static BertTrainingRecipe Create(string name, BertBackboneKind backbone, string path, BertWindowStrategy window, double learningRate, int perDeviceBatchSize = 8) =>
        new() { Name = name, Backbone = backbone, BaseModelPath = path, WindowStrategy = window, LearningRate = learningRate, PerDeviceBatchSize = perDeviceBatchSize, EffectiveBatchSize = 16 };
}
