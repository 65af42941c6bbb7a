/*
 * Tests cover version management on copies of the shared trained root. They check listing versions
 * with their reports, activation that keeps the previous active model and the training state,
 * rollback, and recovery from an interrupted activation recorded in .activation.json. They also
 * check importing a model with matching label order, evaluating a version over a folder of
 * labelled files, and refusing activation when a model file or the label order has changed.
 */
using System.Text.Json;
using CEClassifierModel;

namespace VeldaRo.ClassBuilder.Tests;

[Collection("trained model")]
public sealed class VersionJobTests(TrainedModelFixture model)
{
    /// <summary>
    /// Name of the fixture's published, not yet active version folder.
    /// </summary>
    private string Version => Path.GetFileName(model.Result.PublishedModelFolder);

    /// <summary>
    /// Builds paths under root/models.
    /// </summary>
    private string Models(string root, params string[] parts) => Path.Combine([root, "models", .. parts]);

    [Fact]
    public void J7_Versions_lists_published_and_active_versions_with_their_manifests()
    {
        // Working on a copy keeps the fixture root free of an active model for the other tests.
        string root = model.Copy(model.Root);
        BuilderWorkspace.Activate(root, Version);

        var versions = BuilderWorkspace.Versions(root);

        // The published version is listed first and the active model second, and only the second
        // is flagged active.
        Assert.Equal([Version, "active"], versions.Select(version => version.Name));
        Assert.True(versions.Single(version => version.Name == "active").Active);
        using JsonDocument report = JsonDocument.Parse(versions[0].Report);
        Assert.Equal("brateria-bert-optimization-v5", report.RootElement.GetProperty("algorithmVersion").GetString());
    }

    [Fact]
    public void J8_Activate_swaps_in_the_version_keeps_the_previous_one_and_moves_the_training_state()
    {
        string root = model.Copy(model.Root);
        BuilderWorkspace.Activate(root, Version);
        // The second activation turns the first active model into the previous one. previous.json
        // names the folder where it was kept.
        BuilderWorkspace.Activate(root, Version);

        using JsonDocument previous = JsonDocument.Parse(File.ReadAllText(Models(root, "previous.json")));
        Assert.True(Directory.Exists(Models(root, previous.RootElement.GetProperty("name").GetString()!)));
        Assert.True(File.Exists(Models(root, "optimized-training-state.json")));
        BertReadinessDecision readiness = new BertOptimizedTrainingCoordinator(new ClassBuilderBertOptions()).EvaluateReadiness(BuilderWorkspace.Load(root));
        // Activation also resets the feedback count. The production recipe's block is 50 and
        // nothing is pending.
        Assert.Equal("Waiting for feedback block: 0/50.", readiness.Reason);
    }

    [Fact]
    public void J9_Rollback_returns_to_the_previous_version_and_Recover_finishes_an_interrupted_activation()
    {
        string root = model.Copy(model.Root);
        BuilderWorkspace.Activate(root, Version);
        string first = File.ReadAllText(Models(root, "active", ".version.json"));
        // The marker exists only in the first active copy, so rollback can be told apart from a
        // fresh activation of the same version.
        File.WriteAllText(Models(root, "active", "marker.txt"), "first active");
        BuilderWorkspace.Activate(root, Version);

        BuilderWorkspace.Rollback(root);
        Assert.Equal("first active", File.ReadAllText(Models(root, "active", "marker.txt")));

        string backup = Models(root, "previous_interrupted");
        // Fakes an activation stopped midway: the old active folder sits at the backup path, an
        // empty active folder replaces it, and the journal names a staging folder that does not
        // exist.
        Directory.Move(Models(root, "active"), backup);
        Directory.CreateDirectory(Models(root, "active"));
        File.WriteAllText(Models(root, ".activation.json"), JsonSerializer.Serialize(new { staged = Models(root, ".activate-x"), backup, hadActive = true, oldState = (string?)null, previous = (string?)null }));
        BuilderWorkspace.Recover(root);

        // Recover put the backup back as active, then removed both the journal and previous.json.
        Assert.Equal(first, File.ReadAllText(Models(root, "active", ".version.json")));
        Assert.False(File.Exists(Models(root, ".activation.json")));
        Assert.False(File.Exists(Models(root, "previous.json")));
    }

    [Fact]
    public void J10_ImportModel_takes_a_version_with_the_same_catalog_and_refuses_another_label_order()
    {
        string root = model.NewRoot(automaticActivation: false);

        // The imported version gets a name starting with "import_" and activates with its ONNX
        // model in place.
        string imported = BuilderWorkspace.ImportModel(root, model.Result.PublishedModelFolder);
        BuilderWorkspace.Activate(root, imported);

        Assert.StartsWith("import_", imported);
        Assert.True(File.Exists(Models(root, "active", "onnx", "model.onnx")));
        string reversed = model.Roots.New("reversed");
        // A root whose catalog has the same labels in reverse order must refuse the same model.
        BuilderWorkspace.Create(reversed, model.BaseModel, ["letter", "invoice"]);
        var error = Assert.Throws<InvalidDataException>(() => BuilderWorkspace.ImportModel(reversed, model.Result.PublishedModelFolder));
        Assert.Equal("The model label order differs from this training catalog. Create a root with the model's exact label order.", error.Message);
    }

    [Fact]
    public void J11_Evaluate_gives_a_row_per_file_and_writes_a_report()
    {
        string folder = model.Roots.New("evaluation");
        foreach (string label in TrainedModelFixture.Labels)
        {
            Directory.CreateDirectory(Path.Combine(folder, label));
            // Text index 9 was never imported for training, so these are unseen files, one per
            // label folder.
            File.WriteAllText(Path.Combine(folder, label, "new.txt"), TrainedModelFixture.Text(label, 9));
        }

        var rows = BuilderWorkspace.Evaluate(model.Root, Version, folder, CancellationToken.None);

        // Rows come one per file, named by path relative to the folder, in label order.
        Assert.Equal([Path.Combine("invoice", "new.txt"), Path.Combine("letter", "new.txt")], rows.Select(row => row.File));
        Assert.All(rows, row => Assert.Equal(row.Expected, row.Suggested));
        // Confidence here is a percentage, unlike the 0–1 value of BertPrediction. Every row is
        // expected to be correct with at least 50.
        Assert.All(rows, row => Assert.InRange(row.Confidence, 50, 100));
        Assert.Single(Directory.GetFiles(Path.Combine(model.Root, "reports"), "evaluation-*.json"));
        // This leaves the invoice folder empty, and evaluating an empty set is refused.
        Directory.Delete(Path.Combine(folder, "letter"), true);
        File.Delete(Path.Combine(folder, "invoice", "new.txt"));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.Evaluate(model.Root, Version, folder, CancellationToken.None));
    }

    [Fact]
    public void Activation_refuses_a_changed_model_file_and_a_model_with_another_label_order()
    {
        string root = model.Copy(model.Root);
        // One appended space in a model file makes activation fail its file check.
        File.AppendAllText(Models(root, Version, "onnx", "config.json"), " ");
        Assert.StartsWith("Model file changed: ", Assert.Throws<InvalidDataException>(() => BuilderWorkspace.Activate(root, Version)).Message);

        string other = model.Copy(model.Root);
        string settings = Path.Combine(other, "settings.json");
        // Swaps the two labels through the temporary name "invoice2", so the settings list
        // "letter" before "invoice". Activation is refused before any active folder is made.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"invoice\",", "\"invoice2\",").Replace("\"letter\"", "\"invoice\"").Replace("\"invoice2\",", "\"letter\","));
        Assert.Throws<InvalidDataException>(() => BuilderWorkspace.Activate(other, Version));
        Assert.False(Directory.Exists(Models(other, "active")));
    }
}
