/*
 * Holds an editable form for one node as a flat JsonObject of field values. The values are filled
 * from node JSON through the NodeSchema mappings for the current protocol, and Generate turns them
 * back into node JSON. The constructor also stores three snapshots: the source node, the JSON
 * generated right after loading, and the loaded values. Merged uses them to apply only the user's
 * edits onto the source node, so keys the form does not model stay in place. IsActive and
 * Condition decide which fields are in play, ValidationErrors checks them, and Build validates
 * before returning the merged node, while Preview skips validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using LocalizationL = Dordator.Client.Localization.L;
using AppX = baa;

namespace Dordator.Client.UI;

internal sealed class NodeSchemaDraft
{
    /// <summary>
    /// Starts as a deep clone of NodeSchema.Defaults, so edits never touch the shared defaults
    /// object; entries are keyed by field id.
    /// </summary>
    private JsonObject values = (JsonObject)NodeSchema.Defaults.DeepClone();
    /// <summary>
    /// original is the loaded node, initialGenerated is what Generate produced right after loading,
    /// and initialValues is the loaded field values. All three stay null for a new draft, which
    /// makes Changed report every field as changed and makes Merged return the generated node
    /// alone.
    /// </summary>
    private JsonObject? original; private JsonObject? initialGenerated; private JsonObject? initialValues;
    /// <summary>
    /// The setter passes the value through NodeSchema.FormProtocol before storing it. Applicable,
    /// Condition, IsActive and the validation switches all read this property, so setting it
    /// changes which mappings apply.
    /// </summary>
    internal string Protocol { get => Text(AppX.dli.SH()); set => SetText(AppX.dli.SH(), NodeSchema.FormProtocol(value)); }
    /// <summary>
    /// Stores the rJ flag as the negation of the default Sh flag, so the pair starts out opposite,
    /// as SetFlag keeps them afterwards.
    /// </summary>
    internal NodeSchemaDraft() { values[AppX.dli.rJ()] = !Flag(AppX.dli.Sh()); }
    /// <summary>
    /// The object initializer runs after the loading constructor and nulls all three snapshots. The
    /// result acts as a new draft filled with the node's values: Merged returns only generated
    /// output, and every field counts as changed.
    /// </summary>
    internal static NodeSchemaDraft NewFrom(JsonObject node) { return new(node) { original = null, initialGenerated = null, initialValues = null }; }
    /// <summary>
    /// Protocol is set first because Applicable and the alias copying in SetText depend on it. The
    /// two loops after that must run in order: flags are loaded first, so conditions that test
    /// flags hold during the full pass.
    /// </summary>
    internal NodeSchemaDraft(JsonObject node) : this()
    {
        Protocol = StringValue(node[AppX.dli.OR()]);
        // If both this check and the next one match, the later SetText wins and oa ends up as Ov.
        if (Boolean(node[AppX.dli.Jr()])) SetText(AppX.dli.oa(), AppX.dli.Jr());
        if (node[AppX.dli.pl()] is JsonObject) SetText(AppX.dli.oa(), AppX.dli.Ov());
        // A plugin name from the node is mapped back to its form value through the Plugins table;
        // a name not in the table is kept as is.
        if (node[AppX.dli.SI()] is JsonValue plugin && plugin.TryGetValue(out string? p)) SetText(AppX.dli.rM(), Decode(Plugins, p));
        // One stored value maps to Si, an empty string maps to OT, and any other value is kept.
        // Generate reverses this when it writes oc.
        if (node[AppX.dli.oc()] is JsonValue version && version.TryGetValue(out string? v)) SetText(AppX.dli.oc(), v == AppX.dli.oE() ? AppX.dli.Si() : v.Length == 0 ? AppX.dli.OT() : v);
        string[] passwordless = [AppX.dli.OV(), AppX.dli.Ou(), AppX.dli.pF()];
        // For the three listed protocols, ob is first taken from the pM key; a later mapping for
        // ob can still overwrite it.
        if (passwordless.Contains(Protocol) && node[AppX.dli.pM()] is JsonValue username && username.TryGetValue(out string? user)) SetText(AppX.dli.ob(), user);
        // First pass: only the two boolean kinds are loaded, and only when their condition holds
        // or is the field's own name.
        foreach (var mapping in Applicable.Where(m => (m.Kind == AppX.dli.Qz() || m.Kind == AppX.dli.oH()) && (Condition(m.Condition) || m.Condition == m.Field)))
            if (Get(node, mapping.Path) is JsonValue value && value.TryGetValue(out bool b)) SetFlag(mapping.Field, b);
        foreach (var mapping in Applicable)
        {
            // A condition that begins with the mapping's own field followed by the SJ or pZ
            // separator tests that field's own value, which is not loaded yet. Such a mapping is
            // loaded even though its condition fails at this point.
            bool conditional = mapping.Condition.StartsWith(mapping.Field + AppX.dli.SJ(), StringComparison.Ordinal) || mapping.Condition.StartsWith(mapping.Field + AppX.dli.pZ(), StringComparison.Ordinal);
            if (!Condition(mapping.Condition) && !conditional) continue;
            // A path missing from the node leaves the field at its default.
            JsonNode? value = Get(node, mapping.Path); if (value is null) continue;
            switch (mapping.Kind)
            {
                // A value that is not a boolean leaves the flag as it is, either from the first
                // pass or from the defaults.
                case var kind when kind == AppX.dli.Qz() || kind == AppX.dli.oH(): if (value is JsonValue valueNode && valueNode.TryGetValue(out bool b)) SetFlag(mapping.Field, b); break;
                case var kind when kind == AppX.dli.Qv(): SetText(mapping.Field, Decode(Ciphers, StringValue(value))); break;
                case var kind when kind == AppX.dli.QY(): SetText(mapping.Field, Decode(VmessCiphers, StringValue(value))); break;
                case var kind when kind == AppX.dli.Sj(): SetText(mapping.Field, Decode(OpenVpnCiphers, StringValue(value))); break;
                // The scalar is stored behind the Sm prefix. Generate and ValidationErrors later
                // read it back, expecting 'v' followed by an integer.
                case var kind when kind == AppX.dli.SK(): SetText(mapping.Field, AppX.dli.Sm() + Scalar(value)); break;
                // Stored in lowercase here; Generate writes it back in uppercase.
                case var kind when kind == AppX.dli.Sk(): SetText(mapping.Field, StringValue(value).ToLowerInvariant()); break;
                case var kind when kind == AppX.dli.Sl(): SetText(mapping.Field, Decode(IpVersions, StringValue(value))); break;
                // Array items are rendered with Scalar and joined with bn; a plain string is kept
                // as is.
                case var kind when kind == AppX.dli.SM() || kind == AppX.dli.SL(): SetText(mapping.Field, value is JsonArray array ? string.Join(AppX.dli.bn(), array.Select(Scalar)) : StringValue(value)); break;
                // A header value that is not an object is skipped and the field keeps its default.
                case var kind when kind == AppX.dli.QA() || kind == AppX.dli.rL(): if (value is not JsonObject headersValue) break; SetText(mapping.Field, HeaderText(headersValue)); break;
                default: SetText(mapping.Field, Scalar(value)); break;
            }
        }
        // For these protocols and transports, the transport's header object is split into two
        // fields: QC takes the Qc entry, and Sn takes the remaining headers as text.
        if (passwordless.Contains(Protocol) && Text(AppX.dli.ob()) is var transport && (transport == AppX.dli.Bc() || transport == AppX.dli.Ow() || transport == AppX.dli.Oy()))
        {
            string name = Text(AppX.dli.ob()) == AppX.dli.Bc() ? AppX.dli.pO() : AppX.dli.pm();
            if (Get(node, name + AppX.dli.SN()) is JsonObject transportObject && transportObject[AppX.dli.Qc()] is JsonNode headerNode)
            {
                SetText(AppX.dli.QC(), headerNode is JsonArray arr ? string.Join(AppX.dli.bn(), arr.Select(Scalar)) : Scalar(headerNode));
                SetText(AppX.dli.Sn(), HeaderText(transportObject, true));
            }
        }
        // The snapshots are taken after every field is set. An untouched field then yields the
        // same Generate output as initialGenerated, so it causes no difference in Merged, even if
        // Generate writes it differently from the raw node.
        original = (JsonObject)node.DeepClone(); initialGenerated = Generate(); initialValues = (JsonObject)values.DeepClone();
    }
    /// <summary>
    /// Empties the values and the snapshots in place without nulling the snapshots. After this,
    /// Changed compares against an empty object, so a field counts as changed once it holds any
    /// value again.
    /// </summary>
    internal void Clear() { values.Clear(); original?.Clear(); initialGenerated?.Clear(); initialValues?.Clear(); }
    public override string ToString() => AppX.dli.SO();
    /// <summary>
    /// A missing value or one that is not a string reads as x().
    /// </summary>
    internal string Text(string key) => values[key] is JsonValue value && value.TryGetValue(out string? text) ? text : AppX.dli.x();
    private string Clean(string key) => Text(key).Trim();
    /// <summary>
    /// A missing value or one that is not a boolean reads as false.
    /// </summary>
    internal bool Flag(string key) => values[key] is JsonValue value && value.TryGetValue(out bool flag) && flag;
    /// <summary>
    /// Under protocol pG, a key listed in AnyTlsAliases also writes the same value to its alias, so
    /// the two fields stay equal.
    /// </summary>
    internal void SetText(string key, string value) { values[key] = value; if (Protocol == AppX.dli.pG() && AnyTlsAliases.TryGetValue(key, out string? alias)) values[alias] = value; }
    /// <summary>
    /// The rJ and Sh flags are kept opposite: setting either one writes the negated value to the
    /// other.
    /// </summary>
    internal void SetFlag(string key, bool value) { values[key] = value; if (key == AppX.dli.rJ()) values[AppX.dli.Sh()] = !value; if (key == AppX.dli.Sh()) values[AppX.dli.rJ()] = !value; }
    /// <summary>
    /// Uses JSON deep equality against the loaded value, so a field that is edited and then set
    /// back counts as unchanged.
    /// </summary>
    private bool Changed(string key) => initialValues is null || !JsonNode.DeepEquals(initialValues[key], values[key]);
    /// <summary>
    /// Re-evaluated on every use, so it always follows the current Protocol.
    /// </summary>
    private IEnumerable<NodeSchema.Mapping> Applicable => NodeSchema.Mappings.Where(m => m.Applies(Protocol));
    /// <summary>
    /// When rM is OT but Sd is not OT, the plugin counts as So; otherwise the rM text is used.
    /// Condition uses this for the SI key, and Generate writes it.
    /// </summary>
    private string EffectivePlugin => Text(AppX.dli.rM()) == AppX.dli.OT() && Text(AppX.dli.Sd()) != AppX.dli.OT() ? AppX.dli.So() : Text(AppX.dli.rM());
    private string[] UnsupportedPaths => UnsupportedFor(Protocol);
    /// <summary>
    /// Lists the normalized top-level paths that are unsupported per protocol; any protocol not
    /// named gets an empty array.
    /// </summary>
    internal static string[] UnsupportedFor(string protocol) => protocol == AppX.dli.qq() ? [AppX.dli.SP(), AppX.dli.oi(), AppX.dli.Sp(), AppX.dli.SQ()] : protocol == AppX.dli.pH() || protocol == AppX.dli.pg() ? [AppX.dli.oi()] : protocol == AppX.dli.JM() ? [AppX.dli.Sq()] : [];
    /// <summary>
    /// Turns "Some_Key" into "some-key", so spelling variants of a key compare equal.
    /// </summary>
    private static string Normalize(string key) => key.ToLowerInvariant().Replace('_', '-');
    /// <summary>
    /// Lists the top-level keys of the merged output whose normalized names are unsupported,
    /// sorted. ValidationErrors reports this list.
    /// </summary>
    internal string[] UnsupportedOptions => Merged().Select(x => x.Key).Where(k => UnsupportedPaths.Contains(Normalize(k))).Order().ToArray();
    /// <summary>
    /// JM with SR has its own message. Otherwise a message is returned when the field maps to an
    /// unsupported path, and null when it does not.
    /// </summary>
    internal string? UnsupportedReason(string key) { if (Protocol == AppX.dli.JM() && key == AppX.dli.SR()) return LocalizationL.T(AppX.dli.SS()); return Applicable.Any(m => m.Field == key && UnsupportedPaths.Contains(m.Path)) ? LocalizationL.T(AppX.dli.Sr()) : null; }
    /// <summary>
    /// Three protocols accept a fixed set of transports, each set including the empty string; every
    /// other protocol accepts any transport.
    /// </summary>
    internal bool SupportsTransport(string transport)
    {
        if (Protocol == AppX.dli.Ou()) return transport == AppX.dli.Ss() || transport == AppX.dli.dn() || transport == AppX.dli.Bc() || transport == AppX.dli.JR() || transport == AppX.dli.Ow() || transport == AppX.dli.ST() || transport == AppX.dli.Ox() || transport == AppX.dli.Oy() || transport == AppX.dli.St() || transport == "";
        if (Protocol == AppX.dli.OV()) return transport == AppX.dli.dn() || transport == AppX.dli.Bc() || transport == AppX.dli.JR() || transport == AppX.dli.Ow() || transport == AppX.dli.Ox() || transport == AppX.dli.Oy() || transport == AppX.dli.SU() || transport == "";
        if (Protocol == AppX.dli.pF()) return transport == "" || transport == AppX.dli.JR() || transport == AppX.dli.Ow() || transport == AppX.dli.Ox() || transport == AppX.dli.Oy();
        return true;
    }
    /// <summary>
    /// Drops unsupported top-level keys from the original snapshot and blanks the fields mapped to
    /// unsupported paths. Merged then no longer carries those keys, and UnsupportedOptions becomes
    /// empty.
    /// </summary>
    internal void RemoveUnsupportedOptions() { if (original is not null) foreach (string key in original.Select(x => x.Key).Where(k => UnsupportedPaths.Contains(Normalize(k))).ToArray()) original.Remove(key); foreach (var mapping in Applicable.Where(m => UnsupportedPaths.Contains(m.Path))) SetText(mapping.Field, AppX.dli.x()); }
    /// <summary>
    /// The early checks can only return false, so each one vetoes the key. After them, specific
    /// keys get fixed protocol rules. Any other key is active when an applicable mapping has it and
    /// that mapping's condition holds or is the key itself.
    /// </summary>
    internal bool IsActive(string key)
    {
        if (key == AppX.dli.oF() || key == AppX.dli.Su())
        {
            if ((Protocol == AppX.dli.OV() || Protocol == AppX.dli.Ou() || Protocol == AppX.dli.Bc()) && Text(AppX.dli.oa()) == AppX.dli.OT()) return false;
            if ((Protocol == AppX.dli.pf() && !Flag(AppX.dli.rI())) || (Protocol == AppX.dli.re() && !Flag(AppX.dli.SV()))) return false;
        }
        if ((key == AppX.dli.Sv() || key == AppX.dli.SW()) && !Flag(AppX.dli.Sw())) return false;
        if (key == AppX.dli.SW() && Clean(AppX.dli.Sv()).Length > 0) return false;
        // Keys with the SX prefix, other than the Sx switch itself, are inactive while Sx is off.
        if (key.StartsWith(AppX.dli.SX(), StringComparison.Ordinal) && key != AppX.dli.Sx() && !Flag(AppX.dli.Sx())) return false;
        // These keys are inactive while Sh is set; because SetFlag keeps the pair opposite, that
        // is the same as rJ being clear.
        if ((key == AppX.dli.SY() || key == AppX.dli.Sy() || key == AppX.dli.SZ() || key == AppX.dli.Sz() || key == AppX.dli.sA()) && Flag(AppX.dli.Sh())) return false;
        if (Protocol == AppX.dli.qm())
        {
            if (key == AppX.dli.sa() && EffectivePlugin != AppX.dli.sB() && EffectivePlugin != AppX.dli.sb()) return false;
            if ((EffectivePlugin == AppX.dli.sC() || EffectivePlugin == AppX.dli.sc()) && !Flag(AppX.dli.sD()) && (key == AppX.dli.sd() || key == AppX.dli.se() || key == AppX.dli.Sw() || key == AppX.dli.Sv() || key == AppX.dli.SW() || key == AppX.dli.sE() || key == AppX.dli.sF())) return false;
        }
        if (key == AppX.dli.SH()) return true;
        if (key == AppX.dli.oa()) return Protocol == AppX.dli.OV() || Protocol == AppX.dli.Ou() || Protocol == AppX.dli.Bc();
        if (key == AppX.dli.oc()) return Protocol == AppX.dli.OV();
        if (key == AppX.dli.rM() || key == AppX.dli.Sd()) return Protocol == AppX.dli.qm();
        if (key == AppX.dli.sf()) return Protocol == AppX.dli.ql();
        if (key == AppX.dli.sG()) return Protocol == AppX.dli.JM();
        if (key == AppX.dli.sg() || key == AppX.dli.sH()) return Protocol == AppX.dli.pG();
        if (key == AppX.dli.QC())
            return (Protocol == AppX.dli.OV() || Protocol == AppX.dli.pF() || Protocol == AppX.dli.Ou()) && Text(AppX.dli.ob()) is var transport && (transport == AppX.dli.Bc() || transport == AppX.dli.dn() || transport == AppX.dli.Ow() || transport == AppX.dli.Oy() || transport == AppX.dli.SU());
        return Applicable.Any(m => m.Field == key && (Condition(m.Condition) || m.Condition == key));
    }
    /// <summary>
    /// An empty expression holds. Ov has its own rule. "a&lt;SJ&gt;b" holds when field a differs
    /// from b. "a=b|c" holds when field a is one of the listed values, with Pb meaning blank. Any
    /// other expression is read as a flag. The SJ form is tested before '=', so an expression
    /// containing both is treated as the SJ form.
    /// </summary>
    private bool Condition(string expression)
    {
        if (expression.Length == 0) return true;
        if (expression == AppX.dli.Ov())
            return Protocol == AppX.dli.pF() ? Clean(AppX.dli.sh()).Length > 0 || Clean(AppX.dli.sI()).Length > 0 || Text(AppX.dli.oa()) == AppX.dli.Ov() : Text(AppX.dli.oa()) == AppX.dli.Ov();
        if (expression.Contains(AppX.dli.SJ(), StringComparison.Ordinal)) { string[] parts = expression.Split(AppX.dli.SJ(), 2, StringSplitOptions.None); return Text(parts[0]) != parts[1]; }
        if (expression.Contains('='))
        {
            string[] parts = expression.Split('=', 2);
            if (parts[1] == AppX.dli.Pb()) return Clean(parts[0]).Length == 0;
            // Example: "k=a|b" holds when Text("k") is "a" or "b". For the SI key, EffectivePlugin
            // is compared instead of the raw text.
            return parts[1].Split('|').Contains(parts[0] == AppX.dli.SI() ? EffectivePlugin : Text(parts[0]));
        }
        return Flag(expression);
    }
    /// <summary>
    /// Collects every message instead of stopping at the first one; duplicates are removed before
    /// returning.
    /// </summary>
    internal string[] ValidationErrors()
    {
        List<string> errors = [];
        // A key whose trimmed text is empty adds its label followed by a fixed message.
        void required(params string[] keys) { foreach (string key in keys) if (Clean(key).Length == 0) errors.Add(Label(key) + LocalizationL.T(AppX.dli.aUE())); }
        required(AppX.dli.Og());
        if (Clean(AppX.dli.Og()).Any(char.IsControl)) errors.Add(LocalizationL.T(AppX.dli.si()));
        // With an unknown protocol, the checks that depend on protocol mappings are skipped, and
        // one more message is appended to those found so far.
        if (!NodeSchema.Data.ProtocolNames.Contains(Protocol)) return [.. errors, LocalizationL.T(AppX.dli.sJ())];
        if (Protocol != AppX.dli.JM())
        {
            required(AppX.dli.sj());
            // The port must be an invariant-culture integer from 1 to 65535; "0", "65536" and
            // "80a" all fail.
            if (!int.TryParse(Clean(AppX.dli.QN()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port is < 1 or > 65535) errors.Add(LocalizationL.T(AppX.dli.sK()));
            switch (Protocol)
            {
                case var protocol when protocol == AppX.dli.OV() || protocol == AppX.dli.Ou(): required(AppX.dli.Qu()); if (Text(AppX.dli.oa()) == AppX.dli.Ov()) required(AppX.dli.oF(), AppX.dli.sh()); break;
                case var protocol when protocol == AppX.dli.pF(): required(AppX.dli.Qw()); break;
                case var protocol when protocol == AppX.dli.qm(): required(AppX.dli.QX()); break;
                case var protocol when protocol == AppX.dli.ql(): required(AppX.dli.sk()); break;
                case var protocol when protocol == AppX.dli.qq(): required(AppX.dli.sL()); break;
                case var protocol when protocol == AppX.dli.pG() || protocol == AppX.dli.pH(): required(AppX.dli.Qt()); break;
                case var protocol when protocol == AppX.dli.qk() || protocol == AppX.dli.qp(): required(AppX.dli.sl(), AppX.dli.sh(), AppX.dli.se()); break;
                // Qu and Qt are required only while sM is blank.
                case var protocol when protocol == AppX.dli.pg(): if (Clean(AppX.dli.sM()).Length == 0) required(AppX.dli.Qu(), AppX.dli.Qt()); break;
                case var protocol when protocol == AppX.dli.qn(): required(AppX.dli.Qt(), AppX.dli.sm(), AppX.dli.sN(), AppX.dli.sn()); break;
                case var protocol when protocol == AppX.dli.qo(): required(AppX.dli.Qs()); break;
                case var protocol when protocol == AppX.dli.qM() || protocol == AppX.dli.qN(): required(AppX.dli.Qs(), AppX.dli.Qt()); break;
                case var protocol when protocol == AppX.dli.qL(): required(AppX.dli.sO(), AppX.dli.so(), AppX.dli.sP(), AppX.dli.sp(), AppX.dli.sQ()); break;
                // Also reports an error when Qs is blank and either sr or sS is blank.
                case var protocol when protocol == AppX.dli.qR(): required(AppX.dli.sq(), AppX.dli.sR()); if (Clean(AppX.dli.Qs()).Length == 0 && (Clean(AppX.dli.sr()).Length == 0 || Clean(AppX.dli.sS()).Length == 0)) errors.Add(LocalizationL.T(AppX.dli.ss())); break;
            }
        }
        foreach (var mapping in Applicable.Where(m => Condition(m.Condition) && !UnsupportedPaths.Contains(m.Path)))
        {
            // Skipped when neither the protocol nor the field changed and the source node already
            // had a value at the path. Values loaded from an existing node are therefore not
            // rejected by the format checks.
            if (!Changed(AppX.dli.SH()) && !Changed(mapping.Field) && original is not null && Get(original, mapping.Path) is not null) continue;
            string value = Clean(mapping.Field);
            if (value.Length == 0) continue;
            // A changed field is reported here when ParentsEditable finds a non-object value along
            // its path in the source node.
            if (Changed(mapping.Field) && original is not null && !ParentsEditable(original, mapping.Path)) { errors.Add(Label(mapping.Field) + LocalizationL.T(AppX.dli.sT())); continue; }
            switch (mapping.Kind)
            {
                case var kind when kind == AppX.dli.st(): if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) errors.Add(Label(mapping.Field) + LocalizationL.T(AppX.dli.sU())); break;
                // Each comma-separated item must parse as a byte with no sign. "1, 2,300" fails on
                // 300, and "1,,2" fails on the empty item.
                case var kind when kind == AppX.dli.SL(): if (value.Split(',').Any(x => !byte.TryParse(x.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))) errors.Add(Label(mapping.Field) + LocalizationL.T(AppX.dli.su())); break;
                case var kind when kind == AppX.dli.QA() || kind == AppX.dli.rL(): errors.AddRange(HeaderErrors(Text(mapping.Field))); break;
                // Requires 'v' followed by an integer: "v2" passes, "2" fails.
                case var kind when kind == AppX.dli.SK(): if (!(value.StartsWith('v') && long.TryParse(value.AsSpan(1), out _))) errors.Add(LocalizationL.T(AppX.dli.sV())); break;
            }
        }
        // For Ou, sv must parse as a long.
        if (Protocol == AppX.dli.Ou() && !long.TryParse(Clean(AppX.dli.sv()), out _)) errors.Add(LocalizationL.T(AppX.dli.sW()));
        // The transport is checked only when the protocol or ob changed, so a loaded node keeps an
        // unlisted transport until one of those is edited.
        if ((Changed(AppX.dli.SH()) || Changed(AppX.dli.ob())) && !SupportsTransport(Text(AppX.dli.ob()))) errors.Add(LocalizationL.T(AppX.dli.sw()));
        // Reports an error when QC is set and the Sn headers also contain a header named QC,
        // ignoring case. This is checked only for these transports and only after either field
        // changed.
        if ((Protocol == AppX.dli.OV() || Protocol == AppX.dli.pF() || Protocol == AppX.dli.Ou()) && Text(AppX.dli.ob()) is var transport && (transport == AppX.dli.Bc() || transport == AppX.dli.Ow() || transport == AppX.dli.Oy()) && Clean(AppX.dli.QC()).Length > 0 && (Changed(AppX.dli.QC()) || Changed(AppX.dli.Sn())) && Headers(Text(AppX.dli.Sn()), false).Any(x => x.Key.Equals(AppX.dli.QC(), StringComparison.OrdinalIgnoreCase))) errors.Add(LocalizationL.T(AppX.dli.sX()));
        string[] extra = UnsupportedOptions; if (extra.Length > 0) errors.Add(LocalizationL.T(AppX.dli.sx()) + string.Join(AppX.dli.sY(), extra) + LocalizationL.T(AppX.dli.sy()));
        return [.. errors.Distinct()];
    }
    /// <summary>
    /// Throws with all messages joined by bB; Preview returns the same merge without validating.
    /// </summary>
    internal JsonObject Build() { string[] errors = ValidationErrors(); if (errors.Length > 0) throw new InvalidOperationException(string.Join(AppX.dli.bB(), errors)); return Merged(); }
    internal JsonObject Preview() => Merged();
    private JsonObject Merged()
    {
        JsonObject generated = Generate();
        // A draft without snapshots has nothing to merge into, so the generated node is the
        // result.
        if (original is null || initialGenerated is null) return generated;
        JsonObject result = ApplyChanges(original, initialGenerated, generated);
        // A changed field that yields nothing in both the initial and the current output gives
        // ApplyChanges no difference, so a value still in the source node at that path would
        // survive. It is removed here.
        foreach (var mapping in Applicable.Where(m => Condition(m.Condition) && Changed(m.Field)))
            if (Get(initialGenerated, mapping.Path) is null && Get(generated, mapping.Path) is null) Remove(result, mapping.Path);
        return result;
    }
    private JsonObject Generate()
    {
        JsonObject node = new() { [AppX.dli.OR()] = NodeSchema.WireProtocol(Protocol) };
        foreach (var mapping in Applicable.Where(m => Condition(m.Condition) && !UnsupportedPaths.Contains(m.Path)))
        {
            string value = Clean(mapping.Field);
            // Empty or unparsable values convert to null and are not written. The oH kind writes
            // only true and omits false. The SK kind falls back to 2 when the text is not 'v'
            // followed by digits.
            JsonNode? converted = mapping.Kind switch
            {
                var kind when kind == AppX.dli.Qz() => JsonValue.Create(Flag(mapping.Field)), var kind when kind == AppX.dli.oH() => Flag(mapping.Field) ? JsonValue.Create(true) : null,
                var kind when kind == AppX.dli.st() => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) ? JsonValue.Create(number) : null,
                var kind when kind == AppX.dli.SM() => Array(Csv(Text(mapping.Field))), var kind when kind == AppX.dli.SL() => ByteArray(value),
                var kind when kind == AppX.dli.QA() => Nonempty(Headers(Text(mapping.Field), false)), var kind when kind == AppX.dli.rL() => Nonempty(Headers(Text(mapping.Field), arrays: true)),
                var kind when kind == AppX.dli.sZ() => JsonValue.Create(Text(mapping.Field) == AppX.dli.Jr() ? AppX.dli.Jr() : AppX.dli.Bc()),
                var kind when kind == AppX.dli.Qv() => JsonValue.Create(Encode(Ciphers, Text(mapping.Field))),
                var kind when kind == AppX.dli.QY() => JsonValue.Create(Encode(VmessCiphers, Text(mapping.Field))),
                var kind when kind == AppX.dli.Sj() => JsonValue.Create(Encode(OpenVpnCiphers, Text(mapping.Field))),
                var kind when kind == AppX.dli.SK() => JsonValue.Create(value.StartsWith('v') && long.TryParse(value.AsSpan(1), out long version) ? version : 2L),
                var kind when kind == AppX.dli.Sk() => JsonValue.Create(value.ToUpperInvariant()), var kind when kind == AppX.dli.Sl() => JsonValue.Create(Encode(IpVersions, Text(mapping.Field))),
                _ => value.Length == 0 ? null : JsonValue.Create(value)
            };
            if (converted is not null) Put(node, mapping.Path, converted);
        }
        // For these three protocols, oa set to Jr or Ov writes the Jr key as true; otherwise the
        // key is not written.
        if ((Protocol == AppX.dli.OV() || Protocol == AppX.dli.Ou() || Protocol == AppX.dli.Bc()) && (Text(AppX.dli.oa()) == AppX.dli.Jr() || Text(AppX.dli.oa()) == AppX.dli.Ov())) node[AppX.dli.Jr()] = true;
        // Reverses the oc mapping done while loading: Si goes back to the stored value it came
        // from.
        if (Protocol == AppX.dli.OV() && Text(AppX.dli.oc()) != AppX.dli.OT()) node[AppX.dli.oc()] = Text(AppX.dli.oc()) == AppX.dli.Si() ? AppX.dli.oE() : Text(AppX.dli.oc());
        if (Protocol == AppX.dli.qm() && EffectivePlugin != AppX.dli.OT()) node[AppX.dli.SI()] = Encode(Plugins, EffectivePlugin);
        // When oh is empty, pg gets a one-item default array.
        if (Protocol == AppX.dli.pg() && Text(AppX.dli.oh()).Length == 0) node[AppX.dli.oh()] = new JsonArray(AppX.dli.dO());
        if (Protocol == AppX.dli.pG())
        {
            // oi takes sa if it is non-blank, else sg, else Qd.
            node[AppX.dli.oi()] = Clean(AppX.dli.sa()).Length > 0 ? Clean(AppX.dli.sa()) : Clean(AppX.dli.sg()).Length > 0 ? Clean(AppX.dli.sg()) : AppX.dli.Qd();
            // oh falls back to sH; if neither yields any entries, a two-item default list is
            // written.
            string[] protocols = Csv(Text(AppX.dli.oh()).Length == 0 ? Text(AppX.dli.sH()) : Text(AppX.dli.oh()));
            node[AppX.dli.oh()] = Array(protocols.Length == 0 ? [AppX.dli.dn(), AppX.dli.sz()] : protocols);
        }
        if ((Protocol == AppX.dli.OV() || Protocol == AppX.dli.pF() || Protocol == AppX.dli.Ou()) && Clean(AppX.dli.QC()).Length > 0 && Text(AppX.dli.ob()) is var transport && (transport == AppX.dli.Bc() || transport == AppX.dli.Ow() || transport == AppX.dli.Oy()))
        {
            string name = Text(AppX.dli.ob()) == AppX.dli.Bc() ? AppX.dli.Ta() : AppX.dli.TA();
            // The host value is written only when the transport object has no key equal to QC,
            // ignoring case. Bc gets an array split from the comma list; the other transports get
            // a single string.
            if (Get(node, name) is not JsonObject transportObject || !transportObject.Any(x => x.Key.Equals(AppX.dli.QC(), StringComparison.OrdinalIgnoreCase)))
                Put(node, name + AppX.dli.TB(), Text(AppX.dli.ob()) == AppX.dli.Bc() ? Array(Csv(Text(AppX.dli.QC()))) : JsonValue.Create(Clean(AppX.dli.QC())));
        }
        return node;
    }
    /// <summary>
    /// Searches common fields, then protocol fields, then group fields, and returns the first
    /// match's label; an unknown key is returned as its own label.
    /// </summary>
    internal static string Label(string key) => NodeSchema.Data.Common.Concat(NodeSchema.Data.Protocols.Values.SelectMany(p => p.Fields)).Concat(NodeSchema.Data.Groups.SelectMany(g => g.Fields)).FirstOrDefault(f => f.Id == key)?.Label ?? key;
    private static JsonNode? Nonempty(JsonObject obj) => obj.Count == 0 ? null : obj;
    private static string StringValue(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : AppX.dli.x();
    private static bool Boolean(JsonNode? node) => node is JsonValue value && value.TryGetValue(out bool flag) && flag;
    /// <summary>
    /// A string value is returned as is; any other JsonValue uses ToString, so the number 443 gives
    /// "443". Arrays, objects and null give x().
    /// </summary>
    private static string Scalar(JsonNode? node) { if (node is not JsonValue) return AppX.dli.x(); string text = StringValue(node); return text is { Length: > 0 } ? text : node.ToString(); }
    /// <summary>
    /// Example: " a, ,b " gives ["a", "b"].
    /// </summary>
    private static string[] Csv(string text) => [.. text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)];
    /// <summary>
    /// Returns null for no items, so callers leave the key out instead of writing an empty array.
    /// </summary>
    private static JsonArray? Array(string[] values) => values.Length == 0 ? null : new JsonArray([.. values.Select(x => (JsonNode?)JsonValue.Create(x))]);
    /// <summary>
    /// Invalid items are dropped without error: "1,x,300,2" gives [1, 2]. Returns null when no item
    /// is valid.
    /// </summary>
    private static JsonArray? ByteArray(string text) { var values = Csv(text).Select(x => byte.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out byte b) ? (byte?)b : null).Where(x => x.HasValue).ToArray(); return values.Length == 0 ? null : new JsonArray([.. values.Select(x => (JsonNode?)JsonValue.Create(x!.Value))]); }
    /// <summary>
    /// Headers are sorted by name with ordinal comparison, and array values are joined with bn.
    /// excludeHost drops only the key that is exactly Qc.
    /// </summary>
    private static string HeaderText(JsonObject headers, bool excludeHost = false) => string.Join(AppX.dli.bB(), headers.Where(x => !excludeHost || x.Key != AppX.dli.Qc()).OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + AppX.dli.aUD() + (x.Value is JsonArray arr ? string.Join(AppX.dli.bn(), arr.Select(Scalar)) : Scalar(x.Value))));
    /// <summary>
    /// Dv is replaced with bB before splitting on '\n'. Each line splits at its first colon, so
    /// values may contain colons; lines without a colon or with an empty name are skipped, and a
    /// repeated name keeps the last line. With arrays, "A: x, y" gives ["x","y"], and a value with
    /// no comma items becomes a one-item array holding the raw value.
    /// </summary>
    private static JsonObject Headers(string text, bool arrays) { JsonObject result = []; foreach (string line in text.Replace(AppX.dli.Dv(), AppX.dli.bB(), StringComparison.Ordinal).Split('\n')) { int separator = line.IndexOf(':'); if (separator < 0) continue; string name = line[..separator].Trim(); string value = line[(separator + 1)..].Trim(); if (name.Length == 0) continue; string[] values = Csv(value); result[name] = arrays ? Array(values.Length == 0 ? [value] : values) : JsonValue.Create(value); } return result; }
    private static IEnumerable<string> HeaderErrors(string text)
    {
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        // Yields lazily and ignores blank lines; one line can yield both a name message and a
        // value message.
        foreach (string rawLine in text.Replace(AppX.dli.Dv(), AppX.dli.bB(), StringComparison.Ordinal).Split('\n').Where(x => x.Trim().Length > 0))
        {
            int separator = rawLine.IndexOf(':');
            if (separator < 0) { yield return LocalizationL.T(AppX.dli.aUe()); continue; }
            string name = rawLine[..separator].Trim();
            // Every character of the name must occur in aUd. Duplicate names are detected ignoring
            // case.
            if (name.Length == 0 || name.Any(c => !AppX.dli.aUd().Contains(c))) yield return LocalizationL.T(AppX.dli.aUF());
            else if (!names.Add(name)) yield return LocalizationL.T(AppX.dli.aUf());
            // Flags control characters other than tab, and DEL (0x7f), anywhere in the value.
            if (rawLine[(separator + 1)..].Any(c => (c < ' ' && c != '\t') || c == 0x7f)) yield return LocalizationL.T(AppX.dli.aUG());
        }
    }
    /// <summary>
    /// Follows a dot-separated path and returns null as soon as a step is missing or is not an
    /// object.
    /// </summary>
    private static JsonNode? Get(JsonObject node, string path) { JsonNode? current = node; foreach (string part in path.Split('.')) { if (current is not JsonObject obj) return null; current = obj[part]; } return current; }
    /// <summary>
    /// Walks every segment except the last. A missing step returns true because Put creates it, and
    /// a non-object step returns false. Example: "a.b.c" where a is a string gives false.
    /// </summary>
    private static bool ParentsEditable(JsonObject node, string path) { JsonNode? current = node; foreach (string part in path.Split('.')[..^1]) { if (current is null) return true; if (current is not JsonObject obj) return false; current = obj[part]; } return current is null or JsonObject; }
    /// <summary>
    /// Creates missing intermediate objects, and replaces non-object ones with new objects, before
    /// setting the leaf.
    /// </summary>
    private static void Put(JsonObject node, string path, JsonNode value) { string[] parts = path.Split('.'); JsonObject parent = node; foreach (string part in parts[..^1]) { if (parent[part] is not JsonObject m) parent[part] = new JsonObject(); parent = (JsonObject)parent[part]!; } parent[parts[^1]] = value; }
    /// <summary>
    /// Recurses into child objects and removes parents left empty: removing "a.b" from {a:{b:1}}
    /// leaves {}.
    /// </summary>
    private static void Remove(JsonObject node, string path) { string[] parts = path.Split('.', 2); if (parts.Length == 1) { node.Remove(path); } else if (node[parts[0]] is JsonObject child) { Remove(child, parts[1]); if (child.Count == 0) node.Remove(parts[0]); } }
    /// <summary>
    /// Three-way merge that starts from a clone of original and changes only keys where before and
    /// after differ. Example: original {a:1,x:9}, before {a:1}, after {a:2} gives {a:2,x:9}.
    /// </summary>
    private static JsonObject ApplyChanges(JsonObject original, JsonObject before, JsonObject after)
    {
        JsonObject result = (JsonObject)original.DeepClone();
        foreach (string key in before.Select(x => x.Key).Union(after.Select(x => x.Key), StringComparer.Ordinal))
        {
            if (JsonNode.DeepEquals(before[key], after[key])) continue;
            // An object in after is merged recursively so that original-only subkeys survive; a
            // result that ends up empty removes the key.
            if (after[key] is JsonObject afterChild)
            {
                JsonObject existingChild = original[key] as JsonObject ?? [];
                JsonObject beforeChild = before[key] as JsonObject ?? [];
                JsonObject merged = ApplyChanges(existingChild, beforeChild, afterChild);
                if (merged.Count == 0) result.Remove(key);
                else result[key] = merged;
            }
            else if (!after.ContainsKey(key) && before[key] is JsonObject deletedChild && original[key] is JsonObject currentChild &&
                ApplyChanges(currentChild, deletedChild, []) is { Count: > 0 } retainedChild)
                result[key] = retainedChild;
            else if (!after.ContainsKey(key)) result.Remove(key);
            else result[key] = after[key]?.DeepClone();
        }
        return result;
    }
    /// <summary>
    /// Encode looks up the form value and passes unmapped values through. Decode scans the values
    /// in order and returns the first matching key, or the input unchanged.
    /// </summary>
    private static string Encode(IReadOnlyDictionary<string, string> map, string value) => map.TryGetValue(value, out string? encoded) ? encoded : value;
    private static string Decode(IReadOnlyDictionary<string, string> map, string value) => map.FirstOrDefault(x => x.Value == value).Key ?? value;
    /// <summary>
    /// Splits each entry at its first '='; a duplicate left side makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Map(params string[] entries) => entries.Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => x[1], StringComparer.Ordinal);
    /// <summary>
    /// Used by SetText to copy a field's value to its alias under protocol pG.
    /// </summary>
    private static readonly Dictionary<string, string> AnyTlsAliases = Map(AppX.dli.Tb(), AppX.dli.TC(), AppX.dli.Tc(), AppX.dli.TD());
    private static readonly Dictionary<string, string> Plugins = Map(AppX.dli.Td(), AppX.dli.TE(), AppX.dli.Te(), AppX.dli.TF(), AppX.dli.Tf(), AppX.dli.TG(), AppX.dli.Tg());
    private static readonly Dictionary<string, string> IpVersions = Map(AppX.dli.TH(), AppX.dli.Th(), AppX.dli.TI(), AppX.dli.Ti(), AppX.dli.TJ(), AppX.dli.Tj());
    private static readonly Dictionary<string, string> VmessCiphers = Map(AppX.dli.TK(), AppX.dli.Td(), AppX.dli.Tk(), AppX.dli.TL(), AppX.dli.Tl());
    private static readonly Dictionary<string, string> OpenVpnCiphers = Map(AppX.dli.TM(), AppX.dli.Tm(), AppX.dli.TN(), AppX.dli.Tn(), AppX.dli.TO(), AppX.dli.To());
    private static readonly Dictionary<string, string> Ciphers = Map(AppX.dli.Td(), AppX.dli.TP(), AppX.dli.Tp(), AppX.dli.TQ(), AppX.dli.Tq(), AppX.dli.TR(), AppX.dli.Tr(), AppX.dli.TL(), AppX.dli.TS(), AppX.dli.Ts(), AppX.dli.TT(), AppX.dli.Tt(), AppX.dli.TU(), AppX.dli.Tu(), AppX.dli.TV(), AppX.dli.Tv(), AppX.dli.TW(), AppX.dli.Tw(), AppX.dli.TX(), AppX.dli.Tx(), AppX.dli.TY(), AppX.dli.Ty(), AppX.dli.TZ(), AppX.dli.Tz(), AppX.dli.tA(), AppX.dli.ta(), AppX.dli.tB(), AppX.dli.tb(), AppX.dli.tC(), AppX.dli.tc(), AppX.dli.tD(), AppX.dli.td(), AppX.dli.tE(), AppX.dli.te());
}
