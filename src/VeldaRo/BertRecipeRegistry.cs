/*
 * Enumerations for further BERT recipe choices: backbone kind, layer freeze mode, document
 * pooling, readiness mode, replay selection strategy and threshold calibration method.
 */
namespace VeldaRo;

public enum BertBackboneKind
{
    Custom, RobBertBase, RobBertLarge, DistilBert
}

public enum BertLayerFreezeMode { None, LowerHalf, ClassifierAndTopFour }
public enum BertDocumentPooling { MeanLogits, MaxLogits, LogMeanExp, FirstWindowWeightedMean }
public enum BertReadinessMode { LegacyPerType, FixedMinimumLabels, CatalogFraction }
public enum BertReplaySelectionStrategy { StableContentId, SimHashDiversity }
public enum BertThresholdCalibrationMethod { EmpiricalPrecision, Wilson95LowerBound }
