// Stand-in for the Windows service host (Microsoft.Extensions.Hosting.WindowsServices): the
// service runs in the foreground like a console program; OnStart runs before the hosted services
// start, and Ctrl+C, SIGTERM or SIGQUIT stop the host.
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.Hosting.WindowsServices
{
    public class WindowsServiceLifetime : IHostLifetime, IDisposable
    {
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly ILogger _logger;
        private readonly List<PosixSignalRegistration> _signals = new();

        public WindowsServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
            ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor)
        {
            _applicationLifetime = applicationLifetime;
            _logger = loggerFactory.CreateLogger("Microsoft.Hosting.Lifetime");
            ServiceName = environment.ApplicationName;
        }

        public string ServiceName { get; set; }

        /// <summary>
        /// Identifies this running service; here, the process id.
        /// </summary>
        public IntPtr ServiceHandle => Environment.ProcessId;

        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            foreach (var signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGQUIT })
            {
                _signals.Add(PosixSignalRegistration.Create(signal, context =>
                {
                    context.Cancel = true;
                    _logger.LogInformation("{Signal} received, stopping {Service}", context.Signal, ServiceName);
                    _applicationLifetime.StopApplication();
                }));
            }
            // OnStart runs inline with the command-line arguments. The Windows host calls it when
            // the service control manager starts the service, with that start request's arguments.
            OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        protected virtual void OnStart(string[] args)
        {
        }

        public void Dispose()
        {
            foreach (var signal in _signals)
            {
                signal.Dispose();
            }
            _signals.Clear();
        }
    }
}

namespace Microsoft.Extensions.Hosting
{
    public static class WindowsServiceLifetimeHostBuilderExtensions
    {
        /// <summary>
        /// The lifetime is registered unconditionally here, while the library does so only when the
        /// process runs as a Windows service.
        /// </summary>
        public static IHostBuilder UseWindowsService(this IHostBuilder hostBuilder) =>
            hostBuilder.ConfigureServices(services => services.AddSingleton<IHostLifetime, WindowsServiceLifetime>());
    }
}
