/*
 * Command-line entry that checks the arguments, starts the ABP module, runs the named query with
 * the JSON input and optional tenant, and prints the total count and then each row's Document. It
 * exits with 2 on bad usage, 1 on a UserFriendlyException and 0 on success.
 */
using System;
using System.Threading.Tasks;
using Abp;
using Abp.UI;

namespace Bpm.DynamicQL.Example
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2 || !QueryRunner.Queries.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: <" + string.Join("|", QueryRunner.Queries.Keys) + "> '<json input>' [tenantId]");
                return 2;
            }

            // A non-numeric tenant argument throws FormatException here, before the module starts.
            int? tenantId = args.Length > 2 ? int.Parse(args[2]) : null;

            using var bootstrapper = AbpBootstrapper.Create<ExampleModule>();
            bootstrapper.Initialize();

            try
            {
                var result = await QueryRunner.RunAsync(bootstrapper.IocManager, args[0], args[1], tenantId);
                Console.WriteLine("totalCount: " + result.TotalCount);
                foreach (var item in result.Items)
                {
                    Console.WriteLine(item.Document);
                }

                return 0;
            }
            catch (UserFriendlyException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
