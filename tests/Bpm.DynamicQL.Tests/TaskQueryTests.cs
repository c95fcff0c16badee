/*
 * Tests the "tasks" query kind. Each row holds a processTask object with its id, state, app name,
 * and its creator's name and tenancy. The key, taskState and assignedUserId filters narrow the
 * list, and joins can start from processTask to pull in a resource matched on a task field.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("database")]
    public class TaskQueryTests
    {
        private readonly DatabaseFixture _database;

        public TaskQueryTests(DatabaseFixture database)
        {
            _database = database;
        }

        [Fact]
        public async Task Tasks_lists_the_tenants_tasks_with_their_creator_and_joined_resources()
        {
            var (total, documents) = await _database.Query("tasks", @"{ ""key"": ""leave"" }", 1);

            Assert.Equal(2, total);
            // Id, state, creator name and tenancy are joined into one sorted string per task, so
            // the check doesn't depend on row order.
            Assert.Equal(new[] { "1:0:Ann Ak:acme", "2:1:Cem Can:acme" },
                documents.Select(d => d["processTask"]).Select(t => $"{t["id"]}:{t["taskState"]}:{t["creatorUserName"]}:{t["creatorTenancyName"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("tasks", @"{ ""key"": ""leave"", ""taskState"": 0 }", 1);

            // taskState 0 keeps only task 1.
            Assert.Equal(1, (int)documents.Single()["processTask"]["id"]);

            (_, documents) = await _database.Query("tasks", @"{ ""assignedUserId"": 2 }", 1);

            // Without a key, assignedUserId searches across apps, and user 2's one task belongs to
            // the Expense app.
            Assert.Equal("Expense", (string)documents.Single()["processTask"]["appName"]);

            (_, documents) = await _database.Query("tasks", @"{
                ""key"": ""leave"",
                ""joins"": [{ ""sid"": ""processTask"", ""tid"": ""customers c"", ""sf"": ""customerId"", ""tf"": ""Id"" }]
            }", 1);

            // The task's customerId is matched to the customer's Id, attaching each task's
            // customer under "c".
            Assert.Equal(new[] { "1:Ann Ltd", "2:Bee Inc" }, documents.Select(d => $"{d["processTask"]["id"]}:{d["c"]["name"]}").OrderBy(s => s));

            (_, documents) = await _database.Query("tasks", @"{
                ""key"": ""leave"",
                ""joins"": [{ ""sid"": ""processTask"", ""tid"": ""customers c"", ""sf"": ""Id"", ""tf"": ""Id"" }]
            }", 1);

            // Matching task Id to customer Id pairs rows only where the two numbers coincide: only
            // task 2 finds a customer, Ann Ltd.
            Assert.Equal("2:Ann Ltd", documents.Select(d => $"{d["processTask"]["id"]}:{d["c"]["name"]}").Single());
        }
    }
}
