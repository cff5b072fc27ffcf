/*
 * Binds to the shared App.MainViewModel, shows the movie collection in MyMovieListBox, and drives
 * one MovieSearchEdit box in two modes recorded in SearchEditType. In add mode, pressing Enter
 * navigates to the search results page. In filter mode, each text change goes to the view model.
 * The second application bar button switches between a "filter" look and a "clear" look, and its
 * icon URI is read back to decide what the next press does. A shake detector is started on load
 * and stopped before each navigation away; a shake opens a random movie's details, while context
 * menu handlers record the held item's indices for delete.
 */
using System;
using System.Windows;
using System.Threading;
using System.IO.IsolatedStorage;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Microsoft.Devices.Sensors;

namespace My_MovieDB
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Raises ShakeEvent when the phone is shaken. It is started in MainPage_Loaded and stopped
        /// whenever this page navigates to another page.
        /// </summary>
        ShakeDetector ShakeDetector;
        /// <summary>
        /// Holds the index from GetMovieIndexFromID for the item whose context menu is open, or -1
        /// when no menu is open. While it is not -1, taps on the list do not navigate.
        /// </summary>
        int ContextMenuItemIndex;
        /// <summary>
        /// Holds the same item's index from GetMovieSaveIndexFromID, which DeleteItem_Click passes
        /// to RemoveMovie along with ContextMenuItemIndex. It is -1 when no menu is open.
        /// </summary>
        int ContextMenuSaveItemIndex;

        // Constructor
        public MainPage()
        {
            InitializeComponent();

            // Set the data context of the page to the main view model
            DataContext = App.MainViewModel;
            // The Loaded handler hands the page's controls to the view model, restores the filter
            // state and starts the shake detector.
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);

            ShakeDetector = new ShakeDetector();
            ShakeDetector.ShakeEvent += ShakeDetector_ShakeEvent;

            // -1 means no context menu is open, which lets list taps navigate.
            ContextMenuItemIndex = -1;
            ContextMenuSaveItemIndex = -1;

            // Loading only when IsDataLoaded is false keeps the shared view model from being
            // reloaded each time a new MainPage is built.
            if(App.MainViewModel.IsDataLoaded == false)
                App.MainViewModel.LoadData();

            // Blocks the UI thread until about three seconds have passed since
            // App.ApplicationStartTime.
            while ((DateTime.Now.Subtract(App.ApplicationStartTime).TotalSeconds) < 3) 
            {
                // Sleeps in 100 ms steps. For example, if the page is built 1.2 s after start, the
                // loop runs about 18 times before the constructor returns.
                Thread.Sleep(100);
            }
        }

        // Handle selection changed on ListBox
        private void MainListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If selected index is -1 (no selection)
            if (MyMovieListBox.SelectedIndex == -1)
                return;
            // A tap navigates only when the search box is hidden and no context menu is open;
            // otherwise the tap just clears the selection below. The selected index becomes the
            // myMovieIndex query value.
            if(MovieSearchEdit.Visibility == System.Windows.Visibility.Collapsed && ContextMenuItemIndex == -1) // If state is ok to browse (not searching the database)
            {
                NavigationService.Navigate(new Uri("/Views/MovieDetails.xaml?myMovieIndex=" + MyMovieListBox.SelectedIndex, UriKind.Relative));
                // Stopped so that a shake while the details page is shown does not fire this
                // page's random navigation.
                ShakeDetector.Stop();
            }

            // Reset selected index to -1 (no selection)
            MyMovieListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Passes the search box, the empty-list hint and the no-results text to the view model,
        /// then restores the filter button and the messages from the view model's current state.
        /// </summary>
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            App.MainViewModel.SearchBox = MovieSearchEdit;
            App.MainViewModel.MovieListBegin = MovieListBegin;
            App.MainViewModel.FilterNoResults = FilterNoResults;
            // A non-empty FilteredMovies is treated as an active filter, so button 1 gets its
            // "clear" icon. SearchCollectionButton_Click compares against this icon URI.
            if(App.MainViewModel.FilteredMovies.Count > 0)
            {
                ApplicationBarIconButton button = (ApplicationBarIconButton)this.ApplicationBar.Buttons[1];
                button.IconUri = new Uri("/icons/appbar.feature.clsearch.rest.png", UriKind.RelativeOrAbsolute);
                button.Text = "clear";
            }

            // An empty MyMovies with a non-empty MovieDetailsSave means no saved movie matches
            // FilterText. For example, three saved movies and the filter "xyz" show No results
            // found for "xyz".
            if(App.MainViewModel.MyMovies.Count == 0 && App.MainViewModel.MovieDetailsSave.Count > 0)
            {
                FilterNoResults.Text = "No results found for \"" + App.MainViewModel.FilterText + "\".";
                FilterNoResults.Visibility = Visibility.Visible;
            }
            else if(App.MainViewModel.MyMovies.Count > 0)
                FilterNoResults.Visibility = Visibility.Collapsed;

            // With no saved movies at all, the MovieListBegin hint is shown instead.
            if(App.MainViewModel.MovieDetailsSave.Count == 0)
                MovieListBegin.Visibility = Visibility.Visible;

            this.ApplicationBar.IsVisible = true;
            ShakeDetector.Start();
        }

        /// <summary>
        /// A second press while the box is open in add mode just hides it. Otherwise the box is
        /// switched to SEARCH_ADD, even if it was open for filtering, and grown from zero height.
        /// </summary>
        private void AddMovieButton_Click(object sender, EventArgs e)
        {
            if (MovieSearchEdit.Visibility == System.Windows.Visibility.Visible && App.MainViewModel.SearchEditType == SearchEditTypes.SEARCH_ADD)
            {
                MovieSearchEdit.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            MovieSearchEdit.Visibility = System.Windows.Visibility.Visible;
            App.MainViewModel.SearchEditType = SearchEditTypes.SEARCH_ADD;
            // Animates Height from 0 to the box's Height over 0.3 s. The Completed handler stops
            // the storyboard, so Height falls back to its own local value, which equals the end
            // value.
            DoubleAnimation anim = new DoubleAnimation();
            anim.From = 0;
            anim.To = MovieSearchEdit.Height;
            anim.Duration = TimeSpan.FromSeconds(0.3);
            anim.AutoReverse = false;

            Storyboard.SetTargetProperty(anim, new PropertyPath(HeightProperty));
            Storyboard.SetTarget(anim, MovieSearchEdit);

            Storyboard sb = new Storyboard();
            sb.Children.Add(anim);

            EventHandler eh = null;
            eh = delegate(object s, EventArgs args)
            {
                sb.Stop();
                sb.Completed -= eh;
            };
            sb.Completed += eh;

            sb.Begin();
            // The placeholder is set with the caret at 0, and Focus triggers
            // MovieSearchEdit_GotFocus, which selects it all so typing replaces it.
            MovieSearchEdit.Text = "Enter Movie Name";
            MovieSearchEdit.SelectionStart = 0;
            MovieSearchEdit.Focus();
        }

        /// <summary>
        /// Has three outcomes. If the box is open in filter mode, the press closes it and resets
        /// the filter. If the button shows its "clear" icon, the press resets the filter without
        /// opening the box. Otherwise the press opens the box in filter mode.
        /// </summary>
        private void SearchCollectionButton_Click(object sender, EventArgs e)
        {
            if (MovieSearchEdit.Visibility == System.Windows.Visibility.Visible && App.MainViewModel.SearchEditType == SearchEditTypes.SEARCH_COLLECTION)
            {
                MovieSearchEdit.Visibility = System.Windows.Visibility.Collapsed;
                ApplicationBarIconButton button = (ApplicationBarIconButton)this.ApplicationBar.Buttons[1];
                button.IconUri = new Uri("/icons/appbar.feature.search.rest.png", UriKind.RelativeOrAbsolute);
                button.Text = "filter";
                // Each reset path on this page passes this placeholder string to SetFilterText.
                App.MainViewModel.SetFilterText("Enter Filter Term(s)");
                return;
            }


            ApplicationBarIconButton appbtn = (ApplicationBarIconButton)this.ApplicationBar.Buttons[1];
            // The icon is the "clear" one only when MainPage_Loaded found filtered movies or the
            // last SetFilterText call from MovieSearchEdit_TextChanged returned true.
            if (appbtn.IconUri.ToString() == "/icons/appbar.feature.clsearch.rest.png")
            {
                appbtn.IconUri = new Uri("/icons/appbar.feature.search.rest.png", UriKind.RelativeOrAbsolute);
                appbtn.Text = "filter";
                App.MainViewModel.SetFilterText("Enter Filter Term(s)");
                MovieSearchEdit.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            MovieSearchEdit.Visibility = System.Windows.Visibility.Visible;
            App.MainViewModel.SearchEditType = SearchEditTypes.SEARCH_COLLECTION;
            DoubleAnimation anim = new DoubleAnimation();
            anim.From = 0;
            anim.To = MovieSearchEdit.Height;
            anim.Duration = TimeSpan.FromSeconds(0.3);
            anim.AutoReverse = false;

            Storyboard.SetTargetProperty(anim, new PropertyPath(HeightProperty));
            Storyboard.SetTarget(anim, MovieSearchEdit);

            Storyboard sb = new Storyboard();
            sb.Children.Add(anim);

            EventHandler eh = null;
            eh = delegate(object s, EventArgs args)
            {
                sb.Stop();
                sb.Completed -= eh;
            };
            sb.Completed += eh;

            sb.Begin();
            // Setting Text raises MovieSearchEdit_TextChanged. Because SearchEditType is already
            // SEARCH_COLLECTION, this placeholder reaches SetFilterText, the same string the reset
            // paths use.
            MovieSearchEdit.Text = "Enter Filter Term(s)";
            MovieSearchEdit.SelectionStart = 0;
            MovieSearchEdit.Focus();
        }

        /// <summary>
        /// Only Enter does anything. It hides the box in either mode, and only in add mode does it
        /// leave the page.
        /// </summary>
        private void movieSearchEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                MovieSearchEdit.Visibility = System.Windows.Visibility.Collapsed;
                if (App.MainViewModel.SearchEditType == SearchEditTypes.SEARCH_ADD)
                {
                    // The typed text is encoded into the query string. Any active filter is reset,
                    // because the page is left.
                    NavigationService.Navigate(new Uri("/Views/SearchResults.xaml?SearchQuery=" + Uri.EscapeDataString(MovieSearchEdit.Text), UriKind.Relative));
                    App.MainViewModel.SetFilterText("Enter Filter Term(s)");
                    ApplicationBarIconButton button = (ApplicationBarIconButton)this.ApplicationBar.Buttons[1];
                    button.IconUri = new Uri("/icons/appbar.feature.search.rest.png", UriKind.RelativeOrAbsolute);
                    button.Text = "filter";
                    ShakeDetector.Stop();
                }
            }
        }

        /// <summary>
        /// Shrinks the box from its Height to 0 over 0.3 s. On completion it collapses the box and
        /// writes anim.From back to Height, so the next opening animation, which targets
        /// MovieSearchEdit.Height, has the full height again.
        /// </summary>
        private void movieSearchEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            DoubleAnimation anim = new DoubleAnimation();
            anim.From = MovieSearchEdit.Height;
            anim.To = 0;
            anim.Duration = TimeSpan.FromSeconds(0.3);
            anim.AutoReverse = false;

            Storyboard.SetTargetProperty(anim, new PropertyPath(HeightProperty));
            Storyboard.SetTarget(anim, MovieSearchEdit);

            Storyboard sb = new Storyboard();
            sb.Children.Add(anim);

            EventHandler eh = null;
            eh = delegate(object s, EventArgs args)
            {
                MovieSearchEdit.Visibility = System.Windows.Visibility.Collapsed;
                MovieSearchEdit.Height = (double)anim.From;
                sb.Stop();
                sb.Completed -= eh;
            };
            sb.Completed += eh;

            sb.Begin();
        }

        /// <summary>
        /// Picks an index in [0, count) of MyMoviesUI, so with 5 movies rand.Next returns 0 to 4,
        /// and returns early on an empty list. Navigation is queued with Dispatcher.BeginInvoke so
        /// that it runs on the UI thread.
        /// </summary>
        private void ShakeDetector_ShakeEvent(object sender, EventArgs e)
        {
            int numMovies = App.MainViewModel.MyMoviesUI.Count;
            if (numMovies == 0)
                return;

            Random rand = new Random();
            int randomMovieIndex = rand.Next(App.MainViewModel.MyMoviesUI.Count);
            Dispatcher.BeginInvoke(() =>
            {
                NavigationService.Navigate(new Uri("/Views/MovieDetails.xaml?myMovieIndex=" + randomMovieIndex, UriKind.Relative));
                ShakeDetector.Stop();
            });
        }

        /// <summary>
        /// The menu's DataContext is the held MovieViewModel. Its ID is mapped to an index in each
        /// of the view model's two lists for DeleteItem_Click, and the selection is cleared so the
        /// hold does not leave an item selected.
        /// </summary>
        private void ContextMenu_Loaded(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = (ContextMenu)sender;
            MovieViewModel mov = (MovieViewModel)menu.DataContext;
            ContextMenuItemIndex = App.MainViewModel.GetMovieIndexFromID(mov.ID);
            ContextMenuSaveItemIndex = App.MainViewModel.GetMovieSaveIndexFromID(mov.ID);
            MyMovieListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Resetting both to -1 re-enables navigation on list taps once the menu closes.
        /// </summary>
        private void ContextMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            ContextMenuItemIndex = -1;
            ContextMenuSaveItemIndex = -1;
        }

        /// <summary>
        /// Uses the indices stored by ContextMenu_Loaded for the menu's item, then calls App.Save
        /// right after the removal.
        /// </summary>
        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            App.MainViewModel.RemoveMovie(ContextMenuItemIndex, ContextMenuSaveItemIndex);
            App.Save();
        }

        /// <summary>
        /// Only filter mode filters while typing; in add mode the text is just the query sent on
        /// Enter. The result of SetFilterText picks the button's "clear" or "filter" look, which
        /// SearchCollectionButton_Click later reads.
        /// </summary>
        private void MovieSearchEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (App.MainViewModel.SearchEditType == SearchEditTypes.SEARCH_COLLECTION)
            {
                if (App.MainViewModel.SetFilterText(MovieSearchEdit.Text))
                {
                    ApplicationBarIconButton button = (ApplicationBarIconButton)this.ApplicationBar.Buttons[1];
                    button.IconUri = new Uri("/icons/appbar.feature.clsearch.rest.png", UriKind.RelativeOrAbsolute);
                    button.Text = "clear";
                }
                else
                {
                    ApplicationBarIconButton button = (ApplicationBarIconButton)this.ApplicationBar.Buttons[1];
                    button.IconUri = new Uri("/icons/appbar.feature.search.rest.png", UriKind.RelativeOrAbsolute);
                    button.Text = "filter";
                }
            }
        }

        /// <summary>
        /// Opens the phone's email composer with the recipient and subject filled in, and the user
        /// sends it from there.
        /// </summary>
        private void GiveFeedbackButton_Click(object sender, EventArgs e)
        {
            EmailComposeTask emailComposeTask = new EmailComposeTask();

            emailComposeTask.To = "feedback@contact.example";
            emailComposeTask.Subject = "My Movie Database Feedback";

            emailComposeTask.Show();
        }

        /// <summary>
        /// Selecting all text on focus lets the first keystroke replace the placeholder.
        /// </summary>
        private void MovieSearchEdit_GotFocus(object sender, RoutedEventArgs e)
        {
            MovieSearchEdit.SelectAll();
        }
    }
}
