// Stand-in for the vendor's TamperLib, which sends the driver the file-system control that lifts
// tamper protection when given a valid maintenance token. Only the real driver can check a token,
// so this stand-in refuses every token.
using Serilog;

namespace TamperLib
{
    public static class TamperProtect
    {
        private static readonly string _moduleName = "TamperProtect";

        public static bool SendTamperProtectionDisableFsctl(string installPath, string token)
        {
            Log.Logger.Information($"{_moduleName}: no driver can check the maintenance token for {installPath}; refused");
            return false;
        }
    }
}
