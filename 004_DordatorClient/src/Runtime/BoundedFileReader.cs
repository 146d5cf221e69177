/*
 * Reads a configuration file into a string while capping its size, then decodes it using a
 * byte-order mark or, failing that, a zero-byte pattern. The path overload opens the file and
 * passes the stream to the stream overload. That overload buffers every byte, calls Decode and
 * then checks the size of the trimmed text. Oversized input, UTF-32 marks, undecodable bytes,
 * blank text and stray control characters all end in InvalidDataException.
 */
using System.IO;

namespace Dordator.Client.Runtime;

public static class BoundedFileReader
{
    public static async Task<string> ReadConfigurationAsync(string path, CancellationToken ct = default)
    {
        await using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return await ReadConfigurationAsync(stream, ct);
    }

    internal static async Task<string> ReadConfigurationAsync(Stream stream, CancellationToken ct)
    {
        using MemoryStream content = new MemoryStream();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync((Memory<byte>)buffer, ct)) != 0)
        {
            // The check runs before each write, so the buffered content never exceeds the limit,
            // while a total exactly equal to it is still accepted.
            if (content.Length + read > 33554434L)
            {
                throw new InvalidDataException("Configuration is too large to process safely.");
            }
            await content.WriteAsync((ReadOnlyMemory<byte>)buffer.AsMemory(0, read), ct);
        }
        string json = Decode(content.ToArray());
        // A second limit applies to the decoded text, measured in UTF-8 bytes after trimming, so
        // UTF-16 input is judged by its re-encoded size.
        if (System.Text.Encoding.UTF8.GetByteCount(json.Trim()) > 16777216)
        {
            throw new InvalidDataException("Configuration is too large to process safely.");
        }
        return json;
    }

    internal static string Decode(byte[] bytes)
    {
        try
        {
            // This is tested before the two-byte marks because the first UTF-32 mark begins with
            // the UTF-16 little-endian mark and would otherwise be decoded as UTF-16.
            if (bytes.AsSpan().StartsWith(new byte[4] { 255, 254, 0, 0 }) || bytes.AsSpan().StartsWith(new byte[4] { 0, 0, 254, 255 }))
            {
                throw new InvalidDataException("The configuration file appears to be UTF-32 encoded.");
            }
            string result;
            if (bytes.AsSpan().StartsWith(new byte[2] { 255, 254 }))
            {
                result = new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true).GetString(bytes, 2, bytes.Length - 2);
            }
            else if (bytes.AsSpan().StartsWith(new byte[2] { 254, 255 }))
            {
                result = new System.Text.UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true).GetString(bytes, 2, bytes.Length - 2);
            }
            else
            {
                int bomLength = (bytes.AsSpan().StartsWith(new byte[3] { 239, 187, 191 }) ? 3 : 0);
                // Without a mark, an even-length buffer in which exactly one of the first two
                // bytes is zero is read as UTF-16, and a leading zero, as in 0, 65, selects
                // big-endian.
                if (bomLength == 0 && bytes.Length >= 2 && bytes.Length % 2 == 0 && ((bytes[0] == 0) ^ (bytes[1] == 0)))
                {
                    result = new System.Text.UnicodeEncoding(bytes[0] == 0, byteOrderMark: false, throwOnInvalidBytes: true).GetString(bytes);
                }
                else
                {
                    result = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes, bomLength, bytes.Length - bomLength);
                }
            }
            if (string.IsNullOrWhiteSpace(result) || result.Any((char c) => char.IsControl(c) && c != '\t' && c != '\n' && c != '\r'))
            {
                throw new InvalidDataException("The configuration file is not valid UTF-8 JSON text.");
            }
            return result;
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw new InvalidDataException("The configuration file is not valid UTF-8 JSON text.");
        }
    }
}
