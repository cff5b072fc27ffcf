/*
 * Holds the bindable view models for the movie details page and the poster grid, and each one
 * raises PropertyChanged only when a setter receives a different value. MovieDetailsViewModel
 * copies a MovieDetails object into display properties and rebuilds the format and status toggle
 * lists from it. Saving and restoring transient page state is chained: the poster grid model's
 * Write and Read call the details model's, which first call the main and search results models and
 * then handle their own entries under fixed keys. Each Read removes the keys it used, and
 * SetCurrentMovieDetails is rerun on restore so that bound properties and lists are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace My_MovieDB
{
    /// <summary>
    /// One row of the poster grid with three image slots, which the poster grid page fills in the
    /// order 1, 2, 3 before adding the row to MoviePosterRows.
    /// </summary>
    public class MoviePosterGridRow : INotifyPropertyChanged
    {
        public BitmapImage MoviePoster1
        {
            get { return moviePoster1; }
            set
            {
                // Compared by reference, so assigning the same BitmapImage again raises no change
                // event.
                if (value != moviePoster1)
                {
                    moviePoster1 = value;
                    NotifyPropertyChanged("MoviePoster1");
                }
            }
        }

        public BitmapImage MoviePoster2
        {
            get { return moviePoster2; }
            set
            {
                if (value != moviePoster2)
                {
                    moviePoster2 = value;
                    NotifyPropertyChanged("MoviePoster2");
                }
            }
        }

        public BitmapImage MoviePoster3
        {
            get { return moviePoster3; }
            set
            {
                if (value != moviePoster3)
                {
                    moviePoster3 = value;
                    NotifyPropertyChanged("MoviePoster3");
                }
            }
        }

        private BitmapImage moviePoster1;
        private BitmapImage moviePoster2;
        private BitmapImage moviePoster3;


        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed on another thread
            // between the null check and the call cannot cause a call on null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Shared page model for the poster grid: the page binds MoviePosterRows and fills it as
    /// posters arrive, and MyMovieIndex points into the main view model's MyMovies and MyMoviesUI
    /// lists.
    /// </summary>
    public class MoviePosterGridViewModel : INotifyPropertyChanged
    {
        public MoviePosterGridViewModel()
        {
            this.MoviePosterRows = new ObservableCollection<MoviePosterGridRow>();
            // The grid page tests for -1 and, when it finds it, updates only the current details
            // and not the main lists.
            this.MyMovieIndex = -1; 
            this.Reactivated = false;
        }

        public ObservableCollection<MoviePosterGridRow> MoviePosterRows { get; private set; }

 
        public int MyMovieIndex;
        public bool Reactivated;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // current state NEEDS to be restored
        public void WriteNonPersistentData(IDictionary<string, object> currentState)
        {
            // Saves the whole chain first, because the details model in turn saves the main and
            // search results models. IDictionary.Add throws on an existing key, so this runs once
            // per state dictionary unless a Read has removed the earlier entries.
            App.MovieDetailsViewModel.WriteNonPersistentData(currentState);
            currentState.Add("moviePosterGrid_MyMovieIndex", MyMovieIndex);
        }

        public void ReadNonPersistentData(IDictionary<string, object> currentState)
        {
            // Restores in the same order as the write, before reading this model's own key.
            App.MovieDetailsViewModel.ReadNonPersistentData(currentState);
            if (currentState.ContainsKey("moviePosterGrid_MyMovieIndex"))
            {
                MyMovieIndex = (int)currentState["moviePosterGrid_MyMovieIndex"];
                // The key is removed once it is read, so a second Read on the same dictionary
                // keeps the current index.
                currentState.Remove("moviePosterGrid_MyMovieIndex");
            }

            // Set even when no saved index was found.
            this.Reactivated = true;
        }
    }

    /// <summary>
    /// One entry of the format or status list: Text is one of the known format or status strings,
    /// and Active tells whether the current movie's value contains it.
    /// </summary>
    public class CollectionInfoViewModel : INotifyPropertyChanged
    {
        public bool Active
        {
            get { return active; }
            set
            {
                if (value != active)
                {
                    active = value;
                    NotifyPropertyChanged("Active");
                }
            }
        }

        public string Text
        {
            get { return text; }
            set
            {
                if (value != text)
                {
                    text = value;
                    NotifyPropertyChanged("Text");
                }
            }
        }

        private bool active;
        private string text;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Four flags saved and restored together with the details page state under a single key; all
    /// of them start false.
    /// </summary>
    public class ReactivateData
    {
        public ReactivateData()
        {
            statusExpanded = false;
            formatExpanded = false;
            starsExpanded = false;
            summaryExpanded = false;
        }
        public bool statusExpanded;
        public bool formatExpanded;
        public bool starsExpanded;
        public bool summaryExpanded;
    }

    public class MovieDetailsViewModel : INotifyPropertyChanged
    {
        public MovieDetailsViewModel()
        {
            this.MovieFormats = new ObservableCollection<CollectionInfoViewModel>();
            this.MovieStatuses = new ObservableCollection<CollectionInfoViewModel>();
            this.ReactivatedData = new ReactivateData();
            // Starts at the first known format string and is later replaced by the saved value in
            // ReadNonPersistentData.
            this.FormatSettings = MovieDetails.MovieFormatStrings[0];
        }

        public string Status
        {
            get { return status; }
            set
            {
                if (value != status)
                {
                    status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }

        public string Format
        {
            get { return format; }
            set
            {
                if (value != format)
                {
                    format = value;
                    NotifyPropertyChanged("Format");
                }
            }
        }

        public BitmapImage Poster
        {
            get { return poster; }
            set
            {
                if (value != poster)
                {
                    poster = value;
                    NotifyPropertyChanged("Poster");
                }
            }
        }

        public string Name
        {
            get { return name; }
            set
            {
                if (value != name)
                {
                    name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public string Rating
        {
            get { return rating; }
            set
            {
                if (value != rating)
                {
                    rating = value;
                    NotifyPropertyChanged("Rating");
                }
            }
        }

        public string ReleaseYear
        {
            get { return releaseYear; }
            set
            {
                if (value != releaseYear)
                {
                    releaseYear = value;
                    NotifyPropertyChanged("ReleaseYear");
                }
            }
        }

        public string Runtime
        {
            get { return runtime; }
            set
            {
                if (value != runtime)
                {
                    runtime = value;
                    NotifyPropertyChanged("Runtime");
                }
            }
        }

        public string Certification
        {
            get { return certification; }
            set
            {
                if (value != certification)
                {
                    certification = value;
                    NotifyPropertyChanged("Certification");
                }
            }
        }

        public string Categories
        {
            get { return categories; }
            set
            {
                if (value != categories)
                {
                    categories = value;
                    NotifyPropertyChanged("Categories");
                }
            }
        }

        public string Director
        {
            get { return director; }
            set
            {
                if (value != director)
                {
                    director = value;
                    NotifyPropertyChanged("Director");
                }
            }
        }

        public string Actors
        {
            get { return actors; }
            set
            {
                if (value != actors)
                {
                    actors = value;
                    NotifyPropertyChanged("Actors");
                }
            }
        }

        public string Summary
        {
            get { return summary; }
            set
            {
                if (value != summary)
                {
                    summary = value;
                    NotifyPropertyChanged("Summary");
                }
            }
        }

        public string Notes
        {
            get { return notes; }
            set
            {
                if (value != notes)
                {
                    notes = value;
                    NotifyPropertyChanged("Notes");
                }
            }
        }

        public string IMDB
        {
            get { return imdb; }
            set
            {
                if (value != imdb)
                {
                    imdb = value;
                    NotifyPropertyChanged("IMDB");
                }
            }
        }

        private string status;
        private string format;
        private BitmapImage poster;
        private string name;
        private string rating;
        private string releaseYear;
        private string runtime;
        private string certification;
        private string categories;
        private string director;
        private string actors;
        private string summary;
        private string notes;
        private string imdb;

        public ObservableCollection<CollectionInfoViewModel> MovieFormats { get; private set; }
        public ObservableCollection<CollectionInfoViewModel> MovieStatuses { get; private set; }

        /// <summary>
        /// Copies every display field from details and then rebuilds both toggle lists from
        /// scratch. details.Format and details.Status must not be null, because IndexOf is called
        /// on them.
        /// </summary>
        public void SetCurrentMovieDetails(MovieDetails details)
        {
            this.Status = details.Status;
            this.Format = details.Format;
            this.Poster = details.GetPoster();
            this.Name = details.Name;
            // The rating is shown in parentheses, so "7.5" becomes "(7.5)", and a null rating
            // gives "()".
            this.Rating = "(" + details.Rating + ")";
            this.ReleaseYear = details.Release;
            this.Runtime = details.Runtime;
            this.Certification = details.Certification;
            this.Categories = details.Category;
            this.Director = details.Director;
            this.Actors = details.Actors;
            this.Summary = details.Summary;
            this.Notes = details.Notes;
            this.IMDB = details.IMDB_ID;
            this.CurrentMovieDetails = details;

            // Adds one entry per known format string, in the order of MovieFormatStrings. Matching
            // is by substring, so a Format that holds several names marks each name found anywhere
            // in it as active.
            this.MovieFormats.Clear();
            foreach (string formatString in MovieDetails.MovieFormatStrings)
            {
                int formatIndex = CurrentMovieDetails.Format.IndexOf(formatString);
                this.MovieFormats.Add(new CollectionInfoViewModel { Text = formatString, Active = (formatIndex != -1) });
            }

            // Statuses are matched the same way against details.Status.
            this.MovieStatuses.Clear();
            foreach (string statusString in MovieDetails.MovieStatusStrings)
            {
                int statusIndex = CurrentMovieDetails.Status.IndexOf(statusString);
                this.MovieStatuses.Add(new CollectionInfoViewModel { Text = statusString, Active = (statusIndex != -1) });
            }
        }

        public string FormatSettings;
        /// <summary>
        /// Set by SetCurrentMovieDetails; the poster grid reads its TMDB_ID and writes the chosen
        /// poster back to it.
        /// </summary>
        public MovieDetails CurrentMovieDetails;
        public bool IsDataLoaded { get; private set; }
        public ReactivateData ReactivatedData;
        public TextBox NotesTextBox;

        /// <summary>
        /// Only marks the model as loaded and fetches nothing.
        /// </summary>
        public void LoadData()
        {
            this.IsDataLoaded = true;
        }

        // current state NEEDS to be restored
        public void WriteNonPersistentData(IDictionary<string, object> currentState)
        {
            // The main and search results models are saved before this model's three entries, and
            // Add throws if any of these keys is already in the dictionary.
            App.MainViewModel.WriteNonPersistentData(currentState);
            App.SearchResultsViewModel.WriteNonPersistentData(currentState);

            currentState.Add("moviedetails_reactivateddata", ReactivatedData);
            currentState.Add("CurrentMovieDetails", CurrentMovieDetails);
            currentState.Add("FormatSettings", FormatSettings);
        }

        public void ReadNonPersistentData(IDictionary<string, object> currentState)
        {
            App.MainViewModel.ReadNonPersistentData(currentState);
            App.SearchResultsViewModel.ReadNonPersistentData(currentState);

            if (currentState.ContainsKey("moviedetails_reactivateddata"))
            {
                // The saved object replaces the one made in the constructor.
                this.ReactivatedData = (ReactivateData)currentState["moviedetails_reactivateddata"];
                currentState.Remove("moviedetails_reactivateddata");
            }

            if (currentState.ContainsKey("CurrentMovieDetails"))
            {
                MovieDetails cmd = (MovieDetails)currentState["CurrentMovieDetails"];
                // Restoring goes through SetCurrentMovieDetails and not only the field, so every
                // bound property and both toggle lists show the restored movie.
                SetCurrentMovieDetails(cmd);
                currentState.Remove("CurrentMovieDetails");
            }

            if (currentState.ContainsKey("FormatSettings"))
            {
                this.FormatSettings = (string)currentState["FormatSettings"];
                currentState.Remove("FormatSettings");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
