/*
 * Keeps the user's movie collection in three stores that are edited together. MovieDetailsSave
 * holds every movie and is the list written to isolated storage under "Movies". MyMovies holds the
 * movies the current filter lets through, and MyMoviesUI holds a view model at the same index as
 * each MyMovies entry for binding. Movies the filter hides move, with their view models, into
 * FilteredMovies and move back when a looser filter matches them. Load (through LoadData) fills
 * the stores from storage and comes before filtering, and the search box and filter state are
 * carried across page deactivation by the Write/ReadNonPersistentData pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Phone.Shell;
using System.Windows.Controls;

namespace My_MovieDB
{
    /// <summary>
    /// Pairs a hidden movie's details with the view model it had in MyMoviesUI, so SetFilterText
    /// can put both back at a matching index without rebuilding the description strings or the
    /// poster.
    /// </summary>
    public class FilteredMovieData
    {
        public MovieViewModel viewModel;
        public MovieDetails details;
    }

    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The stores start empty, and FilterText starts as the placeholder prompt, which
        /// SetFilterText treats as no filter, so nothing is hidden until a real term arrives.
        /// </summary>
        public MainViewModel()
        {
            MyMoviesUI = new ObservableCollection<MovieViewModel>();
            FilteredMovies = new List<FilteredMovieData>();
            MyMovies = new List<MovieDetails>();
            MovieDetailsSave = new List<MovieDetails>();

            SearchBoxExpanded = false;
            SearchText = "";

            FilterText = "Enter Filter Term(s)";
        }

        /// <summary>
        /// Visible movies: index i here and index i in MyMoviesUI describe the same movie, and
        /// every insert or removal below touches both lists at the same index to keep that true.
        /// </summary>
        public List<MovieDetails> MyMovies;
        public List<FilteredMovieData> FilteredMovies;
        /// <summary>
        /// Every movie, hidden or not; its indices differ from those of MyMovies whenever a filter
        /// hides something.
        /// </summary>
        public List<MovieDetails> MovieDetailsSave;

        /// <summary>
        /// A collection for ItemViewModel objects.
        /// </summary>
        public ObservableCollection<MovieViewModel> MyMoviesUI
        {
            get;
            private set;
        }

        // For search box text : - <
        public TextBox SearchBox;
        public bool SearchBoxExpanded;
        private string searchText;
        /// <summary>
        /// The setter raises PropertyChanged only when the value actually changes, so setting the
        /// same text again does not notify bindings.
        /// </summary>
        public string SearchText
        {
            get
            {
                return searchText;
            }
            set
            {
                if (value != searchText)
                {
                    searchText = value;
                    NotifyPropertyChanged("SearchText");
                }
            }
        }
        // For search box text : - >

        // For the text to filter movies by
        public string FilterText;
        public SearchEditTypes SearchEditType;

        /// <summary>
        /// RemoveMovie uses these two without a null check, so they must be set before a movie is
        /// removed; AddMovie and the end of SetFilterText skip them while null.
        /// </summary>
        public TextBlock MovieListBegin;
        public TextBlock FilterNoResults;

        /// <summary>
        /// Builds a view model for details and adds it to all three stores. With NewMovie true,
        /// each list gets the movie at the index GetInsertIndex picks and the full list is saved at
        /// once. With NewMovie false, it is appended and nothing is saved, which is how Load
        /// replays stored movies in their stored order. The movie goes into MyMovies whatever the
        /// current filter is.
        /// </summary>
        public void AddMovie(MovieDetails details, bool NewMovie = true)
        {
            // First create description strings
            string MovieDescLine1 = "N/A";
            // Release and category share one line: Release "R" with Category "C" gives "(R) - C",
            // a category alone gives just "C", and neither leaves "N/A".
            if (details.Release.Length > 0)
            {
                MovieDescLine1 = "(" + details.Release + ")";
                if (details.Category.Length > 0)
                    MovieDescLine1 = MovieDescLine1 + " - " + details.Category;
            }
            else if (details.Category.Length > 0)
                MovieDescLine1 = details.Category;
            string DetailsStatus = details.Status;
            string MovieDescLine2 = details.Status;
            // The part of Status from "Lent" on becomes a separate piece, and the part before
            // loses a three-character separator: "Owned - Lent" gives LentIndex 8, DetailsStatus
            // "Owned" and MovieDescLine2 "Lent". Remove(LentIndex - 3) needs at least three
            // characters before "Lent".
            if (DetailsStatus.IndexOf("Lent") != -1)
            {
                int LentIndex = DetailsStatus.IndexOf("Lent");
                DetailsStatus = DetailsStatus.Remove(LentIndex - 3);
                MovieDescLine2 = MovieDescLine2.Remove(0, LentIndex);
            }
            else
                MovieDescLine2 = "";
            // With Format "DVD" the example gives "Owned - DVD - Lent", and without a lent part
            // just "Owned - DVD". This status line becomes DescLine1 and the release/category line
            // becomes DescLine2.
            string MovieDescLine3 = DetailsStatus + " - " + details.Format;
            if (MovieDescLine2.Length > 0)
                MovieDescLine3 = MovieDescLine3 + " - " + MovieDescLine2;

            MovieViewModel newMovie = new MovieViewModel()
            {
                ID = details.TMDB_ID,
                Name = details.Name,
                DescLine1 = MovieDescLine3,
                DescLine2 = MovieDescLine1
            };
            // The stored poster bytes are decoded into a BitmapImage, so Poster must be non-null
            // here, since MemoryStream rejects a null buffer.
            using (MemoryStream imageStream = new MemoryStream(details.Poster))
            {
                newMovie.Poster = new BitmapImage();
                newMovie.Poster.SetSource(imageStream);
            }

            if (NewMovie)
            {
                // The index is taken from MyMovies, which is the filtered list. MovieDetailsSave
                // holds every movie, so it gets its own index.
                int InsertIndex = details.GetInsertIndex(MyMovies);
                MyMoviesUI.Insert(InsertIndex, newMovie);
                MyMovies.Insert(InsertIndex, details);
                MovieDetailsSave.Insert(details.GetInsertIndex(MovieDetailsSave), details);

                App.SetIsolatedValue("Movies", MovieDetailsSave);
            }
            else
            {
                MyMoviesUI.Add(newMovie);
                MyMovies.Add(details);
                MovieDetailsSave.Add(details);
            }

            // Any added movie means the collection is no longer empty, so the empty-list prompt is
            // hidden.
            if (MovieListBegin != null)
                MovieListBegin.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Linear search of the full list by TMDB_ID that returns the first match or -1; its result
        /// is the SaveMovieIndex that RemoveMovie expects.
        /// </summary>
        public int GetMovieSaveIndexFromID(string MovieID)
        {
            for (int i = 0; i < MovieDetailsSave.Count; i++)
            {
                if (MovieDetailsSave[i].TMDB_ID == MovieID)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The same search over the visible list only, so a movie hidden by the filter gives -1;
        /// its result is the MovieIndex that RemoveMovie expects.
        /// </summary>
        public int GetMovieIndexFromID(string MovieID)
        {
            for (int i = 0; i < MyMovies.Count; i++)
            {
                if (MyMovies[i].TMDB_ID == MovieID)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// MovieIndex addresses MyMoviesUI and MyMovies, and SaveMovieIndex addresses
        /// MovieDetailsSave; the two differ while a filter hides earlier movies, so callers look
        /// each one up separately.
        /// </summary>
        public void RemoveMovie(int MovieIndex, int SaveMovieIndex)
        {
            MyMoviesUI.RemoveAt(MovieIndex);
            MyMovies.RemoveAt(MovieIndex);
            MovieDetailsSave.RemoveAt(SaveMovieIndex);

            // This needs to be after deletion of MyMoviesUI and MyMovies
            App.SetIsolatedValue("Movies", MovieDetailsSave);

            // If the removed movie was the last visible one but others are still hidden, the
            // no-results message is shown; if the collection is now empty, the empty-list prompt
            // comes back.
            if (MyMovies.Count == 0 && MovieDetailsSave.Count > 0)
            {
                FilterNoResults.Text = "No results found for \"" + FilterText + "\".";
                FilterNoResults.Visibility = Visibility.Visible;
            }
            else if (MovieDetailsSave.Count == 0)
                MovieListBegin.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns true when some movies are hidden. Text that does not hold the last text may be
        /// looser, so hidden movies are rechecked. Text that holds it only removes movies.
        /// </summary>
        public bool SetFilterText(string FilterText)
        {
            // The same text changes nothing, so the answer is just whether anything is hidden.
            // Otherwise, going from "star" to "sta" counts as looser, because "sta" does not
            // contain "star", so hidden movies are rechecked; going to "stars" contains "star", so
            // they are not.
            if (this.FilterText == FilterText)
                return FilteredMovies.Count > 0;

            // Hidden movies lack the last text, so text that holds it matches none of them; any
            // other text rechecks them.
            bool MorePermissive = (FilterText.ToLower().IndexOf(this.FilterText.ToLower()) == -1); // True if the new string does not hold the last one

            // Set the new filter
            this.FilterText = FilterText;

            // The placeholder means no filter: each hidden movie goes back at the index
            // GetInsertIndex picks in the current MyMovies, and the hidden list is emptied.
            if (FilterText == "Enter Filter Term(s)")
            {
                // Reset everything
                foreach (FilteredMovieData movie in FilteredMovies)
                {
                    // The same index is used for MyMoviesUI and MyMovies, so the two stay aligned.
                    int InsertIndex = movie.details.GetInsertIndex(MyMovies);
                    MyMoviesUI.Insert(InsertIndex, movie.viewModel);
                    MyMovies.Insert(InsertIndex, movie.details);
                }

                FilterNoResults.Visibility = Visibility.Collapsed;

                FilteredMovies.Clear();

                return false;
            }

            // Otherwise, actually filter the list
            string lowerString = FilterText.ToLower();
            // If a movie doesn't contain the filtered text, remove it
            List<int> IndeciesToModify = new List<int>();
            // Indices are gathered first and removed afterwards, because removing from MyMovies
            // while the foreach walks it would make the enumeration throw. MovieNum doubles as the
            // index into MyMoviesUI.
            int MovieNum = 0;
            // An empty term is found at index 0 of any string, so an empty filter hides nothing in
            // this pass.
            foreach (MovieDetails movie in MyMovies)
            {
                // First filter out the non-matching movies
                if (movie.FilterString.IndexOf(lowerString) == -1)
                {
                    FilteredMovieData NewMovie = new FilteredMovieData();
                    NewMovie.viewModel = MyMoviesUI[MovieNum];
                    NewMovie.details = movie;
                    FilteredMovies.Add(NewMovie);

                    IndeciesToModify.Add(MovieNum);
                }
                MovieNum++;
            }

            // Remove the un-needed data
            int NumIndeciesRemoved = 0;
            // The indices are ascending, and each removal shifts later items one place left, so
            // the number already removed is subtracted: hiding indices 1 and 3 removes at 1 and
            // then at 2.
            foreach (int indecies in IndeciesToModify)
            {
                MyMoviesUI.RemoveAt(indecies - NumIndeciesRemoved);
                MyMovies.RemoveAt(indecies - NumIndeciesRemoved);

                NumIndeciesRemoved++;
            }
            IndeciesToModify.Clear();

            // Unfilter any movies if the filter was changed to be more permissive
            if (MorePermissive)
            {
                // Every hidden movie is rechecked, including the ones just hidden, which cannot
                // match. Matches go back into both visible lists at one index, and their positions
                // in FilteredMovies are noted.
                MovieNum = 0;
                foreach (FilteredMovieData filteredMovie in FilteredMovies)
                {
                    if ((lowerString.Length == 0) || filteredMovie.details.FilterString.IndexOf(lowerString) != -1)
                    {
                        int InsertIndex = filteredMovie.details.GetInsertIndex(MyMovies);

                        MyMoviesUI.Insert(InsertIndex, filteredMovie.viewModel);
                        MyMovies.Insert(InsertIndex, filteredMovie.details);
                        IndeciesToModify.Add(MovieNum);
                    }
                    MovieNum++;
                }

                // Remove the un-needed data
                NumIndeciesRemoved = 0;
                // The same shifted-index removal as above, now taking the restored movies out of
                // FilteredMovies.
                foreach (int indecies in IndeciesToModify)
                {
                    FilteredMovies.RemoveAt(indecies - NumIndeciesRemoved);
                    NumIndeciesRemoved++;
                }
                IndeciesToModify.Clear();
            }

            // The message appears only when the collection has movies but none pass, and it is
            // hidden once anything is visible; with an empty collection it is left as it was.
            if (FilterNoResults != null)
            {
                if (MyMovies.Count == 0 && MovieDetailsSave.Count > 0)
                {
                    FilterNoResults.Text = "No results found for \"" + FilterText + "\".";
                    FilterNoResults.Visibility = Visibility.Visible;
                }
                else if (MyMovies.Count > 0)
                    FilterNoResults.Visibility = Visibility.Collapsed;
            }

            return FilteredMovies.Count > 0;
        }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Load clears and refills everything, so calling this again reloads from storage;
        /// IsDataLoaded only records that it has run.
        /// </summary>
        public void LoadData()
        {
            // Load gets called to reload page
            Load();

            // Indicates no need to prepare the data again as it has been loaded
            IsDataLoaded = true;
        }

        /// <summary>
        /// Rebuilds the three stores from the list saved under "Movies"; with nothing saved they
        /// stay empty.
        /// </summary>
        public void Load()
        {
            // Clear the databases
            MyMoviesUI.Clear();
            MyMovies.Clear();
            MovieDetailsSave.Clear();

            List<MovieDetails> TempDetailsList = (List<MovieDetails>)App.GetIsolatedValue("Movies");
            if (TempDetailsList == null)
                return;

            List<MovieDetails> AddedDetails = new List<MovieDetails>();
            // Movies with no FilterString get one built before they are shown, so that
            // SetFilterText can match them; AddMovie then appends each in stored order without
            // saving.
            for (int i = 0; i < TempDetailsList.Count; i++)
            {
                AddedDetails.Add(TempDetailsList[i]);
                // Upgrade the movie data to support filtering
                if (AddedDetails[i].FilterString == null || AddedDetails[i].FilterString.Length == 0)
                    AddedDetails[i].SetupFilterString();
            }

            // Iterate through every one, adding in to the UI
            foreach (MovieDetails movie in AddedDetails)
                AddMovie(movie, false);

            // Now upgrade only version 1.2.1, not 1.3
            double CurrentSaveVersion = double.Parse(App.CurrentSaveVersion, System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo);
            // Both version strings are parsed with the invariant culture, so a decimal point reads
            // the same whatever the phone's region.
            double SaveVersion = double.Parse(App.SaveVersion, System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo);
            // Under this condition every movie is placed again with GetInsertIndex and the result
            // is saved, so the stored order matches the insert order the rest of the class uses.
            if (App.SaveVersion == "1.2" && CurrentSaveVersion < SaveVersion)
            {
                // Just reset all the movie data, then run a save
                List<FilteredMovieData> CopyMovies = new List<FilteredMovieData>();
                // No filter has run yet, so MyMovies, MyMoviesUI and MovieDetailsSave hold the
                // same movies in the same order, which is why one count and one insert index serve
                // all three.
                for (int i = 0; i < MovieDetailsSave.Count; i++)
                {
                    FilteredMovieData data = new FilteredMovieData();
                    data.details = MyMovies[i];
                    data.viewModel = MyMoviesUI[i];
                    CopyMovies.Add(data);
                }
                MyMovies.Clear();
                MyMoviesUI.Clear();
                MovieDetailsSave.Clear();
                foreach (FilteredMovieData data in CopyMovies)
                {
                    int InsertIndex = data.details.GetInsertIndex(MyMovies);
                    MyMovies.Insert(InsertIndex, data.details);
                    MyMoviesUI.Insert(InsertIndex, data.viewModel);
                    MovieDetailsSave.Insert(InsertIndex, data.details);
                }

                App.SetIsolatedValue("Movies", MovieDetailsSave);
                App.Save();
            }
        }

        /// <summary>
        /// Without a SearchBox, the box is recorded as closed and the last SearchText is kept.
        /// Dictionary.Add throws on an existing key, so the dictionary must not already hold these
        /// four keys.
        /// </summary>
        public void WriteNonPersistentData(IDictionary<string, object> currentState)
        {
            // Don't try to preserve the dialog
            SearchBoxExpanded = false;
            if (SearchBox != null)
            {
                SearchBoxExpanded = SearchBox.Visibility == Visibility.Visible;
                SearchText = SearchBox.Text;
            }
            currentState.Add("searchBoxExpanded", SearchBoxExpanded);
            currentState.Add("searchText", SearchText);
            currentState.Add("SearchEditType", SearchEditType);
            currentState.Add("FilterText", FilterText);
        }

        /// <summary>
        /// Each key found is applied and then removed, so a second read of the same dictionary does
        /// not apply it twice. FilterText goes through SetFilterText, which hides movies already in
        /// MyMovies, so Load should have run first.
        /// </summary>
        public void ReadNonPersistentData(IDictionary<string, object> currentState)
        {
            if (currentState.ContainsKey("searchBoxExpanded"))
            {
                SearchBoxExpanded = (bool)currentState["searchBoxExpanded"];
                currentState.Remove("searchBoxExpanded");
            }
            if (currentState.ContainsKey("searchText"))
            {
                SearchText = (string)currentState["searchText"];
                currentState.Remove("searchText");
            }
            if (currentState.ContainsKey("SearchEditType"))
            {
                SearchEditType = (SearchEditTypes)currentState["SearchEditType"];
                currentState.Remove("SearchEditType");
            }
            if (currentState.ContainsKey("FilterText"))
            {
                string filterText = (string)currentState["FilterText"];
                currentState.Remove("FilterText");
                SetFilterText(filterText);
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify Silverlight that a property has changed.
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the event to a local first means a handler removed on another thread between
            // the check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
