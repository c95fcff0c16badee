using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Bpm.DynamicQL.Example;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    /// <summary>
    /// Recreates the test database from src/schema.sql and seed.sql, then starts the example host's
    /// modules on it. Fails, never skips, when PostgreSQL is not there.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public AbpBootstrapper Bootstrapper { get; }

        public DatabaseFixture()
        {
            var server = Environment.GetEnvironmentVariable("BPM_TEST_SERVER") ?? "Host=localhost;Username=postgres;Password=postgres";
            var database = server + ";Database=bpm_test";

            // The modules start before Npgsql is first used, so that the switch they set takes effect.
            Environment.SetEnvironmentVariable("BPM_DB", database);
            Bootstrapper = AbpBootstrapper.Create<ExampleModule>();
            Bootstrapper.Initialize();

            using (var connection = new NpgsqlConnection(server + ";Database=postgres"))
            {
                connection.Open();
                Execute(connection, "DROP DATABASE IF EXISTS bpm_test WITH (FORCE)");
                Execute(connection, "CREATE DATABASE bpm_test");
            }

            using (var connection = new NpgsqlConnection(database))
            {
                connection.Open();
                Execute(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
                Execute(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")));
            }
        }

        /// <summary>
        /// Runs a query through the example host and returns its total count and documents.
        /// </summary>
        public async Task<(int Total, List<JObject> Documents)> Query(string query, string json, int? tenantId = null)
        {
            var result = await QueryRunner.RunAsync(Bootstrapper.IocManager, query, json, tenantId);
            return (result.TotalCount, result.Items.Select(item => JObject.Parse(item.Document)).ToList());
        }

        public void Dispose()
        {
            Bootstrapper.Dispose();
        }

        private static void Execute(NpgsqlConnection connection, string sql)
        {
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
