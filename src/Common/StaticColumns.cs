/*
 * Holds one shared, fixed list of the seven key and audit column names, each spelled in
 * PascalCase.
 */
using System.Collections.Generic;

namespace Bpm.DynamicQL.Common
{
    public class StaticColumns
    {
        public static readonly List<string> ResourceTableColumns = new List<string>
        {
            "Id",
            "CreatorUserId",
            "LastModifierUserId",
            "DeleterUserId",
            "CreationTime",
            "LastModificationTime",
            "DeletionTime",
        };
    }
}
