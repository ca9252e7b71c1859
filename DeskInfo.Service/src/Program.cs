using DeskInfo.Core.Config;
using DeskInfo.Core.Presets;
using DeskInfo.Core.Sampling;
using DeskInfo.Core.Sessions;
using DeskInfo.Service.Setup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DeskInfo.Service;

internal static class Program
{
    /// <summary>
    /// With arguments the setup command line runs; without, the service itself, under the SCM as
    /// a Windows service and elsewhere as a console program.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            return CommandLine.Run(args);
        }

        var paths = AppPaths.CreateDefault();
        paths.EnsureCreated(true);

        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceNames.ServiceName);
        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton<PresetStore>();
        builder.Services.AddSingleton<SystemSampler>();
        builder.Services.AddSingleton<AgentLauncher>();
        builder.Services.AddSingleton(provider => new PipeServer(
            PipeServer.DefaultPipeName, provider.GetRequiredService<PresetStore>(), provider.GetRequiredService<ILogger<PipeServer>>()));
        builder.Services.AddHostedService<ServiceWorker>();
        builder.Build().Run();
        return 0;
    }
}
