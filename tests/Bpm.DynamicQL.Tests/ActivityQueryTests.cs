/*
 * Tests the "activities" query kind. Each call sends a JSON request and a tenant number to
 * DatabaseFixture.Query and checks the total and the JSON documents it returns. Sharing the
 * "database" collection gives this class the same fixture as the other query test classes, and
 * xUnit never runs classes of one collection in parallel.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.UI;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("database")]
    public class ActivityQueryTests
    {
        private readonly DatabaseFixture _database;

        public ActivityQueryTests(DatabaseFixture database)
        {
            _database = database;
        }

        [Fact]
        public async Task Activities_lists_one_row_per_activity_of_the_tenants_apps()
        {
            var (total, documents) = await _database.Query("activities", @"{ ""key"": ""leave"" }", 1);

            Assert.Equal(3, total);
            // Each key joins app id, activity id and activity code, so one comparison shows which
            // app owns each activity. The sort removes any dependence on the order of the returned
            // rows.
            Assert.Equal(new[] { "1:1:start", "1:2:approve", "2:3:approve" },
                documents.Select(d => $"{d["processApp"]["id"]}:{d["processActivity"]["id"]}:{d["processActivity"]["activityCode"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("activities", @"{ ""key"": ""leave"", ""activityState"": 0 }", 1);

            // activityState 0 narrows the three leave activities to the single one with id 2.
            Assert.Equal(2, (int)documents.Single()["processActivity"]["id"]);

            (_, documents) = await _database.Query("activities", @"{ ""assignedToUserId"": 4 }", 1);

            // With no key, the assignee filter spans apps; user 4 matches activities 2 and 3 of
            // the two leave apps.
            Assert.Equal(new[] { 2, 3 }, documents.Select(d => (int)d["processActivity"]["id"]).OrderBy(id => id));

            (_, documents) = await _database.Query("activities", "{}", 2);

            // Tenant 2 sees only its own activity, id 5, even with an empty request.
            Assert.Equal(5, (int)documents.Single()["processActivity"]["id"]);
        }

        [Fact]
        public async Task Activities_refuse_an_unknown_join_key()
        {
            // A join target must resolve to a known resource too; "suppliers" fails with the same
            // message as an unknown key.
            var exception = await Assert.ThrowsAsync<UserFriendlyException>(() => _database.Query("activities",
                @"{ ""key"": ""leave l"", ""joins"": [{ ""sid"": ""leave l"", ""tid"": ""suppliers s"" }] }", 1));

            Assert.Equal("Resource not found: suppliers", exception.Message);
        }
    }
}
