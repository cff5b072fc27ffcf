/*
 * Runs the app twice on one store, deactivating it in the first run. The second run checks that
 * the main page filter and an expanded details section come back. A last check confirms that
 * search results read back from non-persistent state keep their IDs.
 */
using System.Collections.Generic;
using My_MovieDB;
using Xunit;

namespace Tests
{
    public class ResumeTests
    {
        /// <summary>
        /// The first screen is everything before the harness echoes the first command with its
        /// "&gt; " prefix.
        /// </summary>
        static string FirstScreen(string screens)
        {
            return screens.Substring(0, screens.IndexOf("> "));
        }

        [Fact]
        public void MainPageComesBackWithItsFilter()
        {
            string store = Phone.StoreWith(MainPageTests.Collection());
            Assert.EndsWith("app deactivated\n", Phone.Run(store, null, "tap filter", "type MovieSearchEdit harbor", "deactivate"));

            string screens = Phone.Run(store, null, "tap clear");
            // The restored list holds only the two harbor matches, and clear stands in for filter
            // on the app bar. Tapping clear brings back the rest of the collection.
            Assert.Matches(@"^\[MainPage\]\n(.*\n)*  0: .* Harbor Lights .*\n  1: .* Night Harbor .*\napp bar: \(\d+\) add \(\d+\) clear", FirstScreen(screens));
            Assert.Contains("Paper Moons", Phone.After(screens, "tap clear"));
        }

        [Fact]
        public void DetailsPageComesBackWithItsSectionExpanded()
        {
            string store = Phone.StoreWith(DetailsTests.NightHarbor());
            Assert.EndsWith("app deactivated\n", Phone.Run(store, null, "tap MyMovieListBox 0", "tap StatusPanel", "deactivate"));

            string screens = Phone.Run(store, null, "back");
            Assert.StartsWith("[MovieDetails]\n(1) MY MOVIE DATABASE\n(2) Night Harbor\n", screens);
            // The status section reopens expanded, with its indicator still rotated 90.
            Assert.Matches(@"rotated 90\n\(\d+\) list StatusListBox:\n  0: \(o\) Owned\n", FirstScreen(screens));
            Assert.StartsWith("[MainPage]", Phone.After(screens, "back"));
        }

        [Fact]
        public void RestoredSearchResultsKeepTheirIDs()
        {
            SearchResultsViewModel results = new SearchResultsViewModel();
            results.ReadNonPersistentData(new Dictionary<string, object> { { "SearchResults", new List<MovieDetails> { DetailsTests.NightHarbor() } } });

            // The search page matches its rows to the results by ID.
            Assert.Equal("101", results.SearchResultsUI[0].ID);
        }
    }
}
