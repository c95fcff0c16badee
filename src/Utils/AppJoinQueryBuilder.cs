/*
 * Builds one SQL JOIN clause that attaches the table named by targetKey, under alias targetKeyAs,
 * to a source alias by comparing the fields named in join.Sf and join.Tf.
 */
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.Workflow.DynamicEntities;
using System;
using System.Linq;

namespace Bpm.DynamicQL.Utils
{
    internal class AppJoinQueryBuilder
    {
        internal static string JoinQueryBuilder_TargetIsMappedSourceApp(int? tenantId ,
            string targetKey ,
            string targetKeyAs ,
            string sourceKeyAs ,
            ResourceJoin join ,
            string extraJoinQuery)
        {
            string sourceKeyName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            string targetKeyName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string jsonStringQuery = "->>";
            // A source field listed in StaticColumns.ResourceTableColumns is read as a column; any
            // other is pulled as text from the Document JSON with ->> and cast. The target field
            // is always a real column, cast to its type.
            string whereClause = StaticColumns.ResourceTableColumns.Contains(sourceKeyName)
                ? $@"(""{sourceKeyAs}"".""{sourceKeyName}"")::{sourceType} {join.On} (""{targetKeyAs}"".""{targetKeyName}"")::{targetType}"
                : $@"(""{sourceKeyAs}"".""{nameof(DynamicEntity.Document)}""{jsonStringQuery}'{sourceKeyName}')::{sourceType} {join.On} (""{targetKeyAs}"".""{targetKeyName}"")::{targetType}";

            string res = $@"{join.Type} ""{targetKey}"" AS ""{targetKeyAs}"" ON {whereClause} {extraJoinQuery} {WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)}";
            return res;

        }
    }
}
