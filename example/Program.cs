// The host: starts the app as the phone does, prints its screen as text after each command, and
// delivers the user's taps, keys and shakes. Commands come one a line from standard input (README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Devices.Sensors;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using My_MovieDB;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Every read or change of the app's pages and controls goes through this dispatcher's
        /// Invoke, so the host thread never touches them directly.
        /// </summary>
        static readonly System.Windows.Threading.Dispatcher UI = Deployment.Current.Dispatcher;
        static App app;
        /// <summary>
        /// The context menu that the last "hold" opened, or null. "back" and a tapped menu item
        /// clear it, and OnScreen counts a MenuItem as reachable only while it is in this menu.
        /// </summary>
        static ContextMenu openMenu;
        // What the last screen numbered, from 1: the text shown and what a tap reaches.
        static List<KeyValuePair<string, object>> numbered = new List<KeyValuePair<string, object>>();

        static PhoneApplicationPage Page
        {
            get { return app.RootFrame.Content; }
        }

        /// <summary>
        /// The exit code is 0 when the app closes or is deactivated, 1 when a "wait" times out, and
        /// 2 for an unknown command.
        /// </summary>
        static int Main()
        {
            string journal = Path.Combine(Store.Folder, "journal.txt");
            UI.Invoke(() => app = new App());
            PhoneApplicationService service = PhoneApplicationService.Current;
            // The journal exists only if the previous run ended with "deactivate". It is deleted
            // once read, so a later run starts fresh unless it is deactivated again.
            if (File.Exists(journal))
            {
                // The app was left: its state and pages come back as the phone kept them.
                foreach (KeyValuePair<string, object> pair in Store.Read(Path.Combine(Store.Folder, "state.xml")))
                    service.State.Add(pair.Key, pair.Value);
                string[] pages = File.ReadAllLines(journal);
                File.Delete(journal);
                UI.Invoke(() =>
                {
                    // Activated runs before Restore, so its handlers see the restored State before
                    // any page is built.
                    service.Activate();
                    app.RootFrame.Restore(pages);
                });
            }
            else
            {
                XElement manifest = XElement.Load(typeof(App).Assembly.GetManifestResourceStream("Properties/WMAppManifest.xml"));
                // The first page comes from the manifest's DefaultTask. A leading "/" is added to
                // make it a relative uri, as Navigate expects.
                string first = (string)manifest.Descendants("DefaultTask").Single().Attribute("NavigationPage");
                UI.Invoke(() =>
                {
                    service.Launch();
                    app.RootFrame.Navigate(new Uri("/" + first, UriKind.Relative));
                });
            }
            Console.Write(Screen());

            for (string line; (line = Console.ReadLine()) != null; )
            {
                Console.WriteLine("> " + line);
                string[] words = line.Split(' ');
                string rest = line.Substring(Math.Min(line.Length, words[0].Length + 1));
                switch (words[0])
                {
                    case "tap":
                        Tap(rest);
                        break;
                    case "type":
                        UI.Invoke(() =>
                        {
                            TextBox box = Page.FindName(words[1]) as TextBox;
                            if (Reaches("type", words[1], box))
                            {
                                // Focus comes first, so the LostFocus and GotFocus handlers run
                                // before the text changes.
                                box.Focus();
                                box.Text = rest.Substring(words[1].Length).TrimStart();
                            }
                        });
                        break;
                    case "enter":
                        UI.Invoke(() =>
                        {
                            TextBox box = Page.FindName(rest) as TextBox;
                            if (Reaches("enter", rest, box))
                                box.RaiseKeyDown(Key.Enter);
                        });
                        break;
                    case "hold":
                        UI.Invoke(() =>
                        {
                            FrameworkElement row = Item(rest);
                            // Takes the first element in the row's tree that carries a context
                            // menu.
                            ContextMenu menu = row == null ? null : row.Tree().Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null);
                            // The row is passed only when it has a menu, so holding a row without
                            // one prints "nothing to hold".
                            if (Reaches("hold", rest, menu == null ? null : row))
                            {
                                openMenu = menu;
                                openMenu.IsOpen = true;
                            }
                        });
                        break;
                    case "back":
                        UI.Invoke(() =>
                        {
                            // With a context menu open, back only closes the menu; the page's back
                            // key handling does not run.
                            if (openMenu != null)
                                openMenu.IsOpen = false;
                            else
                                app.RootFrame.BackKey();
                            openMenu = null;
                        });
                        break;
                    case "shake":
                        // Sharp swings along X, as a hand shakes the phone.
                        double[] swings = { 0, 2, -2, 2, 0 };
                        // Each reading is stamped 50 ms after the one before, from 0 to 200 ms.
                        // The readings are delivered on this thread, and WaitIdle follows before
                        // the screen is printed.
                        for (int i = 0; i < swings.Length; i++)
                            Accelerometer.Report(swings[i], 0, -1, DateTimeOffset.Now.AddMilliseconds(50 * i));
                        UI.WaitIdle();
                        break;
                    case "answer":
                        // Any answer other than "ok" counts as Cancel.
                        MessageBox.Answer(rest == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel);
                        UI.WaitIdle();
                        break;
                    case "wait":
                        // Polls the rendered screen every 100 ms for up to 30 seconds. On a
                        // time-out it prints the screen and exits with 1 without closing the app.
                        DateTime deadline = DateTime.Now.AddSeconds(30);
                        while (!Screen().Contains(rest))
                        {
                            if (DateTime.Now > deadline)
                            {
                                Console.Write(Screen());
                                Console.WriteLine("timed out waiting for: " + rest);
                                return 1;
                            }
                            Thread.Sleep(100);
                        }
                        break;
                    case "deactivate":
                        // Deactivated runs before State is written, so values its handlers store
                        // are saved. The method returns without Close, so the next run resumes
                        // from the journal.
                        service.Deactivate();
                        Store.Write(Path.Combine(Store.Folder, "state.xml"), service.State);
                        File.WriteAllLines(journal, app.RootFrame.Journal);
                        Console.WriteLine("app deactivated");
                        return 0;
                    default:
                        Console.WriteLine("unknown command: " + words[0]);
                        return 2;
                }

                // Closed is set once the app begins closing, for example after back on the first
                // page. Input stops being read then.
                if (service.Closed != null)
                    break;
                Console.Write(Screen());
            }

            // The end of input closes the app as the back key on the first page does.
            if (service.Closed == null)
                service.Close();
            // Waits until the Closing handlers and the settings save have finished.
            service.Closed.Wait();
            Console.WriteLine("app closed");
            return 0;
        }

        // "tap X N" is item N of list X; "tap X" an element's name, a shown text or its number. The
        // tap reaches only what is on the screen when it lands.
        static void Tap(string x)
        {
            UI.Invoke(() =>
            {
                // A list item is tried first, so "tap X N" with a numeric N picks an item before
                // the whole string is looked up by name or text.
                FrameworkElement item = Item(x);
                object target = item ?? Find(x);
                if (!Reaches("tap", x, target))
                    return;
                if (item != null)
                    TapItem(item);
                else if (target is ApplicationBarMenuItem)
                    ((ApplicationBarMenuItem)target).Tap();
                else
                    ((FrameworkElement)target).Tap();
                // A tapped MenuItem has already closed its menu, so openMenu is cleared to match.
                if (target is MenuItem)
                    openMenu = null;
            });
        }

        // Whether the target is on the screen; where it is not, the command has nothing to reach.
        static bool Reaches(string command, string x, object target)
        {
            if (target != null && OnScreen(target))
                return true;
            Console.WriteLine("nothing to " + command + ": " + x);
            return false;
        }

        /// <summary>
        /// App bar entries count only while the current page's bar is visible and holds them. Menu
        /// items count only while in openMenu. Any other element needs itself and every ancestor up
        /// to the root to be Shown.
        /// </summary>
        static bool OnScreen(object target)
        {
            if (target is ApplicationBarMenuItem)
                return Page.ApplicationBar.IsVisible && (Page.ApplicationBar.Buttons.Contains(target) || Page.ApplicationBar.MenuItems.Contains(target));
            if (target is MenuItem)
                return openMenu != null && openMenu.Items.Contains(target);
            for (FrameworkElement e = (FrameworkElement)target; e != null; e = e.Parent)
            {
                if (!Shown(e))
                    return false;
            }
            return true;
        }

        static object Find(string x)
        {
            int n;
            // A number from 1 to the count picks that entry of the last screen; "3" gives
            // numbered[2]. Anything else is tried as an element name, then as the first entry
            // whose shown text equals it.
            object target = int.TryParse(x, out n) && n >= 1 && n <= numbered.Count ? numbered[n - 1].Value : Page.FindName(x);
            return target ?? numbered.Where(e => e.Key == x).Select(e => e.Value).FirstOrDefault();
        }

        // Item N of list X, as "X N" names it: row N of a list box, or in another list image N,
        // counted across its rows; null where there is none.
        static FrameworkElement Item(string x)
        {
            string[] parts = x.Split(' ');
            int n = 0;
            // The list part goes through Find, so a list can be named by its screen number as well
            // as by its name.
            ItemsControl list = parts.Length == 2 && int.TryParse(parts[1], out n) ? Find(parts[0]) as ItemsControl : null;
            if (list == null)
                return null;
            IEnumerable<FrameworkElement> items = list is ListBox ? list.Containers : list.Tree().OfType<Image>();
            // N counts from 0, like the "  n:" row labels that Walk prints. An index past the end
            // gives null.
            return items.ElementAtOrDefault(n);
        }

        // In a list box a check or radio button in the row toggles, or else the row is selected; in
        // another list the image is tapped.
        static void TapItem(FrameworkElement item)
        {
            ListBox list = item.Parent as ListBox;
            FrameworkElement toggle = item.Tree().OfType<ToggleButton>().FirstOrDefault();
            // A toggle in a row is tapped even inside a list box. Otherwise a list box row is
            // selected by index, which raises SelectionChanged only if the index changes.
            if (list != null && toggle == null)
                list.SelectedIndex = list.Containers.IndexOf(item);
            else
                (toggle ?? item).Tap();
        }

        // The screen, rendered on the UI thread, or here while the UI thread waits in a message box.
        static string Screen()
        {
            List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();
            string text = null;
            UI.Invoke(() => text = Render(entries));
            // If Invoke returns without running the delegate, text is still null and the screen is
            // rendered on this thread instead.
            if (text == null)
            {
                entries = new List<KeyValuePair<string, object>>();
                text = Render(entries);
            }
            // numbered is replaced only after a full render, so Find always works on a complete
            // screen.
            numbered = entries;
            return text;
        }

        static string Render(List<KeyValuePair<string, object>> entries)
        {
            StringBuilder screen = new StringBuilder();
            // Numbers run on across the page content, the app bar buttons, the app bar menu and
            // the context menu. Any change earlier on the screen shifts the numbers after it.
            screen.AppendLine("[" + Page.GetType().Name + "]");
            Walk(Page.Content, screen, entries);
            IApplicationBar bar = Page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                screen.Append("app bar:");
                foreach (ApplicationBarMenuItem button in bar.Buttons)
                    screen.Append(" " + Number(entries, button.Text, button));
                if (bar.MenuItems.Count > 0)
                    screen.Append(" | menu:");
                foreach (ApplicationBarMenuItem item in bar.MenuItems)
                    screen.Append(" " + Number(entries, item.Text, item));
                screen.AppendLine();
            }
            if (openMenu != null)
                screen.AppendLine("context menu: " + string.Join(" ", openMenu.Items.Cast<MenuItem>().Select(i => Number(entries, (string)i.Header, i))));
            if (MessageBox.Open != null)
                screen.AppendLine("message box: " + MessageBox.Open);
            return screen.ToString();
        }

        static string Number(List<KeyValuePair<string, object>> entries, string text, object target)
        {
            entries.Add(new KeyValuePair<string, object>(text, target));
            // The shown number equals the entry's position plus one, which Find relies on when it
            // reads numbered[n - 1].
            return "(" + entries.Count + ") " + text;
        }

        // A collapsed element, or a panel closed down to a line, shows nothing; a text cut to a
        // height ends in "…".
        static bool Shown(FrameworkElement e)
        {
            // MaxHeight of 1 or less counts as a panel closed to a line and hides it along with
            // everything inside it.
            return e != null && e.Visibility == Visibility.Visible && e.MaxHeight > 1;
        }

        static void Walk(FrameworkElement e, StringBuilder screen, List<KeyValuePair<string, object>> entries)
        {
            if (!Shown(e))
                return;
            if (e is TextBlock && ((TextBlock)e).Text.Length > 0)
                screen.AppendLine(Number(entries, ((TextBlock)e).Text, e) + (double.IsInfinity(e.MaxHeight) ? "" : " …"));
            else if (e is TextBox)
                screen.AppendLine(Number(entries, e.Name + ": [" + ((TextBox)e).Text + "]", e));
            else if (e is Image && ((Image)e).Source != null)
                screen.AppendLine(Number(entries, Picture((Image)e), e));
            else if (e is ProgressBar)
                screen.AppendLine("progress bar");
            else if (e is ItemsControl)
            {
                List<FrameworkElement> rows = ((ItemsControl)e).Containers;
                screen.AppendLine(Number(entries, "list" + (e.Name == null ? "" : " " + e.Name), e) + ":");
                for (int n = 0; n < rows.Count; n++)
                    screen.AppendLine("  " + n + ": " + string.Join(" | ", rows[n].Tree().Where(Shown).Select(Describe).Where(s => s != null)));
            }
            else
            {
                foreach (FrameworkElement child in e.Elements)
                    Walk(child, screen, entries);
            }
        }

        static string Describe(FrameworkElement e)
        {
            if (e is RadioButton)
                return (((RadioButton)e).IsChecked == true ? "(o) " : "( ) ") + ((RadioButton)e).Content;
            if (e is CheckBox)
                return (((CheckBox)e).IsChecked == true ? "[x] " : "[ ] ") + ((CheckBox)e).Content;
            if (e is TextBlock && ((TextBlock)e).Text.Length > 0)
                return ((TextBlock)e).Text;
            byte[] bytes = e is Image ? Bytes((Image)e) : null;
            if (bytes != null)
                return "image " + bytes.Length + " bytes #" + Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 8).ToLower();
            return null;
        }

        // An image outside a list: its bytes, or the path that it is shown from; its width and turn.
        static string Picture(Image image)
        {
            string text = Describe(image) ?? "image " + ((BitmapImage)image.Source).UriSource;
            // A NaN width means none was set, and then no width is printed.
            if (!double.IsNaN(image.Width))
                text += ", width " + image.Width.ToString(CultureInfo.InvariantCulture);
            object rotation = image.RenderTransform == null ? null : image.RenderTransform.GetValue(CompositeTransform.RotationProperty);
            // A rotation is printed only when the image's render transform holds a nonzero one.
            if (rotation != null && (double)rotation != 0)
                text += ", rotated " + rotation;
            return text;
        }

        static byte[] Bytes(Image image)
        {
            BitmapSource source = image.Source as BitmapSource;
            return source == null ? null : source.Bytes;
        }
    }
}
