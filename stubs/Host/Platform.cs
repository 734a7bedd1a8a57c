// Stand-in for the host program: the platform checks.
using System.Runtime.InteropServices;

namespace Common
{
    public static class Platform
    {
        public static bool IsClientWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsClientOSX => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        public static bool IsClientPosix => !IsClientWindows;
    }
}
