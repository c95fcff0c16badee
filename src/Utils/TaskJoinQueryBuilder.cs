/*
 * Builds JOIN clauses whose source alias holds process-task rows, keeping only source rows of the
 * given app code and tenant. One method joins a DynamicEntity target held to definition targetId;
 * the other joins the mapped table named by targetKey. Both read an ID field as a column and any
 * other field from the Document JSON.
 */
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.Workflow.DynamicEntities;
using System;
using System.Text;

namespace Bpm.DynamicQL.Utils
{
    internal class TaskJoinQueryBuilder
    {

        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(int? tenantId ,
            string appCode ,
            int targetId ,
            string targetKeyAs ,
            string sourceKeyAs ,
            ResourceJoin join )
        {
            var res = new StringBuilder();
            // With no tenant, only source rows with null TenantId match. With tenant 5 and alias
            // s, the condition reads ("s"."TenantId" =5 OR "s"."IsCommon" = true).
            string tenantQuery = $@"""{sourceKeyAs}"".""{nameof(DynamicEntity.TenantId)}"" IS NULL";
            if (tenantId != null)
            {
                tenantQuery = $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.TenantId)}"" ={tenantId} OR ""{sourceKeyAs}"".""{nameof(DynamicEntity.IsCommon)}"" = true)";
            }

            // Single quotes in appCode are doubled because it is placed inside the '...' literal
            // compared with AppCode.
            string safeAppCode = appCode?.Replace("'", "''");

            string sourceKey = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);

            string targetKey = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            // Keys equal to ID ignoring case, such as id or Id, are read from the column spelled
            // Id. Every other key is read with ->> from Document and cast.
            if (sourceKey.ToUpper().Equals("ID"))
            {
                if (targetKey.ToUpper().Equals("ID"))
                {
                    // Here the target Id is compared uncast, while the source Id is cast to
                    // sourceType.
                    res.Append($@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON ")
                        .Append($@"(""{sourceKeyAs}"".""Id"")::{sourceType} {join.On} ""{targetKeyAs}"".""Id"" ")
                        .Append($@"AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} AND {tenantQuery} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.AppCode)}""='{safeAppCode}' ");
                }
                else
                {
                    res.Append($@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON ")
                        .Append($@"(""{sourceKeyAs}"".""Id"")::{sourceType} {join.On} ")
                        .Append($@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""->>'{targetKey}')::{targetType} ")
                        .Append($@"AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} AND {tenantQuery} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.AppCode)}""='{safeAppCode}' ");
                }
            }
            else
            {
                if (targetKey.ToUpper().Equals("ID"))
                {
                    res.Append($@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON ")
                        .Append($@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""->>'{sourceKey}')::{sourceType} {join.On} ""{targetKeyAs}"".""Id"" ")
                        .Append($@"AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} AND {tenantQuery} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.AppCode)}""='{safeAppCode}' ");
                }
                else
                {
                    res.Append($@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON ")
                        .Append($@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""->>'{sourceKey}')::{sourceType} {join.On} ")
                        .Append($@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""->>'{targetKey}')::{targetType} ")
                        .Append($@"AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} AND {tenantQuery} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.AppCode)}""='{safeAppCode}' ");

                }
            }

            // Same LEFT rule as the other builders: a LEFT join lets the target alias be null
            // instead of requiring IsDeleted=false.
            if (join.Type.ToUpper().Contains("LEFT"))
            {
                res.Append($@" AND (""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false OR ""{targetKeyAs}"" is null)");
            }
            else
            {
                res.Append($@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false ");
            }

            return res.ToString();
        }

        /// <summary>
        /// Joins the real table named by targetKey. Tenant and AppCode checks apply to the source
        /// alias, and MappedWhereOnJoin adds the target's own deleted and tenant checks for the
        /// tables it lists.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsProcessTask(int? tenantId ,
            string appCode ,
            string targetKey ,
            string targetKeyAs ,
            string sourceKeyAs ,
            ResourceJoin join )
        {
            string sourceKey = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string targetKeyName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string ownershipTaskQuery = tenantId == null
                ? $@"""{sourceKeyAs}"".""{nameof(DynamicEntity.TenantId)}"" IS NULL"
                : $@" (""{sourceKeyAs}"".""{nameof(DynamicEntity.TenantId)}"" = {tenantId} OR  ""{sourceKeyAs}"".""{nameof(DynamicEntity.IsCommon)}"" =true)";

            string safeAppCode = appCode?.Replace("'", "''");

            // Unlike the method above, an ID source key is written with the spelling it came in.
            string idQuery = sourceKey.ToUpper().Equals("ID")
                    ? $@"(""{sourceKeyAs}"".""{sourceKey}"")::{sourceType}"
                    : $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""->>'{sourceKey}')::{sourceType}";

            // The target field is always a real column cast to targetType. No soft-delete check is
            // added beyond what MappedWhereOnJoin returns.
            string res = $@"{join.Type} ""{targetKey}"" AS ""{targetKeyAs}"" ON {idQuery} {join.On} (""{targetKeyAs}"".""{targetKeyName}"")::{targetType}  " +
                $@"AND {ownershipTaskQuery} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.AppCode)}""='{safeAppCode}'  {WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)} ";
            return res;
        }
    }
}
