namespace VeldaRo;

/// <summary>
/// Represents the result of an optimized BERT training operation.
/// </summary>
/// <param name="Ready"> Indicates whether the model building dependencies are ready. </param>
/// <param name="Success"> Indicates whether model building completed successfully. </param>
/// <param name="Reason"> The reason associated with readiness or failure. </param>
/// <param name="PublishedModelFolder"> The full path to the published model folder. </param>
/// <param name="ProcessResult"> The optional process result from the optimized Python step. </param>
public sealed record BertOptimizedTrainingResult(
    bool Ready,
    bool Success,
    string Reason,
    string PublishedModelFolder,
    BertOptimizationProcessResult? ProcessResult);
