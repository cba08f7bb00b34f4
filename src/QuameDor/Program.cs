/*
 * Entry point for a Windows service. A single argument can pick a one-shot command, either
 * applying a maintenance token or installing or uninstalling performance counters, which runs and
 * exits before logging is set up. Otherwise, Main creates the log folder, configures Serilog with
 * a runtime level switch and a size-rolled file, loads the persisted registry configuration,
 * routes MivoRia logging into Serilog and runs the generic host. CreateHostBuilder registers the
 * hosted ServiceWorker, a custom service lifetime, several singletons and a named HTTP client
 * whose pipeline traces through LoggingHandler.
 */
namespace QuameDor
{
    using Configuration = QuameDor.Configuration;
    using Serilog;
    using System.Runtime.Versioning;
    using Serilog.Events;
    using Microsoft.Extensions.Hosting;
    using MivoRia;
    using System.Threading;
    using QuameDor.http;

    [SupportedOSPlatform("windows")]
    public class Program
    {
        /// <summary>
        /// This runs before Serilog is configured, so results go to the console. The install folder
        /// is checked before the token, and if either is empty the method stops with a message and
        /// sends nothing.
        /// </summary>
        public static void DoTamperProtectDisable(string token)
        {
            var config = RegistryConfiguration.Instance;

            var installPath = config.GetInstallFolder();
            if (string.IsNullOrEmpty(installPath))
            {
                Console.WriteLine("Invalid parameters: install path not found");
                return;
            }

            if (string.IsNullOrEmpty(token))
            {
                Console.WriteLine("Invalid parameters: token not specified");
                return;
            }

            // Sending a special FSCTL to the driver unprotects the application.  We do not send this FSCTL on uninstall because
            // sending this FSCTL will prevent tamper protection when the application is restarted which would not be ideal.
            bool success = TamperLib.TamperProtect.SendTamperProtectionDisableFsctl(installPath, token);
            if (success)
            {
                Console.WriteLine("Successfully applied maintenance token");
            }
            else
            {
                Console.WriteLine("Failed to apply maintenance token");
            }
        }

        static public void Main(string[] args)
        {
            // Perform a maintenance token unprotect
            if ((1 == args.Length) && args[0].StartsWith("-mainttoken="))
            {
                // The prefix -mainttoken= is 12 characters long, so the slice is the token;
                // -mainttoken= on its own yields an empty token, which DoTamperProtectDisable
                // rejects.
                DoTamperProtectDisable(args[0][12..]);
                return;
            }

            // Matching is exact and case-sensitive, and any extra argument skips these commands
            // and starts the service instead.
            if (args.Length == 1 && args[0].Equals("install"))
            {
                PerformanceCounterInstaller.Install();
                return;
            }

            if (args.Length == 1 && args[0].Equals("uninstall"))
            {
                PerformanceCounterInstaller.Uninstall();
                return;
            }

            // Ensure log folder exists
            var logPath = SwellCommon.GetLogPath();
            // CreateDirectory creates any missing folders along the path and does nothing when the
            // folder already exists.
            Directory.CreateDirectory(logPath);
                      
            // The same level switch drives both the logger minimum and the file sink, so changing
            // it at runtime changes what is written. The file rolls over at 30,000,000 bytes, and
            // only two files are kept.
            var config = RegistryConfiguration.Instance;

            // setup logging via serilog
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(config.logLevelSwitch)
                .Enrich.WithThreadId()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    path: Path.Combine(logPath, "quamedor.log"),
                    restrictedToMinimumLevel: config.GetLogLevel(),
                   outputTemplate: SwellCommon.GetLogFormatString(),
                    fileSizeLimitBytes: 30 * 1000 * 1000,
                    levelSwitch: config.logLevelSwitch,
                    rollOnFileSizeLimit: true,
                    shared: false,
                    retainedFileCountLimit: 2,
                    hooks: SwellFileLifecycleHook.GetInstance()
                )
                .CreateLogger();

            // logging is initialized, so load the configuration
            config.LoadPersistedConfig();

            // Routes MivoRia log calls into the same Serilog logger.
            MivoRia.SwellLogger.Logger = new SerilogAdapter();

            int minWorkerThreads, minCompletionPortThreads;
            int maxWorkerThreads, maxCompletionPortThreads;
            ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);
            // Records the thread-pool limits in effect at start-up.
            Serilog.Log.Logger.Information($"ThreadPool min: {minWorkerThreads},{minCompletionPortThreads}, max: {maxWorkerThreads},{maxCompletionPortThreads}");

            // Run blocks until the host shuts down, for example when the Windows service is
            // stopped.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    // log all http requests and responses
                    services.AddTransient<LoggingHandler>();
                    // LoggingHandler is registered as transient because the HTTP client factory
                    // needs a fresh handler for each pipeline it builds. The Serilog logger it
                    // takes is the static one configured in Main.
                    services.AddSingleton<Serilog.ILogger>(Log.Logger);


                    // use class SwellWindowsServiceLifetime which derives from WindowsServiceLifetime (and overrides the
                    // the OnStart method to work around bug in the Microsoft code that causes an AccessVioliation
                    services.AddSingleton<IHostLifetime, SwellWindowsServiceLifetime>();
                    services.AddHostedService<ServiceWorker>();

                    services.AddSingleton<QuameDor.EventSources.PolicyEventSource>();
                    services.AddSingleton<EventBus, EventBus>();
                    services.AddSingleton<QuameDor.EventLog.EventLogWriter, QuameDor.EventLog.EventLogWriter>();
                    services.AddSingleton<QuameDor.EventLog.EventLogIPC, QuameDor.EventLog.EventLogIPC>();
                    services.AddSingleton<QuameDor.EventSources.ActionsEventSource>();

                    // BaseAddress stays null when GetAssetAPI returns no string, and callers then
                    // need absolute URIs. LoggingHandler is added before the policy handler, so it
                    // is the outer handler and logs each call once, with the response the policy
                    // produced.
                    services.AddHttpClient(http.HttpConstants.ASSET_NAMED_CLIENT, client =>
                    {
                        client.BaseAddress = SwellCommon.GetAssetAPI() is string api ? new Uri(api) : null;
                        client.DefaultRequestHeaders.UserAgent.ParseAdd(SwellCommon.UserAgent);
                        client.Timeout = TimeSpan.FromSeconds(HttpClientPolicy.timeoutSeconds);
                    })
                    .AddHttpMessageHandler<LoggingHandler>()
                    .AddPolicyHandler(QuameDor.http.HttpClientPolicy.GetPolicy());
                });

        public class SerilogAdapter : MivoRia.ISwellLogger
        {
            public void Log(MivoRia.SwellLogLevel level, string message)
            {
                // Levels are mapped one by one; any value not listed, including Fatal, is written
                // as Fatal.
                switch (level)
                {
                    case MivoRia.SwellLogLevel.Verbose: Serilog.Log.Logger.Verbose(message); break;
                    case MivoRia.SwellLogLevel.Debug: Serilog.Log.Logger.Debug(message); break;
                    case MivoRia.SwellLogLevel.Information: Serilog.Log.Logger.Information(message); break;
                    case MivoRia.SwellLogLevel.Warning: Serilog.Log.Logger.Warning(message); break;
                    case MivoRia.SwellLogLevel.Error: Serilog.Log.Logger.Error(message); break;
                    default: Serilog.Log.Logger.Fatal(message); break;
                }
            }
        }
    }

}
