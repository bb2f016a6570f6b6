/*
 * Starts the agent in one of two modes. As a hosted service, the host runs Worker until shutdown.
 * In console mode, Worker is resolved directly and the call blocks on its polling loop. Both paths
 * use the same host setup, which requires appsettings.json beside the executable.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;

namespace PrintAgentService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Console mode is used only when the session is interactive and no arguments are
            // given, so any argument forces service mode.
            var isService = !Environment.UserInteractive || args.Length > 0;

            if (!isService)
            {
                Console.WriteLine("=== PrintAgentService running in console mode ===");
                var host = CreateHostBuilder(args).Build();
                var worker = host.Services.GetRequiredService<Worker>();
                // With CancellationToken.None the loop never ends, so this call blocks until the
                // process is killed.
                worker.RunAsync().Wait();
            }
            else
            {
                CreateHostBuilder(args).Build().Run();
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((context, config) =>
                {
                    config.SetBasePath(AppContext.BaseDirectory)
                          .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                })
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton<Worker>();
                    services.AddHostedService<Worker>();
                });
    }
}
