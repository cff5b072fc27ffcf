/*
 * Drives the app through the phone harness to pick a poster from the grid, first for a search
 * result and then for the saved movie. It also checks the connection message shown when no server
 * answers. Expected images are built with Mid from the poster ids the Tmdb fixture serves.
 */
using System.Text;
using My_MovieDB;
using Xunit;

namespace Tests
{
    public class PosterTests : IClassFixture<Tmdb>
    {
        readonly Tmdb tmdb;

        public PosterTests(Tmdb tmdb)
        {
            this.tmdb = tmdb;
        }

        // The mid size of a poster, as the TMDb replacement serves it.
        static string Mid(string poster)
        {
            // Mid builds the bytes served for a poster's mid size, so the check matches whatever
            // form Phone.Image renders for them.
            return Phone.Image(Encoding.ASCII.GetBytes("poster " + poster + " mid"));
        }

        [Fact]
        public void ChosenPosterGoesOnTheResultAndOnTheSavedMovie()
        {
            // Picks a poster for a search result and saves the movie. It then reopens the saved
            // movie from the main list and picks another poster, and each back shows whether the
            // choice stuck.
            string screens = Phone.Run(Phone.NewStore(), tmdb.Proxy,
                "tap add", "type MovieSearchEdit glass", "enter MovieSearchEdit", "wait Glass Orchard", "tap ResultListBox 0",
                "tap Poster", "wait 1: image", "tap 3 3", "tap save", "back",
                "tap MyMovieListBox 0", "tap Poster", "wait 1: image", "tap 3 1", "back");

            string grid = Phone.After(screens, "wait 1: image");
            // Four posters are laid out three to a row, with the fourth alone on row 1. Once they
            // load, neither a progress bar nor a cancel button remains.
            Assert.Contains("  0: " + Mid("p1031") + " | " + Mid("p1032") + " | " + Mid("p1033") + "\n  1: " + Mid("p1034") + "\n", grid);
            Assert.DoesNotContain("progress bar", grid);
            Assert.DoesNotContain("cancel", grid);
            Assert.Contains("(3) " + Mid("p1034") + ", width 150\n", Phone.After(screens, "tap 3 3"));
            Assert.Contains("0: " + Mid("p1034") + " | The Glass Orchard", Phone.After(screens, "back"));

            // The second visit's checks only see text after the last main-list tap, so output from
            // the first visit cannot satisfy them.
            string saved = screens.Substring(screens.LastIndexOf("> tap MyMovieListBox 0"));
            Assert.Contains("(3) " + Mid("p1032") + ", width 150\n", Phone.After(saved, "tap 3 1"));
            Assert.Contains("0: " + Mid("p1032") + " | The Glass Orchard", Phone.After(saved, "back"));
        }

        [Fact]
        public void PosterGridWithoutTheServerShowsTheConnectionMessage()
        {
            string store = Phone.StoreWith(new MovieDetails(MovieDetailsTests.GetInfoEntry));

            // Port 1 on loopback serves as an address where nothing answers, so loading the grid
            // fails.
            string screens = Phone.Run(store, "http://127.0.0.1:1", "tap MyMovieListBox 0", "tap Poster", "wait Could not contact TMDb server");

            Assert.DoesNotContain("progress bar", Phone.After(screens, "wait Could not contact TMDb server"));
        }
    }
}
