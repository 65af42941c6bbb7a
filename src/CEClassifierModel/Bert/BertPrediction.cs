namespace CEClassifierModel.Bert;

/// <summary>One ranked row of a document prediction; Confidence is a probability from 0 to 1.</summary>
public sealed record BertPrediction(string DocumentType, double Confidence, bool IsConfident);
