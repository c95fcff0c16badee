/*
 * Tests the generic resource query kinds (resources, deletedResources, tenantResources,
 * tenantResourcesFromHost) against the seeded customers, orders and users. Requests combine key,
 * columns, joins, array filters, rule-based queries, grouping, sorting and paging. A number as the
 * last argument picks the session tenant; calls that omit it, and which the test names describe as
 * host calls, see host data. Refusals are checked through the exact UserFriendlyException message.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.UI;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("database")]
    public class ResourceQueryTests
    {
        private readonly DatabaseFixture _database;

        public ResourceQueryTests(DatabaseFixture database)
        {
            _database = database;
        }

        [Fact]
        public async Task Resources_joins_filters_sorts_and_pages_the_tenants_documents()
        {
            var (total, documents) = await _database.Query("resources", @"{
                ""key"": ""customers c"",
                ""columns"": [""c.name"", ""o.total""],
                ""joins"": [{ ""sid"": ""customers c"", ""tid"": ""orders o"", ""sf"": ""Id"", ""tf"": ""customerId"" }],
                ""filter"": [""c.city"", ""="", ""Izmir""],
                ""query"": { ""glue"": ""and"", ""rules"": [{ ""field"": ""o.total"", ""type"": ""number"", ""condition"": { ""type"": ""greater"", ""filter"": ""5"" } }] },
                ""sort"": [{ ""selector"": ""o.total"" }],
                ""skip"": 1,
                ""take"": 1
            }", 1);

            // The total counts matching rows before paging. Two Izmir order rows have o.total
            // above 5. Sorting on o.total and applying skip 1, take 1 returns the second, larger
            // row.
            Assert.Equal(2, total);
            // With columns, the document is flat: each key is the column name without its table
            // alias, in column order.
            Assert.Equal(@"{""name"":""Ann Ltd"",""total"":100}", documents.Single().ToString(Newtonsoft.Json.Formatting.None));

            (total, documents) = await _database.Query("resources", @"{ ""key"": ""customers"", ""columns"": [""count""], ""group"": [{ ""selector"": ""city"" }] }", 1);

            // A "count" column with a group on city gives one document per city, carrying the city
            // and its count.
            Assert.Equal(new[] { "Ankara:1", "Izmir:2" }, documents.Select(d => $"{d["city"]}:{d["count"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("resources", @"{ ""key"": ""customers"", ""columns"": [""count()"", ""country""], ""group"": [{ ""selector"": ""country"" }] }", 1);

            // "count()" is accepted as well. All three tenant-1 customers share one country, so
            // there is a single group.
            Assert.Equal(3, (int)documents.Single()["count"]);
        }

        [Fact]
        public async Task Resources_without_columns_gives_whole_documents_of_the_session_tenant_newest_first()
        {
            var (total, documents) = await _database.Query("resources", @"{ ""key"": ""customers"" }", 1);

            Assert.Equal(3, total);
            // Without columns, each row nests the whole record under the resource key, newest
            // first.
            Assert.Equal(new[] { "Cey AS", "Bee Inc", "Ann Ltd" }, documents.Select(d => (string)d["customers"]["name"]));
            // Whole records keep system fields such as CreatorUserId.
            Assert.Equal(2, (int)documents[2]["customers"]["CreatorUserId"]);

            (_, documents) = await _database.Query("resources", @"{ ""key"": ""customers"" }");

            // Without a tenant number, the same request returns only the host's customer.
            Assert.Equal("Host Co", (string)documents.Single()["customers"]["name"]);
        }

        [Fact]
        public async Task Resources_over_mapped_tables_join_documents_both_ways()
        {
            var (_, documents) = await _database.Query("resources", @"{
                ""key"": ""customers c"",
                ""columns"": [""c.name"", ""u.userName""],
                ""joins"": [{ ""sid"": ""customers c"", ""tid"": ""users u"", ""sf"": ""CreatorUserId"", ""tf"": ""Id"" }]
            }", 1);

            // The "users" table joins like a document resource: CreatorUserId is matched to Id,
            // pairing each customer with its creator's userName.
            Assert.Equal(new[] { "Ann Ltd:ann", "Bee Inc:cem", "Cey AS:ann" }, documents.Select(d => $"{d["name"]}:{d["userName"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("resources", @"{
                ""key"": ""users u"",
                ""joins"": [{ ""sid"": ""users u"", ""tid"": ""customers c"", ""sf"": ""Id"", ""tf"": ""CreatorUserId"" }]
            }", 1);

            // In the reverse direction "users" is the key, and each row holds one object per
            // alias, "u" and "c".
            Assert.Equal(new[] { "Ann Ltd:Ann", "Bee Inc:Cem", "Cey AS:Ann" }, documents.Select(d => $"{d["c"]["name"]}:{d["u"]["name"]}").OrderBy(s => s));
        }

        [Fact]
        public async Task DeletedResources_gives_only_deleted_documents()
        {
            var (total, documents) = await _database.Query("deletedResources", @"{ ""key"": ""customers"" }", 1);

            Assert.Equal(1, total);
            // deletedResources returns only the deleted customer and none of the live ones.
            Assert.Equal("Gone Co", (string)documents.Single()["customers"]["name"]);
        }

        [Fact]
        public async Task TenantResources_from_the_host_gives_every_tenants_documents_with_their_tenant()
        {
            var (total, documents) = await _database.Query("tenantResources", @"{ ""key"": ""customers"" }");

            // Called without a tenant number, tenantResources spans tenants: four customers of two
            // tenants, each row carrying a "tenant" object with its tenancyName.
            Assert.Equal(4, total);
            Assert.Equal(new[] { "Ann Ltd:acme", "Bee Inc:acme", "Cey AS:acme", "Globex Buyer:globex" },
                documents.Select(d => $"{d["customers"]["name"]}:{d["tenant"]["tenancyName"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("tenantResources", @"{ ""key"": ""customers"", ""tenantId"": 2 }");

            // tenantId restricts the rows to that tenant's customers.
            Assert.Equal("Globex Buyer", (string)documents.Single()["customers"]["name"]);
        }

        [Fact]
        public async Task TenantResourcesFromHost_with_tenant_zero_matches_the_key_in_all_tenants()
        {
            var (total, documents) = await _database.Query("tenantResourcesFromHost", @"{ ""key"": ""customers"", ""tenantId"": 0 }");

            // tenantId 0 matches the key in every tenant and the host: the four tenant customers
            // plus Host Co.
            Assert.Equal(5, total);
            Assert.Equal(new[] { "Ann Ltd", "Bee Inc", "Cey AS", "Globex Buyer", "Host Co" },
                documents.Select(d => (string)d["customers"]["name"]).OrderBy(s => s));
        }

        [Fact]
        public async Task Queries_refuse_a_missing_key_an_unknown_key_and_tenant_sessions_for_tenant_resources()
        {
            var missing = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("resources", "{}", 1));
            Assert.Equal("Please specify resource key", missing.Message);

            var unknown = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("resources", @"{ ""key"": ""suppliers"" }", 1));
            Assert.Equal("Resource not found: suppliers", unknown.Message);

            // Tenant 2 has no "orders" resource, so the key is reported as not found just as an
            // unknown name would be.
            var otherTenants = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("resources", @"{ ""key"": ""orders"" }", 2));
            Assert.Equal("Resource not found: orders", otherTenants.Message);

            var join = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("resources",
                @"{ ""key"": ""customers c"", ""joins"": [{ ""sid"": ""customers c"", ""tid"": ""suppliers s"" }] }", 1));
            Assert.Equal("Resource not found: suppliers", join.Message);

            // A tenant session is refused tenantResources, while the calls without a tenant number
            // above succeed.
            var tenant = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("tenantResources", @"{ ""key"": ""customers"" }", 1));
            Assert.Equal("You have no permission", tenant.Message);
        }

        [Fact]
        public async Task Join_type_in_capitals_keeps_its_join_keyword()
        {
            var (total, documents) = await _database.Query("resources", @"{
                ""key"": ""customers c"",
                ""columns"": [""c.name"", ""o.total""],
                ""joins"": [{ ""sid"": ""customers c"", ""tid"": ""orders o"", ""sf"": ""Id"", ""tf"": ""customerId"", ""type"": ""LEFT JOIN"" }]
            }", 1);

            // Written as "LEFT JOIN" in capitals, the join still keeps customers with no orders:
            // three order rows plus Cey AS with a null total.
            Assert.Equal(4, total);
            Assert.Contains(documents, d => (string)d["name"] == "Cey AS" && d["total"].Type == Newtonsoft.Json.Linq.JTokenType.Null);
        }

        [Fact]
        public async Task Sum_accepts_the_table_alias()
        {
            var (_, documents) = await _database.Query("resources", @"{ ""key"": ""customers c"", ""columns"": [""sum c.amount as total""] }", 1);

            // The output key is built from the function, the alias and the given name, so "as
            // total" comes back as sum_c_total.
            Assert.Equal(100m, (decimal)documents.Single()["sum_c_total"]);
        }

        [Fact]
        public async Task Columns_leave_the_shared_table_keys_alone()
        {
            var (_, documents) = await _database.Query("apps", @"{ ""key"": ""leave l"", ""columns"": [""l.reason""] }", 1);

            // Alias prefixes are dropped from output keys for the apps kind as well, so "l.reason"
            // comes back as "reason".
            Assert.Equal(new[] { "holiday", "sick" }, documents.Select(d => (string)d["reason"]).OrderBy(s => s));

            (_, documents) = await _database.Query("tenantResources", @"{ ""key"": ""customers"", ""columns"": [""customers.name"", ""tenant.id""], ""tenantId"": 2 }");

            // "tenant.id" selects the tenant object's id; with tenantId 2 it is 2, under the key
            // "id".
            Assert.Equal(2, (int)documents.Single()["id"]);
        }

        [Fact]
        public async Task Host_branches_quote_an_alias_in_capitals()
        {
            var (_, documents) = await _database.Query("deletedResources", @"{ ""key"": ""customers C"" }");

            // The capitalised alias "C" is kept as the output key. Run without a tenant,
            // deletedResources finds only the host's deleted customer.
            Assert.Equal("Old Host Co", (string)documents.Single()["C"]["name"]);

            (_, documents) = await _database.Query("tenantResourcesFromHost", @"{ ""key"": ""customers C"" }");

            // tenantResourcesFromHost without tenantId keeps the "C" key and returns the host's
            // live customer.
            Assert.Equal("Host Co", (string)documents.Single()["C"]["name"]);
        }

        [Fact]
        public async Task TenantResources_matches_the_key_without_its_alias()
        {
            var (total, documents) = await _database.Query("tenantResources", @"{ ""key"": ""customers c"", ""tenantId"": 2 }");

            Assert.Equal(1, total);
            // tenantResources matches the key "customers c" by its name alone, while the output
            // still uses the alias "c".
            Assert.Equal("Globex Buyer", (string)documents.Single()["c"]["name"]);
        }

        [Fact]
        public async Task Date_group_truncates_to_the_group_interval()
        {
            var (_, documents) = await _database.Query("resources", @"{
                ""key"": ""customers"",
                ""columns"": [""count""],
                ""group"": [{ ""selector"": ""CreationTime"", ""type"": ""date"", ""groupInterval"": ""month"" }]
            }", 1);

            // Grouping CreationTime by month puts one customer in the earlier month and two in the
            // later one. Formatting as yyyy-MM shows each group value is truncated to its month.
            Assert.Equal(new[] { "2026-01:1", "2026-02:2" },
                documents.Select(d => $"{(System.DateTime)d["CreationTime"]:yyyy-MM}:{d["count"]}").OrderBy(s => s));
        }

        [Fact]
        public async Task Filters_nest_groups_filter_aggregates_and_refuse_unknown_operators()
        {
            var (_, documents) = await _database.Query("resources", @"{
                ""key"": ""customers"",
                ""columns"": [""name""],
                ""filter"": [[""name"", ""contains"", ""ee""], ""or"", [[""amount"", "">="", 30], ""and"", [""city"", ""startswith"", ""Iz""]]]
            }", 1);

            // The nested filter is an array: "name contains ee" or the inner group (amount >= 30
            // and city starts with "Iz"). Bee Inc matches by name; Ann Ltd and Cey AS match by the
            // inner group.
            Assert.Equal(new[] { "Ann Ltd", "Bee Inc", "Cey AS" }, documents.Select(d => (string)d["name"]).OrderBy(s => s));

            (_, documents) = await _database.Query("resources", @"{
                ""key"": ""customers"",
                ""columns"": [""count""],
                ""group"": [{ ""selector"": ""city"" }],
                ""filter"": [[""count"", "">"", 1], ""and"", [""amount"", ""<"", 60]]
            }", 1);

            // Mixing the aggregate count with the row field amount is accepted. Izmir is the only
            // city left with more than one customer under 60.
            Assert.Equal("Izmir", (string)documents.Single()["city"]);

            (_, documents) = await _database.Query("resources", @"{
                ""key"": ""customers"",
                ""columns"": [""count""],
                ""group"": [{ ""selector"": ""city"" }],
                ""filter"": [[""city"", ""="", ""Izmir""], ""and"", [[""amount"", ""<"", 60], ""and"", [""count"", "">"", 1]]]
            }", 1);

            // The same conditions still work when the count condition sits inside a nested group.
            Assert.Equal("Izmir", (string)documents.Single()["city"]);

            (_, documents) = await _database.Query("resources", @"{ ""key"": ""customers"", ""columns"": [""name""], ""filter"": [""amount"", ""="", null] }");

            // A null value matches customers with no amount. Run without a tenant, that is only
            // Host Co.
            Assert.Equal("Host Co", (string)documents.Single()["name"]);

            var exception = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("resources", @"{ ""key"": ""customers"", ""filter"": [""amount"", ""~"", 30] }", 1));
            // An unknown operator is refused by name rather than ignored.
            Assert.Equal("~ operator is not supported in filter", exception.Message);
        }

        [Fact]
        public async Task Date_rules_compare_times_and_refuse_a_bad_date()
        {
            var (_, documents) = await _database.Query("resources", @"{
                ""key"": ""customers"",
                ""columns"": [""name""],
                ""query"": { ""glue"": ""and"", ""rules"": [{ ""field"": ""CreationTime"", ""type"": ""date"", ""condition"": { ""type"": ""between"", ""filter"": { ""start"": ""2026-01-01"", ""end"": ""2026-02-15"" } } }] }
            }", 1);

            // Only customers created within the start and end of the between rule match; Cey AS
            // was created after its end.
            Assert.Equal(new[] { "Ann Ltd", "Bee Inc" }, documents.Select(d => (string)d["name"]).OrderBy(s => s));

            var exception = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("resources", @"{
                ""key"": ""customers"",
                ""query"": { ""glue"": ""and"", ""rules"": [{ ""field"": ""CreationTime"", ""type"": ""date"", ""condition"": { ""type"": ""greater"", ""filter"": ""soon"" } }] }
            }", 1));
            // A date value that can't be parsed is refused with a message naming the field.
            Assert.Equal("Incorrect date time value in CreationTime", exception.Message);
        }
    
        [Fact]
        public async Task Query_rules_match_texts_numbers_dates_and_years_and_refuse_unknown_names()
        {
            // Wraps a rules array in a tenant-1 customers query glued with "and", and returns the
            // matching names sorted.
            async Task<string[]> Names(string rules)
            {
                var (_, documents) = await _database.Query("resources",
                    @"{ ""key"": ""customers"", ""columns"": [""name""], ""query"": { ""glue"": ""and"", ""rules"": " + rules + " } }", 1);
                return documents.Select(d => (string)d["name"]).OrderBy(s => s).ToArray();
            }

            // notBeginsWith "Ann" excludes Ann Ltd.
            Assert.Equal(new[] { "Bee Inc", "Cey AS" }, await Names(@"[{ ""field"": ""name"", ""type"": ""text"", ""condition"": { ""type"": ""notBeginsWith"", ""filter"": ""Ann"" } }]"));
            // A number filter given as the string "25.5" is compared as a number.
            Assert.Equal(new[] { "Ann Ltd", "Cey AS" }, await Names(@"[{ ""field"": ""amount"", ""type"": ""number"", ""condition"": { ""type"": ""greater"", ""filter"": ""25.5"" } }]"));
            // An empty includes list matches nothing, not everything.
            Assert.Empty(await Names(@"[{ ""field"": ""amount"", ""type"": ""number"", ""includes"": [] }]"));
            // A date in includes matches Bee Inc's since value.
            Assert.Equal(new[] { "Bee Inc" }, await Names(@"[{ ""field"": ""since"", ""type"": ""date"", ""includes"": [""2025-05-01""] }]"));
            // Both rules must hold under "and": only Bee Inc falls inside both date ranges.
            Assert.Equal(new[] { "Bee Inc" }, await Names(@"[
                { ""field"": ""CreationTime"", ""type"": ""date"", ""condition"": { ""type"": ""between"", ""filter"": { ""start"": ""2026-01-01"", ""end"": ""2026-02-15"" } } },
                { ""field"": ""CreationTime"", ""type"": ""date"", ""condition"": { ""type"": ""between"", ""filter"": { ""start"": ""2026-02-01"", ""end"": ""2026-03-01"" } } }]"));
            // A year rule compares only the year part of CreationTime, so all three customers
            // match.
            Assert.Equal(new[] { "Ann Ltd", "Bee Inc", "Cey AS" }, await Names(@"[{ ""field"": ""CreationTime"", ""type"": ""year"", ""condition"": { ""type"": ""equal"", ""filter"": ""2026"" } }]"));
            // Bee Inc's since year equals the range's end, so both end years count.
            Assert.Equal(new[] { "Bee Inc" }, await Names(@"[{ ""field"": ""since"", ""type"": ""year"", ""condition"": { ""type"": ""between"", ""filter"": { ""start"": ""2024"", ""end"": ""2025"" } } }]"));

            // A field prefix that names no table in the query is refused.
            var table = await Assert.ThrowsAsync<UserFriendlyException>(() => Names(@"[{ ""field"": ""x.since"", ""type"": ""date"", ""includes"": [""2025-05-01""] }]"));
            Assert.Equal("x table name not found in filter", table.Message);

            // An unknown condition type is refused, with a message separate from the one for
            // filter operators.
            var condition = await Assert.ThrowsAsync<UserFriendlyException>(() => Names(@"[{ ""field"": ""amount"", ""type"": ""number"", ""condition"": { ""type"": ""~"", ""filter"": ""5"" } }]"));
            Assert.Equal("~ condition is not supported in query filter", condition.Message);
        }

        [Fact]
        public async Task TenantResources_join_the_requested_tenants_documents_and_mapped_tables()
        {
            var (_, documents) = await _database.Query("tenantResources", @"{
                ""key"": ""customers c"",
                ""tenantId"": 1,
                ""columns"": [""c.name"", ""o.total""],
                ""joins"": [{ ""sid"": ""customers c"", ""tid"": ""orders o"", ""sf"": ""Id"", ""tf"": ""customerId"" }]
            }");

            // Joined within the requested tenant, each order row pairs with its customer. Cey AS
            // has no orders, so it drops out of this default join, unlike in the LEFT JOIN test.
            Assert.Equal(new[] { "Ann Ltd:100", "Ann Ltd:7", "Bee Inc:40" }, documents.Select(d => $"{d["name"]}:{d["total"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("tenantResources", @"{
                ""key"": ""customers c"",
                ""tenantId"": 1,
                ""columns"": [""c.name"", ""u.userName""],
                ""joins"": [{ ""sid"": ""customers c"", ""tid"": ""users u"", ""sf"": ""CreatorUserId"", ""tf"": ""Id"" }]
            }");

            // The "users" table joins from a tenantResources key in the same way as from
            // resources.
            Assert.Equal(new[] { "Ann Ltd:ann", "Bee Inc:cem", "Cey AS:ann" }, documents.Select(d => $"{d["name"]}:{d["userName"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("tenantResources", @"{ ""key"": ""users u"", ""tenantId"": 1 }");

            // With "users" as the key, each row also carries the "tenant" object of tenant 1.
            Assert.Equal(new[] { "ann:acme", "cem:acme" }, documents.Select(d => $"{d["u"]["userName"]}:{d["tenant"]["tenancyName"]}").OrderBy(s => s));
        }
    }
}
