/*
 * Builds a header row (group combo box plus a one-line summary) and a two-option range list for
 * the node groups the view model exposes, and keeps them in step with that model. User picks flow
 * into the model through ViewNodeGroup and ShowAllGroupMembers. Each model PropertyChanged re-runs
 * Refresh, which rewrites items, selection, visibility and text. The applying flag stops the
 * control writes made during Refresh from echoing back into the model as user choices. Dispose
 * detaches the handler so the model stops calling into the panel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

// 只显示窗口里已经生成的节点，不碰任何节点配置。
sealed class NodeGroupsPanel : IDisposable
{
	readonly MainViewModel model;
	/// <summary>
	/// While this returns false, user selection changes are ignored and nothing is written to the
	/// model.
	/// </summary>
	readonly Func<bool> ready;
	readonly ComboBox groups;
	readonly ListBox rangeChoice;
	readonly TextBlock summary;
	/// <summary>
	/// applying is true only while Refresh runs; disposed blocks any refresh after Dispose.
	/// </summary>
	bool applying, disposed;

	internal NodeGroupsPanel(MainViewModel model, Func<bool> ready)
	{
		this.model = model;
		this.ready = ready;
		groups = new ComboBox
		{
			MinHeight = 36, Padding = new Thickness(12, 6, 12, 6),
			MaxDropDownHeight = 300, HorizontalContentAlignment = HorizontalAlignment.Stretch,
			SelectedValuePath = nameof(GroupChoice.Name)
		};
		rangeChoice = new ListBox { MinWidth = 190, SelectedValuePath = nameof(ValueChoice.Value), Margin = new Thickness(12, 0, 0, 0),
			Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
		summary = new TextBlock { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
		Header = new() { Margin = new(0, 0, 0, 8) };
		summary.SetResourceReference(FrameworkElement.StyleProperty, UiKeys.STYLE_14_300);
		Header.ColumnDefinitions.Add(new() { Width = new(244) });
		Header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		Grid.SetColumn(summary, 1);
		Header.Children.Add(groups);
		Header.Children.Add(summary);

		groups.ItemTemplate = ChoiceTemplate();
		groups.Bind(AutomationProperties.NameProperty, UiKeys.SetNodeLevel);
		// SelectionChanged also fires for Refresh's own writes, so the applying check lets only
		// real picks reach the model.
		groups.SelectionChanged += (_, _) =>
		{
			if (!applying && ready() && groups.SelectedValue is string name) model.ViewNodeGroup(name);
		};
		rangeChoice.SetResourceReference(FrameworkElement.StyleProperty, UiKeys.SEGMENTED);
		rangeChoice.SetResourceReference(ItemsControl.ItemContainerStyleProperty, UiKeys.CHOICE_ITEM);
		// A single-row UniformGrid gives both range options equal width side by side.
		FrameworkElementFactory rangePanel = new(typeof(UniformGrid));
		rangePanel.SetValue(UniformGrid.RowsProperty, 1);
		rangeChoice.ItemsPanel = new(rangePanel);
		ScrollViewer.SetHorizontalScrollBarVisibility(rangeChoice, ScrollBarVisibility.Disabled);
		rangeChoice.Bind(AutomationProperties.NameProperty, UiKeys.ViewMember);
		FrameworkElementFactory rangeText = new(typeof(TextBlock));
		rangeText.SetBinding(TextBlock.TextProperty, new LocalTextExtension
		{
			Value = new Binding(nameof(ValueChoice.Label))
		}.CreateBinding());
		rangeChoice.ItemTemplate = new() { VisualTree = rangeText };
		rangeChoice.ItemsSource = new[]
		{
			new ValueChoice(ModeKeys.Configured, UiKeys.CurrentGroup),
			new ValueChoice(ModeKeys.Auto, UiKeys.AllGroups)
		};
		rangeChoice.SelectionChanged += (_, _) =>
		{
			// No selection yields null, which is not Auto, so it sets false just like picking
			// Configured.
			if (!applying && ready()) model.ShowAllGroupMembers = (string?)rangeChoice.SelectedValue == ModeKeys.Auto;
		};
		model.PropertyChanged += Changed;
		// Fills the controls once at construction; later updates come only through
		// PropertyChanged.
		Refresh();
	}

	public Grid Header { get; }

	public FrameworkElement Range => rangeChoice;

	/// <summary>
	/// Every property change triggers a full refresh, whatever the property name.
	/// </summary>
	void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
	{
		Refresh();
	}

	void Refresh()
	{
		// A nested call arriving while a refresh is in progress returns at once instead of
		// recursing.
		if (disposed || applying) return;
		applying = true;
		try
		{
			NodeGroupPresentation? view = model.NodeGroupView;
			// 节点配置只保存原有的 组名 + 类型；外语标签由当前界面语言在这里取出。
			GroupChoice[] items = view?.Choices.Select(x => new GroupChoice(x.Name, x.Kind)).ToArray() ?? [];
			// Records compare by Name and Kind, so an unchanged list keeps the existing array and
			// selection; on a language refresh only the templates redraw, so each Label is read
			// again in the new language.
			if (groups.ItemsSource is not GroupChoice[] current || !current.SequenceEqual(items))
				groups.ItemsSource = items;
			else if (model.IsRefreshingLanguage)
				groups.Items.Refresh();
			// SelectedValue 只取内部名称。
			groups.SelectedValue = view?.Primary?.Name;
			// With no choices the combo box collapses, e.g. zero items gives Collapsed.
			groups.Visibility = items.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
			groups.IsEnabled = rangeChoice.IsEnabled = model.CanInteract;

			rangeChoice.Visibility = view?.Primary is null ? Visibility.Collapsed : Visibility.Visible;
			rangeChoice.SelectedValue = model.ShowAllGroupMembers ? ModeKeys.Auto : ModeKeys.Configured;
			// Tun and SystemProxy get fixed text; in other modes the ready hint appears only when
			// groups exist but none is primary, otherwise the text is empty.
			string text = model.State.Settings.Mode switch
			{
				ModeKeys.Tun => UiKeys.GroupModeTun.T(),
				ModeKeys.SystemProxy => UiKeys.GroupModeSystemProxy.T(),
				_ => view?.Primary is null && items.Length > 0 ? UiKeys.GroupModeReady.T() : "",
			};
			if (view?.Primary is { } selected)
			{
				string detail = NodeGroupPresentation.SelectionSummary(selected, model.State.Phase, model.State.Settings.Mode, model.State.NodeGrouping?.Groups);
				// Outside Tun, the mode text is replaced by a start or clean prefix followed by
				// the selection detail; in Tun the mode text stays and the detail is dropped.
				if (model.State.Settings.Mode != ModeKeys.Tun)
					text = (model.State.Settings.Mode == ModeKeys.SystemProxy ? UiKeys.GroupModeSystemProxyStart.T() : UiKeys.GroupModeClean.T()) + detail;
				// An incomplete membership appends the known inventory status, or a
				// missing-membership note when the status is null.
				if (!selected.MembershipComplete) text += " · " + (selected.InventoryStatus is { } status ? ClientStateDisplay.NodeInventory(status) : UiKeys.GroupMembershipMissing.T());
			}
			// Trim removes surrounding whitespace, so a blank result collapses the summary a few
			// lines below.
			summary.Text = text.Trim();
			summary.ToolTip = summary.Text + (model.State.Settings.Mode == ModeKeys.SystemProxy ? UiKeys.GroupLeaveConnected.T() : "");
			groups.ToolTip = (groups.SelectedItem as GroupChoice)?.Label ?? UiKeys.GroupSwitchGroup.T();
			summary.Visibility = summary.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
			// The header hides only when both the combo box and the summary are collapsed.
			Header.Visibility = groups.Visibility == Visibility.Visible || summary.Visibility == Visibility.Visible
				? Visibility.Visible : Visibility.Collapsed;
		}
		finally { applying = false; }
	}

	static DataTemplate ChoiceTemplate()
	{
		FrameworkElementFactory text = new(typeof(Emoji.Wpf.TextBlock));
		text.SetBinding(TextBlock.TextProperty, new Binding(nameof(GroupChoice.Label)));
		// Each label stays on one trimmed line, with the full text repeated as its tooltip.
		text.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(GroupChoice.Label)));
		text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
		text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
		return new() { VisualTree = text };
	}

	public void Dispose()
	{
		// A second Dispose returns here, before trying to unsubscribe again.
		if (disposed) return;
		disposed = true;
		model.PropertyChanged -= Changed;
	}

	// 只比较和保存 name/kind 两个值。
	sealed record GroupChoice(string Name, string Kind)
	{
		public string Label
		{
			get
			{
				// Only Name and Kind feed the display name; if it equals the type title it is
				// shown once, otherwise as "name · type".
				string name = NodeGroupPresentation.DisplayName(new(Name, Kind, "", []));
				string type = NodeGroupPresentation.TypeTitle(Kind);
				return name == type ? name : $"{name} · {type}";
			}
		}
	}
}
