/*
 * Unit tests pin down the classifier rules without a model file. SelectWindows cuts a document's
 * token pages into windows, Pool merges the logits of those windows, and IsConfident and Rank turn
 * the pooled scores into ranked rows. Each window strategy and pooling mode is checked against
 * results that can be worked out by hand from small token counts and logits.
 */
using CEClassifierModel;

namespace VeldaRo.ClassBuilder.Tests;

public sealed class ClassifierRuleTests
{
    /// <summary>
    /// Token ids run in sequence from `from`, so a window's first id and its length show exactly
    /// where it was cut. For example, Tokens(100, 4) gives 100, 101, 102 and 103.
    /// </summary>
    private static long[] Tokens(int from, int count) => Enumerable.Range(from, count).Select(value => (long)value).ToArray();

    /// <summary>
    /// Each window is shown as "first id+length". For example, a window over ids 10 to 19 becomes
    /// "10+10". It reads window[0], so every window must be non-empty.
    /// </summary>
    private static string Starts(IReadOnlyList<long[]> windows) => string.Join(" ", windows.Select(window => $"{window[0]}+{window.Length}"));

    [Theory]
    [InlineData(BertWindowStrategy.Head512, "0+10")]
    [InlineData(BertWindowStrategy.HeadTail, "0+10")]
    [InlineData(BertWindowStrategy.Uniform3, "0+10 10+10 20+10")]
    [InlineData(BertWindowStrategy.RandomWindowTrain, "0+10 10+10 20+10")]
    [InlineData(BertWindowStrategy.Uniform5, "0+10 5+10 10+10 15+10 20+10")]
    [InlineData(BertWindowStrategy.FirstTwoLast, "0+10 10+10 20+10")]
    [InlineData(BertWindowStrategy.PageAware2, "0+10 100+4")]
    public void Windows_follow_the_strategy(BertWindowStrategy strategy, string expected)
    {
        // The two pages hold ids 0–25 and 100–103, 30 tokens in all, cut into windows of 10. The
        // expected third window "20+10" runs 20–25 and then 100–103, so the pages are joined.
        // Uniform3 is spaced (30−10)/2 = 10 apart and Uniform5 (30−10)/4 = 5 apart. PageAware2
        // gives one window per page, and the 4-token page stays whole.
        long[][] pages = [Tokens(0, 26), Tokens(100, 4)];

        var windows = TextClassifierBertOnnx.SelectWindows(pages, strategy, 10);

        Assert.Equal(expected, Starts(windows));
        // HeadTail keeps the first 2 and the last 8 of the 30 joined tokens in a single window of
        // 10.
        if (strategy == BertWindowStrategy.HeadTail)
            Assert.Equal([0L, 1, 22, 23, 24, 25, 100, 101, 102, 103], windows[0]);
    }

    [Fact]
    public void Short_documents_give_one_window_and_repeated_windows_are_dropped()
    {
        Assert.Equal("0+6", Starts(TextClassifierBertOnnx.SelectWindows([Tokens(0, 6)], BertWindowStrategy.Uniform5, 10)));
        // With 12 tokens, FirstTwoLast cuts 0–9, then the remaining 10–11, then the last 10 tokens
        // starting at 12−10 = 2.
        Assert.Equal("0+10 10+2 2+10", Starts(TextClassifierBertOnnx.SelectWindows([Tokens(0, 12)], BertWindowStrategy.FirstTwoLast, 10)));
        // Three starts spread over only 11 tokens leave just two distinct windows, because the
        // repeat is dropped.
        Assert.Equal("0+10 1+10", Starts(TextClassifierBertOnnx.SelectWindows([Tokens(0, 11)], BertWindowStrategy.Uniform3, 10)));
        // The two identical pages would give the same window twice, and the equal content is kept
        // only once.
        Assert.Equal("0+4", Starts(TextClassifierBertOnnx.SelectWindows([Tokens(0, 4), Tokens(0, 4)], BertWindowStrategy.PageAware2, 10)));
    }

    /// <summary>
    /// With logits [0, 0] and [4, −2]: the mean is (0+4)/2 = 2 and (0−2)/2 = −1. Log-mean-exp is
    /// ln((1+e⁴)/2) ≈ 3.325. The first-window weight of 3 gives (3·0+4)/4 = 1 and (3·0−2)/4 = −0.5.
    /// </summary>
    [Theory]
    [InlineData(BertDocumentPooling.MeanLogits, 2.0, -1.0)]
    [InlineData(BertDocumentPooling.MaxLogits, 4.0, 0.0)]
    [InlineData(BertDocumentPooling.LogMeanExp, 3.3250027473578645, -0.5662191695169727)]
    [InlineData(BertDocumentPooling.FirstWindowWeightedMean, 1.0, -0.5)]
    public void Pooling_combines_window_logits(BertDocumentPooling pooling, double first, double second)
    {
        // The third argument, 3.0, appears only in the FirstWindowWeightedMean expectation; the
        // other rows do not depend on it.
        double[] pooled = TextClassifierBertOnnx.Pool([[0.0, 0.0], [4.0, -2.0]], pooling, 3.0);

        Assert.Equal(first, pooled[0], 9);
        Assert.Equal(second, pooled[1], 9);
    }

    /// <summary>
    /// The label order fixes which logit index belongs to which label, with "__unknown__" last.
    /// Only invoice and letter are active. Per the confidence cases, the first dictionary gives
    /// per-label probability thresholds, the second gives per-label margins, and −2.0 is the energy
    /// limit.
    /// </summary>
    private static TextClassifierBertOnnx Classifier(BertUnknownStrategy strategy, bool margins = true) => new(new BertModelSettings(
        "model",
        ["invoice", "letter", "memo", "__unknown__"],
        new HashSet<string> { "invoice", "letter" },
        64,
        new Dictionary<string, double> { ["invoice"] = 0.6, ["letter"] = 0.9 },
        new Dictionary<string, double> { ["invoice"] = 0.3, ["letter"] = 0.3 },
        -2.0,
        new BertTrainingRecipe { UnknownStrategy = strategy, UseMarginThresholds = margins }));

    [Fact]
    public void Confidence_follows_thresholds_margins_and_energy()
    {
        var classifier = Classifier(BertUnknownStrategy.UnknownClassEnergy);

        // 0.7 ≥ 0.6, margin 0.4 ≥ 0.3 and energy −3 ≤ −2.0 together pass. Each line that follows
        // breaks exactly one of these: letter's 0.9 threshold, the 0.3 margin, then the energy
        // limit.
        Assert.True(classifier.IsConfident("invoice", 0.7, 0.4, -3));
        Assert.False(classifier.IsConfident("letter", 0.7, 0.4, -3));
        Assert.False(classifier.IsConfident("invoice", 0.7, 0.2, -3));
        Assert.False(classifier.IsConfident("invoice", 0.7, 0.4, -1));
        // The unknown label and the inactive memo are refused even with high scores.
        Assert.False(classifier.IsConfident("__unknown__", 0.99, 0.9, -9));
        Assert.False(classifier.IsConfident("memo", 0.99, 0.9, -9));
        // MaximumSoftmax without margins ignores both the 0.2 margin and the energy of 5.
        // EnergyOnly lets letter pass at probability 0.1 because only its energy of −3 counts.
        Assert.True(Classifier(BertUnknownStrategy.MaximumSoftmax, margins: false).IsConfident("invoice", 0.7, 0.2, 5));
        Assert.True(Classifier(BertUnknownStrategy.EnergyOnly).IsConfident("letter", 0.1, 0.0, -3));
    }

    [Fact]
    public void Inactive_labels_are_never_suggested_and_only_the_top_row_is_confident()
    {
        // Memo has the largest logit, 9, but is inactive, so it is left out. The rest rank invoice
        // (5), letter (1), unknown (0), and their confidences still sum to 1, so memo keeps none
        // of the probability.
        var rows = Classifier(BertUnknownStrategy.UnknownClassEnergy).Rank([5.0, 1.0, 9.0, 0.0]);

        Assert.Equal(["invoice", "letter", "__unknown__"], rows.Select(row => row.DocumentType));
        Assert.Equal(1.0, rows.Sum(row => row.Confidence), 9);
        Assert.True(rows[0].IsConfident);
        Assert.DoesNotContain(rows.Skip(1), row => row.IsConfident);
    }
}
