/*
 * Tests cover the workspace jobs on roots built from a placeholder base model, so no real training
 * runs. They check creating a root and saving and loading a recipe with a relative base path, and
 * imports that carry feedback through to the request the training step receives. They also check
 * batch import that sets an empty catalog and skips repeats, and readiness as labels mature.
 * RecordingRunner captures the training request and reports a failed step.
 */
using System.Text.Json;
using CECommon.Structures;

namespace VeldaRo.ClassBuilder.Tests;

public sealed class WorkspaceJobTests : IDisposable
{
    private readonly TestRoots _roots = new();

    public void Dispose() => _roots.Dispose();

    /// <summary>
    /// The placeholder base model only has to exist; it is never trained.
    /// </summary>
    private string CreateRoot(params string[] labels)
    {
        string root = _roots.New("root");
        BuilderWorkspace.Create(root, _roots.PlaceholderBaseModel(), labels);
        return root;
    }

    [Fact]
    public void J1_Create_makes_a_root_with_base_model_catalog_and_settings()
    {
        string root = CreateRoot("invoice", "letter");

        ModelSettings settings = BuilderWorkspace.Load(root);

        Assert.Equal(["invoice", "letter"], settings.CatalogLabels);
        Assert.Equal(Path.Combine(root, "models", "base"), settings.OptimizationRecipe!.BaseModelPath);
        Assert.True(File.Exists(Path.Combine(root, "models", "base", "pytorch_model.bin")));
        // Create makes an incoming folder per catalog label. A second Create on the same root
        // fails with IOException.
        Assert.True(Directory.Exists(Path.Combine(root, "data", "incoming", "training_data", "letter")));
        Assert.Throws<IOException>(() => BuilderWorkspace.Create(root, _roots.PlaceholderBaseModel(), []));
    }

    [Fact]
    public void J2_Recipe_preset_is_saved_and_loaded_with_its_base_model_path_kept_relative()
    {
        string root = CreateRoot("invoice", "letter");
        ModelSettings settings = BuilderWorkspace.Load(root);
        settings.OptimizationRecipe = BertTrainingRecipe.CreateValidatedProductionRecipe(Path.Combine(root, "models", "base"));

        BuilderWorkspace.Save(root, settings);

        using JsonDocument saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "settings.json")));
        // The base model path is stored relative to the root and becomes absolute again on load.
        Assert.Equal(Path.Combine("models", "base"), saved.RootElement.GetProperty("optimizationRecipe").GetProperty("baseModelPath").GetString());
        BertTrainingRecipe loaded = BuilderWorkspace.Load(root).OptimizationRecipe!;
        Assert.Equal("robbert-base-first2last-docloss-margin-errorguard-replay50-v2", loaded.Name);
        Assert.Equal(BertWindowStrategy.FirstTwoLast, loaded.WindowStrategy);
        Assert.Equal(Path.Combine(root, "models", "base"), loaded.BaseModelPath);
    }

    [Fact]
    public async Task J3_ImportText_stores_the_document_and_its_feedback_which_training_hands_on()
    {
        string root = CreateRoot("invoice", "letter");

        // Imports invoice text together with feedback that a letter suggestion at 0.8 was given,
        // and returns the stored file's path.
        string stored = BuilderWorkspace.ImportText(root, "invoice", "total amount due", "letter", 0.8);

        Assert.Equal("total amount due", File.ReadAllText(stored));
        Assert.Equal(Path.Combine(root, "data", "incoming", "training_data", "invoice"), Path.GetDirectoryName(stored));
        var runner = new RecordingRunner();
        ModelSettings settings = BuilderWorkspace.Load(root);
        // The lower minimum is changed only in memory and takes effect because this settings
        // object is passed straight to ProcessModelAsync.
        settings.OptimizationRecipe!.MinimumExamplesPerType = 2;
        foreach (string text in new[] { "amount paid", "invoice number" })
            BuilderWorkspace.ImportText(root, "invoice", text);
        foreach (string text in new[] { "dear sir", "kind regards" })
            BuilderWorkspace.ImportText(root, "letter", text);
        // RecordingRunner reports a failed step, and the test awaits the result without expecting
        // an exception.
        await new BertOptimizedTrainingCoordinator(new ClassBuilderBertOptions(), runner).ProcessModelAsync(settings, CancellationToken.None);
        JsonElement feedback = Assert.Single(runner.Request!.RootElement.GetProperty("confidenceFeedback").EnumerateArray());
        Assert.Equal("letter", feedback.GetProperty("suggestedLabel").GetString());
        Assert.Equal(0.8, feedback.GetProperty("confidence").GetDouble());
        Assert.False(feedback.GetProperty("correct").GetBoolean());
        // 3 invoice texts plus 2 letter texts give 5 lines in the documents file.
        Assert.Equal(5, File.ReadLines(runner.Request.RootElement.GetProperty("documentsPath").GetString()!).Count());
    }

    [Fact]
    public void J4_ImportBatch_sets_the_catalog_of_an_empty_root_and_skips_duplicates()
    {
        string root = CreateRoot();
        ClassifierTrainingImport[] documents =
        [
            new("invoice", "total amount due", "a.txt", "", "plain"),
            new("letter", "dear sir", "b.txt", "", "plain")
        ];

        // The first batch sets the catalog and stores both documents. The same batch again stores
        // none and counts 2 as skipped.
        ClassifierImportResult first = BuilderWorkspace.ImportBatch(root, documents, ["invoice", "letter"]);
        ClassifierImportResult second = BuilderWorkspace.ImportBatch(root, documents);

        Assert.Equal(new ClassifierImportResult(2, 0), first);
        Assert.Equal(new ClassifierImportResult(0, 2), second);
        Assert.Equal(["invoice", "letter"], BuilderWorkspace.Load(root).CatalogLabels);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(root, "data", "incoming", "training_data"), "*.txt", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void J5_Readiness_reports_not_ready_then_ready_once_enough_labels_mature()
    {
        string root = CreateRoot("invoice", "letter");
        ModelSettings settings = BuilderWorkspace.Load(root);
        // The minimum is saved here, because EvaluateReadiness reads freshly loaded settings.
        settings.OptimizationRecipe!.MinimumExamplesPerType = 2;
        BuilderWorkspace.Save(root, settings);
        var coordinator = new BertOptimizedTrainingCoordinator(new ClassBuilderBertOptions());
        BuilderWorkspace.ImportText(root, "invoice", "total amount due");
        BuilderWorkspace.ImportText(root, "invoice", "amount paid");

        BertReadinessDecision before = coordinator.EvaluateReadiness(BuilderWorkspace.Load(root));
        BuilderWorkspace.ImportText(root, "letter", "dear sir");
        BuilderWorkspace.ImportText(root, "letter", "kind regards");
        BertReadinessDecision after = coordinator.EvaluateReadiness(BuilderWorkspace.Load(root));

        Assert.False(before.IsReady);
        // After two invoice texts, only 1 of the 2 labels has reached 2 examples.
        Assert.Equal("Initial readiness not reached: 1/2 labels have at least 2 examples.", before.Reason);
        Assert.True(after.IsReady);
        Assert.Equal(["invoice", "letter"], after.MatureLabels);
        // All 4 imported texts count as pending, since no model has been trained.
        Assert.Equal(4, after.PendingTotal);
    }

    /// <summary>Keeps the request that the coordinator hands to the training step, and fails the step.</summary>
    private sealed class RecordingRunner : IBertOptimizationProcessRunner
    {
        /// <summary>
        /// Set by RunAsync from the request file's JSON, so tests can inspect what the coordinator
        /// sent.
        /// </summary>
        public JsonDocument? Request { get; private set; }

        public Task<BertOptimizationProcessResult> RunAsync(BertOptimizationProcessRequest request, CancellationToken cancellationToken)
        {
            Request = JsonDocument.Parse(File.ReadAllText(request.RequestFile));
            // A failed step with exit code 1 and the message "stopped by test".
            return Task.FromResult(new BertOptimizationProcessResult(false, false, 1, TimeSpan.Zero, request.OutputFolder, "", "stopped by test"));
        }
    }
}
