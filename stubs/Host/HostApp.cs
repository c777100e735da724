// The start: does what the Android head's MainActivity does (initialise Forms, create App, hand it
// a file it was opened with, start it) and stands in for the touches the platform passes on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Vapolia.WheelPickerForms;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PelveRa.Host
{
    /// <summary>
    /// The running app with its screen as text: <see cref="Run"/> takes one typed command, waits
    /// for the app's work and returns what the screen shows.
    /// </summary>
    public sealed class HostApp
    {
        /// <summary>A dialog the app waits on: an alert, action sheet, prompt or file picker.</summary>
        sealed class Dialog
        {
            public string Text;
            public Func<string, bool> Answer;
        }

        static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        static readonly BindablePropertyKey IsFocusedKey = (BindablePropertyKey)typeof(VisualElement).GetField("IsFocusedPropertyKey", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);

        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly StringBuilder messages = new StringBuilder();
        readonly List<Page> appeared = new List<Page>();
        bool asleep;

        public MainLoop Loop { get; } = new MainLoop();

        public App App { get; private set; }

        /// <summary>
        /// Starts the app as MainActivity does: Forms first, then App, then the file the app was
        /// opened with, then OnStart.
        /// </summary>
        public static HostApp Start(string incomingFile = null, TimeSpan? quiet = null)
        {
            var host = new HostApp();
            if (quiet != null)
                host.Loop.Quiet = quiet.Value;
            host.Boot(incomingFile);
            return host;
        }

        void Boot(string incomingFile)
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(Loop);
            Device.PlatformServices = new PlatformServices(Loop);
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IForceTheme, ForceTheme>();
            PlatformServices.Dark = Preferences.Get("ForceDark", false);

            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Ask(
                "Alert: " + args.Title + " -- " + args.Message + " [" + string.Join(" / ", new[] { args.Accept, args.Cancel }.Where(b => b != null)) + "]",
                answer =>
                {
                    if (args.Accept != null && Same(answer, args.Accept))
                        args.SetResult(true);
                    else if (Same(answer, args.Cancel))
                        args.SetResult(false);
                    else
                        return false;
                    return true;
                }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) =>
            {
                var choices = args.Buttons.Concat(new[] { args.Destruction, args.Cancel }).Where(b => b != null).ToList();
                Ask("Choose: " + args.Title + " [" + string.Join(" / ", choices) + "]", answer =>
                {
                    string choice = choices.FirstOrDefault(c => Same(c, answer));
                    if (choice == null)
                        return false;
                    args.SetResult(choice);
                    return true;
                });
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => Ask(
                "Prompt: " + args.Title + " -- " + args.Message + (args.InitialValue != null ? " (now: \"" + args.InitialValue + "\")" : "") + " [type the answer, or " + args.Cancel + "]",
                answer =>
                {
                    args.SetResult(Same(answer, args.Cancel) ? null : answer);
                    return true;
                }));
            FilePicker.Handler = options =>
            {
                var result = new TaskCompletionSource<FileResult>();
                Ask("File picker: " + options?.PickerTitle + " [type a path, or cancel]", answer =>
                {
                    result.SetResult(Same(answer, "cancel") ? null : new FileResult(Path.GetFullPath(answer)));
                    return true;
                });
                return result.Task;
            };

            Loop.AfterEach = SyncAppearing;
            App = new App();
            if (incomingFile != null)
                App.IncomingFile = File.OpenRead(incomingFile);
            App.SendStart();
            SyncAppearing();
            Loop.RunUntilIdle();
        }

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        void Ask(string text, Func<string, bool> answer) => dialogs.Add(new Dialog { Text = text, Answer = answer });

        /// <summary>The page shown: the flyout's detail, down its navigation stack and into a tabbed
        /// page's current tab.</summary>
        public Page CurrentPage => Chain().LastOrDefault();

        public TabbedPage Tabs => Chain().OfType<TabbedPage>().LastOrDefault();

        IEnumerable<Page> Chain()
        {
            Page page = Application.Current?.MainPage;
            while (page != null)
            {
                yield return page;
                page = page is FlyoutPage flyout ? flyout.Detail
                    : page is NavigationPage navigation ? navigation.CurrentPage
                    : page is TabbedPage tabs ? tabs.CurrentPage
                    : null;
            }
        }

        /// <summary>Raises Disappearing and Appearing as pages leave and reach the screen, and
        /// enables them, as the platform's renderers do.</summary>
        void SyncAppearing()
        {
            if (asleep)
                return;
            var chain = Chain().ToList();
            foreach (var page in appeared.Where(p => !chain.Contains(p)).Reverse().ToList())
            {
                appeared.Remove(page);
                page.SendDisappearing();
            }
            foreach (var page in chain.Where(p => !appeared.Contains(p)))
            {
                appeared.Add(page);
                // A page on screen has its renderer: alerts and sheets it held back are shown.
                IsPlatformEnabled.SetValue(page, true);
                page.SendAppearing();
            }
        }

        Popup TopPopup => NavigationExtensions.OpenPopups.LastOrDefault();

        /// <summary>What the screen shows now.</summary>
        public string Show()
        {
            var output = new StringBuilder();
            var screen = new Screen();
            var page = CurrentPage;
            var tabs = Tabs;
            var titled = (Page)tabs ?? page;
            output.AppendLine("== " + titled?.Title + " ==");
            if (tabs != null)
                output.AppendLine("Tabs: " + string.Join(" ", tabs.Children.Select(t => t == tabs.CurrentPage ? "[" + t.Title + "]" : t.Title)));
            var toolbar = Toolbar().Select(t => t.Text + (t.IsEnabled ? "" : " (disabled)")).ToList();
            if (toolbar.Count > 0)
                output.AppendLine("Toolbar: " + string.Join(" | ", toolbar));
            screen.Print(output, page, 0);
            // The menu's views are numbered after the page's, and a popup's on their own, as
            // commands look for them.
            if (Application.Current?.MainPage is FlyoutPage flyout && flyout.IsPresented)
            {
                output.AppendLine("== Menu ==");
                screen.Print(output, flyout.Flyout, 2);
            }
            foreach (var popup in NavigationExtensions.OpenPopups)
            {
                output.AppendLine("-- Popup " + popup.GetType().Name + " --");
                new Screen().Print(output, popup, 2);
            }
            foreach (var dialog in dialogs)
                output.AppendLine("-- " + dialog.Text);
            return output.ToString();
        }

        IEnumerable<ToolbarItem> Toolbar() => Chain().SelectMany(p => p.ToolbarItems);

        /// <summary>Runs one typed command, waits for the app's work to finish and returns the
        /// messages of the command and the screen.</summary>
        public string Run(string command)
        {
            messages.Clear();
            try
            {
                Loop.Post(() => Execute(command.Trim()));
                Loop.RunUntilIdle();
                if (RowsAppear())
                    Loop.RunUntilIdle();
            }
            catch (Exception ex)
            {
                messages.AppendLine("Error: " + ex.Message);
            }
            return messages + Show();
        }

        readonly HashSet<Cell> shownRows = new HashSet<Cell>();

        /// <summary>Raises ItemAppearing for list rows that reach the screen, as the platform's
        /// list does; true if any did.</summary>
        bool RowsAppear()
        {
            var screen = new Screen();
            bool any = false;
            foreach (var list in screen.Walk(TopPopup ?? (Element)CurrentPage).Select(e => e.Element).OfType<ListView>().ToList())
                foreach (var row in Screen.Rows(list, screen).Where(r => r.Index >= 0 && shownRows.Add(r.Cell)).ToList())
                {
                    list.SendCellAppearing(row.Cell);
                    any = true;
                }
            return any;
        }

        void Say(string text) => messages.AppendLine(text);

        void Execute(string command)
        {
            string[] words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "";
            string rest = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                Execute(verb, rest, null);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
            {
                Say("Error: " + ex.Message);
            }
        }

        /// <summary>Runs a command on the screen, or only inside one list row when scope is set.</summary>
        void Execute(string verb, string rest, View scope)
        {
            switch (verb)
            {
                case "":
                case "show":
                    return;
                case "menu":
                    var flyout = (FlyoutPage)Application.Current.MainPage;
                    if (rest == "")
                    {
                        flyout.IsPresented = true;
                        return;
                    }
                    var menu = (ListView)App.MenuPage.FindByName("ListViewMenu");
                    var rows = Screen.Rows(menu, new Screen());
                    int index = rows.FindIndex(r => Same(r.Text, rest));
                    if (index < 0)
                        throw new ArgumentException("No menu item \"" + rest + "\". Items: " + string.Join(", ", rows.Select(r => r.Text)));
                    menu.NotifyRowTapped(index, rows[index].Cell);
                    return;
                case "tab":
                    var tabs = Tabs ?? throw new InvalidOperationException("This page has no tabs.");
                    tabs.CurrentPage = tabs.Children.FirstOrDefault(t => Same(t.Title, rest)) ?? throw new ArgumentException("No tab \"" + rest + "\".");
                    return;
                case "tap":
                    Tap(rest, scope);
                    return;
                case "type":
                    Type(rest, scope);
                    return;
                case "toggle":
                    var toggled = Find(rest, scope, e => e is Switch || e is CheckBox || e is RadioButton);
                    if (toggled is Switch toggle)
                        toggle.IsToggled = !toggle.IsToggled;
                    else if (toggled is CheckBox check)
                        check.IsChecked = !check.IsChecked;
                    else
                        ((RadioButton)toggled).IsChecked = true;
                    return;
                case "pick":
                    Pick(rest, scope);
                    return;
                case "row":
                case "action":
                    Row(verb, rest);
                    return;
                case "answer":
                    var dialog = dialogs.FirstOrDefault() ?? throw new InvalidOperationException("Nothing is asking.");
                    if (!dialog.Answer(rest))
                        throw new ArgumentException("Not one of the choices: " + dialog.Text);
                    dialogs.Remove(dialog);
                    return;
                case "back":
                    if (TopPopup is Popup popup)
                        popup.LightDismiss();
                    else
                        Application.Current.MainPage.SendBackButtonPressed();
                    return;
                case "up":
                    // The navigation bar's back arrow pops the page without asking it, as Android's
                    // toolbar does; on the first page it opens the menu.
                    var stack = Chain().OfType<NavigationPage>().LastOrDefault();
                    if (stack != null && stack.StackDepth > 1)
                        stack.PopAsync(false);
                    else
                        ((FlyoutPage)Application.Current.MainPage).IsPresented = true;
                    return;
                case "refresh":
                    // Pulling a list down to refresh it.
                    var pulled = Find(rest, scope, e => (e is ListView l && l.IsPullToRefreshEnabled) || e is RefreshView);
                    if (pulled is ListView pulledList)
                    {
                        pulledList.IsRefreshing = true;
                        ((IListViewController)pulledList).SendRefreshing();
                    }
                    else
                        ((RefreshView)pulled).IsRefreshing = true;
                    return;
                case "sleep":
                    // Android pauses the shown pages first (they disappear), then the app sleeps;
                    // on resume they appear again after the app's OnResume.
                    asleep = true;
                    foreach (var page in Enumerable.Reverse(appeared).ToList())
                        page.SendDisappearing();
                    appeared.Clear();
                    Application.Current.SendSleep();
                    return;
                case "resume":
                    asleep = false;
                    Application.Current.SendResume();
                    return;
                default:
                    throw new ArgumentException("Unknown command \"" + verb + "\". Commands: show, menu, tab, tap, type, toggle, pick, row, action, answer, back, up, refresh, sleep, resume, quit.");
            }
        }

        /// <summary>The first element of the kind wanted whose name, or else whose text, is key:
        /// inside a list row, else in the topmost popup, else on the page (with its list headers)
        /// and then in the menu.</summary>
        Element Find(string key, View row, Func<Element, bool> kind)
        {
            key = key.Trim('"');
            var screen = new Screen();
            var all = (row != null ? screen.Walk(row)
                : TopPopup != null ? screen.Walk(TopPopup)
                : screen.Walk(CurrentPage).Concat(Application.Current.MainPage is FlyoutPage f ? screen.Walk(f.Flyout) : Enumerable.Empty<(Element Element, int Depth)>()))
                .Select(e => e.Element).ToList();
            var candidates = all.Where(kind).ToList();
            var found = key.StartsWith("#") && int.TryParse(key.Substring(1), out int number)
                ? all.Where(e => Screen.IsInteractive(e) && screen.Describe(e) != null).ElementAtOrDefault(number - 1) is Element numbered && kind(numbered)
                    ? numbered : throw new ArgumentException("#" + number + " is not something to do that with.")
                : candidates.FirstOrDefault(e => Same(screen.NameOf(e), key))
                    ?? candidates.FirstOrDefault(e => Same(Screen.TextOf(e), key))
                    ?? candidates.FirstOrDefault(e => e is Entry entry && Same(entry.Placeholder, key))
                    ?? throw new ArgumentException("Nothing to do that with is named or reads \"" + key + "\".");
            return Screen.IsCovered(found) ? throw new InvalidOperationException("\"" + key + "\" is covered by a view drawn over it.") : found;
        }

        void Tap(string key, View row)
        {
            key = key.Trim('"');
            if (row == null && TopPopup == null && Toolbar().FirstOrDefault(t => Same(t.Text, key)) is ToolbarItem item)
            {
                if (!item.IsEnabled)
                    throw new InvalidOperationException("\"" + key + "\" is disabled.");
                ((IMenuItemController)item).Activate();
                return;
            }
            var screen = new Screen();
            Element target;
            try
            {
                target = Find(key, row, e => e is Button || e is ImageButton || e is CheckBox || e is RadioButton || Screen.IsTappable(e));
            }
            catch (ArgumentException)
            {
                // A text inside a tappable panel: the tap lands on the panel. A text that lets
                // touches through lands on what lies beneath it, the view drawn before it.
                var label = Find(key, row, e => e is Label);
                target = label;
                while (target != null && !Screen.IsTappable(target))
                    target = target.Parent;
                if (target == null && label is VisualElement { InputTransparent: true } && label.Parent is Layout<View> layout)
                    target = layout.Children.Take(layout.Children.IndexOf((View)label)).LastOrDefault(v => v.IsVisible && (v is Button || v is ImageButton || Screen.IsTappable(v)));
                if (target == null)
                    throw new ArgumentException("\"" + key + "\" cannot be tapped.");
            }
            if (target is VisualElement visual && !visual.IsEnabled)
                throw new InvalidOperationException("\"" + key + "\" is disabled.");
            switch (target)
            {
                case Button _:
                case ImageButton _:
                    ((IButtonController)target).SendClicked();
                    break;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    break;
                case RadioButton radio:
                    radio.IsChecked = true;
                    break;
                default:
                    foreach (var gesture in ((View)target).GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        gesture.SendTapped((View)target);
                    break;
            }
        }

        void Type(string rest, View row)
        {
            var (key, text) = Split(rest);
            var target = Find(key, row, e => e is Entry || e is Editor || e is SearchBar);
            target.SetValue(IsFocusedKey, true);
            switch (target)
            {
                case Entry entry:
                    entry.Text = text;
                    ((IEntryController)entry).SendCompleted();
                    break;
                case Editor editor:
                    editor.Text = text;
                    ((IEditorController)editor).SendCompleted();
                    break;
                case SearchBar search:
                    search.Text = text;
                    ((ISearchBarController)search).OnSearchButtonPressed();
                    break;
            }
            target.SetValue(IsFocusedKey, false);
        }

        void Pick(string rest, View row)
        {
            var (key, value) = Split(rest);
            var target = Find(key, row, e => e is Picker || e is Stepper || e is Slider || e is DatePicker || e is TimePicker || e is WheelPicker);
            switch (target)
            {
                case Picker picker:
                    picker.SelectedIndex = IndexOf(Screen.PickerItems(picker), value);
                    break;
                case Stepper stepper:
                    stepper.Value = double.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case Slider slider:
                    slider.Value = double.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case DatePicker date:
                    date.Date = DateTime.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case TimePicker time:
                    time.Time = TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case WheelPicker wheel:
                    wheel.Select(0, IndexOf(Screen.WheelItems(wheel), value));
                    break;
            }
        }

        static int IndexOf(List<string> items, string value)
        {
            int index = items.FindIndex(i => Same(i, value));
            return index >= 0 ? index : throw new ArgumentException("No item \"" + value + "\". Items: " + string.Join(" | ", items));
        }

        /// <summary>row &lt;list&gt; &lt;n&gt; taps row n; row &lt;list&gt; &lt;n&gt; &lt;command&gt; runs the command inside
        /// that row; action &lt;list&gt; &lt;n&gt; &lt;action&gt; runs one of the row's context actions.</summary>
        void Row(string verb, string rest)
        {
            string[] words = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || !int.TryParse(words[1], out int number))
                throw new ArgumentException(verb + " <list> <row number>" + (verb == "action" ? " <action>" : " [<command>]"));
            var screen = new Screen();
            var list = Find(words[0], null, e => e is ListView || e is ItemsView);
            var rows = Screen.Rows(list, screen).Where(r => r.Index >= 0).ToList();
            if (number < 1 || number > rows.Count)
                throw new ArgumentException("The list has " + rows.Count + " rows.");
            var row = rows[number - 1];
            if (verb == "action")
            {
                string name = words.Length > 2 ? words[2] : "";
                var action = row.Cell?.ContextActions.FirstOrDefault(a => Same(a.Text, name))
                    ?? throw new ArgumentException("Row " + number + " has no action \"" + name + "\".");
                ((IMenuItemController)action).Activate();
            }
            else if (words.Length > 2)
            {
                string[] inner = words[2].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                Execute(inner[0].ToLowerInvariant(), inner.Length > 1 ? inner[1] : "", row.View ?? throw new InvalidOperationException("The row has no views."));
            }
            else if (list is ListView listView)
            {
                if (listView.IsGroupingEnabled)
                    listView.NotifyRowTapped(row.Group, row.Index, row.Cell);
                else
                    listView.NotifyRowTapped(row.Index, row.Cell);
            }
            else
                ((SelectableItemsView)list).SelectedItem = row.View?.BindingContext;
        }

        /// <summary>Splits "name value" where the name is one word or a quoted phrase.</summary>
        static (string, string) Split(string rest)
        {
            if (rest.StartsWith("\""))
            {
                int end = rest.IndexOf('"', 1);
                if (end > 0)
                    return (rest.Substring(1, end - 1), rest.Substring(end + 1).Trim());
            }
            string[] words = rest.Split(' ', 2);
            return (words[0], words.Length > 1 ? words[1] : "");
        }

        /// <summary>Closing the app: Android pauses it first, as <c>sleep</c> does, unless it
        /// already sleeps.</summary>
        public void Stop()
        {
            if (!asleep)
                Loop.Post(() => Execute("sleep", "", null));
            Loop.RunUntilIdle();
        }
    }
}
