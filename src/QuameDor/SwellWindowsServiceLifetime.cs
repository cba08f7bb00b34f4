using System;
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace QuameDor
{
    /// <summary>
    /// The service's host lifetime: keeps the service handle (handed to the driver connection) and
    /// the bus the pipeline runs.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SwellWindowsServiceLifetime : WindowsServiceLifetime
    {
        private static readonly string _moduleName = "SwellWindowsServiceLifetime";

        public SwellWindowsServiceLifetime(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
            ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor)
            : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
        {
        }

        /// <summary>
        /// The service handle, known once the service has started.
        /// </summary>
        public IntPtr QuameDorHandle { get; private set; }

        /// <summary>
        /// Set by ServiceWorker when the pipeline starts.
        /// </summary>
        public EventBus Bus { get; set; }

        protected override void OnStart(string[] args)
        {
            QuameDorHandle = ServiceHandle;
            Log.Logger.Information($"{_moduleName}: OnStart, service handle = 0x{QuameDorHandle:x}");
            base.OnStart(args);
        }
    }
}
