/*
 * Builds a form dialog that edits a node's JSON object through a NodeSchemaDraft, with one panel
 * per schema group and one editor row per field. Every editor writes into the draft and then calls
 * Refresh, which recomputes from the draft which groups and rows are visible, which editors are
 * enabled, the validation text and whether the remove-unsupported button is on. On submit the
 * draft is built and handed to apply, but only while the dialog is still current. A model
 * PropertyChanged handler, detached on close, calls CloseStale once the caller's check fails;
 * CloseStale wipes the draft and editors and sets a flag that silences every later handler.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;
using Brushes = System.Windows.Media.Brushes;
namespace Dordator.Client.UI;
internal static class NodeSchemaWindow
{
    /// <summary>
    /// Returns the form without showing it. The current delegate is the caller's own check that
    /// this edit still applies. newNode chooses NodeSchemaDraft.NewFrom over the plain constructor.
    /// </summary>
    internal static FormDialog CreateDialog(System.Windows.Window owner, JsonObject node, Action<JsonObject> apply,
        Func<bool> current, MainViewModel model, bool newNode = false)
    {
        // Only CloseStale sets this, and nothing resets it, so once the dialog is stale Refresh
        // and every editor handler stay inert.
        bool invalidated = false;
        FormDialog form = new(owner, nameof(NodeSchemaWindow), "HandleSchemaEditor", "Apply")
        {
            Width = 720
        };
        StackPanel body = new();
        form.AddContent(body);
        TextBlock errors = new()
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new(0, 10, 0, 0),
            Foreground = ClientTheme.Brush("BrushWarning", Brushes.DarkOrange)
        };
        NodeSchemaDraft draft = newNode ? NodeSchemaDraft.NewFrom(node) : new(node);
        // Kept so Refresh can toggle each row and editor, and so CloseStale can clear each editor
        // by its control type.
        List<(string GroupId, NodeSchema.Field Field, System.Windows.FrameworkElement Row, System.Windows.Controls.Control Editor)> rows = [];
        List<(string GroupId, System.Windows.FrameworkElement Panel)> groups = [];
        // CloseStale sets this while it clears editors, so the change events those clears raise do
        // not write back into the draft.
        bool updating = false;
        // Combines local invalidation, the visibility and enabled state of owner and form, and the
        // caller's current().
        bool Current()
        {
            return !invalidated && owner.IsVisible && owner.IsEnabled && form.IsVisible && current();
        }
        void Refresh()
        {
            if (updating || invalidated)
                return;
            // Maps each group id that NodeSchema.Groups returns for the current draft to its field
            // ids. A group that is missing or has no fields collapses. A row shows only if its
            // field id is listed under its own group.
            Dictionary<string, HashSet<string>> visible = NodeSchema.Groups(draft)
                .ToDictionary(g => g.Id, g => g.Fields.Select(f => f.Id).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
            foreach ((string groupId, System.Windows.FrameworkElement panel) in groups)
                panel.Visibility = visible.TryGetValue(groupId, out HashSet<string>? ids) && ids.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            foreach ((string groupId, NodeSchema.Field field, System.Windows.FrameworkElement row, System.Windows.Controls.Control editor) in rows)
            {
                row.Visibility = visible.TryGetValue(groupId, out HashSet<string>? ids) && ids.Contains(field.Id) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // NodeAddress is never editable here, and neither is any field the draft reports a
                // reason for.
                editor.IsEnabled = field.Id != "NodeAddress" && draft.UnsupportedReason(field.Id) == null;
            }
            errors.Text = string.Join("FilterSeparator", draft.ValidationErrors());
            // The button is enabled only while the draft still lists unsupported options.
            form.SetButton("NsRemoveUnsupported", "SetupRemoveUnsupported", draft.UnsupportedOptions.Length != 0);
        }
        // Shared by the combo box, password box and text box handlers. Check boxes go through
        // SetFlag instead.
        void SetText(NodeSchema.Field field, string value)
        {
            if (updating || invalidated)
                return;
            draft.SetText(field.Id, value);
            Refresh();
        }
        void AddGroup(NodeSchema.Group group)
        {
            StackPanel panel = new() { Margin = new(0, 8, 0, 12) };
            panel.Children.Add(L.WithText<TextBlock>(new()
            {
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 15,
                Margin = new(0, 4, 0, 8)
            }, TextBlock.TextProperty, group.Label));
            groups.Add((group.Id, panel));
            body.Children.Add(panel);
            foreach (NodeSchema.Field field in group.Fields)
            {
                StackPanel row = new() { Margin = new(0, 0, 0, 8) };
                System.Windows.Controls.Control editor;
                // The check box carries the field label itself, so flag rows get no separate label
                // TextBlock.
                if (field.Kind == "NsFlag")
                {
                    editor = L.WithText<System.Windows.Controls.CheckBox>(new System.Windows.Controls.CheckBox { IsChecked = draft.Flag(field.Id) },
                        System.Windows.Controls.ContentControl.ContentProperty, field.Label);
                    ((System.Windows.Controls.CheckBox)editor).Checked += (_, _) =>
                    {
                        if (!updating && !invalidated)
                        {
                            draft.SetFlag(field.Id, true);
                            Refresh();
                        }
                    };
                    ((System.Windows.Controls.CheckBox)editor).Unchecked += (_, _) =>
                    {
                        if (!updating && !invalidated)
                        {
                            draft.SetFlag(field.Id, false);
                            Refresh();
                        }
                    };
                }
                else
                {
                    row.Children.Add(L.WithText<TextBlock>(new()
                    {
                        Style = (System.Windows.Style)form.FindResource("SettingsLabel"),
                        TextWrapping = System.Windows.TextWrapping.Wrap
                    }, TextBlock.TextProperty, field.Label));
                    if (field.Kind == "NsSelect")
                    {
                        // For the NodeUser field under the NsTrojan protocol, the schema's choices
                        // are replaced by this fixed pair.
                        string[] choices = field.Id == "NodeUser" && draft.Protocol == "NsTrojan"
                            ? ["NsEmptyPassword", "ManageUsername"]
                            : field.Choices;
                        // Security choices are narrowed to those the draft's transport supports.
                        if (field.Id == "NodeSecurity")
                            choices = choices.Where(draft.SupportsTransport).ToArray();
                        string current = draft.Text(field.Id);
                        System.Windows.Controls.ComboBox choice = new()
                        {
                            ItemsSource = choices.Append(current).Distinct(StringComparer.Ordinal)
                                .Select(x => new KeyValuePair<string, string>(x, x.Length == 0 ? L.T("NsNone") : x)).ToArray(),
                            DisplayMemberPath = "NsPair2",
                            SelectedValuePath = "NsPair1",
                            SelectedValue = current,
                            MinWidth = 240
                        };
                        // A null selection is stored as an empty string.
                        choice.SelectionChanged += (_, _) => SetText(field, choice.SelectedValue as string ?? string.Empty);
                        editor = choice;
                    }
                    else if (field.Secure)
                    {
                        System.Windows.Controls.PasswordBox password = new() { Password = draft.Text(field.Id) };
                        password.PasswordChanged += (_, _) => SetText(field, password.Password);
                        editor = password;
                    }
                    else
                    {
                        // A field is multiline if any of these holds: a mapping for this protocol
                        // and field has kind NsCert or NsCfgKeep, the id contains NsPem in any
                        // case, the id is NodeJson or NodeRawObject, or the current text already
                        // contains a newline.
                        bool multiline = NodeSchema.Mappings.Any(m => m.Applies(draft.Protocol) && m.Field == field.Id
                            && m.Kind is "NsCert" or "NsCfgKeep") || field.Id.Contains("NsPem", StringComparison.OrdinalIgnoreCase)
                            || field.Id is "NodeJson" or "NodeRawObject" || draft.Text(field.Id).Contains('\n');
                        System.Windows.Controls.TextBox text = new()
                        {
                            Text = draft.Text(field.Id),
                            AcceptsReturn = multiline,
                            TextWrapping = multiline ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap,
                            MinHeight = multiline ? 70 : 0,
                            MaxHeight = multiline ? 160 : double.PositiveInfinity,
                            VerticalScrollBarVisibility = multiline ? System.Windows.Controls.ScrollBarVisibility.Auto : System.Windows.Controls.ScrollBarVisibility.Hidden
                        };
                        text.TextChanged += (_, _) => SetText(field, text.Text);
                        editor = text;
                    }
                }
                // The field id is stored on the control so the editor can be identified by field.
                editor.Tag = field.Id;
                L.Bind(editor, System.Windows.Automation.AutomationProperties.NameProperty, field.Label);
                row.Children.Add(editor);
                // The note is added once, when the row is built. Refresh later changes only
                // whether the editor is enabled, not this text.
                string? unsupported = draft.UnsupportedReason(field.Id);
                if (unsupported != null)
                    row.Children.Add(new TextBlock
                    {
                        Text = unsupported,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Style = (System.Windows.Style)form.FindResource("SettingsNote")
                    });
                rows.Add((group.Id, field, row, editor));
                panel.Children.Add(row);
            }
        }
        // Groups are added in this order: the common group, then the protocol's own fields, then
        // the protocol's extra groups looked up by id and relabelled with GroupLabel. If the
        // protocol has no entry, p is null and only the common group is built.
        foreach (NodeSchema.Group group in new NodeSchema.Group[] { new("CommonParams", "NsCommonDesc", NodeSchema.Data.Common) }
            .Concat(NodeSchema.Data.Protocols.TryGetValue(draft.Protocol, out
                NodeSchema.ProtocolFields? p) ? [new("ProtocolParams", "NsProtocolDesc", p.Fields)] : [])
            .Concat(p == null
                ? []
                : p.Groups.Select(id => NodeSchema.Data.Groups.First(x => x.Id == id) with { Label = NodeSchema.GroupLabel(id) })))
            AddGroup(group);
        // Does nothing once the dialog is not current. Otherwise it removes the unsupported
        // options from the draft and refreshes, which also turns this button off.
        form.AddButton("SetupRemoveUnsupported", _ =>
        {
            if (!Current())
                return Task.CompletedTask;
            draft.RemoveUnsupportedOptions();
            Refresh();
            return Task.CompletedTask;
        }, "NsRemoveUnsupported");
        form.AddContent(errors);
        // Runs once after every row exists, so initial visibility, enabled state and errors match
        // the draft before the form is shown.
        Refresh();
        form.OnSubmit = _ =>
        {
            if (!Current())
                return Task.FromResult(false);
            // Current is checked again after Build. If the dialog went stale in between, the built
            // object is dropped and apply is never called.
            JsonObject built = draft.Build();
            if (!Current())
                return Task.FromResult(false);
            apply(built);
            return Task.FromResult(true);
        };
        // Tests the caller's current() alone. When it fails, the dialog is wiped and keeps showing
        // the stale-error message rather than closing itself.
        PropertyChangedEventHandler changed = (_, _) =>
        {
            if (!current())
            {
                CloseStale();
                form.SetError(L.T("NodeSchemaStale"));
            }
        };
        model.PropertyChanged += changed;
        // Unsubscribing here ends the model's reference to this handler. CloseStale also runs on a
        // normal close.
        form.Closed += (_, _) =>
        {
            model.PropertyChanged -= changed;
            CloseStale();
        };
        // May run twice, once on staleness and again on close. A second run only repeats the same
        // clearing.
        void CloseStale()
        {
            invalidated = true;
            updating = true;
            draft.Clear();
            foreach ((string _, NodeSchema.Field _, System.Windows.FrameworkElement _, System.Windows.Controls.Control editor) in rows)
            {
                editor.IsEnabled = false;
                switch (editor)
                {
                    case System.Windows.Controls.TextBox text: text.Clear(); break;
                    case System.Windows.Controls.PasswordBox password: password.Clear(); break;
                    // Setting ItemsSource to null empties the combo box, and its SelectionChanged
                    // is ignored because updating is set.
                    case System.Windows.Controls.ComboBox combobox: combobox.ItemsSource = null; break;
                    case System.Windows.Controls.CheckBox check: check.IsChecked = false; break;
                }
            }
            errors.Text = string.Empty;
            form.SetSubmitEnabled(false);
            form.SetButton("NsRemoveUnsupported", "SetupRemoveUnsupported", false);
            // Only updating is reset here. invalidated stays true, so the editors remain inert.
            updating = false;
        }
        return form;
    }
}
