// Stands in for the WPF host of GalveTra (App.xaml's StartupUri="MainWindow.xaml"): starts the renderer stand-in, creates GalveTra.MainWindow, prints each page shown and takes typed commands from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.WPF;

namespace FormsHost
{
    /// <summary>
    /// Commands, one a line, until input ends: tap NAME (the rest of the line), type NAME TEXT, pick
    /// NAME N, back. NAME is a view's x:Name, else the text of a button or label, else an image's
    /// file name. After the start and after each command the host waits until the UI thread is quiet
    /// and prints the page shown if it changed. Then the window is closed (OnClosing, OnClosed).
    /// </summary>
    public static class Program
    {
        static FormsApplicationPage window;
        static string lastShown;

        public static int Main()
        {
            var reader = new Thread(ReadCommands) { IsBackground = true };
            MainThread.Run(() =>
            {
                window = new GalveTra.MainWindow();
                window.Closed += (s, e) => MainThread.Stop();
                reader.Start();
            });
            return 0;
        }

        static void ReadCommands()
        {
            try
            {
                while (true)
                {
                    Settle();
                    string line = Console.In.ReadLine();
                    if (line == null) break;
                    if (line.Trim().Length == 0) continue;
                    Console.WriteLine("> " + line);
                    MainThread.Invoke(() =>
                    {
                        try { Run(line.Trim()); }
                        catch (Exception ex) { Console.WriteLine("ERROR " + ex.GetType().Name + ": " + ex.Message); }
                    });
                }
                Settle();
                MainThread.Invoke(() => window.Close());
            }
            catch (InvalidOperationException) when (!MainThread.IsRunning)
            {
                // The window was closed by the program itself; the UI thread has stopped.
            }
        }

        static void Settle()
        {
            MainThread.WaitIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(30));
            MainThread.Invoke(() => { if (window.CurrentPage != null) Print(window.CurrentPage); });
        }

        static void Run(string line)
        {
            string command = line.Split(' ')[0].ToLowerInvariant();
            string[] parts = line.Split(new[] { ' ' }, command == "tap" ? 2 : 3);
            if (command == "back")
            {
                INavigation nav = window.Application.MainPage.Navigation;
                if (nav.ModalStack.Count > 0) nav.PopModalAsync();
                else nav.PopAsync();
                return;
            }
            if (parts.Length < 2) throw new ArgumentException("usage: tap NAME | type NAME TEXT | pick NAME N | back");
            Element element = Find(window.CurrentPage, parts[1]);
            if (element == null) throw new ArgumentException("no view named " + parts[1]);
            switch (command)
            {
                case "tap": Tap(element); break;
                case "type":
                    CheckUsable(element);
                    switch (element)
                    {
                        case Entry entry: entry.Text = parts.Length > 2 ? parts[2] : ""; break;
                        case Editor editor: editor.Text = parts.Length > 2 ? parts[2] : ""; break;
                        case SearchBar bar: bar.Text = parts.Length > 2 ? parts[2] : ""; break;
                        default: throw new ArgumentException(parts[1] + " takes no text");
                    }
                    break;
                case "pick":
                    CheckUsable(element);
                    int n = int.Parse(parts.Length > 2 ? parts[2] : "");
                    switch (element)
                    {
                        case Picker picker: picker.SelectedIndex = n; break;
                        case ListView list: list.NotifyRowTapped(n, null); break;
                        case CollectionView collection: collection.SelectedItem = collection.ItemsSource.Cast<object>().ElementAt(n); break;
                        default: throw new ArgumentException(parts[1] + " has nothing to pick");
                    }
                    break;
                default: throw new ArgumentException("unknown command " + command);
            }
        }

        static void CheckUsable(Element element)
        {
            for (Element e = element; e != null && !(e is Page); e = e.Parent)
                if (e is VisualElement v && (!v.IsVisible || !v.IsEnabled))
                    throw new InvalidOperationException("it is " + (!v.IsVisible ? "hidden" : "disabled"));
        }

        static void Tap(Element element)
        {
            if (element is TapGestureRecognizer recognizer)
            {
                CheckUsable(recognizer.Parent);
                recognizer.SendTapped((View)recognizer.Parent);
                return;
            }
            CheckUsable(element);
            switch (element)
            {
                case Button button: ((IButtonController)button).SendClicked(); return;
                case ImageButton imageButton: ((IButtonController)imageButton).SendClicked(); return;
                case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return;
                case CheckBox box: box.IsChecked = !box.IsChecked; return;
            }
            for (Element e = element; e != null && !(e is Page); e = e.Parent)
            {
                var tap = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null) { tap.SendTapped((View)e); return; }
            }
            throw new ArgumentException("nothing to tap there");
        }

        /// <summary>root and the elements under it, with gesture recognizers and a ListView's header and rows.</summary>
        static IEnumerable<Element> Tree(Element root)
        {
            yield return root;
            var children = ((IElementController)root).LogicalChildren.AsEnumerable();
            if (root is View view) children = children.Concat(view.GestureRecognizers.OfType<Element>());
            if (root is ListView list) children = children.Append(list.HeaderElement).Concat(list.TemplatedItems);
            foreach (Element child in children.Where(c => c != null))
                foreach (Element e in Tree(child)) yield return e;
        }

        /// <summary>The count of rows, then a line for each: the texts its template shows.</summary>
        static string Rows(IEnumerable<Element> rows)
        {
            var lines = (rows ?? Enumerable.Empty<Element>()).Select(r => Environment.NewLine + "    " + string.Join(" | ", Tree(r).Where(e => (e is Label || e is Button) && Shown(e)).Select(Text))).ToList();
            return lines.Count + " rows" + string.Concat(lines);
        }

        /// <summary>A CollectionView's row as its renderer makes it: the item's template, the item as BindingContext.</summary>
        static Element Row(CollectionView collection, object item)
        {
            var template = collection.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, collection) : collection.ItemTemplate;
            var view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            return view;
        }

        /// <summary>x:Name of each named element: the fields of the page and of its views' own classes.</summary>
        static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            Assembly forms = typeof(Element).Assembly;
            foreach (Element owner in Tree(page).ToList())
                for (Type t = owner.GetType(); t != null && t.Assembly != forms; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(owner) is Element e && !(e is Page) && !names.ContainsKey(e))
                            names[e] = f.Name;
            return names;
        }

        static string Text(Element e)
        {
            switch (e)
            {
                case Button b: return b.Text;
                case Label l: return l.Text ?? l.FormattedText?.ToString();
                case Image i: return (i.Source as FileImageSource)?.File;
                default: return null;
            }
        }

        static Element Find(Page page, string name)
        {
            var names = Names(page);
            var tree = Tree(page).ToList();
            return names.FirstOrDefault(p => p.Value == name).Key
                ?? tree.FirstOrDefault(e => (e is Button || e is Label) && string.Equals(Text(e)?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                ?? tree.FirstOrDefault(e => e is Image && Text(e) != null && string.Equals(System.IO.Path.GetFileNameWithoutExtension(Text(e)), name, StringComparison.OrdinalIgnoreCase));
        }

        static string Describe(Element e)
        {
            switch (e)
            {
                case Entry entry: return entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? new string('*', entry.Text.Length) : entry.Text;
                case Editor editor: return editor.Text;
                case SearchBar bar: return bar.Text;
                case Picker picker:
                    var items = picker.Items.ToList();
                    return (picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Count ? items[picker.SelectedIndex] : "(none)") + " of [" + string.Join(", ", items) + "]";
                case Switch toggle: return toggle.IsToggled ? "on" : "off";
                case CheckBox box: return box.IsChecked ? "checked" : "unchecked";
                case ProgressBar bar: return bar.Progress.ToString("P0");
                case ListView list: return Rows(list.TemplatedItems);
                case CollectionView collection: return Rows(collection.ItemsSource?.Cast<object>().Select(item => Row(collection, item)));
                case TapGestureRecognizer _: return "(tap)";
                default: return Text(e);
            }
        }

        static bool Shown(Element e)
        {
            for (; e != null && !(e is Page); e = e.Parent)
                if (e is VisualElement v && !v.IsVisible) return false;
            return true;
        }

        static void Print(Page page)
        {
            var names = Names(page);
            var text = new StringBuilder();
            text.AppendLine("PAGE " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\""));
            var inRows = new HashSet<Element>(Tree(page).OfType<Cell>().SelectMany(Tree));
            foreach (Element e in Tree(page))
            {
                if (inRows.Contains(e)) continue;
                bool named = names.TryGetValue(e, out string name);
                bool tappable = e is View view && !named && view.GestureRecognizers.Count > 0;
                if (!named && !tappable && !(e is Button)) continue;
                if (!Shown(e)) continue;
                string label = named ? name : (e is Image ? System.IO.Path.GetFileNameWithoutExtension(Text(e) ?? "") : Text(e));
                if (string.IsNullOrEmpty(label)) continue;
                string state = e is VisualElement v && !v.IsEnabled ? " (disabled)" : "";
                text.AppendLine("  " + label + " [" + e.GetType().Name + "]" + state + ": " + Describe(e));
            }
            string shown = text.ToString();
            if (shown == lastShown) return;
            lastShown = shown;
            Console.Write(shown);
        }
    }
}
