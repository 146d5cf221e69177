/*
 * Moves a configuration string between processes, either inside a ServiceRequest envelope or as
 * separate raw bytes. ValidateRequest limits size, and Prepare calls it before moving any
 * configuration over 256 KiB out of the envelope into a descriptor holding its byte length and
 * SHA-256 hex digest. The sender writes those bytes with WriteAsync. The receiver passes the
 * descriptor to ReadAsync, which reads exactly that many bytes and checks the digest before
 * decoding.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dordator.Shared;

/// <summary>Identifies staged configuration bytes carried outside the envelope.</summary>
public sealed record ConfigurationDescriptor(int Size, string Sha256);

/// <summary>Validates and transfers validated configuration bytes.</summary>
public static class ConfigurationTransfer
{
    /// <summary>Maximum accepted UTF-8 configuration size.</summary>
    public const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>Largest configuration retained inside the control envelope.</summary>
    public const int InlineBytes = 256 * 1024;
    /// <summary>Readiness state for staged configation transfers.</summary>
    public const string ReadyState = "PreparingConfiguration";
    /// <summary>
    /// No byte-order mark, and invalid UTF-8 throws instead of being silently replaced, both when
    /// encoding and in ReadAsync.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>Rejects impossible envelopes before applying configuration.</summary>
    public static void ValidateRequest(ServiceRequest request)
    {
        // Only Prepare creates descriptors, so an incoming request must not carry one yet.
        if (request.ConfigurationBody is not null) throw new InvalidDataException("requests carry configuration or descriptor but not both");
        var length = request.Configuration is { } value ? Utf8.GetByteCount(value) : 0;
        if (length > MaximumBytes) throw new InvalidDataException("configuration exceeds limit");
        // An oversized configuration is measured as Prepare would send it: without the inline text
        // and with a descriptor of that length, so the action and size rules in ValidateDescriptor
        // apply.
        var candidate = length <= InlineBytes ? request
            : request with { Configuration = null, ConfigurationBody = new(length, new('0', 64)) };
        if (candidate.ConfigurationBody is not null) ValidateDescriptor(candidate);
        // Limit is 2 × 16 MiB + 4 KiB = 33,558,528 bytes; checked makes any overflow throw.
        if (JsonSerializer.SerializeToUtf8Bytes(candidate).Length > checked((2 * MaximumBytes) + (4 * 1024)))
            throw new InvalidDataException("request exceeds limit");
    }

    /// <summary>Extracts oversized configurations and stages their exact bytes.</summary>
    public static (ServiceRequest Request, byte[]? Bytes) Prepare(ServiceRequest request)
    {
        ValidateRequest(request);
        // A configuration of exactly 256 KiB stays inline, and a null byte array means nothing
        // needs a separate transfer.
        if (request.Configuration is not { } configuration || Utf8.GetByteCount(configuration) <= InlineBytes)
            return (request, null);
        var bytes = Utf8.GetBytes(configuration);
        return (request with { Configuration = null, ConfigurationBody = new(bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))) }, bytes);
    }

    /// <summary>Validates that exactly one transfer-capable request carries a descriptor.</summary>
    public static ConfigurationDescriptor ValidateDescriptor(ServiceRequest request)
    {
        var descriptor = request.ConfigurationBody ?? throw new InvalidDataException("configuration is required");
        if (request.Action is not (ServiceAction.Connect or ServiceAction.StartProbe or ServiceAction.ApplyConfiguration)
            || request.Configuration is not null) throw new InvalidDataException("invalid configuration metadata");
        // Size must be 1 to 16 MiB, and the digest must be exactly 64 hex digits in either case.
        if (descriptor.Size < 1 || descriptor.Size > MaximumBytes || descriptor.Sha256 is not { Length: 64 }
            || descriptor.Sha256.Any(c => !char.IsAsciiHexDigit(c))) throw new InvalidDataException("invalid configuration metadata");
        return descriptor;
    }

    /// <summary>Reads configuration bytes and verifies the declared digest.</summary>
    public static async Task<string> ReadAsync(Stream stream, ConfigurationDescriptor descriptor, CancellationToken ct)
    {
        // Wraps the descriptor in an ApplyConfiguration request with no inline configuration, so
        // the check rests on the descriptor's own fields.
        ValidateDescriptor(new(ServiceAction.ApplyConfiguration, null, null, null, null, null, null, null, null, descriptor, false, null, null, null, null, false));
        var bytes = new byte[descriptor.Size];
        try
        {
            await stream.ReadExactlyAsync(bytes, ct);
            // Compares the raw 32-byte digests in constant time.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), Convert.FromHexString(descriptor.Sha256)))
                throw new InvalidDataException("configuration digest mismatch");
            return Utf8.GetString(bytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Writes exact transfer bytes and flushes the stream.</summary>
    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        if (bytes.Length < 1 || bytes.Length > MaximumBytes) throw new InvalidDataException("invalid configuration body");
        // Writes in 128 KiB slices; a 300 KiB body goes out as 128, 128 and 44 KiB.
        for (var offset = 0; offset < bytes.Length; offset += 128 * 1024)
            await stream.WriteAsync(bytes.Slice(offset, Math.Min(128 * 1024, bytes.Length - offset)), ct);
        await stream.FlushAsync(ct);
    }
}
