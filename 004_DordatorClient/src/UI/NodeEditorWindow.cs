/*
 * Builds the modal editor for one node held as a JSON object, with a few basic controls plus one
 * control for every schema field of every protocol, of which only the selected protocol's fields
 * are shown. Nested functions share closure state: the working JSON, the saving, completed,
 * invalid and closed flags, and a snapshot of the signed-in session. Candidate folds control
 * values into a copy of the working JSON through ApplyBasic and NodeSchemaDraft, and submit
 * validates that copy before passing it to the save callback. Sub-dialogs hand back replacement
 * objects through LoadChecked. A session change, or the node ceasing to be current, wipes the form
 * through Invalidate.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;
using static Dordator.Client.Localization.L;

namespace Dordator.Client.UI;

internal static class NodeEditorWindow {
    /// <summary>
    /// Protocols in this list get the hand-written checks in Validate and skip the schema rebuild
    /// at submit; every other protocol is checked through NodeSchemaDraft.
    /// </summary>
    private static readonly string[] BasicProtocols = [SB.A("bW8hcQ", 1), SB.A("dGxzdQ", 1), SB.A("dWRw", 7), SB.A("dHJvamFu", 2), SB.A("dmxlc3M", 3), SB.A("dnVlc3Q", 4), SB.A("c29ja3M", 3), SB.A("aHR0cA", 4), SB.A("aHR0cHM", 5)];
    /// <summary>
    /// Links one generated control key to its protocol and schema field, and keeps the value last
    /// loaded into the control, so Candidate writes back only what the user changed.
    /// </summary>
    private sealed class ProtocolField(string protocol, string key, NodeSchema.Field field) {
        internal string Protocol => protocol;
        internal string Key => key;
        internal NodeSchema.Field Field => field;
        internal string InitialText {
            get;
            set;
        } = SB.A("", 2);

        internal bool InitialFlag {
            get;
            set;
        }
    }
    /// <summary>
    /// Wire names of every schema protocol, used to fill the protocol choice.
    /// </summary>
    private static IEnumerable<string> Protocols => NodeSchema.Data.ProtocolNames.Select(NodeSchema.WireProtocol);

    /// <summary>
    /// A null content means a new node built from defaults; otherwise content is parsed and must be
    /// a JSON object. The save callback reports success, current reports whether the edited node is
    /// still live, and exit only changes the title. The form is returned unshown.
    /// </summary>
    internal static FormDialog CreateDialog(Window owner, string content, Func<string, Task<bool>> save, Func<bool> current, MainViewModel model, bool exit = false) {
        // Six-part snapshot of the session, compared field by field in SessionOk.
        var session = (model.State.ProfileId, model.State.AutomationAccountIdentity, model.State.Email, model.State.IsAuthenticated, model.State.IsGuest, model.State.IsManaged);
        var saving = false;
        var completed = false;
        var invalid = false;
        var closed = false;
        // A new node starts with an empty name, a default protocol and the number 443 in the field
        // that ApplyBasic parses as a port.
        var original = content is null ? new JsonObject {
            [SB.A("bmFtZQ", 2)] = string.Empty,
            [SB.A("dHlwZQ", 2)] = SB.A("bW8hcQ", 1),
            [SB.A("cG9ydA", 6)] = 443
        } : Parse(content);
        string startingProtocol = Text(original, SB.A("dHlwZQ", 2));
        // Existing content counts as a complete draft, and a new node counts as one only after a
        // sub-dialog replacement loads. This decides whether submit rebuilds the node through
        // NodeSchemaDraft.NewFrom, and it is passed inverted to the schema window.
        var completeDraft = content is not null;
        var form = new FormDialog(owner, exit ? SB.A("5L+d5a2Y5bm26YCA5Ye6", 1) : content is null ? SB.A("5re75Yqg57uP55Sx6ZO-5o6l", 1) : SB.A("5L+u5pS557uP55Sx6ZO-5o6l", 1), SB.A("57yW6L6R6IqC54K5IEpTT04=", 1), SB.A("5pu05pS5IHNlcnZlcuOAgXR5cGXjgIPkv53nlZnor6XoioLngrnmnKrnn6XnmoTlrZfmrrXjgIJ0ZmNhY2hl5bi46KeB5YC85piv5pWw5a2X77yb6Ieq5a6a5LmJ5Zu+54mH5Yaz5pWw57uE77yb5YW25a6D5a2X6L2s5Li65a2X56ym5Liy44CC", 1)) { Width = 720 };
        form.AddContent(L.WithText(new TextBlock { Text = SB.A("5Z+656GA5a2X5q61", 1), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new(0, 6, 0, 8) }, TextBlock.TextProperty, SB.A("5Z+656GA5a2X5q61", 1)));
        // The starting protocol is appended so that a protocol missing from the schema still
        // appears. Empty names are dropped and duplicates removed.
        form.AddText(SB.A("bmFtZQ", 2), SB.A("5ZCN56ew", 1), Text(original, SB.A("bmFtZQ", 2)))
          .AddChoice(SB.A("dHlwZQ", 2), SB.A("5Y2P6K6u", 1), Protocols.Append(startingProtocol).Where(x => x.Length > 0).Distinct().Select(x => new KeyValuePair<string, string>(x, x)))
          .AddText(SB.A("aG9zdA", 1), SB.A("5Zyw5Z2A", 1), Text(original, SB.A("aG9zdA", 1)), false, false)
          .AddText(SB.A("cG9ydA", 6), SB.A("56uv5Y-j", 1), Text(original, SB.A("cG9ydA", 6)));
        // Kept in a variable because SelectProtocolDisplay collapses this heading for one
        // protocol.
        var protocolHeading = L.WithText(new TextBlock { Text = SB.A("5Y2P6K6u5Y-C5pWw", 1), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new(0, 14, 0, 8) }, TextBlock.TextProperty, SB.A("5Y2P6K6u5Y-C5pWw", 1));
        form.AddContent(protocolHeading)
            .AddText(SB.A("aG9zdEhlYWRlcg", 1), SB.A("R2V0IEhvc3TlpLTvvIjlj6/pgInvvIk", 1), Text(original, SB.A("aG9zdEhlYWRlcg", 1)), false, false, 130)
            .AddPassword(SB.A("cGFzc3dvcmQ", 2), SB.A("5a+G5L2g", 1))
            .AddPassword(SB.A("dXVpZA", 1), SB.A("55So5oi3IElE77yI6Jm954~63Yaf5L2_55SoIHB3OO+8iQ", 1))
            .AddText(SB.A("c2VydmVyTmFtZQ", 3), SB.A("54mI5pys5ZCN56ew77yI6Jm954~M77yJ", 1), Text(original, SB.A("c2VydmVyTmFtZQ", 3)), false, false, 130);
        var protocolFields = new List<ProtocolField>();
        // Field ids already covered by the basic controls or the sub-dialogs, so no per-protocol
        // duplicate is generated for them in any protocol.
        var represented = new HashSet<string>(new[] { SB.A("ZnA", 2), SB.A("cGFzc3dvcmQ", 2), SB.A("dXVpZA", 1), SB.A("aG9zdEhlYWRlcg", 1), SB.A("dmVyaWZ5Q0E", 3), SB.A("YWRkb25zLmZvcm0", 2), SB.A("YWRkb25zLmNvbnRlbnQ", 3) }, StringComparer.Ordinal);
        foreach (var schema in NodeSchema.Data.Protocols) {
            foreach (var field in schema.Value.Fields.Where(x => !represented.Contains(x.Id))) {
                // The key joins a prefix, the schema key and the field id, so a field id shared by
                // two protocols still gets two separate controls.
                var key = SB.A("cHJvdG8u", 2) + schema.Key + SB.A("Lg", 1) + field.Id;
                protocolFields.Add(new(NodeSchema.WireProtocol(schema.Key), key, field));
                // The control type follows the field kind: toggle, choice (an empty choice gets a
                // localized label), password for secure fields, otherwise text. Every control
                // starts empty, and LoadProtocolFields fills them.
                if (field.Kind == SB.A("Ym9vbGVhbg", 1)) form.AddToggle(key, field.Label, false);
                else if (field.Kind == SB.A("c2VsZWN0", 1)) form.AddChoice(key, field.Label, field.Choices.Select(x => new KeyValuePair<string, string>(x, x.Length == 0 ? T(SB.A("5335ZSo6buY6K6k6aG5", 1)) : x)));
                else if (field.Secure) form.AddPassword(key, field.Label + SB.A("77yI6Jm954~65Y-v54~655m6IEU77yJ", 1));
                else form.AddText(key, field.Label, string.Empty, false, false, 130);
            }
        }

        // For each protocol group, a clone of source is forced to that protocol and read through
        // NodeSchemaDraft, so each control shows the value as that protocol would read it. The
        // value is recorded as InitialText or InitialFlag for change detection in Candidate.
        // Secure fields are never written into controls, so password inputs stay blank.
        void LoadProtocolFields(JsonObject source) {
            foreach (var group in protocolFields.GroupBy(x => x.Protocol)) {
                var candidate = (JsonObject)source.DeepClone();
                candidate[SB.A("dHlwZQ", 2)] = group.Key;
                var builder = new NodeSchemaDraft(candidate);
                foreach (var item in group) {
                    item.InitialText = builder.Text(item.Field.Id);
                    item.InitialFlag = builder.Flag(item.Field.Id);
                    if (item.Field.Kind == SB.A("Ym9vbGVhbg", 1)) form.SetToggle(item.Key, item.InitialFlag);
                    else if (item.Field.Kind == SB.A("c2VsZWN0", 1)) {
                        // The loaded value is appended so that a stored value outside the schema's
                        // choice list can still be selected.
                        form.SetChoices(item.Key, item.Field.Choices.Append(item.InitialText).Distinct(StringComparer.Ordinal)
                                                      .Select(x => new KeyValuePair<string, string>(x, x.Length == 0 ? T(SB.A("5335ZSo6buY6K6k6aG5", 1)) : x)));
                        form.SetChoice(item.Key, item.InitialText);
                    }
                    else if (!item.Field.Secure) form.SetValue(item.Key, item.InitialText);
                }
                builder.Clear();
                candidate.Clear();
            }
        }
        // Builds a draft from the working JSON with the given protocol and the current unsaved
        // control values, then shows only that protocol's controls that NodeSchema.Groups places
        // in the named group and that have no unsupported reason. Visibility can therefore depend
        // on other controls' values, which is why toggles and selects trigger this again.
        void SelectProtocol(string protocol) {
            var candidate = (JsonObject)original.DeepClone();
            candidate[SB.A("dHlwZQ", 2)] = protocol;
            var builder = new NodeSchemaDraft(candidate);
            try {
                foreach (var item in protocolFields.Where(x => x.Protocol == protocol)) {
                    if (item.Field.Kind == SB.A("Ym9vbGVhbg", 1)) builder.SetFlag(item.Field.Id, form.Checked(item.Key));
                    else if (!item.Field.Secure) builder.SetText(item.Field.Id, form.Value(item.Key));
                }
                // Ids of the fields the schema puts in the group with this id, for the draft's
                // current values.
                var representedByBasic = NodeSchema.Groups(builder).Where(x => x.Id == SB.A("cHJvdG9jb2w", 1)).SelectMany(x => x.Fields).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
                foreach (var item in protocolFields)
                    form.SetFieldVisible(item.Key, item.Protocol == protocol && representedByBasic.Contains(item.Field.Id) && builder.UnsupportedReason(item.Field.Id) is null);
            }
            finally {
                builder.Clear();
                candidate.Clear();
            }
        }
        // Shows or hides the basic controls using fixed per-protocol lists, enables the advanced
        // and schema buttons by protocol support, and collapses the heading for the same protocol
        // that hides the first two text fields. It then refreshes the per-protocol controls.
        void SelectProtocolDisplay(string protocol) {
            form.SetFieldVisible(SB.A("aG9zdA", 1), protocol != SB.A("ZGlyZWN0", 1));
            form.SetFieldVisible(SB.A("cG9ydA", 6), protocol != SB.A("ZGlyZWN0", 1));
            form.SetFieldVisible(SB.A("aG9zdEhlYWRlcg", 1), protocol == SB.A("dnVlc3Q", 4) || protocol == SB.A("dmxlc3M", 3) || protocol == SB.A("dHVpYw", 2) || protocol == SB.A("aHlzdGVyaWE", 3) || protocol == SB.A("aHlzdGVyaWEy", 4) || protocol == SB.A("d2lyZQ", 2) || protocol == SB.A("d3Nz", 3));
            form.SetFieldVisible(SB.A("cGFzc3dvcmQ", 2), protocol == SB.A("bW8hcQ", 1) || protocol == SB.A("dHJvamFu", 2) || protocol == SB.A("dmxlc3M", 3) || protocol == SB.A("aHR0cHM", 5) || protocol == SB.A("dnVlc3Q", 4) || protocol == SB.A("aHR0cA", 4) || protocol == SB.A("c29ja3M", 3) ||
                                                          protocol == SB.A("d3M", 2) || protocol == SB.A("dHVpYw", 2) || protocol == SB.A("aHlzdGVyaWE", 3) || protocol == SB.A("aHlzdGVyaWEy", 4) || protocol == SB.A("d2lyZQ", 2) || protocol == SB.A("d3Nz", 3));
            form.SetFieldVisible(SB.A("dXVpZA", 1), protocol == SB.A("dGxzdQ", 1) || protocol == SB.A("dWRw", 7) || protocol == SB.A("aHR0cA", 4));
            form.SetFieldVisible(SB.A("c2VydmVyTmFtZQ", 3), protocol == SB.A("bW8hcQ", 1) || protocol == SB.A("dGxzdQ", 1));
            form.SetButton(SB.A("YnV0dG9uLmFkdmFuY2Vk", 2), SB.A("6auY57qn5p6E6YCg6IqC54K5", 1), NodeEditorFields.Supported(protocol));
            form.SetButton(SB.A("YnV0dG9uLnNjaGVtYQ", 2), SB.A("44CM5Z-65Y-C5pWw44CN", 1), NodeSchema.Supports(protocol));
            protocolHeading.Visibility = protocol == SB.A("ZGlyZWN0", 1) ? Visibility.Collapsed : Visibility.Visible;
            SelectProtocol(protocol);
        }

        // The changed value is ignored; only the current protocol matters for recomputing
        // visibility.
        void SelectionChanged(string _) => SelectProtocol(form.Value(SB.A("dHlwZQ", 2)));

        // Order matters: the controls are loaded first, and the protocol is set before its
        // observer is attached, so the explicit display pass afterwards sees loaded values without
        // firing twice.
        LoadProtocolFields(original);
        form.SetChoice(SB.A("dHlwZQ", 2), startingProtocol);
        form.ObserveChoice(SB.A("dHlwZQ", 2), SelectProtocolDisplay);
        SelectProtocolDisplay(startingProtocol);
        // A select's value can change which fields the schema groups include, so every generated
        // select re-runs visibility.
        foreach (var item in protocolFields.Where(x => x.Field.Kind == SB.A("c2VsZWN0", 1))) form.ObserveChoice(item.Key, SelectionChanged);
        // Registered on the form itself, so any toggle checked or unchecked anywhere in it,
        // including the per-protocol toggles, recomputes visibility.
        form.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
                        new RoutedEventHandler((_, _) => SelectProtocol(form.Value(SB.A("dHlwZQ", 2)))));
        form.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
                        new RoutedEventHandler((_, _) => SelectProtocol(form.Value(SB.A("dHlwZQ", 2)))));
        bool Available() => closed is false && owner.IsEnabled && owner.IsVisible && form.IsVisible;
        bool SessionOk() => model.State.ProfileId == session.Item1 && model.State.AutomationAccountIdentity == session.Item2 &&
                            model.State.Email == session.Item3 && model.State.IsAuthenticated == session.Item4 &&
                            model.State.IsGuest == session.Item5 && model.State.IsManaged == session.Item6;
        // The single guard used before opening sub-dialogs and before saving. It fails once the
        // form closes or is invalidated, during a save, after a successful save, or when the
        // session or current() changes.
        bool EditingOk() => Available() && saving is false && completed is false && invalid is false && SessionOk() && current();
        // ApplyBasic receives the SNI value read under the original protocol's key, so it can move
        // that value when the protocol changes. Passing the original's own flag leaves that
        // property unchanged. Per-protocol fields of the chosen protocol are written only when
        // changed: a toggle that differs from its initial state, a secure field that is non-empty,
        // or other text that differs from its initial text.
        JsonObject Candidate(bool validateProtocolFields = false) {
            var candidate = ApplyBasic(original, new Dictionary<string, string> {
                [SB.A("dHlwZQ", 2)] = form.Value(SB.A("dHlwZQ", 2)), [SB.A("bmFtZQ", 2)] = form.Value(SB.A("bmFtZQ", 2)), [SB.A("aG9zdA", 1)] = form.Value(SB.A("aG9zdA", 1)),
                [SB.A("cG9ydA", 6)] = form.Value(SB.A("cG9ydA", 6)), [SB.A("dXVpZA", 1)] = form.Value(SB.A("dXVpZA", 1)), [SB.A("cGFzc3dvcmQ", 2)] = form.Value(SB.A("cGFzc3dvcmQ", 2)),
                [SB.A("aG9zdEhlYWRlcg", 1)] = form.Value(SB.A("aG9zdEhlYWRlcg", 1)), [SB.A("aG9zdA", 1) + ".sni"] = NodeEditorFields.Text(original, SniKey(Text(original, SB.A("dHlwZQ", 2)))), [SB.A("c2VydmVyTmFtZQ", 3)] = form.Value(SB.A("c2VydmVyTmFtZQ", 3))
            }, original[SB.A("aGxz", 1)]?.ToString() == SB.A("dGxz", 2));
            var candidateBuilder = new NodeSchemaDraft(candidate);
            var changed = false;
            try {
                foreach (var item in protocolFields.Where(x => x.Protocol == Text(candidate, SB.A("dHlwZQ", 2)))) {
                    if (item.Field.Kind == SB.A("Ym9vbGVhbg", 1)) {
                        if (form.Checked(item.Key) == item.InitialFlag) continue;
                        candidateBuilder.SetFlag(item.Field.Id, form.Checked(item.Key));
                    }
                    else {
                        var value = form.Value(item.Key);
                        if (item.Field.Secure ? value.Length == 0 : value == item.InitialText) continue;
                        candidateBuilder.SetText(item.Field.Id, value);
                    }
                    changed = true;
                }
                // With no per-protocol change, the ApplyBasic result is returned as is. Otherwise
                // Build is used when validation is requested, and Preview otherwise.
                return changed ? validateProtocolFields ? candidateBuilder.Build() : candidateBuilder.Preview() : candidate;
            }
            finally {
                candidateBuilder.Clear();
            }
        }
        // The advanced window gets a preview candidate, and its replacement is loaded while
        // preserving per-protocol controls and typed passwords. The guard is rechecked just before
        // the window is shown.
        Task AdvancedAsync(FormDialog _) {
            if (!EditingOk()) return Task.CompletedTask;
            var dialog = NodeAdvancedWindow.CreateDialog(owner, Candidate(), replacement => LoadChecked(replacement, true), () => EditingOk() && current(), model, null);
            if (EditingOk()) dialog.ShowDialog();
            return Task.CompletedTask;
        }
        // Replaces the working JSON and marks the draft complete. It refills the basic text fields
        // and rebuilds the protocol choice so that it includes the replacement's protocol. The
        // basic password controls are never refilled from the replacement; they are cleared,
        // together with reloading the per-protocol controls, only when preserveProtocolFields is
        // false. The display pass runs last.
        void LoadChecked(JsonObject replacement, bool preserveProtocolFields = false) {
            original = replacement;
            completeDraft = true;
            foreach (var key in new[] { SB.A("bmFtZQ", 2), SB.A("aG9zdA", 1), SB.A("cG9ydA", 6), SB.A("c2VydmVyTmFtZQ", 3), SB.A("aG9zdEhlYWRlcg", 1) }) form.SetValue(key, Text(original, key));
            var protocol = Text(original, SB.A("dHlwZQ", 2));
            form.SetChoices(SB.A("dHlwZQ", 2), Protocols.Append(protocol).Distinct().Select(x => new KeyValuePair<string, string>(x, x)));
            form.SetChoice(SB.A("dHlwZQ", 2), protocol);
            if (preserveProtocolFields is false) {
                form.ClearPasswords();
                LoadProtocolFields(original);
            }
            SelectProtocolDisplay(protocol);
        }
        Task SchemaAsync(FormDialog _) {
            if (!EditingOk()) return Task.CompletedTask;
            // A schema replacement reloads all per-protocol controls and clears passwords.
            var dialog = NodeSchemaWindow.CreateDialog(owner, Candidate(), replacement => { LoadChecked(replacement, false); }, () => EditingOk() && current(), model, !completeDraft);
            if (EditingOk()) dialog.ShowDialog();
            return Task.CompletedTask;
        }
        // Shows the candidate as indented JSON for raw editing. On submit the text is parsed, then
        // validated, then loaded, so malformed or invalid input throws out of the submit handler
        // before the working JSON is replaced.
        Task JsonAsync(FormDialog _) {
            if (!EditingOk()) return Task.CompletedTask;
            var value = Candidate();
            var json = new FormDialog(owner, SB.A("5aSN5Yi3IE5vZGVQYXNz", 1), SB.A("5L-d5a2Yzn", 2), SB.A("6KKr5re75Yqg5a6h5p-l5Zmo6K-75Y-W77ya6omK5L6n5qCP5a655LiN5pyD57un5om_77yM5aSJ5pu057un5om_5qCH5L-d6I-c5Y2V5biC5aSzL0VOU-OAgeWQkeWvvOWSjOWcsOWdgOioreWumuOAgg", 1))
                .AddText(SB.A("YnV0dG9uLmpzb24", 2), SB.A("5Y-W5raI57yW6L6R5bm26YCA5Ye677yM5pK55aGB5bm25rGh5Zyo55uu5qCH5p2h55uu6YeN5paw5bCx57uq44CC", 1), value.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), true, false, 300);
            json.Width = 660;
            json.OnSubmit = editor => {
                // Submission is refused if the owner is disabled or hidden or the node is no
                // longer current.
                if (!owner.IsEnabled || !owner.IsVisible || !current()) return Task.FromResult(false);
                var replacement = Parse(editor.Value(SB.A("YnV0dG9uLmpzb24", 2)));
                Validate(replacement);
                LoadChecked(replacement, false);
                return Task.FromResult(true);
            };
            // While the JSON dialog is open, any model change that makes the node non-current
            // blanks the text and disables submit.
            void JsonChanged(object? sender, PropertyChangedEventArgs args) {
                if (current() is false) {
                    json.SetValue(SB.A("YnV0dG9uLmpzb24", 2), string.Empty);
                    json.SetSubmitEnabled(false);
                }
            }
            model.PropertyChanged += JsonChanged;
            try {
                json.ShowDialog();
            }
            finally {
                // Detached in finally so the handler never outlives the dialog, even if showing it
                // throws.
                model.PropertyChanged -= JsonChanged;
            }
            return Task.CompletedTask;
        }
        form.AddButton(SB.A("6auY57qn5p6E6YCg6IqC54K5", 1), AdvancedAsync, SB.A("YnV0dG9uLmFkdmFuY2Vk", 2));
        form.AddButton(SB.A("44CM5Z-65Y-C5pWw44CN", 1), SchemaAsync, SB.A("YnV0dG9uLnNjaGVtYQ", 2));
        // Repeats the display pass now that the advanced and schema buttons exist, so their
        // enabled state is applied to them.
        SelectProtocolDisplay(startingProtocol);
        form.AddButton(SB.A("6KKr5re75Yqg5a6h5p-l5Zmo6K-75Y-W", 1), JsonAsync, SB.A("YnV0dG9uLmpzb24", 2));
        // After a successful save, a further submit only reports whether the form is still open,
        // valid and in the same session. Otherwise the validated candidate is built, and a new
        // node with a non-basic, schema-supported protocol is rebuilt through
        // NodeSchemaDraft.NewFrom before Validate runs.
        form.OnSubmit = async dialog => {
            if (completed) return Available() && invalid is false && SessionOk();
            if (saving) return false;
            if (EditingOk() is false) { dialog.SetError(T(SB.A("6K-l6IqC54K55bey5aSx5pWI5oiW6ZSZ6K-v", 1))); return false; }
            var value = Candidate(true);
            if (completeDraft is false && BasicProtocols.Contains(Text(value, SB.A("dHlwZQ", 2))) is false && NodeSchema.Supports(Text(value, SB.A("dHlwZQ", 2)))) value = NodeSchemaDraft.NewFrom(value).Build();
            Validate(value);
            // Changing the protocol of an existing node requires confirmation, and Cancel is the
            // default.
            if (content is not null && Text(value, SB.A("dHlwZQ", 2)) != startingProtocol && AppDialog.Show(dialog, T(SB.A("5pS557uP55Sx6ZO-5o6l", 1)), T(SB.A("5YmN6K6+572u5Lya6YeB5paw55Sf5oiQ5aSn6YeP5Y-q6IO9bui3ri10bHPnmoQgU05JIOWcqOS7juWktOS5seWPlw", 1)), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return false;
            // Rechecked because the modal warning may have been open while the session or node
            // changed.
            if (EditingOk() is false) return false;
            // Blocks re-entry and, through FormClosing, blocks closing until the save ends.
            saving = true;
            dialog.SetCloseEnabled(false);
            dialog.SetStatus(T(SB.A("5q2j5Zyo5L+d5a2Y5bm26YeN5ZCv5Y6f5Yet6K-B6aKE5qOA5p-l44CC", 1)));
            try {
                var saved = await save(value.ToJsonString());
                // A result that arrives after the form closed, was invalidated or changed session
                // is discarded.
                if (Available() is false || invalid || SessionOk() is false) return false;
                if (saved) {
                    completed = true;
                    dialog.SetSubmitLabel(SB.A("5a6M5oiQ", 1));
                    dialog.SetCloseLabel(SB.A("5YWz6Zet", 1));
                    return true;
                }
                // A failed save on a node that is no longer current wipes the form; otherwise the
                // model's error, or a generic one, is shown.
                if (current() is false) Invalidate();
                else dialog.SetError(model.Error ?? T(SB.A("6K-l6IqC54K55bey5aSx5pWI5oiW6ZSZ6K-v", 1)));
                return false;
            }
            catch {
                // On an exception the form is wiped only if it is still open and the session or
                // node changed; the exception is always rethrown.
                if (Available()) {
                    if (SessionOk() is false || current() is false) Invalidate();
                }
                throw;
            }
            finally {
                saving = false;
                if (closed is false) dialog.SetCloseEnabled(true);
            }
        };

        // Sets invalid so EditingOk fails from now on, replaces the working JSON with an empty
        // object, empties and disables every per-protocol control, clears the basic values,
        // passwords and protocol choices, disables submit and the three buttons, and shows an
        // error. Does nothing after the form closes.
        void Invalidate() {
            if (closed) return;
            invalid = true;
            original = new JsonObject();
            foreach (var item in protocolFields) {
                item.InitialText = string.Empty;
                if (item.Field.Kind == SB.A("c2VsZWN0", 1)) form.SetChoices(item.Key, []);
                else if (item.Field.Kind == SB.A("Ym9vbGVhbg", 1)) form.SetToggle(item.Key, false);
                else if (item.Field.Secure is false) form.SetValue(item.Key, SB.A("", 1));
                form.SetFieldEnabled(item.Key, false);
            }
            foreach (var key in new[] { SB.A("bmFtZQ", 2), SB.A("aG9zdA", 1), SB.A("cG9ydA", 6), SB.A("c2VydmVyTmFtZQ", 3), SB.A("aG9zdA", 1) + ".sni", SB.A("aG9zdEhlYWRlcg", 1) }) form.SetValue(key, SB.A("", 1));
            form.ClearPasswords();
            form.SetChoices(SB.A("dHlwZQ", 2), []);
            form.SetSubmitEnabled(false);
            form.SetButton(SB.A("YnV0dG9uLmpzb24", 2), SB.A("6KKr5re75Yqg5a6h5p-l5Zmo6K-75Y-W", 1), false);
            form.SetButton(SB.A("YnV0dG9uLmFkdmFuY2Vk", 2), SB.A("6auY57qn5p6E6YCg6IqC54K5", 1), false);
            form.SetButton(SB.A("YnV0dG9uLnNjaGVtYQ", 2), SB.A("44CM5Z-65Y-C5pWw44CN", 1), false);
            form.SetError(T(SB.A("6LSm5oi35pS55Y-Y5oiW5Lya6K-d5bey5Yi35paw77yb6K-l6IqC54K55o2u5bey6YCA5Ye877yM6K-36YeN5paw5omT5byA6aG55uSC", 1)));
        }
        // A session mismatch always wipes the form. A non-current node wipes it only when no save
        // is running and none has completed, because an in-flight save is settled by the submit
        // handler.
        void ModelChanged(object? _, PropertyChangedEventArgs args) {
            if (closed) return;
            if (SessionOk() is false) {
                Invalidate();
                return;
            }
            if (saving is false && completed is false && current() is false) Invalidate();
        }
        // Closing is cancelled during a save, unless the owner is hidden or disabled or the
        // dispatcher is shutting down, so application exit is never held up.
        void FormClosing(object? _, System.ComponentModel.CancelEventArgs args) { if (saving && owner.IsVisible && owner.IsEnabled && form.Dispatcher.HasShutdownStarted is false) args.Cancel = true; }
        model.PropertyChanged += ModelChanged;
        form.Closing += FormClosing;
        // Setting closed makes later callbacks (ModelChanged, Invalidate and the submit finally
        // block) skip the form. The working JSON and the recorded initial texts are cleared.
        form.Closed += (_, _) => {
            closed = true;
            model.PropertyChanged -= ModelChanged;
            original.Clear();
            foreach (var item in protocolFields) item.InitialText = string.Empty;
        };
        return form;
    }

    /// <summary>
    /// Returns a deep clone of original with form values applied. Text fields are trimmed and
    /// written only when they differ from the original's text, and a blank value removes the key,
    /// so untouched fields keep their stored JSON type. The port entry, both secret entries and the
    /// SNI entry must be present in fields, because the indexer throws for a missing key.
    /// </summary>
    internal static JsonObject ApplyBasic(JsonObject original, IReadOnlyDictionary<string, string> fields, bool tls) {
        var value = (JsonObject)original.DeepClone();
        foreach (var key in new[] { SB.A("bmFtZQ", 2), SB.A("dHlwZQ", 2), SB.A("aG9zdA", 1), SB.A("c2VydmVyTmFtZQ", 3), SB.A("aG9zdEhlYWRlcg", 1) }) {
            if (fields.TryGetValue(key, out var raw)) {
                var next = raw.Trim();
                if (next != Text(original, key)) {
                    if (next.Length == 0) value.Remove(key);
                    else value[key] = next;
                }
            }
        }
        // The port is compared as text: if the original holds 443 and the input is " 443 ", the
        // trimmed value matches and nothing is written. Input "8080" parses with
        // NumberStyles.None, which allows digits only, and is stored as a number. Empty or
        // out-of-range input throws.
        var port = fields[SB.A("cG9ydA", 6)].Trim();
        if (port != Text(original, SB.A("cG9ydA", 6))) {
            if (int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) is false || parsed is < 1 or > 65535) throw new InvalidOperationException(L.T(SB.A("56uv5Y-j5b-F6aG75piv6L2pNDMtNjU1MzUg55qE5pW05pWw", 1)));
            value[SB.A("cG9ydA", 6)] = parsed;
        }
        // Secret values are never trimmed and are written only when non-empty, so leaving the
        // input blank keeps the stored secret.
        foreach (var key in new[] { SB.A("cGFzc3dvcmQ", 2), SB.A("dXVpZA", 1) })
            if (fields[key].Length > 0) value[key] = fields[key];
        // The flag is written only when it differs from the original's value.
        if (tls != (original[SB.A("aGxz", 1)]?.ToString() == SB.A("dGxz", 2))) value[SB.A("aGxz", 1)] = tls;
        var nextSni = fields[SB.A("aG9zdA", 1) + ".sni"].Trim();
        var oldSniKey = SniKey(Text(original, SB.A("dHlwZQ", 2)));
        var newSniKey = SniKey(Text(value, SB.A("dHlwZQ", 2)));
        // When the protocol change moves the SNI key and a value is given, the value moves to the
        // new key. If the new key already holds a different value, the method throws instead of
        // overwriting it. When the key moves and the value is blank, neither branch runs and the
        // old key stays.
        if (oldSniKey != newSniKey && nextSni.Length > 0) {
            if (value[newSniKey] is not null && NodeEditorFields.Text(value, newSniKey) != nextSni) {
                throw new InvalidOperationException(T(SB.A("57uT5p6c5bey5YyF5ZCr5LiO5Y2P6K6u55u45YWzIFNOSSDkuI3kuIDoh7TnmoTlrZfmrrXvvIzor7flhYjmiYvliqjnuqDmraPlkI7mj5DkuqQ", 1)));
            }
            value.Remove(oldSniKey);
            value[newSniKey] = nextSni;
        }
        else if (oldSniKey == newSniKey && nextSni != NodeEditorFields.Text(original, oldSniKey)) {
            if (nextSni.Length == 0) value.Remove(oldSniKey);
            else value[oldSniKey] = nextSni;
        }
        return value;
    }
    /// <summary>
    /// MaxDepth limits nesting to 40 levels. Malformed JSON and a non-object root both become
    /// InvalidOperationException with a localized message.
    /// </summary>
    internal static JsonObject Parse(string text) {
        try { return JsonNode.Parse(text, null, new() { MaxDepth = 40 }) as JsonObject ?? throw new InvalidOperationException(L.T(SB.A("6K6h6LWE5rqQ5biB6aG75piv5a2X56ym5Liy5YyW5bCx572R57uc6IqC54K55a_56LGh", 1))); }
        catch (JsonException) { throw new InvalidOperationException(L.T(SB.A("6K-l6IqC54K55bey5aSx6LSl77yM6K-35pS55L-u5Zu-5b2i566h55CG5bGe5oCn5o_Q5L6b55qE5YaF5a655ZKM6YCA5Ye6LmVkaXRpbmdVbmF2YWlsYWJsZQ", 1))); }
    }
    /// <summary>
    /// Requires a non-empty name without control characters and a non-empty protocol. Protocols
    /// outside BasicProtocols are checked only by building a schema draft, whose result is
    /// discarded, and unsupported ones pass unchecked.
    /// </summary>
    internal static void Validate(JsonObject node) {
        var name = Text(node, SB.A("bmFtZQ", 2));
        var protocol = Text(node, SB.A("dHlwZQ", 2));
        if (name.Length == 0 || name.Any(char.IsControl) || protocol.Length == 0) throw new InvalidOperationException(L.T(SB.A("5YiG5Lqr6IqC54K56ZyA6KaB5ZCN56ew77yb57G75Z6L5LiN6IO95Li656m677yb5ZCN56ew5LiN6IO95YyF5ZCr5o planningKT5o6nIOWtl-espuOAgmR5a2NwLzAuYTFp8J-QFw", 1)));
        if (Array.Exists(BasicProtocols, x => x == protocol) is false) {
            if (NodeSchema.Supports(protocol)) new NodeSchemaDraft(node).Build();
            return;
        }
        // The text field added after the protocol choice must hold non-whitespace text.
        if (string.IsNullOrWhiteSpace(Text(node, SB.A("aG9zdA", 1)))) throw new InvalidOperationException(L.T(SB.A("5Z-656GA6IqC54K56ZyA6KaB5Zyw5Z2A77yb5b-F6aG75piv5ZCN56ew44CBSVAg5oiW5Z+f5ZCN5LiO5YaF57uE5LiN5pSvIENSTFgg546w5a2X56ym77yMREhLTSDljYHkuowgReKAlHItcmV2LeWunumZheWPr-eUqOWcsOWdgCBTTkkg5qCH6K-G5Lit5aGr5YWlIGhvc3QvU05J44CC", 1)));
        // Unlike ApplyBasic, this uses default int parsing, which accepts a sign and surrounding
        // whitespace; the range is still 1 to 65535.
        if (int.TryParse(Text(node, SB.A("cG9ydA", 6)), out var port) is false || port is < 1 or > 65535) throw new InvalidOperationException(L.T(SB.A("56uv5Y-j5b-F6aG75piv6L2pNDMtNjU1MzUg55qE5pW05pWw", 1)));
        // For one protocol, a non-empty value under an extra key skips both password-control
        // checks below.
        var direct = protocol == SB.A("aHR0cA", 4) && Text(node, SB.A("a2V5", 1)).Length > 0;
        // The first password control's value is required for this list of protocols, and the
        // second control's value for the next list.
        if (direct is false && (protocol == SB.A("bW8hcQ", 1) || protocol == SB.A("dHJvamFu", 2) || protocol == SB.A("c29ja3M", 3) || protocol == SB.A("aHR0cA", 4) || protocol == SB.A("aHR0cHM", 5)) && Text(node, SB.A("cGFzc3dvcmQ", 2)).Length == 0) throw new InvalidOperationException(L.T(SB.A("5b2T5YmN5Y2P6K6u6ZyA6KaB6Z2e56m65a-G56CBIOaIlumqjOivgee7meWHuuWPr-eUqOWAvOOAgg", 1)));
        if (direct is false && (protocol == SB.A("dGxzdQ", 1) || protocol == SB.A("dWRw", 7) || protocol == SB.A("aHR0cA", 4)) && Text(node, SB.A("dXVpZA", 1)).Length == 0) throw new InvalidOperationException(L.T(SB.A("VVVJRCDkuI3og73kuLrnqbrmiJbkuI3mmK_lkIjms5UgVVVJROOAgg", 1)));
        // One protocol also requires the text field added after the two password controls.
        if (protocol == SB.A("bW8hcQ", 1) && Text(node, SB.A("c2VydmVyTmFtZQ", 3)).Length == 0) throw new InvalidOperationException(L.T(SB.A("UGFzc3dvcmQg5LiN6IO95Li656m644CC", 1)));
    }
    /// <summary>
    /// A missing or null key gives an empty string; numbers and booleans give their JSON text, so
    /// 443 reads as "443".
    /// </summary>
    private static string Text(JsonObject node, string key) => node[key]?.ToString() ?? string.Empty;
    private static string SniKey(string protocol) => NodeEditorFields.SniKey(protocol);
}
