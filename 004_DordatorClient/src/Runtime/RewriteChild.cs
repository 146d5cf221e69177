using System.Diagnostics;

namespace Dordator.Client.Runtime;

/// <summary>
/// A helper process started without a window, its standard output read by the caller and its
/// input closed; terminating it ends its whole process tree.
/// </summary>
internal sealed class RewriteChild : IDisposable
{
    private RewriteChild(Process process) => Process = process;

    internal Process Process { get; }

    internal StreamReader Output => Process.StandardOutput;

    internal static RewriteChild Start(string executable, string workingDirectory, IReadOnlyList<string> arguments)
    {
        var info = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        var process = Process.Start(info) ?? throw new InvalidOperationException("The helper process did not start.");
        // The helper reads nothing, so its input is closed at once.
        process.StandardInput.Close();
        return new RewriteChild(process);
    }

    /// <summary>Waits for the exit; an infinite timeout waits until the token fires.</summary>
    internal async Task WaitForExitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout != Timeout.InfiniteTimeSpan) limit.CancelAfter(timeout);
        await Process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
    }

    internal void Terminate()
    {
        try
        {
            if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        Terminate();
        Process.Dispose();
    }
}
