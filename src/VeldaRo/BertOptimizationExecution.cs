namespace VeldaRo;

public interface IBertOptimizationProcessRunner
{
    Task<BertOptimizationProcessResult> RunAsync(
        BertOptimizationProcessRequest request, CancellationToken cancellationToken);
}
