/*
 * Frames JSON messages on a pipe stream as a 4-byte little-endian length followed by UTF-8 JSON,
 * and defines the reply record, per-request timeouts and a wrapper that carries core output as raw
 * JSON. A reply's RawJson is written as an embedded JSON value rather than an escaped string, and
 * ReadAsync moves it back into Data so callers see one field. Reads reject lengths outside 1 to
 * MaximumMessageBytes before allocating. Write failures leave the exception carrying the stage
 * reached and timings.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dordator.Shared;

/// <summary>
/// Properties marked WhenWritingNull are left out of the JSON when null, and AdditionalInboundIssue
/// is left out when false.
/// </summary>
public sealed record ServiceReply(
	bool Success,
	string State,
	string? Data = null,
	string? Error = null,
	DiagnosticFailureCode FailureCode = DiagnosticFailureCode.None,
	int? NativeCode = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	string? RuntimeRevision = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	int? ActiveControllerPort = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	CoreJsonResponse? RawJson = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	int? ActiveMixedPort = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	DnsListenerIssue? DnsListenerIssue = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	int? ProtocolVersion = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	int? MinimumClientProtocol = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	string? RecoveredFromCore = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	CoreProcessIdentity? ActiveCoreProcess = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	string? ConnectionId = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	string? ActiveCoreVersion = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	bool AdditionalInboundIssue = false);

public static class ServiceTimeouts
{
	public static TimeSpan CoreReadiness(bool tunEnabled)
	{
		// With TUN enabled the core is given twice as long to become ready: 60 seconds instead of
		// 30.
		return TimeSpan.FromSeconds(tunEnabled
			? 60
			: 30);
	}

	public static TimeSpan ForRequest(ServiceRequest request)
	{
		// Connect gets 75 seconds; a CoreGet or ProbeGet whose path yields a delay timeout gets
		// 35; anything else gets 20. A null path is checked as empty.
		return request.Action is ServiceAction.Connect or ServiceAction.ActivateTun
			? TimeSpan.FromSeconds(75)
			: request.Action is ServiceAction.CoreGet or ServiceAction.ProbeGet &&
			  CoreConfigurationPolicy.TryGetDelayTimeoutMilliseconds(
				  request.Path ?? string.Empty,
				  out _)
				? TimeSpan.FromSeconds(35)
				: TimeSpan.FromSeconds(20);
	}
}

[JsonConverter(typeof(CoreJsonResponseConverter))]
public sealed class CoreJsonResponse
{
	public string Json
	{
		get;
	}

	public CoreJsonResponse(string json)
	{
		// The limit is measured in UTF-8 bytes, not characters.
		if (System.Text.Encoding.UTF8.GetByteCount(json) > Product.MaximumCoreResponseBytes)
		{
			throw new InvalidDataException(
				$"Core response exceeds the {Product.MaximumMessageBytes} byte pipe protocol limit.");
		}

		using JsonDocument document = JsonDocument.Parse(json);
		// Json is assigned only after parsing succeeds, so malformed text throws and no instance
		// is created.
		Json = json;
	}
}

public sealed class CoreJsonResponseConverter
	: JsonConverter<CoreJsonResponse>
{
	public override CoreJsonResponse Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		using JsonDocument document = JsonDocument.ParseValue(ref reader);
		JsonElement root = document.RootElement;
		// Going through the constructor re-applies the size limit and parse check to incoming
		// text.
		return new CoreJsonResponse(root.GetRawText());
	}

	public override void Write(
		Utf8JsonWriter writer,
		CoreJsonResponse value,
		JsonSerializerOptions options)
	{
		// The stored text is emitted verbatim as a JSON value; validation stays on, so the writer
		// still checks it.
		writer.WriteRawValue(value.Json, skipInputValidation: false);
	}
}

public static class ServiceProtocol
{
	public static async Task WriteAsync<T>(
		Stream stream,
		T value,
		CancellationToken ct)
	{
		long startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
		// Stage 0 is serializing and framing, 1 writing, 2 flushing; -1 marks a timing not yet
		// reached.
		int stage = 0;
		long serializeMs = -1;
		long writeMs = -1;
		try
		{
			byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value);
			if (payload.Length > Product.MaximumMessageBytes)
			{
				throw new InvalidDataException(
					$"Outbound pipe message is {payload.Length} bytes, above the 2093088 byte protocol limit.");
			}
			// A 10-byte payload becomes a 14-byte frame whose header is 0A 00 00 00, sent in one
			// write.
			byte[] frame = new byte[4 + payload.Length];
			BinaryPrimitives.WriteInt32LittleEndian(
				frame,
				payload.Length);
			payload.CopyTo(frame, 4);
			stage = 1;
			// Both timings are measured from the start, so writeMs includes serializeMs.
			serializeMs = (long)
				System.Diagnostics.Stopwatch.GetElapsedTime(startedTicks)
					.TotalMilliseconds;
			await stream.WriteAsync(frame, ct);
			writeMs = (long)
				System.Diagnostics.Stopwatch.GetElapsedTime(startedTicks)
					.TotalMilliseconds;
			stage = 2;
			await stream.FlushAsync(ct);
		}
		catch (Exception ex)
		{
			// Recording diagnostics is guarded so a failure there never replaces the original
			// exception, which is rethrown with its stack.
			try
			{
				ex.Data["dordator.protocol.stage"] = stage;
				ex.Data["dordator.protocol.elapsed.ms"] = (long)
					System.Diagnostics.Stopwatch.GetElapsedTime(startedTicks)
						.TotalMilliseconds;
				ex.Data["dordator.protocol.serialize.ms"] = serializeMs;
				ex.Data["dordator.protocol.write.ms"] = writeMs;
				ex.Data["dordator.protocol.cancel.observed"] =
					ct.IsCancellationRequested;
			}
			catch
			{
			}
			throw;
		}
	}

	public static async Task<T> ReadAsync<T>(
		Stream stream,
		CancellationToken ct)
	{
		byte[] header = new byte[4];
		// The read ends early with an exception if the stream closes before all header bytes
		// arrive.
		await stream.ReadExactlyAsync(header, ct);
		int length = BinaryPrimitives.ReadInt32LittleEndian(header);
		// Zero and negative lengths are rejected along with oversized ones.
		if (length is < 1 or > Product.MaximumMessageBytes)
		{
			throw new InvalidDataException($"Invalid pipe message length: {length}.");
		}
		byte[] payload = new byte[length];
		await stream.ReadExactlyAsync(payload, ct);
		// A payload of JSON null deserializes to null and is reported as empty.
		T value = JsonSerializer.Deserialize<T>(payload)
			?? throw new InvalidDataException("Pipe message was empty.");
		// RawJson is accepted only on a successful reply with Data unset; the returned copy holds
		// the raw text in Data and has RawJson cleared.
		if (value is ServiceReply { RawJson: { } rawJson } reply)
		{
			if (!reply.Success || reply.Data is not null)
			{
				throw new InvalidDataException(
					"Core response was supplied multiple times.");
			}
			return (T)(object)(reply with { Data = rawJson.Json, RawJson = null });
		}
		return value;
	}
}
