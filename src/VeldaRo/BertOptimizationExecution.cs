/*
 * Describes an asynchronous runner contract: a request with mode, request file, output folder and
 * timeout yields a result carrying success and timeout flags, exit code, elapsed time and captured
 * output.
 */
namespace VeldaRo;

public interface IBertOptimizationProcessRunner
{
    Task<BertOptimizationProcessResult> RunAsync(
        BertOptimizationProcessRequest request, CancellationToken cancellationToken);
}

public sealed record BertOptimizationProcessRequest(string Mode, string RequestFile, string OutputFolder, TimeSpan Timeout);

public sealed record BertOptimizationProcessResult(
    bool Success,
    bool TimedOut,
    int ExitCode,
    TimeSpan Elapsed,
    string OutputFolder,
    string StandardOutput,
    string StandardError);
