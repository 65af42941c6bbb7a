/*
 * Tests cover the training job end to end against the shared trained model. They check the
 * published candidate and the refusal to retrain unchanged data, automatic activation followed by
 * live predictions, error text from a failing Python step, and rejection of a candidate whose ONNX
 * parity metrics fail. One test checks that publishing a step's output directory keeps the old
 * output until a new one is in place. CopyingRunner stands in for the Python step by copying the
 * fixture's model and editing its manifest.
 */
using System.Text.Json;
using CEClassifierModel;

namespace VeldaRo.ClassBuilder.Tests;

[Collection("trained model")]
public sealed class TrainingJobTests(TrainedModelFixture model)
{
    [Fact]
    public async Task J6_TrainAsync_publishes_one_candidate_per_dataset_and_recipe()
    {
        // The fixture trained with automatic activation off, so a version_ folder exists but no
        // active model does.
        Assert.True(File.Exists(Path.Combine(model.Result.PublishedModelFolder, "benchmark-manifest.json")));
        Assert.StartsWith("version_", Path.GetFileName(model.Result.PublishedModelFolder));
        Assert.False(Directory.Exists(Path.Combine(model.Root, "models", "active")));

        // Retraining an unchanged dataset with the same recipe is refused and does not build a
        // second candidate.
        BertOptimizedTrainingResult again = await model.Train(model.Root);

        Assert.False(again.Success);
        Assert.Equal("This dataset and recipe already produced a candidate; activate it or import new data.", again.Reason);
    }

    [Fact]
    public async Task J6_TrainAsync_with_AutomaticActivation_activates_the_candidate_which_classifies_new_text()
    {
        string root = model.NewRoot(automaticActivation: true);

        BertOptimizedTrainingResult result = await model.Train(root);

        Assert.True(result.Success, result.Reason);
        using JsonDocument state = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "models", "optimized-training-state.json")));
        // 16 = the 8 texts per label that NewRoot imported, all recorded as applied.
        Assert.Equal(16, state.RootElement.GetProperty("appliedDocumentIds").GetArrayLength());
        // Loads the "active" version and checks the top row for texts made only of each label's
        // words.
        using var snapshot = new BertModelSnapshot(root, "active");
        Assert.Equal("letter", snapshot.Predict("dear madam thank you kind regards yours sincerely").First().DocumentType);
        Assert.Equal("invoice", snapshot.Predict("the total amount due in euro vat paid").First().DocumentType);
    }

    [Fact]
    public async Task A_failing_training_script_reports_its_last_error_line()
    {
        string root = model.NewRoot(automaticActivation: false);
        // Corrupt weights make the script exit with code 1. Its last error line is passed through
        // after a fixed prefix.
        File.WriteAllText(Path.Combine(root, "models", "base", "pytorch_model.bin"), "not weights");

        BertOptimizedTrainingResult result = await model.Train(root);

        Assert.False(result.Success);
        Assert.StartsWith("Optimized BERT training failed with exit code 1: BERT optimization failed:", result.Reason);
    }

    [Fact]
    public async Task A_candidate_whose_onnx_parity_failed_is_rejected()
    {
        string root = model.NewRoot(automaticActivation: false);
        var runner = new CopyingRunner(model);

        // The coordinator is given the fake runner instead of the Python process, so only the
        // parity check on the copied model decides the outcome.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new BertOptimizedTrainingCoordinator(new ClassBuilderBertOptions(), runner).ProcessModelAsync(BuilderWorkspace.Load(root), CancellationToken.None));

        Assert.StartsWith("Optimized BERT ONNX parity validation failed: 1/2 top-1 matches", error.Message);
        // After the rejection, no version is left in the root.
        Assert.Empty(BuilderWorkspace.Versions(root));
    }

    [Fact]
    public async Task Publishing_the_step_output_keeps_the_previous_output_until_the_new_one_is_in_place()
    {
        string published = Path.Combine(model.Roots.New("event"), "operation");
        Directory.CreateDirectory(published);
        File.WriteAllText(Path.Combine(published, "result.json"), "previous");
        // After 250 ms the token cancels the publish, which keeps retrying because the staging
        // folder never exists.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            BertOptimizationProcessRunner.PublishDirectoryWithRetryAsync(published + ".staging-gone", published, cancel.Token));

        // The cancelled publish left the previous output untouched.
        Assert.Equal("previous", File.ReadAllText(Path.Combine(published, "result.json")));
        string staging = Directory.CreateDirectory(published + ".staging-new").FullName;
        File.WriteAllText(Path.Combine(staging, "result.json"), "new");
        await BertOptimizationProcessRunner.PublishDirectoryWithRetryAsync(staging, published, CancellationToken.None);
        Assert.Equal("new", File.ReadAllText(Path.Combine(published, "result.json")));
        // After a real publish, only the published folder is left beside it; neither staging nor
        // any backup remains.
        Assert.Equal([published], Directory.GetDirectories(Path.GetDirectoryName(published)!));
    }

    /// <summary>Leaves a trained model as the step's output, with parity metrics that miss one document.</summary>
    private sealed class CopyingRunner(TrainedModelFixture trained) : IBertOptimizationProcessRunner
    {
        public Task<BertOptimizationProcessResult> RunAsync(BertOptimizationProcessRequest request, CancellationToken cancellationToken)
        {
            // Copies the fixture's published model into the step's output "model" folder, as the
            // Python step would produce it.
            string model = trained.Copy(trained.Result.PublishedModelFolder, Path.Combine(request.OutputFolder, "model"));
            string manifest = Path.Combine(model, "benchmark-manifest.json");
            var values = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(manifest))!;
            // 2 documents with 1 top-1 match give the "1/2" parity failure that the test expects.
            values["onnxValidation"] = new System.Text.Json.Nodes.JsonObject { ["documents"] = 2, ["top1Matches"] = 1, ["maximumAbsoluteLogitDifference"] = 0.0 };
            File.WriteAllText(manifest, values.ToJsonString());
            // The step is reported as successful, so it is the manifest check that must reject the
            // copied model.
            return Task.FromResult(new BertOptimizationProcessResult(true, false, 0, TimeSpan.Zero, request.OutputFolder, "", ""));
        }
    }
}
