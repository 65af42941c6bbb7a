/*
 * Turns command-line arguments into one library call each, mostly on BuilderWorkspace, and prints
 * one line of the result. Main hands the arguments to RunAsync, which matches the whole array
 * against list patterns and runs the first case that fits. When nothing fits, RunAsync returns
 * false and Main prints the usage text. Any exception a command throws is caught in Main, and its
 * message goes to standard error. Training progress reaches the console through the nested
 * ConsoleProgress.
 */
using CECommon.Structures;

namespace VeldaRo.Examples;

/// <summary>One command per ClassBuilder job: each a thin call into the library and a print of what came back.</summary>
public static class Program
{
    private const string Usage = """
        Usage:
          create ROOT BASE [LABEL...]
          recipe ROOT production
          recipe ROOT screening N
          import ROOT LABEL FILE [SUGGESTION CONFIDENCE]
          import-batch ROOT FOLDER
          readiness ROOT
          train ROOT PYTHON
          versions ROOT
          activate ROOT VERSION
          rollback ROOT
          recover ROOT
          import-model ROOT SOURCE
          evaluate ROOT VERSION FOLDER
        """;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            // Exit codes are 0 when a command ran, 2 when the arguments match no command (the
            // usage text is printed), and 1 when a command threw.
            return await RunAsync(args) ? 0 : Fail(Usage, 2);
        }
        catch (Exception ex)
        {
            return Fail(ex.Message, 1);
        }
    }

    private static async Task<bool> RunAsync(string[] args)
    {
        switch (args)
        {
            // The trailing slice takes every remaining argument and may be empty, so "create r
            // base A B" gives labels A and B, and "create r base" gives an empty catalog.
            case ["create", var root, var baseModel, .. var labels]:
                BuilderWorkspace.Create(root, baseModel, labels);
                Console.WriteLine($"Created '{root}' with {(labels.Length == 0 ? "an empty catalog" : "labels: " + string.Join(", ", labels))}.");
                return true;
            // In the guard, && binds tighter than ||, so it reads as "production with no index" or
            // "screening with exactly one index"; any other shape falls to default and prints
            // usage. A non-numeric or out-of-range N throws and ends with exit code 1.
            case ["recipe", var root, var preset, .. var index] when preset == "production" && index.Length == 0 || preset == "screening" && index.Length == 1:
                ModelSettings settings = BuilderWorkspace.Load(root);
                string basePath = Path.Combine(Path.GetFullPath(root), "models", "base");
                // The settings are loaded, changed and saved back, so the chosen recipe persists
                // in the workspace. Every recipe is built against ROOT/models/base, with ROOT made
                // absolute.
                settings.OptimizationRecipe = preset == "production"
                    ? BertTrainingRecipe.CreateValidatedProductionRecipe(basePath)
                    : BertTrainingRecipe.CreateScreeningRecipes(basePath, basePath, basePath)[int.Parse(index.Single())];
                BuilderWorkspace.Save(root, settings);
                Console.WriteLine($"Recipe '{settings.OptimizationRecipe.Name}' saved.");
                return true;
            // Feedback must be either absent or both a suggestion and a confidence; one or three
            // extra arguments print usage. The confidence is parsed with the invariant culture, so
            // "0.85" reads the same in every locale.
            case ["import", var root, var label, var file, .. var feedback] when feedback.Length is 0 or 2:
                string stored = feedback.Length == 0
                    ? BuilderWorkspace.ImportText(root, label, File.ReadAllText(file))
                    : BuilderWorkspace.ImportText(root, label, File.ReadAllText(file), feedback[0], double.Parse(feedback[1], System.Globalization.CultureInfo.InvariantCulture));
                Console.WriteLine($"Imported as '{stored}'.");
                return true;
            case ["import-batch", var root, var folder]:
                ClassifierTrainingImport[] documents = Directory.EnumerateDirectories(folder).Order()
                    .SelectMany(label => Directory.EnumerateFiles(label, "*.txt").Order()
                        .Select(file => new ClassifierTrainingImport(Path.GetFileName(label), File.ReadAllText(file), Path.GetRelativePath(folder, file), "", "text")))
                    .ToArray();
                string[] catalog = documents.Select(document => document.Label).Distinct().ToArray();
                // The label list taken from the folder names is passed only while the workspace
                // catalog is still empty, so the first batch import defines the catalog; otherwise
                // null is passed.
                ClassifierImportResult result = BuilderWorkspace.ImportBatch(root, documents, BuilderWorkspace.Load(root).CatalogLabels.Count == 0 ? catalog : null);
                Console.WriteLine($"Imported {result.Imported} documents; {result.Duplicates} were already there.");
                return true;
            case ["readiness", var root]:
                // Readiness is judged with default ClassBuilderBertOptions against the saved
                // settings.
                BertReadinessDecision readiness = new BertOptimizedTrainingCoordinator(new ClassBuilderBertOptions()).EvaluateReadiness(BuilderWorkspace.Load(root));
                Console.WriteLine($"{(readiness.IsReady ? "Ready" : "Not ready")}: {readiness.Reason}");
                return true;
            case ["train", var root, var python]:
                // Training cannot be cancelled from here. The version name printed is the last
                // segment of the published folder, and it appears only on success.
                BertOptimizedTrainingResult trained = await BuilderWorkspace.TrainAsync(root, python, new ConsoleProgress(), CancellationToken.None);
                Console.WriteLine($"{(trained.Success ? "Trained" : "Not trained")}: {trained.Reason}{(trained.Success ? $" Version: {Path.GetFileName(trained.PublishedModelFolder)}" : "")}");
                return true;
            case ["versions", var root]:
                foreach (BuilderVersion version in BuilderWorkspace.Versions(root))
                    Console.WriteLine($"{version.Name}{(version.Active ? " (active)" : "")}{Environment.NewLine}{version.Report}");
                return true;
            case ["activate", var root, var version]:
                BuilderWorkspace.Activate(root, version);
                Console.WriteLine($"Activated {version}.");
                return true;
            case ["rollback", var root]:
                BuilderWorkspace.Rollback(root);
                Console.WriteLine("Rolled back to the previous version.");
                return true;
            case ["recover", var root]:
                BuilderWorkspace.Recover(root);
                Console.WriteLine("No activation is left half-way.");
                return true;
            case ["import-model", var root, var source]:
                Console.WriteLine($"Imported as {BuilderWorkspace.ImportModel(root, source)}.");
                return true;
            case ["evaluate", var root, var version, var folder]:
                // Prints one line per evaluated file, then the number of rows whose expected label
                // equals the suggestion, e.g. "8/10 correct".
                var rows = BuilderWorkspace.Evaluate(root, version, folder, CancellationToken.None);
                foreach (EvaluationRow row in rows)
                    Console.WriteLine($"{row.File}: expected {row.Expected}, suggested {row.Suggested} ({row.Confidence:F1}%){(row.Accepted ? ", accepted" : "")}");
                Console.WriteLine($"{rows.Count(row => row.Expected == row.Suggested)}/{rows.Count} correct; report written under {Path.Combine(root, "reports")}.");
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Writes the message to standard error and returns the exit code for Main.
    /// </summary>
    private static int Fail(string message, int code)
    {
        Console.Error.WriteLine(message);
        return code;
    }

    /// <summary>
    /// Prints only each message's text; the percent and the message type are ignored.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value) => Console.WriteLine(value.Text);
    }
}
