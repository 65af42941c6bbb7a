/*
 * Trains one real model per test run and shares it with every test in the "trained model"
 * collection. Construction writes ten synthetic texts per label, builds a small base model from
 * them with a Python script, creates a root with automatic activation off, and runs the full
 * training. It fails at once if training does not succeed. Tests copy the root, or make new roots
 * with NewRoot, so the shared published version stays as built. Dispose deletes every folder
 * through Roots.
 */
using System.Diagnostics;
using CECommon.Structures;

namespace VeldaRo.ClassBuilder.Tests;

/// <summary>One model trained by the real training step per test run: a root with a published, not yet active version.</summary>
public sealed class TrainedModelFixture : IDisposable
{
    /// <summary>
    /// Tests compare this order against catalog and model label order.
    /// </summary>
    public static readonly string[] Labels = ["invoice", "letter"];

    /// <summary>
    /// Each label has ten words of its own, and the two lists share none, so a text's words alone
    /// show its label.
    /// </summary>
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["invoice"] = ["invoice", "amount", "total", "due", "payment", "vat", "price", "euro", "paid", "balance"],
        ["letter"] = ["dear", "sir", "regards", "sincerely", "madam", "yours", "thank", "writing", "hope", "kind"]
    };

    public TestRoots Roots { get; } = new();
    public string Repository { get; } = FindRepository();
    /// <summary>
    /// Assumes the repository's virtual environment in the bin layout that Unix-like systems use.
    /// </summary>
    public string Python => Path.Combine(Repository, ".venv", "bin", "python");
    public string BaseModel { get; }
    public string Root { get; }
    public BertOptimizedTrainingResult Result { get; }

    public TrainedModelFixture()
    {
        // Indexes 0–9 are written for the base model, but NewRoot imports only 0–7. Index 9 stays
        // unseen for evaluation.
        string texts = Roots.New("texts");
        foreach (string label in Labels)
            for (int index = 0; index < 10; index++)
            {
                Directory.CreateDirectory(Path.Combine(texts, label));
                // The word for each position is taken at (index·7 + position·(index%3+1)) % 10.
                // For index 0 that is positions 0–11 mod 10: the ten invoice words, then "invoice
                // amount".
                File.WriteAllText(Path.Combine(texts, label, index + ".txt"), Text(label, index));
            }
        BaseModel = Roots.New("base");
        RunPython(Path.Combine(Repository, "stubs", "make_base_model.py"), BaseModel, texts);
        Root = NewRoot(automaticActivation: false);
        // A constructor cannot await, so training is blocked on until it finishes.
        Result = Train(Root).GetAwaiter().GetResult();
        Assert.True(Result.Success, Result.Reason);
    }

    /// <summary>A document of a label: words of its own vocabulary in an order that the index picks.</summary>
    public static string Text(string label, int index) =>
        string.Join(' ', Enumerable.Range(0, 12).Select(position => Words[label][(index * 7 + position * (index % 3 + 1)) % Words[label].Length]));

    public string NewRoot(bool automaticActivation)
    {
        string root = Roots.New("root");
        BuilderWorkspace.Create(root, BaseModel, Labels);
        ModelSettings settings = BuilderWorkspace.Load(root);
        settings.AutomaticActivation = automaticActivation;
        // The production preset is pointed at this root's base copy. The values below scale it
        // down for 16 tiny texts. Effective and per-device batch sizes are set equal because
        // validation needs effective ≥ per-device.
        BertTrainingRecipe recipe = BertTrainingRecipe.CreateValidatedProductionRecipe(Path.Combine(root, "models", "base"));
        recipe.LearningRate = 0.01;
        recipe.MaximumEpochs = 15;
        recipe.EarlyStoppingPatience = 3;
        recipe.PerDeviceBatchSize = recipe.EffectiveBatchSize = 2;
        recipe.MinimumThresholdAcceptances = 1;
        settings.OptimizationRecipe = recipe;
        BuilderWorkspace.Save(root, settings);
        // 8 texts per label make 16 documents, the count that the training state is later expected
        // to list.
        foreach (string label in Labels)
            for (int index = 0; index < 8; index++)
                BuilderWorkspace.ImportText(root, label, Text(label, index));
        return root;
    }

    public Task<BertOptimizedTrainingResult> Train(string root) =>
        BuilderWorkspace.TrainAsync(root, Python, new Progress<ProgressMessage>(), CancellationToken.None);

    /// <summary>
    /// Rebuilds the tree file by file. File.Copy does not overwrite, so the target files must not
    /// already exist, and empty folders are not copied.
    /// </summary>
    public string Copy(string source, string? target = null)
    {
        target ??= Roots.New("copy");
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return target;
    }

    private void RunPython(params string[] arguments)
    {
        var start = new ProcessStartInfo(Python) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)!;
        // The combined output becomes the assertion message when the script exits non-zero.
        string error = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    private static string FindRepository()
    {
        string? folder = AppContext.BaseDirectory;
        // Climbs from the test binaries toward the file system root until it finds the folder
        // holding setup.sh.
        while (folder is not null && !File.Exists(Path.Combine(folder, "setup.sh")))
            folder = Path.GetDirectoryName(folder);
        return folder ?? throw new DirectoryNotFoundException("Run the tests inside the repository, after setup.sh.");
    }

    public void Dispose() => Roots.Dispose();
}

/// <summary>
/// Tests that name this collection share one TrainedModelFixture instance.
/// </summary>
[CollectionDefinition("trained model")]
public sealed class TrainedModelCollection : ICollectionFixture<TrainedModelFixture>;
