/*
 * An IOException that records which diagnostic stage failed and an optional native code, with its
 * message built from both. After links an earlier classified failure from a different stage as the
 * inner exception, and WindowsCode extracts a native code from an arbitrary exception.
 */
using Dordator.Shared;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.Runtime;

internal class ConfigurationCheckException(
    DiagnosticFailureCode stage,
    int? nativeCode,
    Exception? cause = null) : IOException(Describe(stage, nativeCode), cause)
{
    internal DiagnosticFailureCode Stage => stage;
    internal int? NativeCode => nativeCode;

    /// <summary>
    /// A prior failure from the same stage, or one that is not classified, returns this unchanged,
    /// so repeated stages do not nest.
    /// </summary>
    internal ConfigurationCheckException After(Exception prior) =>
        prior is ConfigurationCheckException classified && classified.Stage != stage
            ? new ConfigurationCheckException(stage, nativeCode, classified)
            : this;

    internal static int? WindowsCode(Exception error) => error switch {
        System.ComponentModel.Win32Exception win32 => win32.NativeErrorCode,
        _ when error.HResult >>> 16 == 0x8007 => error.HResult & 0xFFFF,
        _ => null
    };

    internal static string Describe(DiagnosticFailureCode stage, int? code) {
        var summary = Summary(stage, code);
        // The code is appended through format T1056 only when one is present.
        return code is null ? summary : F(Tokens.T1056, summary, code.Value);
    }

    /// <summary>
    /// Specific stage and code pairs select dedicated messages; everything else falls through to
    /// the general T1060 text.
    /// </summary>
    internal static string Summary(DiagnosticFailureCode stage, int? code) => stage switch {
        DiagnosticFailureCode.CertificateMissing when code == 0x11D7 => T(Tokens.T1057),
        DiagnosticFailureCode.CertificateMissing => T(Tokens.T1061),
        DiagnosticFailureCode.DriverNotInstalled when code is 32 or 33 => T(Tokens.T1058),
        DiagnosticFailureCode.ServiceNotInstalled => T(Tokens.T1059),
        _ => T(Tokens.T1060)
    };
}
