/*
 * Produces the tenant and soft-delete SQL fragments that the join builders append to ON clauses,
 * plus the WHERE clause for a table. A null TenantId selects rows with null TenantId; a value
 * selects rows of exactly that tenant.
 */
using Bpm.Workflow.DynamicEntities;

namespace Bpm.DynamicQL.Utils
{
    internal class WhereBuilder
    {

        /// <summary>
        /// Only BpmUserOrganizationUnits, BpmOrganizationUnits, BpmUsers and BpmRoles get
        /// conditions; other keys yield an empty string, which leaves the caller's clause
        /// unchanged. With TenantId 3 and alias u, BpmUsers gives AND "u"."IsDeleted"=false AND
        /// "u"."TenantId" = 3.
        /// </summary>
        internal static string MappedWhereOnJoin(int? TenantId,string MappedKey, string AltKey)
        {
            if (!TenantId.HasValue)
            {
                return MappedKey switch
                {
                    "BpmUserOrganizationUnits" or "BpmOrganizationUnits" or "BpmUsers" or "BpmRoles" =>
                                         $@" AND ""{AltKey}"".""{nameof(DynamicEntity.IsDeleted)}""=false AND  " +
                                         $@"""{AltKey}"".""{nameof(DynamicEntity.TenantId)}"" IS NULL ",
                    
                    _ => string.Empty
                };
            }
            return MappedKey switch
            {
                "BpmUserOrganizationUnits" or "BpmOrganizationUnits" or "BpmUsers" or "BpmRoles" =>
                                     $@" AND ""{AltKey}"".""{nameof(DynamicEntity.IsDeleted)}""=false AND  " +
                                     $@"""{AltKey}"".""{nameof(DynamicEntity.TenantId)}"" = {TenantId} ",
                
                _ => string.Empty
            };
        }

        /// <summary>
        /// Same table list, with no tenant condition.
        /// </summary>
        internal static string MappedWhereOnTenantJoin(string MappedKey, string AltKey)
        {
            return MappedKey switch
            {
                "BpmUserOrganizationUnits" or "BpmOrganizationUnits" or "BpmUsers" or "BpmRoles" =>
                                     $@" AND ""{AltKey}"".""{nameof(DynamicEntity.IsDeleted)}""=false ",
                _ => string.Empty
            };
        }

        /// <summary>
        /// BpmUserRoles is filtered by tenant only; every other key also requires IsDeleted=false.
        /// </summary>
        internal static string GetWhereQuery(int? TenantId,string Key,string KeyAs)
        {
            if (!TenantId.HasValue)
            {
                return Key switch
                {
                    "BpmUserRoles" =>
                                         $@" WHERE ""{KeyAs}"".""{nameof(DynamicEntity.TenantId)}"" IS NULL",
                    _ =>
                                            $@" WHERE ""{KeyAs}"".""{nameof(DynamicEntity.TenantId)}"" IS NULL AND ""{KeyAs}"".""IsDeleted""=false "

                };
            }
            return Key switch
            {
                "BpmUserRoles" =>
                                        $@" WHERE ""{KeyAs}"".""{nameof(DynamicEntity.TenantId)}"" ={TenantId}",
                _ =>
                         $@" WHERE ""{KeyAs}"".""{nameof(DynamicEntity.TenantId)}"" ={TenantId} AND ""{KeyAs}"".""IsDeleted""=false "
            };
        }
    }
}
