/*
 * Holds a password length rule and the encoding of connection codes that pack a service id, API
 * domain, API token and public IP into one string. Create trims the three text values and writes
 * each as a varint length plus UTF-8 bytes. It then appends the lowercase hex of that payload and
 * a six-character checksum to a fixed prefix. Parse reverses those steps, verifying the checksum
 * before splitting the payload into exactly four fields.
 */
using System.Security.Cryptography;

namespace Dordator.Shared;

public static class PasswordPolicy
{
    public const int MinimumLength = 15;
    public const int MaximumLength = 256;

    public static void Validate(string? value, string account)
    {
        // Length counts UTF-16 characters, and both bounds are inclusive.
        if (string.IsNullOrEmpty(value) || value.Length < MinimumLength || value.Length > MaximumLength)
            throw new InvalidOperationException($"{account} 账号密码必须为 15 到 256 个字符。");
    }
}

public static class ConnectionCode
{
    private const string Prefix = "dordator:v1:";
    /// <summary>
    /// Thirty-two symbols with no I, O, 0 or 1.
    /// </summary>
    private static readonly char[] Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();

    public static string Create(long serviceId, string apiDomain, string apiToken, string appPublicIp)
    {
        // Create does not check that serviceId is positive, but Parse rejects any id that is not.
        var payload = Join(serviceId.ToString(), Trim(apiDomain), Trim(apiToken), Trim(appPublicIp));
        return Prefix + Hex(payload) + Checksum(payload);
    }

    public static (long ServiceId, string ApiDomain, string ApiToken, string AppPublicIp) Parse(string? code)
    {
        if (code is not { } value || !value.StartsWith(Prefix, StringComparison.Ordinal))
            throw new InvalidOperationException("请粘贴完整连接码。");
        var body = value[Prefix.Length..];
        // The last six characters are the checksum, and everything before them is the hex payload.
        var payloadHex = body[..^6];
        var supplied = body[^6..];
        var payload = FromHex(payloadHex);
        var checksum = Checksum(payload);
        // Compares the checksums in constant time.
        if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(supplied), System.Text.Encoding.ASCII.GetBytes(checksum)))
            throw new InvalidOperationException("连接码校验失败。");
        var fields = Split(payload, 4);
        if (!long.TryParse(fields[0], out var serviceId) || serviceId <= 0) throw new InvalidOperationException("连接码服务编号无效。");
        return (serviceId, fields[1], fields[2], fields[3]);
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    private static byte[] FromHex(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length % 2 != 0) throw new InvalidOperationException("连接码编码无效。");
        try { return Convert.FromHexString(value); } catch (FormatException) { throw new InvalidOperationException("连接码编码无效。"); }
    }
    private static string Checksum(byte[] payload)
    {
        var digest = SHA256.HashData(payload.Concat(System.Text.Encoding.UTF8.GetBytes("\0xxyun-connection-v1")).ToArray());
        // Each of the first six digest bytes picks a symbol by value mod 32, so 0x41 (65) gives
        // index 1, "B".
        return string.Concat(digest.Take(6).Select(b => Alphabet[b % Alphabet.Length]));
    }
    private static byte[] Join(params string[] values)
    {
        var memory = new MemoryStream(); foreach (var value in values) { var bytes = System.Text.Encoding.UTF8.GetBytes(value); WriteVarint(memory, bytes.Length); memory.Write(bytes); } return memory.ToArray();
    }
    private static string[] Split(byte[] bytes, int count)
    {
        var values = new string[count]; int offset = 0;
        // Fields are read in order, and the offset check below rejects trailing bytes after the
        // fourth field.
        for (int i = 0; i < count; i++) { int length = ReadVarint(bytes, ref offset); values[i] = System.Text.Encoding.UTF8.GetString(bytes, offset, length); offset += length; }
        if (offset != bytes.Length) throw new InvalidOperationException("连接码格式无效。");
        return values;
    }
    private static void WriteVarint(Stream stream, int value)
    {
        while (value >= 128) { stream.WriteByte((byte)((value & 127) | 128)); value >>= 7; } stream.WriteByte((byte)value);
    }
    private static int ReadVarint(byte[] bytes, ref int offset)
    {
        int result = 0, shift = 0;
        while (offset < bytes.Length)
        {
            byte b = bytes[offset++]; result |= (b & 127) << shift; if ((b & 128) == 0) return result; shift += 7;
            // Stops after the fifth byte, so a longer varint throws instead of shifting past the
            // int.
            if (shift > 28) break;
        }
        throw new InvalidOperationException("连接码格式无效。");
    }
    private static string Trim(string value) => value.Trim();
}
