using System.Collections.Generic;

namespace Bpm.Common
{
    /// <summary>
    /// Physical columns of table "DynamicEntity"; every other field lives in its Document.
    /// </summary>
    public static class ColumnNames
    {
        public static readonly List<string> DynamicEntityStaticColumns = new List<string>
        {
            "Id",
            "TenantId",
            "CreatorUserId",
            "CreationTime",
            "LastModifierUserId",
            "LastModificationTime",
            "DeleterUserId",
            "DeletionTime",
            "IsDeleted",
            "DynamicEntityDefinitionId",
            "IsCommon",
            "AppCode",
        };
    }

    /// <summary>
    /// Fields shared by the resource tables.
    /// </summary>
    public class TableFields
    {
        public string Document { get; set; }
    }
}
