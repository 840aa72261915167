// Stands in for the phone's screen and touch: reads the visible page as text (each element numbered) and
// acts on a numbered element as a finger would (tap, type, pick), setting values the way MAUI's Android
// handlers do (through the platform-facing interfaces, so the page's bindings stay). Runs on the UI thread.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Internals;

namespace WelveRio.Device;

sealed class Screen
{
	static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);
	static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> ItemViews = new();

	// What a number stands for: an element, or a list row, a tab or the menu button of a page container.
	sealed record Row(Element Owner, object Item, Element View, int Group, int Index);
	sealed record Tab(TabbedPage Owner, Page Page);
	sealed record Menu(FlyoutPage Owner);

	readonly List<object> _targets = new();
	readonly List<string> _lines = new();

	public string Render(Window window, IReadOnlyList<Dialog> dialogs)
	{
		_targets.Clear();
		_lines.Clear();
		var chain = Chain(window);
		if (chain.Count == 0)
			return "(blank screen)";
		var leaf = chain[^1];
		_lines.Add($"== {leaf.Title} =={(BackArrow(window) ? "  (< back)" : "")}{(window.Navigation.ModalStack.Count > 0 ? "  (modal)" : "")}");
		foreach (var page in chain)
		{
			if (page is FlyoutPage flyout && !flyout.IsPresented)
				Add(new Menu(flyout), "menu");
			if (page is TabbedPage tabs)
				foreach (var child in tabs.Children)
					Add(new Tab(tabs, child), $"tab {child.Title}{(child == tabs.CurrentPage ? " *" : "")}");
		}
		if (chain.Select(NavigationPage.GetTitleView).LastOrDefault(v => v != null) is View titleView)
			Walk(titleView, "");
		foreach (var item in chain.SelectMany(p => p.ToolbarItems))
			Add(item, $"toolbar {(string.IsNullOrEmpty(item.Text) ? ImageName(item.IconImageSource) : item.Text)}{(item.IsEnabled ? "" : " (disabled)")}");
		if (leaf is ContentPage content && content.Content != null)
			Walk(content.Content, "");
		if (dialogs.Count > 0)
			_lines.Add(dialogs[^1].Text() + (dialogs.Count > 1 ? $"\n({dialogs.Count - 1} more dialog(s) under it)" : ""));
		return string.Join("\n", _lines);
	}

	// The shown pages, from the top modal (or the window's page) down to the content page.
	static List<Page> Chain(Window window)
	{
		var chain = new List<Page>();
		for (var page = window.Navigation.ModalStack.LastOrDefault() ?? window.Page; page != null; page = page switch
		{
			NavigationPage n => n.CurrentPage,
			FlyoutPage f => f.IsPresented ? f.Flyout : f.Detail,
			TabbedPage t => t.CurrentPage,
			_ => null,
		})
			chain.Add(page);
		return chain;
	}

	// The navigation bar shows a back arrow over the second and later pages of a stack.
	public static bool BackArrow(Window window)
	{
		var chain = Chain(window);
		var nav = chain.OfType<NavigationPage>().LastOrDefault();
		return nav != null && nav.Navigation.NavigationStack.Count > 1 && NavigationPage.GetHasBackButton(chain[^1]);
	}

	void Add(object target, string text, string indent = "")
	{
		_targets.Add(target);
		_lines.Add($"{indent}[{_targets.Count}] {text}");
	}

	static string Flat(string text) => text?.Replace("\r", "").Replace("\n", " / ").Trim();

	static string TextOf(Label label) => Flat(label.Text ?? label.FormattedText?.ToString());

	static bool HasTap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

	static string Disabled(VisualElement e) => e.IsEnabled ? "" : " (disabled)";

	// One line per visible element; inside a list row (rowText != null) plain labels go into the row's text.
	void Walk(Element element, string indent, List<string> rowText = null)
	{
		if (element is VisualElement { IsVisible: false })
			return;
		string interactive = indent + (rowText != null ? "    " : "");
		switch (element)
		{
			case Label label:
				var text = TextOf(label);
				if (string.IsNullOrEmpty(text))
					break;
				if (rowText != null && !HasTap(label))
					rowText.Add(text);
				else
					Add(label, $"{(HasTap(label) ? "link" : "label")} {text}", interactive);
				break;
			case Button button:
				Add(button, $"button {Flat(button.Text)}{Disabled(button)}", interactive);
				break;
			case ImageButton imageButton:
				Add(imageButton, $"button image {ImageName(imageButton.Source)}{Disabled(imageButton)}", interactive);
				break;
			case Entry entry:
				Add(entry, $"entry [{entry.Placeholder}] = \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\"{Disabled(entry)}", interactive);
				break;
			case Editor editor:
				Add(editor, $"editor [{editor.Placeholder}] = \"{Flat(editor.Text)}\"{Disabled(editor)}", interactive);
				break;
			case Switch toggle:
				Add(toggle, $"switch {(toggle.IsToggled ? "on" : "off")}{Disabled(toggle)}", interactive);
				break;
			case CheckBox check:
				Add(check, $"checkbox {(check.IsChecked ? "[x]" : "[ ]")}{Disabled(check)}", interactive);
				break;
			case Picker picker:
				var options = string.Join(" ", picker.Items.Select((o, i) => $"{i}:{o}"));
				Add(picker, $"picker [{picker.Title}] = \"{(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")}\"  ({options}){Disabled(picker)}", interactive);
				break;
			case Stepper stepper:
				Add(stepper, $"stepper {stepper.Value}{Disabled(stepper)}", interactive);
				break;
			case Image image:
				if (HasTap(image))
					Add(image, $"image {ImageName(image.Source)}", interactive);
				break;
			case ActivityIndicator busy:
				if (busy.IsRunning)
					_lines.Add(interactive + "(busy)");
				break;
			case ProgressBar progress:
				_lines.Add($"{interactive}(progress {progress.Progress:P0})");
				break;
			case WebView web:
				_lines.Add($"{interactive}(web page {(web.Source is UrlWebViewSource url ? url.Url : "html")})");
				break;
			case RefreshView refresh:
				Add(refresh, $"refresh{(refresh.IsRefreshing ? " (refreshing)" : "")}", indent);
				Walk(refresh.Content, indent, rowText);
				break;
			case SwipeView swipe:
				if (HasTap(swipe))
					Add(swipe, "tap area", interactive);
				Walk(swipe.Content, indent, rowText);
				foreach (var item in new[] { swipe.LeftItems, swipe.RightItems, swipe.TopItems, swipe.BottomItems }.Where(s => s != null).SelectMany(s => s).OfType<SwipeItem>().Where(s => s.IsVisible))
					Add(item, $"swipe {item.Text}", interactive);
				break;
			case ListView list:
				WalkListView(list, indent);
				break;
			case ItemsView items:
				WalkItemsView(items, indent);
				break;
			case ContentView or Border or ScrollView or Layout:
				if (element is View view && HasTap(view) && rowText == null)
					Add(view, "tap area", interactive);
				var children = element is Grid grid
					? grid.Children.OfType<View>().OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn)
					: ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();
				foreach (var child in children)
					Walk(child, indent, rowText);
				break;
			case CommunityToolkit.Maui.Views.DrawingView pad:
				_lines.Add($"{interactive}(signature pad: {pad.Lines.Count} stroke(s))");
				break;
			case BarcodeScanning.CameraView camera:
				_lines.Add($"{interactive}(camera: {(camera.CameraEnabled && !camera.PauseScanning ? "scanning" : "paused")})");
				break;
			case View other when HasTap(other) && rowText == null:
				Add(other, "tap area", interactive);
				break;
		}
	}

	static string ImageName(ImageSource source) => source switch
	{
		FileImageSource file => file.File,
		FontImageSource { Glyph: { Length: > 0 } glyph } => glyph[0] >= '\uE000' && glyph[0] <= '\uF8FF' ? $"icon {(int)glyph[0]:X4}" : "icon " + glyph,
		_ => source?.ToString() ?? "",
	};

	void WalkListView(ListView list, string indent)
	{
		if (list.Header is View header)
			Walk(header, indent);
		if (list.IsPullToRefreshEnabled)
			Add(list, $"refresh{(list.IsRefreshing ? " (refreshing)" : "")}", indent);
		var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
		if (list.IsGroupingEnabled)
		{
			for (int g = 0; g < templated.Count; g++)
			{
				var group = templated.GetGroup(g);
				_lines.Add($"{indent}-- {RowText(group.HeaderContent)} --");
				for (int i = 0; i < group.Count; i++)
					AddRow(new Row(list, group[i].BindingContext, group[i], g, i), indent);
			}
		}
		else
			for (int i = 0; i < templated.Count; i++)
				AddRow(new Row(list, templated[i].BindingContext, templated[i], -1, i), indent);
		if (list.Footer is View footer)
			Walk(footer, indent);
	}

	void WalkItemsView(ItemsView items, string indent)
	{
		var cache = ItemViews.GetOrCreateValue(items);
		var seen = new Dictionary<object, View>();
		int index = 0;
		IEnumerable<object> groups = items is GroupableItemsView { IsGrouped: true } grouped
			? grouped.ItemsSource?.Cast<object>() ?? []
			: [items.ItemsSource?.Cast<object>() ?? []];
		foreach (var group in groups)
		{
			if (items is GroupableItemsView { IsGrouped: true } g)
				_lines.Add($"{indent}-- {(g.GroupHeaderTemplate != null ? RowText(Realize(items, g.GroupHeaderTemplate, group, cache, seen)) : group)} --");
			// Every item in the source gets a row view here, whether or not it would fit on
			// screen. A CollectionView on Android is different: it makes views only for the rows
			// in view and reuses them while scrolling.
			foreach (var item in (IEnumerable<object>)group)
				AddRow(new Row(items, item, Realize(items, items.ItemTemplate, item, cache, seen), -1, index++), indent);
		}
		ItemViews.AddOrUpdate(items, seen);
		if (index == 0 && items.EmptyView is string empty)
			_lines.Add($"{indent}{empty}");
		else if (index == 0 && items.EmptyView is View emptyView)
			Walk(emptyView, indent);
	}

	// The view a row template makes for an item, made once per item as a list does for its visible rows.
	static View Realize(ItemsView items, DataTemplate template, object item, Dictionary<object, View> cache, Dictionary<object, View> seen)
	{
		if (!cache.TryGetValue(item, out var view))
		{
			if (template is DataTemplateSelector selector)
				template = selector.SelectTemplate(item, items);
			view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
			view.BindingContext = item;
			view.Parent = items;
		}
		seen[item] = view;
		return view;
	}

	// A row's number comes before those of the controls inside it.
	void AddRow(Row row, string indent)
	{
		_targets.Add(row);
		int number = _targets.Count, at = _lines.Count;
		_lines.Add("");
		var text = new List<string>();
		switch (row.View)
		{
			case TextCell cell:
				text.AddRange(new[] { cell.Text, cell.Detail }.Where(t => !string.IsNullOrEmpty(t)).Select(Flat));
				break;
			case ViewCell cell:
				Walk(cell.View, indent, text);
				break;
			case View view:
				Walk(view, indent, text);
				break;
		}
		bool selected = row.Owner is ListView list ? Equals(list.SelectedItem, row.Item)
			: row.Owner is SelectableItemsView s && (Equals(s.SelectedItem, row.Item) || s.SelectedItems?.Contains(row.Item) == true);
		_lines[at] = $"{indent}[{number}] row{(selected ? " *" : "")}: {string.Join(" | ", text)}";
	}

	static string RowText(object content) => content switch
	{
		TextCell cell => Flat(cell.Text),
		ViewCell cell => RowText(cell.View),
		Label label => TextOf(label),
		Layout layout => string.Join(" | ", layout.Children.Select(RowText).Where(t => !string.IsNullOrEmpty(t))),
		ContentView view => RowText(view.Content),
		_ => null,
	};

	public object Target(int number) =>
		number >= 1 && number <= _targets.Count ? _targets[number - 1] : throw new DeviceException($"no element {number} on screen");

	public string Tap(object target)
	{
		switch (target)
		{
			case VisualElement { IsEnabled: false }:
				return "disabled: nothing happens";
			case Button button:
				button.SendPressed();
				button.SendReleased();
				button.SendClicked();
				break;
			case ImageButton button:
				button.SendPressed();
				button.SendReleased();
				button.SendClicked();
				break;
			case Switch toggle:
				((ISwitch)toggle).IsOn = !toggle.IsToggled;
				break;
			case CheckBox check:
				((ICheckBox)check).IsChecked = !check.IsChecked;
				break;
			case ToolbarItem item:
				if (!item.IsEnabled)
					return "disabled: nothing happens";
				((IMenuItemController)item).Activate();
				break;
			case SwipeItem item:
				((Microsoft.Maui.ISwipeItem)item).OnInvoked();
				(item.Parent?.Parent as SwipeView)?.Close(false);
				break;
			// A tap starts a refresh here; on Android a RefreshView starts one only on a pull-down
			// gesture.
			case RefreshView refresh:
				((IRefreshView)refresh).IsRefreshing = true;
				break;
			case ListView list:
				((IListViewController)list).SendRefreshing();
				break;
			case Menu menu:
				menu.Owner.IsPresented = true;
				break;
			case Tab tab:
				tab.Owner.CurrentPage = tab.Page;
				break;
			case Row row:
				TapRow(row);
				break;
			case Element element:
				if (!TapGesture(element))
					return "nothing happens";
				break;
		}
		return null;
	}

	// A touch goes to the nearest view, itself or a container, that takes taps; in a list, to the row.
	static bool TapGesture(Element element)
	{
		for (var e = element; e != null && e is not Page; e = e.Parent)
		{
			if (e is View view && HasTap(view))
			{
				// A single tap here fires every tap recognizer on the view, whatever its
				// NumberOfTapsRequired. On Android a single touch fires only the recognizers that
				// require one tap.
				foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
					SendTapped.Invoke(tap, [view, null]);
				return true;
			}
			if (e is Cell or ListView)
				return false;
		}
		return false;
	}

	static void TapRow(Row row)
	{
		switch (row.Owner)
		{
			case ListView list when list.IsGroupingEnabled:
				list.NotifyRowTapped(row.Group, row.Index, (Cell)row.View);
				break;
			case ListView list:
				list.NotifyRowTapped(row.Index, (Cell)row.View);
				break;
			case SelectableItemsView items:
				if (row.View is View view && HasTap(view))
					TapGesture(view);
				else if (items.SelectionMode == SelectionMode.Multiple)
				{
					if (!items.SelectedItems.Remove(row.Item))
						items.SelectedItems.Add(row.Item);
				}
				else if (items.SelectionMode == SelectionMode.Single)
					items.SelectedItem = row.Item;
				else if (row.View is View content && RowBody(content) is View body)
					TapGesture(body);
				break;
			case ItemsView when row.View is View content:
				TapGesture(content);
				break;
		}
	}

	// Where a touch on a row that selects nothing lands: the first container inside it that takes taps.
	static View RowBody(View view) => HasTap(view) ? view
		: ((IVisualTreeElement)view).GetVisualChildren().OfType<View>().Where(v => v is Layout or ContentView or SwipeView).Select(RowBody).FirstOrDefault(v => v != null);

	public void Type(object target, string text)
	{
		switch (target)
		{
			// The whole text is set at once and Completed is raised right after. Typing on Android
			// instead changes the text keystroke by keystroke, and raises Completed only when the
			// keyboard's action key is pressed.
			case Entry entry:
				((ITextInput)entry).Text = text;
				entry.SendCompleted();
				break;
			case Editor editor:
				((ITextInput)editor).Text = text;
				editor.SendCompleted();
				break;
			case Stepper stepper:
				stepper.Value = double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
				break;
			default:
				throw new DeviceException("not a text field");
		}
	}

	public void Pick(object target, int index)
	{
		if (target is not Picker picker)
			throw new DeviceException("not a picker");
		// An index of -1 clears the choice, which Android's picker dialog gives no way to do by
		// touch.
		if (index < -1 || index >= picker.Items.Count)
			throw new DeviceException($"no choice {index}");
		((IPicker)picker).SelectedIndex = index;
	}

	// The visible views of a type (the camera scanner, the signature pad).
	public static IEnumerable<T> Visible<T>(Window window) where T : Element
	{
		var top = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
		return Find<T>(top);
	}

	static IEnumerable<T> Find<T>(Element element) where T : Element
	{
		if (element is VisualElement { IsVisible: false })
			yield break;
		if (element is T found)
			yield return found;
		IEnumerable<Element> children = element switch
		{
			NavigationPage n => [n.CurrentPage],
			FlyoutPage f => [f.IsPresented ? f.Flyout : f.Detail],
			TabbedPage t => [t.CurrentPage],
			ListView or ItemsView => [],
			_ => ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>(),
		};
		foreach (var child in children)
			foreach (var t in Find<T>(child))
				yield return t;
	}
}

public sealed class DeviceException(string message) : Exception(message);
