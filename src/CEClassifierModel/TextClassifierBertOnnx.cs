/*
 * Runs an ONNX text classifier over one document. Load, called directly or through Initialize,
 * must come first: it opens the tokenizer and session and learns which special tokens wrap a
 * sequence. ClassifyText tokenizes each form-feed page without special tokens and lets
 * SelectWindows cut windows that fit MaxLength. It runs the windows in batches, pools the logits
 * of all windows into one row, and ranks that row with softmax and the recipe's confidence rules.
 * Dispose releases both native objects and returns the instance to its unloaded state.
 */
using CECommon;
using CECommon.Structures;
using CEClassifierModel.Bert;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Tokenizers.HuggingFace.Tokenizer;
using VeldaRo;

namespace CEClassifierModel;

/// <summary>Classifies one document with a trained model's onnx/model.onnx and onnx/tokenizer.json, windowed and pooled as its recipe says.</summary>
public sealed class TextClassifierBertOnnx(BertModelSettings settings) : IDisposable
{
    private InferenceSession? _session;
    private Tokenizer? _tokenizer;
    /// <summary>
    /// Special-token ids that the tokenizer adds before and after a sequence; Load learns them and
    /// every window is wrapped in them.
    /// </summary>
    private long[] _prefix = [];
    private long[] _suffix = [];

    /// <summary>
    /// Reports failure through progress and returns false instead of throwing. Dispose releases
    /// whatever was opened before the failure, for example a tokenizer loaded before the session
    /// failed.
    /// </summary>
    public bool Initialize(IProgress<ProgressMessage>? progress)
    {
        try
        {
            Load();
            return true;
        }
        catch (Exception ex)
        {
            Dispose();
            progress?.Report(new ProgressMessage($"The ONNX model '{settings.ModelFolder}' could not be loaded: {ex.Message}", 0, ProgressTypes.Error));
            return false;
        }
    }

    internal void Load()
    {
        _tokenizer = Tokenizer.FromFile(Path.Combine(settings.ModelFolder, "onnx", "tokenizer.json"));
        _session = new InferenceSession(Path.Combine(settings.ModelFolder, "onnx", "model.onnx"));
        // Encodes "a" with special tokens; the leading 1s in the mask give the prefix. For
        // example, ids [CLS, a, SEP] with mask [1, 0, 1] give prefix [CLS] and, after the content
        // tokens are skipped, suffix [SEP].
        Encoding probe = _tokenizer.Encode("a", true, includeSpecialTokensMask: true).First();
        int prefixLength = probe.SpecialTokensMask.TakeWhile(mask => mask == 1).Count();
        _prefix = probe.Ids.Take(prefixLength).Select(id => (long)id).ToArray();
        _suffix = probe.Ids.Skip(prefixLength).SkipWhile((_, index) => probe.SpecialTokensMask[prefixLength + index] == 0).Select(id => (long)id).ToArray();
    }

    /// <summary>Returns every active label ranked by probability; only the first row can be confident.</summary>
    public IReadOnlyList<BertPrediction> ClassifyText(string text, IProgress<ProgressMessage>? progress)
    {
        ArgumentNullException.ThrowIfNull(text);
        // _session is null before Load and after Dispose.
        InferenceSession session = _session ?? throw new InvalidOperationException("Initialize the classifier first.");
        BertTrainingRecipe recipe = settings.Recipe;
        // Each page is encoded without special tokens. Text with no form feed is a single page,
        // and empty text gives one empty page.
        var pages = text.Split('\f').Select(page => _tokenizer!.Encode(page, false).First().Ids.Select(id => (long)id).ToArray()).ToArray();
        // The body budget is MaxLength minus the special tokens; with 512 and one token on each
        // side, that is 510 ids per window.
        var windows = SelectWindows(pages, recipe.WindowStrategy, settings.MaxLength - _prefix.Length - _suffix.Length);
        var logits = new List<double[]>();
        foreach (var batch in windows.Chunk(recipe.InferenceBatchSize))
        {
            // Each batch is as wide as its longest window plus the special tokens. Shorter rows
            // keep zero ids and a zero attention mask in their unused tail, because new tensors
            // start zeroed.
            int width = batch.Max(window => window.Length) + _prefix.Length + _suffix.Length;
            var ids = new DenseTensor<long>([batch.Length, width]);
            var mask = new DenseTensor<long>([batch.Length, width]);
            for (int row = 0; row < batch.Length; row++)
            {
                long[] sequence = [.. _prefix, .. batch[row], .. _suffix];
                for (int column = 0; column < sequence.Length; column++)
                {
                    ids[row, column] = sequence[column];
                    mask[row, column] = 1;
                }
            }
            using var outputs = session.Run([NamedOnnxValue.CreateFromTensor("input_ids", ids), NamedOnnxValue.CreateFromTensor("attention_mask", mask)]);
            // The logits come back flattened row by row; with 3 labels, row 1 takes elements 3 to
            // 5. This relies on the model's output width equalling settings.Labels.Count.
            float[] values = outputs.First(output => output.Name == "logits").AsEnumerable<float>().ToArray();
            for (int row = 0; row < batch.Length; row++)
                logits.Add(values.Skip(row * settings.Labels.Count).Take(settings.Labels.Count).Select(value => (double)value).ToArray());
        }
        return Rank(Pool(logits, recipe.DocumentPooling, recipe.FirstWindowWeight));
    }

    /// <summary>
    /// Only "open" labels compete: active labels plus the unknown label. Softmax subtracts the
    /// maximum to keep Exp from overflowing, and energy is the negative log-sum-exp. For example,
    /// pooled [2, 0] gives probabilities 0.881 and 0.119, a margin of 0.762, and an energy of about
    /// -2.127.
    /// </summary>
    internal IReadOnlyList<BertPrediction> Rank(double[] pooled)
    {
        int[] open = Enumerable.Range(0, settings.Labels.Count)
            .Where(index => settings.Labels[index] == BertModelSettings.UnknownLabel || settings.ActiveLabels.Contains(settings.Labels[index]))
            .ToArray();
        double maximum = open.Max(index => pooled[index]);
        double sum = open.Sum(index => Math.Exp(pooled[index] - maximum));
        double energy = -(maximum + Math.Log(sum));
        var ranked = open.Select(index => (Label: settings.Labels[index], Probability: Math.Exp(pooled[index] - maximum) / sum))
            .OrderByDescending(item => item.Probability).ToArray();
        double margin = ranked[0].Probability - (ranked.Length > 1 ? ranked[1].Probability : 0);
        return ranked.Select((item, index) => new BertPrediction(item.Label, item.Probability,
            index == 0 && IsConfident(item.Label, item.Probability, margin, energy))).ToArray();
    }

    /// <summary>
    /// Checks in order: the unknown label is never confident. The three energy strategies reject
    /// when energy exceeds the threshold. EnergyOnly then accepts without probability checks.
    /// Otherwise the probability must reach the label's threshold and, when the recipe uses
    /// margins, the margin must reach the label's margin threshold; a missing threshold counts as
    /// infinite.
    /// </summary>
    internal bool IsConfident(string label, double confidence, double margin, double energy)
    {
        BertUnknownStrategy strategy = settings.Recipe.UnknownStrategy;
        if (label == BertModelSettings.UnknownLabel)
            return false;
        // This parses as (strategy is Energy, EnergyOnly or UnknownClassEnergy) && energy >
        // threshold, because the pattern combinators bind before &&.
        if (strategy is BertUnknownStrategy.Energy or BertUnknownStrategy.EnergyOnly or BertUnknownStrategy.UnknownClassEnergy && energy > settings.EnergyThreshold)
            return false;
        if (strategy == BertUnknownStrategy.EnergyOnly)
            return true;
        if (confidence < settings.Thresholds.GetValueOrDefault(label, double.PositiveInfinity))
            return false;
        return !settings.Recipe.UseMarginThresholds || margin >= settings.MarginThresholds.GetValueOrDefault(label, double.PositiveInfinity);
    }

    /// <summary>The token windows of one document (pages split on form feed); short documents give one window and repeats are dropped.</summary>
    internal static IReadOnlyList<long[]> SelectWindows(IReadOnlyList<long[]> pages, BertWindowStrategy strategy, int body)
    {
        long[] tokens = pages.SelectMany(page => page).ToArray();
        int length = tokens.Length;
        long[] Slice(int start, int count) => tokens.Skip(start).Take(count).ToArray();
        IEnumerable<long[]> Uniform(int count) => Enumerable.Range(0, count)
            .Select(index => Slice((int)Math.Round(index * (double)(length - body) / (count - 1), MidpointRounding.ToEven), body));
        IEnumerable<long[]> windows = length <= body && strategy != BertWindowStrategy.PageAware2
            ? [tokens]
            : strategy switch
            {
                BertWindowStrategy.Head512 => [Slice(0, body)],
                BertWindowStrategy.HeadTail => [[.. Slice(0, body / 4), .. Slice(length - (body - body / 4), body - body / 4)]],
                BertWindowStrategy.PageAware2 => [pages[0].Take(body).ToArray(), pages[^1].Take(body).ToArray()],
                BertWindowStrategy.Uniform3 or BertWindowStrategy.RandomWindowTrain => Uniform(3),
                BertWindowStrategy.Uniform5 => Uniform(5),
                BertWindowStrategy.FirstTwoLast => [Slice(0, body), Slice(body, body), Slice(length - body, body)],
                _ => throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null)
            };
        // Drops windows whose token content equals an earlier one and keeps first-seen order; a
        // one-page document under PageAware2 collapses to a single window.
        var distinct = new List<long[]>();
        foreach (long[] window in windows)
            if (!distinct.Any(existing => existing.AsSpan().SequenceEqual(window)))
                distinct.Add(window);
        return distinct;
    }

    /// <summary>Pools the logits of a document's windows into one row.</summary>
    internal static double[] Pool(IReadOnlyList<double[]> windows, BertDocumentPooling pooling, double firstWindowWeight)
    {
        int labels = windows[0].Length;
        return Enumerable.Range(0, labels).Select(label =>
        {
            double[] values = windows.Select(window => window[label]).ToArray();
            return pooling switch
            {
                BertDocumentPooling.MeanLogits => values.Average(),
                BertDocumentPooling.MaxLogits => values.Max(),
                BertDocumentPooling.LogMeanExp => values.Max() + Math.Log(values.Average(value => Math.Exp(value - values.Max()))),
                BertDocumentPooling.FirstWindowWeightedMean => (firstWindowWeight * values[0] + values.Skip(1).Sum()) / (firstWindowWeight + values.Length - 1),
                _ => throw new ArgumentOutOfRangeException(nameof(pooling), pooling, null)
            };
        }).ToArray();
    }

    /// <summary>
    /// Fields are nulled, so a second Dispose is harmless and ClassifyText afterwards throws
    /// InvalidOperationException until Load runs again.
    /// </summary>
    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
        _tokenizer?.Dispose();
        _tokenizer = null;
    }
}
