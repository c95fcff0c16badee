/*
 * Tests the "apps" query kind. Each document pairs an app record, here a leave, with its process
 * object. Process state and participant filters narrow the list only when both hold.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("database")]
    public class AppQueryTests
    {
        private readonly DatabaseFixture _database;

        public AppQueryTests(DatabaseFixture database)
        {
            _database = database;
        }

        [Fact]
        public async Task Apps_lists_the_tenants_app_instances_of_a_code_with_their_process()
        {
            var (total, documents) = await _database.Query("apps", @"{ ""key"": ""leave"" }", 1);

            Assert.Equal(2, total);
            // Reason and process state are joined into one sorted string, so the check doesn't
            // depend on row order.
            Assert.Equal(new[] { "holiday:0", "sick:1" },
                documents.Select(d => $"{d["leave"]["reason"]}:{d["process"]["processState"]}").OrderBy(s => s));

            (total, documents) = await _database.Query("apps", @"{ ""key"": ""leave"", ""processState"": 1, ""participantUserId"": 4 }", 1);

            // Only the sick leave has process state 1 with user 4 as a participant.
            Assert.Equal(1, total);
            Assert.Equal("sick", (string)documents.Single()["leave"]["reason"]);
        }

        [Fact]
        public async Task Apps_include_the_user_task_activities_of_each_aliased_app()
        {
            // With the alias "leave l", the app record appears under "l". includeActivities adds a
            // processActivity array to each app, holding exactly one activity per app here.
            var (_, documents) = await _database.Query("apps", @"{ ""key"": ""leave l"", ""includeActivities"": true }", 1);

            Assert.Equal(new[] { "holiday:2", "sick:3" },
                documents.Select(d => $"{d["l"]["reason"]}:{d["processActivity"].Single()["id"]}").OrderBy(s => s));
        }
    }
}
