namespace Bpm.DynamicQL.QueryBuilder.Dto
{
    /// <summary>
    /// A class to represent Resource table key on where clause
    /// </summary>
    public class ResourceKey
    {
        /// <summary>
        /// Key column name
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Check if key column is dynamic or not
        /// </summary>
        public bool IsDynamic { get; set; }

        /// <summary>
        /// Id column value which valid only when IsDynamic is true to provide value to key 
        /// called such as
        /// <list type="bullet">
        /// <item>
        /// BpmUsers_Name={name}
        /// </item>
        /// </list>
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Key table name which valid only when IsDynamic is true to provide value to key 
        /// called such as
        /// <list type="bullet">
        /// <item>
        /// BpmUsers_Name={name} => BpmUsers is table name and Name is column name BpmUsers_Name can be grabbed by its value meaning it should be string
        /// </item>
        /// </list>
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Key column Name which valid only when IsDynamic is true to provide value to key 
        /// called such as
        /// <list type="bullet">
        /// <item>
        /// BpmUsers_Name={name} => BpmUsers is table name and Name  is column name BpmUsers_Name can be grabbed by its value meaning it should be string
        /// </item>
        /// </list>
        /// </summary>
        public string ColumnName { get; set; }
    }
}
