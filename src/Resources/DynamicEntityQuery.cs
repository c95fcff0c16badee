namespace Bpm.Resource
{
    /// <summary>
    /// Keyless result of a dynamic query: one jsonb Document per row.
    /// </summary>
    public class DynamicEntityQuery
    {
        public string Document { get; set; }
    }
}
