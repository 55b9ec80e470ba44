// Stand-in for the Forms Android renderers: draws the shown page as text. Each element the user can use gets a
// number [n]; Item(n) holds what tap/type/toggle/date do to it, as a touch on a phone would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Android.Content;
using CarouselView.FormsPlugin.Abstractions;
using MediaManager.Forms;
using Rg.Plugins.Popup.Services;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xamarin.Plugin.Calendar.Controls;

namespace AndroidHost
{
    class Item
    {
        public Func<string> Tap;
        public Func<string> Toggle;
        public Func<string, string> Type;
        public Func<DateTime, string> Date;
    }

    class Screen
    {
        static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        readonly List<Dialog> dialogs;
        readonly ConditionalWeakTable<View, IVisualElementRenderer> renderers = new ConditionalWeakTable<View, IVisualElementRenderer>();
        readonly ConditionalWeakTable<object, Dictionary<object, View>> itemViews = new ConditionalWeakTable<object, Dictionary<object, View>>();
        readonly List<Item> items = new List<Item>();
        readonly StringBuilder text = new StringBuilder();
        Page shown;
        string indent = "";
        List<string> line;

        public Screen(List<Dialog> dialogs)
        {
            this.dialogs = dialogs;
        }

        public Context Context { get; set; }

        public Item Item(int number) => number >= 1 && number <= items.Count ? items[number - 1] : null;

        public string Render()
        {
            items.Clear();
            text.Clear();
            var main = Application.Current?.MainPage;
            if (main == null)
            {
                return "== (no page) ==\n";
            }
            var modals = main.Navigation.ModalStack;
            // Appearing and Disappearing are raised here, only when the page worked out for
            // drawing changes, rather than by the Forms Android platform as it shows a page.
            var page = Leaf(modals.Count > 0 ? modals[modals.Count - 1] : main);
            if (page != shown)
            {
                shown?.SendDisappearing();
                shown = page;
                page.SendAppearing();
            }
            var popups = PopupNavigation.Instance.PopupStack;
            // The Forms renderers set IsPlatformEnabled when a page is attached to a native view.
            // No renderer attaches these pages, so it is set by reflection on every page of the
            // main, modal, navigation and popup stacks.
            foreach (var p in new[] { main }.Concat(modals).Concat(modals.Concat(new[] { main }).SelectMany(m => m.Navigation.NavigationStack)).Concat(popups))
            {
                if (!(bool)IsPlatformEnabled.GetValue(p))
                {
                    IsPlatformEnabled.SetValue(p, true);
                }
            }
            if (popups.Count > 0)
            {
                var popup = popups[popups.Count - 1];
                Add("== popup " + popup.GetType().Name + " over " + Name(page) + " ==");
                Walk(popup);
            }
            else
            {
                Add("== " + Name(page) + " ==");
                foreach (var tool in page.ToolbarItems.Concat((page.Parent as Page)?.ToolbarItems ?? Enumerable.Empty<ToolbarItem>()))
                {
                    Add("tool: " + (tool.Text ?? Source(tool.IconImageSource)) + Disabled(tool.IsEnabled),
                        new Item { Tap = () => Use(tool.IsEnabled, () => ((IMenuItemController)tool).Activate()) });
                }
                var titleView = NavigationPage.GetTitleView(page);
                if (titleView != null)
                {
                    Walk(titleView);
                }
                Walk(page);
            }
            if (dialogs.Count > 0)
            {
                var dialog = dialogs[0];
                Add("-- " + dialog.Kind + ": " + dialog.Title + " --");
                if (!string.IsNullOrEmpty(dialog.Message))
                {
                    Add(dialog.Message);
                }
                Add("buttons: " + string.Join(" | ", dialog.Buttons));
            }
            return text.ToString();
        }

        static Page Leaf(Page page)
        {
            switch (page)
            {
                case NavigationPage navigation when navigation.CurrentPage != null:
                    return Leaf(navigation.CurrentPage);
                case FlyoutPage flyout when flyout.Detail != null:
                    return Leaf(flyout.IsPresented ? flyout.Flyout : flyout.Detail);
                case TabbedPage tabs when tabs.CurrentPage != null:
                    return Leaf(tabs.CurrentPage);
                default:
                    return page;
            }
        }

        static string Name(Page page) => string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.GetType().Name + ": " + page.Title;

        void Add(string content, Item item = null)
        {
            FlushLine();
            if (item != null)
            {
                items.Add(item);
                content = "[" + items.Count + "] " + content;
            }
            text.Append(indent).Append(content).Append('\n');
        }

        // Inside a list item or a tappable container, plain texts join the line of that item.
        void AddText(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }
            if (line != null)
            {
                line.Add(content.Replace('\n', ' '));
            }
            else
            {
                Add(content);
            }
        }

        void FlushLine()
        {
            if (line != null && line.Count > 0)
            {
                text.Length--;
                text.Append(": ").Append(string.Join(" | ", line)).Append('\n');
                line.Clear();
            }
        }

        // A numbered line whose content's texts join it, one indent deeper.
        void Group(string content, Item item, Action walkContent)
        {
            Add(content, item);
            var (oldLine, oldIndent) = (line, indent);
            line = new List<string>();
            indent += "  ";
            walkContent();
            FlushLine();
            (line, indent) = (oldLine, oldIndent);
        }

        void Walk(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            var view = element as View;
            var taps = view?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps != null && taps.Count > 0 && !view.InputTransparent && !(view is Button) && !(view is ImageButton))
            {
                // Every TapGestureRecognizer on the view fires at once through SendTapped,
                // whatever its NumberOfTapsRequired. On Android, the platform fires a recognizer
                // only when the count of taps matches.
                Group("tap", new Item { Tap = () => Use(view.IsEnabled, () => taps.ForEach(t => t.SendTapped(view))) }, () => Draw(element));
                return;
            }
            Draw(element);
        }

        void Draw(Element element)
        {
            switch (element)
            {
                case Label label:
                    AddText(label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text);
                    return;
                case Entry entry:
                    Add("entry \"" + entry.Placeholder + "\": " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + Disabled(entry.IsEnabled), Input(entry));
                    return;
                case Editor editor:
                    Add("editor \"" + editor.Placeholder + "\": " + editor.Text + Disabled(editor.IsEnabled), Input(editor));
                    return;
                case SearchBar search:
                    Add("search \"" + search.Placeholder + "\": " + search.Text + Disabled(search.IsEnabled), Input(search));
                    return;
                case Button button:
                    Add("button: " + (string.IsNullOrEmpty(button.Text) ? Source(button.ImageSource) : button.Text) + Disabled(button.IsEnabled),
                        new Item { Tap = () => Use(button.IsEnabled, button.SendClicked) });
                    return;
                case ImageButton imageButton:
                    if (imageButton.InputTransparent)
                    {
                        AddText("image: " + Source(imageButton.Source));
                        return;
                    }
                    Add("button: " + Source(imageButton.Source) + Disabled(imageButton.IsEnabled),
                        new Item { Tap = () => Use(imageButton.IsEnabled, imageButton.SendClicked) });
                    return;
                case Switch toggle:
                    var flip = new Item { Toggle = () => Use(toggle.IsEnabled, () => toggle.IsToggled = !toggle.IsToggled) };
                    flip.Tap = flip.Toggle;
                    Add("switch: " + (toggle.IsToggled ? "on" : "off") + Disabled(toggle.IsEnabled), flip);
                    return;
                case CheckBox check:
                    var tick = new Item { Toggle = () => Use(check.IsEnabled, () => check.IsChecked = !check.IsChecked) };
                    tick.Tap = tick.Toggle;
                    Add("check: " + (check.IsChecked ? "on" : "off") + Disabled(check.IsEnabled), tick);
                    return;
                case DatePicker picker:
                    Add("date: " + picker.Date.ToString("yyyy-MM-dd") + Disabled(picker.IsEnabled), new Item
                    {
                        Date = date => Use(picker.IsEnabled, () => Focused(picker, () => picker.Date = date))
                    });
                    return;
                case Image image:
                    AddText("image: " + Source(image.Source));
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                    {
                        AddText("(busy)");
                    }
                    return;
                case ListView list:
                    DrawList(list);
                    return;
                case ItemsView itemsView:
                    DrawItems(itemsView);
                    return;
                case CarouselViewControl carousel:
                    DrawCarousel(carousel);
                    return;
                case Calendar calendar:
                    DrawCalendar(calendar);
                    return;
                case VideoView video:
                    AddText("video: " + video.Source);
                    return;
                case MediaElement media:
                    AddText("video: " + media.Source);
                    return;
                // A registered renderer is built once per view and its native view is never laid
                // out or added to a window. It is only searched for Android buttons, and its
                // ToString is shown as text.
                case View view when Registrar.Registered.GetHandlerTypeForObject(view) != null:
                    var renderer = Renderer(view);
                    AddText(renderer.ToString());
                    DrawNative(renderer.View);
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(child);
            }
        }

        // The buttons of a renderer's native view, e.g. a camera's shutter.
        void DrawNative(global::Android.Views.View native)
        {
            switch (native)
            {
                case global::Android.Widget.Button button:
                    Add("button: " + button.Text, new Item { Tap = () => Use(true, () => button.PerformClick()) });
                    break;
                case global::Android.Views.ViewGroup group:
                    for (var i = 0; i < group.ChildCount; i++)
                    {
                        DrawNative(group.GetChildAt(i));
                    }
                    break;
            }
        }

        IVisualElementRenderer Renderer(View view)
        {
            if (!renderers.TryGetValue(view, out var renderer))
            {
                var type = Registrar.Registered.GetHandlerTypeForObject(view);
                // The renderer type is built with the Context constructor when it has one, and
                // otherwise with the parameterless one.
                renderer = (IVisualElementRenderer)(type.GetConstructor(new[] { typeof(Context) }) != null
                    ? Activator.CreateInstance(type, Context) : Activator.CreateInstance(type));
                renderer.SetElement(view);
                renderers.Add(view, renderer);
            }
            return renderer;
        }

        void DrawList(ListView list)
        {
            if (list.Header is View header)
            {
                Walk(header);
            }
            ITemplatedItemsList<Cell> cells = list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (var g = 0; g < cells.Count; g++)
                {
                    var group = cells.GetGroup(g);
                    if (group.HeaderContent != null)
                    {
                        Group("group", null, () => DrawCell(group.HeaderContent));
                    }
                    for (var i = 0; i < group.Count; i++)
                    {
                        var (groupIndex, index, cell) = (g, i, group[i]);
                        Group("item", new Item { Tap = () => Use(list.IsEnabled, () => list.NotifyRowTapped(groupIndex, index, cell)) }, () => DrawCell(cell));
                    }
                }
            }
            else
            {
                for (var i = 0; i < cells.Count; i++)
                {
                    var (index, cell) = (i, cells[i]);
                    Group("item", new Item { Tap = () => Use(list.IsEnabled, () => list.NotifyRowTapped(index, cell)) }, () => DrawCell(cell));
                }
            }
            if (list.Footer is View footer)
            {
                Walk(footer);
            }
        }

        void DrawCell(Cell cell)
        {
            switch (cell)
            {
                case ViewCell viewCell when viewCell.View != null:
                    Walk(viewCell.View);
                    break;
                case TextCell textCell:
                    AddText(textCell.Text);
                    AddText(textCell.Detail);
                    break;
            }
        }

        void DrawItems(ItemsView itemsView)
        {
            var source = itemsView.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (source.Count == 0 && itemsView.EmptyView is string empty)
            {
                AddText(empty);
            }
            var selectable = itemsView as SelectableItemsView;
            foreach (var entry in source)
            {
                var item = entry;
                var tap = selectable == null || selectable.SelectionMode == SelectionMode.None ? null : new Item
                {
                    Tap = () => Use(selectable.IsEnabled, () =>
                    {
                        if (selectable.SelectionMode == SelectionMode.Single)
                        {
                            selectable.SelectedItem = item;
                        }
                        else if (!selectable.SelectedItems.Remove(item))
                        {
                            selectable.SelectedItems.Add(item);
                        }
                    })
                };
                Group("item", tap, () => Walk(ItemView(itemsView, item, itemsView.ItemTemplate)));
            }
        }

        void DrawCarousel(CarouselViewControl carousel)
        {
            var source = carousel.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            for (var i = 0; i < source.Count; i++)
            {
                var position = i;
                Group("item " + (i + 1) + "/" + source.Count + (i == carousel.Position ? " (shown)" : ""),
                    new Item { Tap = () => Use(true, () => carousel.Position = position) },
                    () => Walk(ItemView(carousel, source[position], carousel.ItemTemplate)));
            }
        }

        void DrawCalendar(Calendar calendar)
        {
            var month = calendar.MonthYear;
            var days = (calendar.Events?.Keys ?? Enumerable.Empty<DateTime>()).Where(d => d.Year == month.Year && d.Month == month.Month).Select(d => d.Day).Distinct().OrderBy(d => d);
            Add("calendar: " + month.ToString("yyyy-MM") + ", selected " + calendar.SelectedDate?.ToString("yyyy-MM-dd") + ", days with events: " + string.Join(" ", days),
                new Item { Date = date => Use(calendar.IsEnabled, () => { calendar.MonthYear = date; calendar.SelectedDate = date; }) });
            if (calendar.Content != null)
            {
                Walk(calendar.Content);
            }
        }

        // One view per item and template, kept while the list lives (as a recycled cell keeps its state).
        View ItemView(Element owner, object item, DataTemplate template)
        {
            var views = itemViews.GetOrCreateValue(owner);
            if (!views.TryGetValue(item, out var view))
            {
                // Each item keeps its own view for as long as the owner lives, and that view is
                // never bound to another item. On Android, a CollectionView recycles views across
                // items as they scroll.
                var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, owner) : template;
                var content = chosen?.CreateContent();
                view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                view.Parent = owner;
                views[item] = view;
            }
            return view;
        }

        Item Input(InputView input) => new Item
        {
            Tap = () => Use(input.IsEnabled, () => Focused(input, () => { })),
            Type = typed => Use(input.IsEnabled && !input.IsReadOnly, () => Focused(input, () => input.Text = typed))
        };

        // Like a finger: the view gets focus, the change is made, and focus leaves.
        static void Focused(VisualElement element, Action change)
        {
            // Focus comes only from setting IsFocused through SetValueFromRenderer, so Focused and
            // Unfocused are raised around the change but no native view takes focus and no
            // keyboard opens.
            element.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            change();
            element.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        }

        static string Use(bool enabled, Action action)
        {
            if (!enabled)
            {
                return "(disabled)";
            }
            action();
            return null;
        }

        static string Disabled(bool enabled) => enabled ? "" : " (disabled)";

        static string Source(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                case null:
                    return "(none)";
                default:
                    return "(" + source.GetType().Name + ")";
            }
        }
    }
}
