/*
 * Runs Worker as a hosted service inside a generic host registered as a Windows service.
 */
using System.IO.Pipes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace RalviTia.Service;

internal static class Program
{
    public static void Main(string[] args)
    {
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = "RalviTiaWinFsp")
            .ConfigureServices(services =>
            {
                // Hosted services get up to 80 seconds to stop when the service shuts down.
                services.Configure<HostOptions>(options =>
                    options.ShutdownTimeout = TimeSpan.FromSeconds(80));
                services.AddHostedService<Worker>();
            })
            .Build()
            .Run();
    }
}
