using CEClassifierModel.Bert;

namespace CEClassifierModel;

/// <summary>One model version loaded for predictions; it stays as loaded while the root's active model changes.</summary>
public sealed class BertModelSnapshot : IDisposable
{
    private readonly TextClassifierBertOnnx _classifier;

    public BertModelSnapshot(string root, string version)
    {
        _classifier = new TextClassifierBertOnnx(BertModelSettings.Load(root, version));
        try
        {
            _classifier.Load();
        }
        catch
        {
            _classifier.Dispose();
            throw;
        }
    }

    public IReadOnlyList<BertPrediction> Predict(string text) => _classifier.ClassifyText(text, null);

    public void Dispose() => _classifier.Dispose();
}
