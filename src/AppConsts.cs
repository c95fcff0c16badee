namespace Bpm
{
    /// <summary>
    /// Column and table names of the dynamic entity store that the query builders write into SQL.
    /// </summary>
    public class AppConsts
    {
        public const string DynamicDocumentField = "Document";
        public const string CreationTimeField = "CreationTime";
        public const string CreatorUserIdField = "CreatorUserId";
        public const string LastModificationTimeField = "LastModificationTime";
        public const string TenantIdField = "TenantId";
        public const string IsCommonField = "IsCommon";
        public const string DynamicEntityDefinitionIdField = "DynamicEntityDefinitionId";
        public const string DynamicEntity = "DynamicEntity";
    }
}
