using System.IO;

namespace Dordator.Client.Storage;

/// <summary>File reads that retry briefly while another process holds the file.</summary>
internal static class IoRetry
{
    /// <summary>
    /// Reads a file, stopping one byte past <paramref name="maximumBytes"/> so the caller can tell an
    /// oversized file from one at the limit. A sharing violation is retried four times.
    /// </summary>
    internal static async Task<byte[]> ReadAllBytesAsync(string path, long maximumBytes, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete, 8192, FileOptions.Asynchronous | FileOptions.SequentialScan);
                using var output = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                while (output.Length <= maximumBytes && (read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    output.Write(buffer, 0, (int)Math.Min(read, maximumBytes + 1 - output.Length));
                return output.ToArray();
            }
            catch (IOException error) when (attempt < 4 && UserDataRepair.IsSharingViolation(error))
            {
                await Task.Delay(50 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }
    }
}
