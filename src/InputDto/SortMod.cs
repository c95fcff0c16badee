/*
 * Sort direction: asc has implicit value 0 and desc has 1.
 */
namespace Bpm.DynamicQL.InputDto
{
    public enum SortMod
    {
        asc,
        desc
    }
}
