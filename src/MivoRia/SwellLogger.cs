/*
 * Static gateway that sends log calls to a replaceable ISwellLogger, silently dropping them while
 * none is set.
 */
namespace MivoRia
{
    public class SwellLogger
    {
        public static ISwellLogger Logger { get; set; } = null!;

        public static void Log(SwellLogLevel level, string message)
        {
            Logger?.Log(level, message);
        }
    }
}
