using System.Buffers.Binary;
using Dordator.Shared;

namespace Dordator.Tests.SharedLibrary;

public class ServiceProtocolTests
{
    [Fact]
    public async Task RequestAndReplyRoundTripThroughAStream()
    {
        using var stream = new MemoryStream();
        await ServiceProtocol.WriteAsync(stream, new ServiceRequest(ServiceAction.Connect, "mixed-port: 7890", ConnectionId: "c"), default);
        await ServiceProtocol.WriteAsync(stream, new ServiceReply(true, "Active", RawJson: new CoreJsonResponse("{\"a\":1}")), default);
        stream.Position = 0;
        var request = await ServiceProtocol.ReadAsync<ServiceRequest>(stream, default);
        var reply = await ServiceProtocol.ReadAsync<ServiceReply>(stream, default);
        Assert.Equal(ServiceAction.Start, request.Action);
        Assert.Equal("mixed-port: 7890", request.Configuration);
        Assert.Equal("{\"a\":1}", reply.Data);
        Assert.Null(reply.RawJson);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(2097153)]
    public async Task ABadLengthPrefixIsRefused(int length)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, length);
        await Assert.ThrowsAsync<InvalidDataException>(() => ServiceProtocol.ReadAsync<ServiceRequest>(new MemoryStream(header), default));
    }

    [Fact]
    public async Task AnOversizedMessageIsNotWritten()
    {
        var large = new ServiceRequest(ServiceAction.Connect, new string('x', 2 * 1024 * 1024));
        await Assert.ThrowsAsync<InvalidDataException>(() => ServiceProtocol.WriteAsync(new MemoryStream(), large, default));
    }

    [Fact]
    public async Task AReplyWithRawJsonAndDataIsRefused()
    {
        using var stream = new MemoryStream();
        await ServiceProtocol.WriteAsync(stream, new ServiceReply(true, "Active", Data: "x", RawJson: new CoreJsonResponse("1")), default);
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => ServiceProtocol.ReadAsync<ServiceReply>(stream, default));
    }
}
