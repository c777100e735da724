// The start's stand-in for the phone's screen: the visible views of the current page, printed as
// text, and found again by name or text for the typed commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Vapolia.WheelPickerForms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Element = Xamarin.Forms.Element;
using PlotView = OxyPlot.Xamarin.Forms.PlotView;

namespace PelveRa.Host
{
    /// <summary>
    /// One look at the screen: the elements shown, the names the code knows them by, and the
    /// rows of each list.
    /// </summary>
    sealed class Screen
    {
        const int MaxRows = 60;
        static readonly FieldInfo NameScopeNames = typeof(NameScope).GetField("_names", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Assembly AppAssembly = typeof(App).Assembly;

        readonly Dictionary<object, string> names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        readonly HashSet<object> named = new HashSet<object>(ReferenceEqualityComparer.Instance);

        /// <summary>Learns the names of an element's x:Name scope and, for the app's own classes,
        /// of the fields that hold views.</summary>
        void Learn(Element element)
        {
            if (!named.Add(element))
                return;
            if (NameScope.GetNameScope(element) is NameScope scope && NameScopeNames.GetValue(scope) is Dictionary<string, object> scoped)
                foreach (var pair in scoped)
                    names.TryAdd(pair.Value, pair.Key);
            for (Type type = element.GetType(); type != null && type.Assembly == AppAssembly; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(element) is Element value && !field.Name.Contains('<'))
                        names.TryAdd(value, field.Name);
        }

        public string NameOf(object element) => element != null && names.TryGetValue(element, out string name) ? name : null;

        /// <summary>The visible elements under root, parents first, with their depth; list rows are
        /// left out (see <see cref="Rows"/>), list headers and footers are in.</summary>
        public IEnumerable<(Element Element, int Depth)> Walk(Element root, int depth = 0)
        {
            // Only IsVisible hides a view here, so a view scrolled out of sight, clipped or sized
            // to zero is still listed, unlike a phone screen, which shows only what lies within
            // view.
            if (root == null || (root is VisualElement visual && !visual.IsVisible))
                yield break;
            // A tab's views are named in the tabbed page that holds it.
            for (var parent = depth == 0 ? root.Parent : null; parent != null; parent = parent.Parent)
                Learn(parent);
            Learn(root);
            yield return (root, depth);
            foreach (var child in Children(root))
                foreach (var item in Walk(child, depth + 1))
                    yield return item;
        }

        static IEnumerable<Element> Children(Element element)
        {
            switch (element)
            {
                case Xamarin.CommunityToolkit.UI.Views.Popup popup:
                    return new[] { popup.Content };
                case ListView list:
                    return new[] { list.Header as Element, list.Footer as Element }.Where(e => e != null);
                case ItemsView items:
                    return new[] { items.EmptyView as Element }.Where(e => e != null && !((IEnumerable)items.ItemsSource ?? new object[0]).Cast<object>().Any());
                case TabbedPage _:
                case NavigationPage _:
                case FlyoutPage _:
                    return Enumerable.Empty<Element>();
                default:
                    return ((IElementController)element).LogicalChildren;
            }
        }

        /// <summary>Views a command can act on; they are numbered on the screen (#n) so that
        /// views with no name or text of their own can be reached.</summary>
        public static bool IsInteractive(Element element) =>
            element is Button || element is ImageButton || element is InputView || element is SearchBar || element is Switch
            || element is CheckBox || element is RadioButton || element is Picker || element is Stepper || element is Slider
            || element is DatePicker || element is TimePicker || element is WheelPicker || element is ListView || element is ItemsView
            || IsTappable(element);

        public static bool IsTappable(Element element) =>
            element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        /// <summary>Whether a view lies under a visible frame drawn after it in the same grid cell,
        /// or under a view drawn after it over the whole of an absolute layout (as the premium
        /// overlays are): that view takes its touches.</summary>
        public static bool IsCovered(Element element)
        {
            for (; element?.Parent is Element parent; element = parent)
                if (parent is Grid grid && element is View view)
                {
                    foreach (var above in grid.Children.Skip(grid.Children.IndexOf(view) + 1))
                        if (above is Frame && above.IsVisible && !above.InputTransparent && Grid.GetRow(above) == Grid.GetRow(view) && Grid.GetColumn(above) == Grid.GetColumn(view))
                            return true;
                }
                else if (parent is AbsoluteLayout absolute && element is View covered)
                    foreach (var above in absolute.Children.Skip(absolute.Children.IndexOf(covered) + 1))
                        if (above.IsVisible && !above.InputTransparent && AbsoluteLayout.GetLayoutFlags(above) == AbsoluteLayoutFlags.All && AbsoluteLayout.GetLayoutBounds(above) == new Rectangle(0, 0, 1, 1))
                            return true;
            return false;
        }

        public static string TextOf(Element element)
        {
            switch (element)
            {
                case Label label:
                    return label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                case Button button:
                    return button.Text;
                case Entry entry:
                    return entry.Text;
                case Editor editor:
                    return editor.Text;
                case SearchBar search:
                    return search.Text;
                case RadioButton radio:
                    return radio.Content?.ToString();
                case ImageButton imageButton:
                    return SourceOf(imageButton.Source);
                default:
                    return null;
            }
        }

        static string SourceOf(ImageSource source) => source is FileImageSource file ? file.File : source is UriImageSource uri ? uri.Uri?.ToString() : source?.GetType().Name;

        static string Quote(string text) => "\"" + (text ?? "").Replace("\n", "\\n") + "\"";

        /// <summary>What one element shows, in a line, or null when it shows nothing of its own.</summary>
        public string Describe(Element element)
        {
            string name = NameOf(element);
            string Line(string kind, string value) => kind + (name != null ? " " + name : "") + (value != null ? ": " + value : "");
            string Disabled(VisualElement v) => (v.IsEnabled ? "" : " (disabled)") + (IsCovered(v) ? " (covered)" : "");
            switch (element)
            {
                case Label label:
                    string text = TextOf(label);
                    if (string.IsNullOrEmpty(text) && name == null)
                        return null;
                    return Line(IsTappable(label) ? "Label (tap)" : "Label", Quote(text));
                case Button button:
                    return Line("Button", Quote(button.Text)) + Disabled(button);
                case ImageButton imageButton:
                    return Line("ImageButton", SourceOf(imageButton.Source)) + Disabled(imageButton);
                case Image image:
                    return IsTappable(image) ? Line("Image (tap)", SourceOf(image.Source)) : null;
                case SearchBar search:
                    return Line("SearchBar", string.IsNullOrEmpty(search.Text) ? "(" + search.Placeholder + ")" : Quote(search.Text));
                case Entry entry:
                    return Line("Entry", string.IsNullOrEmpty(entry.Text) ? "(" + entry.Placeholder + ")" : Quote(entry.Text)) + Disabled(entry);
                case Editor editor:
                    return Line("Editor", string.IsNullOrEmpty(editor.Text) ? "(" + editor.Placeholder + ")" : Quote(editor.Text));
                case Switch toggle:
                    return Line("Switch", toggle.IsToggled ? "on" : "off") + Disabled(toggle);
                case CheckBox check:
                    return Line("CheckBox", check.IsChecked ? "[x]" : "[ ]") + Disabled(check);
                case RadioButton radio:
                    return Line("RadioButton", (radio.IsChecked ? "(o) " : "( ) ") + radio.Content);
                case Picker picker:
                    var items = PickerItems(picker);
                    string selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Count ? Quote(items[picker.SelectedIndex]) : "(" + picker.Title + ")";
                    return Line("Picker", selected + " [" + string.Join(" | ", items) + "]") + Disabled(picker);
                case Stepper stepper:
                    return Line("Stepper", stepper.Value.ToString());
                case Slider slider:
                    return Line("Slider", slider.Value.ToString());
                case DatePicker date:
                    // The date always prints as year-month-day, whatever the picker's Format says;
                    // a DatePicker on a phone shows its date in that Format, which by default is
                    // the short date pattern of the current culture.
                    return Line("DatePicker", date.Date.ToString("yyyy-MM-dd"));
                case TimePicker time:
                    // The time prints as a TimeSpan with hours, minutes and seconds (for example
                    // 07:30:00), whatever the picker's Format says; on a phone it shows in that
                    // Format, short time by default.
                    return Line("TimePicker", time.Time.ToString());
                case ActivityIndicator busy:
                    return busy.IsRunning ? Line("Busy", null) : null;
                case WheelPicker wheel:
                    var wheelItems = WheelItems(wheel);
                    int index = wheel.SelectedItemsIndex?.FirstOrDefault() ?? -1;
                    return Line("Wheel", (index >= 0 && index < wheelItems.Count ? Quote(wheelItems[index]) : "(none)") + " [" + string.Join(" | ", wheelItems) + "]");
                case PlotView plot:
                    return Line("Chart", Chart(plot.Model));
                case ListView _:
                case ItemsView _:
                    return Line("List", null);
                case View view when IsTappable(view):
                    return Line("Tappable", null);
                default:
                    return null;
            }
        }

        public static List<string> PickerItems(Picker picker)
        {
            if (picker.ItemsSource == null)
                return picker.Items.ToList();
            var display = picker.ItemDisplayBinding as Binding;
            return picker.ItemsSource.Cast<object>().Select(item =>
            {
                if (display != null && item != null)
                {
                    var property = item.GetType().GetProperty(display.Path);
                    if (property != null)
                        return property.GetValue(item)?.ToString();
                }
                return item?.ToString();
            }).ToList();
        }

        public static List<string> WheelItems(WheelPicker wheel) => (wheel.ItemsSourceSimple ?? new object[0]).Cast<object>().Select(i => i?.ToString()).ToList();

        /// <summary>A chart as text: its title, each category axis' labels and each series' values.</summary>
        static string Chart(PlotModel model)
        {
            if (model == null)
                return "(empty)";
            var text = new StringBuilder(Quote(model.Title));
            var categories = model.Axes.OfType<CategoryAxis>().FirstOrDefault();
            List<string> labels = categories == null ? new List<string>()
                : categories.ItemsSource != null ? categories.ItemsSource.Cast<object>().Select(o => o?.ToString()).ToList() : categories.Labels.ToList();
            foreach (var axis in model.Axes.Where(a => a.IsAxisVisible))
                text.Append(" | axis " + axis.Position + (axis is CategoryAxis ? ": " + string.Join(", ", labels) : axis.Title != null ? " " + Quote(axis.Title) : ""));
            foreach (var series in model.Series)
            {
                text.Append(" | " + (series.Title != null ? Quote(series.Title) + " " : "") + series.GetType().Name + ": ");
                switch (series)
                {
                    case PieSeries pie:
                        text.Append(string.Join(", ", pie.Slices.Select(s => s.Label + " " + s.Value)));
                        break;
                    case BarSeries bars:
                        text.Append(string.Join(", ", bars.Items.Select((item, i) =>
                        {
                            int category = item.CategoryIndex >= 0 ? item.CategoryIndex : i;
                            return (category < labels.Count ? labels[category] + " " : "") + item.Value;
                        })));
                        break;
                    case ScatterSeries scatter:
                        text.Append(string.Join(", ", (scatter.ItemsSource?.OfType<ScatterPoint>() ?? scatter.Points).Select(p => p.X + ":" + p.Y)));
                        break;
                    case DataPointSeries points:
                        bool dates = model.Axes.Any(a => a is DateTimeAxis && a.IsHorizontal());
                        text.Append(string.Join(", ", points.Points.Select(p => (dates ? DateTimeAxis.ToDateTime(p.X, TimeSpan.FromSeconds(1)).ToString("yyyy-MM-dd") : p.X.ToString()) + ":" + p.Y)));
                        break;
                }
            }
            return text.ToString();
        }

        /// <summary>The rows of a list, each with its cell's view (null for plain cells), its
        /// group and its index in the group; group headers have index -1.</summary>
        public static List<(string Text, Cell Cell, View View, int Group, int Index)> Rows(Element list, Screen screen)
        {
            var rows = new List<(string, Cell, View, int, int)>();
            if (list is ListView listView)
            {
                var items = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
                if (listView.IsGroupingEnabled)
                {
                    int groups = ((IList)items).Count;
                    for (int g = 0; g < groups; g++)
                    {
                        var group = items.GetGroup(g);
                        var header = group.HeaderContent;
                        rows.Add((CellText(header, screen), header, (header as ViewCell)?.View, g, -1));
                        for (int i = 0; i < ((IList)group).Count; i++)
                        {
                            var cell = ((IReadOnlyList<Cell>)group)[i];
                            rows.Add((CellText(cell, screen), cell, (cell as ViewCell)?.View, g, i));
                        }
                    }
                }
                else
                    for (int i = 0; i < ((IList)items).Count; i++)
                    {
                        var cell = ((IReadOnlyList<Cell>)items)[i];
                        rows.Add((CellText(cell, screen), cell, (cell as ViewCell)?.View, 0, i));
                    }
            }
            else if (list is ItemsView itemsView && itemsView.ItemsSource != null)
            {
                int i = 0;
                foreach (object item in itemsView.ItemsSource)
                {
                    var view = ItemView(itemsView, item);
                    rows.Add((ViewText(view, screen), null, view, 0, i++));
                }
            }
            return rows;
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, View> itemViews = new System.Runtime.CompilerServices.ConditionalWeakTable<object, View>();

        /// <summary>A collection view's row, made from its template once per item.</summary>
        static View ItemView(ItemsView itemsView, object item)
        {
            if (item == null)
                return null;
            if (itemsView.ItemTemplate == null)
                return new Label { Text = item.ToString() };
            // Each item's row view is built once from the template and kept in a weak table keyed
            // by the item for as long as the item lives, unlike a phone's collection view, which
            // makes rows only for the items in sight and reuses them while scrolling.
            return itemViews.GetValue(item, _ =>
            {
                var template = itemsView.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, itemsView) : itemsView.ItemTemplate;
                var view = (View)template.CreateContent();
                view.BindingContext = item;
                view.Parent = itemsView;
                return view;
            });
        }

        static string CellText(Cell cell, Screen screen)
        {
            switch (cell)
            {
                case ViewCell viewCell:
                    return ViewText(viewCell.View, screen);
                case TextCell textCell:
                    return string.Join(" | ", new[] { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrEmpty(t)));
                case SwitchCell switchCell:
                    return switchCell.Text + ": " + (switchCell.On ? "on" : "off");
                case EntryCell entryCell:
                    return entryCell.Label + ": " + Quote(entryCell.Text);
                default:
                    return cell?.BindingContext?.ToString();
            }
        }

        /// <summary>A row's views in a line: their texts and states, joined.</summary>
        static string ViewText(View view, Screen screen)
        {
            var parts = new List<string>();
            foreach (var (element, _) in screen.Walk(view))
            {
                if (element is Label label)
                {
                    string text = TextOf(label);
                    if (!string.IsNullOrEmpty(text))
                        parts.Add(text.Replace("\n", " "));
                }
                else if (!(element is Layout) && screen.Describe(element) is string line && !line.StartsWith("Tappable"))
                    parts.Add("[" + line + "]");
            }
            return string.Join(" | ", parts);
        }

        int number;

        /// <summary>Appends an element's visible tree, each list's header, rows and footer in order.</summary>
        public void Print(StringBuilder output, Element element, int indent = 0)
        {
            if (element == null || (element is VisualElement visual && !visual.IsVisible))
                return;
            for (var parent = element.Parent; parent != null && !named.Contains(parent); parent = parent.Parent)
                Learn(parent);
            Learn(element);
            string line = Describe(element);
            if (line != null && IsInteractive(element))
                line = "#" + ++number + " " + line;
            string pad = new string(' ', indent);
            if (line != null)
            {
                output.AppendLine(pad + line);
                indent += 2;
            }
            if (element is ListView listView)
                Print(output, listView.Header as Element, indent);
            if (element is ListView || element is ItemsView)
            {
                int rows = 0;
                // Every row of the list is built and counted here, whether or not it would be in
                // sight; the text caps printing at MaxRows and reports the rest as a count, where
                // a phone would show rows as the list is scrolled.
                foreach (var row in Rows(element, this))
                {
                    if (row.Index < 0)
                        output.AppendLine(pad + "  -- " + row.Text);
                    else if (++rows <= MaxRows)
                    {
                        var actions = row.Cell?.ContextActions.Select(a => a.Text).ToList();
                        output.AppendLine(pad + "  " + rows + ". " + row.Text + (actions?.Count > 0 ? "   {" + string.Join(", ", actions) + "}" : ""));
                    }
                }
                if (rows > MaxRows)
                    output.AppendLine(pad + "  ... " + (rows - MaxRows) + " more");
                if (rows == 0)
                    output.AppendLine(pad + "  (no rows)");
                if (element is ListView list)
                    Print(output, list.Footer as Element, indent);
                return;
            }
            foreach (var child in Children(element))
                Print(output, child, indent);
        }
    }
}
