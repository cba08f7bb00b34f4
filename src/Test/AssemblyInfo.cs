using System.Runtime.CompilerServices;

// The service's parts are singletons (FileSelection, ForwarderEventsQueue, RegistryConfiguration),
// so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Test
{
    static class TestRegistry
    {
        // Before any test runs, the registry stand-in is pointed at a new temp folder for this run.
        [ModuleInitializer]
        internal static void Init() =>
            Environment.SetEnvironmentVariable("QUAMEDOR_REGISTRY_ROOT", Directory.CreateTempSubdirectory("quamedor").FullName);
    }
}
