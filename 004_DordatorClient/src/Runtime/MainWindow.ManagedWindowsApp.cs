using System.IO;
using System.Runtime.InteropServices;

namespace Dordator.Client.Runtime;

internal static class ManualWindowsAppRuntime
{
    private static readonly object Gate = new();
    private static nint module;
    private static bool initialized;
    /// <summary>Set once the machine's runtime has been started instead.</summary>
    private static bool bootstrapped;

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

    /// <summary>
    /// The one way App and the upkeep switches load the runtime before they use notifications:
    /// the runtime beside the program (<see cref="Initialize"/>) when it is there, else the Windows
    /// App Runtime installed on the machine (release 2.7, the package the program is built with).
    /// False when neither loads: the notifications stay off.
    /// </summary>
    internal static bool TryInitialize()
    {
        try
        {
            Initialize();
            return true;
        }
        catch (Exception) { }
        lock (Gate)
            return bootstrapped = bootstrapped
                || Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.TryInitialize(0x00020007, out _);
    }
}
