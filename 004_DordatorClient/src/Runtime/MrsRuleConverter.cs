using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

/// <summary>
/// Stand-in for the converter of binary MRS rule sets: reading them needs the proxy core's own
/// rule-set decoder, which this build does not carry. Input is checked as the real converter
/// checks it; a conversion is then refused with a message, so a profile with an MRS provider fails
/// to prepare instead of running without its rules.
/// </summary>
internal sealed class MrsRuleConverter(string directory) : IMrsRuleConverter
{
    private const int MaximumBytes = 16 * 1024 * 1024;

    /// <summary>The folder the converter would work in.</summary>
    internal string Directory { get; } = Path.GetFullPath(directory);

    public bool NeedsCleanup => false;

    /// <summary>MRS holds domain or IP-CIDR rule sets only, of at most 16 MiB.</summary>
    internal static void ValidateInput(int length, string behavior)
    {
        if (length is <= 0 or > MaximumBytes)
            throw new InvalidDataException("The MRS rule set is empty or larger than 16 MiB.");
        if (behavior is not ("domain" or "ipcidr"))
            throw new InvalidDataException("An MRS rule set must have the domain or ipcidr behavior.");
    }

    public Task<JsonArray> ConvertAsync(ReadOnlyMemory<byte> bytes, string behavior, CancellationToken ct)
    {
        ValidateInput(bytes.Length, behavior);
        ct.ThrowIfCancellationRequested();
        throw new InvalidDataException("MRS rule sets cannot be converted by this build.");
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
