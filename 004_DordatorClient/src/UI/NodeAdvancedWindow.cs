/*
 * Builds the advanced-settings dialog for one node and writes the edited settings back through the
 * caller's apply callback. It edits a deep copy of the node, reads its field values once, and
 * fills choice and text fields from them. It shows or hides fields and rebuilds the explanatory
 * note whenever security or transport changes. On submit it merges the form values into the copy,
 * asks for confirmation if security fields would be removed, and rechecks that the dialog is still
 * visible and current at every step. A model subscription blanks and locks the form once current()
 * reports false, and closing the form removes that subscription and clears the copied data.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

using AdvancedTexts = Dordator.Client.Localization.L.NodeAdvanced;

namespace Dordator.Client.UI;

internal static class NodeAdvancedWindow {
    internal static FormDialog CreateDialog(Window owner, JsonObject node, Action<JsonObject> apply, Func<bool> current, MainViewModel model, Func<IReadOnlyList<string>, bool>? confirmRemoval = null) {
        // A deep copy, so edits never touch the caller's node; only the merged result reaches
        // apply.
        JsonObject original = (JsonObject)node.DeepClone();
        NodeEditorFields.Fields initial = NodeEditorFields.Read(original);
        string protocol = NodeEditorFields.Text(original, "Protocol");
        FormDialog form = new(owner, AdvancedTexts.Title, AdvancedTexts.FormTitle, AdvancedTexts.Description) { Width = 570 };
        // The "none" label is localized; "auto" shows its raw value. Only vless and vmess get the
        // extra TLS option.
        var security = new List<(string Value, string Label)> { (NodeEditorFields.None, L.T(AdvancedTexts.SecurityNone)), (NodeEditorFields.Auto, NodeEditorFields.Auto) };
        if (protocol is ProtocolNames.Vless or ProtocolNames.Vmess) security.Add((NodeEditorFields.SslTls, NodeEditorFields.SslTls));
        var transports = new List<(string Value, string Label)> { (NodeEditorFields.Raw, NodeEditorFields.Raw), (NodeEditorFields.Websocket, NodeEditorFields.Websocket), (NodeEditorFields.XHttp, NodeEditorFields.XHttp), (NodeEditorFields.GrpcTransport, NodeEditorFields.GrpcTransport) };
        // Inserting at index 1 gives the order raw, kcp, httpupgrade, websocket, xhttp, grpc for
        // vless and vmess.
        if (protocol is ProtocolNames.Vless or ProtocolNames.Vmess) transports.InsertRange(1, [(NodeEditorFields.Kcp, L.T(AdvancedTexts.TransportKcp)), (NodeEditorFields.Httpupgrade, L.T(AdvancedTexts.TransportHttpupgrade))]);
        // Every choice goes through Options, so an unlisted current value stays selectable. The
        // line-layer toggle starts checked only when the stored value equals Auto.
        form.AddChoice(NodeEditorFields.Security, NodeEditorFields.Security, Options(security, initial.Values[NodeEditorFields.Security])).AddChoice(NodeEditorFields.Transport, NodeEditorFields.Transport, Options(transports, initial.Values[NodeEditorFields.Transport])).AddChoice(NodeEditorFields.Encryption, NodeEditorFields.Encryption, Options([("none", L.T(AdvancedTexts.EncryptionNone)), (NodeEditorFields.MlkemNative, NodeEditorFields.MlkemNative)], initial.Values[NodeEditorFields.Encryption])).AddText(NodeEditorFields.Flow, NodeEditorFields.Flow, initial.Values[NodeEditorFields.Flow], allowEmpty: false, width: 130).AddToggle(NodeEditorFields.LineLayer, NodeEditorFields.LineLayer, initial.Values[NodeEditorFields.LineLayer] == NodeEditorFields.Auto).AddText(NodeEditorFields.PrependFlags, NodeEditorFields.PrependFlags, initial.Values[NodeEditorFields.PrependFlags], emoji: true, width: 65).AddChoice(NodeEditorFields.ClientFingerprint, NodeEditorFields.ClientFingerprint, Options(NodeEditorFields.ClientFingerprints.Select(x => (x, x == NodeEditorFields.None ? L.T(AdvancedTexts.FingerprintNone) : x == NodeEditorFields.Random ? L.T(AdvancedTexts.FingerprintRandom) : x)), initial.Values[NodeEditorFields.ClientFingerprint]))
            .AddText(NodeEditorFields.Ech, NodeEditorFields.Ech, initial.Values[NodeEditorFields.Ech], allowEmpty: false, width: 130).AddText(NodeEditorFields.EchSni, NodeEditorFields.EchSni, initial.Values[NodeEditorFields.EchSni], allowEmpty: false, width: 130).AddText(NodeEditorFields.PublicKey, NodeEditorFields.PublicKey, initial.Values[NodeEditorFields.PublicKey], allowEmpty: false, width: 130).AddText(NodeEditorFields.ShortId, NodeEditorFields.ShortId, initial.Values[NodeEditorFields.ShortId], allowEmpty: false, width: 130).AddText(NodeEditorFields.ServerName, NodeEditorFields.ServerName, initial.Values[NodeEditorFields.ServerName], allowEmpty: false, width: 130).AddText(NodeEditorFields.Alpn, NodeEditorFields.Alpn, initial.Values[NodeEditorFields.Alpn], allowEmpty: false, width: 130).AddText(NodeEditorFields.AllowInsecure, NodeEditorFields.AllowInsecure, initial.Values[NodeEditorFields.AllowInsecure], emoji: true, width: 65);
        form.AddText(NodeEditorFields.VerifyPeerCertByName, NodeEditorFields.VerifyPeerCertByName, initial.Values[NodeEditorFields.VerifyPeerCertByName], allowEmpty: false, width: 130).AddText(NodeEditorFields.Path, NodeEditorFields.Path, initial.Values[NodeEditorFields.Path], allowEmpty: false, width: 130).AddText(NodeEditorFields.Method, NodeEditorFields.Method, initial.Values[NodeEditorFields.Method], emoji: true, width: 65).AddText(NodeEditorFields.Host, NodeEditorFields.Host, initial.Values[NodeEditorFields.Host], emoji: true, width: 65);
        // Runs before the choice observers are registered, and UpdateVisibility then runs once by
        // hand to lay out the first state.
        foreach (string choice in new[] { NodeEditorFields.Security, NodeEditorFields.Transport, NodeEditorFields.Encryption, NodeEditorFields.ClientFingerprint }) form.SetChoice(choice, initial.Values[choice]);
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Style = (Style)form.FindResource("MutedTextStyle") };
        form.AddContent(note);
        form.ObserveChoice(NodeEditorFields.Security, _ => UpdateVisibility());
        form.ObserveChoice(NodeEditorFields.Transport, _ => UpdateVisibility());
        UpdateVisibility();
        form.OnSubmit = dialog => {
            // Visible() is checked again before confirming, after confirming, and before apply. A
            // modal prompt can run while the owner or current selection changes, and a stale merge
            // must not be applied.
            if (!Visible()) return Task.FromResult(false);
            // Each key maps to its field text, except LineLayer, where the toggle becomes Auto
            // when checked and Direct otherwise. Keys are compared ordinally.
            Dictionary<string, string> values = NodeEditorFields.Keys.ToDictionary(x => x, x => x == NodeEditorFields.LineLayer ? dialog.Checked(x) ? NodeEditorFields.Auto : NodeEditorFields.Direct : dialog.Value(x), StringComparer.Ordinal);
            JsonObject merged = NodeEditorFields.Apply(original, initial, values);
            string[] removed = NodeEditorFields.RemovedSecurityFields(original, merged);
            if (removed.Length > 0) {
                // A supplied confirmRemoval replaces the built-in warning. The built-in warning
                // defaults to Cancel, so only an explicit OK continues.
                if (!Visible() || !(confirmRemoval?.Invoke(removed) ?? AppDialog.Show(dialog, $"{L.T(AdvancedTexts.RemovalPrefix)}{string.Join(Environment.NewLine, removed)}{L.T(AdvancedTexts.RemovalSuffix)}", L.T(AdvancedTexts.WarnTitle), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel, null) == MessageBoxResult.OK) || !Visible()) return Task.FromResult(false);
            }
            if (!Visible()) return Task.FromResult(false);
            apply(merged);
            return Task.FromResult(true);
        };
        // Runs on every model property change but acts only once current() is false. It empties
        // the copy and the initial values, sets each field to "none", disables it, and empties the
        // choice lists, leaving nothing that could be submitted.
        PropertyChangedEventHandler changed = (_, _) => {
            if (current()) return;
            original.Clear();
            foreach (string key in NodeEditorFields.Keys) { form.SetValue(key, "none"); form.SetFieldEnabled(key, false); }
            foreach (string choice in new[] { NodeEditorFields.Security, NodeEditorFields.Transport, NodeEditorFields.Encryption, NodeEditorFields.ClientFingerprint }) form.SetChoices(choice, []);
            form.SetToggle(NodeEditorFields.LineLayer, false); initial.Values.Clear(); initial.Unsupported.Clear();
            form.SetSubmitEnabled(false); form.SetError(L.T(AdvancedTexts.MissingSelection));
        };
        model.PropertyChanged += changed;
        // Unsubscribing here stops a closed form from still reacting to model changes.
        form.Closed += (_, _) => { model.PropertyChanged -= changed; original.Clear(); initial.Values.Clear(); initial.Unsupported.Clear(); };
        return form;
        // Needs the owner visible and enabled, the form visible, and the node still current.
        bool Visible() => owner.IsVisible && owner.IsEnabled && form.IsVisible && current();
        void UpdateVisibility() {
            // With no current node, every field is disabled and the note is left as it was.
            if (!current()) { foreach (string key in NodeEditorFields.Keys) form.SetFieldEnabled(key, false); return; }
            // Protocols without variable security are treated as Auto. Protocols without transport
            // support are treated as Raw, so visibility still gets a defined pair.
            string security = NodeEditorFields.VariableSecurity(protocol) ? form.Value(NodeEditorFields.Security) : NodeEditorFields.Auto;
            string transport = NodeEditorFields.TransportSupported(protocol) ? form.Value(NodeEditorFields.Transport) : NodeEditorFields.Raw;
            HashSet<string> visible = NodeEditorFields.Visible(protocol, security, transport);
            // A field can be visible yet disabled when its key is in Unsupported.
            foreach (string key in NodeEditorFields.Keys) { form.SetFieldVisible(key, visible.Contains(key)); form.SetFieldEnabled(key, !initial.Unsupported.Contains(key)); }
            var notes = new List<string>();
            // The second statement adds a note when any unsupported field is among the visible
            // ones.
            if (protocol is NodeEditorFields.Kcp or ProtocolNames.Tuic && original.ContainsKey("ss-opts")) notes.Add(L.T(AdvancedTexts.WasmNoPlugin)); if (initial.Unsupported.Overlaps(visible)) notes.Add(L.T(AdvancedTexts.UnsupportedExtension));
            if (protocol == ProtocolNames.Vless) notes.Add(NodeEditorFields.CommonVisionContext(original, security, transport) ? L.T(AdvancedTexts.VisionApplies) : L.T(AdvancedTexts.VisionIgnored));
            // Parses as security not None and transport being one of the four. Websocket and grpc
            // get the "applies" note; httpupgrade and xhttp get the "ignored" note.
            if (security != NodeEditorFields.None && transport is NodeEditorFields.Websocket or NodeEditorFields.GrpcTransport or NodeEditorFields.Httpupgrade or NodeEditorFields.XHttp) notes.Add(transport is NodeEditorFields.Websocket or NodeEditorFields.GrpcTransport ? L.T(AdvancedTexts.TlsAlpnApplies) : L.T(AdvancedTexts.TlsAlpnIgnored));
            if (security == NodeEditorFields.SslTls && transport is NodeEditorFields.Websocket or NodeEditorFields.GrpcTransport) notes.Add(L.T(AdvancedTexts.TlsCertIgnored));
            // The save notice is a separate statement, so it is always the last note whenever a
            // node is current.
            if (protocol is ProtocolNames.Shadowsocks or ProtocolNames.ShadowsocksR) notes.Add(L.T(AdvancedTexts.UdpOverTcpIgnored)); notes.Add(L.T(AdvancedTexts.SaveAffectsLink));
            note.Text = string.Join(Environment.NewLine, notes);
        }
    }
    /// <summary>
    /// Turns option tuples into value/label pairs. If the selected value is absent, it is appended
    /// with the missing-candidate prefix in its label. Example: selected "quic" with the transport
    /// list gives the six entries plus ("quic", prefix + "quic").
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> Options(IEnumerable<(string Value, string Label)> options, string selected) { var values = options.Select(x => new KeyValuePair<string, string>(x.Value, x.Label)).ToList(); if (!values.Any(x => x.Key == selected)) values.Add(new KeyValuePair<string, string>(selected, L.T(AdvancedTexts.CandidateMissingPrefix) + selected)); return values; }
}
