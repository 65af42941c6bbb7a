/*
 * Runs one optimized BERT training event over labelled .txt files. Documents are read and merged
 * by the SHA-256 of their text, then checked for readiness against the catalog labels and the set
 * of already applied document IDs. Each document gets a permanent train or calibration split that
 * is persisted across runs, and the recipe's update strategy then filters the documents. Rows and
 * a request are written under an event folder named from a hash of recipe, dataset, source model
 * and labels, so unchanged inputs reuse an existing candidate.json instead of retraining. An
 * external process trains; its model is validated, published with the next state and optionally
 * activated.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CECommon;
using CECommon.Structures;
using CEClassifierModel.Bert;

namespace VeldaRo;

/// <summary>Deterministically trains, publishes and activates the optimized classifier.</summary>
public sealed partial class BertOptimizedTrainingCoordinator
{
    /// <summary>
    /// File under the model root that holds the applied document IDs. A missing file is read as the
    /// empty state, so every document in the pending folder counts as new.
    /// </summary>
    private const string StateFileName = "optimized-training-state.json";
    /// <summary>
    /// File under the model root mapping each document hash to its permanent label and split.
    /// ProcessModelAsync rewrites it on every run, before any training decision is made.
    /// </summary>
    private const string SplitAssignmentsFileName = "optimized-split-assignments.json";
    private readonly ClassBuilderBertOptions _options;
    private readonly IProgress<ProgressMessage>? _progress;
    private readonly IBertOptimizationProcessRunner _processRunner;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Enums are written
    /// as strings. The same options serialize the state, split, request and candidate files and the
    /// event-hash input, so changing them changes event folder names.
    /// </summary>
    private readonly JsonSerializerOptions _json;
    /// <summary>
    /// Builds the default process runner from the same options and progress sink that the
    /// coordinator uses.
    /// </summary>
    public BertOptimizedTrainingCoordinator(
        ClassBuilderBertOptions options,
        IProgress<ProgressMessage>? progress = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _progress = progress;
        _processRunner = new BertOptimizationProcessRunner(_options, _progress);
        _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
        _json.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
    }

    /// <summary>
    /// Accepts any IBertOptimizationProcessRunner in place of the default one. Options and runner
    /// must be non-null; progress may be null.
    /// </summary>
    internal BertOptimizedTrainingCoordinator(
        ClassBuilderBertOptions options,
        IBertOptimizationProcessRunner processRunner,
        IProgress<ProgressMessage>? progress = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _progress = progress;
        _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
        _json.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
    }

    /// <summary>Evaluates exactly the same optimized recipe freshness and maturity rules used by training.</summary>
    public BertReadinessDecision EvaluateReadiness(ModelSettings settings)
    {
        // A missing or invalid recipe throws instead of producing a not-ready decision.
        BertTrainingRecipe recipe = RequireRecipe(settings);
        if (settings.CatalogLabels.Count < 2)
        {
            return new(
                false,
                "Import training documents with a golden set containing at least two document labels first.",
                2,
                Array.Empty<string>(),
                Array.Empty<string>(),
                0);
        }
        // Throws unless the base model folder has config.json, tokenizer.json and either weights
        // file.
        ValidateTransformersModel(recipe.BaseModelPath, "base model");
        // An existing active model must pass the same checks a new candidate does, including ONNX
        // parity when the recipe converts to ONNX.
        if (File.Exists(Path.Combine(settings.ActiveModelFolder, "benchmark-manifest.json")))
            ValidateCandidate(settings.ActiveModelFolder, recipe.ConvertToOnnx);
        IReadOnlyList<OptimizedSourceDocument> documents = ReadDocuments(settings);
        OptimizedTrainingState state = ReadState(settings);
        IReadOnlyList<string> activeLabels =
            ReadActiveLabels(settings.ActiveModelFolder);
        // Counts documents per catalog label. Keys keep the catalog's spelling and are compared
        // ordinally, while document labels match case-insensitively.
        var catalog = settings.CatalogLabels.ToDictionary(
            label => label,
            label => documents.Count(document => LabelsEqual(document.Label, label)),
            StringComparer.Ordinal);
        // A document is pending when at least one of its files lies under the training data folder
        // and its hash is not yet applied. An applied document still sitting in that folder counts
        // only in the catalog totals.
        var pending = settings.CatalogLabels.ToDictionary(
            label => label,
            label => documents.Count(document =>
                LabelsEqual(document.Label, label) &&
                document.PendingPaths.Count > 0 &&
                !state.AppliedDocumentIds.Contains(document.Id)),
            StringComparer.Ordinal);
        return new BertReadinessEvaluator().Evaluate(
            recipe,
            new BertTrainingInventory(
                settings.CatalogLabels,
                catalog,
                pending,
                activeLabels,
                File.Exists(Path.Combine(
                    settings.ActiveModelFolder,
                    "benchmark-manifest.json"))));
    }

    /// <summary>Runs one complete train/parity/benchmark process and publishes a staged candidate.</summary>
    public async Task<BertOptimizedTrainingResult> ProcessModelAsync(ModelSettings settings, CancellationToken cancellationToken)
    {
        // Uses the same recipe check and label minimum as EvaluateReadiness, but it does not
        // validate the base or active model folders at this point.
        BertTrainingRecipe recipe = RequireRecipe(settings);
        if (settings.CatalogLabels.Count < 2)
        {
            return new(
                false,
                false,
                "Import training documents with a golden set containing at least two document labels first.",
                null,
                null);
        }
        IReadOnlyList<OptimizedSourceDocument> documents = ReadDocuments(settings);
        // Confidence feedback only travels into request.json for the training process.
        IReadOnlyList<OptimizedConfidenceFeedback> feedback = ReadConfidenceFeedback(settings);
        OptimizedTrainingState state = ReadState(settings);
        IReadOnlyList<string> activeLabels = ReadActiveLabels(settings.ActiveModelFolder);
        // Catalog and pending counts are built exactly as in EvaluateReadiness, so both methods
        // reach the same readiness decision.
        var catalog = settings.CatalogLabels.ToDictionary(
            label => label,
            label => documents.Count(document => LabelsEqual(document.Label, label)),
            StringComparer.Ordinal);
        var pending = settings.CatalogLabels.ToDictionary(
            label => label,
            label => documents.Count(document =>
                LabelsEqual(document.Label, label) &&
                document.PendingPaths.Count > 0 &&
                !state.AppliedDocumentIds.Contains(document.Id)),
            StringComparer.Ordinal);
        bool hasActiveModel = File.Exists(Path.Combine(
            settings.ActiveModelFolder,
            "benchmark-manifest.json"));
        var readiness = new BertReadinessEvaluator().Evaluate(
            recipe,
            new BertTrainingInventory(
                settings.CatalogLabels,
                catalog,
                pending,
                activeLabels,
                hasActiveModel));
        if (!readiness.IsReady)
        {
            return new(false, false, readiness.Reason, null, null);
        }
        // These IDs are the documents this event will mark as applied if it publishes a candidate.
        var pendingIds = documents
            .Where(document =>
                document.PendingPaths.Count > 0 &&
                !state.AppliedDocumentIds.Contains(document.Id))
            .Select(document => document.Id)
            .ToHashSet(StringComparer.Ordinal);
        // AssignPermanentSplits adds entries for new documents into this dictionary in place. The
        // file is written back before selection, so new splits stay fixed even when training is
        // later skipped or fails.
        OptimizedSplitAssignments persisted = ReadSplitAssignments(settings);
        IReadOnlyList<OptimizedDocumentRow> allDocumentRows =
            AssignPermanentSplits(documents, persisted.Documents);
        WriteSplitAssignments(settings, persisted);
        // Balanced replay narrows the set. Every other strategy keeps all documents.
        IReadOnlyList<OptimizedSourceDocument> selected =
            SelectTrainingDocuments(recipe, documents, pendingIds);
        var selectedIds = selected.Select(document => document.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Adds the lowest-ID train row and calibration row of each mature label, because replay
        // selection may have left out one of the splits.
        EnsureRequiredSplits(selectedIds, allDocumentRows, readiness.MatureLabels);
        OptimizedDocumentRow[] rows = allDocumentRows
            .Where(row => selectedIds.Contains(row.Id))
            .ToArray();
        // Throws if the selection still lacks either split, overall or for any mature label.
        ValidateRows(rows, readiness.MatureLabels);
        string datasetHash = ComputeDatasetHash(rows);
        // Null means a cold start from the base model. That happens for cumulative rebuilds or
        // when no active model exists; otherwise training continues from the active folder.
        string? sourceModel = recipe.UpdateStrategy == BertUpdateStrategy.RebuildCumulative || !hasActiveModel
            ? null
            : settings.ActiveModelFolder;
        // Identical recipe, rows, source model and labels give the same hash, and so the same
        // event folder.
        string trainingEventHash = ComputeTrainingEventHash(
            recipe,
            datasetHash,
            sourceModel,
            settings.CatalogLabels,
            readiness.MatureLabels);
        // The folder name uses the first 24 hex characters of the 64-character SHA-256 hex string.
        string eventRoot = Path.Combine(
            settings.ModelRootFolder,
            "optimized-events",
            "event-" + trainingEventHash[..24]);
        string candidateFile = Path.Combine(eventRoot, "candidate.json");
        // An existing candidate.json means this exact event already published. With automatic
        // activation and a pending flag still set, the earlier run published but did not clear the
        // flag, so activation is completed here.
        if (File.Exists(candidateFile))
        {
            using JsonDocument existing = JsonDocument.Parse(File.ReadAllText(candidateFile));
            string name = existing.RootElement.GetProperty("version").GetString()!;
            if (settings.AutomaticActivation &&
                existing.RootElement.TryGetProperty("activationPending", out JsonElement pendingElement) &&
                pendingElement.GetBoolean())
            {
                BuilderWorkspace.ActivateLocked(Path.GetDirectoryName(settings.ModelRootFolder)!, name);
                WriteJsonAtomic(candidateFile, new { version = name, activationPending = false });
                return new(
                    true,
                    true,
                    "Previously trained candidate activated.",
                    Path.Combine(settings.ModelRootFolder, name),
                    null);
            }
            return new(false, false, "This dataset and recipe already produced a candidate; activate it or import new data.", null, null);
        }
        // candidate.json is the only completion marker, so a rerun of an unfinished event rewrites
        // documents.jsonl and request.json.
        Directory.CreateDirectory(eventRoot);
        string documentsPath = Path.Combine(eventRoot, "documents.jsonl");
        string requestPath = Path.Combine(eventRoot, "request.json");
        WriteDocuments(documentsPath, rows);
        // The base model path is made absolute. The token cache is shared by all events under the
        // model root.
        WriteJson(requestPath, new
        {
            recipe,
            datasetHash,
            baseModelPath = Path.GetFullPath(recipe.BaseModelPath),
            sourceModelPath = sourceModel,
            catalogLabels = settings.CatalogLabels,
            activeLabels = readiness.MatureLabels,
            documentsPath,
            tokenCacheFolder = Path.Combine(settings.ModelRootFolder, ".token-cache"),
            confidenceFeedback = feedback
        });
        _progress?.Report(new(
            $"Optimized BERT training started: {recipe.Name}; {rows.Length} documents; {readiness.Reason}"));
        string operationFolder = Path.Combine(eventRoot, "operation");
        // The "train" operation runs with a timeout of MaximumTrainEventSeconds. The cancellation
        // token is passed to the runner.
        BertOptimizationProcessResult result = await _processRunner.RunAsync(
            new BertOptimizationProcessRequest(
                "train",
                requestPath,
                operationFolder,
                TimeSpan.FromSeconds(settings.MaximumTrainEventSeconds)),
            cancellationToken).ConfigureAwait(false);
        // A timeout reports the elapsed seconds; any other failure reports the exit code and the
        // last line of output. Nothing is published or marked applied.
        if (!result.Success)
        {
            string message = result.TimedOut
                ? $"Optimized BERT training timed out after {result.Elapsed.TotalSeconds:F1}s."
                : $"Optimized BERT training failed with exit code {result.ExitCode}: {LastError(result)}";
            _progress?.Report(new(message, 0, ProgressTypes.Error));
            return new(true, false, message, null, result);
        }
        // The trained model is expected in operation/model.
        string candidate = Path.Combine(operationFolder, "model");
        // Throws if the candidate lacks its files or parity metrics; the exception leaves the
        // state and candidate.json unwritten.
        ValidateCandidate(candidate, recipe.ConvertToOnnx);
        // Applied IDs only grow: earlier IDs are kept and this event's pending IDs are added.
        var applied = new HashSet<string>(state.AppliedDocumentIds, StringComparer.Ordinal);
        applied.UnionWith(pendingIds);
        string manifestPath = Path.Combine(candidate, "benchmark-manifest.json");
        // Schema version 1. The manifest hash ties this state to the exact candidate being
        // published.
        var nextState = new OptimizedTrainingState(
            1,
            recipe.Name,
            datasetHash,
            HashFile(manifestPath),
            DateTime.UtcNow,
            applied);
        // Returns the published folder path; its file name is the version recorded in
        // candidate.json.
        string published = BuilderWorkspace.PublishCandidate(
            settings,
            candidate,
            nextState,
            trainingEventHash);
        // The pending flag is written before activation. If activation is interrupted, the next
        // run takes the branch above and finishes it.
        WriteJsonAtomic(candidateFile, new
        {
            version = Path.GetFileName(published),
            activationPending = settings.AutomaticActivation
        });
        if (settings.AutomaticActivation)
        {
            // The workspace folder passed here is the parent of the model root.
            BuilderWorkspace.ActivateLocked(Path.GetDirectoryName(settings.ModelRootFolder)!, Path.GetFileName(published));
            WriteJsonAtomic(candidateFile, new
            {
                version = Path.GetFileName(published),
                activationPending = false
            });
        }
        _progress?.Report(new(
            $"BERT candidate published to '{published}'. Activation: {(settings.AutomaticActivation ? "automatic" : "manual")}."));
        return new(true, true, readiness.Reason, published, result);
    }
    /// <summary>
    /// Gives each document a permanent train or calibration split and returns rows sorted by ID.
    /// Stored assignments are checked and kept. A new document takes the split of an assigned
    /// near-duplicate (fingerprints differing in at most one bit) or of its declared group.
    /// Otherwise, within a label, the first new split is train, the next is calibration, and
    /// afterwards calibration goes to each document whose running label count is a multiple of 5.
    /// Seven new documents in an empty label give T, C, T, T, T, C, T.
    /// </summary>
    internal static IReadOnlyList<OptimizedDocumentRow> AssignPermanentSplits(
        IReadOnlyList<OptimizedSourceDocument> documents,
        IDictionary<string, OptimizedSplitAssignment>? assignments = null)
    {
        // With no dictionary passed, a fresh one is used. A passed dictionary is extended in
        // place, so the caller sees every new assignment.
        assignments ??= new Dictionary<string, OptimizedSplitAssignment>(StringComparer.Ordinal);
        var rows = new List<OptimizedDocumentRow>(documents.Count);

        // Maps each declared group ID to the IDs of its member documents.
        var declaredGroups = documents.Where(d => !string.IsNullOrWhiteSpace(d.GroupId))
            .GroupBy(d => d.GroupId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(d => d.Id).ToArray(), StringComparer.Ordinal);

        // Collects the splits already stored for the document's group members. Throws if there are
        // two, and returns null for no group or no stored split.
        string? DeclaredGroupSplit(OptimizedSourceDocument document)
        {
            if (string.IsNullOrWhiteSpace(document.GroupId))
                return null;
            string[] splits = declaredGroups[document.GroupId]
                .Where(assignments.ContainsKey)
                .Select(id => assignments[id].Split)
                .Distinct()
                .ToArray();
            if (splits.Length > 1)
                throw new InvalidDataException(
                    "A declared BERT dossier/group already spans permanent training/calibration splits. Use a new model root with consistent groups.");
            return splits.FirstOrDefault();
        }

        // Checks every group before any new assignment is added, so conflicting stored groups
        // throw before the dictionary is changed.
        foreach (var document in documents)
            DeclaredGroupSplit(document);

        // Labels group case-insensitively. Ordinal ID order makes assignment independent of file
        // enumeration order.
        foreach (var label in documents.GroupBy(
            document => document.Label,
            StringComparer.OrdinalIgnoreCase))
        {
            OptimizedSourceDocument[] labelDocuments = label
                .OrderBy(document => document.Id, StringComparer.Ordinal)
                .ToArray();
            var fingerprints = labelDocuments.ToDictionary(
                document => document.Id,
                document => BertTextFingerprint.ComputeSimHash(document.Text),
                StringComparer.Ordinal);

            var previous = new List<OptimizedSplitAssignment>();
            // Stored assignments must keep their label and name a valid split before they count
            // toward the flags.
            foreach (OptimizedSourceDocument document in labelDocuments)
            {
                if (assignments.TryGetValue(document.Id, out OptimizedSplitAssignment? assignment))
                {
                    ValidateSplitAssignment(document, assignment);
                    previous.Add(assignment);
                }
            }

            bool labelTrainAlreadyAssigned = previous.Any(value => value.Split == "train");
            bool labelCalibrationAlreadyAssigned =
                previous.Any(value => value.Split == "calibration");

            // Counts every stored assignment with this label, including documents no longer on
            // disk, and feeds the every-fifth rule.
            int assignedInLabel = assignments.Values.Count(value => LabelsEqual(value.Label, label.Key));
            foreach (OptimizedSourceDocument document in labelDocuments)
            {
                if (assignments.TryGetValue(document.Id, out OptimizedSplitAssignment? assigned))
                {
                    rows.Add(new OptimizedDocumentRow(document.Id, document.Label, document.Text, assigned.Split));
                    continue;
                }

                // Checks the live dictionary, so a document assigned earlier in this same loop
                // already counts as a near-duplicate target.
                bool DuplicateOf(OptimizedSourceDocument candidate) =>
                    !candidate.Id.Equals(document.Id, StringComparison.Ordinal) &&
                    assignments.TryGetValue(candidate.Id, out _) &&
                    BitOperations.PopCount(
                        fingerprints[candidate.Id] ^ fingerprints[document.Id]) <= 1;

                string[] splits = labelDocuments.Where(DuplicateOf)
                    .Select(candidate => assignments[candidate.Id].Split)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // If the group split differs from a near-duplicate's split, the check below
                // throws.
                string? declaredSplit = DeclaredGroupSplit(document);
                if (declaredSplit != null)
                    splits = splits.Append(declaredSplit).Distinct().ToArray();
                if (splits.Length > 1)
                {
                    throw new InvalidDataException(
                        $"Near-duplicate BERT documents for label '{document.Label}' already span " +
                        $"multiple permanent splits ({string.Join(", ", splits)}).");
                }
                string split = splits.FirstOrDefault() ??
                    (!labelTrainAlreadyAssigned
                        ? "train"
                        : !labelCalibrationAlreadyAssigned
                            ? "calibration"
                            : assignedInLabel % 5 == 0
                                ? "calibration"
                                : "train");
                var assignment = new OptimizedSplitAssignment(document.Label, split);
                assignments.Add(
                    document.Id,
                    assignment);
                assignedInLabel++;
                labelTrainAlreadyAssigned |= split == "train";
                labelCalibrationAlreadyAssigned |= split == "calibration";
                rows.Add(new OptimizedDocumentRow(
                    document.Id,
                    document.Label,
                    document.Text,
                    assignment.Split));
            }
        }

        return rows.OrderBy(row => row.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Throws when a hash was stored under another label (compared case-insensitively) or with a
    /// split other than train or calibration.
    /// </summary>
    private static void ValidateSplitAssignment(
        OptimizedSourceDocument document,
        OptimizedSplitAssignment assignment)
    {
        if (!LabelsEqual(assignment.Label, document.Label))
        {
            throw new InvalidDataException(
                $"BERT document hash {document.Id} was permanently assigned to label " +
                $"'{assignment.Label}' and cannot be reused as '{document.Label}'.");
        }
        if (assignment.Split is not ("train" or "calibration"))
        {
            throw new InvalidDataException(
                $"BERT document hash {document.Id} has invalid permanent split '{assignment.Split}'.");
        }
    }
    /// <summary>
    /// Adds to the caller's set in place. A mature label with no row in some split adds nothing for
    /// that split, and ValidateRows then throws.
    /// </summary>
    internal static void EnsureRequiredSplits(
        ISet<string> selectedIds,
        IReadOnlyList<OptimizedDocumentRow> allRows,
        IReadOnlyList<string> matureLabels)
    {
        foreach (string label in matureLabels)
        {
            foreach (string split in new[] { "train", "calibration" })
            {
                OptimizedDocumentRow? row = allRows
                    .Where(row => LabelsEqual(row.Label, label) && row.Split == split)
                    .OrderBy(row => row.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (row is not null)
                    selectedIds.Add(row.Id);
            }
        }
    }

    /// <summary>
    /// Balanced replay keeps all pending documents and adds historical ones per label. The most
    /// recently written come first, up to HardNegativeReplayPerLabel; the selector then fills the
    /// rest up to BalancedReplayPerLabel. With 10 and 3 and three recent documents found, 7 more
    /// are requested. If the recent count exceeds the balanced total, remaining clamps to 0.
    /// </summary>
    private static IReadOnlyList<OptimizedSourceDocument> SelectTrainingDocuments(
        BertTrainingRecipe recipe,
        IReadOnlyList<OptimizedSourceDocument> documents,
        IReadOnlySet<string> pendingIds)
    {
        if (recipe.UpdateStrategy != BertUpdateStrategy.BalancedReplay)
            return documents;
        var selected = documents.Where(document => pendingIds.Contains(document.Id)).ToList();
        var selectedIds = selected.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        foreach (string label in documents.Select(document => document.Label).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var selectedForLabel = selected.Where(document => LabelsEqual(document.Label, label)).ToList();
            OptimizedSourceDocument[] historicalAvailable = documents
                .Where(document => LabelsEqual(document.Label, label) && !selectedIds.Contains(document.Id))
                .ToArray();
            // Orders by the newest write time across a document's files. Documents without paths
            // sort last, and ID order breaks ties.
            OptimizedSourceDocument[] hardNegatives = historicalAvailable
                .OrderByDescending(document => document.Paths
                    .Select(File.GetLastWriteTimeUtc)
                    .DefaultIfEmpty(DateTime.MinValue)
                    .Max())
                .ThenBy(document => document.Id, StringComparer.Ordinal)
                .Take(recipe.HardNegativeReplayPerLabel)
                .ToArray();
            selected.AddRange(hardNegatives);
            selectedForLabel.AddRange(hardNegatives);
            selectedIds.UnionWith(hardNegatives.Select(document => document.Id));

            int remaining = Math.Max(
                0,
                recipe.BalancedReplayPerLabel - hardNegatives.Length);
            if (remaining > 0)
            {
                selected.AddRange(BertReplaySelector.SelectHistorical(
                    historicalAvailable.Where(document => !selectedIds.Contains(document.Id)),
                    selectedForLabel,
                    remaining,
                    recipe.ReplaySelectionStrategy,
                    document => document.Id,
                    document => BertTextFingerprint.ComputeSimHash(document.Text)));
            }
        }
        // Removes documents added twice, keeping the first occurrence.
        return selected.DistinctBy(document => document.Id, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Requires train and calibration rows in the whole selection, then for each listed label.
    /// </summary>
    private static void ValidateRows(
        IReadOnlyList<OptimizedDocumentRow> rows,
        IReadOnlyList<string> activeLabels)
    {
        if (!rows.Any(row => row.Split == "train"))
            throw new InvalidOperationException("Optimized BERT training has no train documents.");
        if (!rows.Any(row => row.Split == "calibration"))
            throw new InvalidOperationException("Optimized BERT training has no calibration documents.");
        foreach (string label in activeLabels)
        {
            if (!rows.Any(row => LabelsEqual(row.Label, label) && row.Split == "train") ||
                !rows.Any(row => LabelsEqual(row.Label, label) && row.Split == "calibration"))
            {
                throw new InvalidOperationException(
                    $"Mature label '{label}' requires both train and calibration documents.");
            }
        }
    }
    /// <summary>
    /// A missing batch folder yields no documents. Each .txt file takes its label from its parent
    /// folder name, matched case-insensitively and rewritten to the catalog spelling; an unknown
    /// label throws. The ID is the lowercase hex SHA-256 of the text's UTF-8 bytes. A file is
    /// pending if it lies under the training data folder.
    /// </summary>
    private static IReadOnlyList<OptimizedSourceDocument> ReadDocuments(ModelSettings settings)
    {
        if (!Directory.Exists(settings.BatchFolderPath))
            return Array.Empty<OptimizedSourceDocument>();
        var catalogLabels = settings.CatalogLabels.ToDictionary(
            label => label,
            label => label,
            StringComparer.OrdinalIgnoreCase);
        string pendingRoot = Path.GetFullPath(settings.TrainingDataFolderPath);
        var raw = Directory.EnumerateFiles(settings.BatchFolderPath, "*.txt", SearchOption.AllDirectories)
            .Select(path =>
            {
                string fullPath = Path.GetFullPath(path);
                string? label = Path.GetFileName(Path.GetDirectoryName(fullPath));
                if (string.IsNullOrWhiteSpace(label))
                    throw new InvalidDataException($"Cannot derive a BERT label from '{fullPath}'.");
                if (!catalogLabels.TryGetValue(label, out string? catalogLabel))
                {
                    throw new InvalidDataException(
                        $"BERT training label '{label}' from '{fullPath}' is not present in the fixed catalog labels.");
                }
                string text = File.ReadAllText(fullPath);
                return new RawOptimizedDocument(
                    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))),
                    catalogLabel,
                    text,
                    fullPath,
                    IsUnder(fullPath, pendingRoot));
            }).ToArray();
        // Reads group declarations from every designer-import.json under the batch folder. One
        // hash declared in two different groups throws.
        var declaredGroups = Directory.EnumerateFiles(settings.BatchFolderPath, "designer-import.json", SearchOption.AllDirectories)
            .SelectMany(path => JsonSerializer.Deserialize<ClassifierImportMetadata[]>(File.ReadAllText(path), BuilderWorkspace.Json) ?? Array.Empty<ClassifierImportMetadata>())
            .Where(m => !string.IsNullOrWhiteSpace(m.GroupId))
            .GroupBy(m => m.Hash, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(m => m.GroupId!).Distinct(StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
        if (declaredGroups.Values.Any(groups => groups.Length > 1))
            throw new InvalidDataException("Conflicting declared groups for BERT training text.");
        var documents = new List<OptimizedSourceDocument>();
        // Files with identical text merge into one document whose labels must agree. Paths keeps
        // every distinct file; PendingPaths keeps only those under the pending root.
        foreach (var group in raw.GroupBy(document => document.Id, StringComparer.Ordinal))
        {
            string[] labels = group.Select(document => document.Label)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (labels.Length != 1)
            {
                throw new InvalidDataException(
                    $"BERT document hash {group.Key} occurs under conflicting labels: {string.Join(", ", labels)}.");
            }
            RawOptimizedDocument first = group.First();
            documents.Add(new OptimizedSourceDocument(
                first.Id,
                first.Label,
                first.Text,
                group.Select(document => document.Path).Distinct(ClassBuilderModelLayout.PathComparer).ToArray(),
                group.Where(document => document.Pending)
                    .Select(document => document.Path)
                    .Distinct(ClassBuilderModelLayout.PathComparer)
                    .ToArray())
            { GroupId = declaredGroups.GetValueOrDefault(first.Id)?.SingleOrDefault() });
        }
        return documents;
    }
    /// <summary>
    /// Returns the manifest's activeLabels with blank entries dropped. A missing file or missing
    /// property yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadActiveLabels(string activeModelFolder)
    {
        string manifestPath = Path.Combine(activeModelFolder, "benchmark-manifest.json");
        if (!File.Exists(manifestPath))
            return Array.Empty<string>();
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        return manifest.RootElement.TryGetProperty("activeLabels", out JsonElement labels)
            ? labels.EnumerateArray()
                .Select(value => value.GetString())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .ToArray()
            : Array.Empty<string>();
    }
    /// <summary>
    /// A missing file gives the empty state. A file holding JSON null throws.
    /// </summary>
    private OptimizedTrainingState ReadState(ModelSettings settings)
    {
        string path = Path.Combine(settings.ModelRootFolder, StateFileName);
        if (!File.Exists(path))
            return OptimizedTrainingState.Empty;
        string serialized = File.ReadAllText(path);
        return JsonSerializer.Deserialize<OptimizedTrainingState>(serialized, _json)
            ?? throw new InvalidDataException($"Optimized BERT state is empty: '{path}'.");
    }
    private void WriteState(ModelSettings settings, OptimizedTrainingState state)
    {
        WriteJsonAtomic(Path.Combine(settings.ModelRootFolder, StateFileName), state);
    }
    /// <summary>
    /// Rejects schema versions other than 1 and a null map. The copy gives AssignPermanentSplits a
    /// new ordinal Dictionary to extend.
    /// </summary>
    private OptimizedSplitAssignments ReadSplitAssignments(ModelSettings settings)
    {
        string path = Path.Combine(settings.ModelRootFolder, SplitAssignmentsFileName);
        if (!File.Exists(path))
            return OptimizedSplitAssignments.Empty;
        var state = JsonSerializer.Deserialize<OptimizedSplitAssignments>(File.ReadAllText(path), _json)
            ?? throw new InvalidDataException($"Optimized BERT split assignments are empty: '{path}'.");
        if (state.SchemaVersion != 1 || state.Documents is null)
            throw new InvalidDataException($"Unsupported optimized BERT split assignment schema: '{path}'.");
        return state with { Documents = new Dictionary<string, OptimizedSplitAssignment>(state.Documents, StringComparer.Ordinal) };
    }
    private void WriteSplitAssignments(
        ModelSettings settings,
        OptimizedSplitAssignments state)
    {
        WriteJsonAtomic(Path.Combine(settings.ModelRootFolder, SplitAssignmentsFileName), state);
    }
    /// <summary>
    /// Writes JSON Lines: one compact object per row, UTF-8 without BOM, replacing any existing
    /// file.
    /// </summary>
    private void WriteDocuments(string path, IEnumerable<OptimizedDocumentRow> rows)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        var options = new JsonSerializerOptions(_json) { WriteIndented = false };
        foreach (var row in rows)
        {
            writer.WriteLine(JsonSerializer.Serialize(
                new { id = row.Id, label = row.Label, text = row.Text, split = row.Split },
                options));
        }
    }
    private void WriteJson(string path, object value) =>
        File.WriteAllText(path, JsonSerializer.Serialize(value, _json), new UTF8Encoding(false));
    /// <summary>
    /// Writes to a uniquely named temporary file in the same folder, then moves it over the target.
    /// Readers therefore see either the old file or the complete new one.
    /// </summary>
    private void WriteJsonAtomic(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, _json), new UTF8Encoding(false));
        File.Move(temporary, path, overwrite: true);
    }
    /// <summary>
    /// Requires the manifest and trainable model files. When ONNX is required, it also needs three
    /// ONNX files and parity metrics: at least one document, every top-1 match, and a finite
    /// maximum logit difference of at most 0.001. For example, 50/50 with 0.0004 passes, while
    /// 49/50 fails.
    /// </summary>
    internal static void ValidateCandidate(string candidate, bool requireOnnx)
    {
        string manifestPath = Path.Combine(candidate, "benchmark-manifest.json");
        if (!File.Exists(manifestPath))
            throw new InvalidDataException("Optimized BERT candidate is missing its validated manifest/config.");
        ValidateTransformersModel(candidate, "candidate model");
        if (!requireOnnx)
            return;
        string onnx = Path.Combine(candidate, "onnx");
        if (!File.Exists(Path.Combine(onnx, "model.onnx")) ||
            !File.Exists(Path.Combine(onnx, "config.json")) ||
            !File.Exists(Path.Combine(onnx, "tokenizer.json")))
        {
            throw new InvalidDataException("Optimized BERT candidate is missing its validated ONNX model, config or tokenizer.");
        }
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        if (!manifest.RootElement.TryGetProperty("onnxValidation", out JsonElement validation) ||
            !validation.TryGetProperty("documents", out JsonElement documents) ||
            !validation.TryGetProperty("top1Matches", out JsonElement matches) ||
            !validation.TryGetProperty("maximumAbsoluteLogitDifference", out JsonElement maximumDifference))
        {
            throw new InvalidDataException("Optimized BERT candidate has no ONNX parity validation metrics.");
        }
        int count = documents.GetInt32();
        int matched = matches.GetInt32();
        double difference = maximumDifference.GetDouble();
        if (count < 1 || matched != count || !double.IsFinite(difference) || difference > 0.001)
        {
            throw new InvalidDataException(
                $"Optimized BERT ONNX parity validation failed: {matched}/{count} top-1 matches, " +
                $"maximum logit difference {difference:G6}.");
        }
    }
    /// <summary>
    /// Collects every missing file before throwing, so one message lists them all. Either weights
    /// format satisfies the weights check.
    /// </summary>
    internal static void ValidateTransformersModel(string modelFolder, string description)
    {
        if (string.IsNullOrWhiteSpace(modelFolder) || !Directory.Exists(modelFolder))
        {
            throw new DirectoryNotFoundException(
                $"Optimized BERT {description} folder does not exist: '{modelFolder}'.");
        }
        var missing = new List<string>();
        foreach (string file in new[] { "config.json", "tokenizer.json" })
        {
            if (!File.Exists(Path.Combine(modelFolder, file)))
                missing.Add(file);
        }
        if (!File.Exists(Path.Combine(modelFolder, "model.safetensors")) &&
            !File.Exists(Path.Combine(modelFolder, "pytorch_model.bin")))
        {
            missing.Add("model.safetensors|pytorch_model.bin");
        }
        if (missing.Count > 0)
        {
            throw new InvalidDataException(
                $"Optimized BERT {description} '{modelFolder}' is not trainable; missing: " +
                string.Join(", ", missing) + ".");
        }
    }
    private static BertTrainingRecipe RequireRecipe(ModelSettings settings)
    {
        BertTrainingRecipe recipe = settings.OptimizationRecipe ??
            throw new InvalidOperationException("No optimized BERT recipe is configured.");
        recipe.Validate();
        return recipe;
    }
    /// <summary>
    /// Joins sorted lines of the form "&lt;id&gt;|Invoice|train" with newlines and hashes the
    /// result. Text enters only through the ID, which is itself a text hash.
    /// </summary>
    private static string ComputeDatasetHash(IEnumerable<OptimizedDocumentRow> rows)
    {
        string canonical = string.Join(
            '\n',
            rows.OrderBy(row => row.Id, StringComparer.Ordinal)
                .Select(row => $"{row.Id}|{row.Label}|{row.Split}"));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
    /// <summary>
    /// A cold start is keyed by "cold:" plus the absolute base path. A warm start appends the
    /// active manifest's hash to the folder path, so a newly activated model changes the key even
    /// when the folder is the same.
    /// </summary>
    private string ComputeTrainingEventHash(
        BertTrainingRecipe recipe,
        string datasetHash,
        string? sourceModel,
        IReadOnlyList<string> catalogLabels,
        IReadOnlyList<string> activeLabels)
    {
        string sourceKey = sourceModel ?? "cold:" + Path.GetFullPath(recipe.BaseModelPath);
        if (sourceModel != null)
        {
            string sourceManifest = Path.Combine(sourceModel, "benchmark-manifest.json");
            if (File.Exists(sourceManifest))
                sourceKey += ":" + HashFile(sourceManifest);
        }
        string canonical = JsonSerializer.Serialize(new
        {
            recipe,
            datasetHash,
            sourceKey,
            catalogLabels,
            activeLabels
        }, _json);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
    private static string HashFile(string path) =>
        Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// The root itself gives "." and counts as under it. With root /data/pending,
    /// /data/pending/x/a.txt gives "x/a.txt" and is under it, while /data/batch/a.txt gives
    /// "../batch/a.txt" and is not. A rooted result means another volume.
    /// </summary>
    private static bool IsUnder(string path, string root)
    {
        string relative = Path.GetRelativePath(root, path);
        return relative != ".." &&
            !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
            !Path.IsPathRooted(relative);
    }
    /// <summary>
    /// Labels compare case-insensitively everywhere except the dictionary keys built from the
    /// catalog list.
    /// </summary>
    private static bool LabelsEqual(string left, string right) =>
        left.Equals(right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the last non-empty line of standard error, otherwise of standard output, otherwise
    /// "unknown error".
    /// </summary>
    private static string LastError(BertOptimizationProcessResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.StandardError))
            return result.StandardError.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
                ?? result.StandardError;
        return result.StandardOutput.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
            ?? "unknown error";
    }
}
