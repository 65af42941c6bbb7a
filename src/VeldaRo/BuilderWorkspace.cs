/*
 * Manages a model root folder on disk. It creates the root from a base transformer model and
 * stores labelled training text. It trains and publishes hash-indexed model versions, switches the
 * "models/active" folder, rolls it back and evaluates versions. The shared state lives under the
 * root: settings.json, data/incoming/training_data/<label>/<sha256>.txt, and the models folder.
 * The models folder holds versions, "active", previous_* backups, optimized-training-state.json,
 * previous.json, the .activation.json journal and the .activation.lock marker. Mutating entry
 * points take a ClassBuilderModelRootLease first. Activation also opens the lock file exclusively
 * and replays any leftover journal before it moves folders.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using CECommon;
using CECommon.Structures;
using CEClassifierModel;
using System.Text.Json.Nodes;

namespace VeldaRo;

/// <summary>
/// One result per evaluated file. Expected is the label folder name, Suggested is the top
/// prediction or empty, Confidence is a percentage (0.87 becomes 87), and Accepted is the
/// classifier's IsConfident flag.
/// </summary>
public sealed record EvaluationRow(string File, string Expected, string Suggested, double Confidence, bool Accepted);

public static partial class BuilderWorkspace
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, and enums are
    /// written as strings. Every read and write here uses these options, so settings and journals
    /// round-trip consistently.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Models-level copy of the active version's .training-state.json, rewritten or deleted on each
    /// activation and restored by recovery.
    /// </summary>
    private const string State = "optimized-training-state.json";

    /// <summary>
    /// Serializes to a uniquely named temporary sibling, without a BOM, and passes it to
    /// PublishFile. The finally block removes the temporary file if it is still there, so a failed
    /// serialize or publish leaves no .tmp behind.
    /// </summary>
    public static void WriteJson(string file, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The GUID suffix keeps concurrent writers of the same target from sharing one temporary
        // file.
        var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json), new UTF8Encoding(false));
            PublishFile(tmp, file);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// The loader reports problems through the progress callback. The last reported text becomes
    /// the exception message, with a generic message if nothing was reported.
    /// </summary>
    public static ModelSettings Load(string root)
    {
        string? error = null;
        var loader = new ModelSettingsLoader(new InlineProgress(m => error = m.Text));
        return loader.TryLoadFromModelRoot(root, out var settings) ? settings : throw new InvalidDataException(error ?? "Cannot read model settings.");
    }

    /// <summary>
    /// Checks run before anything is written: recipe validity and ONNX export, device name,
    /// timeout, then the label catalog. Device must be exactly "CPU" or "GPU" (case-sensitive).
    /// </summary>
    public static void Save(string root, ModelSettings settings)
    {
        settings.OptimizationRecipe?.Validate();
        if (settings.OptimizationRecipe is not { ConvertToOnnx: true }) throw new InvalidDataException("A modern recipe with ONNX export enabled is required.");
        if (settings.Device is not ("CPU" or "GPU")) throw new InvalidDataException("Device must be CPU or GPU.");
        settings.ValidateTrainingTimeout();
        ValidateCatalog(root, settings.CatalogLabels);
        foreach (var label in settings.CatalogLabels) ValidateLabel(label);
        var path = Path.Combine(root, "settings.json");
        // Once models/active exists, the stored and new label lists must match element by element.
        // Activated models are checked against this exact order by ValidateCatalogOrder.
        if (File.Exists(path))
        {
            var existing = JsonSerializer.Deserialize<ModelSettings>(File.ReadAllText(path), Json)!;
            if (Directory.Exists(Path.Combine(root, "models", "active")) && !existing.CatalogLabels.SequenceEqual(settings.CatalogLabels))
                throw new InvalidOperationException("The label order is fixed after activation. Create a new model root to change labels.");
        }
        // The JSON round trip yields a separate copy, so rewriting BaseModelPath below does not
        // change the caller's settings object.
        var saved = JsonSerializer.Deserialize<ModelSettings>(JsonSerializer.Serialize(settings, Json), Json)!;
        // An absolute base path inside the root is stored relative to it; root /m with base
        // /m/models/base is saved as models/base.
        if (Path.IsPathFullyQualified(saved.OptimizationRecipe.BaseModelPath) && ClassBuilderModelLayout.IsPathWithin(saved.OptimizationRecipe.BaseModelPath, root))
            saved.OptimizationRecipe.BaseModelPath = Path.GetRelativePath(root, saved.OptimizationRecipe.BaseModelPath);
        WriteJson(path, saved);
    }

    public static void Create(string root, string baseModel, IReadOnlyList<string> labels)
    {
        // Both paths are made absolute so the containment checks below compare like with like.
        root = Path.GetFullPath(root);
        baseModel = Path.GetFullPath(baseModel);
        // The root must be missing or empty; any existing entry aborts before anything is copied.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) throw new IOException("Choose an empty model root.");
        BertOptimizedTrainingCoordinator.ValidateTransformersModel(baseModel, "base model");
        // Rejects nesting in either direction, because the copy would otherwise run into its own
        // target or pull the root into itself.
        if (ClassBuilderModelLayout.IsPathWithin(root, baseModel) || ClassBuilderModelLayout.IsPathWithin(baseModel, root)) throw new IOException("Base model and new model root must be separate folders.");
        // BaseModelPath "models/base" is relative to the root and matches where CopyFolder places
        // the base model below.
        var settings = new ModelSettings { CatalogLabels = labels.ToList(), MaximumTrainEventSeconds = 3600, OptimizationRecipe = new BertTrainingRecipe { BaseModelPath = "models/base", ConvertToOnnx = true } };
        // An empty catalog passes here because the new root has no data yet; a single label is
        // rejected.
        ValidateCatalog(root, labels);
        foreach (var label in labels) ValidateLabel(label);
        Directory.CreateDirectory(root);
        CopyFolder(baseModel, Path.Combine(root, "models", "base"));
        // One incoming folder per label, the same layout ImportText writes into.
        foreach (var label in labels) Directory.CreateDirectory(Path.Combine(root, "data", "incoming", "training_data", label));
        // The lock marker is created before Save so later activation calls can open it with
        // FileMode.Open.
        EnsureActivationMarker(root);
        Save(root, settings);
    }

    /// <summary>
    /// Stores the text under its label folder, named by the lowercase hex SHA-256 of its UTF-8
    /// bytes, so identical text always maps to the same file name. Returns the stored path.
    /// </summary>
    public static string ImportText(string root, string label, string text,
        string? suggestion = null, double? confidence = null)
    {
        var settings = Load(root);
        ValidateLabel(label);
        // Membership is ordinal, so "invoice" is rejected when the catalog holds "Invoice".
        if (!settings.CatalogLabels.Contains(label, StringComparer.Ordinal))
            throw new InvalidDataException("Document label is not in this model's catalog: " + label);
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("Empty documents cannot be used for training.");
        // The lease is held until the method returns, covering the duplicate check and both
        // writes.
        using var rootLease = ClassBuilderModelRootLease.Acquire(root, "import");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        var incoming = Path.Combine(root, "data", "incoming", "training_data");
        // Searches every label folder for the same hash. A match under another label aborts; a
        // match under the same label is overwritten with identical text.
        foreach (var existing in Directory.EnumerateFiles(incoming, hash + ".txt", SearchOption.AllDirectories))
            if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(existing)), label, StringComparison.Ordinal))
                throw new InvalidDataException("This document has already been imported with a different label.");
        var target = Path.Combine(incoming, label, hash + ".txt");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The feedback sidecar is written only for a non-blank suggestion with a finite confidence
        // in [0, 1]; 1.2 or NaN skips it. Accepted compares case-insensitively, so suggestion
        // "invoice" for label "Invoice" counts as accepted.
        if (!string.IsNullOrWhiteSpace(suggestion) && confidence is { } value && double.IsFinite(value) && value is >= 0 and <= 1)
            WriteJson(target + ".feedback.json",
                new
                {
                    schemaVersion = 1,
                    suggestion, confidence = value,
                    accepted = suggestion.Equals(label, StringComparison.OrdinalIgnoreCase)
                });
        var tmpTarget = target + ".tmp";
        File.WriteAllText(tmpTarget, text, new UTF8Encoding(false));
        PublishFile(tmpTarget, target);
        return target;
    }

    /// <summary>
    /// Holds the training lease for the whole run. Any interrupted activation is undone before
    /// settings are read, so training starts from a settled models folder.
    /// </summary>
    public static async Task<BertOptimizedTrainingResult> TrainAsync(string root, string python,
        IProgress<ProgressMessage> progress, CancellationToken ct)
    {
        using var rootLease = ClassBuilderModelRootLease.Acquire(root, "training");
        EnsureActivationMarker(root);
        Recover(root);
        var settings = Load(root);
        return await new BertOptimizedTrainingCoordinator(new ClassBuilderBertOptions
        { PythonExecutable = Path.GetFullPath(python), Device = settings.Device, RequirePortableModelPaths = false },
            progress).ProcessModelAsync(settings, ct);
    }

    /// <summary>
    /// Writes the next training state, a version file and a SHA-256 index of every file, then
    /// renames the candidate into the model root. The index is built after the first two writes, so
    /// it covers them but not .files.json itself.
    /// </summary>
    internal static string PublishCandidate(ModelSettings settings, string candidate, object nextState, string eventHash)
    {
        BertOptimizedTrainingCoordinator.ValidateCandidate(candidate, requireOnnx: true);
        WriteJson(Path.Combine(candidate, ".training-state.json"), nextState);
        // The name uses the first 24 characters of eventHash, which must be at least that long.
        // Directory.Move throws if a version with that name already exists.
        var name = "version_" + eventHash[..24];
        WriteJson(Path.Combine(candidate, ".version.json"), new { name, createdUtc = DateTime.UtcNow });
        var files = Directory.EnumerateFiles(candidate, "*", SearchOption.AllDirectories).ToDictionary(p => Path.GetRelativePath(candidate, p), HashFile);
        WriteJson(Path.Combine(candidate, ".files.json"), files);
        var target = Path.Combine(settings.ModelRootFolder, name);
        Directory.Move(candidate, target);
        return target;
    }

    /// <summary>
    /// Lists folders that contain onnx/model.onnx, skipping names starting with '.', which hides
    /// .import-, .activate- and .interrupted- folders. Results are sorted by folder name
    /// descending, and a folder named "active" is flagged (case-insensitive).
    /// </summary>
    public static IReadOnlyList<BuilderVersion> Versions(string root)
    {
        var models = ClassBuilderModelLayout.ResolveModelsFolder(root);
        if (!Directory.Exists(models)) return [];
        return Directory.EnumerateDirectories(models).Where(p => File.Exists(Path.Combine(p, "onnx", "model.onnx")))
            .Where(p => !Path.GetFileName(p).StartsWith('.')).OrderByDescending(p => Path.GetFileName(p))
            .Select(p => new BuilderVersion(Path.GetFileName(p), p, Path.GetFileName(p).Equals("active", StringComparison.OrdinalIgnoreCase), ReadOptional(ClassBuilderModelLayout.ResolveManifestPath(p)) ?? "No manifest")).ToArray();
    }

    /// <summary>
    /// Checks the source's label order against the catalog, then copies it into a hidden staging
    /// folder. The copy is indexed and renamed to import_&lt;UTC timestamp to
    /// milliseconds&gt;_&lt;8 hex chars&gt;. The new name is returned.
    /// </summary>
    public static string ImportModel(string root, string source)
    {
        using var rootLease = ClassBuilderModelRootLease.Acquire(root, "import model");
        EnsureActivationMarker(root);
        ValidateCatalogOrder(ClassLocatorModelContractInspector.InspectActiveModelFolder(source), Load(root).CatalogLabels);
        var models = ClassBuilderModelLayout.ResolveModelsFolder(root);
        if (ClassBuilderModelLayout.IsPathWithin(source, root)) throw new IOException("Choose a model outside the destination root.");
        var staged = Path.Combine(models, ".import-" + Guid.NewGuid().ToString("N"));
        CopyFolder(source, staged);
        // Constructing a snapshot over the staged copy and disposing it at once makes a load
        // failure throw before the copy is indexed or named.
        using (new BertModelSnapshot(root, Path.GetFileName(staged))) { }
        // Any .files.json brought from the source is left out and replaced with an index of the
        // copied contents.
        var files = Directory.EnumerateFiles(staged, "*", SearchOption.AllDirectories).Where(p => Path.GetFileName(p) != ".files.json").ToDictionary(p => Path.GetRelativePath(staged, p), HashFile);
        WriteJson(Path.Combine(staged, ".files.json"), files);
        var name = "import_" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "_" + Guid.NewGuid().ToString("N")[..8];
        Directory.Move(staged, Path.Combine(models, name));
        return name;
    }

    /// <summary>
    /// Takes the root lease; ActivateLocked expects its caller to hold it.
    /// </summary>
    public static void Activate(string root, string version)
    {
        using var rootLease = ClassBuilderModelRootLease.Acquire(root, "activation");
        ActivateLocked(root, version);
    }

    /// <summary>
    /// Replaces models/active with a copy of a version folder under a journal. If anything throws,
    /// RecoverLocked puts the previous active folder and text files back.
    /// </summary>
    internal static void ActivateLocked(string root, string version)
    {
        // Only a bare folder name is accepted: "a/b" and "../x" differ from their GetFileName, and
        // "active", "." and ".." are refused.
        if (version == "active" || version != Path.GetFileName(version) || version is "." or "..") throw new ArgumentException("Select a fixed model version.");
        EnsureActivationMarker(root);
        // FileShare.None makes any other activation or recovery that opens the lock file fail
        // while this handle is held.
        using var mutation = ExclusiveActivation(root);
        // A journal left by an earlier crash is replayed before a new one is written, since only
        // one journal file exists.
        RecoverLocked(root);
        var models = ClassBuilderModelLayout.ResolveModelsFolder(root);
        var source = Path.Combine(models, version); var active = Path.Combine(models, "active");
        // Label order, file hashes and a real inference run are all checked before any folder is
        // moved.
        ValidateCatalogOrder(ClassLocatorModelContractInspector.InspectActiveModelFolder(source), Load(root).CatalogLabels);
        VerifyFiles(source); ValidateInference(root, source);
        var staged = Path.Combine(models, ".activate-" + Guid.NewGuid().ToString("N"));
        // The version is copied, not moved, so it stays listed and can be activated again.
        CopyFolder(source, staged);
        var backup = Path.Combine(models, "previous_" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff"));
        var oldState = ReadOptional(Path.Combine(models, State));
        // If the current active folder has no state file of its own, the models-level state is
        // written into it. That way, when it becomes the backup and is later reactivated, its
        // state comes back with it.
        if (Directory.Exists(active) && oldState is not null && !File.Exists(Path.Combine(active, ".training-state.json"))) File.WriteAllText(Path.Combine(active, ".training-state.json"), oldState);
        // The journal records the staged and backup paths, whether an active folder existed, and
        // the prior texts of the state file and previous.json. It is written before any move, so
        // recovery knows how to undo.
        var journal = new ActivationJournal(staged, backup, Directory.Exists(active), oldState, ReadOptional(Path.Combine(models, "previous.json")));
        WriteJson(Path.Combine(models, ".activation.json"), journal);
        try
        {
            if (journal.HadActive) Directory.Move(active, backup);
            Directory.Move(staged, active);
            // The models-level state file mirrors the new active folder's state, or is removed
            // when that folder has none.
            var stateText = ReadOptional(Path.Combine(active, ".training-state.json"));
            if (stateText is not null) AtomicText(Path.Combine(models, State), stateText);
            else if (File.Exists(Path.Combine(models, State))) File.Delete(Path.Combine(models, State));
            // previous.json names the backup so Rollback can find it.
            if (journal.HadActive) WriteJson(Path.Combine(models, "previous.json"), new { name = Path.GetFileName(backup) });
            // Deleting the journal marks the activation as complete; until then recovery undoes
            // it.
            File.Delete(Path.Combine(models, ".activation.json"));
        }
        catch { RecoverLocked(root); throw; }
    }

    /// <summary>
    /// Reactivates the folder named in previous.json. Because that makes the current active the new
    /// backup, a second rollback returns to it: with active A and backup previous_1, rolling back
    /// makes previous_1 active and A previous_2. A missing previous.json makes File.ReadAllText
    /// throw.
    /// </summary>
    public static void Rollback(string root)
    {
        using var rootLease = ClassBuilderModelRootLease.Acquire(root, "rollback");
        using var previous = JsonDocument.Parse(File.ReadAllText(Path.Combine(ClassBuilderModelLayout.ResolveModelsFolder(root), "previous.json")));
        ActivateLocked(root, previous.RootElement.GetProperty("name").GetString()!);
    }

    /// <summary>
    /// Checks for a journal without locking, and only opens the exclusive lock when one exists;
    /// RecoverLocked checks again under the lock.
    /// </summary>
    public static void Recover(string root)
    {
        EnsureActivationMarker(root);
        if (!File.Exists(Path.Combine(ClassBuilderModelLayout.ResolveModelsFolder(root), ".activation.json"))) return;
        using var mutation = ExclusiveActivation(root);
        RecoverLocked(root);
    }

    /// <summary>
    /// Written as .activation.json; OldState and Previous are null when those files did not exist.
    /// </summary>
    private sealed record ActivationJournal(string Staged, string Backup, bool HadActive, string? OldState, string? Previous);

    private static void RecoverLocked(string root)
    {
        var models = ClassBuilderModelLayout.ResolveModelsFolder(root);
        var file = Path.Combine(models, ".activation.json");
        if (!File.Exists(file)) return;
        var journal = JsonSerializer.Deserialize<ActivationJournal>(File.ReadAllText(file), Json)!;
        // Both journal paths must lie strictly inside the models folder before any folder is
        // moved.
        foreach (var owned in new[] { journal.Staged, journal.Backup })
            if (!ClassBuilderModelLayout.IsPathWithin(owned, models, includeSelf: false))
                throw new InvalidDataException("Invalid activation journal path.");
        var active = Path.Combine(models, "active");
        // If the backup exists, the old active folder had already been moved. Whatever now sits at
        // active is moved aside to .interrupted-<guid> and the backup moves back. With no previous
        // active, any new active is moved aside instead.
        if (Directory.Exists(journal.Backup))
        {
            if (Directory.Exists(active)) Directory.Move(active, Path.Combine(models, ".interrupted-" + Guid.NewGuid().ToString("N")));
            Directory.Move(journal.Backup, active);
        }
        else if (!journal.HadActive && Directory.Exists(active)) Directory.Move(active, Path.Combine(models, ".interrupted-" + Guid.NewGuid().ToString("N")));
        // Null texts delete the files, returning them to the state they had before the activation
        // started.
        RestoreText(Path.Combine(models, State), journal.OldState);
        RestoreText(Path.Combine(models, "previous.json"), journal.Previous);
        // The journal is deleted last, so a crash during recovery repeats the recovery.
        File.Delete(file);
    }

    /// <summary>
    /// Each subfolder of labelledFolder is an expected label, and only the .txt files directly
    /// inside it are read. Only the top prediction counts; with none, Suggested is empty,
    /// Confidence 0 and Accepted false.
    /// </summary>
    public static IReadOnlyList<EvaluationRow> Evaluate(string root, string version, string labelledFolder, CancellationToken ct)
    {
        using var snapshot = new BertModelSnapshot(root, version);
        var rows = new List<EvaluationRow>();
        foreach (var label in Directory.EnumerateDirectories(labelledFolder).Order())
        foreach (var file in Directory.EnumerateFiles(label, "*.txt").Order())
        {
            ct.ThrowIfCancellationRequested();
            var result = snapshot.Predict(File.ReadAllText(file)).FirstOrDefault();
            rows.Add(new EvaluationRow(Path.GetRelativePath(labelledFolder, file), Path.GetFileName(label), result?.DocumentType ?? "", (result?.Confidence ?? 0) * 100, result?.IsConfident ?? false));
        }
        // An empty folder set yields no report.
        if (rows.Count == 0) throw new InvalidDataException("No labelled UTF-8 text documents found.");
        // The report under reports/ counts exact (ordinal) matches, confident predictions, and
        // confident predictions that match.
        WriteJson(Path.Combine(root, "reports", "evaluation-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + ".json"), new { version, rows.Count, correct = rows.Count(r => r.Expected == r.Suggested), accepted = rows.Count(r => r.Accepted), acceptedCorrect = rows.Count(r => r.Accepted && r.Expected == r.Suggested), rows });
        return rows;
    }

    /// <summary>
    /// Without .files.json nothing is checked. Each listed path must resolve strictly inside the
    /// folder, and its uppercase hex SHA-256 must equal the recorded value.
    /// </summary>
    private static void VerifyFiles(string root)
    {
        var index = Path.Combine(root, ".files.json");
        if (!File.Exists(index)) return;
        foreach (var (relative, hash) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(index), Json)!)
        {
            var file = Path.GetFullPath(Path.Combine(root, relative));
            if (!ClassBuilderModelLayout.IsPathWithin(file, root, includeSelf: false) || HashFile(file) != hash) throw new InvalidDataException("Model file changed: " + relative);
        }
    }

    /// <summary>
    /// Loads the folder's ONNX model, initializes it and classifies a short sample. Initialization
    /// errors surface with the last progress message as their text.
    /// </summary>
    private static void ValidateInference(string root, string folder)
    {
        string? error = null;
        var progress = new InlineProgress(m => error = m.Text);
        using var classifier = new TextClassifierBertOnnx(BertModelSettings.Load(root, folder));
        if (!classifier.Initialize(progress)) throw new InvalidDataException(error ?? "ONNX model could not be loaded.");
        classifier.ClassifyText("model validation", progress);
    }

    /// <summary>
    /// After "__unknown__" is removed, the model's labels must equal the catalog in the same order:
    /// model [A, __unknown__, B] passes catalog [A, B], while [B, A] fails.
    /// </summary>
    private static void ValidateCatalogOrder(ClassLocatorModelContract contract, IReadOnlyList<string> labels)
    {
        ClassLocatorModelContractInspector.ValidateLabels(contract, labels);
        if (!contract.Labels.Where(label => label != "__unknown__")
            .SequenceEqual(labels, StringComparer.Ordinal))
            throw new InvalidDataException("The model label order differs from this training catalog. Create a root with the model's exact label order.");
    }

    /// <summary>
    /// Creates the models folder and an empty lock file if missing; OpenOrCreate lets two callers
    /// race to create it without either failing.
    /// </summary>
    private static void EnsureActivationMarker(string root)
    {
        var models = ClassBuilderModelLayout.ResolveModelsFolder(root);
        Directory.CreateDirectory(models);
        var marker = Path.Combine(models, ".activation.lock");
        if (!File.Exists(marker))
        {
            using var _ = new FileStream(marker, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.Read);
        }
    }

    /// <summary>
    /// FileMode.Open requires the marker, which is why callers run EnsureActivationMarker first.
    /// </summary>
    private static FileStream ExclusiveActivation(string root)
        => new(Path.Combine(ClassBuilderModelLayout.ResolveModelsFolder(root), ".activation.lock"),
            FileMode.Open, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// Labels become folder names, so blank, ".", "..", padded values such as " Invoice" and names
    /// with invalid file-name characters are rejected.
    /// </summary>
    internal static void ValidateLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label) || label is "." or ".." || label != label.Trim() || label.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Invalid document label: " + label);
    }

    internal static void ValidateCatalog(string root, IReadOnlyList<string> labels)
    {
        foreach (var label in labels) ValidateLabel(label);
        // Duplicates are found case-insensitively, so "Invoice" and "invoice" clash. A catalog
        // needs zero labels or at least two.
        if (labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != labels.Count || labels.Count == 1)
            throw new InvalidDataException("Use an empty catalog for a clean model root, or at least two unique document labels.");
        // An empty catalog is accepted only if the models folder holds nothing besides base and
        // the lock file, and data holds no files at any depth.
        if (labels.Count > 0) return;
        var models = ClassBuilderModelLayout.ResolveModelsFolder(root);
        var data = Path.Combine(root, "data");
        var hasModelEntry = Directory.Exists(models) && Directory.EnumerateFileSystemEntries(models).Any(path =>
            !Path.GetFileName(path).Equals("base", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(path).Equals(".activation.lock", StringComparison.OrdinalIgnoreCase));
        var hasTraining = Directory.Exists(data) && Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories).Any();
        if (hasModelEntry || hasTraining)
            throw new InvalidDataException("An empty label catalog is only allowed in a clean model root without training data or model versions.");
    }

    /// <summary>
    /// Recursive copy that refuses reparse points such as symlinks and junctions; FileInfo.CopyTo
    /// does not overwrite, so an existing target file throws.
    /// </summary>
    private static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in new DirectoryInfo(source).EnumerateFiles())
        {
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Model links are not supported.");
            file.CopyTo(Path.Combine(target, file.Name));
        }
        foreach (var directory in new DirectoryInfo(source).EnumerateDirectories())
        {
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Model links are not supported.");
            CopyFolder(directory.FullName, Path.Combine(target, directory.Name));
        }
    }
    /// <summary>
    /// Streams the file and returns uppercase hex, the same form stored in .files.json and compared
    /// by VerifyFiles.
    /// </summary>
    private static string HashFile(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
    private static string? ReadOptional(string? path) => path is not null && File.Exists(path) ? File.ReadAllText(path) : null;
    private static void AtomicText(string file, string text) { var tmp = file + ".tmp"; File.WriteAllText(tmp, text); PublishFile(tmp, file); }
    /// <summary>
    /// A null text means the file should not exist, so it is deleted; otherwise it is rewritten
    /// through AtomicText.
    /// </summary>
    private static void RestoreText(string file, string? text) { if (text is null) { if (File.Exists(file)) File.Delete(file); } else AtomicText(file, text); }

    public static ClassifierImportResult ImportBatch(string root, IReadOnlyList<ClassifierTrainingImport> documents, CancellationToken ct = default)
        => ImportBatch(root, documents, null, ct);

    /// <summary>
    /// Validates the whole batch, writes new text files and an import metadata file into a staging
    /// folder, then moves it under training_data in one step. When the catalog is empty and
    /// initialCatalogLabels is given, the catalog is set from those labels in settings.json.
    /// Returns counts of new and already present documents.
    /// </summary>
    public static ClassifierImportResult ImportBatch(string root,
        IReadOnlyList<ClassifierTrainingImport> documents,
        IReadOnlyList<string>? initialCatalogLabels, CancellationToken ct = default)
    {
        using var rootLease = ClassBuilderModelRootLease.Acquire(root, "import");
        var settings = Load(root);
        // The catalog is initialized only when it is currently empty and labels were supplied.
        var setInitializesCatalog = settings.CatalogLabels.Count == 0 && initialCatalogLabels is not null;
        if (initialCatalogLabels is not null)
        {
            ValidateCatalog(root, initialCatalogLabels);
            // ValidateCatalog allows zero labels, so the first export additionally requires two or
            // more.
            if (initialCatalogLabels.Count < 2)
                throw new InvalidDataException("The first golden set export requires at least two distinct document labels.");
            // If the catalog already exists, the supplied labels must match it exactly, order
            // included.
            if (!setInitializesCatalog && !settings.CatalogLabels.SequenceEqual(initialCatalogLabels, StringComparer.Ordinal))
                throw new InvalidDataException("The model label catalog changed while preparing the export. Export again using its current labels.");
            // Changed only in memory here; settings.json is updated just before the staging folder
            // is moved.
            if (setInitializesCatalog) settings.CatalogLabels = initialCatalogLabels.ToList();
        }
        if (settings.CatalogLabels.Count == 0) throw new InvalidDataException("Initialize the empty model label catalog by exporting selected documents with a golden set.");
        // ToArray runs validation, cancellation and hashing for every document before anything is
        // written. The lowercase hash matches ImportText's file names.
        var normalized = documents.Select(document =>
        {
            ct.ThrowIfCancellationRequested();
            ValidateLabel(document.Label);
            if (!settings.CatalogLabels.Contains(document.Label, StringComparer.Ordinal)
                || string.IsNullOrWhiteSpace(document.Text)
                || string.IsNullOrWhiteSpace(document.TextProfile))
                throw new InvalidDataException("Training import needs a known model label, non-empty text and text profile.");
            var normalizedHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.Text))).ToLowerInvariant();
            return (Document: document, Hash: normalizedHash);
        }).ToArray();
        // Within the batch, identical text must carry one label and at most one non-blank group
        // id.
        foreach (var duplicateGroup in normalized.GroupBy(item => item.Hash))
        {
            if (duplicateGroup.Select(item => item.Document.Label).Distinct(StringComparer.Ordinal).Count() > 1)
                throw new InvalidDataException("Identical training text has conflicting labels.");
            if (duplicateGroup.Select(item => item.Document.GroupId).Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal).Count() > 1)
                throw new InvalidDataException("Identical training text has conflicting dossier/group identifiers.");
        }

        var incoming = Path.Combine(root, "data", "incoming");
        var existingFiles = Directory.Exists(incoming)
            ? Directory.GetFiles(incoming, "*.txt", SearchOption.AllDirectories) : [];
        // Every existing .txt under incoming is read and hashed. Each hash maps to the names of
        // the folders holding it, which are the label names in both the ImportText and batch
        // layouts.
        var existingHashes = existingFiles
            .Select(file => (File: file, Hash: Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(File.ReadAllText(file)))).ToLowerInvariant()))
            .GroupBy(p => p.Hash).ToDictionary(g => g.Key, g => g.Select(p => Path.GetFileName(Path.GetDirectoryName(p.File))!).Distinct().ToArray());
        foreach (var item in normalized)
            if (existingHashes.TryGetValue(item.Hash, out var labels) && labels.Any(label => label != item.Document.Label))
                throw new InvalidDataException("A selected document is already present with another training label: " + item.Document.Source);

        // One entry per hash, preferring a document that has a group id.
        var selected = normalized.GroupBy(item => item.Hash)
            .Select(group => group.OrderByDescending(item => !string.IsNullOrWhiteSpace(item.Document.GroupId)).First()).ToArray();
        // Only text not already on disk gets a new file.
        var unique = selected.Where(item => !existingHashes.ContainsKey(item.Hash)).ToArray();
        var oldMetadata = Directory.Exists(incoming)
            ? Directory.GetFiles(incoming, "designer-import.json", SearchOption.AllDirectories)
                .SelectMany(file => JsonSerializer.Deserialize<ClassifierImportMetadata[]>(File.ReadAllText(file), Json) ?? [])
                .ToArray() : [];
        // A group id that differs from one recorded in an earlier designer-import.json for the
        // same hash aborts the import.
        foreach (var item in normalized)
            if (!string.IsNullOrWhiteSpace(item.Document.GroupId) && oldMetadata.Any(m => m.Hash == item.Hash
                && !string.IsNullOrWhiteSpace(m.GroupId) && m.GroupId != item.Document.GroupId))
                throw new InvalidDataException("Conflicting dossier/group for a previously imported document: " + item.Document.Source);

        // True when any document lacks metadata with the same hash, group and text profile. A new
        // metadata file is then written even if no text is new.
        var repairExisting = normalized.Any(item => !oldMetadata.Any(m =>
            m.Hash == item.Hash && m.GroupId == item.Document.GroupId && m.TextProfile == item.Document.TextProfile));
        // Nothing to write: all documents are reported as already present.
        if (unique.Length == 0 && !repairExisting) return new ClassifierImportResult(0, normalized.Length);

        var token = "designer-" + Guid.NewGuid().ToString("N");
        var staging = Path.Combine(root, ".imports", token);
        var settingsPath = Path.Combine(root, "settings.json");
        JsonNode? oldSettings = null;
        var settingsChanged = false;
        try
        {
            Directory.CreateDirectory(staging);
            foreach (var item in unique)
            {
                ct.ThrowIfCancellationRequested();
                var labelDirectory = Path.Combine(staging, item.Document.Label);
                Directory.CreateDirectory(labelDirectory);
                File.WriteAllText(Path.Combine(labelDirectory, item.Hash + ".txt"), item.Document.Text, new UTF8Encoding(false));
            }
            // Metadata lists every selected document, including ones already on disk, so their
            // group and profile get recorded.
            WriteJson(Path.Combine(staging, "designer-import.json"), selected.Select(p => new ClassifierImportMetadata(p.Hash, p.Document.Label, p.Document.Source, p.Document.GroupId, p.Document.TextProfile)).ToArray());
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(incoming, "training_data", token);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The settings are patched as a JSON node, so other properties are written back as
            // read. The catalog key is found case-insensitively and defaults to camelCase.
            if (setInitializesCatalog)
            {
                oldSettings = JsonNode.Parse(File.ReadAllText(settingsPath))!;
                var node = oldSettings.DeepClone()!.AsObject();
                var name = node.Select(p => p.Key).FirstOrDefault(k => k.Equals("catalogLabels", StringComparison.OrdinalIgnoreCase)) ?? "catalogLabels";
                node[name] = JsonSerializer.SerializeToNode(settings.CatalogLabels, Json);
                WriteJson(settingsPath, node);
                settingsChanged = true;
            }
            // The move makes the whole batch appear at once under training_data/<token>.
            Directory.Move(staging, target);
            // The skipped count is every input not written, including in-batch duplicates.
            return new ClassifierImportResult(unique.Length, normalized.Length - unique.Length);
        }
        catch
        {
            // If settings.json was rewritten before the failure, its earlier content is written
            // back.
            if (settingsChanged) WriteJson(settingsPath, oldSettings!);
            throw;
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    /// <summary>
    /// Calls the callback synchronously for each report, so a captured error message is already set
    /// when the reporting call returns.
    /// </summary>
    private sealed class InlineProgress(Action<ProgressMessage> action) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value) => action(value);
    }
}
