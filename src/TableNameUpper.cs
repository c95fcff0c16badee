/*
 * Holds uppercase identifier strings as compile-time constants in a static class with default
 * internal access, so only this assembly can refer to them.
 */
namespace Bpm.DynamicQL
{
    /// <summary>
    /// Because these are const, each value is copied into every call site at compile time, so
    /// changing one needs those callers rebuilt.
    /// </summary>
    static class TableNameUpper
    {
        public const string Id_Upper = "ID";
        public const string TenantId_Upper = "TENANTID";
        public const string IsCommon_Upper = "ISCOMMON";
        public const string Name_Upper = "NAME";
        public const string Key_Upper = "KEY";
        public const string JsonDefinition_Upper = "JSONDEFINITION";
        /// <summary>
        /// Here the constant's name and value differ: the value is only DOCUMENT.
        /// </summary>
        public const string DynamicEntity_Document_Upper = "DOCUMENT";
        public const string DynamicEntityDefinitionId_Upper = "DYNAMICENTITYDEFINITIONID";
        public const string CreationTime_Upper = "CREATIONTIME";
        public const string IsDeleted_Upper = "ISDELETED";
        public const string CreatorUserId_Upper = "CREATORUSERID";
        public const string LastModifierUserId_Upper = "LASTMODIFIERUSERID";
        public const string LastModificationTime_Upper = "LASTMODIFICATIONTIME";
        public const string DeleterUserId_Upper = "DELETERUSERID";
        public const string DeletionTime_Upper = "DELETIONTIME";
    }
}
