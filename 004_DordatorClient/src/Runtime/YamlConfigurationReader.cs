/*
 * Parses YAML configuration text into a JsonObject under fixed budgets. MergeTagParser wraps the
 * YamlDotNet parser and checks the event stream before YamlStream builds nodes: it counts nodes,
 * caps nesting, rejects non-scalar keys and tags plain "<<" keys as merges. Conversion then walks
 * the single root mapping recursively. Plain scalars become null, bool or long, and other scalars
 * become strings. It tracks each node's serialized JSON size against the remaining allowance, a
 * total materialized byte budget, a visit count and the nodes on the current path. Merge keys are
 * applied after explicit members, so explicit members win.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace Dordator.Client.Runtime;

internal static class YamlConfigurationReader
{
    /// <summary>
    /// MaximumVisits caps parser node events and conversion visits, each with its own counter.
    /// </summary>
    internal const int MaximumVisits = 200000;
    /// <summary>
    /// Total bytes charged across the whole conversion, including merge-source copies whose members
    /// are later skipped.
    /// </summary>
    internal const int MaximumMaterializedBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Upper bound on the serialized JSON size of the returned object.
    /// </summary>
    internal const int MaximumOutputBytes = 16 * 1024 * 1024;
    private const int MaximumDepth = 35;
    private static readonly TagName MergeTag = new("!merge");

    internal static JsonObject Parse(string text)
    {
        var stream = new YamlStream();
        try { stream.Load(new MergeTagParser(new Parser(new StringReader(text)))); }
        catch (YamlException exception) { throw new InvalidDataException(L.F("configuration.yaml_syntax_error", exception.Start.Line)); }
        // Empty text yields zero documents and fails here, as do multiple documents and a
        // non-mapping root.
        if (stream.Documents.Count != 1 || stream.Documents[0].RootNode is not YamlMappingNode root) throw new InvalidDataException(L.T("configuration.yaml_root"));
        using var conversion = new Conversion();
        var converted = conversion.Convert(root, 0, MaximumOutputBytes);
        // The root was checked to be a mapping, so Convert returns a JsonObject.
        return (JsonObject)converted.Node!;
    }

    private static void RequireSize(int bytes, int maximum) { if (bytes > maximum) throw new InvalidDataException(L.T("configuration.yaml_size")); }
    private static InvalidDataException BudgetFailure() => new("YAML 语义预算超限");
    private static InvalidDataException DepthFailure() => new("YAML 配置嵌套过深");

    private sealed class MergeTagParser(IParser inner) : IParser
    {
        /// <summary>
        /// One entry per open collection; Key is true while that mapping expects its next node to
        /// be a key.
        /// </summary>
        private readonly Stack<(bool Mapping, bool Key)> collections = [];
        private readonly HashSet<AnchorName> scalarAnchors = [];
        private int nodes;

        public ParsingEvent Current { get; private set; } = null!;

        public bool MoveNext()
        {
            if (!inner.MoveNext()) { Current = null!; return false; }
            var current = inner.Current;
            // An end event pops the entry of the collection it closes.
            if (current is MappingEnd or SequenceEnd) { collections.Pop(); }
            else
            {
                if (current is NodeEvent or AnchorAlias)
                {
                    if (++nodes > MaximumVisits) throw BudgetFailure();
                    if (collections.TryPop(out var collection))
                    {
                        if (collection.Mapping && collection.Key && current is not Scalar)
                        {
                            // A non-scalar key is allowed only as an alias to an anchor last
                            // defined on a scalar.
                            if (current is not AnchorAlias alias || !scalarAnchors.Contains(alias.Value)) throw new InvalidDataException(L.T("configuration.yaml_scalar_key"));
                        }
                        collections.Push((collection.Mapping, collection.Mapping && !collection.Key));
                    }
                    if (current is NodeEvent node && !node.Anchor.IsEmpty)
                    {
                        // A later anchor with the same name replaces the earlier one, so
                        // redefining it on a collection removes it from the scalar set.
                        if (current is Scalar) scalarAnchors.Add(node.Anchor);
                        else scalarAnchors.Remove(node.Anchor);
                    }
                }
                if (current is MappingStart or SequenceStart)
                {
                    // The count includes every open ancestor, so a 37th nested collection fails.
                    if (collections.Count > MaximumDepth) throw DepthFailure();
                    collections.Push((current is MappingStart, current is MappingStart));
                }
                // Only an untagged plain "<<" becomes a merge key; a quoted '<<' stays an ordinary
                // key.
                if (current is Scalar { Tag.IsEmpty: true, Style: ScalarStyle.Plain, Value: "<<" } scalar)
                    current = new Scalar(scalar.Anchor, MergeTag, scalar.Value, scalar.Style, scalar.IsPlainImplicit, scalar.IsQuotedImplicit, scalar.Start, scalar.End, scalar.IsKey);
            }
            Current = current;
            return true;
        }
    }

    /// <summary>
    /// Bytes is the length of the node's JSON text. Members holds per-key value sizes for mappings
    /// so that a merge can reuse them.
    /// </summary>
    private readonly record struct Converted(JsonNode? Node, int Bytes, Dictionary<string, int>? Members = null);

    private sealed class Conversion : IDisposable
    {
        /// <summary>
        /// Holds, by reference, the nodes currently being converted. A node reached again while
        /// still on this path fails, so cyclic structures stop.
        /// </summary>
        private readonly HashSet<YamlNode> active = new(ReferenceEqualityComparer.Instance);
        private readonly ArrayBufferWriter<byte> stringBuffer = new(2 * 1024);
        private readonly Utf8JsonWriter stringWriter;
        private int visits;
        private int materializedBytes;

        internal Conversion() => stringWriter = new Utf8JsonWriter(stringBuffer);

        /// <summary>
        /// maximumBytes is the allowance left for this node's JSON text. For example, [1,2] uses
        /// two brackets, one comma and two digits, which is 5 bytes.
        /// </summary>
        internal Converted Convert(YamlNode node, int depth, int maximumBytes)
        {
            Enter(node, depth);
            try
            {
                if (node is YamlMappingNode map) return Mapping(map, depth, maximumBytes);
                if (node is YamlSequenceNode sequence)
                {
                    RequireSize(2, maximumBytes);
                    Charge(2);
                    var array = new JsonArray();
                    var used = 2;
                    foreach (var child in sequence.Children)
                    {
                        // The comma before every element after the first is counted.
                        var separator = array.Count is 0 ? 0 : 1;
                        Charge(separator);
                        var converted = Convert(child, depth + 1, maximumBytes - used - separator);
                        used += separator + converted.Bytes;
                        array.Add(converted.Node);
                    }
                    return new(array, used);
                }
                if (node is not YamlScalarNode { } scalar) throw new InvalidDataException(L.T("configuration.yaml_node_unsupported"));
                var text = scalar.Value;
                // Single and double quoted scalars always stay strings; any other style is tried
                // as null, bool and then integer.
                if (scalar.Style is not (ScalarStyle.SingleQuoted or ScalarStyle.DoubleQuoted))
                {
                    if (text is null or "~" or "null")
                    {
                        RequireSize(4, maximumBytes);
                        Charge(4);
                        return new(null, 4);
                    }
                    // bool.TryParse ignores case, so True also becomes a boolean, while yes stays
                    // a string.
                    if (bool.TryParse(text, out var boolean))
                    {
                        var size = boolean ? 4 : 5;
                        RequireSize(size, maximumBytes);
                        Charge(size);
                        return new(JsonValue.Create(boolean), size);
                    }
                    // The size comes from the reformatted number, so "+007" costs 1 byte. Twenty
                    // characters fit the longest long, its minimum value.
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                    {
                        Span<char> digits = stackalloc char[20];
                        _ = integer.TryFormat(digits, out var length, provider: CultureInfo.InvariantCulture);
                        RequireSize(length, maximumBytes);
                        Charge(length);
                        return new(JsonValue.Create(integer), length);
                    }
                }
                var stringBytes = text is null ? 4 : StringBytes(text);
                RequireSize(stringBytes, maximumBytes);
                Charge(stringBytes);
                return new(JsonValue.Create(text), stringBytes);
            }
            finally { active.Remove(node); }
        }

        private Converted Mapping(YamlMappingNode map, int depth, int maximumBytes)
        {
            RequireSize(2, maximumBytes);
            Charge(2);
            var result = new JsonObject();
            var memberSizes = new Dictionary<string, int>(StringComparer.Ordinal);
            YamlNode? merge = null;
            List<(string Name, YamlNode Value)> explicitMembers = [];
            HashSet<string> explicitNames = new(StringComparer.Ordinal);
            foreach (var pair in map.Children)
            {
                Visit();
                if (pair.Key is not YamlScalarNode { Value: { } name }) throw new InvalidDataException(L.T("configuration.yaml_scalar_key"));
                // The tag comes from MergeTagParser or from an explicit !merge in the text. A
                // mapping takes at most one merge key.
                if (pair.Key.Tag.Equals(MergeTag))
                {
                    if (merge is not null) throw new InvalidDataException(L.T("configuration.yaml_merge_duplicate"));
                    merge = pair.Value;
                    continue;
                }
                if (!explicitNames.Add(name)) throw new InvalidDataException(L.T("configuration.yaml_duplicate"));
                explicitMembers.Add((name, pair.Value));
            }
            var size = 2;
            void Merge(YamlMappingNode sourceMap, int sourceDepth)
            {
                // A source is converted against the whole materialized budget, not this mapping's
                // allowance, because only its missing keys are kept. Those keys are checked
                // against the allowance one by one below.
                var source = Convert(sourceMap, sourceDepth, MaximumMaterializedBytes);
                var sourceJson = (JsonObject)source.Node!;
                foreach (var member in source.Members!)
                {
                    // Keys already present are skipped, so explicit members win, and earlier
                    // sources in a merge list win over later ones.
                    if (result.ContainsKey(member.Key)) continue;
                    // The key costs its quoted text, a colon and a comma when it is not the first
                    // member. For example, {"a":1} costs 2 + 4 + 1 = 7.
                    var keySize = StringBytes(member.Key) + 1 + (result.Count is 0 ? 0 : 1);
                    RequireSize(size + keySize + member.Value, maximumBytes);
                    // Only the key is charged here, because the value was charged while its source
                    // was converted.
                    Charge(keySize);
                    var value = sourceJson[member.Key];
                    // A JsonNode can have only one parent, so the value is detached from the
                    // source before being added.
                    sourceJson.Remove(member.Key);
                    result.Add(member.Key, value);
                    memberSizes.Add(member.Key, member.Value);
                    size += keySize + member.Value;
                }
            }
            foreach (var member in explicitMembers)
            {
                var keySize = StringBytes(member.Name) + 1 + (result.Count is 0 ? 0 : 1);
                RequireSize(size + keySize, maximumBytes);
                Charge(keySize);
                var value = Convert(member.Value, depth + 1, maximumBytes - size - keySize);
                result.Add(member.Name, value.Node);
                memberSizes.Add(member.Name, value.Bytes);
                size += keySize + value.Bytes;
            }
            if (merge is YamlMappingNode sourceMap) Merge(sourceMap, depth + 1);
            else if (merge is YamlSequenceNode sources)
            {
                // The merge list counts as a visit and a depth level, and takes part in the cycle
                // check, like any other node.
                Enter(sources, depth + 1);
                try
                {
                    foreach (var source in sources.Children)
                    {
                        if (source is not YamlMappingNode mapSource) throw new InvalidDataException(L.T("configuration.yaml_merge_source"));
                        Merge(mapSource, depth + 2);
                    }
                }
                finally { active.Remove(sources); }
            }
            else if (merge is not null) throw new InvalidDataException(L.T("configuration.yaml_merge_source"));
            return new(result, size, memberSizes);
        }

        private void Enter(YamlNode node, int depth)
        {
            Visit();
            if (depth > MaximumDepth || !active.Add(node)) throw DepthFailure();
        }

        private void Visit() { if (++visits > MaximumVisits) throw BudgetFailure(); }
        /// <summary>
        /// Comparing against the remaining budget avoids int overflow.
        /// </summary>
        private void Charge(int bytes) { if (bytes < 0 || bytes > MaximumMaterializedBytes - materializedBytes) throw BudgetFailure(); materializedBytes += bytes; }

        private int StringBytes(string value)
        {
            var total = 2;
            for (var start = 0; start < value.Length;)
            {
                // Encoding in chunks of at most 256 characters keeps the reused buffer small.
                var count = Math.Min(256, value.Length - start);
                // A chunk never ends on a high surrogate, so surrogate pairs are measured whole.
                if (start + count < value.Length && char.IsHighSurrogate(value[start + count - 1])) count--;
                stringBuffer.Clear();
                stringWriter.Reset(stringBuffer);
                stringWriter.WriteStringValue(value.AsSpan(start, count));
                stringWriter.Flush();
                // Each chunk is written with its own quotes, which are subtracted here because
                // total already counts them once.
                var encodedBytes = stringBuffer.WrittenCount - 2;
                if (encodedBytes > MaximumMaterializedBytes - total) throw BudgetFailure();
                total += encodedBytes;
                start += count;
            }
            return total;
        }

        public void Dispose() => stringWriter.Dispose();
    }
}
