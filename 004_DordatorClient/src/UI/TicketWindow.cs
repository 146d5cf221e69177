/*
 * Shows one support ticket as a modal conversation window with reply, close, image upload and
 * refresh actions. OpenAsync loads the ticket through the shared MainViewModel before building the
 * window. Every action goes through model.RunAsync with the account identity captured at
 * construction. After each await, the window checks Active again so that no result lands in a
 * closed window or a switched account. The busy flag lets only one action run at a time, and the
 * uncertain and acceptedClose flags, taken from the model's last ticket mutation, block further
 * submits until a refresh settles them.
 */
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Documents;
using Microsoft.Win32;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;
namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

internal sealed class TicketWindow : Window
{
    private readonly MainViewModel model;
    private readonly Window mainOwner;
    private readonly string account;
    private readonly string identity;
    private readonly string ticketId;
    private readonly StackPanel conversation = new();
    private readonly TextBlock heading = new() { TextWrapping = TextWrapping.Wrap }, state = new() { TextWrapping = TextWrapping.Wrap },
        feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
    private readonly TextBox draft = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 95, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Button send = Localization.L.WithText(new Button() { Content = "回复" }, ContentControl.ContentProperty, "回复"),
        upload = Localization.L.WithText(new Button() { Content = "上传图片", Margin = new(8, 0, 0, 0) }, ContentControl.ContentProperty, "上传图片"),
        closeTicket = Localization.L.WithText(new Button() { Content = "关闭反馈", Margin = new(8, 0, 0, 0) }, ContentControl.ContentProperty, "关闭反馈"),
        refresh = Localization.L.WithText(new Button() { Content = "刷新反馈" }, ContentControl.ContentProperty, "刷新反馈");
    private readonly List<TicketAttachmentPreview> previews = [];
    /// <summary>
    /// ticket is replaced after a successful refresh or submit. invalidated is only ever set to
    /// true, so once the account changes the window stays dead. uncertain and acceptedClose are
    /// recomputed by each ApplyMutation call.
    /// </summary>
    private TicketItem ticket; private bool busy, disposed, invalidated, uncertain, acceptedClose;
    /// <summary>
    /// Does nothing if the owner is hidden or disabled, the user is signed out, or the model is
    /// already busy. After the load it checks the owner and both account values again, because the
    /// account may have changed during the await. ShowDialog blocks until the window closes, and no
    /// window opens if the loaded list lacks the id.
    /// </summary>
    internal static async Task OpenAsync(Window owner, MainViewModel model, string id)
    {
        if (!owner.IsVisible || !owner.IsEnabled || !model.State.IsAuthenticated || model.IsBusy) return;
        var accountIdentity = model.State.Email; var automationIdentity = model.State.AutomationAccountIdentity;
        if (!await model.RunAsync(new(ClientAction.LoadTicket) { Id = id, ExpectedAccountIdentity = automationIdentity })) return;
        if (!owner.IsVisible || !owner.IsEnabled || !model.State.IsAuthenticated || model.State.Email != accountIdentity
            || model.State.AutomationAccountIdentity != automationIdentity) return;
        var loaded = model.State.Tickets.FirstOrDefault(x => x.Id == id);
        if (loaded is not null) new TicketWindow(owner, model, loaded).ShowDialog();
    }

    /// <summary>
    /// account and identity are the baseline that SameAccount compares against for the window's
    /// whole life. The size is clamped to the work area: a 700-wide work area gives Width 660, and
    /// MinWidth then stays at 520.
    /// </summary>
    internal TicketWindow(Window owner, MainViewModel model, TicketItem ticket)
    {
        mainOwner = owner; this.model = model; this.ticket = ticket; ticketId = ticket.Id;
        account = model.State.Email; identity = model.State.AutomationAccountIdentity;
        Owner = owner; Title = Localization.L.T("反馈对话");
        Width = Math.Min(760, SystemParameters.WorkArea.Width - 40); Height = Math.Min(720, SystemParameters.WorkArea.Height - 50);
        MinWidth = Math.Min(520, Width); MinHeight = Math.Min(440, Height); WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        DialogFrame.StyleToolWindow(this);

        heading.Text = ticket.Subject; heading.FontSize = 20; heading.FontWeight = FontWeights.SemiBold;
        state.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        state.Margin = new(0, 5, 0, 0);
        var header = new StackPanel { Margin = new(0, 0, 0, 12) };
        header.Children.Add(heading);
        var identityRow = new DockPanel();
        DockPanel.SetDock(refresh, Dock.Right);
        identityRow.Children.Add(refresh);
        identityRow.Children.Add(state);
        header.Children.Add(identityRow);
        DockPanel.SetDock(header, Dock.Top);
        var root = new DockPanel();
        root.Children.Add(header);
        var bottom = new StackPanel();
        bottom.Children.Add(feedback);
        bottom.Children.Add(Localization.L.WithText(new TextBlock { Text = "回复内容", Style = (Style)FindResource("FieldLabel") }, TextBlock.TextProperty, "回复内容"));
        bottom.Children.Add(draft);
        var actions = new WrapPanel { Margin = new(0, 10, 0, 0) };
        send.Style = (Style)FindResource("PrimaryButton"); actions.Children.Add(send); actions.Children.Add(upload); actions.Children.Add(closeTicket);
        actions.Children.Add(Localization.L.WithText(new Button { Content = "关闭", IsCancel = true, Margin = new(8, 0, 0, 0) }, ContentControl.ContentProperty, "关闭"));
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        // The scroll viewer is added last so the DockPanel's last-child fill gives it all the
        // space between the header and the bottom panel.
        root.Children.Add(new ScrollViewer { Content = conversation, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = new Border { Background = (System.Windows.Media.Brush)FindResource("GlassRecessBrush"), Padding = new(24), Child = root };
        AutomationProperties.SetName(draft, Localization.L.T("反馈回复"));
        send.Click += async (_, _) => await SubmitAsync(false);
        closeTicket.Click += async (_, _) => await SubmitAsync(true);
        upload.Click += async (_, _) => await UploadAsync();
        refresh.Click += async (_, _) => await RefreshAsync();
        draft.TextChanged += (_, _) => UpdateButtons();
        // The model and the owner outlive this window, so the Closed handler must remove these
        // same handlers. Otherwise they would keep the window alive and fire after it closes.
        model.PropertyChanged += ModelChanged; mainOwner.IsEnabledChanged += OwnerEnabledChanged; mainOwner.IsVisibleChanged += OwnerEnabledChanged;
        Closed += (_, _) => { disposed = true; ClearImages(); draft.Clear(); conversation.Children.Clear(); model.PropertyChanged -= ModelChanged; mainOwner.IsEnabledChanged -= OwnerEnabledChanged; mainOwner.IsVisibleChanged -= OwnerEnabledChanged; };
        // ApplyMutation runs before the first UpdateButtons so that a pending unknown or
        // accepted-close result for this ticket locks the controls from the start.
        ApplyMutation(); Render(); UpdateButtons();
    }

    /// <summary>
    /// Both the email and the automation identity must match, and they must match what was captured
    /// when the window was built.
    /// </summary>
    private bool SameAccount => !invalidated && model.State.IsAuthenticated && model.State.Email == account && model.State.AutomationAccountIdentity == identity;
    /// <summary>
    /// Checked after every await and also handed to each preview, so late callbacks do nothing once
    /// the window or its owner is gone.
    /// </summary>
    private bool Active => !disposed && IsVisible && mainOwner.IsVisible && mainOwner.IsEnabled && SameAccount;
    /// <summary>
    /// When the owner is disabled or hidden, the image previews are disposed. They only come back
    /// on the next Render.
    /// </summary>
    private void OwnerEnabledChanged(object? sender, DependencyPropertyChangedEventArgs e) { if (!mainOwner.IsEnabled || !mainOwner.IsVisible) ClearImages(); UpdateButtons(); }
    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so it is handled like State. Any
        // other name, or an unchanged account, returns early.
        if (e.PropertyName is not (null or nameof(MainViewModel.State)) || SameAccount) return;
        invalidated = true; ClearImages(); conversation.Children.Clear(); draft.Clear();
        state.Text = heading.Text = string.Empty;
        // The subject, messages and message items are blanked so no data from the previous account
        // stays in memory or on screen. Buttons stay disabled because SameAccount is now false.
        ticket = ticket with { Subject = string.Empty, Messages = string.Empty, MessageItems = [] };
        feedback.Text = L.T("当前账号已变化，请刷新后操作。"); UpdateButtons();
    }

    private void ClearImages() { foreach (var preview in previews) preview.Dispose(); previews.Clear(); }
    /// <summary>
    /// Old previews are disposed before the conversation is rebuilt. IsMe is three-way: true is the
    /// user, false is support, and null is a neutral record label.
    /// </summary>
    private void Render()
    {
        ClearImages();
        conversation.Children.Clear();
        state.Text = L.F("编号 {0} · {1}", ticket.Id, L.T(ticket.Status));
        foreach (var message in ticket.MessageItems)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = (message.IsMe == true ? L.T("我") : message.IsMe == false ? L.T("技术支持") : L.T("反馈记录")) + (message.CreatedAt is { } timestamp ? "  · " + timestamp.ToLocalTime().ToString("yyyy/M/d HH:mm") : string.Empty), Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush"), Margin = new(0, 0, 0, 6) });
            content.Children.Add(MessageText(message.Text));
            // Each attachment address gets its own preview, tracked in previews so that
            // ClearImages can dispose it later.
            foreach (var uri in TicketAttachmentImage.Attachments(message.Text))
            {
                var preview = new TicketAttachmentPreview(uri, () => Active);
                previews.Add(preview);
                content.Children.Add(preview);
            }
            conversation.Children.Add(new Border
            {
                Child = content, Padding = new(14), CornerRadius = new(10), MaxWidth = 550,
                HorizontalAlignment = message.IsMe == true ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Background = (System.Windows.Media.Brush)FindResource(message.IsMe == true ? "AccentBrush" : "PanelBrush"),
                Margin = message.IsMe == true ? new(45,0,0,12) : new(0,0,45,12)
            });
        }

        if (ticket.MessageItems.Count == 0) conversation.Children.Add(Localization.L.WithText(new TextBlock { Text = "暂时没有回复。", Style = (Style)FindResource("FieldLabel"), Margin = new(0, 12, 0, 12) }, TextBlock.TextProperty, "暂时没有回复。"));
    }

    /// <summary>
    /// Splits the message into plain Runs and clickable Hyperlinks. For example, "see U ok" becomes
    /// the Run "see ", a link for U, and the Run " ok". A match that Address rejects is skipped
    /// without moving last, so its text ends up inside the next plain Run. The 150 ms timeout
    /// limits how long matching may take on large text.
    /// </summary>
    private RichTextBox MessageText(string text)
    {
        var paragraph = new Paragraph { Margin = new(0) };
        var last = 0;
        foreach (Match match in Regex.Matches(text, @"https://img\.wefans\.org/[^\s<>]+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(150)))
        {
            var uri = TicketAttachmentImage.Address(match.Value);
            if (uri is null) continue;
            if (match.Index > last) paragraph.Inlines.Add(new Run(text[last..match.Index]));
            var link = new Hyperlink(new Run(match.Value)) { NavigateUri = uri };
            // Marking the event handled stops the default navigation. The original image opens
            // only while the window is still active, and a failure is shown in the feedback line
            // instead of being thrown.
            link.RequestNavigate += (_, e) =>
            {
                e.Handled = true;
                if (!Active) return;
                try { TicketAttachmentImage.OpenOriginal(uri); }
                catch { feedback.Text = L.T("从妖风图床打开原图失败，请确认可以访问该图片后重试。"); }
            };
            paragraph.Inlines.Add(link);
            last = match.Index + match.Length;
        }
        if (last < text.Length) paragraph.Inlines.Add(new Run(text[last..]));
        var document = new FlowDocument(paragraph)
        {
            PagePadding = new(0), FontSize = 13, FontFamily = FontFamily, TextAlignment = TextAlignment.Left
        };
        document.SetResourceReference(FlowDocument.ForegroundProperty, "WindowTextBrush");
        // IsDocumentEnabled is what makes hyperlinks clickable inside a read-only RichTextBox.
        var display = new RichTextBox { Document = document, IsReadOnly = true, IsDocumentEnabled = true, BorderThickness = new(0), Background = System.Windows.Media.Brushes.Transparent, Padding = new(0), VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        display.SetResourceReference(Control.ForegroundProperty, "WindowTextBrush");
        return display;
    }

    /// <summary>
    /// Refresh only needs a live, idle window. Replying and closing also need a ticket that accepts
    /// replies and no unknown or accepted-close result. Send additionally needs non-blank draft
    /// text.
    /// </summary>
    private void UpdateButtons()
    {
        var online = !disposed && SameAccount && mainOwner.IsEnabled && !busy;
        refresh.IsEnabled = online;
        draft.IsEnabled = online && ticket.CanReply && !uncertain && !acceptedClose;
        send.IsEnabled = draft.IsEnabled && !string.IsNullOrWhiteSpace(draft.Text);
        upload.IsEnabled = draft.IsEnabled;
        closeTicket.IsEnabled = online && ticket.CanReply && !uncertain && !acceptedClose;
    }

    /// <summary>
    /// Only the latest mutation counts, and only if it belongs to this ticket. An Unknown outcome
    /// that needs a refresh sets uncertain and stops there. An accepted Close sets acceptedClose.
    /// Any other mutation needing a refresh only posts a notice.
    /// </summary>
    private void ApplyMutation()
    {
        var mutation = model.State.LastTicketMutation;
        if (mutation is null || mutation.TicketId != ticketId) return;
        uncertain = mutation.Outcome == TicketMutationOutcome.Unknown && mutation.NeedsRefresh;
        acceptedClose = mutation is { Kind: TicketMutationKind.Close, Outcome: TicketMutationOutcome.Accepted };
        if (uncertain) { feedback.Text = L.T("反馈提交结果未知。请先刷新；除非你确认未产生副作用，否则不要重复提交。"); return; }
        if (mutation.NeedsRefresh) feedback.Text = L.T("当前反馈状态已变化，请刷新后重新决定是否提交。");
    }
    /// <summary>
    /// If the load fails, the window shows the model's error, but only while it is still active.
    /// </summary>
    internal async Task RefreshAsync()
    {
        if (!Active || busy) return;
        busy = true; UpdateButtons();
        try
        {
            if (!await model.RunAsync(new(ClientAction.LoadTicket) { Id = ticketId, ExpectedAccountIdentity = identity })) { if (Active) feedback.Text = model.Error ?? L.T("读取反馈失败"); return; }
            if (!Active) return;
            if (model.State.Tickets.FirstOrDefault(x => x.Id == ticketId) is { } fresh) { ticket = fresh; Render(); }
            // If the reply's outcome was unknown and the refreshed state shows that reply was
            // accepted, the draft is cleared so the same text cannot be sent twice.
            if (uncertain && model.State.LastTicketMutation is { Outcome: TicketMutationOutcome.Accepted, Kind: TicketMutationKind.Reply } mutation && mutation.TicketId == ticketId) draft.Clear();
            feedback.Text = L.T("反馈已更新。提交结果未确认时，请核对已保存记录后再重试。");
            // ApplyMutation recomputes the flags from the refreshed state, which can lift the
            // uncertain lock.
            ApplyMutation();
        }
        finally { busy = false; UpdateButtons(); }
    }

    /// <summary>
    /// A close needs no draft text, but a reply does. The confirmation defaults to Cancel, and
    /// Active is checked again because the account or owner may change while the dialog is open.
    /// </summary>
    internal async Task SubmitAsync(bool closing)
    {
        if (!Active || busy || uncertain || acceptedClose || !ticket.CanReply || !closing && string.IsNullOrWhiteSpace(draft.Text)) return;
        if (closing && AppDialog.Show(this, L.T("关闭后可能不能继续回复，确认继续？"), L.T("确认关闭反馈"), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        if (!Active) return;
        busy = true; UpdateButtons();
        try
        {
            var accepted = await model.RunAsync(new(closing ? ClientAction.CloseTicket : ClientAction.ReplyTicket) { Id = ticketId, Text = closing ? null : draft.Text.Trim(), ExpectedAccountIdentity = identity });
            if (!Active) return;
            var mutation = model.State.LastTicketMutation;
            // Success is decided by the recorded mutation for this ticket, not just by RunAsync's
            // return value. A false return with no accepted mutation shows the error. An outcome
            // that is unknown falls through to ApplyMutation, which locks the window.
            if (mutation is { Outcome: TicketMutationOutcome.Accepted } && mutation.TicketId == ticketId)
            {
                if (!closing) draft.Clear();
                if (model.State.Tickets.FirstOrDefault(x => x.Id == ticketId) is { } fresh) { ticket = fresh; Render(); }
                feedback.Text = closing ? L.T("反馈已关闭。") : L.T("回复已发送。");
            }
            else if (!accepted) feedback.Text = model.Error ?? L.T("提交失败");
            ApplyMutation();
        }
        finally { busy = false; UpdateButtons(); }
    }

    /// <summary>
    /// The file dialog runs before busy is set, so Active is checked again after it returns.
    /// </summary>
    private async Task UploadAsync()
    {
        if (!Active || busy || uncertain || !ticket.CanReply) return;
        var dlg = new OpenFileDialog { Title = L.T("选择要上传的反馈截图"), Filter = L.T("图片文件|*.png;*.jpg;*.jpeg;*.gif;*.webp|所有文件|*.*"), CheckFileExists = true };
        if (dlg.ShowDialog(this) != true || !Active) return;
        // prepared holds the processed image bytes. The finally block zeroes them whether or not
        // the upload succeeded.
        busy = true; UpdateButtons(); byte[]? prepared = null;
        try
        {
            feedback.Text = L.T("正在检查并准备图片…");
            prepared = await TicketImagePreparation.PrepareAsync(dlg.FileName);
            await UploadPreparedImageAsync(prepared);
        }
        catch (Exception exception) { if (Active) feedback.Text = exception.Message; }
        finally { if (prepared is not null) Array.Clear(prepared); busy = false; UpdateButtons(); }
    }

    /// <summary>
    /// Does not set busy itself; UploadAsync holds the busy flag around this call. The bytes are
    /// always sent labelled as JPEG.
    /// </summary>
    internal async Task UploadPreparedImageAsync(byte[] bytes)
    {
        if (!Active || uncertain || !ticket.CanReply) return;
        if (!await model.RunAsync(new(ClientAction.UploadTicketImage) { ImageData = bytes, MimeType = "image/jpeg", ExpectedAccountIdentity = identity }))
        { if (Active) feedback.Text = (model.Error ?? L.T("上传失败")) + L.T("。并未将链接追加到草稿中。"); return; }
        if (!Active) return;
        var url = model.State.LastUploadedTicketImage;
        // The returned address must pass the same Address check used for rendering before it is
        // appended.
        if (url is null || TicketAttachmentImage.Address(url) is not { } image) { feedback.Text = L.T("图片已上传，但没有返回可追加的图片地址。请重新上传。"); return; }
        // Adds a newline only when the draft is non-empty and does not already end in one. For
        // example, "hi" becomes "hi\n" plus the label, the address and "\n", while an empty draft
        // gets just the labelled line. Setting Text raises TextChanged, which updates the buttons.
        draft.Text += (draft.Text.Length == 0 || draft.Text.EndsWith('\n') ? string.Empty : "\n") + "截图：" + image.AbsoluteUri + "\n";
        feedback.Text = L.T("图片已上传，图片地址已追加到回复末尾。");
    }
}
