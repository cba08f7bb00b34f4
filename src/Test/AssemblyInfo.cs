// The service's parts are singletons (FileSelection, ForwarderEventsQueue, RegistryConfiguration),
// so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
