/*
 * Two joining modes: and has implicit value 0 and or has 1.
 */
namespace Bpm.DynamicQL.InputDto
{
    public enum ResourceGlue
    {
        and,
        or
    }
}
