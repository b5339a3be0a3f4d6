using System.Security.Principal;

namespace PelsaNix
{
    public static class UACElevation
    {
        /// <summary>
        /// Whether this process runs with administrator rights.
        /// </summary>
        public static bool IsRunAsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
