/*
 * Turns resource names from query input into table keys, aliases and column types, and emits
 * PostgreSQL jsonb_build_object fragments that project a fixed set of columns from known tables
 * under a quoted alias. GetKey runs GetAlternateTableName and then GetMappedTableNames. A name
 * found in the mapping resolves to a fixed table and is marked not dynamic; any other name stays
 * as typed and is marked dynamic. The alias from GetAlternateTableName or GetKeyAs is then passed
 * to the GetJsonBuildObject builders, which splice it in both as a JSON key literal and as a
 * quoted table identifier. GetKeyTypes and IsTypeAllowed parse a "name type" pair and accept the
 * type only when it equals a string constant declared on JsonbTypes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Abp.Domain.Entities.Auditing;
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.Npgsql;

namespace Bpm.DynamicQL.Utils;

internal static class CommonHelper
{
    /// <summary>
    /// Character class matching everything except ASCII letters, digits, underscore, dot, space and
    /// hyphen, so Regex.Replace with an empty replacement strips those characters; for example
    /// "a'b;c" becomes "abc".
    /// </summary>
    internal static readonly string TextNumberDotUnderline_Regex = "[^a-zA-Z0-9_. -]";

    /// <summary>
    /// Splits an entry such as "users u" into Key "users" and KeyAs "u", then resolves the key.
    /// "users" maps to BpmUsers with IsDynamic false, while "orders" finds no mapping and comes
    /// back as Key "orders" with IsDynamic true.
    /// </summary>
    internal static ResourceKey GetKey(string Key, out string KeyAs)
    {
        Key = GetAlternateTableName(Key, out KeyAs);
        // The lookup uses the name after the alias has been cut off, so "users as u" still maps to
        // its table.
        var tableName = GetMappedTableNames(Key);
        if (string.IsNullOrEmpty(tableName))
        {
            // An empty mapping marks the resource as dynamic and keeps the caller's own name as
            // the key.
            return new ResourceKey { Key = Key, IsDynamic = true };
        }

        return new ResourceKey { Key = tableName, IsDynamic = false };
    }

    /// <summary>
    /// Returns the bare table name and puts the alias in the out parameter. Without an explicit
    /// alias, the alias defaults to the singular form from CleanAlternateTableName: "users" gives
    /// "user" and "orgUnits" gives "organizationUnit". Names outside that list alias to themselves.
    /// </summary>
    internal static string GetAlternateTableName(string name, out string alternate)
    {
        // Trimming comes first so that " users " still matches its entry in
        // CleanAlternateTableName and stray edge spaces do not count as an alias separator.
        name = name.Trim();
        alternate = CleanAlternateTableName(name);

        if (name.Contains(' '))
        {
            // At each position " as " is tried before " ", and empty pieces are dropped. So "users
            // as u" and "users u" both give ["users", "u"]. Any pieces after the second are
            // ignored.
            var split = name.Split(new[] { " as ", " " }, StringSplitOptions.RemoveEmptyEntries);
            // A lone token keeps the trimmed name and the default alias.
            if (split.Length >= 2)
            {
                name = split[0];
                alternate = split[1];
            }
        }

        // The alias is written into SQL names and texts, so it keeps only the characters that input normalization keeps.
        alternate = Regex.Replace(alternate, TextNumberDotUnderline_Regex, string.Empty);
        return name;
    }

    /// <summary>
    /// Column counterpart of GetAlternateTableName, with no singular default, no trimming and no
    /// character filtering. "amount total" gives name "amount" and alias "total", and a plain
    /// "amount" aliases to itself. Callers such as GroupBuilder escape the alias before they use it
    /// in SQL.
    /// </summary>
    internal static string GetAlternateColumnName(string name, out string alternate)
    {
        alternate = name;

        if (name.Contains(' '))
        {
            var split = name.Split(new[] { " as ", " " }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length >= 2)
            {
                name = split[0];
                if (!string.IsNullOrEmpty(split[1]))
                {
                    alternate = split[1];
                }
            }
        }

        return name;
    }

    /// <summary>
    /// Maps plural resource names to singular default aliases. Every other input passes through
    /// unchanged, including "userOrgUnits" and "orgUnitRoles", which GetMappedTableNames does
    /// accept.
    /// </summary>
    private static string CleanAlternateTableName(string KeyAs)
    {
        return KeyAs switch
        {
            "users" => "user",
            "organizationUnits" => "organizationUnit",
            "orgUnits" => "organizationUnit",
            "roles" => "role",
            "userRoles" => "userRole",
            "userOrganizationUnits" => "userOrganizationUnit",
            "organizationUnitRoles" => "organizationUnitRole",
            _ => KeyAs,
        };
    }

    /// <summary>
    /// Parses "name type" for key declarations. The type defaults to "bigint" and is replaced only
    /// by a second token that IsTypeAllowed accepts, so "parentId foo" keeps "bigint" unless "foo"
    /// is a JsonbTypes constant. The name is trimmed only when it was split; a single token is
    /// returned exactly as given.
    /// </summary>
    internal static string GetKeyTypes(string name, out string type)
    {
        type = "bigint";
        if (name.Contains(' '))
        {
            var split = name.Split(new[] { " as ", " " }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length >= 2)
            {
                name = split[0].Trim();
                if (!string.IsNullOrEmpty(split[1]))
                {
                    if (IsTypeAllowed(split[1]))
                    {
                        type = split[1];
                    }
                }
            }
        }

        return name;
    }

    internal static bool IsTypeAllowed(string type)
    {
        // Reflects over the public fields of JsonbTypes on every call. IsLiteral with !IsInitOnly
        // picks out const fields only, so static readonly strings are never accepted.
        FieldInfo[] fieldInfos = typeof(JsonbTypes).GetFields();
        foreach (FieldInfo field in fieldInfos)
        {
            if (field.IsLiteral && !field.IsInitOnly)
            {
                if (field.FieldType == typeof(string))
                {
                    var value = (string)field.GetRawConstantValue();
                    // string.Equals is ordinal and case-sensitive here, so a type differing only
                    // in letter case from a constant is rejected.
                    if (type.Equals(value))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Maps the resource names callers use to physical table names, and several short forms share
    /// one table. "processTask" maps to itself so that it counts as non-dynamic in GetKey. Unknown
    /// names give an empty string, which GetKey treats as a dynamic resource.
    /// </summary>
    internal static string GetMappedTableNames(string Key)
    {
        return Key switch
        {
            "users" => "BpmUsers",
            "organizationUnits" => "BpmOrganizationUnits",
            "orgUnits" => "BpmOrganizationUnits",
            "roles" => "BpmRoles",
            "userRoles" => "BpmUserRoles",
            "userOrganizationUnits" => "BpmUserOrganizationUnits",
            "userOrgUnits" => "BpmUserOrganizationUnits",
            "organizationUnitRoles" => "BpmOrganizationUnitRoles",
            "orgUnitRoles" => "BpmOrganizationUnitRoles",
            "tenants" => "BpmTenants",
            "processTask" => "processTask",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Expects the mapped table name that GetKey returns, not the resource name the caller typed.
    /// BpmTenants, AppBinaryObjects, BpmWorkflowTasks and unknown keys all yield an empty string.
    /// GetJsonBuildObjectInsideJoin is the builder that covers BpmTenants.
    /// </summary>
    internal static string GetJsonBuildObject(string Key, string KeyAs)
    {
        return Key switch
        {
            "BpmUsers" => GetJsonBuildObjectUser(KeyAs),
            "BpmOrganizationUnits" => GetJsonBuildObjectOrganizationUnits(KeyAs),
            "BpmRoles" => GetJsonBuildObjectRoles(KeyAs),
            "BpmUserRoles" => GetJsonBuildObjectUserRoles(KeyAs),
            "BpmUserOrganizationUnits" => GetJsonBuildObjectUserOrganizationUnits(KeyAs),
            "BpmOrganizationUnitRoles" => GetJsonBuildObjectOrganizationUnitRoles(KeyAs),
            "AppBinaryObjects" => "",
            "BpmWorkflowTasks" => "",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The alias serves as both the outer JSON key and the quoted table reference. The surrounding
    /// SQL must therefore give the table exactly this alias; for example, alias
    /// "organizationUnitRole" reads "organizationUnitRole"."RoleId".
    /// </summary>
    internal static string GetJsonBuildObjectOrganizationUnitRoles(string KeyAs)
    {
        return $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\"," +
            $"'tenantId',\"{KeyAs}\".\"TenantId\",'roleId', \"{KeyAs}\".\"RoleId\"," +
            $"'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")";
    }

    internal static string GetJsonBuildObjectUserOrganizationUnits(string KeyAs)
    {
        return $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\"," +
            $"'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\"," +
            $"'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")";
    }

    internal static string GetJsonBuildObjectUserRoles(string KeyAs)
    {
        return $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\"," +
            $"'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\",'roleId', \"{KeyAs}\".\"RoleId\")";
    }

    internal static string GetJsonBuildObjectRoles(string KeyAs)
    {
        return $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\"," +
            $"'tenantId',\"{KeyAs}\".\"TenantId\",'name', \"{KeyAs}\".\"Name\",'displayName', \"{KeyAs}\".\"DisplayName\", " +
            $"'isStatic', \"{KeyAs}\".\"IsStatic\", 'isDefault', \"{KeyAs}\".\"IsDefault\")";
    }

    /// <summary>
    /// The user projection adds CreationTime, which the BpmUsers entry in
    /// GetJsonBuildObjectInsideJoin does not include. nameof(FullAuditedAggregateRoot.Id) yields
    /// "Id", the same as the literal used elsewhere.
    /// </summary>
    internal static string GetJsonBuildObjectUser(string KeyAs)
    {
        return $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"{nameof(FullAuditedAggregateRoot.Id)}\"," +
            $"'tenantId',\"{KeyAs}\".\"TenantId\"," +
            $"'userName',\"{KeyAs}\".\"UserName\",'name', \"{KeyAs}\".\"Name\",'surname', \"{KeyAs}\".\"Surname\", " +
            $"'emailAddress', \"{KeyAs}\".\"EmailAddress\", 'profilePictureId', \"{KeyAs}\".\"ProfilePictureId\", 'phoneNumber', \"{KeyAs}\".\"PhoneNumber\"," +
            $"'creationTime', \"{KeyAs}\".\"CreationTime\")";
    }

    internal static string GetJsonBuildObjectOrganizationUnits(string KeyAs)
    {
        return $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\"," +
           $"'parentId',\"{KeyAs}\".\"ParentId\",'displayName', \"{KeyAs}\".\"DisplayName\",'code', \"{KeyAs}\".\"Code\")";
    }

    /// <summary>
    /// Returns a bare " 'alias', jsonb_build_object(...)" key/value pair with no enclosing call, so
    /// that several pairs can be joined with commas inside one jsonb_build_object written by the
    /// caller. "binaryObjects", "tasks" and unknown keys give an empty string.
    /// </summary>
    internal static string GetJsonBuildObjectInsideJoin(string Key, string KeyAs)
    {
        return Key switch
        {
            "BpmUsers" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userName',\"{KeyAs}\".\"UserName\",'name', \"{KeyAs}\".\"Name\",'surname', \"{KeyAs}\".\"Surname\", 'emailAddress', \"{KeyAs}\".\"EmailAddress\", 'profilePictureId', \"{KeyAs}\".\"ProfilePictureId\", 'phoneNumber', \"{KeyAs}\".\"PhoneNumber\")",
            "BpmOrganizationUnits" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'parentId',\"{KeyAs}\".\"ParentId\",'displayName', \"{KeyAs}\".\"DisplayName\",'code', \"{KeyAs}\".\"Code\")",
            "BpmRoles" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'name', \"{KeyAs}\".\"Name\",'displayName', \"{KeyAs}\".\"DisplayName\", 'isStatic', \"{KeyAs}\".\"IsStatic\", 'isDefault', \"{KeyAs}\".\"IsDefault\")",
            "BpmUserRoles" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\",'roleId', \"{KeyAs}\".\"RoleId\")",
            "BpmUserOrganizationUnits" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\",'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")",
            "BpmOrganizationUnitRoles" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'roleId', \"{KeyAs}\".\"RoleId\",'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")",
            "BpmTenants" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenancyName',\"{KeyAs}\".\"TenancyName\",'name', \"{KeyAs}\".\"Name\",'creationTime', \"{KeyAs}\".\"CreationTime\")",
            "binaryObjects" => "",
            "tasks" => "",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The JSON key is always 'processApp', whatever the alias; tableAlternate only names the table
    /// in the column references. The audit column names come from nameof over FullAuditedEntity, so
    /// they follow those property names.
    /// </summary>
    internal static string GetJsonBuildObjectAppInstance(string tableAlternate)
    {
        string appAs = "processApp";
        return $" '{appAs}', jsonb_build_object('id',\"{tableAlternate}\".\"Id\"," +
            $"'appId',\"{tableAlternate}\".\"AppId\"," +
            $"'appCode', \"{tableAlternate}\".\"AppCode\"," +
            $"'processGuid', \"{tableAlternate}\".\"ProcessGuid\"," +
            $"'processVersion', \"{tableAlternate}\".\"ProcessVersion\"," +
            $"'creatorUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreatorUserId)}\"," +
            $"'creationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreationTime)}\"," +
            $"'lastModificationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModificationTime)}\"," +
            $"'lastModifierUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModifierUserId)}\")";
    }

    /// <summary>
    /// Reads columns from four places: the task alias, the activity instance alias, and the tables
    /// named literally "BpmUsers" and "BpmTenants". The surrounding query must expose those two
    /// tables under exactly those names. In creatorUserName, a NULL Surname makes ' ' || Surname
    /// NULL and COALESCE turns that into '', so Name "Ann" with Surname NULL gives "Ann" with no
    /// trailing space.
    /// </summary>
    internal static string GetJsonBuildObjectTask(string tableAlternate, string activityInstanceAs)
    {
        return $" '{tableAlternate}', jsonb_build_object('id',\"{tableAlternate}\".\"Id\"," +
            $"'appName',\"{tableAlternate}\".\"AppName\"," +
            $"'activityGuid', \"{tableAlternate}\".\"ActivityGuid\"," +
            $"'activityName', \"{tableAlternate}\".\"ActivityName\"," +
            $"'taskState', \"{tableAlternate}\".\"TaskState\"," +
            $"'activityState', \"{activityInstanceAs}\".\"ActivityState\"," +
            $"'tags', \"{activityInstanceAs}\".\"Tags\"," +
            $"'folder', \"{activityInstanceAs}\".\"Folder\"," +
            $"'description', \"{activityInstanceAs}\".\"Description\"," +
            $"'sendBackReason', \"{activityInstanceAs}\".\"SendbackReason\"," +
            $"'profilePictureId',\"BpmUsers\".\"ProfilePictureId\"," +
            $"'creatorUsersName',\"BpmUsers\".\"Name\"," +
            $"'creatorUsersSurname',\"BpmUsers\".\"Surname\"," +
            $"'creatorUserName', \"BpmUsers\".\"Name\" || COALESCE(' ' || \"BpmUsers\".\"Surname\", '')," +
            $"'creatorTenancyName', COALESCE(\"BpmTenants\".\"TenancyName\", NULL)," +
            $"'creatorTenantId', COALESCE(\"BpmTenants\".\"Id\", NULL)," +
            $"'assignedToUserId', \"{tableAlternate}\".\"AssignedToUserId\"," +
            $"'assignedToUserName', \"{tableAlternate}\".\"AssignedToUserName\"," +
            $"'creatorUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreatorUserId)}\"," +
            $"'creationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreationTime)}\"," +
            $"'lastModificationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModificationTime)}\"," +
            $"'lastModifierUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModifierUserId)}\")";
    }

    /// <summary>
    /// Single-row projection of an activity instance that has already been joined under
    /// tableAlternate. It carries the same field set that GetJsonBuildObjectActivities aggregates.
    /// </summary>
    internal static string GetJsonBuildObjectActivity(string tableAlternate)
    {
        return $" '{tableAlternate}', jsonb_build_object('id',\"{tableAlternate}\".\"Id\"," +
            $"'tenantId',\"{tableAlternate}\".\"TenantId\"," +
            $"'processInstanceId',\"{tableAlternate}\".\"ProcessInstanceId\"," +
            $"'appName', \"{tableAlternate}\".\"AppName\"," +
            $"'activityGuid', \"{tableAlternate}\".\"ActivityGuid\"," +
            $"'activityName', \"{tableAlternate}\".\"ActivityName\"," +
            $"'activityCode', \"{tableAlternate}\".\"ActivityCode\"," +
            $"'activityType', \"{tableAlternate}\".\"ActivityType\"," +
            $"'activityState', \"{tableAlternate}\".\"ActivityState\"," +
            $"'workItemType', \"{tableAlternate}\".\"WorkItemType\"," +
            $"'assignedToUserIds', \"{tableAlternate}\".\"AssignedToUserIds\"," +
            $"'assignedToUserNames', \"{tableAlternate}\".\"AssignedToUserNames\"," +
            $"'nextStepPerformers', \"{tableAlternate}\".\"NextStepPerformers\"," +
            $"'creatorUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreatorUserId)}\"," +
            $"'creatorUserName', \"{tableAlternate}\".\"CreatorUserName\"," +
            $"'creationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreationTime)}\"," +
            $"'overdueTime', \"{tableAlternate}\".\"OverdueTime\"," +
            $"'overdueTreatedTime', \"{tableAlternate}\".\"OverdueTreatedTime\"," +
            $"'jobTimerType', \"{tableAlternate}\".\"JobTimerType\"," +
            $"'triggerExpression', \"{tableAlternate}\".\"TriggerExpression\"," +
            $"'overdueDateTime', \"{tableAlternate}\".\"OverdueDateTime\"," +
            $"'jobTimerTreatedDateTime', \"{tableAlternate}\".\"JobTimerTreatedDateTime\"," +
            $"'description', \"{tableAlternate}\".\"Description\"," +
            $"'tags', \"{tableAlternate}\".\"Tags\"," +
            $"'sendbackReason', \"{tableAlternate}\".\"SendbackReason\"," +
            $"'folder', \"{tableAlternate}\".\"Folder\"," +
            $"'lastModificationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModificationTime)}\"," +
            $"'lastModifierUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModifierUserId)}\")";
    }

    /// <summary>
    /// Rather than reading a joined row, this embeds a correlated subquery. The subquery gathers
    /// with jsonb_agg every WorkflowActivityInstance row whose AppInstanceId equals the Id of the
    /// outer row aliased appInstanceAs and whose ActivityType is 4. tableAlternate is reused as the
    /// subquery's own table alias, so it must differ from appInstanceAs. When no row matches,
    /// jsonb_agg returns NULL, so the key holds JSON null rather than an empty array.
    /// </summary>
    internal static string GetJsonBuildObjectActivities(string tableAlternate, string appInstanceAs)
    {
        return $" '{tableAlternate}',( SELECT  jsonb_agg(jsonb_build_object('id',\"{tableAlternate}\".\"Id\"," +
             $"'tenantId',\"{tableAlternate}\".\"TenantId\"," +
            $"'processInstanceId',\"{tableAlternate}\".\"ProcessInstanceId\"," +
            $"'appName', \"{tableAlternate}\".\"AppName\"," +
            $"'activityGuid', \"{tableAlternate}\".\"ActivityGuid\"," +
            $"'activityName', \"{tableAlternate}\".\"ActivityName\"," +
            $"'activityCode', \"{tableAlternate}\".\"ActivityCode\"," +
            $"'activityType', \"{tableAlternate}\".\"ActivityType\"," +
            $"'activityState', \"{tableAlternate}\".\"ActivityState\"," +
            $"'workItemType', \"{tableAlternate}\".\"WorkItemType\"," +
            $"'assignedToUserIds', \"{tableAlternate}\".\"AssignedToUserIds\"," +
            $"'assignedToUserNames', \"{tableAlternate}\".\"AssignedToUserNames\"," +
            $"'nextStepPerformers', \"{tableAlternate}\".\"NextStepPerformers\"," +
            $"'creatorUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreatorUserId)}\"," +
            $"'creatorUserName', \"{tableAlternate}\".\"CreatorUserName\"," +
            $"'creationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreationTime)}\"," +
            $"'overdueTime', \"{tableAlternate}\".\"OverdueTime\"," +
            $"'overdueTreatedTime', \"{tableAlternate}\".\"OverdueTreatedTime\"," +
            $"'jobTimerType', \"{tableAlternate}\".\"JobTimerType\"," +
            $"'triggerExpression', \"{tableAlternate}\".\"TriggerExpression\"," +
            $"'overdueDateTime', \"{tableAlternate}\".\"OverdueDateTime\"," +
            $"'jobTimerTreatedDateTime', \"{tableAlternate}\".\"JobTimerTreatedDateTime\"," +
            $"'description', \"{tableAlternate}\".\"Description\"," +
            $"'tags', \"{tableAlternate}\".\"Tags\"," +
            $"'sendbackReason', \"{tableAlternate}\".\"SendbackReason\"," +
            $"'folder', \"{tableAlternate}\".\"Folder\"," +
            $"'lastModificationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModificationTime)}\"," +
            $"'lastModifierUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModifierUserId)}\"))" +
            $"FROM \"WorkflowActivityInstance\" AS \"{tableAlternate}\" WHERE \"{tableAlternate}\".\"AppInstanceId\" = \"{appInstanceAs}\".\"Id\" AND \"{tableAlternate}\".\"ActivityType\" = 4 )";
    }

    /// <summary>
    /// Key/value pair for a tenant row under its alias, with the audit columns named through
    /// FullAuditedEntity.
    /// </summary>
    internal static string GetJsonBuildObjectTenant(string tableAlternate)
    {
        return $" '{tableAlternate}', jsonb_build_object('id',\"{tableAlternate}\".\"Id\"," +
            $"'name',\"{tableAlternate}\".\"Name\"," +
            $"'tenancyName',\"{tableAlternate}\".\"TenancyName\"," +
            $"'creatorUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreatorUserId)}\"," +
            $"'creationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.CreationTime)}\"," +
            $"'lastModificationTime', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModificationTime)}\"," +
            $"'lastModifierUserId', \"{tableAlternate}\".\"{nameof(FullAuditedEntity.LastModifierUserId)}\")";
    }

    /// <summary>
    /// Returns only the alias, by the same rules as GetAlternateTableName: "roles" gives "role",
    /// "roles r" gives "r", and "roles r;x" gives "rx" after filtering.
    /// </summary>
    internal static string GetKeyAs(string name)
    {
        string KeyAs = CleanAlternateTableName(name.Trim());
        if (name.Contains(' '))
        {
            var split = name.Split(new[] { " as ", " " }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length >= 2)
            {
                KeyAs = split[1];
            }
        }

        // The filter is the same one GetAlternateTableName applies, so both methods produce the
        // same alias for the same input.
        return Regex.Replace(KeyAs, TextNumberDotUnderline_Regex, string.Empty);
    }
}
