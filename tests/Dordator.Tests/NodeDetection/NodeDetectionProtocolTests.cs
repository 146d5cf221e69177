/*
 * Feeds helper output to the node detection reader from an in-memory stream and collects each
 * event it raises, in order. Lines with the detection prefix carry a JSON record typed progress,
 * result or error; lines with the notification prefix become notifications; anything else is a log
 * line. Only one result is allowed, and an error record sets HasError.
 */
using System.Text;
using System.Text.Json;
using Dordator.Client.Runtime;

namespace Dordator.Tests.NodeDetection;

public class NodeDetectionProtocolTests
{
    /// <summary>
    /// Returns the reader so tests can inspect Result and HasError once the whole stream is
    /// consumed.
    /// </summary>
    static async Task<(NodeDetectionProtocol Protocol, List<NodeDetectionEvent> Events)> ReadAsync(string output)
    {
        var events = new List<NodeDetectionEvent>();
        var protocol = new NodeDetectionProtocol(events.Add);
        await protocol.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(output)), default);
        return (protocol, events);
    }

    [Fact]
    public async Task HelperOutputGivesProgressLogsNotificationsAndOneResult()
    {
        // CRLF ends the first line and no newline follows the last.
        var (protocol, events) = await ReadAsync(
            "RELAYDESK_DETECTION {\"type\":\"progress\",\"value\":\"half\"}\r\n" +
            "plain log line\n" +
            "RELAYDESK_NOTIFICATION {\"title\":\"t\"}\n" +
            "RELAYDESK_DETECTION {\"type\":\"result\",\"value\":{\"ok\":true}}");

        Assert.Equal([NodeDetectionEventKind.Progress, NodeDetectionEventKind.Log, NodeDetectionEventKind.Notification, NodeDetectionEventKind.Result],
            events.Select(e => e.Kind));
        Assert.Equal("plain log line", events[1].Value.GetString());
        Assert.False(protocol.HasError);
        // Result holds the value of the result record.
        Assert.True(protocol.Result!.Value.GetProperty("ok").GetBoolean());
    }

    /// <summary>
    /// Refused: a second result, an unknown type, an unknown property and a record that is not
    /// JSON.
    /// </summary>
    [Theory]
    [InlineData("RELAYDESK_DETECTION {\"type\":\"result\",\"value\":1}\nRELAYDESK_DETECTION {\"type\":\"result\",\"value\":2}\n")]
    [InlineData("RELAYDESK_DETECTION {\"type\":\"unknown\"}\n")]
    [InlineData("RELAYDESK_DETECTION {\"type\":\"progress\",\"extra\":1}\n")]
    [InlineData("RELAYDESK_DETECTION not json\n")]
    public async Task MalformedOrRepeatedRecordsAreRefused(string output) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => ReadAsync(output));

    [Fact]
    public async Task AnErrorRecordMarksTheRunFailed()
    {
        var (protocol, events) = await ReadAsync("RELAYDESK_DETECTION {\"type\":\"error\",\"value\":\"x\"}\n");
        Assert.True(protocol.HasError);
        Assert.Equal(NodeDetectionEventKind.Error, Assert.Single(events).Kind);
    }
}
