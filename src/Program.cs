/*
 * Builds the generic host, run as a Windows service when started by the service manager, which
 * loads appsettings.json, registers that configuration as a singleton and starts Worker as a
 * hosted service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace _norririo.checkout
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args).UseWindowsService().ConfigureServices(delegate (HostBuilderContext hostContext, IServiceCollection services)
            {
                string baseDirectory = AppContext.BaseDirectory;
                // Under a snap, SNAP_COMMON replaces the application directory as the place
                // appsettings.json is read from.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SNAP_COMMON")))
                {
                    baseDirectory = Environment.GetEnvironmentVariable("SNAP_COMMON");
                }
                // A missing file gives an empty configuration rather than an error, and edits are
                // reloaded while running.
                IConfiguration configuration = new ConfigurationBuilder().SetBasePath(baseDirectory).AddJsonFile("appsettings.json", optional: true, reloadOnChange: true).Build();
                services.AddSingleton(configuration);
                services.AddHostedService<Worker>();
            });
        }
    }
}
