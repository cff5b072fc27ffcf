/*
 * Shows TMDb search results for a query given in the navigation query string. Arriving with
 * SearchQuery starts a background worker that downloads the search list and passes it to
 * InitialSearchCompleted. That method starts a second worker, which fetches details for each movie
 * in turn and hands each one to the shared view model's AddMovie. Control across navigation,
 * reactivation, cancel and back relies on three flags on App.SearchResultsViewModel:
 * ProcessingDone, Reactivated and Cancelled. Each UI change made from a worker thread goes through
 * the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Net;
using System.ComponentModel;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace My_MovieDB.Views
{
	public partial class SearchResults : PhoneApplicationPage
	{
        /// <summary>
        /// Kept in a field because the no-results message, built later on a worker thread, quotes
        /// the query.
        /// </summary>
        string SearchQueryStr;
        int NumSearchResults;

        public SearchResults()
		{
			InitializeComponent();

            // The page binds to the app-wide view model, so results added by the worker threads
            // show up through that shared object.
            this.DataContext = App.SearchResultsViewModel;
            this.Loaded += new RoutedEventHandler(this.SearchResultsPage_Loaded);
		}

        private void SearchResultsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing the selection on load lets a tap on the item chosen before fire
            // SelectionChanged again.
            this.ResultListBox.SelectedIndex = -1;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if(NavigationContext.QueryString.ContainsKey("SearchQuery"))
            {
                // The count is reset on every search navigation before any branch, including the
                // one that returns early.
                App.SearchResultsViewModel.NumSearchResults = 0;

                // If processing has already finished, the page only hides its progress UI and
                // starts no download.
                if(App.SearchResultsViewModel.ProcessingDone)
                {
                    this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                    this.ApplicationBar.IsVisible = false;
                    base.OnNavigatedTo(e);

                    return;
                }
                else if (App.SearchResultsViewModel.Reactivated == false)
                {
                    // Only a fresh search empties both collections. On reactivation the old
                    // results are kept, and the details loop later skips IDs it already has.
                    App.SearchResultsViewModel.SearchResults.Clear();
                    App.SearchResultsViewModel.SearchResultsUI.Clear();
                }
                else
                {
                    this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                    this.ApplicationBar.IsVisible = false;
                }

                SearchQueryStr = NavigationContext.QueryString["SearchQuery"];
                // Removing the key means a later OnNavigatedTo with the same context does not
                // start another search.
                NavigationContext.QueryString.Remove("SearchQuery");

                // Set up thread work for searching
                BackgroundWorker searchWorker = new BackgroundWorker();

                // Fetch search results and hand them to InitialSearchCompleted
                object Sender = null;
                // These locals are captured by both lambdas. The completion handler fills them,
                // and the worker polls Args until it is non-null.
                DownloadStringCompletedEventArgs Args = null;
                // This blocks the worker thread, checking every 100 ms, until the download
                // completion handler has stored its result.
                searchWorker.DoWork += delegate(object s1, DoWorkEventArgs e1)
                {
                    WebClient client = new WebClient();
                    client.Credentials = new NetworkCredential();
                    client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(
                        (Object s2, DownloadStringCompletedEventArgs e2) =>
                        {
                            Sender = s2;
                            Args = e2;
                        });
                    // EscapeDataString percent-encodes the query, so "Star Wars" is sent as
                    // "Star%20Wars".
                    client.DownloadStringAsync(new Uri("http://api.themoviedb.org/2.1/Movie.search/en/xml/" + App.TMDBAPIKey + "/" + Uri.EscapeDataString(SearchQueryStr)));

                    while (Args == null)
                    {
                        System.Threading.Thread.Sleep(100);
                    }

                    // This runs on the worker thread, which is why InitialSearchCompleted sends
                    // its UI work to the dispatcher.
                    InitialSearchCompleted(Sender, Args);
                };

                // Run thread for searching
                searchWorker.RunWorkerAsync();
            }

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            // Leaving the page ends any reactivated state, so the next arrival with a query counts
            // as a fresh search.
            App.SearchResultsViewModel.Reactivated = false;

            base.OnNavigatingFrom(e);
        }

        // Called when search is done
        private void InitialSearchCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Early exit if there was a fetching problem
            if (e.Error != null)
            {
                // On a failed download the error message is shown and both collections are emptied
                // on the UI thread. Reactivated is cleared at once on this thread.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    NoResults.Visibility = System.Windows.Visibility.Visible;
                    NoResults.Text = "Could not contact TMDb server, please check your internet connection.";
                    this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                    this.ApplicationBar.IsVisible = false;
                    App.SearchResultsViewModel.SearchResults.Clear();
                    App.SearchResultsViewModel.SearchResultsUI.Clear();
                });
                App.SearchResultsViewModel.Reactivated = false;
                return;
            }

            //Retrieve number of results
            string result = e.Result;

            XDocument doc = XDocument.Parse(result);
            XElement searchDesc = doc.Element("OpenSearchDescription");
            XElement movies = searchDesc.Element("movies"); 
            // An empty movies element shows the no-results text and starts no details worker.
            if(movies.Elements("movie").Count() == 0)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    NoResults.Visibility = System.Windows.Visibility.Visible;
                    NoResults.Text = "No results found for search \"" + SearchQueryStr + "\".";
                    this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                    this.ApplicationBar.IsVisible = false;
                });

                return;
            }
            App.SearchResultsViewModel.NumSearchResults = movies.Elements("movie").Count();
            // The progress bar and application bar are given to the view model on the UI thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    App.SearchResultsViewModel.SearchingProgressBar = this.progressBar;
                    App.SearchResultsViewModel.ApplicationBar = this.ApplicationBar;
                });

            // The details are fetched one at a time: each request waits for its own response
            // before the next movie starts.
            BackgroundWorker detailsWorker = new BackgroundWorker();
            detailsWorker.DoWork += new DoWorkEventHandler(
                    delegate(object s3, DoWorkEventArgs e2)
                    {
            // Spin off thread to process details of resulting movies
            foreach(XElement movieNode in movies.Elements("movie"))
            {
                string ID = movieNode.Element("id").Value;

                // Early exit if this movie already in results
                if (App.SearchResultsViewModel.Reactivated)
                {
                    // When reactivated, a movie already in the results is skipped. The progress UI
                    // is shown again only while a missing movie is being fetched.
                    if (App.SearchResultsViewModel.GetMovieIndexFromID(ID) != -1)
                        continue;

                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.progressBar.Visibility = System.Windows.Visibility.Visible;
                        this.ApplicationBar.IsVisible = true;
                    });
                }

                // Send off web request to get more details
                DownloadStringCompletedEventArgs Args = null;
                WebClient client1 = new WebClient();
                client1.Credentials = new NetworkCredential();
                client1.DownloadStringCompleted += new DownloadStringCompletedEventHandler(
                    (Object s4, DownloadStringCompletedEventArgs e4) =>
                    {
                        Args = e4;
                    });
                client1.DownloadStringAsync(new Uri("http://api.themoviedb.org/2.1/Movie.getInfo/en/xml/" + App.TMDBAPIKey + "/" + ID));

                // Wait for response
                while (Args == null)
                {
                    // Cancel is checked only while waiting for a response. Returning here skips
                    // the Reactivated reset at the end of the worker.
                    if (App.SearchResultsViewModel.Cancelled)
                        return;
                    System.Threading.Thread.Sleep(100);
                }

                // Continue if results were good
                if (Args.Error == null)
                {
                    // The details response has the same OpenSearchDescription/movies/movie shape
                    // as the search response. Its first movie element is what gets passed on.
                    doc = XDocument.Parse(Args.Result);
                    searchDesc = doc.Element("OpenSearchDescription");
                    movies = searchDesc.Element("movies");
                    					
                    XElement movieData = movies.Element("movie");
					// AddMovie receives the movie element as XML text.
					App.SearchResultsViewModel.AddMovie(movieData.ToString());
                }
                else
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        NoResults.Visibility = System.Windows.Visibility.Visible;
                        NoResults.Text = "Could not contact TMDb server, please check your internet connection.";
                        this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                        this.ApplicationBar.IsVisible = false;
                        App.SearchResultsViewModel.SearchResults.Clear();
                        App.SearchResultsViewModel.SearchResultsUI.Clear();
                    });
                    // One failed details request stops the rest of the loop, and the results
                    // already collected are cleared.
                    break;
                }
            }

            // This is reached only when every movie was processed, or one failed, without
            // cancelling.
            App.SearchResultsViewModel.Reactivated = false;
                    });

            // Kick off thread
            detailsWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns the named child's text, or an empty string when that child is absent.
        /// </summary>
        private string GetMovieDataValue(XElement movieData, string elementName)
        {
            XElement element = movieData.Element(elementName);
            if(element != null)
                return element.Value;
            else
                return "";
        }


        private void SearchResultListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox s = (ListBox)sender;
            // The selected index is used directly as an index into SearchResults and passed on as
            // movieSearchIndex. Navigation happens only once that entry has a poster.
            if(s.SelectedIndex != -1 && App.SearchResultsViewModel.SearchResults[s.SelectedIndex].Poster != null)
                this.NavigationService.Navigate(new Uri("/Views/MovieDetails.xaml?movieSearchIndex=" + s.SelectedIndex, UriKind.Relative));
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Setting Cancelled makes the details worker return at its next 100 ms poll.
            App.SearchResultsViewModel.Cancelled = true;

            this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
            this.ApplicationBar.IsVisible = false;

            // Remove any results we didn't get to so far
            for(int i=0; i<App.SearchResultsViewModel.SearchResults.Count; ++i)
            {
                My_MovieDB.MovieDetails m = App.SearchResultsViewModel.SearchResults[i];
                bool found=false;
                foreach(MovieViewModel UImovie in App.SearchResultsViewModel.SearchResultsUI)
                {
                    if(m.TMDB_ID == UImovie.ID)
                    {
                        found = true;
                        break;
                    }
                }

                if(!found)
                {
                    App.SearchResultsViewModel.SearchResults.RemoveAt(i);
                    --i;
                }
            }
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Going back clears both flags, so the next search neither skips its work as finished
            // nor stops at once as cancelled.
            App.SearchResultsViewModel.ProcessingDone = false;
            App.SearchResultsViewModel.Cancelled = false;
        }

	}
}
