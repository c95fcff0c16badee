/*
 * Builds JOIN clauses for queries that span tenants. Instead of fixing a tenant id, the
 * dynamic-to-dynamic join ties target and source rows to the same TenantId unless either is
 * common, and the mapped variants only drop deleted user, role and organization-unit rows. Field
 * names and types come from CommonHelper.GetKeyTypes on join.Sf and join.Tf, and dynamic fields
 * are read as a static column or from the Document JSON with ->>. Unlike the tenant-scoped
 * builders, static source columns are compared without a cast.
 */
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.Workflow.DynamicEntities;
using System;
using System.Linq;

namespace Bpm.DynamicQL.Utils
{
    internal class TenantJoinQueryBuilder
    {
        // TENANT //
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(string targetKey,
            string sourceKey ,
            string targetKeyAs ,
            string sourceKeyAs,
            ResourceJoin join,
            string extraJoinQuery)
        {
            // sourceType is only written when the source field comes from Document.
            string sourceKeyName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);

            string targetKeyName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";
            // "DynamicEntity" is written literally here; it equals the nameof(DynamicEntity) used
            // elsewhere.
            string res = $@" {join.Type} ""DynamicEntity"" AS ""{targetKeyAs}"" ON ";

            if (StaticColumns.ResourceTableColumns.Contains(sourceKeyName))
            {
                // A static source column is compared as stored, without a cast to sourceType.
                res += $@"""{sourceKeyAs}"".""{sourceKeyName}"" {join.On} ";

                res += StaticColumns.ResourceTableColumns.Contains(targetKeyName)
                    ? $@"""{targetKeyAs}"".""{targetKeyName}"" "
                    : $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKeyName}')::{targetType} ";

            }
            else
            {
                // A non-static source field is taken as text from Document and cast. The target
                // side follows the same static-or-Document rule.
                res += $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{sourceKeyName}')::{sourceType} {join.On} ";
                res += StaticColumns.ResourceTableColumns.Contains(targetKeyName)
                    ? $@"""{targetKeyAs}"".""{targetKeyName}"" "
                    : $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKeyName}')::{targetType} ";
            }

            // targetKey is matched against DynamicEntityDefinitions.Key inside a '...' literal, so
            // its single quotes are doubled: it's becomes it''s.
            string safeTargetKey = targetKey?.Replace("'", "''");

            // Rows join only within one tenant unless either side is common. The target definition
            // is found by key through a subquery rather than by id, so every definition with that
            // key is accepted.
            res += $@"
    AND ( ""{targetKeyAs}"".""TenantId"" = ""{sourceKeyAs}"".""TenantId"" OR  ""{sourceKeyAs}"".""IsCommon"" = true OR  ""{targetKeyAs}"".""IsCommon"" = true ) 
    {extraJoinQuery}
    AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}"" IN (SELECT ""Id"" FROM ""DynamicEntityDefinitions"" WHERE ""Key"" = '{safeTargetKey}')";

            // LEFT joins tolerate a null target alias; other join types require IsDeleted = false.
            res += join.Type.ToUpper().Contains("LEFT")
                ? $@" AND (""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}"" = false OR ""{targetKeyAs}"" IS NULL)"
                : $@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}"" = false ";

            return res;
        }

        /// <summary>
        /// Held to one definition id, with no tenant condition. extraJoinQuery and the soft-delete
        /// check follow the definition-id check.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(int targetId,
            string targetKeyAs ,
            string sourceKeyAs,
            ResourceJoin join,
            string extraJoinQuery)
        {
            string sourceKeyName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);

            string targetKeyName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";
            string res = $@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON ";

            if (StaticColumns.ResourceTableColumns.Contains(sourceKeyName))
            {
                res += $@"""{sourceKeyAs}"".""{sourceKeyName}"" {join.On} ";

                res += StaticColumns.ResourceTableColumns.Contains(targetKeyName)
                    ? $@"""{targetKeyAs}"".""{targetKeyName}"" "
                    : $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKeyName}')::{targetType} ";

            }
            else
            {
                res += $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{sourceKeyName}')::{sourceType} {join.On} ";
                res += StaticColumns.ResourceTableColumns.Contains(targetKeyName)
                    ? $@"""{targetKeyAs}"".""{targetKeyName}"" "
                    : $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKeyName}')::{targetType} ";
            }

            res += $@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} {extraJoinQuery}";
            res += join.Type.ToUpper().Contains("LEFT")
                ? $@" AND (""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false OR ""{targetKeyAs}"" is null)"
                : $@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false ";
            return res;
        }

        /// <summary>
        /// The mapped source field is a real column compared uncast; only the target side may come
        /// from Document.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsMapped(int targetId,
            string targetKeyAs,
            string sourceKeyAs,
            ResourceJoin join,
            string extraJoinQuery)
        {
          
            string sourceKeyName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string targetKeyName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";

            string whereClause= StaticColumns.ResourceTableColumns.Contains(targetKeyName)
                ? $@"""{sourceKeyAs}"".""{sourceKeyName}"" {join.On} ""{targetKeyAs}"".""{targetKeyName}"""
                : $@"""{sourceKeyAs}"".""{sourceKeyName}"" {join.On} (""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKeyName}')::{targetType}";

            // Computed up front and placed last, after the definition-id condition.
            string tArchivedQuery = join.Type.ToUpper().Contains("LEFT")
                ? $@" AND (""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false OR ""{targetKeyAs}"" is null)"
                : $@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false ";

            string res = $@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON {whereClause} {extraJoinQuery} AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} {tArchivedQuery}";
            return res;
        }

        /// <summary>
        /// Joins the mapped table named by targetKey. Only a Document source field is cast, and
        /// only the source is held to definition sourceId.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsDynamic(int sourceId ,
            string targetKey ,
            string targetKeyAs ,
            string sourceKeyAs ,
            ResourceJoin join ,
            string extraJoinQuery )
        {
            string sourceKey = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string targetKeyName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";
            string whereClause = StaticColumns.ResourceTableColumns.Contains(sourceKey)
                ? $@"""{sourceKeyAs}"".""{sourceKey}"" {join.On} ""{targetKeyAs}"".""{targetKeyName}"""
                : $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{sourceKey}')::{sourceType} {join.On} ""{targetKeyAs}"".""{targetKeyName}""";

            // MappedWhereOnTenantJoin adds only IsDeleted=false for user, role and
            // organization-unit tables; no tenant id is applied to the mapped target.
            string res = $@"{join.Type} ""{targetKey}"" AS ""{targetKeyAs}"" ON {whereClause} {extraJoinQuery} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={sourceId} {WhereBuilder.MappedWhereOnTenantJoin(targetKey, targetKeyAs)}";
            return res;

        }

        /// <summary>
        /// Both sides are real tables compared without casts. Each gets MappedWhereOnTenantJoin,
        /// target first.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsMapped(
            string targetKey ,
            string targetKeyAs,
            string sourceKey,
            string sourceKeyAs ,
            ResourceJoin join ,
            string  extraJoinQuery )
        {
            string sourceKeyName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);

            string targetKeyName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string whereClause = $@"""{sourceKeyAs}"".""{sourceKeyName}"" {join.On} ""{targetKeyAs}"".""{targetKeyName}""";

            string res = $@"{join.Type} ""{targetKey}"" AS ""{targetKeyAs}"" ON {whereClause} {extraJoinQuery} {WhereBuilder.MappedWhereOnTenantJoin(targetKey, targetKeyAs)} {WhereBuilder.MappedWhereOnTenantJoin(sourceKey, sourceKeyAs)}";
            return res;
        }
    }
}
