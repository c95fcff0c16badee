/*
 * Builds PostgreSQL JOIN clauses for every pairing of dynamic entities (rows of the DynamicEntity
 * table told apart by DynamicEntityDefinitionId) and mapped tables (real tables named by a key).
 * Each method gets field names and cast types from CommonHelper.GetKeyTypes on join.Sf and
 * join.Tf. It reads a dynamic field either as a static column or as text from the Document JSON
 * via ->>, then appends definition-id, extra, tenant and soft-delete conditions. Every result
 * starts with join.Type, so each clause can follow a FROM or an earlier join directly.
 */
using Abp;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.Workflow.DynamicEntities;
using System;
using System.Linq;

namespace Bpm.DynamicQL.Utils
{
    internal class JoinQueryBuilder
    {
        /// <summary>
        /// Both sides are DynamicEntity rows. Inside the ON clause the target alias is held to
        /// definition targetId and the source alias to sourceId.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(int targetId,
           int sourceId,
           string targetKeyAs,
           string sourceKeyAs,
           ResourceJoin join,
           string extraJoinQuery)
        { 
            // GetKeyTypes yields the field name and, through its out parameter, the type written
            // after :: in the casts.
            string sourceKey = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string targetKey = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";
            string res = $@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON ";

            if (StaticColumns.ResourceTableColumns.Contains(sourceKey))
            {
                res += $@"(""{sourceKeyAs}"".""{sourceKey}"")::{sourceType} {join.On} ";

                // A static target column is compared uncast, while a Document field is cast to
                // targetType. For example, with aliases s and t and a non-static target key code,
                // the clause reads ("s".key)::type = ("t"."Document"->>'code')::type.
                if (StaticColumns.ResourceTableColumns.Contains(targetKey))
                {
                    res += $@"""{targetKeyAs}"".""{targetKey}"" ";
                }
                else
                {
                    res += $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKey}')::{targetType} ";
                }
            }
            else
            {
                res += $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{sourceKey}')::{sourceType} {join.On} ";
                res += StaticColumns.ResourceTableColumns.Contains(targetKey)
                    ? $@"""{targetKeyAs}"".""{targetKey}"" "
                    : $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKey}')::{targetType} ";
            }

            // extraJoinQuery is inserted as given between the definition-id checks and the
            // soft-delete check, so it must be empty or begin with its own AND.
            res += $@"AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={sourceId} {extraJoinQuery}";
            // Join types whose uppercased text contains LEFT, such as left join or LEFT OUTER
            // JOIN, get IsDeleted=false OR the target alias being null. Other types require
            // IsDeleted=false outright.
            res += join.Type.ToUpper().Contains("LEFT")
                ? $@" AND (""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false OR ""{targetKeyAs}"" is null)"
                : $@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false ";
            return res;

        }

        /// <summary>
        /// Same ON shape as the dynamic-to-dynamic case, but only the target is held to definition
        /// targetId; the source alias gets no definition-id check.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(int targetId,
           string targetKeyAs,
           string sourceKeyAs,
           ResourceJoin join,
           string extraJoinQuery)
        {

            string sourceKey = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string targetKey = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";
            string res = $@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON ";

            if (StaticColumns.ResourceTableColumns.Contains(sourceKey))
            {
                res += $@"(""{sourceKeyAs}"".""{sourceKey}"")::{sourceType} {join.On} ";

                res += StaticColumns.ResourceTableColumns.Contains(targetKey)
                    ? $@"""{targetKeyAs}"".""{targetKey}"" "
                    : $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKey}')::{targetType} ";

            }
            else
            {
                res += $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{sourceKey}')::{sourceType} {join.On} ";
                res += StaticColumns.ResourceTableColumns.Contains(targetKey)
                    ? $@"""{targetKeyAs}"".""{targetKey}"" "
                    : $@"(""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKey}')::{targetType} ";
            }

            res += $@"AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} {extraJoinQuery}";
            res += join.Type.ToUpper().Contains("LEFT")
                ? $@" AND (""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false OR ""{targetKeyAs}"" is null)"
                : $@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false ";
            return res;
        }

        /// <summary>
        /// The source is a mapped table, so its field is always read as a real column and cast;
        /// only the target side can come from Document.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsMapped(int targetId,
           string targetKeyAs,
           string sourceKeyAs,
           ResourceJoin join,
           string extraJoinQuery)
        {

            string sourceKey = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string targetKey = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";

            string whereClause = StaticColumns.ResourceTableColumns.Contains(targetKey)
                ? $@"(""{sourceKeyAs}"".""{sourceKey}"")::{sourceType} {join.On} ""{targetKeyAs}"".""{targetKey}"""
                : $@"(""{sourceKeyAs}"".""{sourceKey}"")::{sourceType} {join.On} (""{targetKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{targetKey}')::{targetType}";

            // Built before res so the soft-delete condition can end the clause, after the
            // definition-id check.
            string tArchivedQuery = join.Type.ToUpper().Contains("LEFT")
                ? $@" AND (""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false OR ""{targetKeyAs}"" is null)"
                : $@" AND ""{targetKeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false ";

            string res = $@"{join.Type} ""{nameof(DynamicEntity)}"" AS ""{targetKeyAs}"" ON {whereClause} {extraJoinQuery} AND ""{targetKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={targetId} {tArchivedQuery}";
            return res;

        }

        /// <summary>
        /// The target is the mapped table named by targetKey, and its field is a real column. Only
        /// the dynamic source is held to sourceId.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsDynamic(int? tenantId,
            int sourceId,
            string targetKey,
            string targetKeyAs,
            string sourceKeyAs,
            ResourceJoin join,
            string extraJoinQuery)
        {
            string sourceKey = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string mappedKey = CommonHelper.GetKeyTypes(join.Tf, out string mappedType);

            string jsonStringQuery = "->>";
            string whereClause = StaticColumns.ResourceTableColumns.Contains(sourceKey)
                ? $@"(""{sourceKeyAs}"".""{sourceKey}"")::{sourceType} {join.On} (""{targetKeyAs}"".""{mappedKey}"")::{mappedType}"
                : $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{sourceKey}')::{sourceType} {join.On} (""{targetKeyAs}"".""{mappedKey}"")::{mappedType}";

            // WhereBuilder.MappedWhereOnJoin adds deleted and tenant checks for the target when
            // targetKey is one of the user, role or organization-unit tables, and adds nothing for
            // other keys.
            string res = $@"{join.Type} ""{targetKey}"" AS ""{targetKeyAs}"" ON {whereClause} {extraJoinQuery} AND ""{sourceKeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}""={sourceId} {WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)}";
            return res;

        }

        /// <summary>
        /// Both sides are real tables, so no Document access is needed. Each side gets its own
        /// MappedWhereOnJoin filter, target first, then source.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsMapped(int? tenantId,
            string targetKey,
            string targetKeyAs,
            string sourceKey,
            string sourceKeyAs,
            ResourceJoin join,
            string extraJoinQuery)
        {
            string sourceKeyName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string mappedKeyName = CommonHelper.GetKeyTypes(join.Tf, out string mappedType);

            string whereClause = $@"(""{sourceKeyAs}"".""{sourceKeyName}"")::{sourceType} {join.On} (""{targetKeyAs}"".""{mappedKeyName}"")::{mappedType}";
            string res = $@"{join.Type} ""{targetKey}"" AS ""{targetKeyAs}"" ON {whereClause} {extraJoinQuery} {WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)} {WhereBuilder.MappedWhereOnJoin(tenantId, sourceKey, sourceKeyAs)}";
            return res;

        }

    }
}
