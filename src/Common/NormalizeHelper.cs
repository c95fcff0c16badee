/*
 * Maps a column name given in any letter case to its canonical PascalCase spelling, choosing the
 * mapping by table name. ColumnNames is the entry point: it matches the table name exactly, with
 * case counting, and hands the column to one of four per-table switches. Each switch upper-cases
 * the column and compares it against a fixed list. The user and organization-unit maps reject
 * unknown columns with a UserFriendlyException, while the task and default maps return unknown
 * names unchanged. Every method is static and keeps no state.
 */
using System;

namespace Bpm.DynamicQL.Common
{
    internal static class NormalizeHelper
    {
        /// <summary>
        /// The table name must match a case label exactly, so ("Email", "bpmusers") misses the user
        /// map and falls to the default map, which returns "Email" unchanged instead of throwing.
        /// </summary>
        internal static string ColumnNames(string Column, string tableName)
        {
            switch (tableName)
            {
                case "BpmUsers":
                    {
                        return NormalizeUserColumnNames(Column);
                    }
                case "BpmOrganizationUnits":
                    {

                        return NormalizeOrganizationUnitColumnNames(Column);
                    }
                // Both "WorkflowTasks" and "processTask" share the task map below.
                case "WorkflowTasks":
                    {
                        return NormalizeTaskColumnNames(Column);
                    }
                case "processTask":
                    {
                        return NormalizeTaskColumnNames(Column);
                    }
                // Any other table, including a differently cased known name, gets only the common
                // key and audit columns corrected.
                default:
                    {
                        return NormalizeDefaultColumnNames(Column);
                    }
            }

        }
        /// <summary>
        /// A closed list for the user table. For example, "emailaddress" becomes "EMAILADDRESS" and
        /// returns "EmailAddress", while "Email" matches nothing and throws. A null Column throws
        /// from ToUpper before any match.
        /// </summary>
        private static string NormalizeUserColumnNames(string Column)
        {
            switch (Column.ToUpper())
            {
                case "ID":
                    return "Id";
                case "NAME":
                    return "Name";
                case "PROFILEPICTUREID":
                    return "ProfilePictureId";
                case "TITLE":
                    return "Title";
                case "CREATIONTIME":
                    return "CreationTime";
                case "CREATORUSERID":
                    return "CreatorUserId";
                case "LASTMODIFICATIONTIME":
                    return "LastModificationTime";
                case "LASTMODIFIERUSERID":
                    return "LastModifierUserId";
                case "ISDELETED":
                    return "IsDeleted";
                case "DELETERUSERID":
                    return "DeleterUserId";
                case "DELETIONTIME":
                    return "DeletionTime";
                case "USERNAME":
                    return "UserName";
                case "TENANTID":
                    return "TenantId";
                case "EMAILADDRESS":
                    return "EmailAddress";
                case "SURNAME":
                    return "Surname";
                case "PHONENUMBER":
                    return "PhoneNumber";
                case "ISEMAILCONFIRMED":
                    return "IsEmailConfirmed";
                case "ISACTIVE":
                    return "IsActive";
                default:
                    // The message repeats the column exactly as the caller spelled it, not the
                    // upper-cased form.
                    throw new Abp.UI.UserFriendlyException($"{Column} doesn't exists in user");
            }
        }
        /// <summary>
        /// A closed list for the organization-unit table. For example, "displayname" returns
        /// "DisplayName", and any name not listed throws.
        /// </summary>
        private static string NormalizeOrganizationUnitColumnNames(string Column)
        {
            switch (Column.ToUpper())
            {
                case "ID":
                    return "Id";
                case "TENANTID":
                    return "TenantId";
                case "PARENTID":
                    return "ParentId";
                case "CODE":
                    return "Code";
                case "DISPLAYNAME":
                    return "DisplayName";
                case "CREATIONTIME":
                    return "CreationTime";
                case "CREATORUSERID":
                    return "CreatorUserId";
                case "LASTMODIFICATIONTIME":
                    return "LastModificationTime";
                case "LASTMODIFIERUSERID":
                    return "LastModifierUserId";
                case "DELETERUSERID":
                    return "DeleterUserId";
                case "DELETIONTIME":
                    return "DeletionTime";
                case "ISDELETED":
                    return "IsDeleted";
                default:
                    throw new Abp.UI.UserFriendlyException($"{Column} doesn't exists in Organization Unit");
            }
        }
        /// <summary>
        /// Covers the common key and audit columns plus CreatorUserName and ActivityName. It is
        /// open-ended: a name not listed comes back as given.
        /// </summary>
        internal static string NormalizeTaskColumnNames(string Column)
        {
            switch (Column.ToUpper()){
                case "ID":
                    return "Id";
                case "TENANTID":
                    return "TenantId";
                case "CREATORUSERID":
                    return "CreatorUserId";
                case "CREATIONTIME":
                    return "CreationTime";
                case "LASTMODIFIERUSERID":
                    return "LastModifierUserId";
                case "LASTMODIFICATIONTIME":
                    return "LastModificationTime";
                case "DELETORUSERID":
                    return "DeletorUserId";
                case "DELETIONTIME":
                    return "DeletionTime";
                case "CREATORUSERNAME":
                    return "CreatorUserName";
                case "ACTIVITYNAME":
                    return "ActivityName";
                case "ISDELETED":
                   return "IsDeleted";
                default:
                    // Unknown task columns keep the caller's casing. For example, "status" stays
                    // "status" and is not rejected.
                    return Column;

            }
        }
        /// <summary>
        /// Recognises only the shared key and audit columns and leaves every other name as given.
        /// For example, "creationtime" returns "CreationTime" and "Amount" returns "Amount".
        /// </summary>
        internal static string NormalizeDefaultColumnNames(string Column)
        {
            switch (Column.ToUpper())
            {
                case "ID":
                    return "Id";
                case "TENANTID":
                    return "TenantId";
                case "CREATORUSERID":
                    return "CreatorUserId";
                case "CREATIONTIME":
                    return "CreationTime";
                case "LASTMODIFIERUSERID":
                    return "LastModifierUserId";
                case "LASTMODIFICATIONTIME":
                    return "LastModificationTime";
                case "DELETORUSERID":
                    return "DeletorUserId";
                case "DELETIONTIME":
                    return "DeletionTime";
                case "ISDELETED":
                    return "IsDeleted";
                default:
                    return Column;

            }
        }
    }
}
