/*
 * Shows one movie's details and keeps the app-wide view models in step as the user changes its
 * status, format, notes or lending. OnNavigatedTo reads the query string and loads the movie
 * either from search results or from the saved collection. It sets MyMovieIndex to -1 for an
 * unsaved search result, trims the application bar and restores which sections were expanded. Each
 * edit writes to App.MovieDetailsViewModel and, when MyMovieIndex is not -1, also to
 * MainViewModel.MyMovies and MyMoviesUI. Lending is kept in the status string as a " - Lent To
 * <name>" suffix, which several handlers cut off by finding "Lent" and removing from three
 * characters before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;

using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.IO.IsolatedStorage;





namespace My_MovieDB.Views
{
    public partial class MovieDetails : PhoneApplicationPage
    {
        //Index in the list of MyMovieDetail items, -1 if not applicable
        public int MyMovieIndex = 0;

        //Flag that is set once the page has been loaded
        private bool IsLoaded = false;
        /// <summary>
        /// True while the Notes box has focus; every section tap handler returns early while it is
        /// set, so typing never toggles a section.
        /// </summary>
        private bool IsEditingNotes = false;



        /// <summary>
        /// Binds the page to the shared App.MovieDetailsViewModel, so the bindings show whichever
        /// movie OnNavigatedTo later installs with SetCurrentMovieDetails.
        /// </summary>
        public MovieDetails()
        {
            InitializeComponent();

            //Set the data context of the listbox control to the sample data
            DataContext = App.MovieDetailsViewModel;
           
            // The Loaded handler only sets IsLoaded.
            Loaded += new RoutedEventHandler(MovieDetailsPage_Loaded);
          
        }

        //On load, basically do nothing
        void MovieDetailsPage_Loaded(object sender, RoutedEventArgs e)
        {
            IsLoaded = true;
        }



        /// <summary>
        /// Handles two query keys, "movieSearchIndex" and "myMovieIndex". The first block turns a
        /// search-result navigation into a saved-movie one when the movie's TMDB_ID is already in
        /// the collection. For example, search result 3 that is saved at index 7 becomes
        /// myMovieIndex=7, so the branches below see only one key.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {           
            if (NavigationContext.QueryString.ContainsKey("movieSearchIndex")) //Movie needs to be added to my movie DB, have to convert to MyMovieDetail
            {
                // Convert.ToInt32 throws on a non-numeric value, and the list indexer throws when
                // the index is out of range.
                int NavigationIndex = Convert.ToInt32(NavigationContext.QueryString["movieSearchIndex"]);
                My_MovieDB.MovieDetails SearchMovie = App.SearchResultsViewModel.SearchResults[NavigationIndex];
                int IndexSaved = App.MainViewModel.GetMovieSaveIndexFromID(SearchMovie.TMDB_ID);
                // GetMovieSaveIndexFromID returns -1 when the ID is not saved; only then does the
                // search key survive to the next branch.
                if (IndexSaved != -1)
                {
                    // The search key is removed before the saved key is added, so the if/else
                    // below takes only the saved-movie branch.
                    NavigationContext.QueryString.Remove("movieSearchIndex");
                    NavigationContext.QueryString.Add("myMovieIndex", IndexSaved.ToString());
                }
            }
            
            //Movie is not in my movie DB, convert from movie search to my movie details
            if (NavigationContext.QueryString.ContainsKey("movieSearchIndex"))
            {
                int MovieSearchIndex = Convert.ToInt32(NavigationContext.QueryString["movieSearchIndex"]);
                NavigationContext.QueryString.Remove("movieSearchIndex");
                // The current movie is replaced only when Reactivated is false; Reactivated is
                // cleared at the end of this method, so it affects just this one navigation.
                if (!App.MoviePosterGridViewModel.Reactivated)
                {
                    My_MovieDB.MovieDetails Movie = App.SearchResultsViewModel.SearchResults[MovieSearchIndex];
                    // Gives the new movie the format most recently saved (the save button stores
                    // it in FormatSettings) as its default.
                    Movie.Format = App.MovieDetailsViewModel.FormatSettings;
                    App.MovieDetailsViewModel.SetCurrentMovieDetails(Movie);
                }
                
                
                //Show app bar, and remove the lend button that it has
                MyMovieIndex = -1;
                // An unsaved movie keeps the save button and loses the button at index 1, so
                // MyMovieIndex stays -1 and edits touch only the view model.
                ApplicationBar.IsVisible = true;
                ApplicationBarIconButton LendButton = (ApplicationBarIconButton)ApplicationBar.Buttons[1];
                ApplicationBar.Buttons.Remove(LendButton);
                
            }
            //Movie is already in my movie DB, load from there.
            else if (NavigationContext.QueryString.ContainsKey("myMovieIndex"))
            {
                MyMovieIndex = Convert.ToInt32(NavigationContext.QueryString["myMovieIndex"]);
                NavigationContext.QueryString.Remove("myMovieIndex");
                if (!App.MoviePosterGridViewModel.Reactivated)
                {
                    My_MovieDB.MovieDetails Movie = App.MainViewModel.MyMovies[MyMovieIndex];
                    App.MovieDetailsViewModel.SetCurrentMovieDetails(Movie);
                }
                // Removing the save button at index 0 shifts the lend button to index 0.
                // LendMovieButton_Click, StatusRadioButton_Click and MovieDeatilsEdit_KeyDown all
                // rely on that position.
                ApplicationBarIconButton SaveButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
                ApplicationBar.Buttons.Remove(SaveButton);
                             
                // The bar is made visible only for owned movies; otherwise this branch leaves its
                // visibility as it is.
                if (App.MovieDetailsViewModel.CurrentMovieDetails.Status.IndexOf("Owned") != -1)
                    ApplicationBar.IsVisible = true;
                if (App.MovieDetailsViewModel.CurrentMovieDetails.Status.IndexOf("Lent") != -1)
                {
                    // A lent movie shows the return icon. LendMovieButton_Click compares against
                    // this icon string to choose between returning and lending.
                    ApplicationBarIconButton ReturnButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
                    ReturnButton.IconUri = new Uri("/icons/appbar.clshare.rest.png", UriKind.Relative);
                    ReturnButton.Text = "return";
                }
            }

            //Set animation states
            ReactivateData Reactivated = App.MovieDetailsViewModel.ReactivatedData;
            // A collapsed stack panel is marked by MaxHeight 1 and a collapsed text block by
            // MaxHeight 26. An expanded section keeps its default infinite MaxHeight and only has
            // its arrow turned to 90 degrees, matching what the Animate methods expect.
            if (!Reactivated.statusExpanded)
                StatusListBoxPanel.MaxHeight = 1;
            else
                StatusArrowImage.RenderTransform.SetValue(CompositeTransform.RotationProperty, 90.0);

            if (!Reactivated.formatExpanded)
                FormatListBoxPanel.MaxHeight = 1;
            else
                FormatArrowImage.RenderTransform.SetValue(CompositeTransform.RotationProperty, 90.0);

            // Collapsed height for Actors and Summary; AnimateTextBlock treats any finite
            // MaxHeight as collapsed.
            double maxActorsHeight = 26;
            if (!Reactivated.starsExpanded)
                Actors.MaxHeight = maxActorsHeight;
            else
                ActorArrowImage.RenderTransform.SetValue(CompositeTransform.RotationProperty, 90.0);

            if (!Reactivated.summaryExpanded)
                Summary.MaxHeight = maxActorsHeight;
            else
                SummaryArrowImage.RenderTransform.SetValue(CompositeTransform.RotationProperty, 90.0);

            //Set width of rating stars widget
            double MaxStarWidth = -RatingStars.Margin.Left;
            // The invariant culture makes "7.5" parse the same on every device locale; an empty or
            // non-numeric rating throws.
            double MovieRating = Double.Parse(App.MovieDetailsViewModel.CurrentMovieDetails.Rating, System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo);
            // The star strip's full width is the negated left margin, scaled by rating × 0.1. For
            // example, rating 7.5 gives 0.75, and a margin of -200 gives a width of 150; rating 10
            // fills the strip.
            double AdjustedRating = MovieRating * 0.5 / 5.0;
            RatingStars.Width = MaxStarWidth * AdjustedRating;


            
            //Reset reactivated
            App.MoviePosterGridViewModel.Reactivated = false;

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Clears all four expanded flags, so the next movie opened starts with every section
        /// collapsed; e is not cancelled, so back navigation goes ahead.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            App.MovieDetailsViewModel.ReactivatedData.formatExpanded = false;
            App.MovieDetailsViewModel.ReactivatedData.starsExpanded = false;
            App.MovieDetailsViewModel.ReactivatedData.statusExpanded = false;
            App.MovieDetailsViewModel.ReactivatedData.summaryExpanded = false;
        }
        /*http://forums.create.msdn.com/forums/p/57442/361078.aspx*/
        public void AnimateTextBlock(TextBlock block, Image arrow)
        {
            //Animation
            DoubleAnimation animation = new DoubleAnimation();
            Storyboard sb = new Storyboard();
            EventHandler eh = null;
            
            // A finite MaxHeight means collapsed. Expanding animates Height from that MaxHeight to
            // ActualHeight, lifts the cap and turns the arrow from 0 to 90. Collapsing animates
            // down to FontSize + 6 (26 for a 20-point font) and turns the arrow from 90 to 0.
            double startHeight = block.ActualHeight;
            double endHeight = block.FontSize + 6;
            double startArrow = 0;
            double endArrow = 90;
            if (block.MaxHeight != Double.PositiveInfinity)
            {
                startHeight = block.MaxHeight;
                endHeight = block.ActualHeight;
                block.MaxHeight = Double.PositiveInfinity;
            }
            else
            {
                // Pinning MaxHeight to the current height makes it finite, so heightHandler later
                // replaces it with endHeight and the block stays collapsed.
                block.MaxHeight = block.ActualHeight;
                startArrow = 90;
                endArrow = 0;
            }

            //Animate height
            animation = new DoubleAnimation();
            animation.From = startHeight;
            animation.To = endHeight;
            animation.Duration = TimeSpan.FromSeconds(0.3);
            animation.AutoReverse = false; // Important!
            // Do not set a target object as it will be set on the storyboard.
            Storyboard.SetTargetProperty(animation, new PropertyPath(TextBlock.HeightProperty));
            // Set the target of the animation.
            Storyboard.SetTarget(animation, block);
            //Make a new Storyboard and set its children. Begin it.
            sb = new Storyboard();
            sb.Children.Add(animation);
            // sb and eh are reused for the arrow below, so the handler keeps its own copies.
            Storyboard heightStoryboard = sb;
            EventHandler heightHandler = null;
            heightHandler = (s, args) =>
            {
                // When collapsing, MaxHeight is set to endHeight before Stop removes the animated
                // Height, so the block stays small. When expanding, MaxHeight is already infinite
                // and nothing is capped.
                if (block.MaxHeight != Double.PositiveInfinity)
                {
                    block.MaxHeight = endHeight;
                }
                // Stop removes the animation's hold on Height; unsubscribing keeps repeated taps
                // from piling up handlers.
                heightStoryboard.Stop();
                heightStoryboard.Completed -= heightHandler;
            };
            sb.Completed += heightHandler;
            sb.Begin();

            //Animate image
            animation = new DoubleAnimation();
            animation.From = startArrow;
            animation.To = endArrow;
            animation.Duration = TimeSpan.FromSeconds(0.3);
            animation.AutoReverse = false; // Important!
            // Do not set a target object as it will be set on the storyboard.
            Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.RenderTransform).(CompositeTransform.Rotation)"));
            // Set the target of the animation.
            Storyboard.SetTarget(animation, arrow);
            //Make a new Storyboard and set its children. Begin it.
            sb = new Storyboard();
            sb.Children.Add(animation);
            // The final rotation is set directly, so the arrow keeps its angle after Stop removes
            // the animated value.
            arrow.RenderTransform.SetValue(CompositeTransform.RotationProperty,endArrow);
            eh = (s, args) =>
            {
                sb.Stop();
                sb.Completed -= eh;
            };
            sb.Completed += eh;
            sb.Begin();
        }

        
        /// <summary>
        /// Same toggle as AnimateTextBlock, but a panel collapses to height 1. A null arrow
        /// animates only the height.
        /// </summary>
        public void AnimateStackPanel(StackPanel panel, Image arrow)
        { 
            //Animation
            DoubleAnimation animation = new DoubleAnimation();
            Storyboard sb = new Storyboard();
            EventHandler eh = null;
            
            //Animate height
            double startHeight = panel.ActualHeight;
            // The value 1 is the marker that the Status and Format tap handlers and OnNavigatedTo
            // test with MaxHeight == 1.
            double endHeight = 1;
            double startArrow = 0;
            double endArrow = 90;
            
            if (panel.MaxHeight != Double.PositiveInfinity)
            {
                startHeight = panel.MaxHeight;
                endHeight = panel.ActualHeight;
                panel.MaxHeight = Double.PositiveInfinity;
            }
            else
            {
                panel.MaxHeight = panel.ActualHeight;
                startArrow = 90;
                endArrow = 0;
            }
            
            //Animate height
            animation = new DoubleAnimation();
            animation.From = startHeight;
            animation.To = endHeight;
            animation.Duration = TimeSpan.FromSeconds(0.3);
            animation.AutoReverse = false; // Important!
            // Do not set a target object as it will be set on the storyboard.
            Storyboard.SetTargetProperty(animation, new PropertyPath(StackPanel.HeightProperty));
            // Set the target of the animation.
            Storyboard.SetTarget(animation, panel);
            //Make a new Storyboard and set its children. Begin it.
            sb = new Storyboard();
            sb.Children.Add(animation);
            // sb and eh are reused for the arrow below, so the handler keeps its own copies.
            Storyboard heightStoryboard = sb;
            EventHandler heightHandler = null;
            heightHandler = (s, args) =>
            {
                if (panel.MaxHeight != Double.PositiveInfinity)
                {
                    panel.MaxHeight = endHeight;
                }
                heightStoryboard.Stop();
                heightStoryboard.Completed -= heightHandler;
            };
            sb.Completed += heightHandler;
            sb.Begin();

            //Animate image
            animation = new DoubleAnimation();
            animation.From = startArrow;
            animation.To = endArrow;
            animation.Duration = TimeSpan.FromSeconds(0.3);
            animation.AutoReverse = false; // Important!
            // Without an arrow image the rotation animation is built but never started.
            if (arrow != null)
            {
                Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.RenderTransform).(CompositeTransform.Rotation)"));
                // Set the target of the animation.
                Storyboard.SetTarget(animation, arrow);
                //Make a new Storyboard and set its children. Begin it.
                sb = new Storyboard();
                sb.Children.Add(animation);
                arrow.RenderTransform.SetValue(CompositeTransform.RotationProperty, endArrow);
                eh = (s, args) =>
                {
                    sb.Stop();
                    sb.Completed -= eh;
                };
                sb.Completed += eh;
                sb.Begin();
            }
        }

        
        #region Mouse / Button Handlers
        private void StatusPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Taps are ignored while notes are being edited or the lendee box is showing.
            if (IsEditingNotes || MovieDetailsEdit.Visibility == Visibility.Visible)
                return;

            // Records the state after this tap: a panel that is collapsed now (MaxHeight 1) is
            // about to expand, so the flag becomes true.
            App.MovieDetailsViewModel.ReactivatedData.statusExpanded = (StatusListBoxPanel.MaxHeight == 1);
            AnimateStackPanel(StatusListBoxPanel, StatusArrowImage);
        }

        private void FormatPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsEditingNotes || MovieDetailsEdit.Visibility == Visibility.Visible)
                return;

            App.MovieDetailsViewModel.ReactivatedData.formatExpanded = (FormatListBoxPanel.MaxHeight == 1);
            AnimateStackPanel(FormatListBoxPanel, FormatArrowImage);
        }

        private void IMDBPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsEditingNotes || MovieDetailsEdit.Visibility == Visibility.Visible)
                return;

            // Builds the IMDb title page address from IMDB_ID and opens it in the phone's browser.
            String s = App.MovieDetailsViewModel.CurrentMovieDetails.IMDB_ID;
            WebBrowserTask IMDB = new WebBrowserTask();
            IMDB.URL = "http://www.imdb.com/title/" + s + "/";
            IMDB.Show();
        }

        private void ActorsPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsEditingNotes || MovieDetailsEdit.Visibility == Visibility.Visible)
                return;

            // Any finite MaxHeight means the block is collapsed, so this tap expands it and the
            // flag becomes true.
            App.MovieDetailsViewModel.ReactivatedData.starsExpanded = (Actors.MaxHeight != Double.PositiveInfinity) ? true : false;
            AnimateTextBlock(Actors, ActorArrowImage);
        }

        private void SummaryPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsEditingNotes || MovieDetailsEdit.Visibility == Visibility.Visible)
                return;

            App.MovieDetailsViewModel.ReactivatedData.summaryExpanded = (Summary.MaxHeight != Double.PositiveInfinity) ? true : false;
            AnimateTextBlock(Summary, SummaryArrowImage);
        }

        private void moviePoster_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsEditingNotes || MovieDetailsEdit.Visibility == Visibility.Visible)
                return;

            
            // Searches the movie's XML for the first images/url entry whose type attribute is
            // "poster". Navigation happens only when such an entry exists, and MyMovieIndex (-1
            // for unsaved) is passed on to the poster grid.
            MovieDataAdvancedSearchParams adv = new MovieDataAdvancedSearchParams();
            AttributeCompareFilter typeFilter = new AttributeCompareFilter();
            typeFilter.AttributeName = "type";
            typeFilter.AttributeValue = "poster";
            adv.AttributeFilters.Add(typeFilter);
            adv.StopAfterFirstResult = true;
            String posterURL = XMLParser.GetMovieDataString(App.MovieDetailsViewModel.CurrentMovieDetails.XMLData, "images", "url", adv);
            if (posterURL.Length > 0)
            {
                posterURL = "/Views/MoviePosterGrid.xaml?myMovieIndex=" + MyMovieIndex;
                NavigationService.Navigate(new Uri(posterURL, UriKind.Relative));
            }
        }

        private void StatusRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Joins the text of every active status item with ", ". For example, Owned alone gives
            // "Owned, " and then "Owned"; with nothing active the status is empty.
            String status = "";

            //Need to check both wished and owned status
            foreach (CollectionInfoViewModel cview in StatusListBox.Items)
            {
                if (cview.Active)
                    status += cview.Text + ", ";
            }

            if (status.Length > 0)
                status = status.Remove(status.Length - 2);

            // Tapping the status that a lent movie already has changes nothing, so its lending
            // stays.
            String current = App.MovieDetailsViewModel.CurrentMovieDetails.Status;
            // Cuts the lending suffix from the current status and compares the rest. For example,
            // "Owned - Lent To X" has "Lent" at 8, and Remove(5) leaves "Owned", which equals a
            // fresh "Owned" selection.
            if (current.IndexOf("Lent") != -1 && current.Remove(current.IndexOf("Lent") - 3) == status)
                return;

            //Warning dialog box that lends will be removed for a "wished" state.
            if (App.MovieDetailsViewModel.CurrentMovieDetails.Status.IndexOf("Owned") != -1 &&
                status.IndexOf("Owned") == -1 &&
                App.MovieDetailsViewModel.CurrentMovieDetails.Status.IndexOf("Lent") != -1)
            {
                // Reached only when the movie was owned, the new selection drops Owned, and the
                // movie is lent.
                String msg = App.MovieDetailsViewModel.CurrentMovieDetails.Name + " is currently lent out, switching to \"wished\" will remove the lent status. Do you want to continue?";
                if (MessageBox.Show(msg, "Warning", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    // Cancel puts the radio items back, assuming item 0 is Owned and item 1 is
                    // Wished, and returns before Status is changed.
                    CollectionInfoViewModel Owned = (CollectionInfoViewModel)StatusListBox.Items[0];
                    Owned.Active = true;
                    CollectionInfoViewModel Wished = (CollectionInfoViewModel)StatusListBox.Items[1];
                    Wished.Active = false;
                    return;
                }
                // On OK the button at index 0 goes back to "lend" and the bar is hidden. The lent
                // suffix disappears because the status is replaced wholesale below.
                ApplicationBarIconButton LendButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
                LendButton.IconUri = new Uri("/icons/appbar.share.rest.png", UriKind.Relative);
                LendButton.Text = "lend";
                ApplicationBar.IsVisible = false;           
            }
            
            App.MovieDetailsViewModel.CurrentMovieDetails.Status = status;
            App.MovieDetailsViewModel.Status = status;
            // For a saved movie the bar shows only while Owned is selected; an unsaved movie keeps
            // its save button visible.
            if (MyMovieIndex != -1)
            {
                if (status.IndexOf("Owned") == -1)
                    ApplicationBar.IsVisible = false;
                else
                    ApplicationBar.IsVisible = true;
            }

            //If movie needs to be saved
            if (MyMovieIndex != -1)
            {
                App.MainViewModel.MyMovies[MyMovieIndex].Status = status;
                // The overview line is "status - format"; the status here never has a lent part,
                // because it was rebuilt from the radio items.
                String str = App.MovieDetailsViewModel.CurrentMovieDetails.Status + " - " + App.MovieDetailsViewModel.CurrentMovieDetails.Format;
                App.MainViewModel.MyMoviesUI[MyMovieIndex].DescLine1 = str;
            }
            
        }

        private void FormatCheckbox_Click(object sender, RoutedEventArgs e)
        {
            // Joins the active format items with ", "; when none is active the format becomes
            // "N/A".
            String format = "";

            //Need to check both wished and owned status
            foreach (CollectionInfoViewModel cview in FormatListBox.Items)
            {
                if (cview.Active)
                    format += cview.Text + ", ";
            }

            if (format.Length > 0)
                format = format.Remove(format.Length - 2);
            else
                format = "N/A";
            App.MovieDetailsViewModel.CurrentMovieDetails.Format = format;
            App.MovieDetailsViewModel.Format = format;

            //If movie needs to be saved
            if (MyMovieIndex != -1)
            {
                App.MainViewModel.MyMovies[MyMovieIndex].Format = format;
                //Status string required for overview panel
                String status = App.MovieDetailsViewModel.CurrentMovieDetails.Status; ;
                String status2 = App.MovieDetailsViewModel.CurrentMovieDetails.Status; ;
                // Splits the status at its lent suffix so the format sits in the middle of the
                // overview line. For example, "Owned - Lent To X" with "DVD" gives "Owned - DVD -
                // Lent To X"; without lending it is "Owned - DVD".
                if (status.IndexOf("Lent") != -1)
                {
                    int index = status.IndexOf("Lent");
                    status = status.Remove(index - 3);
                    status2 = status2.Remove(0, index);
                }
                else
                    status2 = "";

                String str = status + " - " + App.MovieDetailsViewModel.CurrentMovieDetails.Format;
                if (status2.Length > 0)
                    str += " - " + status2;

                App.MainViewModel.MyMoviesUI[MyMovieIndex].DescLine1 = str;
            }
        }



        private void Notes_GotFocus(object sender, RoutedEventArgs e)
        {
            IsEditingNotes = true;
            // Selecting the prompt text lets the first keystroke replace it.
            if (Notes.Text == "Click To Enter Notes.")
            {
                Notes.SelectAll();
            }

        }

        private void Notes_LostFocus(object sender, RoutedEventArgs e)
        {
            IsEditingNotes = false;
            // Empty notes get the prompt back, and that prompt is what is stored as the movie's
            // notes.
            if (Notes.Text.Length == 0)
            {
                Notes.Text = "Click To Enter Notes.";
                App.MovieDetailsViewModel.CurrentMovieDetails.Notes = Notes.Text;
                App.MovieDetailsViewModel.Notes = Notes.Text;
                if (MyMovieIndex != -1)
                    App.MainViewModel.MyMovies[MyMovieIndex].Notes = Notes.Text;
            }

        }

        private void Notes_KeyDown(object sender, KeyEventArgs e)
        {           
            // An off-screen TextBlock with the same font measures the current text. Once the width
            // reaches MaxWidth - 45 (456 - 45 = 411 px), each further key but Backspace is marked
            // handled and dropped, Enter included.
            const double padding = 45;
            TextBlock test = new TextBlock
            {
                FontFamily = Notes.FontFamily,
                FontStyle = Notes.FontStyle,
                FontWeight = Notes.FontWeight,
                FontSize = Notes.FontSize,
                Text = Notes.Text
            };
            if(test.ActualWidth >= Notes.MaxWidth-padding && e.Key != Key.Back)
            {
                e.Handled = true;
                return;
            }

            // Enter moves focus to the page, which fires Notes_LostFocus and clears
            // IsEditingNotes. This is reached only while the text is under the width limit.
            if (e.Key == Key.Enter)
            {
                Focus();
            }
        }

        private void Notes_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the writes when the text already matches the view model's Notes.
            if (Notes.Text != App.MovieDetailsViewModel.Notes)
            {
                App.MovieDetailsViewModel.CurrentMovieDetails.Notes = Notes.Text;
                App.MovieDetailsViewModel.Notes = Notes.Text;
                if (MyMovieIndex != -1)
                    App.MainViewModel.MyMovies[MyMovieIndex].Notes = Notes.Text;
            }
        }

        private void LendMovieButton_Click(object sender, EventArgs e)
        {
            // The button at index 0 serves as both lend and return; its icon string shows which
            // mode it is in.
            ApplicationBarIconButton LendButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];

            //Avoid string comparison on the uri object
            if (LendButton.IconUri.ToString() == "/icons/appbar.clshare.rest.png")
            {
                LendButton.IconUri = new Uri("/icons/appbar.share.rest.png", UriKind.Relative);
                LendButton.Text = "lend";
                //Return movie
                String status = App.MovieDetailsViewModel.CurrentMovieDetails.Status;
                if (status.IndexOf("Lent") != -1)
                {
                    int index = status.IndexOf("Lent");
                    // Cuts from three characters before "Lent". For example, "Owned - Lent To X"
                    // becomes "Owned".
                    status = status.Remove(index - 3);
                }
                App.MovieDetailsViewModel.CurrentMovieDetails.Status = status;
                App.MovieDetailsViewModel.Status = status;
                if (MyMovieIndex != -1)
                {
                    App.MainViewModel.MyMovies[MyMovieIndex].Status = status;
                    // After a return the overview line is just "status - format".
                    String str = App.MovieDetailsViewModel.CurrentMovieDetails.Status + " - " + App.MovieDetailsViewModel.CurrentMovieDetails.Format;
                    App.MainViewModel.MyMoviesUI[MyMovieIndex].DescLine1 = str;
                }
            }

            else
            {
                // A second tap while the lendee box is open simply hides it without lending.
                if (MovieDetailsEdit.Visibility == Visibility.Visible)
                {
                    MovieDetailsEdit.Visibility = Visibility.Collapsed;
                    return;
                }
                else
                {
                    MovieDetailsEdit.Visibility = Visibility.Visible;
                    App.MainViewModel.SearchEditType = SearchEditTypes.SEARCH_ADD;

                    //Animate height
                    DoubleAnimation animation = new DoubleAnimation();
                    animation.From = 0;
                    // Slides the box open from 0 to its set Height; MovieDeatilsEdit_LostFocus
                    // restores that Height after sliding it shut, so this value stays the full
                    // size.
                    animation.To = MovieDetailsEdit.Height;
                    animation.Duration = TimeSpan.FromSeconds(0.3);
                    animation.AutoReverse = false; // Important!
                    // Do not set a target object as it will be set on the storyboard.
                    Storyboard.SetTargetProperty(animation, new PropertyPath(TextBox.HeightProperty));
                    // Set the target of the animation.
                    Storyboard.SetTarget(animation, MovieDetailsEdit);
                    //Make a new Storyboard and set its children. Begin it.
                    Storyboard sb = new Storyboard();
                    sb.Children.Add(animation);
                    EventHandler eh = null;
                    eh = (s, args) =>
                    {
                        sb.Stop();
                        sb.Completed -= eh;
                    };
                    sb.Completed += eh;
                    sb.Begin();
                }
                // Writes the prompt and focuses the box; MovieDetailsEdit_GotFocus then selects it
                // all, so typing replaces the prompt.
                MovieDetailsEdit.Text = "Enter Lendee Name";
                MovieDetailsEdit.SelectionStart = 0;
                MovieDetailsEdit.Focus();
            }
        }

        private void MovieDeatilsEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            // Slides the lendee box shut, then collapses it and writes back the original Height
            // (anim.From) before Stop, so the next open animation reads its full height again.
            DoubleAnimation anim = new DoubleAnimation();
            anim.From = MovieDetailsEdit.Height;
            anim.To = 0;
            anim.Duration = TimeSpan.FromSeconds(0.3);
            anim.AutoReverse = false; // Important!
            // Do not set a target object as it will be set on the storyboard.
            Storyboard.SetTargetProperty(anim, new PropertyPath(TextBox.HeightProperty));
            // Set the target of the animation.
            Storyboard.SetTarget(anim, MovieDetailsEdit);
            //Make a new Storyboard and set its children. Begin it.
            Storyboard sb = new Storyboard();
            sb.Children.Add(anim);
            EventHandler eh = null;
            eh = (s, args) =>
            {
                MovieDetailsEdit.Visibility = Visibility.Collapsed;
                MovieDetailsEdit.Height = (double)anim.From;
                sb.Stop();
                sb.Completed -= eh;
            };
            sb.Completed += eh;
            sb.Begin();
        }

        private void MovieDeatilsEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the loan by appending the lendee. For example, "Owned" with "X" gives
            // "Owned - Lent To X", and the button becomes "return". Any other key leaves the
            // status alone.
            if (e.Key == Key.Enter)
            {
                MovieDetailsEdit.Visibility = Visibility.Collapsed;
                ApplicationBarIconButton LendButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
                LendButton.IconUri = new Uri("/icons/appbar.clshare.rest.png", UriKind.Relative);
                LendButton.Text = "return";
                String status = App.MovieDetailsViewModel.CurrentMovieDetails.Status + " - Lent To " + MovieDetailsEdit.Text;
                App.MovieDetailsViewModel.CurrentMovieDetails.Status = status;
                App.MovieDetailsViewModel.Status = status;
                if (MyMovieIndex != -1)
                {
                    App.MainViewModel.MyMovies[MyMovieIndex].Status = status;
                    //Status string required for overview panel
                    String status1 = App.MovieDetailsViewModel.CurrentMovieDetails.Status; ;
                    String status2 = App.MovieDetailsViewModel.CurrentMovieDetails.Status; ;
                    // Same split as in FormatCheckbox_Click. For example, with "DVD" the overview
                    // line reads "Owned - DVD - Lent To X".
                    if (status1.IndexOf("Lent") != -1)
                    {
                        int index = status1.IndexOf("Lent");
                        status1 = status1.Remove(index - 3);
                        status2 = status2.Remove(0, index);
                    }
                    else
                        status2 = "";

                    String str = status1 + " - " + App.MovieDetailsViewModel.CurrentMovieDetails.Format;
                    if (status2.Length > 0)
                        str += " - " + status2;

                    App.MainViewModel.MyMoviesUI[MyMovieIndex].DescLine1 = str;
                }     
            }
        }

        private void MovieDetailsEdit_GotFocus(object sender, RoutedEventArgs e)
        {
            MovieDetailsEdit.SelectAll();
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            // In trial mode a save is refused once the collection already holds 30 movies. The
            // user is offered the store page instead, and nothing is added.
            const int saveLimit = 30;
            if (App.IsTrial() && App.MainViewModel.MovieDetailsSave.Count >= saveLimit)
            {
                //Show marketplace task if trial mode
                String msg = "Trial mode only allows for collection sizes up to " + saveLimit +
                    " movies. Purchase the full version to expand your collection further. Would you" +
                    " like to purchase the full version of My Movie Database now?";
                if (MessageBox.Show(msg, "Trial Mode Limit Reached", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    MarketplaceDetailTask marketPlaceTask = new MarketplaceDetailTask();
                    // Next 2 lines will bring up the app in the market place
                    marketPlaceTask.ContentIdentifier = "YOUR_MARKETPLACE_APP_ID";
                    marketPlaceTask.ContentType = MarketplaceContentType.Applications;
                    marketPlaceTask.Show();
                }

            }
            else
            {
                // Adds the current movie and saves it, then remembers its format as the default
                // for the next unsaved movie (see OnNavigatedTo), and returns to the previous
                // page.
                My_MovieDB.MovieDetails Movie = App.MovieDetailsViewModel.CurrentMovieDetails;           
                
                App.MainViewModel.AddMovie(Movie, true);
                App.Save();
                App.MovieDetailsViewModel.FormatSettings = Movie.Format;
                NavigationService.GoBack();
            }
        }

    }
        #endregion
}
