/*
 * Declares a contract for named configuration values, where each getter reports success as a bool
 * and returns the value through an out parameter.
 */
using Microsoft.Win32;

namespace QuameDor
{
    public interface IConfiguration {
        bool GetStringValue(string valueName, out String value);
        bool GetIntValue(string valueName, out Int32 value);
        bool GetLongValue(string valueName, out Int64 value);
        bool SetValue(string key, Object value);
        bool DeleteValue(string key);
    }
}
