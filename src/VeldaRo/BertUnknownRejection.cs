/*
 * Enumerates the selectable BERT unknown-rejection strategies.
 */
namespace VeldaRo;

public enum BertUnknownStrategy
{
    MaximumSoftmax,
    Energy,
    UnknownClass,
    EnergyOnly,
    UnknownClassEnergy
}
