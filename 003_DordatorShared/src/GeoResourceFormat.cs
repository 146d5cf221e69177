/*
 * Checks a downloaded geo resource against a per-kind size cap and either the MaxMind database
 * layout or a protobuf-style DAT layout, then returns its size, lowercase SHA-256 hex and a list
 * of category names. Inspect picks the format by searching only the last 128 KiB for the metadata
 * marker. A hit goes to InspectMaxMind, which decodes the metadata with MaxMindCursor; otherwise
 * InspectDat walks the buffer with ProtoCursor and ValidateRecord checks each rule. Every
 * rejection surfaces as InvalidDataException.
 */
using System.Text;

namespace Dordator.Shared;

/// <summary>Validates a geo resource in DAT or MaxMind database format.</summary>
public static class GeoResourceFormat
{
    /// <summary>
    /// Decoding throws on malformed bytes, so Text and ValidateText can turn bad encodings into
    /// InvalidDataException instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    // The metadata map in a MaxMind database is at most 128 KiB from the end.
    private const int MetadataLimit = 128 * 1024;
    /// <summary>
    /// Searched for from the end; the metadata map is decoded from the byte right after its last
    /// occurrence.
    /// </summary>
    private static readonly byte[] Marker = [0xAB, 0xCD, 0xEF, .. "MaxMind.com"u8];

    /// <summary>
    /// An enum value not listed here throws, so Inspect rejects unknown kinds before touching the
    /// data.
    /// </summary>
    public static long MaximumBytes(GeoResourceKind kind) => kind switch
    {
        GeoResourceKind.GeoIp => 64L * 1024 * 1024,
        GeoResourceKind.GeoSite => 16L * 1024 * 1024,
        GeoResourceKind.Asn => 64L * 1024 * 1024,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    public static GeoResourceInspection Inspect(ReadOnlySpan<byte> data, GeoResourceKind kind)
    {
        var limit = MaximumBytes(kind);
        // The limit is compared in bytes, while the message rounds down to whole MiB, so a 16 MiB
        // GeoSite cap reports 16.
        if (data.IsEmpty || data.Length > limit)
            throw new InvalidDataException($"A geo resource is empty or exceeds {limit / 1024 / 1024} MiB.");

        // Only the tail is searched. A 10 MiB file is searched from 10 MiB minus 128 KiB, and a
        // file under 128 KiB is searched whole; LastIndexOf lets the final marker win over earlier
        // lookalikes.
        var searchStart = Math.Max(0, data.Length - MetadataLimit);
        var marker = data.Slice(searchStart).LastIndexOf(Marker);
        if (marker >= 0)
        {
            if (kind == GeoResourceKind.GeoSite) throw new InvalidDataException("A GeoSite resource cannot be a MaxMind database.");
            // The slice-relative index becomes an absolute offset, and everything before the
            // marker is passed as treeBytes to bound the node count.
            var start = searchStart + marker;
            return new GeoResourceInspection(
                kind, GeoResourceFormatKind.Mmdb, data.Length,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant(),
                InspectMaxMind(data[(start + Marker.Length)..], start, kind));
        }

        // Without a marker the data is treated as DAT, which an ASN resource may not be.
        if (kind == GeoResourceKind.Asn) throw new InvalidDataException("An ASN resource must be a MaxMind database.");
        var categories = InspectDat(data, kind);
        return new GeoResourceInspection(
            kind, GeoResourceFormatKind.Dat, data.Length,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant(),
            categories);
    }

    /// <summary>
    /// The root must hold only length-delimited field-1 entries. Each entry needs a code (field 1)
    /// and at least one valid record (field 2), while other field numbers are skipped. Codes are
    /// deduplicated ordinally, so "CN" and "cn" are kept separately, but the CN requirement matches
    /// either case.
    /// </summary>
    private static IReadOnlyList<string> InspectDat(ReadOnlySpan<byte> data, GeoResourceKind kind)
    {
        var root = new ProtoCursor(data);
        var categories = new HashSet<string>(StringComparer.Ordinal);
        while (root.TryNext(out var rootField))
        {
            if (rootField.Number != 1 || !rootField.HasBytes) throw new InvalidDataException("Invalid DAT entry.");
            var entry = new ProtoCursor(root.Bytes(rootField));
            string? code = null;
            var records = 0;
            while (entry.TryNext(out var field))
            {
                switch (field.Number)
                {
                    case 1:
                        // A code must be 1 to 256 bytes before decoding. A later field 1 in the
                        // same entry replaces the earlier code.
                        if (!field.HasBytes || field.Length > 256 || field.Length == 0) throw new InvalidDataException("Invalid DAT country code.");
                        code = Text(entry.Bytes(field), "Invalid DAT country code.");
                        break;
                    case 2:
                        if (!field.HasBytes) throw new InvalidDataException("Invalid DAT entry value.");
                        ValidateRecord(entry.Bytes(field), kind);
                        records++;
                        break;
                    case 3:
                        // GeoSite accepts this field unchecked. For GeoIP, a length-delimited or
                        // fixed-width field has a null Integer and fails, as does any varint above
                        // 1.
                        if (kind == GeoResourceKind.GeoIp && field.Integer is null or > 1UL) throw new InvalidDataException("Invalid DAT reverse-match flag.");
                        break;
                }
            }
            if (code is null || records == 0) throw new InvalidDataException("A DAT country must have a code and records.");
            categories.Add(code);
        }

        if (categories.Count == 0) throw new InvalidDataException("A DAT resource must contain countries.");
        if (!categories.Contains("cn", StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("The required CN category is missing.");
        // The ordinal sort fixes the order, so {"us", "cn", "CN"} comes back as CN, cn, us.
        return [.. categories.Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// GeoSite records read type (1), value (2) and attributes (3); IP records read value (1) and
    /// prefix (2), and a repeated field keeps its last occurrence. A domain rule then needs type 0
    /// to 3 and non-empty UTF-8 text. An IP rule needs a 4- or 16-byte address and a prefix no
    /// larger than its bit count, so a prefix of 33 fails on 4 bytes (4 * 8 = 32).
    /// </summary>
    private static void ValidateRecord(ReadOnlySpan<byte> data, GeoResourceKind kind)
    {
        var cursor = new ProtoCursor(data);
        ulong type = 0, prefix = 0;
        // Length -1 means no value seen yet, so a record without a length-delimited value fails
        // the HasBytes check below.
        ProtoField value = new(0, 0, -1, null);
        while (cursor.TryNext(out var field))
        {
            if (kind == GeoResourceKind.GeoSite)
            {
                switch (field.Number)
                {
                    case 1: type = field.Integer ?? throw new InvalidDataException("Invalid domain type."); break;
                    case 2: value = field; break;
                    case 3:
                        if (!field.HasBytes) throw new InvalidDataException("Invalid domain attribute.");
                        // Attributes are parsed as a nested message. Only key field 1 is checked
                        // for UTF-8, and other attribute fields pass unread.
                        var attribute = new ProtoCursor(cursor.Bytes(field));
                        while (attribute.TryNext(out var item))
                            if (item.Number == 1)
                            {
                                if (!item.HasBytes) throw new InvalidDataException("Invalid domain attribute key.");
                                ValidateText(attribute.Bytes(item), "Invalid domain attribute key.");
                            }
                        break;
                }
            }
            else
            {
                if (field.Number == 1) value = field;
                if (field.Number == 2) prefix = field.Integer ?? throw new InvalidDataException("Invalid IP prefix.");
            }
        }
        if (!value.HasBytes) throw new InvalidDataException("Missing DAT value.");
        if (kind == GeoResourceKind.GeoSite)
        {
            if (type > 3 || value.Length == 0) throw new InvalidDataException("Invalid DAT domain rule.");
            ValidateText(cursor.Bytes(value), "Invalid DAT domain rule.");
        }
        else if ((value.Length is not (4 or 16)) || prefix > (ulong)value.Length * 8)
            throw new InvalidDataException("Invalid DAT IP rule.");
    }

    /// <summary>
    /// Offset and Length locate a length-delimited payload inside the cursor that produced the
    /// field. Length is -1 for varint and fixed-width fields, and Integer is set only for varints.
    /// </summary>
    private readonly record struct ProtoField(ulong Number, int Offset, int Length, ulong? Integer)
    {
        public bool HasBytes => Length >= 0;
    }

    private ref struct ProtoCursor(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> data = data;
        private int offset;

        /// <summary>
        /// Offset is relative to this cursor's span, so the field must come from this cursor.
        /// </summary>
        public ReadOnlySpan<byte> Bytes(ProtoField field) => data.Slice(field.Offset, field.Length);

        /// <summary>
        /// Decodes a base-128 varint, lowest 7 bits first, where a set high bit means more bytes
        /// follow; 0xAC 0x02 gives 0x2C + (2 &lt;&lt; 7) = 300. At shift 63 only one bit of the
        /// ulong is left, so a tenth byte above 1 throws.
        /// </summary>
        private ulong Integer()
        {
            ulong result = 0;
            for (var shift = 0; shift <= 63; shift += 7)
            {
                if (offset == data.Length) throw new InvalidDataException("Truncated DAT integer.");
                var b = data[offset++];
                if (shift == 63 && b > 1) throw new InvalidDataException("DAT integer overflow.");
                result |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return result;
            }
            throw new InvalidDataException("DAT integer overflow.");
        }

        /// <summary>
        /// Returns false only at exactly the end of the span. The tag's low three bits are the wire
        /// type and the rest the field number. Types 0 (varint), 1 (8 bytes), 2 (length-prefixed)
        /// and 5 (4 bytes) are handled, and the other types throw.
        /// </summary>
        public bool TryNext(out ProtoField field)
        {
            field = default;
            if (offset == data.Length) return false;
            var header = Integer();
            var number = header >> 3;
            if (number == 0) throw new InvalidDataException("Invalid DAT field.");
            switch (header & 7)
            {
                case 0: field = new(number, 0, -1, Integer()); break;
                case 1 or 5:
                    var length = (header & 7) == 1 ? 8 : 4;
                    if (length > data.Length - offset) throw new InvalidDataException("Truncated DAT field.");
                    offset += length;
                    field = new(number, 0, -1, null);
                    break;
                case 2:
                    var size = Integer();
                    // The size is compared as a ulong before the int cast, so an oversized length
                    // throws here instead of wrapping.
                    if (size > (ulong)(data.Length - offset)) throw new InvalidDataException("Truncated DAT bytes.");
                    field = new(number, offset, (int)size, null);
                    offset += (int)size;
                    break;
                default: throw new InvalidDataException("Unsupported DAT field type.");
            }
            return true;
        }
    }

    /// <summary>
    /// Only strings, integers and maps keep content; skipped types return an instance whose
    /// properties are all null.
    /// </summary>
    private sealed record MetadataValue(string? Text = null, long? Integer = null,
        Dictionary<string, MetadataValue>? Object = null);

    private ref struct MaxMindCursor(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> data = data;
        private int offset;

        /// <summary>
        /// Reads count bytes big-endian, so 0x01 0x02 gives 258; a count of 0 yields 0.
        /// </summary>
        private ulong Unsigned(int count)
        {
            if (count > 8 || count > data.Length - offset) throw new InvalidDataException("Invalid MaxMind integer.");
            ulong value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset++];
            return value;
        }

        /// <summary>
        /// The control byte's top three bits give the type, with 0 meaning the next byte plus 7,
        /// and its low five bits give the size. Sizes 29, 30 and 31 add 1, 2 or 3 further bytes to
        /// 29, 285 and 65821. Control 0xE3 is a map (type 7) of 3 pairs. Unlisted types, pointers
        /// included, throw.
        /// </summary>
        public MetadataValue Read(int depth = 0)
        {
            // Maps and arrays recurse, so the depth cap bounds the stack on hostile nesting.
            if (depth >= 20) throw new InvalidDataException("MaxMind metadata is too deeply nested.");
            var control = Unsigned(1);
            var type = control >> 5;
            var length = (int)(control & 0x1f);
            if (type == 0) type = Unsigned(1) + 7;
            length = length == 29 ? 29 + (int)Unsigned(1)
                : length == 30 ? 285 + (int)Unsigned(2)
                : length == 31 ? 65821 + (int)Unsigned(3)
                : length;
            if (length > MetadataLimit) throw new InvalidDataException("MaxMind metadata value is too large.");
            switch (type)
            {
                case 2:
                    if (length > data.Length - offset) throw new InvalidDataException("Truncated MaxMind metadata.");
                    var text = Text(data.Slice(offset, length), "Truncated MaxMind metadata.");
                    offset += length;
                    return new(Text: text);
                case 5 or 6 or 8 or 9:
                    // Widths over 8 bytes throw in Unsigned, and values above long.MaxValue are
                    // rejected before the cast.
                    var number = Unsigned(length);
                    if (number > long.MaxValue) throw new InvalidDataException("Invalid MaxMind integer.");
                    return new(Integer: (long)number);
                case 7:
                    var values = new Dictionary<string, MetadataValue>(StringComparer.Ordinal);
                    for (int i = 0; i < length; i++)
                    {
                        // Keys must decode as strings, and a duplicate key keeps the later value.
                        var key = Read(depth + 1).Text ?? throw new InvalidDataException("Invalid MaxMind map key.");
                        values[key] = Read(depth + 1);
                    }
                    return new(Object: values);
                case 11:
                    // Array elements are decoded only to move past them.
                    for (int i = 0; i < length; i++) Read(depth + 1);
                    return new();
                case 14:
                    // A boolean's value sits in the size bits and consumes no further bytes.
                    if (length > 1) throw new InvalidDataException("Invalid MaxMind boolean.");
                    return new();
                case 3 or 4 or 10 or 15: // double, bytes, uint128 or float
                    if (length > data.Length - offset) throw new InvalidDataException("Invalid MaxMind integer.");
                    offset += length;
                    return new();
            }
            throw new InvalidDataException("Unsupported MaxMind metadata type.");
        }
    }

    /// <summary>
    /// The top-level value after the marker must be a map with major version 2, a positive
    /// node_count, record_size 24, 28 or 32, ip_version 4 or 6 and a non-empty database_type. That
    /// type is matched case-insensitively against "ASN" to enforce the kind, then returned as the
    /// only category.
    /// </summary>
    private static IReadOnlyList<string> InspectMaxMind(ReadOnlySpan<byte> data, int treeBytes, GeoResourceKind kind)
    {
        var reader = new MaxMindCursor(data);
        var metadata = reader.Read().Object;
        static long? Integer(string key, Dictionary<string, MetadataValue>? values)
            => values is not null && values.TryGetValue(key, out var value) ? value.Integer : null;
        if (metadata is null || Integer("binary_format_major_version", metadata) != 2
            || Integer("node_count", metadata) is not > 0
            || Integer("record_size", metadata) is not (24 or 28 or 32)
            || Integer("ip_version", metadata) is not (4 or 6)
            || !metadata.TryGetValue("database_type", out var type) || string.IsNullOrEmpty(type.Text))
            throw new InvalidDataException("Invalid MaxMind metadata.");
        var nodeCount = Integer("node_count", metadata)!.Value;
        // A node holds two records, so record_size / 4 gives bytes per node: 24 gives 6, 28 gives
        // 7 and 32 gives 8.
        var nodeBytes = Integer("record_size", metadata)!.Value / 4;
        // The division test runs first so the multiplication cannot overflow. The extra 16 bytes
        // match the separator after the search tree, so 1000 six-byte nodes need treeBytes of at
        // least 6016.
        if (nodeCount > treeBytes / nodeBytes || nodeCount * nodeBytes + 16 > treeBytes)
            throw new InvalidDataException("Invalid MaxMind metadata.");
        var type2 = type.Text ?? string.Empty;
        var isAsn = type2.Contains("ASN", StringComparison.OrdinalIgnoreCase);
        if (kind == GeoResourceKind.Asn && !isAsn) throw new InvalidDataException("The downloaded resource is not an ASN database.");
        if (kind == GeoResourceKind.GeoIp && isAsn) throw new InvalidDataException("The downloaded resource is not a GeoIP database.");
        return [type2];
    }

    private static string Text(ReadOnlySpan<byte> data, string error)
    {
        try { return StrictUtf8.GetString(data); }
        catch (DecoderFallbackException) { throw new InvalidDataException(error); }
    }

    /// <summary>
    /// Validates the encoding without allocating the decoded string.
    /// </summary>
    private static void ValidateText(ReadOnlySpan<byte> data, string error)
    {
        try { StrictUtf8.GetCharCount(data); }
        catch (DecoderFallbackException) { throw new InvalidDataException(error); }
    }
}
