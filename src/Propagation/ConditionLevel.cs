/*
 * Names four condition levels; Neutral is zero, so it is the default value.
 */
namespace FT710Remote.Propagation
{
    public enum ConditionLevel { Neutral, Good, Fair, Poor }
}
