using System.IO;
using System.Runtime.InteropServices;

namespace Dordator.Client.Runtime;

internal static class ManualWindowsAppRuntime
{
    private static readonly object Gate = new();
    private static nint module;
    private static bool initialized;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnsureIsLoaded();

    /// <summary>
    /// The lock allows one load per process; initialized is set only after EnsureIsLoaded succeeds,
    /// so a failed call can retry without loading the module again.
    /// </summary>
    internal static void Initialize()
    {
        lock (Gate)
        {
            if (initialized) return;
            var directory = Path.GetFullPath(AppContext.BaseDirectory);
            var path = Path.Combine(directory, "Microsoft.WindowsAppRuntime.dll");
            // A missing library throws before any environment variable is changed.
            if (!File.Exists(path)) throw new DllNotFoundException("The verified WindowsApp shim is unavailable.");
            Environment.SetEnvironmentVariable("XXWA_WINDOWSAPP_DIR", directory);
            Environment.SetEnvironmentVariable("XXWA_WINDOWSAPP_HOST_PID", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (module == 0)
                module = NativeLibrary.Load(path, typeof(ManualWindowsAppRuntime).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
            var ensure = NativeLibrary.GetExport(module, "Microsoft_WindowsAppRuntime_EnsureIsLoaded");
            Marshal.ThrowExceptionForHR(Marshal.GetDelegateForFunctionPointer<EnsureIsLoaded>(ensure)());
            initialized = true;
        }
    }
}
