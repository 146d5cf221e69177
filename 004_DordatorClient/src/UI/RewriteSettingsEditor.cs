/*
 * Edits the rewrite settings of the automation account that is signed in when the control is
 * built. It lays out check boxes and text boxes keyed by RewriteSettings property names, turns
 * them back into a RewriteSettings through Read, and sends it as an ApplyRewriteSettings request
 * through MainViewModel.RunAsync. Edits mark the form dirty; in auto-save mode a debounce timer
 * then calls ApplyAsync, which shares one in-flight save among callers. Model property changes are
 * checked against the identity captured at construction: a mismatch wipes and disables the form
 * for good, while a stored-settings change reloads a clean form or offers a reload button on a
 * dirty one. The script cache and notification cards keep their own local state and stop listening
 * when Dispose raises Closed.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;
using M = System.Windows.Media;
namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

internal sealed class RewriteSettingsEditor : UserControl, IDisposable
{
    /// <summary>
    /// Parent for file and confirmation dialogs when the control has no window of its own, and
    /// checked for visibility and enabled state before every action.
    /// </summary>
    private readonly Window owner;
    private readonly MainViewModel model;
    private readonly string account;
    private readonly bool authenticated;
    private readonly bool guest;
    private readonly bool autoSave;
    /// <summary>
    /// Root layout whose last two children are always the error line and the submit slot;
    /// AddContent inserts new content ahead of those two.
    /// </summary>
    private readonly StackPanel panel = new();
    /// <summary>
    /// Stack panel of the section being filled; while null, AddContent puts content straight into
    /// the root panel.
    /// </summary>
    private StackPanel? sectionBody;
    /// <summary>
    /// Single message line for the whole form; SetError and SetStatus differ only in the foreground
    /// brush they set.
    /// </summary>
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
    private readonly Button submit = L.WithText(new Button { Content = "保存", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 16, 0, 0) }, ContentControl.ContentProperty, "保存");
    private readonly Button reload = L.WithText(new Button { Content = "重新载入", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 12, 0, 0) }, ContentControl.ContentProperty, "重新载入");
    /// <summary>
    /// Keyed by RewriteSettings property names, so Read, Value, SetValue and ReloadCurrent find
    /// controls with the same nameof keys used when the controls were added.
    /// </summary>
    private readonly Dictionary<string, Control> fields = [];
    /// <summary>
    /// Debounce timer for auto-save; MarkDirty shortens it to 1 ms for check box clicks, and the
    /// tick handler resets it to 650 ms when it has to wait.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// Assigned near the end of the constructor; ApplyCoreAsync returns false while it is still
    /// null.
    /// </summary>
    private Func<RewriteSettingsEditor, Task<bool>>? OnSubmit;
    /// <summary>
    /// Settings the form was last loaded from or saved as, compared with model.State.Rewrite to
    /// detect changes made elsewhere.
    /// </summary>
    private RewriteSettings original;
    /// <summary>
    /// Most recent ApplyCoreAsync task, so ApplyAsync and FlushAsync can await a save already
    /// running instead of starting a second one.
    /// </summary>
    private Task<bool>? applying;
    /// <summary>
    /// dirty means unsaved edits; flushing lets a save run while the control is hidden; processing
    /// blocks other actions during a save or button action; scopeLost never resets; reloading mutes
    /// MarkDirty while ReloadCurrent writes fields.
    /// </summary>
    private bool dirty, flushing, processing, disposed, scopeLost, reloading;
    /// <summary>
    /// Incremented on every edit so a save only clears dirty if no edit came in while it was
    /// awaiting. Example: a save starts at version 4, the user types during the await, the version
    /// becomes 5, and dirty stays true.
    /// </summary>
    private int draftVersion;
    /// <summary>
    /// True only while the editor is neither disposed nor out of scope and the model still reports
    /// the account, authentication and guest values captured in the constructor.
    /// </summary>
    private bool Current() => !disposed && !scopeLost && model.State.AutomationAccountIdentity == account && model.State.IsAuthenticated == authenticated && model.State.IsGuest == guest;
    internal bool HasPendingChanges => dirty || applying is { IsCompleted: false };
    /// <summary>
    /// The identity, authentication and guest values read here fix the editor's scope for its whole
    /// lifetime.
    /// </summary>
    internal RewriteSettingsEditor(Window owner, MainViewModel model, bool autoSave = false, bool showSubmit = true, Func<Window, string?>? chooseCertificateFile = null)
    {
        this.owner = owner;
        this.model = model;
        this.autoSave = autoSave;
        account = model.State.AutomationAccountIdentity;
        authenticated = model.State.IsAuthenticated;
        guest = model.State.IsGuest;
        // Starting baseline for change detection, taken from the same model state the fields are
        // filled from.
        original = model.State.Rewrite;
        Content = panel;
        panel.Children.Add(error);
        // An empty Border takes the submit slot when the button is hidden, so the root still ends
        // with two fixed children and AddContent's insert position stays correct.
        panel.Children.Add(showSubmit ? submit : new Border());
        submit.SetResourceReference(StyleProperty, "PrimaryButton");
        submit.Click += async (_, _) => await ApplyAsync();
        // The timer fires once per Start; it saves only if there are still edits, the scope is
        // current and the control is shown. While the model or another action is busy it retries
        // 650 ms later instead of dropping the save.
        saveTimer.Tick += async (_, _) =>
        {
            saveTimer.Stop();
            if (dirty && Current() && IsVisible && IsLoaded)
            {
                if (model.IsBusy || processing)
                {
                    saveTimer.Interval = TimeSpan.FromMilliseconds(650);
                    saveTimer.Start();
                }
                else
                {
                    await ApplyAsync();
                }
            }
        };
        // Every field below starts from this snapshot, the same value stored in original above.
        var settings = model.State.Rewrite;
        BeginSection("SSL 重写规则");
        AddContent(L.WithText(new TextBlock { Text = "修改在保存并生效入口服务器后才会影响已打开的监听端口。修改前请备份自己的规则；导入规则文件不会自动保存或生效。", TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "修改在保存并生效入口服务器后才会影响已打开的监听端口。修改前请备份自己的规则；导入规则文件不会自动保存或生效。"));
        AddToggle(nameof(settings.Enabled), "允许穿透解密至本地 127.0.0.1:本地端口", settings.Enabled);
        AddPortFields(settings);
        AddText(nameof(settings.Hostnames), "浏览器接收解密内容的域名", settings.Hostnames, true, 70);
        AddText(nameof(settings.ExcludedHostnames), "永不解密的域名", settings.ExcludedHostnames, true, 60);
        BeginSection("改写规则");
        AddText(nameof(settings.RulesJson), "规则 JSON（可保留已保存内容）", settings.RulesJson, true, 180);
        // Import only replaces the rules text; the TextChanged handler then marks the form dirty,
        // so nothing is stored until a save. Errors thrown here are shown by AddButton's click
        // handler.
        AddButton("导入 JSON 文件…", form =>
        {
            var dialog = new OpenFileDialog { Title = L.T("importRewriteRules"), Filter = L.T("jsonFilter"), CheckFileExists = true };
            if (dialog.ShowDialog(Window.GetWindow(form) ?? owner) == true)
            {
                var info = new FileInfo(dialog.FileName);
                // The file size is checked before the file is read, so an oversized file is
                // refused without being loaded into memory.
                if (info.Length > RewriteSettings.MaximumRulesBytes)
                {
                    throw new InvalidDataException(L.T("rewriteRulesImportTooLarge"));
                }
                form.SetValue(nameof(RewriteSettings.RulesJson), RewriteSettings.ImportRulesJson(System.IO.File.ReadAllText(dialog.FileName)));
            }
            return Task.CompletedTask;
        });
        // Chaining works because AddText and AddButton return the editor. The last button sends
        // the form's current values as a ValidateRewriteSettings request and only reports the
        // result; it does not change any field.
        AddText(nameof(settings.MaxBodyBytes), "响应体上限（字节）", settings.MaxBodyBytes.ToString(), false, 130).AddText(nameof(settings.ScriptTimeoutMilliseconds), "脚本超时（毫秒）", settings.ScriptTimeoutMilliseconds.ToString(), false, 130).AddButton("重置为当前账户的推荐值", async form =>
        {
            // Read throws on a non-integer number field, which AddButton turns into an error
            // message before any request is sent.
            var candidate = Read(form);
            if (await model.RunAsync(new ClientRequest(ClientAction.ValidateRewriteSettings) { Rewrite = candidate, ExpectedAccountIdentity = account }))
            {
                form.SetStatus(L.T("rewriteSettingsValid"));
            }
            else
            {
                form.SetError(model.Error ?? L.T("validateRequestFailed"));
            }
        });
        BeginSection("系统 CA 证书");
        // Checks run before the save dialog and again after it and after the request, because the
        // modal dialog and the await both give the account or window time to change; after a
        // change the handler exits without touching the form.
        AddButton("导出证书文件…", async form =>
        {
            if (!Current() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible || model.IsBusy)
            {
                return;
            }
            // Uses the chooser passed to the constructor if there is one, otherwise the
            // SaveFileDialog in ChooseCertificateFile; a null path means the user cancelled.
            string? path = (chooseCertificateFile ?? ChooseCertificateFile)(Window.GetWindow(form) ?? owner);
            if (path is not null && Current() && owner.IsVisible && owner.IsEnabled && form.IsVisible)
            {
                // Relative paths are refused, so the export request only ever carries a fully
                // qualified path.
                if (!Path.IsPathFullyQualified(path))
                {
                    form.SetError(L.T("certificateSaveFailed"));
                    return;
                }
                var success = await model.RunAsync(new ClientRequest(ClientAction.ExportRewriteCertificate) { Text = path, ExpectedAccountIdentity = account });
                if (!Current() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible)
                {
                    return;
                }
                if (success)
                {
                    form.SetStatus(L.T("certificateExported"));
                }
                else
                {
                    form.SetError(model.Error ?? L.T("rewriteRequestFailed"));
                }
            }
        })
        .AddButton("保存证书并安装到系统根证书", async form =>
        {
            // Cancel is the dialog's default result, so only an explicit OK sends the install
            // request.
            if (AppDialog.Show(Window.GetWindow(form) ?? owner, L.T("installRewriteCertificateTitle"), L.T("installRewriteCertificateQuestion"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                return;
            }
            if (!Current() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible)
            {
                return;
            }
            if (await model.RunAsync(new ClientRequest(ClientAction.InstallRewriteCertificate) { ExpectedAccountIdentity = account }))
            {
                form.SetStatus(L.T("rewriteCertificateInstalled"));
            }
            else
            {
                form.SetError(model.Error ?? L.T("rewriteRequestFailed"));
            }
        })
        .AddButton("移除系统 CA 证书", async form =>
        {
            // Confirmed the same way as installation, with Cancel as the default result.
            if (AppDialog.Show(Window.GetWindow(form) ?? owner, L.T("removeRewriteCertificateTitle"), L.T("removeRewriteCertificateQuestion"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                return;
            }
            if (!Current() || !owner.IsVisible || !owner.IsEnabled || !form.IsVisible)
            {
                return;
            }
            if (await model.RunAsync(new ClientRequest(ClientAction.RemoveRewriteCertificate) { ExpectedAccountIdentity = account }))
            {
                form.SetStatus(L.T("rewriteCertificateRemoved"));
            }
            else
            {
                form.SetError(model.Error ?? L.T("rewriteRequestFailed"));
            }
        });
        // Clearing the section makes the cache card, the notification card and the reload button
        // go straight into the root panel, ahead of the error line and submit slot.
        sectionBody = null;
        AddScriptCache(this, owner, model);
        AddScriptNotifications(this, model);
        AddContent(reload);
        // Reload discards local edits in favour of the stored settings; the guard keeps it from
        // running during a save or while the owner window is hidden or disabled.
        reload.Click += (_, _) =>
        {
            if (Current() && !processing && IsVisible && owner.IsVisible && owner.IsEnabled)
            {
                ReloadCurrent();
            }
        };
        // Refuses to save if the stored settings no longer equal the baseline, so edits made on
        // another base never overwrite changes made elsewhere. After a successful request the
        // candidate becomes the new baseline for later comparisons.
        OnSubmit = async form =>
        {
            if (!Current() || model.State.Rewrite != original)
            {
                form.SetError(L.T("rewriteSettingsChangedElsewhere"));
                return false;
            }
            var candidate = Read(form);
            var success = await model.RunAsync(new ClientRequest(ClientAction.ApplyRewriteSettings) { Rewrite = candidate, ExpectedAccountIdentity = account });
            // If the scope changed during the request, the result is neither shown nor recorded.
            if (!Current())
            {
                return false;
            }
            if (!success)
            {
                form.SetError(model.Error ?? L.T("applyRewriteRequestFailed"));
            }
            else
            {
                original = candidate;
                form.SetStatus(candidate.Enabled ? L.T("rewriteSettingsAppliedEnabled") : L.T("rewriteSettingsAppliedDisabled"));
            }
            return success;
        };
        // Handlers are attached only after every field holds its initial value, so building the
        // form does not mark it dirty.
        foreach (var box in fields.Values.OfType<TextBox>())
        {
            box.TextChanged += (_, _) => MarkDirty(false);
        }
        foreach (var toggle in fields.Values.OfType<CheckBox>())
        {
            // Click is raised by user toggles but not by setting IsChecked in code, so
            // ReloadCurrent and the scope-loss reset do not call this handler; a toggle saves
            // after 1 ms instead of 650 ms.
            toggle.Click += (_, _) => MarkDirty(true);
        }
        model.PropertyChanged += StateChanged;
        // Unloading only stops the timer; the model subscription stays until Dispose.
        Unloaded += (_, _) => saveTimer.Stop();
    }
    /// <summary>
    /// Runs on every model property change and after each save or button action. A lost scope is
    /// final: fields are blanked and the panel disabled. An external settings change is ignored
    /// during processing, because the editor's own save can change the model; the call from the
    /// action's finally block checks again afterwards.
    /// </summary>
    private void StateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (disposed || scopeLost)
        {
            return;
        }
        if (!Current())
        {
            // scopeLost is set before the fields are cleared, so the TextChanged events from Clear
            // find Current false and do not mark the form dirty again.
            scopeLost = true;
            dirty = false;
            saveTimer.Stop();
            reload.Visibility = Visibility.Collapsed;
            foreach (var box in fields.Values.OfType<TextBox>())
            {
                box.Clear();
            }
            foreach (var toggle in fields.Values.OfType<CheckBox>())
            {
                toggle.IsChecked = false;
            }
            panel.IsEnabled = false;
            SetError(L.T("rewriteScopeLost"));
        }
        else if (!processing && model.State.Rewrite != original)
        {
            // A dirty form is never overwritten: auto-save stops and the user has to press reload,
            // which drops their edits.
            if (dirty)
            {
                saveTimer.Stop();
                reload.Visibility = Visibility.Visible;
                SetError(L.T("rewriteExternalChangedWhileDirty"));
            }
            else
            {
                ReloadCurrent();
            }
        }
    }
    /// <summary>
    /// discrete is true for check box clicks. Auto-save starts only while the stored settings still
    /// equal the baseline; otherwise OnSubmit would refuse the save anyway.
    /// </summary>
    private void MarkDirty(bool discrete)
    {
        if (!Current() || reloading)
        {
            return;
        }
        dirty = true;
        draftVersion++;
        if (autoSave && IsLoaded && model.State.Rewrite == original)
        {
            saveTimer.Stop();
            saveTimer.Interval = TimeSpan.FromMilliseconds(discrete ? 1 : 650);
            saveTimer.Start();
        }
    }

    /// <summary>
    /// Copies the stored settings into every field and makes them the new baseline. The reloading
    /// flag is set first, because each SetValue raises TextChanged and would otherwise mark the
    /// form dirty again.
    /// </summary>
    private void ReloadCurrent()
    {
        if (!Current() || processing)
        {
            return;
        }

        reloading = true;
        try
        {
            original = model.State.Rewrite;
            SetToggle(nameof(original.Enabled), original.Enabled);
            SetValue(nameof(original.Hostnames), original.Hostnames);
            SetValue(nameof(original.ExcludedHostnames), original.ExcludedHostnames);
            SetValue(nameof(original.RulesJson), original.RulesJson);
            SetValue(nameof(original.Port), original.Port.ToString());
            SetValue(nameof(original.UpstreamPort), original.UpstreamPort.ToString());
            SetValue(nameof(original.MaxBodyBytes), original.MaxBodyBytes.ToString());
            SetValue(nameof(original.ScriptTimeoutMilliseconds), original.ScriptTimeoutMilliseconds.ToString());
            dirty = false;
            saveTimer.Stop();
            reload.Visibility = Visibility.Collapsed;
            SetStatus(L.T("rewriteExternalChangedClean"));
        }
        finally
        {
            reloading = false;
        }
    }
    /// <summary>
    /// Callers that arrive while a save is running get that save's result instead of starting
    /// another, and any pending debounce is cancelled first.
    /// </summary>
    internal async Task<bool> ApplyAsync()
    {
        saveTimer.Stop();
        if (applying is { IsCompleted: false } active)
        {
            return await active;
        }
        applying = ApplyCoreAsync();
        return await applying;
    }
    /// <summary>
    /// Used when pending edits must be saved before leaving. It waits for a running save and
    /// returns false if that save failed, returns true when there is nothing to save, and otherwise
    /// saves with flushing set so a hidden control can still submit.
    /// </summary>
    internal async Task<bool> FlushAsync()
    {
        saveTimer.Stop();
        if (applying is { IsCompleted: false } active)
        {
            if (!await active)
            {
                return false;
            }
        }
        if (!dirty)
        {
            return true;
        }

        flushing = true;
        try
        {
            return await ApplyAsync();
        }
        finally
        {
            flushing = false;
        }
    }
    /// <summary>
    /// Returns false without doing anything unless the scope is current, no other action is
    /// running, the control is shown (or a flush is running) and the owner window is shown and
    /// enabled.
    /// </summary>
    private async Task<bool> ApplyCoreAsync()
    {
        if (!Current() || processing || (!IsVisible && !flushing) || !owner.IsVisible || !owner.IsEnabled || OnSubmit is null)
        {
            return false;
        }
        var version = draftVersion;
        processing = true;
        // The panel is disabled for the whole save, so fields and buttons cannot change while
        // OnSubmit reads and sends them.
        panel.IsEnabled = false;
        error.Text = string.Empty;
        try
        {
            bool ok = await OnSubmit(this);
            if (ok && draftVersion == version)
            {
                dirty = false;
            }
            return ok;
        }
        catch (Exception exception)
        {
            // Exceptions, such as a number field that is not a whole number, become the form's
            // error text, but only while the scope is still current.
            if (Current())
            {
                SetError(exception.Message);
            }
            return false;
        }
        finally
        {
            processing = false;
            if (Current())
            {
                panel.IsEnabled = true;
            }
            // Re-checks model state after processing clears, so an external change or scope loss
            // that came in during the save is handled now.
            StateChanged(null, new PropertyChangedEventArgs(null));
        }
    }
    /// <summary>
    /// Can be called more than once; only the first call stops the timer, detaches from the model
    /// and raises Closed, which the script cards use to detach their own handlers.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        saveTimer.Stop();
        model.PropertyChanged -= StateChanged;
        Closed?.Invoke(this, EventArgs.Empty);
    }
    internal event EventHandler? Closed;
    /// <summary>
    /// Builds the candidate from the fields and runs GenerateConfig on it before returning. Number
    /// throws with the field's label, so typing "12a" for the body limit fails before any request
    /// is made; empty text also fails.
    /// </summary>
    private static RewriteSettings Read(RewriteSettingsEditor form) // 读取各控件的原始输入。
    {
        int Number(string key, string label) { if (!int.TryParse(form.Value(key), out var value)) { throw new InvalidDataException(label + L.T("fieldMustBeWholeNumber")); } return value; }
        var settings = new RewriteSettings { Enabled = form.Checked(nameof(RewriteSettings.Enabled)), Hostnames = form.Value(nameof(RewriteSettings.Hostnames)), ExcludedHostnames = form.Value(nameof(RewriteSettings.ExcludedHostnames)), RulesJson = form.Value(nameof(RewriteSettings.RulesJson)), Port = Number(nameof(RewriteSettings.Port), L.T("本地监听端口")), UpstreamPort = Number(nameof(RewriteSettings.UpstreamPort), L.T("本地入口端口")), MaxBodyBytes = Number(nameof(RewriteSettings.MaxBodyBytes), L.T("responseBodyLimit")), ScriptTimeoutMilliseconds = Number(nameof(RewriteSettings.ScriptTimeoutMilliseconds), L.T("rewriteScriptTimeout")) };
        settings.GenerateConfig();
        return settings;
    }
    /// <summary>
    /// A missing key or a control of the other type reads as unchecked here and as an empty string
    /// in Value; the setters below then do nothing.
    /// </summary>
    internal bool Checked(string key) => fields.TryGetValue(key, out var control) && control is CheckBox box && box.IsChecked == true;
    internal string Value(string key) => fields.TryGetValue(key, out var control) && control is TextBox box ? box.Text : string.Empty;
    internal void SetToggle(string key, bool value) { if (fields.TryGetValue(key, out var control) && control is CheckBox box) box.IsChecked = value; }
    internal void SetValue(string key, string value) { if (fields.TryGetValue(key, out var control) && control is TextBox box) box.Text = value; }
    /// <summary>
    /// The control name is "Field" plus the key, and the control is registered under the bare key
    /// for lookups.
    /// </summary>
    private RewriteSettingsEditor AddToggle(string key, string label, bool value)
    {
        var box = L.WithText(new CheckBox { Name = "Field" + key, IsChecked = value }, ContentControl.ContentProperty, label);
        fields[key] = box;
        AddContent(box);
        return this;
    }
    /// <summary>
    /// Multiline boxes grow up to at least 260 pixels: a minimum height of 70 caps them at 260, a
    /// minimum height of 300 fixes them at 300. The label is bound as the automation name.
    /// </summary>
    private RewriteSettingsEditor AddText(string key, string label, string value, bool multiline = false, double minHeight = 130)
    {
        var title = L.WithText(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, label);
        title.SetResourceReference(StyleProperty, "FieldLabelText"); AddContent(title); var box = new TextBox { Name = "Field" + key, Text = value, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (multiline)
        {
            box.MinHeight = minHeight; box.MaxHeight = Math.Max(minHeight, 260); box.VerticalContentAlignment = VerticalAlignment.Top; box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        L.Bind(box, AutomationProperties.NameProperty, label);
        fields[key] = box; AddContent(box); return this;
    }
    /// <summary>
    /// Places both port fields side by side in a two-column grid, with a 12-pixel gap after the
    /// first column, and registers each under its property name like the other fields.
    /// </summary>
    private void AddPortFields(RewriteSettings settings)
    {
        var ports = new Grid();
        ports.ColumnDefinitions.Add(new ColumnDefinition()); ports.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (key, label, value, column) in new (string Key, string Label, int Value, int Column)[]
        {
            (nameof(RewriteSettings.Port), "本地监听端口", settings.Port, 0),
            (nameof(RewriteSettings.UpstreamPort), "本地入口端口", settings.UpstreamPort, 1)
        })
        {
            var box = new StackPanel { Margin = column == 0 ? new(0, 0, 12, 0) : new(0) };
            box.Children.Add(L.WithText(new TextBlock { Style = (Style)FindResource("FieldLabelText") }, TextBlock.TextProperty, label));
            var field = new TextBox { Name = "Field" + key, Text = value.ToString() };
            L.Bind(field, AutomationProperties.NameProperty, label);
            fields[key] = field; box.Children.Add(field); Grid.SetColumn(box, column); ports.Children.Add(box);
        }
        AddContent(ports);
    }
    /// <summary>
    /// Every added button shares the processing flag with saving, so a button action and a save
    /// never run at the same time. Exceptions are shown on the form, and the model state is
    /// re-checked when the action ends.
    /// </summary>
    private RewriteSettingsEditor AddButton(string label, Func<RewriteSettingsEditor, Task> action)
    {
        var button = L.WithText(new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 12, 0, 0) }, ContentControl.ContentProperty, label);
        AddContent(button); button.Click += async (_, _) =>
        {
            if (!Current() || processing || !IsVisible || !owner.IsVisible || !owner.IsEnabled) { return; }
            processing = true;
            panel.IsEnabled = false;
            error.Text = string.Empty;
            try
            {
                await action(this);
            }
            catch (Exception exception)
            {
                if (Current())
                {
                    SetError(exception.Message);
                }
            }
            finally
            {
                processing = false;
                if (Current())
                {
                    panel.IsEnabled = true;
                }
                StateChanged(null, new PropertyChangedEventArgs(null));
            }
        }; return this;
    }
    /// <summary>
    /// The card's stack panel becomes the target of later AddContent calls until the next section
    /// starts or sectionBody is cleared.
    /// </summary>
    private void BeginSection(string title)
    {
        sectionBody = null;
        var content = new StackPanel();
        content.Children.Add(L.WithText(new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 16) }, TextBlock.TextProperty, title));
        var section = new Border { Child = content, Style = (Style)FindResource("ClientCard") }; AddContent(section);
        sectionBody = content;
    }
    /// <summary>
    /// Without a section, content goes just before the last two root children. Example: the root
    /// holds [error, submit], so the first insert goes at index 0; with [card, error, submit] the
    /// next goes at index 1.
    /// </summary>
    private void AddContent(FrameworkElement content) { if (sectionBody is not null) { sectionBody.Children.Add(content); } else { panel.Children.Insert(panel.Children.Count - 2, content); } }
    /// <summary>
    /// Uses the theme's error brush, or Firebrick if the theme has none.
    /// </summary>
    private void SetError(string value) { error.Foreground = ClientTheme.Brush(ClientTheme.Error, M.Brushes.Firebrick); error.Text = value; }
    private void SetStatus(string value) { error.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); error.Text = value; }
    /// <summary>
    /// Builds the notification card and keeps its busy flags, failure text and generation counter
    /// in locals shared by the closures below. The card redraws on every model property change
    /// until the editor's Closed event.
    /// </summary>
    private static void AddScriptNotifications(RewriteSettingsEditor dialog, MainViewModel model)
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ClientTheme.Brush(ClientTheme.Error, M.Brushes.Firebrick), Margin = new(0, 8, 0, 0) };
        var dropped = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
        var test = L.WithText(new Button { Content = "测试", Margin = new(0, 8, 8, 0) }, ContentControl.ContentProperty, "测试");
        var settings = L.WithText(new Button { Content = "系统设置", Margin = new(0, 8, 8, 0) }, ContentControl.ContentProperty, "系统设置");
        var history = new Button { Margin = new(0, 8, 0, 0) };
        AutomationProperties.SetAutomationId(status, "ScriptNotificationStatusText");
        AutomationProperties.SetAutomationId(error, "ScriptNotificationErrorText");
        AutomationProperties.SetAutomationId(dropped, "ScriptNotificationDroppedText");
        AutomationProperties.SetAutomationId(test, "TestScriptNotificationButton");
        AutomationProperties.SetAutomationId(settings, "OpenScriptNotificationSettingsButton");
        AutomationProperties.SetAutomationId(history, "OpenScriptNotificationHistoryButton");
        var actions = new WrapPanel();
        actions.Children.Add(test);
        actions.Children.Add(settings);
        actions.Children.Add(history);
        var content = new StackPanel();
        content.Children.Add(L.WithText(new TextBlock { Text = "脚本提示", Style = (Style)dialog.FindResource("SettingsTitleText") }, TextBlock.TextProperty, "脚本提示"));
        content.Children.Add(status);
        content.Children.Add(actions);
        content.Children.Add(L.WithText(new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)dialog.FindResource("FormHelpText"), Margin = new(0, 8, 0, 0) }, TextBlock.TextProperty, "测试消息仅在当前客户端预览，不会发送到服务端，也不会计入自动化生成的统计。系统设置用于系统级关闭、通知方式及声音；聊天气泡使用本客户端的提示图标设置。由限制脚本显示到正常倒计时结束的时间。"));
        content.Children.Add(dropped);
        content.Children.Add(error);
        dialog.AddContent(new Border { Child = content, Style = (Style)dialog.FindResource("ClientCard") });
        bool closed = false, testing = false, openingSettings = false;
        int generation = 0;
        string? failure = null;
        void Bind()
        {
            if (closed)
            {
                return;
            }
            var state = model.State.ScriptNotifications;
            status.Text = ScriptNotificationWindow.SystemDescription(state.SystemState);
            // The history button shows how many records are held in the current notification
            // state.
            history.Content = L.F("viewHistoryWithCount", state.Records.Count);
            history.IsEnabled = model.CanOpenScriptNotifications;
            test.IsEnabled = model.CanOpenScriptNotifications && !testing;
            settings.IsEnabled = model.CanOpenScriptNotifications && !openingSettings;
            dropped.Text = model.State.ScriptNotificationDroppedCount > 0 ? L.F("droppedNotificationCount", model.State.ScriptNotificationDroppedCount) : string.Empty;
            dropped.Visibility = dropped.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Joins the local failure and the model's history and system errors on separate lines,
            // leaving out empty and repeated messages, and hides the line when nothing is left.
            error.Text = string.Join("\n", new[] { failure, state.HistoryError, state.SystemError }.Where(x => !string.IsNullOrEmpty(x)).Distinct());
            error.Visibility = error.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        // At most one test and one settings request can run at a time; a second click on the same
        // action is ignored while the first is running.
        async Task Execute(ClientAction action)
        {
            if (closed || !dialog.IsVisible || !dialog.IsEnabled || !model.CanOpenScriptNotifications)
            {
                return;
            }
            if ((action == ClientAction.TestScriptNotification && testing) ||
                (action == ClientAction.OpenScriptNotificationSettings && openingSettings))
            {
                return;
            }
            // Each call takes a new generation so only the newest request can set failure; an
            // error from an older call that ends later is dropped.
            int version = generation + 1;
            generation = version;
            failure = null;
            if (action == ClientAction.TestScriptNotification)
            {
                testing = true;
            }
            if (action == ClientAction.OpenScriptNotificationSettings)
            {
                openingSettings = true;
            }
            Bind();
            try
            {
                await model.ExecuteScriptNotificationAsync(new ClientRequest(action));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (!closed && model.CanOpenScriptNotifications && version == generation)
                {
                    failure = exception.Message;
                }
            }
            finally
            {
                if (action == ClientAction.TestScriptNotification)
                {
                    testing = false;
                }
                if (action == ClientAction.OpenScriptNotificationSettings)
                {
                    openingSettings = false;
                }
                // Busy flags are always cleared, but the card is redrawn only while it is open and
                // notifications are still available.
                if (!closed && model.CanOpenScriptNotifications)
                {
                    Bind();
                }
            }
        }
        void StateChanged(object? sender, PropertyChangedEventArgs args) => Bind();
        model.PropertyChanged += StateChanged;
        dialog.Closed += (_, _) =>
        {
            closed = true;
            model.PropertyChanged -= StateChanged;
        };
        // Loaded can fire again when the control is reloaded, so notifications are requested again
        // each time.
        dialog.Loaded += async (_, _) => await Execute(ClientAction.LoadScriptNotifications);
        test.Click += async (_, _) => await Execute(ClientAction.TestScriptNotification);
        settings.Click += async (_, _) => await Execute(ClientAction.OpenScriptNotificationSettings);
        history.Click += (_, _) =>
        {
            if (!closed && dialog.IsVisible && dialog.IsEnabled)
            {
                // Opens history for the editor's window, or for the owner when the editor is not
                // in a window.
                ScriptNotificationWindow.Open(Window.GetWindow(dialog) ?? dialog.owner, model);
            }
        };
        Bind();
    }
    /// <summary>
    /// Builds the cache card with its own captured account and state; an empty account identity
    /// keeps both buttons disabled, and the card stops listening when the editor's Closed event
    /// fires.
    /// </summary>
    private static void AddScriptCache(RewriteSettingsEditor dialog, Window owner, MainViewModel model)
    {
        var clear = L.WithText(new Button { Content = "清除缓存", Margin = new(0, 0, 8, 0) }, ContentControl.ContentProperty, "清除缓存");
        var cancel = L.WithText(new Button { Content = "取消清除" }, ContentControl.ContentProperty, "取消清除");
        var status = new TextBlock { Margin = new(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(clear, "ClearScriptCacheButton");
        AutomationProperties.SetAutomationId(cancel, "CancelScriptCacheClearButton");
        AutomationProperties.SetAutomationId(status, "ScriptCacheStatusText");
        var actions = new WrapPanel();
        actions.Children.Add(clear);
        actions.Children.Add(cancel);
        var content = new StackPanel();
        content.Children.Add(L.WithText(new TextBlock { Text = "脚本缓存", Style = (Style)dialog.FindResource("SettingsTitleText") }, TextBlock.TextProperty, "脚本缓存"));
        content.Children.Add(actions);
        content.Children.Add(L.WithText(new TextBlock { Text = "缓存用来避免重复计算、上报计数或数据记录。由于脚本可以自行保存数据，清除缓存后相关统计事件可能会再次出现。", Style = (Style)dialog.FindResource("FormHelpText"), Margin = new(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "缓存用来避免重复计算、上报计数或数据记录。由于脚本可以自行保存数据，清除缓存后相关统计事件可能会再次出现。"));
        content.Children.Add(status);
        dialog.AddContent(new Border { Child = content, Style = (Style)dialog.FindResource("ClientCard") });
        bool closed = false, scopeLost = false, clearing = false, cancelling = false;
        string account = model.State.AutomationAccountIdentity;
        string? lastMessage = model.State.RewriteCacheMessage;
        string? failure = null;
        int generation = 0;
        // Unlike the editor's Current, this checks only the account identity, and treats an empty
        // identity as out of scope.
        bool Current() => !closed && !scopeLost && account.Length > 0 && account == model.State.AutomationAccountIdentity;
        void Bind()
        {
            if (closed)
            {
                return;
            }
            // Scope loss is sticky: once the account differs, switching back does not re-enable
            // the card.
            scopeLost |= account != model.State.AutomationAccountIdentity;
            // A new message from the model replaces any local failure text.
            if (lastMessage != model.State.RewriteCacheMessage)
            {
                lastMessage = model.State.RewriteCacheMessage;
                failure = null;
            }
            bool pending = model.State.RewriteCacheClearPending;
            // The label shows a pending retry first, then a running clear, then the idle text.
            clear.Content = pending ? L.T("清除失败，正在重试…") : clearing ? L.T("正在清除…") : L.T("清除缓存");
            clear.IsEnabled = !scopeLost && account.Length > 0 && !clearing && !cancelling && !pending;
            cancel.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
            cancel.IsEnabled = !scopeLost && account.Length > 0 && pending && !cancelling;
            status.Text = scopeLost ? L.T("当前账户已变化，缓存设置已清空。") : failure ?? model.State.RewriteCacheMessage ?? string.Empty;
            // Only a local failure is drawn in the error brush; model messages and the scope-lost
            // notice use the muted brush.
            status.Foreground = failure is not null && !scopeLost ? ClientTheme.Brush(ClientTheme.Error, M.Brushes.Firebrick) : (M.Brush)dialog.FindResource("MutedTextBrush");
            status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        async Task ExecuteAsync(bool cancelPending)
        {
            var button = cancelPending ? cancel : clear;
            // Testing the clicked button's IsEnabled reuses the rules in Bind, so a click that
            // arrives while the button is disabled does nothing.
            if (!Current() || !button.IsEnabled || !dialog.IsVisible || !dialog.IsEnabled || !owner.IsVisible || !owner.IsEnabled)
            {
                return;
            }
            // As in the notification card, only the newest request may record a failure.
            int version = generation + 1;
            generation = version;
            if (cancelPending)
            {
                cancelling = true;
            }
            else
            {
                clearing = true;
            }
            failure = null;
            Bind();
            try
            {
                // The captured account is sent with the request as the expected identity.
                await model.ExecuteRewriteScriptCacheAsync(new ClientRequest(cancelPending ? ClientAction.CancelRewriteScriptCacheClear : ClientAction.ClearRewriteScriptCache) { ExpectedAccountIdentity = account });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (Current() && generation == version)
                {
                    failure = exception.Message;
                }
            }
            finally
            {
                if (cancelPending)
                {
                    cancelling = false;
                }
                else
                {
                    clearing = false;
                }
                if (Current())
                {
                    Bind();
                }
            }
        }
        void StateChanged(object? sender, PropertyChangedEventArgs args) => Bind();
        model.PropertyChanged += StateChanged;
        dialog.Closed += (_, _) => { closed = true; model.PropertyChanged -= StateChanged; };
        clear.Click += async (_, _) => await ExecuteAsync(false);
        cancel.Click += async (_, _) => await ExecuteAsync(true);
        Bind();
    }
    /// <summary>
    /// Suggests a .cer file name and asks before overwriting; returns null when the dialog is
    /// cancelled, which the export handler treats as no choice made.
    /// </summary>
    private static string ChooseCertificateFile(Window owner)
    {
        var dialog = new SaveFileDialog { Title = L.T("exportRewriteCertificateTitle"), FileName = "dordator.cer", DefaultExt = ".cer", AddExtension = true, Filter = L.T("certificateFilter"), OverwritePrompt = true };
        return dialog.ShowDialog(owner) != true ? null! : dialog.FileName;
    }
}
