/*
 * Shows every poster TMDb lists for the current movie in rows of three and lets the user pick one
 * as that movie's poster. Arriving on the page clears the rows and requests the image list. Its
 * completion handler queues one URL per usable poster and starts a background worker, which
 * downloads the queue front to back and hands each image to the UI thread to fill the current row.
 * The queue is shared with the UI thread under a lock. The Cancelled flag, set by leaving the page
 * or by the cancel button, makes the worker return while it waits on a download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media.Imaging;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Threading;

namespace My_MovieDB.Views
{
    public partial class MoviePosterGrid : PhoneApplicationPage
    {
        #region Internal
        private BackgroundWorker MoviePosterDownloader;
        /// <summary>
        /// URLs not yet shown; the head stays in the list while it downloads and is removed only
        /// after its image has been dispatched.
        /// </summary>
        private List<string> PostersToDownload;
        /// <summary>
        /// The row being filled; it is only changed on the UI thread, in dispatched actions and
        /// event handlers.
        /// </summary>
        private MoviePosterGridRow CurrentPosterRow;
        private bool Cancelled;

        /// <summary>
        /// Counts every poster element in the list, including those skipped for lacking a third
        /// image.
        /// </summary>
        public int NumPosters;

        // Constructor
        public MoviePosterGrid()
        {
            InitializeComponent();

            this.DataContext = App.MoviePosterGridViewModel;

            this.Cancelled = false;

            this.PostersToDownload = new List<string>();
            this.CurrentPosterRow = new MoviePosterGridRow();

            this.MoviePosterDownloader = new BackgroundWorker();
            this.MoviePosterDownloader.DoWork += new DoWorkEventHandler(
                delegate(object dws, DoWorkEventArgs dwe)
                {
                    // Runs until the queue is empty, and each pass handles the URL at the head.
                    while (true)
                    {
                        string url;
                        // The queue is shared with the UI thread, which fills and clears it.
                        lock (this.PostersToDownload)
                        {
                            if (this.PostersToDownload.Count == 0)
                            {
                                break;
                            }

                            url = this.PostersToDownload[0];
                        }
                        Stream stream = null;
                        WebClient wc = new WebClient();
                        // Set by the completion handler; the worker polls it because OpenReadAsync
                        // returns before the download ends.
                        bool processDone = false;

                        // register a handler for OpenReadCompleted asynchron operation
                        wc.OpenReadCompleted += new OpenReadCompletedEventHandler(
                               delegate(object orcs, OpenReadCompletedEventArgs orce)
                               {   // this anonymous method handling OpenReadAsync delegate
                                   processDone = true;

                                   // A failed or cancelled download leaves stream null, and the
                                   // default empty image is shown in its place.
                                   if (!orce.Cancelled && orce.Error == null)
                                   {
                                       stream = orce.Result;
                                   }
                               });
                        wc.OpenReadAsync(new Uri(url, UriKind.RelativeOrAbsolute));

                        // will wait till file got downloaded
                        while (!processDone)
                        {
                            if (Cancelled)
                            {
                                // no need to wait anymore
                                return;
                            }
                            Thread.Sleep(100);
                        }

                        // The BitmapImage is built on the UI thread in a dispatched action, which
                        // may run after the URL has been removed below.
                        Deployment.Current.Dispatcher.BeginInvoke(new Action(() => 
                        {
                            BitmapImage bi = new BitmapImage();
                            if (stream == null)
                            {
                                using (var ms = new MemoryStream(App.DefaultEmptyImage))
                                {
                                    bi.SetSource(ms);
                                }
                            }
                            else
                            {
                                bi.SetSource(stream);
                                stream.Close();
                            }
                            
                            // Fills the slots in order, and setting the third slot adds the full
                            // row to the collection and starts a fresh row. Example: seven posters
                            // give two full rows plus a row with one poster, which is added when
                            // the worker finishes.
                            if (CurrentPosterRow.MoviePoster1 == null)
                            {
                                CurrentPosterRow.MoviePoster1 = bi;
                            }
                            else if (CurrentPosterRow.MoviePoster2 == null)
                            {
                                CurrentPosterRow.MoviePoster2 = bi;
                            }
                            else if (CurrentPosterRow.MoviePoster3 == null)
                            {
                                CurrentPosterRow.MoviePoster3 = bi;
                                App.MoviePosterGridViewModel.MoviePosterRows.Add(CurrentPosterRow);
                                CurrentPosterRow = new MoviePosterGridRow();
                            }
                        }));

                        lock (this.PostersToDownload)
                        {
                            // The page may have cleared the queue in the meantime, so the head is
                            // removed only if one is left.
                            if(this.PostersToDownload.Count > 0)
                            {
                                this.PostersToDownload.RemoveAt(0);
                            }
                        }
                    }

                    // Reached only when the queue empties and not after a cancel return; hides the
                    // progress bar and app bar and adds a partly filled last row.
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                        this.ApplicationBar.IsVisible = false;
                        if (CurrentPosterRow.MoviePoster1 != null)
                        {
                            App.MoviePosterGridViewModel.MoviePosterRows.Add(CurrentPosterRow);
                        }
                    }));
                });
        }
        #endregion

        #region OnNavigatedTo
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (NavigationContext.QueryString.ContainsKey("myMovieIndex"))
            {
                // The index from the query is stored in the shared model and then removed from the
                // query, so it is read only once.
                App.MoviePosterGridViewModel.MyMovieIndex = Convert.ToInt32(NavigationContext.QueryString["myMovieIndex"]);
                NavigationContext.QueryString.Remove("myMovieIndex");
            }
 
            // Rows from an earlier visit are dropped before new posters arrive.
            App.MoviePosterGridViewModel.MoviePosterRows.Clear();                     
            // Leaving the page cancelled the downloads; a new visit starts them again.
            this.Cancelled = false;

            // The request is built from the API key and this movie's TMDb id, and
            // ImageListDownloadCompleted handles the reply.
            string movieID = App.MovieDetailsViewModel.CurrentMovieDetails.TMDB_ID;

            var wc = new WebClient();
            wc.Credentials = new NetworkCredential();
            wc.DownloadStringCompleted += ImageListDownloadCompleted;
            wc.DownloadStringAsync(new Uri("http://api.themoviedb.org/2.1/Movie.getImages/en/xml/" + App.TMDBAPIKey + "/" + movieID));

            base.OnNavigatedTo(e);
        }
        #endregion

        #region OnNavigatingFrom
        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Stops the worker, so it adds no more posters to the shared rows.
            this.Cancelled = true;
            // Emptied under the worker's lock, so the worker's next pass finds nothing to fetch.
            lock (this.PostersToDownload)
                this.PostersToDownload.Clear();
            base.OnNavigatingFrom(e);
        }
        #endregion

        #region Callbacks

        private void ImageListDownloadCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // On a network error the user sees a message and the worker is not started.
            if (e.Error != null)
            {
                this.NoResults.Visibility = Visibility.Visible;
                this.NoResults.Text = "Could not contact TMDb server, please check your internet connection.";
                this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                this.ApplicationBar.IsVisible = false;
                return;
            }            

            XDocument data = XDocument.Parse(e.Result);

            var root = data.Element("OpenSearchDescription");
            var xmlMovies = root.Element("movies");
            // Only the first movie element is used.
            var firstResult = xmlMovies.Element("movie") ?? new XElement("movie");

            // A missing movie or image list counts as no posters.
            var images = firstResult.Element("images") ?? new XElement("images");
            // Example: a reply with no movie element gives an empty images element, NumPosters 0
            // and an empty queue, so the worker ends at once and only hides the progress bar and
            // app bar.
            this.NumPosters = images.Elements("poster").Count();

            foreach (var poster in images.Elements("poster"))
            {
                // get the midsize version; a poster without one is skipped
                var imagePoster = poster.Elements("image").ElementAtOrDefault(2);
                if (imagePoster != null)
                    lock (this.PostersToDownload)
                        this.PostersToDownload.Add(imagePoster.Attribute("url").Value);
            }

            // A worker still running from an earlier visit takes the new queue.
            if (!this.MoviePosterDownloader.IsBusy)
                this.MoviePosterDownloader.RunWorkerAsync();
        }

        private void posterData_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only an Image sender is handled.
            var poster = sender as Image;

            if (poster == null)
            {
                return;
            }

            // The chosen poster goes to the current details and to the bound Poster property. When
            // the page was opened with an index, it also goes to the matching entry of both main
            // lists.
            App.MovieDetailsViewModel.CurrentMovieDetails.SetPoster(poster.Source as BitmapImage);
            App.MovieDetailsViewModel.Poster = poster.Source as BitmapImage;

            int myMovieIndex = App.MoviePosterGridViewModel.MyMovieIndex;

            if (myMovieIndex != -1)
            {
                App.MainViewModel.MyMovies[myMovieIndex].SetPoster(poster.Source as BitmapImage);
                App.MainViewModel.MyMoviesUI[myMovieIndex].Poster = poster.Source as BitmapImage;
            }

            // back to where we came from
            NavigationService.GoBack();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // The worker sees this at its next wait check and returns. The page then shows what
            // has arrived, including a partly filled row.
            this.Cancelled = true;
            this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
            this.ApplicationBar.IsVisible = false;
            if (CurrentPosterRow.MoviePoster1 != null)
            {
                App.MoviePosterGridViewModel.MoviePosterRows.Add(CurrentPosterRow);
            }
        }
        #endregion

    }
}
