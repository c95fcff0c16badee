/*
 * Condition kinds with explicit values 0 and 1, which stay the same if members are reordered.
 */
namespace Bpm.DynamicQL.InputDto
{
    public enum QueryConditionType
    {
        equal = 0,
        notEqual = 1
    }
}
