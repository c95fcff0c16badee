/*
 * Produces filters that ignore the tenant. MappedWhereOnJoin appends a soft-delete condition to a
 * join for the listed Bpm tables. GetWhereQuery returns a WHERE clause that keeps rows with null
 * TenantId for BpmUserRoles and undeleted rows for any other key.
 */
using Bpm.Workflow.DynamicEntities;

namespace Bpm.DynamicQL.Utils
{
    internal class TenantWhereBuilder
    {
        internal static string MappedWhereOnJoin(string MappedKey, string AltKey)
        {
            return MappedKey switch
            {
                "BpmTenants" or "BpmUserOrganizationUnits" or "BpmOrganizationUnits" or "BpmUsers" or "BpmRoles" =>
                    $@" AND ""{AltKey}"".""{nameof(DynamicEntity.IsDeleted)}""=false ",

                _ => string.Empty
            };
        }
        internal static string GetWhereQuery(string Key, string KeyAs)
        {
            return Key switch
            {
                "BpmUserRoles" =>
                    $@" WHERE ""{KeyAs}"".""{nameof(DynamicEntity.TenantId)}"" IS NULL",
                _ => @" WHERE """ + KeyAs + @""".""" + nameof(DynamicEntity.IsDeleted) + @"""=false "
            };
        }
    }
}
