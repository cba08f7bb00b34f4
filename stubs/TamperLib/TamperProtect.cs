// Stand-in for the vendor's TamperLib, which sends the driver the file-system control that lifts
// tamper protection when given a valid maintenance token. Only the real driver can check a token,
// so this stand-in refuses every token.
namespace TamperLib
{
    public static class TamperProtect
    {
        public static bool SendTamperProtectionDisableFsctl(string installPath, string token)
        {
            return false;
        }
    }
}
