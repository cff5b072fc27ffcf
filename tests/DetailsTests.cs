/*
 * Drives a saved movie's details page through the simulated phone and checks the printed screens
 * and what the store holds once the app closes. It also checks the two description lines the
 * collection builds for each list entry. The long test hands one scripted command list to
 * Phone.Run and picks each screen out of the returned transcript with Phone.After. Where a command
 * repeats, it first cuts the transcript at the last echo of that command so that later screens can
 * be checked.
 */
using My_MovieDB;
using Xunit;

namespace Tests
{
    public class DetailsTests
    {
        /// <summary>
        /// Builds a new MovieDetails on each call, so each test changes only its own copy.
        /// </summary>
        internal static MovieDetails NightHarbor()
        {
            MovieDetails movie = new MovieDetails(MovieDetailsTests.GetInfoEntry);
            movie.Poster = new byte[] { 1, 2, 3 };
            return movie;
        }

        [Fact]
        public void SavedMovieDetailsEditStatusFormatNotesAndLending()
        {
            string store = Phone.StoreWith(NightHarbor());

            // There are two lending rounds. Bob is lent and returned on the same visit. Ann is
            // lent and left in place before going back, so the list and the reopened page are
            // checked with a lending still active.
            string screens = Phone.Run(store, null,
                "tap MyMovieListBox 0", "tap StatusPanel", "tap Summary",
                "tap lend", "type MovieDetailsEdit Bob", "enter MovieDetailsEdit", "tap return",
                "tap lend", "type MovieDetailsEdit Ann", "enter MovieDetailsEdit", "back", "tap MyMovieListBox 0", "tap StatusPanel", "tap FormatPanel",
                "tap StatusListBox 0", "tap StatusListBox 1", "answer cancel", "tap StatusListBox 1", "answer ok",
                "tap FormatListBox 1", "tap FormatListBox 0", "tap FormatListBox 1",
                "type Notes great film", "enter Notes", "type Notes", "enter Notes", "tap IMDB", "back");

            string opened = Phone.After(screens, "tap MyMovieListBox 0");
            // On open the sections are collapsed: no status list is printed, the summary is cut
            // with an ellipsis, and the app bar offers only lend.
            Assert.Matches(@"\napp bar: \(\d+\) lend\n$", opened);
            Assert.DoesNotContain("list StatusListBox", opened);
            Assert.Contains("A harbor pilot guides one last ship through the fog. …\n", opened);
            string expanded = Phone.After(screens, "tap Summary");
            Assert.Matches(@"arrow.png, width 20, rotated 90\n\(\d+\) list StatusListBox:\n  0: \(o\) Owned\n  1: \( \) Wished\n", expanded);
            Assert.Contains("A harbor pilot guides one last ship through the fog.\n", expanded);

            Assert.Contains("MovieDetailsEdit: [Enter Lendee Name]", Phone.After(screens, "tap lend"));
            Assert.Contains(") Owned - Lent To Bob\n", Phone.After(screens, "enter MovieDetailsEdit"));
            Assert.Matches(@"\napp bar: \(\d+\) return\n$", Phone.After(screens, "enter MovieDetailsEdit"));
            Assert.Contains(") Owned\n", Phone.After(screens, "tap return"));
            Assert.Contains("| Night Harbor | Owned - Blu-Ray - Lent To Ann | (2004) - Drama, Thriller\n", Phone.After(screens, "back"));

            // Back forgot the expanded sections.
            string reopened = screens.Substring(screens.LastIndexOf("> tap MyMovieListBox 0"));
            Assert.DoesNotContain("list StatusListBox", Phone.After(reopened, "tap MyMovieListBox 0"));

            // Picking Owned again keeps the lending. Picking Wished while lent asks first, and
            // cancel leaves both the status and the lending as they were.
            Assert.Contains(") Owned - Lent To Ann\n", Phone.After(reopened, "tap StatusListBox 0"));
            Assert.Contains("message box: Warning: Night Harbor is currently lent out", Phone.After(reopened, "tap StatusListBox 1"));
            Assert.Contains("  0: (o) Owned\n  1: ( ) Wished\n", Phone.After(reopened, "answer cancel"));
            Assert.Contains(") Owned - Lent To Ann\n", Phone.After(reopened, "answer cancel"));
            string wished = Phone.After(reopened, "answer ok");
            Assert.Contains(") Wished\n", wished);
            Assert.DoesNotContain("app bar", wished);

            // Format 0 is Blu-Ray and 1 is DVD, and each tap toggles one of them. Starting from
            // Blu-Ray, tapping 1 gives "Blu-Ray, DVD", tapping 0 leaves "DVD", and tapping 1 again
            // leaves none, which is shown as "N/A".
            Assert.Contains(") Blu-Ray, DVD\n", Phone.After(reopened, "tap FormatListBox 1"));
            Assert.Contains(") DVD\n", Phone.After(reopened, "tap FormatListBox 0"));
            Assert.Contains(") N/A\n", reopened.Substring(reopened.LastIndexOf("> tap FormatListBox 1")));
            // Entering an empty note brings the placeholder back, so that last enter is checked
            // from its last echo.
            Assert.Contains("Notes: [great film]", Phone.After(reopened, "enter Notes"));
            Assert.Contains("Notes: [Click To Enter Notes.]", reopened.Substring(reopened.LastIndexOf("> enter Notes")));
            Assert.StartsWith("browser opened: http://www.imdb.com/title/tt0000101/\n", Phone.After(reopened, "tap IMDB"));
            Assert.Contains("| Night Harbor | Wished - N/A | (2004) - Drama, Thriller\n", reopened.Substring(reopened.LastIndexOf("> back")));

            // The phone wrote the edits when the app closed: it starts again with them.
            Assert.Contains("| Night Harbor | Wished - N/A | (2004) - Drama, Thriller\n", Phone.Run(store, null));
        }

        [Fact]
        public void DescriptionLinesShowReleaseAndGenresAndSplitOffTheLending()
        {
            MainViewModel collection = new MainViewModel();
            MovieDetails lent = NightHarbor();
            lent.Status = "Owned - Lent To Bob";
            lent.Format = "DVD";
            MovieDetails genresOnly = NightHarbor();
            genresOnly.Release = "";
            MovieDetails bare = NightHarbor();
            bare.Release = "";
            bare.Category = "";

            foreach (MovieDetails movie in new[] { NightHarbor(), lent, genresOnly, bare })
                collection.AddMovie(movie, false);

            // DescLine1 is the status and format, with any "Lent To" part moved after the format.
            // DescLine2 is the release year in brackets followed by the genres. Without a release
            // it is just the genres, and with neither it is "N/A".
            Assert.Equal("Owned - Blu-Ray", collection.MyMoviesUI[0].DescLine1);
            Assert.Equal("(2004) - Drama, Thriller", collection.MyMoviesUI[0].DescLine2);
            Assert.Equal("Owned - DVD - Lent To Bob", collection.MyMoviesUI[1].DescLine1);
            Assert.Equal("Drama, Thriller", collection.MyMoviesUI[2].DescLine2);
            Assert.Equal("N/A", collection.MyMoviesUI[3].DescLine2);
        }
    }
}
