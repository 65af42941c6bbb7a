/*
 * Runs a Python script in a child process to train or predict with a BERT model, and skips the run
 * when the output folder already matches the request. RunAsync first hashes the request file, the
 * script, the documents file and the model files. It returns at once when the output folder holds
 * result.json plus a matching hash, or when one of the two resume checks accepts a model without
 * trainable weights. Otherwise it takes a one-run-at-a-time GPU lock and runs the script into a
 * fresh staging folder. On success it rewrites staged paths in result.json, writes the hash, and
 * swaps the staging folder into the output folder; a finally block always releases the lock and
 * removes leftover staging.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CECommon;
using CECommon.Structures;

namespace VeldaRo;

/// <summary>
/// Runs the BERT optimization Python script as a local process.
/// Runs with `python -I`: isolated mode keeps the script folder and user site-packages off sys.path,
/// so bundled modules cannot shadow installed packages.
/// </summary>
public sealed class BertOptimizationProcessRunner : IBertOptimizationProcessRunner
{
    /// <summary>
    /// The Global\ prefix places the named semaphore in the machine-wide Windows namespace, so runs
    /// from every process and session on the machine contend for the same single slot.
    /// </summary>
    private const string GpuSemaphoreName = @"Global\Brateria51.ClassBuilderBert.Training";
    /// <summary>
    /// Both resume checks compare this ordinally against the manifest's algorithmVersion, so any
    /// manifest written under a different value is never resumed and the script is rerun.
    /// </summary>
    private const string CurrentAlgorithmVersion = "brateria-bert-optimization-v5";

    // Named semaphores are only available on Windows; elsewhere runs are serialized within this process.
    private static readonly SemaphoreSlim LinuxContainerGpuSemaphore = new(1, 1);

    /// <summary>
    /// Supplies the Python location for PythonExecutableResolver and the Device string passed to
    /// the script.
    /// </summary>
    private readonly ClassBuilderBertOptions _options;
    /// <summary>
    /// Receives every stdout and stderr line of the script and staging-cleanup failures; may be
    /// null, and every report goes through the null-conditional operator.
    /// </summary>
    private readonly IProgress<ProgressMessage>? _progress;

    /// <summary>
    /// Only options is required; a null options throws at construction rather than at the first
    /// run.
    /// </summary>
    public BertOptimizationProcessRunner(ClassBuilderBertOptions options, IProgress<ProgressMessage>? progress = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _progress = progress;
    }

    /// <summary>
    /// request.Timeout bounds the whole call, including hashing and the wait for the GPU lock, and
    /// the child process only gets what remains. A timeout of the child is reported through the
    /// result's TimedOut flag. Missing files, a lock timeout, caller cancellation (after killing
    /// the child) and a failed publish throw instead.
    /// </summary>
    public async Task<BertOptimizationProcessResult> RunAsync(BertOptimizationProcessRequest request, CancellationToken cancellationToken)
    {
        // Started before any work so that lock waiting counts against the timeout; for example, a
        // 10-minute Timeout with 3 minutes spent waiting leaves the child about 7 minutes.
        var operationStopwatch = Stopwatch.StartNew();

        string python = PythonExecutableResolver.Resolve(_options);

        string script = Path.Combine(AppContext.BaseDirectory, "Scripts", "bert_optimization.py");
        if (!File.Exists(script)) throw new FileNotFoundException("The BERT optimization Python script is unavailable.", script);
        if (!File.Exists(request.RequestFile)) throw new FileNotFoundException("BERT optimization request file not found.", request.RequestFile);

        // The hash covers the request, the script, the documents and model files, so editing any
        // of them makes a previously published folder fail the comparison below.
        string requestHash = ComputeRequestHash(request.RequestFile, script);

        string requestHashFile = Path.Combine(request.OutputFolder, ".request-sha256");
        // Both result.json and the hash file must exist even for the two pruned-model checks. The
        // resume result carries Success true, exit code 0, and its message in the standard-output
        // position.
        if (File.Exists(Path.Combine(request.OutputFolder, "result.json")) && File.Exists(requestHashFile)
            && (string.Equals(File.ReadAllText(requestHashFile).Trim(), requestHash, StringComparison.OrdinalIgnoreCase)
                || CanResumeCompletedTrainingWithPrunedSource(request)
                || CanResumeCompletedPredictionWithPrunedModel(request)))
            return new(true, false, 0, operationStopwatch.Elapsed, request.OutputFolder, "Resumed completed BERT operation with matching request hash.", String.Empty);

        // Stage results under a unique folder, then atomically publish after hash/manifest/result validation.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputFolder))!);
        // The staging folder is a sibling of the output folder, created under the parent made on
        // the previous line, so the later Directory.Move is a rename in the same directory. The
        // GUID suffix keeps concurrent runs for the same output apart.
        string staging = request.OutputFolder + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);

        using Semaphore? windowsGpuSemaphore = OperatingSystem.IsWindows()
                                             ? new(1, 1, GpuSemaphoreName)
                                             : null;
        // Stays false if the wait throws or times out, so the finally block never releases a lock
        // it did not take.
        bool semaphoreHeld = false;
        try
        {
            // Both waits get the full request.Timeout. Cancellation during either wait throws
            // OperationCanceledException before the child exists.
            semaphoreHeld = windowsGpuSemaphore is not null
                          ? await WaitForSemaphoreAsync(windowsGpuSemaphore, request.Timeout, cancellationToken).ConfigureAwait(false)
                          : await LinuxContainerGpuSemaphore.WaitAsync(request.Timeout, cancellationToken).ConfigureAwait(false);

            if (!semaphoreHeld) throw new TimeoutException("Timed out while waiting for the local BERT GPU lock.");

            // The child gets the timeout minus everything spent so far; a lock obtained after the
            // budget is used up fails here instead of starting a process with no time.
            TimeSpan processTimeout = request.Timeout - operationStopwatch.Elapsed;
            if (processTimeout <= TimeSpan.Zero) throw new TimeoutException("The BERT operation timeout elapsed while waiting for the local GPU lock.");

            ProcessStartInfo startInfo = new()
            {
                FileName               = python,
                WorkingDirectory       = AppContext.BaseDirectory,

                // Redirect stdout/stderr so that we can monitor the python script
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            };

            // -I runs Python in isolated mode, -B stops it from writing .pyc files next to the
            // bundled script, and the -X pair that follows turns on UTF-8 mode.
            startInfo.ArgumentList.Add("-I");
            startInfo.ArgumentList.Add("-B");
            startInfo.ArgumentList.Add("-X");      // -I ignores PYTHON* variables, so UTF-8 mode is set here.
            startInfo.ArgumentList.Add("utf8");
            startInfo.ArgumentList.Add(script);

            // The script reads the device choice from this variable, not from an argument.
            startInfo.Environment["BRATERIA_TRAINING_DEVICE"]   = _options.Device;

            // Never mutate the host Python environment
            startInfo.Environment["PYTHONNOUSERSITE"]      = "1";
            // Under -I the interpreter ignores PYTHON* variables, so -I and -X utf8 carry these
            // settings for the script itself; the variables still reach any processes the script
            // starts.
            startInfo.Environment["PYTHONUTF8"]           = "1";

            // Only a Device equal to "CPU", ignoring case, hides the CUDA devices; any other value
            // leaves GPU visibility to the environment.
            if (_options.Device.Equals("CPU", StringComparison.OrdinalIgnoreCase))
                startInfo.Environment["CUDA_VISIBLE_DEVICES"] = "";

            // Arguments after the script path go to the script's own argument list, not to the
            // interpreter.
            startInfo.ArgumentList.Add("--mode");
            startInfo.ArgumentList.Add(request.Mode);

            startInfo.ArgumentList.Add("--request");
            // Full paths are needed because the child's working directory is the application base
            // directory, where a caller's relative path would resolve differently.
            startInfo.ArgumentList.Add(Path.GetFullPath(request.RequestFile));

            startInfo.ArgumentList.Add("--output");
            // The script writes into the staging folder, never into the published output folder.
            startInfo.ArgumentList.Add(Path.GetFullPath(staging));

            // These three flags keep the Hugging Face libraries in offline mode, so models and
            // datasets must already be on disk.
            startInfo.Environment["TRANSFORMERS_OFFLINE"]       = "1";
            startInfo.Environment["HF_DATASETS_OFFLINE"]        = "1";
            startInfo.Environment["HF_HUB_OFFLINE"]             = "1";      // Never try to download anything from the model hub.
            // Turns off the tokenizers library's own parallelism inside the child.
            startInfo.Environment["TOKENIZERS_PARALLELISM"]     = "false";

            using Process process = new() { StartInfo = startInfo };

            // Both lists are locked because the data-received handlers run on thread-pool threads,
            // concurrently with each other.
            List<String> stdout = [];
            List<String> stderr = [];

            // A null Data marks end of stream and is skipped; every real line is stored and also
            // forwarded to progress as it arrives.
            process.OutputDataReceived += (_, args) => { if (args.Data is not null) { lock (stdout) { stdout.Add(args.Data); } _progress?.Report(new ProgressMessage(args.Data)); } };
            process.ErrorDataReceived += (_, args) => { if (args.Data is not null) { lock (stderr) { stderr.Add(args.Data); } _progress?.Report(new ProgressMessage(args.Data)); } };

            // Start on this Process returns false only when no new process was started.
            if (!process.Start()) throw new InvalidOperationException("Failed to start the local BERT Python process.");

            // Async reading of both pipes must begin after Start; reading them as they fill keeps
            // the child from blocking on a full pipe buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using CancellationTokenSource timeoutCancellation = new(processTimeout);
            using CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeoutCancellation.Token
            );

            // Only the internal timer sets this; the exception filter below needs the timer to
            // have fired and the caller's token to be clear, so if both fire the caller's
            // cancellation wins and is rethrown.
            bool timedOut = false;
            try
            {
                await process.WaitForExitAsync(linkedCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeoutCancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                timedOut = true;
                // On timeout the child is killed but nothing is thrown; the method continues to
                // build a result with TimedOut true and Success false.
                await KillAndWaitAsync(process).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation kills the child and rethrows; the finally block still
                // releases the lock and deletes staging.
                await KillAndWaitAsync(process).ConfigureAwait(false);
                throw;
            }

            // -1 stands for a child that had still not exited after KillAndWaitAsync's 30-second
            // wait.
            int exitCode = process.HasExited ? process.ExitCode : -1;
            // A non-zero exit, a timeout or a missing result.json all leave the published folder
            // untouched, and the staging folder is deleted in finally.
            bool success = !timedOut && exitCode == 0 && File.Exists(Path.Combine(staging, "result.json"));
            if (success)
            {
                // Paths must be rewritten before publishing, since after the move the staging
                // paths inside result.json no longer exist.
                RewritePublishedResultPaths(staging, request.OutputFolder);
                // Written into staging so the hash arrives together with result.json; the resume
                // check needs both files.
                File.WriteAllText(Path.Combine(staging, ".request-sha256"), requestHash, new UTF8Encoding(false));
                // Uses the caller's token, not the process timeout, so a run that finished in time
                // is not lost to the timer during publishing.
                await PublishDirectoryWithRetryAsync(staging, request.OutputFolder, cancellationToken).ConfigureAwait(false);
            }

            // Python stdout/stderr are both collected into strings and we let the
            // caller decide what to do. 
            return new(
                Success: success,
                TimedOut: timedOut,
                ExitCode: exitCode,
                Elapsed: operationStopwatch.Elapsed,
                OutputFolder: request.OutputFolder,
                StandardOutput: string.Join(Environment.NewLine, stdout),
                StandardError: string.Join(Environment.NewLine, stderr)
            );
        }
        finally
        {
            // Releases whichever lock was taken, matching the choice made when it was acquired.
            if (semaphoreHeld)
            {
                if (windowsGpuSemaphore is not null)
                    windowsGpuSemaphore.Release();
                else
                    LinuxContainerGpuSemaphore.Release();
            }

            // After a successful publish the staging folder was moved away and this is skipped. A
            // cleanup failure is only reported, so it never replaces the result or an exception
            // already in flight.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (Exception ex) { _progress?.Report(new ProgressMessage($"Could not remove BERT staging folder '{staging}': {ex.Message}")); }
            }
        }
    }

    /// <summary>
    /// Makes up to 10 attempts. After failed attempts 0 to 8 it waits 100, 200, 400 … 25,600 ms,
    /// about 51.1 seconds in all, and it does not wait after the tenth failure. Only IO and access
    /// errors are retried; cancellation between attempts throws.
    /// </summary>
    internal static async Task PublishDirectoryWithRetryAsync(string stagingFolder, string publishedFolder, CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        // The old output is moved aside, not deleted, until the new one is in place.
        string previousFolder = publishedFolder + ".previous-" + Guid.NewGuid().ToString("N");
        for (int attempt = 0; attempt < 10; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (Directory.Exists(publishedFolder))
                    Directory.Move(publishedFolder, previousFolder);
                Directory.Move(stagingFolder, publishedFolder);
                // A failure to delete the old output is ignored; the new output is already in
                // place and the old one stays under its aside name.
                if (Directory.Exists(previousFolder))
                    try { Directory.Delete(previousFolder, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                // If the old output was moved aside but the new one did not land, it is moved back
                // so a failed attempt leaves the previous output published.
                if (Directory.Exists(previousFolder) && !Directory.Exists(publishedFolder))
                    Directory.Move(previousFolder, publishedFolder);
                if (attempt == 9) break;
                await Task.Delay(TimeSpan.FromMilliseconds(100 * Math.Pow(2, attempt)), cancellationToken).ConfigureAwait(false);
            }
        }
        // The last IO or access error is kept as the inner exception.
        throw new IOException($"Could not atomically publish BERT output '{publishedFolder}' after 10 attempts.", lastError);
    }

    /// <summary>
    /// Train-mode resume for a source model folder holding onnx/model.onnx but no weight files. The
    /// request hash still reads those files, so this path instead compares the stored manifest
    /// field by field with the request and with counts recomputed from the documents. Any mismatch
    /// or read error returns false, and the script runs again.
    /// </summary>
    internal static bool CanResumeCompletedTrainingWithPrunedSource(BertOptimizationProcessRequest request)
    {
        if (!request.Mode.Equals("train", StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            using JsonDocument requestDocument = JsonDocument.Parse(File.ReadAllText(request.RequestFile));
            JsonElement requestRoot = requestDocument.RootElement;

            if (!requestRoot.TryGetProperty("sourceModelPath", out JsonElement sourceElement)
                || sourceElement.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(sourceElement.GetString()))
                return false;

            string sourceFolder = sourceElement.GetString()!;
            // A source that still has weight files returns false here, so the request-hash
            // comparison alone decides.
            if (!Directory.Exists(sourceFolder) || !File.Exists(Path.Combine(sourceFolder, "onnx", "model.onnx")) || HasTrainableWeights(sourceFolder))
                return false;

            // The manifest and the trained ONNX model are both expected under the output folder's
            // model subfolder.
            string manifestFile = Path.Combine(request.OutputFolder, "model", "benchmark-manifest.json");
            if (!File.Exists(manifestFile) || !File.Exists(Path.Combine(request.OutputFolder, "model", "onnx", "model.onnx")))
                return false;

            using JsonDocument manifestDocument = JsonDocument.Parse(File.ReadAllText(manifestFile));
            JsonElement manifest = manifestDocument.RootElement;
            // Checks in order: datasetHash ignoring case, algorithmVersion exactly, recipe as
            // equal JSON, both label arrays in the same order, the same source path, and an
            // existing documents file.
            if (!TryEqualString(requestRoot, manifest, "datasetHash", StringComparison.OrdinalIgnoreCase)
                || !TryEqualString(manifest, "algorithmVersion", CurrentAlgorithmVersion, StringComparison.Ordinal)
                || !TryDeepEqual(requestRoot, manifest, "recipe")
                || !TryEqualStringArray(requestRoot, manifest, "catalogLabels")
                || !TryEqualStringArray(requestRoot, manifest, "activeLabels")
                || !manifest.TryGetProperty("sourceModelPath", out JsonElement manifestSource)
                || manifestSource.ValueKind != JsonValueKind.String
                || !ClassBuilderModelLayout.PathsEqual(manifestSource.GetString(), sourceFolder)
                || !requestRoot.TryGetProperty("documentsPath", out JsonElement documentsElement)
                || documentsElement.ValueKind != JsonValueKind.String
                || !File.Exists(documentsElement.GetString()))
                return false;

            // Recomputes the split the script would make, so a documents file whose training,
            // calibration or validation counts changed is not resumed.
            var split = CountEffectiveTrainingDocuments(requestRoot, documentsElement.GetString()!);
            if (!manifest.TryGetProperty("trainingDocuments", out JsonElement trainingDocuments) || !trainingDocuments.TryGetInt32(out int trainingDocumentsValue)
                || trainingDocumentsValue != split.TrainingCount || !TryEqualInt(manifest, "calibrationDocuments", split.CalibrationCount) || !TryEqualInt(manifest, "validationDocuments", split.ValidationCount)
                || !manifest.TryGetProperty("trainingDocumentsByLabel", out JsonElement byLabel) || byLabel.ValueKind != JsonValueKind.Object)
                return false;
            // Each expected label must be in the manifest with the same count.
            foreach (var expected in split.TrainingByLabel)
            {
                if (!byLabel.TryGetProperty(expected.Key, out JsonElement actual) || !actual.TryGetInt32(out int actualValue) || actualValue != expected.Value)
                    return false;
            }
            // Rejects manifest labels the recomputed split does not contain; with this and the
            // loop above, both maps must hold the same keys and counts.
            return byLabel.EnumerateObject().All(property => split.TrainingByLabel.TryGetValue(property.Name, out int expected) && property.Value.TryGetInt32(out int actual) && expected == actual);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Predict-mode resume for a model folder with onnx/model.onnx and no weight files. It needs a
    /// matching algorithmVersion, a successful predict result.json, and a predictions.jsonl whose
    /// id-to-expectedLabel map equals the documents file's id-to-label map.
    /// </summary>
    internal static bool CanResumeCompletedPredictionWithPrunedModel(BertOptimizationProcessRequest request)
    {
        if (!request.Mode.Equals("predict", StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            using JsonDocument requestDocument = JsonDocument.Parse(File.ReadAllText(request.RequestFile));
            JsonElement requestRoot = requestDocument.RootElement;
            if (!requestRoot.TryGetProperty("modelPath", out JsonElement modelElement)
                || modelElement.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(modelElement.GetString()))
                return false;

            string modelFolder = modelElement.GetString()!;
            if (!Directory.Exists(modelFolder) || !File.Exists(Path.Combine(modelFolder, "onnx", "model.onnx")) || HasTrainableWeights(modelFolder))
                return false;

            string manifestFile = Path.Combine(modelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifestFile))
                return false;

            using JsonDocument manifestDocument = JsonDocument.Parse(File.ReadAllText(manifestFile));
            if (!TryEqualString(manifestDocument.RootElement, "algorithmVersion", CurrentAlgorithmVersion, StringComparison.Ordinal)
                || !requestRoot.TryGetProperty("documentsPath", out JsonElement documentsElement)
                || documentsElement.ValueKind != JsonValueKind.String
                || !File.Exists(documentsElement.GetString()))
                return false;

            var expectedOutputs = ReadPredictionDocumentLabels(documentsElement.GetString()!);
            // A documents file with no entries never resumes.
            if (expectedOutputs.Count == 0)
                return false;

            string resultFile = Path.Combine(request.OutputFolder, "result.json");
            string predictionFile = Path.Combine(request.OutputFolder, "predictions.jsonl");
            if (!File.Exists(resultFile) || !File.Exists(predictionFile))
                return false;

            using var resultDocument = JsonDocument.Parse(File.ReadAllText(resultFile));
            var resultRoot = resultDocument.RootElement;
            if (!resultRoot.TryGetProperty("success", out JsonElement successElement)
                || successElement.ValueKind != JsonValueKind.True
                || !TryEqualString(resultRoot, "mode", "predict", StringComparison.OrdinalIgnoreCase)
                || !TryEqualInt(resultRoot, "predictionCount", expectedOutputs.Count))
                return false;

            // requiredTopN comes from the request's topN when it is an integer, otherwise 0, which
            // skips the check. A stored prediction with a shorter topN array throws, and that is
            // caught below as false.
            var actualOutputs = ReadPredictionDocumentLabels(predictionFile, "expectedLabel",
                                        requiredTopN: requestRoot.TryGetProperty("topN", out var topNElement) && topNElement.TryGetInt32(out int topN) ? topN : 0);
            // Equal counts plus every expected pair found with an equal label means the two maps
            // are identical.
            return expectedOutputs.Count == actualOutputs.Count && expectedOutputs.All(item => actualOutputs.TryGetValue(item.Key, out string? actual) && string.Equals(item.Value, actual, StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks only at the folder's top level; for example model.safetensors,
    /// model-00001-of-00002.safetensors and pytorch_model.bin all count.
    /// </summary>
    private static bool HasTrainableWeights(string modelFolder)
        => Directory.EnumerateFiles(modelFolder, "model*.safetensors", SearchOption.TopDirectoryOnly).Any()
        || Directory.EnumerateFiles(modelFolder, "pytorch_model*.bin", SearchOption.TopDirectoryOnly).Any();

    /// <summary>
    /// Each non-blank line must be a JSON object with a string id and a string label property. A
    /// missing property throws KeyNotFoundException, and a duplicate id or blank value throws
    /// JsonException; callers catch both as false.
    /// </summary>
    private static Dictionary<string, string> ReadPredictionDocumentLabels(string path,
                                                                           string labelPropertyName = "label",
                                                                           int requiredTopN = 0)
    {
        var predictions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;
            string? id = root.GetProperty("id").GetString();
            string? label = root.GetProperty(labelPropertyName).GetString();
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label) || !predictions.TryAdd(id, label))
                throw new JsonException("BERT prediction documents require unique ids and labels.");
            if (requiredTopN > 0)
            {
                if (!root.TryGetProperty("topN", out var topNElement) || topNElement.ValueKind != JsonValueKind.Array
                    || topNElement.GetArrayLength() < requiredTopN)
                    throw new JsonException("Stored BERT prediction Top-N is incomplete.");
            }
        }
        return predictions;
    }

    /// <summary>
    /// Both sides must have the property as a JSON string; a missing or non-string value on either
    /// side is false.
    /// </summary>
    private static bool TryEqualString(JsonElement left, JsonElement right, string propertyName, StringComparison comparison)
        => left.TryGetProperty(propertyName, out JsonElement a) && right.TryGetProperty(propertyName, out JsonElement b)
        && a.ValueKind == JsonValueKind.String && b.ValueKind == JsonValueKind.String
        && string.Equals(a.GetString(), b.GetString(), comparison);

    /// <summary>
    /// Same check against a fixed expected string instead of a second element.
    /// </summary>
    private static bool TryEqualString(JsonElement value, string propertyName, string expected, StringComparison comparison)
        => value.TryGetProperty(propertyName, out JsonElement element) && element.ValueKind == JsonValueKind.String
        && string.Equals(element.GetString(), expected, comparison);

    /// <summary>
    /// Missing on either side is false; otherwise both values are reparsed as JsonNode and compared
    /// as whole JSON trees.
    /// </summary>
    private static bool TryDeepEqual(JsonElement left, JsonElement right, string propertyName)
        => left.TryGetProperty(propertyName, out JsonElement a) && right.TryGetProperty(propertyName, out JsonElement b)
        && System.Text.Json.Nodes.JsonNode.DeepEquals(System.Text.Json.Nodes.JsonNode.Parse(a.GetRawText()), System.Text.Json.Nodes.JsonNode.Parse(b.GetRawText()));

    /// <summary>
    /// Order-sensitive and case-sensitive: ["a","b"] and ["b","a"] are different. A non-string,
    /// non-null item throws InvalidOperationException from GetString.
    /// </summary>
    private static bool TryEqualStringArray(JsonElement left, JsonElement right, string propertyName)
    {
        if (!left.TryGetProperty(propertyName, out JsonElement a) || !right.TryGetProperty(propertyName, out JsonElement b)
            || a.ValueKind != JsonValueKind.Array || b.ValueKind != JsonValueKind.Array)
            return false;
        string?[] actual = a.EnumerateArray().Select(item => item.GetString()).ToArray();
        string?[] expected = b.EnumerateArray().Select(item => item.GetString()).ToArray();
        return actual.SequenceEqual(expected, StringComparer.Ordinal);
    }

    /// <summary>
    /// Mirrors the Python script's deterministic split so the counts can be compared with a stored manifest.
    /// </summary>
    private static TrainingSplitCounts CountEffectiveTrainingDocuments(JsonElement requestRoot, string documentsPath)
    {
        // Document ids of "train" documents, grouped by label.
        var byLabel = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        int explicitCalibration = 0;
        foreach (string line in File.ReadLines(documentsPath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            using JsonDocument document = JsonDocument.Parse(line);
            string? label = document.RootElement.GetProperty("label").GetString();
            // Every document needs a label, even one that is skipped below for its split.
            if (string.IsNullOrWhiteSpace(label)) throw new JsonException("A BERT training document has no label.");
            string? split = document.RootElement.TryGetProperty("split", out JsonElement splitElement) ? splitElement.GetString() : null;
            // Only "calibration" and "train" are recognised, case-sensitive; a missing or other
            // split is ignored.
            if (string.Equals(split, "calibration", StringComparison.Ordinal)) { explicitCalibration++; continue; }
            if (!string.Equals(split, "train", StringComparison.Ordinal)) continue;
            string? id = document.RootElement.GetProperty("id").GetString();
            if (string.IsNullOrWhiteSpace(id)) throw new JsonException("A BERT training document has no id.");
            if (!byLabel.TryGetValue(label, out var ids)) byLabel[label] = ids = [];
            ids.Add(id);
        }

        // Holdout validation is carved from training only when
        // recipe.separateValidationAndCalibration is JSON true.
        bool separate = requestRoot.TryGetProperty("recipe", out JsonElement recipe)
                     && recipe.TryGetProperty("separateValidationAndCalibration", out JsonElement separateElement)
                     && separateElement.ValueKind == JsonValueKind.True;
        int implicitValidation = 0;
        var trainingByLabel = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var group in byLabel.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            int count = group.Value.Count;
            int validation = 0;
            // Takes about 20% per label, at least 1, and always leaves 1 for training. For
            // example, 7 gives 1.4, rounded to 1, so 6 train; 13 gives 2.6, rounded to 3, so 10
            // train; 2 gives at least 1, so 1 train; 1 gives 0.
            if (separate && count >= 2)
                validation = Math.Min(count - 1, Math.Max(1, (int)Math.Round(count * 0.2, MidpointRounding.ToEven)));
            implicitValidation += validation;
            trainingByLabel[group.Key] = count - validation;
        }
        // Catalog labels with no training documents are listed with 0, so the manifest must also
        // list them with 0.
        if (requestRoot.TryGetProperty("catalogLabels", out JsonElement catalogElement) && catalogElement.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement label in catalogElement.EnumerateArray())
                if (label.ValueKind == JsonValueKind.String && !trainingByLabel.ContainsKey(label.GetString()!))
                    trainingByLabel[label.GetString()!] = 0;
        }
        // Validation is explicit calibration plus implicit holdout. For example, 3 calibration
        // documents and labels with 7 and 2 train documents under the separate recipe give 7
        // training, 3 calibration and 5 validation.
        return new(trainingByLabel.Values.Sum(), explicitCalibration, explicitCalibration + implicitValidation, trainingByLabel);
    }

    private sealed record TrainingSplitCounts(int TrainingCount, int CalibrationCount, int ValidationCount, Dictionary<string, int> TrainingByLabel);

    /// <summary>
    /// A missing property or a value that is not a 32-bit integer is false.
    /// </summary>
    private static bool TryEqualInt(JsonElement value, string propertyName, int expected)
        => value.TryGetProperty(propertyName, out JsonElement element) && element.TryGetInt32(out int actual) && actual == expected;

    /// <summary>
    /// Appends data in a fixed order: request, script, documents, then each model folder in key
    /// order. Moving the same content to a different key or file therefore changes the hash.
    /// </summary>
    private static string ComputeRequestHash(string requestFile, string scriptFile)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendFile(hash, requestFile);
        AppendFile(hash, scriptFile);

        using JsonDocument request = JsonDocument.Parse(File.ReadAllText(requestFile));
        if (request.RootElement.TryGetProperty("documentsPath", out JsonElement docsElement) && docsElement.ValueKind == JsonValueKind.String)
        {
            string? docs = docsElement.GetString();
            if (!string.IsNullOrWhiteSpace(docs) && File.Exists(docs))
                AppendFile(hash, docs);
        }

        // Base-model file contents are chained into the hash:
        // a changed pretrained model must produce a new request hash.
        foreach (string modelKey in new[] { "baseModelPath", "sourceModelPath", "modelPath" })
        {
            if (request.RootElement.TryGetProperty(modelKey, out JsonElement modelElement)
                && modelElement.ValueKind == JsonValueKind.String
                && Directory.Exists(modelElement.GetString()))
            {
                AppendModelIdentity(hash, modelElement.GetString()!);
            }
        }

        // Lowercase hex of the 32-byte SHA-256, 64 characters; the comparison in RunAsync ignores
        // case anyway.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void AppendModelIdentity(IncrementalHash hash, string modelFolder)
    {
        // Missing files in this fixed list are skipped, so a folder with only the ONNX model still
        // hashes.
        foreach (string name in new[] { "config.json", "benchmark-manifest.json", "tokenizer.json", Path.Combine("onnx", "model.onnx") })
        {
            string path = Path.Combine(modelFolder, name);
            if (File.Exists(path)) AppendFile(hash, path);
        }
        // Sorted ordinally so the order the file system lists files in cannot change the hash.
        foreach (string weights in Directory.EnumerateFiles(modelFolder, "model*.safetensors").Concat(Directory.EnumerateFiles(modelFolder, "pytorch_model*.bin")).Order(StringComparer.Ordinal))
            AppendFile(hash, weights);
    }

    private static void AppendFile(IncrementalHash hash, string path)
    {
        // The file name goes in before the contents, so renaming a file changes the hash even if
        // its bytes do not.
        hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(path)));

        using FileStream stream = File.OpenRead(path);
        // Reads in 128 KiB chunks on the stack, so large model files stream through without heap
        // buffers.
        Span<byte> buffer = stackalloc byte[128 * 1024];
        int read;
        while ((read = stream.Read(buffer)) > 0)
            hash.AppendData(buffer[..read]);
    }

    /// <summary>
    /// Replaces the staging-folder prefix with the published folder in every string value of
    /// result.json, wherever the prefix replacement reports a match. Nested objects and arrays are
    /// walked recursively. A missing result.json is left alone.
    /// </summary>
    internal static void RewritePublishedResultPaths(string stagingFolder, string publishedFolder)
    {
        string resultFile = Path.Combine(stagingFolder, "result.json");
        if (!File.Exists(resultFile)) return;
        // A file whose JSON is the literal null parses to null and is rejected.
        var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(resultFile))
                   ?? throw new InvalidDataException($"BERT result is empty: '{resultFile}'.");

        static void Rewrite(System.Text.Json.Nodes.JsonNode? node, string from, string to)
        {
            switch (node)
            {
                case System.Text.Json.Nodes.JsonObject obj:
                    // Snapshots the properties because assigning obj[pair.Key] while enumerating
                    // the object itself would modify the collection being enumerated.
                    foreach (var pair in obj.ToArray())
                    {
                        string? updated = null;
                        if (pair.Value is System.Text.Json.Nodes.JsonValue jsonValue
                            && jsonValue.TryGetValue<string>(out string? value)
                            && ClassBuilderModelLayout.TryReplacePathPrefix(value, from, to, ref updated))
                        {
                            // A replaced string is not walked further; other values, including
                            // nested containers, are recursed into.
                            obj[pair.Key] = updated;
                        }
                        else Rewrite(pair.Value, from, to);
                    }
                    break;
                case System.Text.Json.Nodes.JsonArray array:
                    for (int i = 0; i < array.Count; i++)
                    {
                        string? updated = null;
                        if (array[i] is System.Text.Json.Nodes.JsonValue jsonValue
                            && jsonValue.TryGetValue<string>(out string? value)
                            && ClassBuilderModelLayout.TryReplacePathPrefix(value, from, to, ref updated))
                        {
                            // Array items follow the same rule as object properties, replaced in
                            // place by index.
                            array[i] = updated;
                        }
                        else Rewrite(array[i], from, to);
                    }
                    break;
            }
        }
        Rewrite(root, stagingFolder, publishedFolder);
        // Written back indented as UTF-8 without a byte-order mark.
        File.WriteAllText(resultFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    /// <summary>
    /// Each WaitOne call blocks the calling thread for up to 250 ms, and cancellation is checked
    /// between calls, so a cancel is seen within about a quarter second. A zero or negative timeout
    /// returns false without trying.
    /// </summary>
    private static async Task<bool> WaitForSemaphoreAsync(Semaphore semaphore, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        // Poll the machine-wide semaphore so that only one run uses the GPU at a time.
        while (stopwatch.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (semaphore.WaitOne(TimeSpan.FromMilliseconds(250)))
                return true;

            // Yields between blocking waits so the awaiting caller's continuation is scheduled
            // again instead of looping on one stack.
            await Task.Yield();
        }
        return false;
    }

    /// <summary>
    /// Exceptions from Kill, such as the process exiting between the check and the call, and from
    /// the bounded wait are swallowed. The return value reports whether the process had exited by
    /// the time the wait ended.
    /// </summary>
    internal static async Task<bool> KillAndWaitAsync(Process process, TimeSpan? maximumWait = null)
    {
        // Kill the whole process tree so that child processes do not outlive the run.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        try
        {
            // Waits at most 30 seconds by default before giving up on the exit.
            using var waitLimit = new CancellationTokenSource(maximumWait ?? TimeSpan.FromSeconds(30));
            await process.WaitForExitAsync(waitLimit.Token).ConfigureAwait(false);
        }
        catch { }
        return process.HasExited;
    }
}
