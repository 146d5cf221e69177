/*
 * Describes geo data resources by kind, format, size and SHA-256 digest, and pairs a descriptor
 * with its content stream. Validate checks a set of one to three descriptors for distinct kinds,
 * allowed kind and format pairs, sizes and digests. FileName maps a descriptor to its fixed file
 * name. CopyExactlyAsync moves an exact byte count between streams in 128 KiB chunks. No mutable
 * state is shared.
 */
namespace Dordator.Shared;

public sealed record GeoResourceDescriptor(GeoResourceKind Kind, GeoResourceFormatKind Format, long Size, string Sha256);

public sealed record GeoResourceInput(GeoResourceDescriptor Descriptor, Stream Content);

public static class GeoResourceTransfer
{
    public const int ChunkBytes = 128 * 1024;
    /// <summary>
    /// 144 MiB, or 150,994,944 bytes, caps the summed Size of one validated set.
    /// </summary>
    public const long MaximumTotalBytes = 144L << 20;
    public const string ReadyState = "PreparingGeo";

    /// <summary>The IP database file that the core reads in its geodata mode.</summary>
    public static class Database
    {
        public static string FileName => ej.gb.Bm();
    }

    public static GeoResourceDescriptor[] Validate(IReadOnlyList<GeoResourceDescriptor> resources)
    {
        if (resources.Count is < 1 or > 3) throw new InvalidDataException($"{nameof(resources)} must carry one to three resources.");
        var selected = resources.ToArray();
        var kinds = new HashSet<GeoResourceKind>();
        long total = 0;
        foreach (var item in selected)
        {
            // HashSet.Add returns false for a repeated kind, so duplicates fail, and a null entry
            // fails before its Kind is read; GeoIp may be Dat or Mmdb, GeoSite only Dat, Asn only
            // Mmdb.
            if (item is null || !kinds.Add(item.Kind) || !Enum.IsDefined(item.Kind) || !Enum.IsDefined(item.Format) ||
                (item.Kind == GeoResourceKind.GeoSite && item.Format != GeoResourceFormatKind.Dat) ||
                (item.Kind == GeoResourceKind.Asn && item.Format != GeoResourceFormatKind.Mmdb))
                throw new InvalidDataException("A geo resource has an invalid kind or format.");
            if (item.Size <= 0 || item.Size > GeoResourceFormat.MaximumBytes(item.Kind))
                throw new InvalidDataException("A geo resource has an invalid size.");
            if (item.Sha256 is not { Length: 64 } || item.Sha256.Any(c => !char.IsAsciiHexDigit(c)))
                throw new InvalidDataException("A geo resource has an invalid digest.");
            // checked throws OverflowException instead of wrapping to a negative total that would
            // pass the limit below.
            total = checked(total + item.Size);
        }
        if (total > MaximumTotalBytes) throw new InvalidDataException("Geo resources exceed the combined size limit.");
        return selected;
    }

    public static string FileName(GeoResourceDescriptor item) => (item.Kind, item.Format) switch
    {
        (GeoResourceKind.GeoIp, GeoResourceFormatKind.Dat) => "geoip.dat",
        (GeoResourceKind.GeoIp, GeoResourceFormatKind.Mmdb) => "Country.mmdb",
        (GeoResourceKind.GeoSite, GeoResourceFormatKind.Dat) => "geosite.dat",
        (GeoResourceKind.Asn, GeoResourceFormatKind.Mmdb) => "ASN.mmdb",
        _ => throw new InvalidDataException("A geo resource has an invalid kind or format.")
    };

    public static async Task CopyExactlyAsync(this Stream input, Stream output, long length, CancellationToken ct)
    {
        if (length is <= 0 or > (64L << 20)) throw new InvalidDataException("A geo resource has an invalid size.");
        var buffer = new byte[ChunkBytes];
        while (length > 0)
        {
            // Each read requests at most the remaining length, so bytes past length stay unread;
            // for 300 KiB the requests are 128, 128 and 44 KiB.
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(length, buffer.Length)), ct);
            if (read == 0) throw new EndOfStreamException("The geo resource stream ended early.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            length -= read;
        }
    }
}
