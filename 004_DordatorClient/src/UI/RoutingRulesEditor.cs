/*
 * Provides a WPF editor for a profile's custom routing rules, proxy groups, config override and
 * template text, and sends them back as one settings request. The constructor takes a snapshot of
 * the model state, such as the profile id, revision, account, email and login flags. Every later
 * action checks the live state against that snapshot and stops once they differ. Edits set a dirty
 * flag and restart a debounce timer. ApplyAsync, FlushAsync and the timer all pass through one
 * shared applying task into the OnSubmit closure that the constructor installs. The rule list is
 * rebuilt by parsing the rule text again after each change, and the row buttons edit that text
 * rather than the list. Loaded attaches the model and owner handlers, Unloaded and Dispose detach
 * them, and Dispose also marks the editor closed for good.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.ComponentModel;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;
using Dordator.Client.Runtime;
using Rule=Dordator.Client.Runtime.CustomRoutingRules.Rule;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

/// <summary>
/// Disposing releases the model and owner subscriptions that the constructor's closures hold;
/// Dispose can be called more than once.
/// </summary>
sealed class RoutingRulesEditor:UserControl,IDisposable
{
    /// <summary>
    /// Root panel whose last two children are the error line and the submit button (or a
    /// placeholder); AddContent inserts all other content in front of them.
    /// </summary>
    readonly StackPanel panel;
    /// <summary>
    /// While non-null, AddContent appends to this section body instead of the root panel.
    /// </summary>
    StackPanel? sectionBody;
    readonly TextBlock error;
    readonly Button submit;
    /// <summary>
    /// Holds the add-rule form controls under the keys Type, Value, Policy and Button, so that
    /// Value, SetValue, SetChoice and SetButton can reach them by name.
    /// </summary>
    readonly Dictionary<string,Control> fields;
    readonly Window owner;
    /// <summary>
    /// Debounce timer for auto-save; each edit restarts it, so a save fires 650 ms after the last
    /// keystroke.
    /// </summary>
    readonly DispatcherTimer saveTimer;
    /// <summary>
    /// Set only when the constructor gets past its early exit; if it stays null, ApplyCoreAsync
    /// always returns false.
    /// </summary>
    Func<RoutingRulesEditor,Task<bool>>? OnSubmit;
    /// <summary>
    /// Marks the editor closed and detaches its handlers; stays null when the constructor exits
    /// early.
    /// </summary>
    Action? release;
    /// <summary>
    /// The running or last submit task; ApplyAsync awaits a running one instead of starting a
    /// second submit.
    /// </summary>
    Task<bool>? applying;
    /// <summary>
    /// dirty means there are unsaved edits; flushing lets a submit go ahead while the control
    /// itself is hidden.
    /// </summary>
    bool dirty,flushing;
    /// <summary>
    /// Raised on every edit. A submit clears dirty only if this number did not change while it ran:
    /// if 4 is captured and the user types during the await, it becomes 5 and dirty stays true.
    /// </summary>
    int draftVersion;
    /// <summary>
    /// processing is true while OnSubmit runs; canSubmit is the enable state asked for through
    /// SetSubmitEnabled, which is applied again after each submit.
    /// </summary>
    bool processing,canSubmit,disposed;
    /// <summary>
    /// Builds the controls for the chosen section and wires every handler as a local closure over
    /// one snapshot of the state; downloadTemplate, when given, replaces
    /// TemplateDownload.FetchAsync.
    /// </summary>
    internal RoutingRulesEditor(Window owner,MainViewModel model,bool showSubmit=true,bool autoSave=false,Func<string,CancellationToken,Task<string>>? downloadTemplate=null,RoutingEditorSection section=RoutingEditorSection.All)
    {this.owner=owner;
        panel=new StackPanel();
        error=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};
        submit=L.WithText(new Button{Content=Text.Save,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,16,0,0)},ContentControl.ContentProperty,Text.Save);
        fields=[];
        saveTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(650)};
        canSubmit=true;
        Content=panel;
        // The placeholder Border keeps two trailing children when submit is hidden, so
        // AddContent's insert position of Count-2 stays right.
        panel.Children.Add(error);panel.Children.Add(showSubmit?submit:new Border());
        submit.SetResourceReference(StyleProperty,ClientTheme.AccentButton);submit.Visibility=showSubmit?Visibility.Visible:Visibility.Collapsed;
        submit.Click+=async(_,_)=>await ApplyAsync();
        // The tick stops the timer first; it does nothing unless edits are pending and the control
        // is loaded and visible. While the model is busy or a submit runs, it restarts the timer
        // to try again one interval later.
        saveTimer.Tick+=async(_,_)=>
        {saveTimer.Stop();
            if(!dirty||!IsLoaded||!IsVisible)return;
            if(model.IsBusy||processing){saveTimer.Start();return;}
            await ApplyAsync();
        };
        BeginSection(section==RoutingEditorSection.Transforms?L.T(Text.Templates):L.T(Text.Rules));
        bool hasProfile=model.State.ProfileId.Length>0;
        // The Transforms section needs a profile, and no section may edit while the editing
        // profile differs from the active one; in those cases only a note is shown, submit is
        // disabled and no handlers are wired.
        if((!hasProfile&&section==RoutingEditorSection.Transforms)||model.State.EditingProfileId!=model.State.ProfileId)
        {AddContent(Note(section==RoutingEditorSection.Transforms?L.T(Text.TransformUnknownRevision):L.T(Text.RuleUnknownRevision)));
            SetSubmitEnabled(false);return;
        }
        string id=model.State.ProfileId;
        string revision=model.State.ConfigurationRevision;
        string email=model.State.Email;
        bool guest=model.State.IsGuest,authenticated=model.State.IsAuthenticated;
        // The baseline settings. unchanged compares the model against it, and it is replaced after
        // a successful save or a reload.
        ClientSettings original=model.State.Settings;
        var form=this;
        // closed is set on release and invalid once the state snapshot is stale, and both stop all
        // further work; saving covers an apply request in flight. Managed profiles get neither the
        // template nor the override editor.
        bool managed=model.State.IsManaged,closed=false,invalid=false,saving=false,showRouting=section!=RoutingEditorSection.Transforms,showTemplate=hasProfile&&section!=RoutingEditorSection.Rules&&!managed;
        bool showOverride=hasProfile&&section!=RoutingEditorSection.Transforms&&!managed;
        bool reloading=false;
        int templateVersion=0;
        // Non-null while a template download runs; that blocks a second download as well as
        // submits.
        CancellationTokenSource? download=null;
        string account=model.State.AutomationAccountIdentity;
        submit.Content=!hasProfile?L.T(Text.SaveSubscriptionSettings):section==RoutingEditorSection.Transforms?L.T(Text.SaveTransforms):section==RoutingEditorSection.Rules&&!managed?L.T(Text.SaveRules):L.T(Text.Save);
        if(showRouting)AddContent(Note(Text.RoutingRulesNote));
        // With no editable section left, submit is disabled and hidden.
        if(!showRouting&&!showTemplate&&!showOverride)
        {SetSubmitEnabled(false);submit.Visibility=Visibility.Collapsed;}
        // All four editors are created for every section, but only those of shown sections are
        // added to the tree or read on submit.
        TextBox ruleText=TextEditor(Text.BasicRoutingRules,original.CustomRules,150);
        TextBox groupText=TextEditor(Text.AdvancedRoutingRules,original.CustomProxyGroups,140);
        TextBox templateText=TextEditor(Text.TemplateEditor,original.TemplateContent,160);
        TextBox overrideText=TextEditor(Text.OverrideEditor,original.ConfigOverride,140);
        CheckBox includeDirect=L.WithText(new CheckBox{Name=Text.IncludeDirectName,Content=Text.TemplateIncludeDirect,IsChecked=original.TemplateIncludeDirect,Margin=new Thickness(0,8,0,8)},ContentControl.ContentProperty,Text.TemplateIncludeDirect);
        TextBox templateAddress=new TextBox{Name=Text.TemplateAddressName,Margin=new Thickness(0,6,0,6)};
        AutomationProperties.SetName(templateAddress,L.T(Text.TemplateAddress));
        Button downloadButton=L.WithText(new Button{Name=Text.DownloadButtonName,Content=Text.DownloadTemplate,Margin=new Thickness(0,0,10,0)},ContentControl.ContentProperty,Text.DownloadTemplate);
        Button cancelDownload=L.WithText(new Button{Name=Text.CancelDownloadName,Content=Text.CancelDownload,IsEnabled=false},ContentControl.ContentProperty,Text.CancelDownload);
        var downloadRow=new StackPanel{Orientation=Orientation.Horizontal};
        downloadRow.Children.Add(downloadButton);downloadRow.Children.Add(cancelDownload);
        TextBlock downloadStatus=Note(Text.Empty);downloadStatus.Name=Text.DownloadStatusName;
        TextBlock emptyRules=Note(Text.NoCustomRules);emptyRules.SetResourceReference(TextBlock.ForegroundProperty,ClientTheme.Subtle);
        var list=new ListBox{Name=Text.RuleListName,MaxHeight=240,Margin=new Thickness(0,12,0,4),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch};
        list.SetResourceReference(StyleProperty,ClientTheme.RuleList);
        list.SetResourceReference(ItemsControl.ItemContainerStyleProperty,ClientTheme.RuleListItem);
        ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);
        // Rows are immutable records and are rebuilt on each change, so recycled containers only
        // need to bind again.
        VirtualizingPanel.SetIsVirtualizing(list,true);
        VirtualizingPanel.SetVirtualizationMode(list,VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(list,true);
        // Stays false until the rule text is touched; on submit the baseline CustomRules string is
        // then sent unchanged instead of a copy that went through Read and Write.
        bool changedDraft=false;
        Button reload=L.WithText(new Button{Content=Text.ReloadSettings,Visibility=Visibility.Collapsed,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,12,0,0)},ContentControl.ContentProperty,Text.ReloadSettings);
        // True only while the editor is neither closed nor invalid and every snapshot field still
        // equals the live model state, including that this profile is still the one being edited.
        bool allowCurrent()=>!closed&&!invalid&&model.State.IsManaged==managed&&model.State.AutomationAccountIdentity==account&&
            model.State.ProfileId==id&&model.State.Email==email&&model.State.IsGuest==guest&&model.State.IsAuthenticated==authenticated&&
            model.State.ConfigurationRevision==revision&&model.State.EditingProfileId==id;
        // Also requires the control to be visible (or a flush to be running), the owner window to
        // be visible and enabled, and no apply request in flight.
        bool allowSubmit()=>allowCurrent()&&(IsVisible||flushing)&&owner.IsVisible&&owner.IsEnabled&&!saving;
        // Compares only the fields of shown sections. False means the model's settings moved away
        // from the baseline, for example after an outside save.
        bool unchanged()=>(!showRouting||(original.CustomRules==model.State.Settings.CustomRules&&original.CustomProxyGroups==model.State.Settings.CustomProxyGroups))
            &&(!showTemplate||(original.TemplateContent==model.State.Settings.TemplateContent&&original.TemplateIncludeDirect==model.State.Settings.TemplateIncludeDirect))
            &&(!showOverride||original.ConfigOverride==model.State.Settings.ConfigOverride);
        // Ignores text changes made by Reload or by the invalidation clear-out, so that refilling
        // the editors does not count as a user edit.
        void MarkChanged()
        {if(!allowCurrent()||reloading)return;
            dirty=true;draftVersion++;
            if(autoSave&&IsLoaded)
            {saveTimer.Stop();saveTimer.Start();}
        }
        // Editing the template raises templateVersion and cancels a download, so a late result
        // cannot overwrite manual edits.
        templateText.TextChanged+=(_,_)=>{templateVersion++;download?.Cancel();};
        templateAddress.TextChanged+=(_,_)=>download?.Cancel();
        cancelDownload.Click+=(_,_)=>download?.Cancel();
        downloadButton.Click+=async(_,_)=>
        {if(!allowSubmit()||download!=null)return;
            string address=templateAddress.Text;int version=templateVersion;
            // The source is stored both locally and in the shared field; finally compares the two
            // by reference to tell whether this download still owns the field.
            var cancellation=download=new CancellationTokenSource();
            downloadButton.IsEnabled=false;cancelDownload.IsEnabled=true;form.SetSubmitEnabled(false);
            downloadStatus.Text=L.T(Text.DownloadingTemplate);
            try
            {string content=downloadTemplate==null?await TemplateDownload.FetchAsync(address,model.State.Profiles.FirstOrDefault(p=>p.Id==id)?.SubscriptionDownload,cancellation.Token,model.State.ActiveMixedPort,model.DownloadRoutes):await downloadTemplate(address,cancellation.Token);
                // The result is dropped if the state went stale, the download was cancelled, the
                // template was edited or the address changed during the await.
                if(!allowSubmit()||cancellation.IsCancellationRequested||templateVersion!=version||templateAddress.Text!=address)return;
                templateText.Text=content;downloadStatus.Text=L.T(Text.TemplateDownloaded);
            }
            catch(OperationCanceledException)
            {if(allowSubmit())downloadStatus.Text=L.T(Text.DownloadCancelled);}
            catch(Exception exc)
            {if(allowSubmit())downloadStatus.Text=exc is InvalidDataException?exc.Message:L.T(Text.TemplateUnavailable);}
            finally
            {if(ReferenceEquals(download,cancellation))
                {download=null;
                    // Controls are enabled again only if the snapshot still holds; after close the
                    // UI is left alone.
                    if(!closed){downloadButton.IsEnabled=allowCurrent();cancelDownload.IsEnabled=false;form.SetSubmitEnabled(allowCurrent());}
                }
                cancellation.Dispose();
            }
        };
        // The row template is built in code: a DockPanel with action buttons docked right, the
        // enabled checkbox docked left and the rule text filling the rest.
        var rows=new DataTemplate();
        var panelFactory=new FrameworkElementFactory(typeof(DockPanel));
        panelFactory.SetValue(MarginProperty,new Thickness(5));
        // Right-docked children stack inward from the right edge in the order added, so Delete
        // ends up rightmost and Move up leftmost of the three.
        foreach((string name,string action) in new[]{(L.T(Text.DeleteRule),RoutingRuleListActions.Delete),(L.T(Text.MoveDown),RoutingRuleListActions.MoveDown),(L.T(Text.MoveUp),RoutingRuleListActions.MoveUp)})
        {var button=new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentControl.ContentProperty,name);
            button.SetValue(DockPanel.DockProperty,Dock.Right);
            button.SetValue(MarginProperty,new Thickness(3,0,0,0));
            button.SetValue(PaddingProperty,new Thickness(7,3,7,3));
            // Only the move buttons are bound to the row's edge flags; Delete is always enabled.
            if(action==RoutingRuleListActions.MoveUp||action==RoutingRuleListActions.MoveDown)
                button.SetBinding(IsEnabledProperty,new Binding(action==RoutingRuleListActions.MoveUp?nameof(Row.CanMoveUp):nameof(Row.CanMoveDown)));
            // The handler finds the clicked row through the sender's DataContext.
            button.AddHandler(Button.ClickEvent,new RoutedEventHandler((sender,_)=>Mutate(sender,action)));
            panelFactory.AppendChild(button);
        }
        var enabled=new FrameworkElementFactory(typeof(CheckBox));
        enabled.SetValue(DockPanel.DockProperty,Dock.Left);enabled.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center);
        enabled.SetValue(MarginProperty,new Thickness(0,0,8,0));
        // OneWay because Row is immutable: a click goes through Mutate, which rewrites the rule
        // text, and the rebuilt list then shows the new state.
        enabled.SetBinding(ToggleButton.IsCheckedProperty,new Binding(nameof(Row.Enabled)){Mode=BindingMode.OneWay});
        var enabledStyle=new Style(typeof(CheckBox),(Style)FindResource(typeof(CheckBox)));
        // Comment lines have no enabled state, so their checkbox is collapsed.
        var hiddenCheckbox=new DataTrigger{Binding=new Binding(nameof(Row.IsComment)),Value=true};
        hiddenCheckbox.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Collapsed));
        enabledStyle.Triggers.Add(hiddenCheckbox);
        enabled.SetValue(StyleProperty,enabledStyle);
        enabled.SetValue(AutomationProperties.NameProperty,Text.RuleEnabled);
        // CheckBox derives from ButtonBase, so it raises the same routed Click event as the
        // buttons.
        enabled.AddHandler(Button.ClickEvent,new RoutedEventHandler((sender,_)=>Mutate(sender,RoutingRuleListActions.ToggleEnabled)));
        panelFactory.AppendChild(enabled);
        var text=new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty,new Binding(nameof(Row.Text)));
        text.SetValue(TextBlock.TextWrappingProperty,TextWrapping.NoWrap);
        text.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);
        // The text is trimmed to one line, so the tooltip carries the full rule.
        text.SetBinding(ToolTipProperty,new Binding(nameof(Row.Text)));
        text.SetValue(TextBlock.FontFamilyProperty,new FontFamily(AppText.CurrentFont));
        var disabledText=new Style(typeof(TextBlock));
        var disabledTrigger=new DataTrigger{Binding=new Binding(nameof(Row.Enabled)),Value=false};
        disabledTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty,Brushes.Gray));
        disabledText.Triggers.Add(disabledTrigger);
        text.SetValue(StyleProperty,disabledText);
        text.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center);
        panelFactory.AppendChild(text);
        rows.VisualTree=panelFactory;
        list.ItemTemplate=rows;
        // Parses the rule text again and works on that list. For example, moving the row at index
        // 2 up in [A,B,C] gives [A,C,B]. Writing the text back fires TextChanged, which rebuilds
        // the list and marks the draft changed.
        void Mutate(object sender,string action)
        {if(!allowSubmit()||sender is not FrameworkElement element||element.DataContext is not Row row)return;
            var rules=CustomRoutingRules.Read(ruleText.Text).ToList();
            // The row is stale if its index is out of range or the rule at that index no longer
            // equals it; then nothing happens.
            if(row.Index>=rules.Count||rules[row.Index]!=row.Rule)return;
            if(action==RoutingRuleListActions.ToggleEnabled)rules[row.Index]=row.Rule with{IsEnabled=!row.Rule.IsEnabled};
            else if(action==RoutingRuleListActions.MoveUp&&row.Index>0)(rules[row.Index-1],rules[row.Index])=(rules[row.Index],rules[row.Index-1]);
            else if(action==RoutingRuleListActions.MoveDown&&row.Index<rules.Count-1)(rules[row.Index+1],rules[row.Index])=(rules[row.Index],rules[row.Index+1]);
            else if(action==RoutingRuleListActions.Delete)rules.RemoveAt(row.Index);
            else return;
            ruleText.Text=CustomRoutingRules.Write(rules);changedDraft=true;
        }
        if(showRouting)
        {AddRuleInput(()=>
        {if(!allowSubmit())return;var rule=CustomRoutingRules.Make(Value(nameof(Rule.Type)),Value(nameof(Rule.Value)),Value(nameof(Rule.Policy)));ruleText.Text=CustomRoutingRules.Write(CustomRoutingRules.Read(ruleText.Text).Append(rule));changedDraft=true;SetValue(nameof(Rule.Value),Text.Empty);
        });
        AddContent(Note(Text.RuleConfigurationLimit));
        AddContent(emptyRules);AddContent(list);
        AddContent(Fold(Text.CustomRuleText,Note(Text.CustomRuleLimit),ruleText));
        AddContent(Fold(Text.CustomProxyGroups,Note(Text.CustomProxyGroupLimit),groupText));}
        if(showOverride)
        {BeginSection(Text.ConfigOverride);AddContent(SectionContent(Note(Text.ConfigOverrideLimit),overrideText));}
        else if(showRouting&&managed){BeginSection(Text.ConfigOverride);AddContent(SectionContent(Note(Text.ConfigOverrideDisabled)));}
        if(showTemplate)
        {if(section!=RoutingEditorSection.Transforms)BeginSection(Text.Templates);
            AddContent(SectionContent(Note(Text.TemplateContentMayOverwrite),templateAddress,downloadRow,downloadStatus,includeDirect,templateText));}
        // Closing the section makes the hint and the reload button go straight into the root
        // panel.
        sectionBody=null;
        AddContent(hasProfile?Note(Text.RoutingReloadHint):Note(Text.ProfileAutomationEmpty));AddContent(reload);
        ruleText.TextChanged+=(_,_)=>{changedDraft=true;RefreshRules();MarkChanged();};
        // Each Row gets its index and the total count, so the move buttons know the edges. If the
        // rule text does not parse, the list and the empty note are hidden and an error is shown
        // instead.
        void RefreshRules()
        {try
        {var rules=CustomRoutingRules.Read(ruleText.Text);
            list.ItemsSource=rules.Select((rule,index)=>new Row(index,rules.Count,rule)).ToArray();
            list.Visibility=rules.Count==0?Visibility.Collapsed:Visibility.Visible;emptyRules.Visibility=rules.Count==0?Visibility.Visible:Visibility.Collapsed;
        }
        catch(InvalidDataException)
        {list.ItemsSource=null;list.Visibility=emptyRules.Visibility=Visibility.Collapsed;form.SetError(L.T(Text.CustomRuleInvalidDisplay));}
        }
        RefreshRules();
        groupText.TextChanged+=(_,_)=>MarkChanged();templateText.TextChanged+=(_,_)=>MarkChanged();overrideText.TextChanged+=(_,_)=>MarkChanged();includeDirect.Click+=(_,_)=>MarkChanged();
        // Takes the model's current settings as the new baseline and refills the shown editors.
        // The reloading flag keeps those text changes from marking the draft, and pending-edit
        // state is then cleared. changedDraft is reset after the refill because the refill's
        // TextChanged sets it.
        void Reload()
        {if(!allowCurrent()||saving)return;
            reloading=true;
            try
            {original=model.State.Settings;
                if(showRouting){ruleText.Text=original.CustomRules;groupText.Text=original.CustomProxyGroups;}
                if(showOverride)overrideText.Text=original.ConfigOverride;
                if(showTemplate){templateText.Text=original.TemplateContent;includeDirect.IsChecked=original.TemplateIncludeDirect;}
                changedDraft=false;dirty=false;saveTimer.Stop();reload.Visibility=Visibility.Collapsed;
                form.SetStatus(L.T(Text.ProfileSettingsReloaded));
            }
            finally{reloading=false;}
        }
        reload.Click+=(_,_)=>{if(allowSubmit())Reload();};
        // Refuses while a download runs, or when the model settings no longer match the baseline,
        // since saving would overwrite them. It starts from the model's current settings and
        // replaces only the fields of shown sections.
        form.OnSubmit=async dialog=>
        {if(download!=null){dialog.SetError(L.T(Text.TemplateDownloadInProgress));return false;}
            if(!allowSubmit()||!unchanged()){dialog.SetError(L.T(Text.SettingsChangedBeforeApply));return false;}
            var next=model.State.Settings with
            {CustomRules=showRouting?changedDraft?CustomRoutingRules.Write(CustomRoutingRules.Read(ruleText.Text)):original.CustomRules:model.State.Settings.CustomRules,
                CustomProxyGroups=showRouting?groupText.Text:model.State.Settings.CustomProxyGroups,
                TemplateContent=showTemplate?templateText.Text:model.State.Settings.TemplateContent,
                TemplateIncludeDirect=showTemplate?includeDirect.IsChecked==true:model.State.Settings.TemplateIncludeDirect,
                ConfigOverride=showOverride?overrideText.Text:model.State.Settings.ConfigOverride};
            saving=true;
            // The request carries the expected revision and account identity from the snapshot.
            try{bool changed=await model.RunAsync(new ClientRequest(ClientAction.ApplySettings){Id=id,ExpectedProfileRevision=revision,ExpectedAccountIdentity=account,Settings=next});
                // If the editor closed, was hidden or went stale during the await, it returns
                // false without touching the UI.
                if(closed||(!dialog.IsVisible&&!flushing)||!owner.IsVisible||!owner.IsEnabled||!allowCurrent())return false;
                if(!changed)dialog.SetError(model.Error??L.T(Text.SaveConfigurationFailed));
                // The baseline becomes the saved settings, so the model's later change notice
                // counts as unchanged.
                if(changed){original=next;changedDraft=false;dialog.SetStatus(hasProfile?L.T(Text.ProfileSettingsApplied):L.T(Text.SubscriptionSettingsSaved));}
                return changed;
            }finally{saving=false;}
        };
        // If the snapshot no longer holds, the editor is made invalid for good: all editors are
        // cleared and all actions disabled, and because invalid is set first, the clearing is not
        // counted as an edit. Otherwise a change during a save or one that matches the baseline is
        // ignored. An outside change reloads silently when there are no local edits; when there
        // are, auto-save stops and the reload button appears, so the user decides.
        void ModelChanged(object? _,PropertyChangedEventArgs __)
        {if(!allowCurrent()){invalid=true;dirty=false;saveTimer.Stop();download?.Cancel();list.ItemsSource=null;reload.Visibility=Visibility.Collapsed;ruleText.Text=groupText.Text=templateText.Text=overrideText.Text=Text.Empty;form.SetValue(nameof(Rule.Value),Text.Empty);templateAddress.Clear();downloadStatus.Text=Text.Empty;downloadButton.IsEnabled=cancelDownload.IsEnabled=false;form.SetSubmitEnabled(false);form.SetButton(nameof(Button),Text.AddRule,false);form.SetError(L.T(Text.SubscriptionChanged));return;}
            if(saving||unchanged())return;
            if(!dirty)Reload();
            else
            {saveTimer.Stop();reload.Visibility=Visibility.Visible;form.SetError(L.T(Text.ProfileSettingsChanged));}
        }
        // Kept in a variable so Detach removes the same delegate that was added.
        PropertyChangedEventHandler changed=ModelChanged;
        // Hiding or disabling the owner window cancels a running download.
        DependencyPropertyChangedEventHandler ownerChanged=(_,_)=>{if(!owner.IsVisible||!owner.IsEnabled)download?.Cancel();};
        void Detach()
        {saveTimer.Stop();download?.Cancel();model.PropertyChanged-=changed;owner.IsVisibleChanged-=ownerChanged;owner.IsEnabledChanged-=ownerChanged;}
        // Loaded detaches first so repeated Loaded events do not subscribe twice. It then calls
        // the handler at once to catch changes made while unloaded; release sets closed so a later
        // Loaded does nothing.
        Loaded+=(_,_)=>{Detach();if(closed)return;model.PropertyChanged+=changed;owner.IsVisibleChanged+=ownerChanged;owner.IsEnabledChanged+=ownerChanged;changed(null,new PropertyChangedEventArgs(null));};Unloaded+=(_,_)=>Detach();release=()=>{closed=true;Detach();};
    }
    public void Dispose(){if(disposed)return;disposed=true;saveTimer.Stop();release?.Invoke();}
    /// <summary>
    /// True while edits are unsaved or a submit is still running.
    /// </summary>
    internal bool HasPendingChanges=>dirty||applying?.IsCompleted==false;
    /// <summary>
    /// Waits for a running submit and returns false if it failed, without retrying. With nothing
    /// dirty it returns true; otherwise it submits with flushing set, so a hidden control can still
    /// save.
    /// </summary>
    internal async Task<bool> FlushAsync()
    {saveTimer.Stop();if(applying!=null&&!applying.IsCompleted&&!await applying)return false;if(!dirty)return true;flushing=true;
        try{return await ApplyAsync();}finally{flushing=false;}
    }
    internal async Task<bool> ApplyAsync()
    {saveTimer.Stop();
        // A second caller shares the running submit's result instead of starting a new one.
        if(applying!=null&&!applying.IsCompleted)return await applying;
        applying=ApplyCoreAsync();
        return await applying;
    }
    async Task<bool> ApplyCoreAsync()
    {if(disposed||processing||!canSubmit||(!IsVisible&&!flushing)||!owner.IsVisible||!owner.IsEnabled||OnSubmit==null)return false;
        int version=draftVersion;
        processing=true;panel.IsEnabled=false;error.Text=Text.Empty;
        // Any exception from OnSubmit turns into error text and a false result; the panel is
        // enabled again unless the editor was disposed.
        try{bool submitted=await OnSubmit(this);if(submitted&&version==draftVersion)dirty=false;return submitted;}
        catch(Exception exc){SetError(exc.Message);return false;}
        finally{processing=false;if(!disposed){panel.IsEnabled=true;submit.IsEnabled=canSubmit;}}
    }
    /// <summary>
    /// Keeps the button disabled while a submit is processing; ApplyCoreAsync applies canSubmit
    /// again when it finishes.
    /// </summary>
    internal void SetSubmitEnabled(bool value){canSubmit=value;submit.IsEnabled=value&&!processing;}
    internal void SetError(string value){error.Foreground=ClientTheme.Brush("ErrorText",Brushes.Firebrick);error.Text=value;}
    /// <summary>
    /// Shares the error TextBlock but takes the Accent resource colour, so status and error
    /// messages replace each other.
    /// </summary>
    void SetStatus(string value){error.SetResourceReference(TextBlock.ForegroundProperty,ClientTheme.Accent);error.Text=value;}
    /// <summary>
    /// Unknown keys and controls of a different type are ignored silently, here and in SetValue and
    /// SetButton.
    /// </summary>
    internal void SetChoice(string key,string value){if(fields.TryGetValue(key,out var control)&&control is ComboBox combo)combo.SelectedValue=value;}
    internal void SetValue(string key,string value){if(fields.TryGetValue(key,out var control)&&control is TextBox text)text.Text=value;}
    /// <summary>
    /// Returns empty for a missing key, an unsupported control or a combo value that is not a
    /// string.
    /// </summary>
    string Value(string key)=>fields.TryGetValue(key,out var control)?control switch{TextBox text=>text.Text,ComboBox combo=>combo.SelectedValue as string??Text.Empty,_=>Text.Empty}:Text.Empty;
    void SetButton(string key,string text,bool enabled){if(fields.TryGetValue(key,out var control)&&control is Button button){L.Bind(button,ContentControl.ContentProperty,text);button.IsEnabled=enabled;}}
    /// <summary>
    /// Builds the type, value and policy inputs with an add button and registers them in fields;
    /// addRule does the actual append.
    /// </summary>
    void AddRuleInput(Action addRule)
    {StackPanel Labeled(string label,Control control)
        {var labeled=new StackPanel();
            var caption=L.WithText(new TextBlock{TextWrapping=TextWrapping.Wrap},TextBlock.TextProperty,label);
            caption.SetResourceReference(StyleProperty,ClientTheme.FieldLabel);
            labeled.Children.Add(caption);labeled.Children.Add(control);
            return labeled;
        }
        // Each pair holds a display key and a rule keyword; SelectedValuePath makes the keyword
        // the selected value.
        var type=Choice(nameof(Rule.Type),Text.RuleType,new KeyValuePair<string,string>[]{new(Text.DomainSuffix,Rules.DomainSuffix),new(Text.DomainExact,Rules.Domain),new(Text.DomainKeyword,Rules.DomainKeyword),new(Text.IpCidr,Rules.IpCidr),new(Text.IpCidr6,Rules.IpCidr6),new(Text.SourceCidr,Rules.SourceIpCidr),new(Text.GeoIP,Rules.GeoIp)});
        var value=new TextBox();L.Bind(value,AutomationProperties.NameProperty,Text.RuleValue);fields[nameof(Rule.Value)]=value;
        var grid=new Grid{Name="RuleGrid"};grid.ColumnDefinitions.Add(new(){Width=new(150)});grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        var firstColumn=Labeled(Text.RuleType,type);firstColumn.Margin=new Thickness(0,0,10,0);grid.Children.Add(firstColumn);
        var second=Labeled(Text.RuleValue,value);grid.Children.Add(second);Grid.SetColumn(second,1);
        AddContent(grid);
        var policyGrid=new Grid{Name="RulePolicyGrid",Margin=new Thickness(0,8,0,0)};policyGrid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});policyGrid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var policyColumn=Labeled(Text.RulePolicy,Choice(nameof(Rule.Policy),Text.RulePolicy,new KeyValuePair<string,string>[]{new(Text.DirectPolicy,Rules.Direct),new(Text.RejectPolicy,Rules.Reject),new(Text.ProxyPolicy,Rules.Proxy)}));policyGrid.Children.Add(policyColumn);
        var button=L.WithText(new Button{Content=Text.AddRule,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(10,0,0,0)},ContentControl.ContentProperty,Text.AddRule);fields[nameof(Button)]=button;
        Grid.SetColumn(button,1);policyGrid.Children.Add(button);AddContent(policyGrid);
        var feedback=Note(Text.Empty);feedback.SetResourceReference(TextBlock.ForegroundProperty,ClientTheme.ErrorText);feedback.Visibility=Visibility.Collapsed;AddContent(feedback);
        // The add button stays disabled until the value box has text that is not whitespace.
        button.IsEnabled=false;
        var example=Note(Text.Empty);example.SetResourceReference(TextBlock.ForegroundProperty,ClientTheme.Subtle);second.Children.Add(example);
        // Picks an example text by comparing the selected value; any value that matches none of
        // them falls back to the domain suffix example.
        void RefreshExample()
        {string? selected=type.SelectedValue as string;
            example.Text=L.F("RuleExample",selected==Text.IpCidr?Text.RuleTypeIpCidrExample:selected==Text.IpCidr6?Text.RuleTypeIpCidr6Example:selected==Text.SourceCidr?Text.RuleTypeSourceCidrExample:selected==Text.GeoIP?Text.RuleTypeGeoIpExample:selected==Text.DomainKeyword?Text.RuleTypeDomainKeywordExample:Text.RuleTypeDomainSuffixExample);
        }
        DataTemplate ChoiceTemplate(){var text=new FrameworkElementFactory(typeof(TextBlock));text.SetBinding(TextBlock.TextProperty,new LocalTextExtension{Value=new Binding(nameof(KeyValuePair<string,string>.Key))}.CreateBinding());
            var template=new DataTemplate{VisualTree=text};return template;}
        ComboBox Choice(string key,string label,KeyValuePair<string,string>[] choices)
        {var combo=new ComboBox{ItemsSource=choices,ItemTemplate=ChoiceTemplate(),SelectedValuePath=nameof(KeyValuePair<string,string>.Value),SelectedIndex=0};
            L.Bind(combo,AutomationProperties.NameProperty,label);fields[key]=combo;return combo;}
        type.SelectionChanged+=(_,_)=>{RefreshExample();feedback.Visibility=Visibility.Collapsed;};
        RefreshExample();
        value.TextChanged+=(_,_)=>{button.IsEnabled=!string.IsNullOrWhiteSpace(value.Text);feedback.Visibility=Visibility.Collapsed;};
        // Checks the same guards as the save path; an InvalidDataException from addRule is shown
        // under the form and focus goes back to the value box.
        void Submit()
        {if(!button.IsEnabled||disposed||processing||!IsVisible||!owner.IsVisible||!owner.IsEnabled)return;
            try{addRule();value.Focus();}catch(InvalidDataException exc){feedback.Text=exc.Message;feedback.Visibility=Visibility.Visible;value.Focus();}
        }
        button.Click+=(_,_)=>Submit();
        // Enter is marked handled so the key press goes no further and adds the rule once.
        value.KeyDown+=(_,args)=>{if(args.Key!=Key.Enter)return;args.Handled=true;Submit();};
    }
    /// <summary>
    /// Clears sectionBody first so the new section's border goes into the root panel, and only
    /// content added afterwards goes inside it.
    /// </summary>
    void BeginSection(string title)
    {sectionBody=null;
        var body=new StackPanel();
        body.Children.Add(L.WithText(new TextBlock{FontSize=13,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,16)},TextBlock.TextProperty,title));
        var section=new Border{Child=body};
        section.Style=(Style)FindResource(ClientTheme.Section);
        AddContent(section);sectionBody=body;
    }
    static StackPanel SectionContent(params FrameworkElement[] elements)
    {var panel=new StackPanel();
        foreach(var element in elements)panel.Children.Add(element);
        return panel;
    }
    void AddContent(FrameworkElement content)
    {if(sectionBody!=null)
        {
            sectionBody.Children.Add(content);
            return;
        }
        // Inserts in front of the error line and the submit button: into [error, submit] content
        // goes at index 0; into [section, error, submit] it goes at index 1.
        panel.Children.Insert(panel.Children.Count-2,content);
    }
    static TextBox TextEditor(string name,string text,double height)
    {var editor=new TextBox{Name=name,Text=text,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=height,MaxHeight=240,VerticalContentAlignment=VerticalAlignment.Top,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // The editor name doubles as the key for choosing its accessible name; every name other
        // than the three checked ones gets the override example text.
        AutomationProperties.SetName(editor,name==Text.BasicRoutingRules?L.T(Text.EnterRule):name==Text.AdvancedRoutingRules?L.T(Text.EnterProxyGroup):name==Text.TemplateEditor?L.T(Text.TemplateBuiltInLimit):L.T(Text.OverrideExample));
        return editor;
    }
    static TextBlock Note(string text)=>L.WithText(new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)},TextBlock.TextProperty,text);
    static Expander Fold(string title,params UIElement[] children)
    {var panel=new StackPanel();foreach(var child in children)panel.Children.Add(child);
        // The children sit in a collapsed expander under the given title.
        return L.WithText(new Expander{Content=panel,Margin=new Thickness(0,12,0,0)},HeaderedContentControl.HeaderProperty,title);
    }
    /// <summary>
    /// Index and Count are fixed when the list is built. With Count 3, the row at Index 2 has
    /// CanMoveDown false (2+1&lt;3 fails) and the row at Index 0 has CanMoveUp false.
    /// </summary>
    private sealed record Row(int Index,int Count,Rule Rule)
    {public string Text=>Rule.Text;
        public bool Enabled=>Rule.IsEnabled;
        public bool IsComment=>Rule.IsComment;
        public bool CanMoveUp=>Index>0;
        public bool CanMoveDown=>Index+1<Count;
        /// <summary>
        /// Every row returns the same fixed text instead of the record's generated member listing.
        /// </summary>
        public override string ToString()=>Localization.Text.RuleListItem;
    }
}
