/*
 * Switches sleep mode on or off through RegistryConfiguration, counting each request as a sleep or
 * wake action and logging the result.
 */
using Serilog;
using MivoRia;

namespace QuameDor
{
namespace Actions
{
    public class SleepWakeActions
    {
        static private readonly string _moduleName = "SleepWakeActions";

        public static bool EnableSleepMode(bool bEnable)
        {
            // The counter is incremented before the registry call, so failed attempts are counted
            // too.
            if (bEnable)
                PerformanceCounters.Increment(PerformanceCounters.CounterType.ActionSleep);
            else
                PerformanceCounters.Increment(PerformanceCounters.CounterType.ActionWake);

            bool success = RegistryConfiguration.Instance.EnableSleepMode(bEnable);
            Log.Logger.Information($"{_moduleName}: Attempted to set sleep mode to {bEnable}. Result {success}");

            return success;
        }
    }   //  SleepWakeActions
}   //  Actions namespace
}   //  QuameDor namespace
