/*
 * Reports which operating system the process runs on by asking the runtime whether the platform is
 * Windows, macOS or Linux.
 */
using System.Runtime.InteropServices;

namespace O365SyncService.Tools
{

    public static class OperatingSystem
     {
     
        public static bool IsWindows() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static bool IsMacOS() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        public static bool IsLinux() =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

     }
}
