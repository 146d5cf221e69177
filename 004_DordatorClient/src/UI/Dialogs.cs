/*
 * Builds the profile-import form dialog and a question-mark button whose tooltip shows help text.
 * CreateDialog ties one form to closure state that its buttons, observers and submit handler
 * share: the chosen file, the account identity seen at opening, a cancellation source, and flags
 * for closed, invalidated and completed. Input is sorted into a file, a subscription URL or pasted
 * text. The submit handler turns it into a ClientRequest, awaits the model's import, then either
 * reports success through the model or locks the inputs and shows details in the result field.
 * Model and owner handlers are attached last and detached when the form closes.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Emoji.Wpf;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal static class ImportWindow
{
    internal static FormDialog CreateDialog(Window owner, MainViewModel model, ImportActivation? prefill = null)
    {
        bool closed = false, invalid = false, completed = false;
        // Only a File prefill becomes the selected file; any other prefill value goes into the
        // source field instead.
        var selectedFile = prefill?.Kind == ImportActivationKind.File ? prefill.Value : null;
        // The account identity at opening; submit checks it before and after the import, and the
        // model handler invalidates the dialog when it changes.
        string identity = model.State.AutomationAccountIdentity;
        // Passed to the import call and cancelled on close, account change or owner hide/disable;
        // ownerChanged may replace it, so closures read the field rather than capturing one token.
        var lifetime = new CancellationTokenSource();
        // Download options that UpdateCompatibility shows only for subscription input and that
        // submit reads only for ImportProfileUrl.
        var options = new SubscriptionDownloadFields("dialog.import.url_options", null);
        FormDialog form = new FormDialog(owner, "profile.import.title", "profile.import.description", "profile.import.submit")
            .AddText("profile.import.input.name", "profile.import.input.name_help", prefill?.SuggestedName ?? "",
                required: false, preferNameColumn: false, height: 130)
            .AddChoice("profile.import.input.mode", "profile.import.input.mode_help",
                new KeyValuePair<string, string>("url", L.T("profile.import.input.url")),
                new KeyValuePair<string, string>("text", L.T("profile.import.input.text")))
            .AddContent(options)
            .AddText("profile.import.input.text_content", "profile.import.input.text_content_help", selectedFile ?? "",
                required: false, readOnly: true, height: 130)
            .AddText("profile.import.input.source", "profile.import.input.source_help",
                selectedFile != null ? "" : prefill?.Value ?? "",
                required: true, preferNameColumn: false, height: 140)
            .AddText("profile.import.result", "profile.import.result_help", "", required: true,
                readOnly: true, preferNameColumn: false, height: 140);
        // The result field stays hidden until an import finishes with details to report.
        form.SetFieldVisible("profile.import.result", false);
        form.AddButton("profile.import.file", dialog =>
        {
            if (closed || invalid || completed || !owner.IsEnabled || !owner.IsVisible)
                return Task.CompletedTask;
            var picker = new OpenFileDialog
            {
                Title = L.T("dialog.import.file.title"),
                Filter = L.T("dialog.import.file.filter"),
                CheckFileExists = true
            };
            // The picker is modal, so the owner and dialog are checked again after it returns.
            if (picker.ShowDialog(dialog) != true || !owner.IsEnabled || !owner.IsVisible || !dialog.IsVisible)
                return Task.CompletedTask;
            selectedFile = picker.FileName;
            // Setting the source to empty leaves selectedFile intact, because the source observer
            // only drops the file for non-empty text.
            dialog.SetValue("profile.import.input.source", "");
            dialog.SetValue("profile.import.input.text_content", selectedFile);
            UpdateCompatibility();
            dialog.SetStatus(L.T("dialog.import.file.selected"));
            return Task.CompletedTask;
        }, "dialog.import.file.help");
        form.AddButton("profile.import.clear_file", dialog =>
        {
            if (closed || invalid || completed)
                return Task.CompletedTask;
            selectedFile = null;
            dialog.SetValue("profile.import.input.text_content", "");
            UpdateCompatibility();
            dialog.SetStatus(L.T("dialog.import.file.cleared"));
            return Task.CompletedTask;
        }, "dialog.import.file.clear_help");

        void UpdateCompatibility()
        {
            string value = form.Value("profile.import.input.source").Trim();
            bool urlMode = selectedFile is null && !value.Contains('\n') &&
                System.Uri.TryCreate(value, UriKind.Absolute, out Uri? source) &&
                    source.Scheme is "http" or "https";
            form.SetFieldVisible("profile.import.input.mode", urlMode);
            bool isSubscription = selectedFile is null && (!urlMode || form.Value("profile.import.input.mode") != "text") &&
                IsSubscriptionInput(value);
            options.Visibility = isSubscription ? Visibility.Visible : Visibility.Collapsed;
            form.SetFieldVisible("profile.import.input.text_content", selectedFile is not null);
            // The clear-file button is addressed by its help key here and in SetButton below.
            form.SetFieldVisible("dialog.import.file.clear_help", selectedFile is not null);
            // After completion the submit button keeps the "common.done" label set by OnSubmit.
            if (!completed)
                form.SetSubmitLabel("profile.import.submit");
        }
        form.ObserveChoice("profile.import.input.mode", _ => UpdateCompatibility());
        // Typing any non-empty source discards a chosen file, so the file and the typed text never
        // both drive an import.
        form.ObserveText("profile.import.input.source", text =>
        {
            if (text.Length > 0)
            {
                selectedFile = null;
                form.SetValue("profile.import.input.text_content", "");
            }
            UpdateCompatibility();
        });

        form.OnSubmit = async dialog =>
        {
            if (closed || invalid || model.State.AutomationAccountIdentity != identity ||
                !owner.IsEnabled || !owner.IsVisible || !dialog.IsVisible) return false;
            // A submit after completion (labelled Done) returns true without importing again.
            if (completed) return true;
            string value = dialog.Value("profile.import.input.source").Trim();
            ClientAction action;
            // A chosen file wins over any source text.
            if (selectedFile is not null)
            {
                action = ClientAction.ImportProfileFile;
                value = selectedFile;
            }
            else
            {
                if (value.Length == 0)
                {
                    dialog.SetError(L.T("toast.profile_input"));
                    return false;
                }
                action = ClientAction.ImportProfileText;
                bool isSubscriptionUrl = !value.Contains('\n') &&
                    System.Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
                    value.StartsWith(uri.Scheme + "://", StringComparison.OrdinalIgnoreCase) &&
                    (uri.Scheme is not ("http" or "https") || dialog.Value("profile.import.input.mode") != "text");
                // explicit URL or file-style path
                if (isSubscriptionUrl)
                {
                    try
                    {
                        // The parsed kind decides the action, and a suggested name fills the name
                        // field only when it is blank.
                        ImportActivation activation = ImportActivationParser.ParseText(value);
                        value = activation.Value;
                        action = ImportAction(activation.Kind);
                        if (string.IsNullOrWhiteSpace(dialog.Value("profile.import.input.name")) &&
                            activation.SuggestedName is { Length: > 0 } suggestedName)
                            dialog.SetValue("profile.import.input.name", suggestedName);
                    }
                    catch (Exception exception)
                    {
                        dialog.SetError(exception.Message);
                        return false;
                    }
                }
            }

            SubscriptionDownloadOptions? subscriptionOptions = null;
            // Only InvalidDataException from the options is shown as a form error; other
            // exceptions propagate.
            try { subscriptionOptions = action == ClientAction.ImportProfileUrl ? options.Read() : null; }
            catch (InvalidDataException invalidOptions)
            {
                dialog.SetError(invalidOptions.Message);
                return false;
            }

            // Text and file imports also reuse the request id as ManualImportId; URL imports leave
            // it null.
            var importRequestId = Guid.NewGuid();
            var request = new ClientRequest(action)
            {
                Text = value,
                SecondaryText = dialog.Value("profile.import.input.name").Trim(),
                SubscriptionDownload = subscriptionOptions,
                ExpectedAccountIdentity = identity,
                ImportRequestId = importRequestId,
                ManualImportId = action is ClientAction.ImportProfileText or ClientAction.ImportProfileFile
                    ? importRequestId : null
            };
            ProfileImportResult? result = await model.ImportProfileAsync(request, lifetime.Token);
            // The dialog may have closed, or the account or owner changed, during the await, so
            // the guards are checked again.
            if (closed || invalid || model.State.AutomationAccountIdentity != identity ||
                !owner.IsEnabled || !owner.IsVisible || !dialog.IsVisible)
                return false;
            if (result is null)
            {
                // A null result counts as failure; the model's error text is preferred over the
                // generic message.
                dialog.SetError(model.Error ?? L.T("toast.import_failure"));
                return false;
            }
            // the dialog stays open to report the result
            completed = true;
            // Plain success needs a completed result with no rejected lines, and no warnings
            // except on URL imports, whose warnings are appended to the message instead.
            if (result.Completed && (result.Summary?.RejectedLineCount ?? 0) == 0 &&
                (result.Warnings.Count == 0 || action == ClientAction.ImportProfileUrl))
            {
                model.ShowLocalizedMessage(result.ReusedExisting ? "message.import_cached" : "message.import_complete",
                    result.Warnings.Count > 0 ? L.Separator + string.Join(L.Separator, result.Warnings) : null);
                return true;
            }
            var details = new List<string> { L.T(result.ReusedExisting ? "message.completion_cached_configuration" : "message.completion_configuration") };
            // The node count is listed only for a fresh import, not a reused one.
            if (!result.ReusedExisting && result.Summary is { } summary)
                details.Add(L.F("message.completion_nodes", summary.ImportedNodeCount));
            if (result.Summary is { RejectedLineCount: > 0 } parseSummary)
            {
                string prefix = parseSummary.DecodedBase64 ? L.T("message.completion_base64_account") : "";
                details.AddRange(parseSummary.Failures.Select(failure =>
                    L.F("message.completion_parse_failure", prefix, failure.LineNumber, failure.Reason)));
                // Failures lists only some rejected lines; e.g. 12 rejected with 10 listed adds a
                // note that 2 of 12 were left out.
                if (parseSummary.RejectedLineCount > parseSummary.Failures.Count)
                    details.Add(L.F("message.completion_parse_omitted",
                        parseSummary.RejectedLineCount - parseSummary.Failures.Count, parseSummary.RejectedLineCount));
            }
            details.AddRange(result.Warnings);
            details.Add(L.T(result.Completed ? "message.completion_follow_up" : "message.completion_review"));
            // Inputs, file buttons and options are locked so the shown result cannot drift from
            // the fields.
            string[] fixedInputs = ["profile.import.input.name", "profile.import.input.source",
                "profile.import.input.text_content", "profile.import.input.mode"];
            foreach (string fixedInput in fixedInputs)
                dialog.SetFieldEnabled(fixedInput, false);
            dialog.SetButton("dialog.import.file.help", "profile.import.file", false);
            dialog.SetButton("dialog.import.file.clear_help", "profile.import.clear_file", false);
            options.IsEnabled = false;
            dialog.SetValue("profile.import.result", string.Join(L.Separator, details));
            dialog.SetFieldVisible("profile.import.result", true);
            dialog.SetSubmitLabel("common.done");
            dialog.SetCloseLabel("common.close");
            dialog.SetStatus(L.T(result.Completed ? "message.completion_result_complete" : "message.completion_result_review"));
            // Returning false keeps the dialog open to show the details; the next press hits the
            // completed check.
            return false;
        };
        // Runs on every model property change but acts only when the account identity differs;
        // invalidation is permanent, clearing all fields and disabling submit.
        PropertyChangedEventHandler changed = (_, _) =>
        {
            if (closed || invalid || model.State.AutomationAccountIdentity == identity) return;
            invalid = true;
            lifetime.Cancel();
            selectedFile = null;
            form.SetValue("profile.import.input.source", "");
            form.SetValue("profile.import.input.text_content", "");
            form.SetValue("profile.import.input.name", "");
            form.SetValue("profile.import.result", "");
            form.SetSubmitEnabled(false);
            form.SetError(L.T("dialog.import.account_changed"));
        };
        // Hiding or disabling the owner cancels any in-flight import without closing the dialog.
        // Once the owner is shown and enabled again, a fresh token source lets later imports run.
        DependencyPropertyChangedEventHandler ownerChanged = (_, _) =>
        {
            // An in-flight import keeps the old, cancelled token; only later submits see the new
            // source.
            if (!owner.IsVisible || !owner.IsEnabled) lifetime.Cancel();
            else if (!closed && !invalid && lifetime.IsCancellationRequested) lifetime = new CancellationTokenSource();
        };
        // Detaching the handlers keeps the model and owner from calling into a closed dialog.
        form.Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            lifetime.Dispose();
            model.PropertyChanged -= changed;
            owner.IsVisibleChanged -= ownerChanged;
            owner.IsEnabledChanged -= ownerChanged;
        };
        model.PropertyChanged += changed;
        owner.IsVisibleChanged += ownerChanged;
        owner.IsEnabledChanged += ownerChanged;
        // Runs once after all handlers are wired, so field visibility matches the prefill from the
        // start.
        UpdateCompatibility();
        return form;
    }

    /// <summary>A parsed link imports as its kind says: a Url as a subscription, a File as a path, Text as text.</summary>
    internal static ClientAction ImportAction(ImportActivationKind kind) => kind switch
    {
        ImportActivationKind.Url => ClientAction.ImportProfileUrl,
        ImportActivationKind.File => ClientAction.ImportProfileFile,
        _ => ClientAction.ImportProfileText
    };

    /// <summary>
    /// Cheap checks reject empty, multi-line or scheme-less input before the parser runs; parser
    /// errors of the two caught types mean false, and other exceptions propagate.
    /// </summary>
    internal static bool IsSubscriptionInput(string input)
    {
        string value = input.Trim();
        if (value.Length == 0 || value.Contains('\n') || !value.Contains("://", StringComparison.Ordinal)) return false;
        try { return ImportActivationParser.ParseText(value).Kind == ImportActivationKind.Url; }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        { return false; }
    }
}

/// <summary>
/// A fixed 22×22 "?" button: clicking toggles its tooltip open, and losing keyboard focus closes
/// it.
/// </summary>
public sealed class InfoTip : Button
{
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
    /// <summary>
    /// Each change of Text rebuilds the tooltip and the automation help text.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(InfoTip),
            new PropertyMetadata("", (sender, _) => ((InfoTip)sender).UpdateHelp()));

    public InfoTip()
    {
        Content = "?";
        Width = 22;
        Height = 22;
        MinWidth = 0;
        MinHeight = 0;
        Padding = new Thickness(0);
        HorizontalAlignment = HorizontalAlignment.Left;
        SetResourceReference(StyleProperty, "TitleHelpButtonStyle");
        L.Bind(this, AutomationProperties.NameProperty, "common.tip");
        UpdateHelp();
    }

    private void UpdateHelp()
    {
        // A new ToolTip replaces the old one on each Text change, so an open tooltip from before
        // is not reused.
        ToolTip = new ToolTip
        {
            Content = new Emoji.Wpf.TextBlock { Text = Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 340 }
        };
        AutomationProperties.SetHelpText(this, Text);
    }

    protected override void OnClick()
    {
        base.OnClick();
        // ToolTip may have been set to something other than a ToolTip, so the toggle only acts on
        // a real one.
        if (ToolTip is ToolTip tip)
        {
            // The placement target anchors the manually opened tooltip to this button.
            tip.PlacementTarget = this;
            tip.IsOpen = !tip.IsOpen;
        }
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        if (ToolTip is ToolTip tip) tip.IsOpen = false;
        base.OnLostKeyboardFocus(e);
    }
}
