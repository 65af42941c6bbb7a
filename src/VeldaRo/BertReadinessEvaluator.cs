/*
 * Decides whether a BERT training run should start, using per-label example counts. Evaluate
 * resolves how many labels must be mature, finds the catalog labels that meet the per-type
 * minimum, and checks which of them are not yet active. It then applies one of three rules in
 * order: initial readiness when no trained model exists, a newly mature label, or a large enough
 * block of pending feedback.
 */
namespace VeldaRo;

public sealed record BertTrainingInventory(
    IReadOnlyList<string> CatalogLabels,
    IReadOnlyDictionary<string, int> CumulativeExamples,
    IReadOnlyDictionary<string, int> PendingExamples,
    IReadOnlyCollection<string> ActiveLabels,
    bool HasTrainedModel);

public sealed record BertReadinessDecision(
    bool IsReady,
    string Reason,
    int RequiredLabels,
    IReadOnlyList<string> MatureLabels,
    IReadOnlyList<string> NewlyMatureLabels,
    int PendingTotal);

public sealed class BertReadinessEvaluator
{
    public BertReadinessDecision Evaluate(BertTrainingRecipe recipe, BertTrainingInventory inventory)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(inventory);

        if (inventory.CatalogLabels.Count < 2)
            throw new InvalidOperationException("BERT training requires at least two catalog labels.");

        // Resolved before any counting, so every returned decision carries the same required count
        // whichever rule decides it.
        var requiredLabels = ResolveRequiredLabels(recipe, inventory.CatalogLabels.Count);
        var matureLabels = inventory.CatalogLabels
            .Where(label => GetCount(inventory.CumulativeExamples, label) >= recipe.MinimumExamplesPerType)
            .OrderBy(label => label, StringComparer.Ordinal)
            .ToArray();
        var active = inventory.ActiveLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Active labels are matched case-insensitively, so a mature label that differs from an
        // active one only by case does not count as new.
        var newlyMature = matureLabels.Where(label => !active.Contains(label)).ToArray();
        var pendingTotal = inventory.PendingExamples.Values.Sum();

        if (!inventory.HasTrainedModel)
        {
            // Without a trained model, only the mature-label count decides readiness, whatever the
            // pending total. For example, 3 mature labels against 3 required is ready.
            var ready = matureLabels.Length >= requiredLabels;
            return new(
                ready,
                ready
                    ? $"Initial readiness reached: {matureLabels.Length}/{requiredLabels} labels have at least {recipe.MinimumExamplesPerType} examples."
                    : $"Initial readiness not reached: {matureLabels.Length}/{requiredLabels} labels have at least {recipe.MinimumExamplesPerType} examples.",
                requiredLabels,
                matureLabels,
                newlyMature,
                pendingTotal);
        }

        // This rule outranks the feedback block, so a newly mature label triggers training even
        // with no pending examples.
        if (recipe.TrainWhenNewLabelMatures && newlyMature.Length > 0)
        {
            return new(
                true,
                "New label maturity reached: " + string.Join(", ", newlyMature) + ".",
                requiredLabels,
                matureLabels,
                newlyMature,
                pendingTotal);
        }

        var feedbackReady = pendingTotal >= recipe.RetrainingBlockSize;
        return new(
            feedbackReady,
            feedbackReady
                ? $"Pending feedback block reached: {pendingTotal}/{recipe.RetrainingBlockSize}."
                : $"Waiting for feedback block: {pendingTotal}/{recipe.RetrainingBlockSize}.",
            requiredLabels,
            matureLabels,
            newlyMature,
            pendingTotal);
    }

    public static int ResolveRequiredLabels(BertTrainingRecipe recipe, int catalogLabelCount)
    {
        // Both modes clamp to between 2 and the catalog size; Math.Clamp throws when the catalog
        // has fewer than 2 labels. For example, a 5-label catalog with fraction 0.5 needs
        // ceil(2.5) = 3 labels, and a fixed minimum of 10 gives 5.
        return recipe.ReadinessMode switch
        {
            BertReadinessMode.FixedMinimumLabels => Math.Clamp(recipe.InitialMinimumLabels <= 0 ? 2 : recipe.InitialMinimumLabels, 2, catalogLabelCount),
            BertReadinessMode.CatalogFraction => Math.Clamp((int)Math.Ceiling(catalogLabelCount * recipe.InitialCatalogFraction), 2, catalogLabelCount),
            _ => throw new ArgumentOutOfRangeException(nameof(recipe.ReadinessMode)),
        };
    }

    private static int GetCount(IReadOnlyDictionary<string, int> counts, string label)
    {
        // An exact key match wins; otherwise the first case-insensitive match is used, and a
        // missing label counts as 0.
        return counts.TryGetValue(label, out var value)
            ? value
            : counts.FirstOrDefault(item => item.Key.Equals(label, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
