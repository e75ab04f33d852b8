using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Declares a P/Invoke entry point into Microsoft.WindowsAppRuntime.dll that takes no arguments
    /// and returns an int.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal extern static int WindowsAppRuntime_EnsureIsLoaded();
    }
}
