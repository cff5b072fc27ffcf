/*
 * Collects movie search results and fills their posters in the background. AddMovie parses each
 * result's XML into a MovieDetails, inserts it into SearchResults and starts the BackgroundWorker
 * if it is idle. The worker repeatedly takes a movie with no poster, gives it a poster from a
 * download or from App.DefaultEmptyImage, and then queues a view model into SearchResultsUI on the
 * UI thread. AddMovie, the worker and its completion handler read or change the list under its own
 * lock, and Cancelled stops further work. Page state keeps SearchResults and rebuilds
 * SearchResultsUI from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Phone.Shell;

namespace My_MovieDB
{
    public class SearchResultsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Held at the index GetInsertIndex picks; SearchResultsUI gets an entry for a movie only
        /// once the worker has given that movie a poster, so the two lists can differ in length and
        /// order.
        /// </summary>
        public List<MovieDetails> SearchResults;
        public BackgroundWorker MoviePosterDownloader;
        /// <summary>
        /// When SearchResultsUI reaches this count, the progress bar and application bar are
        /// hidden; ProcessingDone is also computed against it.
        /// </summary>
        public int NumSearchResults;
        public ProgressBar SearchingProgressBar;
        public IApplicationBar ApplicationBar;

        // For navigating from one page to another
        public bool Reactivated;
        /// <summary>
        /// Reactivated is set once saved results are restored; Cancelled is checked by AddMovie,
        /// the worker, its restart handler and the UI insert.
        /// </summary>
        public bool Cancelled;
        public bool ProcessingDone;

        /// <summary>
        /// A collection for ItemViewModel objects.
        /// </summary>
        public ObservableCollection<MovieViewModel> SearchResultsUI
        {
            get;
            private set;
        }

        public SearchResultsViewModel()
        {
            SearchResultsUI = new ObservableCollection<MovieViewModel>();
            SearchResults = new List<MovieDetails>();

            Reactivated = false;
            Cancelled = false;
            ProcessingDone = false;

            MoviePosterDownloader = new BackgroundWorker();
            // Runs on a worker thread and loops until no movie lacks a poster or Cancelled is seen
            // while waiting. Each pass handles one movie fully, a poster and then a queued UI
            // insert, before it picks the next.
            MoviePosterDownloader.DoWork += (dws, dwe) =>
            {
                // Find the next movie with no poster
                while (true)
                {
                    MovieDetails details = null;
                    // The loop has no break, so it picks the last movie that still has no poster.
                    // AddMovie inserts from another thread, so the list is read under its lock.
                    lock (SearchResults)
                    {
                        for (int i = 0; i < SearchResults.Count; i++)
                        {
                            if (SearchResults[i].Poster == null)
                                details = SearchResults[i];
                        }
                    }

                    // If no more movies left, just break
                    if (details == null)
                        return;

                    // Parse this movie for its poster
                    MovieDataAdvancedSearchParams advancedParams = new MovieDataAdvancedSearchParams();
                    // Only the first url of an images entry whose type attribute is poster is
                    // wanted; an empty string means none was found.
                    advancedParams.AttributeFilters.Add(new AttributeCompareFilter()
                    {
                        AttributeName = "type",
                        AttributeValue = "poster"
                    });
                    advancedParams.StopAfterFirstResult = true;

                    string posterURL = XMLParser.GetMovieDataString(details.XMLData,
                        "images", "url", advancedParams);

                    // If no poster is avaialble, use default cover
                    if (posterURL.Length == 0)
                    {
                        // Each movie gets its own copy of the default image bytes rather than a
                        // reference to App.DefaultEmptyImage.
                        details.Poster = new byte[App.DefaultEmptyImage.Length];
                        Buffer.BlockCopy(App.DefaultEmptyImage, 0, details.Poster, 0, details.Poster.Length);
                    }
                    else
                    {
                        // Get the stream and convert into byte array
                        Stream stream = null;
                        WebClient webClient = new WebClient();
                        bool processDone = false;
                        // The worker thread polls processDone every 100 ms until this handler sets
                        // it, which turns the asynchronous read into a blocking one; a cancelled
                        // or failed read leaves stream null, and the default image is used.
                        webClient.OpenReadCompleted += (orcs, orce) =>
                        {
                            processDone = true;
                            if (!orce.Cancelled && orce.Error == null)
                                stream = orce.Result;
                        };
                        webClient.OpenReadAsync(new Uri(posterURL, UriKind.RelativeOrAbsolute));

                        while (!processDone)
                            Thread.Sleep(100);

                        if (stream == null)
                        {
                            details.Poster = new byte[App.DefaultEmptyImage.Length];
                            Buffer.BlockCopy(App.DefaultEmptyImage, 0, details.Poster, 0, details.Poster.Length);
                        }
                        else
                        {
                            // BitmapImage is a UI object, so it is created from the stream on the
                            // dispatcher thread, and the stream is closed there after use.
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                BitmapImage image = new BitmapImage();
                                image.SetSource(stream);
                                details.SetPoster(image);
                                stream.Close();
                            });
                        }
                    }

                    // Wait until the poster is done being downloaded
                    while (details.Poster == null)
                    {
                        // On the download path Poster is not assigned on this thread, so this loop
                        // keeps polling every 100 ms; apart from Poster turning non-null, setting
                        // Cancelled is the only way out.
                        if (Cancelled)
                            return;

                        Thread.Sleep(100);
                    }

                    // Insert this movie into the UI
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // First create description strings
                        string MovieDescLine1 = "N/A";
                        // The same release/category line as the main list: "(R) - C", just the
                        // category, or "N/A"; the actors go on the second line.
                        if (details.Release.Length > 0)
                        {
                            MovieDescLine1 = "(" + details.Release + ")";
                            if (details.Category.Length > 0)
                                MovieDescLine1 = MovieDescLine1 + " - " + details.Category;
                        }
                        else if (details.Category.Length > 0)
                            MovieDescLine1 = details.Category;

                        // Get the insert index
                        int InsertIndex = details.GetInsertIndex(SearchResultsUI);
                        // First, check if cancelled
                        if (Cancelled)
                            return;

                        // Cancelled is checked after the index is taken and just before inserting,
                        // so no row is added once a search is cancelled, even if this callback was
                        // queued earlier.
                        SearchResultsUI.Insert(InsertIndex, new MovieViewModel()
                        {
                            Name = details.Name,
                            DescLine1 = MovieDescLine1,
                            DescLine2 = details.Actors,
                            Poster = details.GetPoster(),
                            ID = details.TMDB_ID
                        });

                        // If we're done with the entire process, turn off the loading bar and app bar progress
                        if (SearchResultsUI.Count == NumSearchResults)
                        {
                            // Completion is judged by count alone: with NumSearchResults at 10,
                            // the tenth inserted row hides both progress indicators.
                            if (SearchingProgressBar != null)
                                SearchingProgressBar.Visibility = Visibility.Collapsed;

                            if (ApplicationBar != null)
                                ApplicationBar.IsVisible = false;
                        }
                    });
                }
            };
            // A movie added while the worker was returning found it still busy, so a worker that
            // ended cleanly runs again while a movie has no poster.
            MoviePosterDownloader.RunWorkerCompleted += (rcs, rce) =>
            {
                lock (SearchResults)
                {
                    if (rce.Error == null && !Cancelled && SearchResults.Exists(m => m.Poster == null))
                        MoviePosterDownloader.RunWorkerAsync();
                }
            };
        }

        /// <summary>
        /// Ignored once Cancelled is set. The XML is parsed outside the lock; only the insert and
        /// the busy check are inside it, so two concurrent callers cannot both start the worker.
        /// </summary>
        public void AddMovie(string XMLMovieData)
        {
            // If cancelled, don't want to run poster downloader
            if (Cancelled)
                return;

            MovieDetails movie = new MovieDetails(XMLMovieData);
            lock (SearchResults)
            {
                int InsertIndex = movie.GetInsertIndex(SearchResults);
                SearchResults.Insert(InsertIndex, movie);
                // Run the movie poster downloader
                if (!MoviePosterDownloader.IsBusy)
                    MoviePosterDownloader.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Linear search by TMDB_ID that returns the first match or -1; the index refers to
        /// SearchResults, not to SearchResultsUI.
        /// </summary>
        public int GetMovieIndexFromID(string MovieID)
        {
            for (int i = 0; i < SearchResults.Count; i++)
            {
                if (SearchResults[i].TMDB_ID == MovieID)
                    return i;
            }

            return -1;
        }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Only sets the flag; results arrive through AddMovie, not through a load here.
        /// </summary>
        public void LoadData()
        {
            // Indicates no need to prepare the data again as it has been loaded
            IsDataLoaded = true;
        }

        /// <summary>
        /// Only SearchResults, Cancelled and ProcessingDone are stored, and Dictionary.Add throws
        /// if any of these keys is already present.
        /// </summary>
        public void WriteNonPersistentData(IDictionary<string, object> currentState)
        {
            // Don't preserve the UI since it is slow
            // However, we can represerve the non-UI portion
            currentState.Add("SearchResults", SearchResults);
            currentState.Add("Cancelled", Cancelled);
            // && binds tighter than ||, so done means every expected result is shown with a
            // nonzero expectation, or the search was cancelled: 5 of 5 shown gives true, and 0 of
            // 0 gives false unless cancelled.
            ProcessingDone = SearchResultsUI.Count == NumSearchResults && NumSearchResults != 0 || Cancelled;
            currentState.Add("ProcessingDone", ProcessingDone);
        }

        /// <summary>
        /// Replaces SearchResults with the saved list. Movies that already had a poster get a view
        /// model at once, and the first movie without one starts the worker, which then finds the
        /// rest itself.
        /// </summary>
        public void ReadNonPersistentData(IDictionary<string, object> currentState)
        {
            if (currentState.ContainsKey("SearchResults"))
            {
                SearchResults = (List<MovieDetails>)currentState["SearchResults"];
                currentState.Remove("SearchResults");

                foreach (MovieDetails details in SearchResults)
                {
                    if (details.Poster == null)
                    {
                        // IsBusy keeps later movies without a poster from starting the worker a
                        // second time while it runs.
                        if (!MoviePosterDownloader.IsBusy)
                            MoviePosterDownloader.RunWorkerAsync();
                    }
                    else
                    {
                        // First create description strings
                        string MovieDescLine1 = "N/A";
                        if (details.Release.Length > 0)
                        {
                            MovieDescLine1 = "(" + details.Release + ")";
                            if (details.Category.Length > 0)
                                MovieDescLine1 = MovieDescLine1 + " - " + details.Category;
                        }
                        else if (details.Category.Length > 0)
                            MovieDescLine1 = details.Category;

                        // Get the insert index
                        int InsertIndex = details.GetInsertIndex(SearchResultsUI);

                        // Insert it to the UI search items
                        SearchResultsUI.Insert(InsertIndex, new MovieViewModel()
                        {
                            Name = details.Name,
                            DescLine1 = MovieDescLine1,
                            DescLine2 = details.Actors,
                            Poster = details.GetPoster(),
                            ID = details.TMDB_ID
                        });
                    }
                }

                Reactivated = true;
            }

            if (currentState.ContainsKey("Cancelled"))
            {
                Cancelled = (bool)currentState["Cancelled"];
                currentState.Remove("Cancelled");
            }

            if (currentState.ContainsKey("ProcessingDone"))
            {
                ProcessingDone = (bool)currentState["ProcessingDone"];
                currentState.Remove("ProcessingDone");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify Silverlight that a property has changed.
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
