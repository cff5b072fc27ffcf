/*
 * Checks the main list page through scripted runs of the simulated phone: filtering, deleting,
 * shake-to-open and the feedback mail. It also tests filtering and shake detection directly on
 * MainViewModel and ShakeDetector. Scripted tests read each screen out of the Phone.Run
 * transcript. When a command is given twice, the later screen is found by cutting the transcript
 * at the last "> " echo of that command. The three-movie collection built by Movie backs every
 * collection test.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Devices.Sensors;
using My_MovieDB;
using Xunit;

namespace Tests
{
    public class MainPageTests
    {
        /// <summary>
        /// Gives each movie one genre and one actor, so the filter tests can tell a title match
        /// from a match on other fields.
        /// </summary>
        static MovieDetails Movie(string id, string name, string genre, string actor)
        {
            return new MovieDetails("<movie><id>" + id + "</id><name>" + name + "</name><rating>6</rating><released>2001-01-01</released>"
                + "<categories><category type=\"genre\" name=\"" + genre + "\"/></categories>"
                + "<cast><person job=\"Actor\" name=\"" + actor + "\"/></cast></movie>");
        }

        // The collection in the app's order.
        internal static MovieDetails[] Collection()
        {
            return new[]
            {
                Movie("102", "Harbor Lights", "Romance", "Tom Avery"),
                Movie("101", "Night Harbor", "Drama", "Ada Brandt"),
                Movie("106", "Paper Moons", "Crime", "Vera Lind")
            };
        }

        [Fact]
        public void FilterNarrowsTheListAndClearBringsEveryMovieBack()
        {
            string screens = Phone.Run(Phone.StoreWith(Collection()), null,
                "tap filter", "type MovieSearchEdit harbor", "type MovieSearchEdit zzz", "tap clear");

            Assert.Contains("MovieSearchEdit: [Enter Filter Term(s)]", Phone.After(screens, "tap filter"));
            string narrowed = Phone.After(screens, "type MovieSearchEdit harbor");
            // Both Harbor titles stay, and the app bar swaps filter for clear while a term is in
            // place.
            Assert.Matches(@"  0: image 1 bytes #\w+ \| Harbor Lights \|.*\n  1: image 1 bytes #\w+ \| Night Harbor \|.*\napp bar: \(\d+\) add \(\d+\) clear", narrowed);
            Assert.Contains("No results found for \"zzz\".", Phone.After(screens, "type MovieSearchEdit zzz"));
            string cleared = Phone.After(screens, "tap clear");
            Assert.DoesNotContain("MovieSearchEdit", cleared);
            Assert.Matches(@"  0: .* Harbor Lights .*\n  1: .* Night Harbor .*\n  2: .* Paper Moons .*\napp bar: \(\d+\) add \(\d+\) filter", cleared);
        }

        [Fact]
        public void DeleteRemovesTheMovieFromTheListAndTheStore()
        {
            string store = Phone.StoreWith(Collection());
            string screens = Phone.Run(store, null,
                "hold MyMovieListBox 1", "tap delete", "tap filter", "type MovieSearchEdit paper", "hold MyMovieListBox 0", "tap delete");

            Assert.Contains("context menu: (", Phone.After(screens, "hold MyMovieListBox 1"));
            // Holding index 1 and deleting removes Night Harbor. Then, with only Paper Moons
            // matching "paper", deleting it leaves the filter with no results.
            Assert.DoesNotContain("Night Harbor", Phone.After(screens, "tap delete"));
            Assert.Contains("No results found for \"paper\".", screens.Substring(screens.LastIndexOf("> tap delete")));

            // Started again: only the last movie is left, and deleting it brings back the hint.
            screens = Phone.Run(store, null, "hold MyMovieListBox 0", "tap delete");
            // The text before the first "> " echo is the start screen. It now lists Harbor Lights
            // alone, so both deletions reached the store.
            Assert.Matches(@"\n  0: .* Harbor Lights .*\napp bar", screens.Substring(0, screens.IndexOf("> ")));
            Assert.Contains("Your collection is empty.", Phone.After(screens, "tap delete"));
        }

        [Fact]
        public void ShakeOpensARandomMovieOnlyFromTheMainPage()
        {
            string screens = Phone.Run(Phone.StoreWith(Collection()), null, "shake", "shake", "back", "shake");

            // The first shake opens a details page, and after back the last shake does so again.
            // With an empty store, a shake leaves the main page in place.
            Assert.StartsWith("[MovieDetails]", Phone.After(screens, "shake"));
            Assert.StartsWith("[MainPage]", Phone.After(screens, "back"));
            // Adding 8 skips the seven-character "> shake" echo and the character after it, so the
            // page header starts the remaining text.
            Assert.StartsWith("[MovieDetails]", screens.Substring(screens.LastIndexOf("> shake") + 8));

            Assert.StartsWith("[MainPage]", Phone.After(Phone.Run(Phone.NewStore(), null, "shake"), "shake"));
        }

        [Fact]
        public void FeedbackOpensTheEmail()
        {
            string screens = Phone.Run(Phone.NewStore(), null, "tap give feedback");

            Assert.StartsWith("e-mail opened: to feedback@contact.example, subject \"My Movie Database Feedback\"\n[MainPage]", Phone.After(screens, "tap give feedback"));
        }

        /// <summary>
        /// Fails unless both of the view model's lists agree name for name, then returns the shown
        /// names for comparison.
        /// </summary>
        static string[] Shown(MainViewModel collection)
        {
            Assert.Equal(collection.MyMovies.Select(m => m.Name), collection.MyMoviesUI.Select(m => m.Name));
            return collection.MyMoviesUI.Select(m => m.Name).ToArray();
        }

        [Fact]
        public void FilterTextNarrowsWidensAndResets()
        {
            MainViewModel collection = new MainViewModel();
            collection.FilterNoResults = new TextBlock();
            foreach (MovieDetails movie in Collection())
            {
                movie.Poster = new byte[] { 1 };
                collection.AddMovie(movie, false);
            }

            Assert.True(collection.SetFilterText("harbor"));
            Assert.Equal(new[] { "Harbor Lights", "Night Harbor" }, Shown(collection));
            Assert.True(collection.SetFilterText("harbor l"));
            Assert.Equal(new[] { "Harbor Lights" }, Shown(collection));
            // Widening "harbor l" back to "harb" restores Night Harbor, which the narrower term
            // had hidden. "lin" then finds Paper Moons, whose title and genre lack it but whose
            // actor, Vera Lind, contains it.
            Assert.True(collection.SetFilterText("harb"));
            Assert.Equal(new[] { "Harbor Lights", "Night Harbor" }, Shown(collection));
            Assert.True(collection.SetFilterText("lin"));
            Assert.Equal(new[] { "Paper Moons" }, Shown(collection));
            Assert.True(collection.SetFilterText("night"));
            Assert.Equal(new[] { "Night Harbor" }, Shown(collection));
            Assert.True(collection.SetFilterText("zzz"));
            Assert.Empty(Shown(collection));
            Assert.Equal(Visibility.Visible, collection.FilterNoResults.Visibility);

            // The placeholder counts as no filter: SetFilterText returns false, all three movies
            // come back and the no-results text is hidden again.
            Assert.False(collection.SetFilterText("Enter Filter Term(s)"));
            Assert.Equal(new[] { "Harbor Lights", "Night Harbor", "Paper Moons" }, Shown(collection));
            Assert.Equal(Visibility.Collapsed, collection.FilterNoResults.Visibility);
        }

        [Fact]
        public void ShakeDetectorFiresOnAShakeButNotOnAStillPhone()
        {
            ShakeDetector detector = new ShakeDetector();
            int shakes = 0;
            detector.ShakeEvent += (s, e) => shakes++;
            detector.Start();
            DateTimeOffset time = DateTimeOffset.Now;

            // Lying still, with the sensor's jitter.
            for (int i = 0; i < 20; i++)
                Accelerometer.Report(0.02 * (i % 2), 0.01, -1, time.AddMilliseconds(50 * i));
            Assert.Equal(0, shakes);

            // Jolts too far apart are no shake.
            for (int i = 0; i < 6; i++)
                Accelerometer.Report(2 * (i % 2), 0, -1, time.AddSeconds(2 + 1.5 * i));
            Assert.Equal(0, shakes);

            // Swings of 2 in alternating directions, 50 ms apart, produce exactly one event rather
            // than one per swing.
            double[] swings = { 0, 2, -2, 2, 0 };
            for (int i = 0; i < swings.Length; i++)
                Accelerometer.Report(swings[i], 0, -1, time.AddSeconds(20).AddMilliseconds(50 * i));
            Assert.Equal(1, shakes);

            // After Stop the same swings are ignored.
            detector.Stop();
            for (int i = 0; i < swings.Length; i++)
                Accelerometer.Report(swings[i], 0, -1, time.AddSeconds(30).AddMilliseconds(50 * i));
            Assert.Equal(1, shakes);
        }
    }
}
