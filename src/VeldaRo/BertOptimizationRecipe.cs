/*
 * Enumerations listing the loss, learning-rate scheduler, ONNX quantization, update strategy and
 * document window choices that a BERT training recipe can select.
 */
namespace VeldaRo;

public enum BertLossKind { CrossEntropy, InverseSqrtClassWeighted, BalancedSampler, DocumentBalancedSampler, Focal }
public enum BertSchedulerKind { Linear, Cosine }
public enum BertOnnxQuantization { None, DynamicInt8 }
public enum BertUpdateStrategy { ContinueCumulative, BalancedReplay, RebuildCumulative }
public enum BertWindowStrategy
{
    Head512,
    HeadTail,
    PageAware2,
    Uniform3,
    RandomWindowTrain,
    FirstTwoLast,
    Uniform5
}
