// Stand-in for System.Security.Principal.WindowsIdentity, which throws off Windows: the current
// user of this process, named DOMAIN\user as Windows names accounts.
namespace System.Security.Principal
{
    public class WindowsIdentity
    {
        public string Name { get; }

        private WindowsIdentity(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Accounts here have no security identifier (SecurityIdentifier itself throws here).
        /// </summary>
        public SecurityIdentifier User => throw new PlatformNotSupportedException("No security identifier for " + Name);

        public static WindowsIdentity GetCurrent() =>
            new WindowsIdentity(Environment.UserDomainName + "\\" + Environment.UserName);
    }
}
