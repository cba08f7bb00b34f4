/*
 * Declares a logging contract whose severity levels rise from Verbose at 0 to Fatal at 5.
 */
namespace MivoRia;

public interface ISwellLogger
{
    void Log(SwellLogLevel level, string message);

}

public enum SwellLogLevel {
    Verbose = 0,
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4,
    Fatal = 5
};
