using System.Security.Cryptography;
using System.Text;
using Dordator.Shared;

namespace Dordator.Tests.SharedLibrary;

public class ConfigurationTransferTests
{
    static readonly string Digest = Convert.ToHexString(SHA256.HashData("abc"u8));

    [Fact]
    public async Task ALargeConfigurationIsStagedOutsideTheEnvelopeAndReadBackExactly()
    {
        var small = new ServiceRequest(ServiceAction.Connect, "mixed-port: 7890");
        Assert.Equal((small, null), ConfigurationTransfer.Prepare(small));

        var text = "é" + new string('a', ConfigurationTransfer.InlineBytes);
        var (request, bytes) = ConfigurationTransfer.Prepare(new ServiceRequest(ServiceAction.Connect, text));
        Assert.Null(request.Configuration);
        var descriptor = ConfigurationTransfer.ValidateDescriptor(request);
        Assert.Equal(Encoding.UTF8.GetByteCount(text), descriptor.Size);
        using var stream = new MemoryStream();
        await ConfigurationTransfer.WriteAsync(stream, bytes, default);
        stream.Position = 0;
        Assert.Equal(text, await ConfigurationTransfer.ReadAsync(stream, descriptor, default));
    }

    [Theory]
    [InlineData("descriptor", "requests carry configuration or descriptor but not both")]
    [InlineData("over limit", "configuration exceeds limit")]
    [InlineData("large status", "invalid configuration metadata")]
    [InlineData("large body", "request exceeds limit")]
    public void AnImpossibleRequestIsRefused(string shape, string message)
    {
        var large = new string('a', ConfigurationTransfer.InlineBytes + 1);
        var request = shape switch
        {
            "descriptor" => new ServiceRequest(ServiceAction.Connect, ConfigurationBody: new(3, Digest)),
            "over limit" => new ServiceRequest(ServiceAction.Connect, new string('a', ConfigurationTransfer.MaximumBytes + 1)),
            "large status" => new ServiceRequest(ServiceAction.Status, large),
            _ => new ServiceRequest(ServiceAction.Connect, Body: new string('a', 33 * 1024 * 1024))
        };
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ConfigurationTransfer.ValidateRequest(request)).Message);
    }

    [Theory]
    [InlineData(ServiceAction.Connect, 0, "")]
    [InlineData(ServiceAction.Connect, 16 * 1024 * 1024 + 1, "")]
    [InlineData(ServiceAction.Connect, 3, "0")]
    [InlineData(ServiceAction.Connect, 3, "g")]
    [InlineData(ServiceAction.Connect, 3, "config")]
    [InlineData(ServiceAction.CoreGet, 3, "")]
    public void ADescriptorMustBeBoundedHexAndOnATransferAction(ServiceAction action, int size, string change)
    {
        var sha = change is "0" ? Digest[1..] : change is "g" ? "g" + Digest[1..] : Digest;
        var request = new ServiceRequest(action, change is "config" ? "x" : null, ConfigurationBody: new(size, sha));
        Assert.Equal("invalid configuration metadata", Assert.Throws<InvalidDataException>(() => ConfigurationTransfer.ValidateDescriptor(request)).Message);
    }

    [Fact]
    public async Task MissingShortAlteredOrInvalidStagedBytesAreRefused()
    {
        Assert.Equal("configuration is required", Assert.Throws<InvalidDataException>(
            () => ConfigurationTransfer.ValidateDescriptor(new ServiceRequest(ServiceAction.Connect))).Message);
        await Assert.ThrowsAsync<EndOfStreamException>(() => ConfigurationTransfer.ReadAsync(new MemoryStream("ab"u8.ToArray()), new(3, Digest), default));
        Assert.Equal("configuration digest mismatch", (await Assert.ThrowsAsync<InvalidDataException>(
            () => ConfigurationTransfer.ReadAsync(new MemoryStream("abd"u8.ToArray()), new(3, Digest), default))).Message);
        byte[] invalid = [0x61, 0xFF];
        await Assert.ThrowsAsync<DecoderFallbackException>(() => ConfigurationTransfer.ReadAsync(
            new MemoryStream(invalid), new(2, Convert.ToHexString(SHA256.HashData(invalid))), default));
        Assert.Equal("invalid configuration body", (await Assert.ThrowsAsync<InvalidDataException>(
            () => ConfigurationTransfer.WriteAsync(new MemoryStream(), Array.Empty<byte>(), default))).Message);
    }
}
