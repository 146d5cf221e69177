/*
 * Shows one page of traffic or invitation records for the signed-in, non-guest account, fetched
 * through the view model's RunAsync. Load, visibility and model property events all go through
 * Observe, which clears the panel when the account scope changes and starts a first load once the
 * panel is usable. LoadAsync blocks overlapping requests with the busy flag, reads the page back
 * from model state, and its finally block calls Observe again so buttons and retry state stay in
 * step.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dordator.Client;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

public sealed class RecordsPanel : StackPanel
{
    private readonly MainViewModel model;
    private readonly bool traffic;
    private readonly RecordRowsView grid=new(){MinHeight=100,MaxHeight=300};
    private readonly TextBlock status=new(){Margin=new Thickness(0,10,0,10),TextWrapping=TextWrapping.Wrap};
    private readonly TextBlock pageLabel=new(){VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,12,0)};
    private readonly Button previous=L.WithText(new Button{Content="控件.上一页"},ContentControl.ContentProperty,"控件.上一页");
    private readonly Button next=L.WithText(new Button{Content="控件.下一页"},ContentControl.ContentProperty,"控件.下一页");
    private readonly Button refresh=L.WithText(new Button{Content="控件.刷新"},ContentControl.ContentProperty,"控件.刷新");
    private readonly ComboBox pageSize=new(){Width=100,Margin=new Thickness(12,0,0,0),ItemsSource=new[]{10,20,50,100},SelectedItem=20};
    /// <summary>
    /// Token source of the load in flight; unload, hiding or a scope change cancels it.
    /// </summary>
    private CancellationTokenSource? request;
    private string? account;
    private int current=1,lastPage=1;
    /// <summary>
    /// attempted stops Observe from reloading the same scope repeatedly; busy blocks a second load
    /// while one is running.
    /// </summary>
    private bool subscribed,attempted,busy;
    public RecordsPanel(MainViewModel model,bool traffic)
    {
        this.model=model;this.traffic=traffic;
        var header=new DockPanel();DockPanel.SetDock(refresh,Dock.Right);header.Children.Add(refresh);
        header.Children.Add(L.WithText(new TextBlock{Style=(Style)FindResource("SectionTextStyle")},TextBlock.TextProperty,traffic?"控件.通行记录":"控件.邀请记录"));
        Children.Add(header);Children.Add(status);Children.Add(grid);
        var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};actions.Children.Add(previous);actions.Children.Add(pageLabel);actions.Children.Add(next);actions.Children.Add(pageSize);Children.Add(actions);
        L.Bind(grid,AutomationProperties.NameProperty,traffic?"控件.通行记录列表":"控件.邀请记录列表");L.Bind(pageSize,AutomationProperties.NameProperty,traffic?"控件.通行记录每页数量":"控件.邀请记录每页数量");
        previous.Click+=async(_,_)=>await LoadAsync(Math.Max(1,current-1));
        // The guard keeps the page number from overflowing at int.MaxValue.
        next.Click+=async(_,_)=>await LoadAsync(current<int.MaxValue?current+1:current);
        refresh.Click+=async(_,_)=>await LoadAsync(current);
        // Changing the page size only reloads while the panel is shown, and restarts at page 1.
        pageSize.SelectionChanged+=async(_,_)=>{if(IsLoaded&&IsVisible)await LoadAsync(1);};
        Loaded+=(_,_)=>{if(!subscribed){model.PropertyChanged+=ModelChanged;subscribed=true;}Observe();};
        Unloaded+=(_,_)=>{request?.Cancel();if(subscribed){model.PropertyChanged-=ModelChanged;subscribed=false;}};
        IsVisibleChanged+=(_,_)=>{if(!IsVisible)request?.Cancel();else Observe();};
    }
    /// <summary>
    /// Windows other than MainWindow skip the quick-start and modal checks; invitation panels also
    /// require InvitationsEnabled.
    /// </summary>
    private bool Available=>IsLoaded&&IsVisible&&IsEnabled&&Window.GetWindow(this) is {IsVisible:true,IsEnabled:true}window&&(window is not MainWindow m||(model.State.QuickStartCompleted&&!m.HasBlockingModal))&&model.State.IsAuthenticated&&!model.State.IsGuest&&(traffic||model.State.InvitationsEnabled);
    /// <summary>
    /// Joins identity and email, so a change in either counts as a different account.
    /// </summary>
    private string Scope=>model.State.AutomationAccountIdentity+"\n"+model.State.Email;
    /// <summary>
    /// A null or empty property name signals that every property changed, so it is handled too.
    /// </summary>
    private void ModelChanged(object? sender,PropertyChangedEventArgs args){if(args.PropertyName is null or "" or nameof(MainViewModel.IsAuthenticated) or nameof(MainViewModel.IsBusy) or "Account")Observe();}
    /// <summary>
    /// On logout, guest mode, account switch or disabled invitations, the panel resets to page 1
    /// and empty text, and attempted is cleared so a later Observe can load again.
    /// </summary>
    private void Observe(){if(!model.State.IsAuthenticated||model.State.IsGuest||account!=Scope||(!traffic&&!model.State.InvitationsEnabled)){request?.Cancel();account=model.State.IsAuthenticated&&!model.State.IsGuest?Scope:null;attempted=false;current=lastPage=1;grid.ItemsSource=null;pageLabel.Text="";status.Text="";}EnableButtons();if(Available&&!attempted&&!busy&&!model.IsBusy)LoadAsync(1);}
    private void EnableButtons(){var enabled=Available&&!busy&&!model.IsBusy;previous.IsEnabled=enabled&&current>1;next.IsEnabled=enabled&&current<lastPage;refresh.IsEnabled=pageSize.IsEnabled=enabled;}
    /// <summary>
    /// If cancelled, the finally block clears attempted, so the following Observe retries page 1.
    /// </summary>
    internal async Task LoadAsync(int page)
    {
        // The scope is captured here so an account switch during the await can be detected
        // afterwards.
        if(!Available||busy||model.IsBusy)return;var scope=Scope;int size=(int)pageSize.SelectedItem;using var source=new CancellationTokenSource();request=source;attempted=busy=true;grid.IsLoading=true;EnableButtons();L.Bind(status,TextBlock.TextProperty,"控件.正在读取");
        try
        {
            bool result=await model.RunAsync(new(traffic?ClientAction.TrafficRecords:ClientAction.InvitationRecords){Page=page,PageSize=size,ExpectedAccountIdentity=model.State.AutomationAccountIdentity},source.Token);
            // Results for a cancelled or hidden panel, or for another account, are dropped
            // silently.
            if(source.IsCancellationRequested||!Available||Scope!=scope)return;
            if(!result){if(model.Error!=null)status.Text=model.Error;else L.Bind(status,TextBlock.TextProperty,"控件.未能读取");return;}
            // The current page comes from the model state, not the requested page. With a total of
            // 45 and a page size of 20, (45-1)/20+1 gives 3 pages; a total of 0 still gives 1.
            var rows=traffic?model.State.TrafficRecords:model.State.InvitationRecords;var total=traffic?model.State.TrafficTotal:model.State.InvitationTotal;current=traffic?model.State.TrafficPage:model.State.InvitationPage;var configuredSize=traffic?model.State.TrafficPageSize:model.State.InvitationPageSize;lastPage=(int)Math.Min(int.MaxValue,total>0?(total-1)/Math.Max(1,configuredSize)+1:1);grid.ItemsSource=rows;
            if(rows.Count==0)L.Bind(status,TextBlock.TextProperty,"控件.暂无记录");else L.Bind(status,TextBlock.TextProperty,"控件.共记录",total);
            L.Bind(pageLabel,TextBlock.TextProperty,"控件.页码",current,lastPage);
        }
        finally{if(request==source)request=null;busy=false;grid.IsLoading=false;if(source.IsCancellationRequested)attempted=false;Observe();}
    }
}
