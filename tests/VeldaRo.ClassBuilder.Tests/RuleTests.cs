/*
 * Tests cover the rules that decide whether to train and which data goes where. They check
 * readiness modes and their reasons, permanent train/calibration splits that keep near-duplicates
 * and declared groups together, replay selection, recipe validation messages, catalog, label and
 * import checks, and the exclusive lease on a model root. Each test builds its own temporary roots
 * through TestRoots, and Dispose deletes them.
 */
using CEClassifierModel;

namespace VeldaRo.ClassBuilder.Tests;

public sealed class RuleTests : IDisposable
{
    private readonly TestRoots _roots = new();

    public void Dispose() => _roots.Dispose();

    /// <summary>
    /// The first count goes to invoice and the second to letter, and memo and report get no
    /// examples. Pending counts are given for invoice only. `active` lists the labels already in a
    /// model, and `trained` says whether one exists.
    /// </summary>
    private static BertTrainingInventory Inventory(int invoices, int letters, int pending, bool trained, params string[] active) => new(
        ["invoice", "letter", "memo", "report"],
        new Dictionary<string, int> { ["invoice"] = invoices, ["letter"] = letters },
        new Dictionary<string, int> { ["invoice"] = pending },
        active,
        trained);

    [Fact]
    public void Readiness_follows_required_labels_new_maturity_and_the_feedback_block()
    {
        var evaluator = new BertReadinessEvaluator();
        var recipe = new BertTrainingRecipe { MinimumExamplesPerType = 5, RetrainingBlockSize = 3, InitialCatalogFraction = 0.75 };

        // Only 2 of the 4 catalog labels reach 5 examples, and the default mode, with an
        // InitialCatalogFraction of 0.75, is expected to refuse that.
        Assert.False(evaluator.Evaluate(recipe, Inventory(5, 5, 0, false)).IsReady);
        recipe.ReadinessMode = BertReadinessMode.FixedMinimumLabels;
        Assert.True(evaluator.Evaluate(recipe, Inventory(5, 5, 0, false)).IsReady);
        // Once a model exists with only invoice active, letter, which has reached 5 examples,
        // becomes ready as a newly matured label.
        BertReadinessDecision matured = evaluator.Evaluate(recipe, Inventory(5, 5, 0, true, "invoice"));
        Assert.Equal("New label maturity reached: letter.", matured.Reason);
        // With both labels active, 2 pending items are short of the block of 3, and 3 pending
        // items make it ready.
        Assert.Equal("Waiting for feedback block: 2/3.", evaluator.Evaluate(recipe, Inventory(5, 5, 2, true, "invoice", "letter")).Reason);
        Assert.True(evaluator.Evaluate(recipe, Inventory(5, 5, 3, true, "invoice", "letter")).IsReady);
        recipe.ReadinessMode = BertReadinessMode.LegacyPerType;
        // The evaluator rejects LegacyPerType outright rather than giving a decision.
        Assert.Throws<ArgumentOutOfRangeException>(() => evaluator.Evaluate(recipe, Inventory(5, 5, 0, false)));
    }

    /// <summary>
    /// When no group is given, GroupId is set to null, with the null-forgiving operator silencing
    /// the warning.
    /// </summary>
    private static OptimizedSourceDocument Document(string id, string label, string text, string? group = null) =>
        new(id, label, text, [], []) { GroupId = group! };

    [Fact]
    public void Permanent_splits_put_train_first_then_calibration_and_keep_earlier_assignments()
    {
        // a0 already has a stored calibration assignment, which must survive the new call.
        var assignments = new Dictionary<string, OptimizedSplitAssignment>(StringComparer.Ordinal)
        {
            ["a0"] = new("invoice", "calibration")
        };
        OptimizedSourceDocument[] documents = Enumerable.Range(0, 6)
            .Select(index => Document("a" + index, "invoice", $"unique words number {index} in document {index * 7} alpha{index}"))
            .ToArray();

        var rows = BertOptimizedTrainingCoordinator.AssignPermanentSplits(documents, assignments);

        // a0 keeps its stored calibration split. The new documents fill train first (a1–a4) and
        // then calibration (a5).
        Assert.Equal(["calibration", "train", "train", "train", "train", "calibration"], rows.Select(row => row.Split));
        // A stored assignment records its label, so a0 returning as letter contradicts the stored
        // invoice row and is refused.
        Assert.Throws<InvalidDataException>(() => BertOptimizedTrainingCoordinator.AssignPermanentSplits(
            [Document("a0", "letter", "relabelled")], assignments));
    }

    [Fact]
    public void Permanent_splits_keep_near_duplicates_and_declared_groups_together()
    {
        // b2 is this text plus a trailing space, a near-duplicate of b1. b0 and b3 share the
        // "dossier" group.
        string text = "the quick brown fox jumps over the lazy dog near the river bank today";
        var assignments = new Dictionary<string, OptimizedSplitAssignment>(StringComparer.Ordinal)
        {
            ["b0"] = new("invoice", "train"),
            ["b1"] = new("invoice", "calibration")
        };
        OptimizedSourceDocument[] documents =
        [
            Document("b0", "invoice", "first document of the set", "dossier"),
            Document("b1", "invoice", text),
            Document("b2", "invoice", text + " "),
            Document("b3", "invoice", "completely different content here", "dossier")
        ];

        var rows = BertOptimizedTrainingCoordinator.AssignPermanentSplits(documents, assignments).ToDictionary(row => row.Id, row => row.Split);

        // b2 follows its near-duplicate b1 into calibration, and b3 follows its group mate b0 into
        // train, even though their texts differ.
        Assert.Equal("calibration", rows["b2"]);
        Assert.Equal("train", rows["b3"]);
        // Storing b3 as calibration puts one group across both splits, which is refused.
        assignments["b3"] = new("invoice", "calibration");
        Assert.Throws<InvalidDataException>(() => BertOptimizedTrainingCoordinator.AssignPermanentSplits(documents, assignments));
    }

    [Fact]
    public void Replay_takes_the_first_ids_or_the_most_diverse_texts()
    {
        // The first two texts share five words and form a near-duplicate pair. The other two are
        // unlike them and unlike each other.
        string[] texts = ["alpha beta gamma delta epsilon", "alpha beta gamma delta epsilon zeta", "one two three four five six seven", "red green blue"];
        // The id is the text's position in the array, so the StableContentId order can be
        // predicted.
        string Id(string text) => "id" + Array.IndexOf(texts, text);

        // Stable selection is given the texts in reverse yet returns ids 0 and 1, so it orders by
        // id, not input. Diverse selection is told texts[0] is already present, so its
        // near-duplicate texts[1] is not taken.
        var stable = BertReplaySelector.SelectHistorical(texts.Reverse(), [], 2, BertReplaySelectionStrategy.StableContentId, Id, BertTextFingerprint.ComputeSimHash);
        var diverse = BertReplaySelector.SelectHistorical(texts, [texts[0]], 2, BertReplaySelectionStrategy.SimHashDiversity, Id, BertTextFingerprint.ComputeSimHash);

        Assert.Equal([texts[0], texts[1]], stable);
        Assert.DoesNotContain(texts[1], diverse);
        Assert.Equal(2, diverse.Count);
    }

    [Theory]
    [InlineData("MinimumExamplesPerType must be at least 2.")]
    [InlineData("HardNegativeReplayPerLabel must be between zero and BalancedReplayPerLabel.")]
    [InlineData("EffectiveBatchSize must be at least PerDeviceBatchSize.")]
    [InlineData("RandomWindowTrain cannot be combined with document-level loss.")]
    [InlineData("ONNX quantization requires ConvertToOnnx.")]
    public void Recipe_validation_refuses_inconsistent_settings(string message)
    {
        // The production preset is expected to validate, and each case then breaks exactly one
        // rule. The first four letters of the message choose which rule to break.
        BertTrainingRecipe recipe = BertTrainingRecipe.CreateValidatedProductionRecipe("models/base");
        switch (message[..4])
        {
            case "Mini": recipe.MinimumExamplesPerType = 1; break;
            case "Hard": recipe.HardNegativeReplayPerLabel = recipe.BalancedReplayPerLabel + 1; break;
            case "Effe": recipe.EffectiveBatchSize = recipe.PerDeviceBatchSize - 1; break;
            case "Rand": recipe.WindowStrategy = BertWindowStrategy.RandomWindowTrain; break;
            // The remaining case turns on dynamic int8 ONNX quantization while switching ONNX
            // conversion off.
            default: recipe.OnnxQuantization = BertOnnxQuantization.DynamicInt8; recipe.ConvertToOnnx = false; break;
        }

        Assert.Equal(message, Assert.Throws<InvalidOperationException>(recipe.Validate).Message);
    }

    [Fact]
    public void Catalog_and_labels_are_validated()
    {
        string root = _roots.New("root");
        BuilderWorkspace.Create(root, _roots.PlaceholderBaseModel(), []);

        // A catalog of one label is refused, as are labels equal when case is ignored, a label
        // with a slash, and a label with leading space.
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ValidateCatalog(root, ["invoice"]));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ValidateCatalog(root, ["invoice", "Invoice"]));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ValidateCatalog(root, ["invoice", "a/b"]));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ValidateCatalog(root, ["invoice", " letter"]));
        // The third argument sets the catalog of the root, which was created empty. Once documents
        // exist, clearing the catalog is refused.
        BuilderWorkspace.ImportBatch(root, [new("invoice", "text", "a.txt", "", "plain"), new("letter", "other", "b.txt", "", "plain")], ["invoice", "letter"]);
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ValidateCatalog(root, []));
        // A model with no labels, or with labels that clash by case, is refused. Catalog labels
        // the model lacks are named in the message.
        Assert.Throws<InvalidDataException>(() => ClassLocatorModelContractInspector.ValidateLabels(new([]), []));
        Assert.Throws<InvalidDataException>(() => ClassLocatorModelContractInspector.ValidateLabels(new(["invoice", "Invoice", "letter"]), ["invoice", "letter"]));
        Assert.Equal("The model is missing catalog labels: memo.", Assert.Throws<InvalidDataException>(() =>
            ClassLocatorModelContractInspector.ValidateLabels(new(["invoice", "letter"]), ["invoice", "letter", "memo"])).Message);
    }

    [Fact]
    public void Imports_refuse_conflicting_labels_unknown_labels_and_empty_text()
    {
        string root = _roots.New("root");
        BuilderWorkspace.Create(root, _roots.PlaceholderBaseModel(), ["invoice", "letter"]);
        // This stored text makes the same text under another label a conflict, in single imports
        // and in batches alike.
        BuilderWorkspace.ImportText(root, "invoice", "total amount due");

        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ImportText(root, "letter", "total amount due"));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ImportText(root, "memo", "a memo"));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ImportText(root, "letter", " "));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ImportBatch(root, [new("letter", "total amount due", "a.txt", "", "plain")]));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ImportBatch(root, [new("letter", "same", "a.txt", "", "plain"), new("invoice", "same", "b.txt", "", "plain")]));
        // The same text twice under one label but in different groups, g1 and g2, is also refused.
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ImportBatch(root, [new("letter", "same", "a.txt", "g1", "plain"), new("letter", "same", "b.txt", "g2", "plain")]));
    }

    [Fact]
    public void Root_lease_is_held_by_one_host_at_a_time()
    {
        string root = _roots.New("root");
        // The first lease is held until the using block ends. Within it, a second host is refused,
        // and afterwards that host acquires the lease and reports its name.
        using (ClassBuilderModelRootLease.Acquire(root, "first"))
        {
            var error = Assert.Throws<InvalidOperationException>(() => ClassBuilderModelRootLease.Acquire(root, "second"));
            Assert.Contains("already managed by another host", error.Message);
        }
        using ClassBuilderModelRootLease again = ClassBuilderModelRootLease.Acquire(root, "second");
        Assert.Equal("second", again.HostName);
    }
}
