/*
 * Runs searches through the phone harness against the Tmdb fixture. It checks result order,
 * posters and the fallback image. It also checks the no-results messages, including one for a
 * query with special characters, and the connection message when no server answers.
 */
using System;
using System.IO;
using My_MovieDB;
using Xunit;

namespace Tests
{
    public class SearchTests : IClassFixture<Tmdb>
    {
        readonly Tmdb tmdb;

        public SearchTests(Tmdb tmdb)
        {
            this.tmdb = tmdb;
        }

        [Fact]
        public void SearchListsTheMatchesSortedWithPosters()
        {
            // Four searches run in one session: one with two matches, one whose match has no
            // poster, one with no matches, and one whose ? and & must come back unchanged in the
            // message.
            string screens = Phone.Run(Phone.NewStore(), tmdb.Proxy,
                "tap add", "type MovieSearchEdit harbor", "enter MovieSearchEdit", "wait Night Harbor", "wait Harbor Lights", "back",
                "tap add", "type MovieSearchEdit copper", "enter MovieSearchEdit", "wait Copper Sky", "back",
                "tap add", "type MovieSearchEdit zebra", "enter MovieSearchEdit", "wait No results", "back",
                "tap add", "type MovieSearchEdit harbor? & lion", "enter MovieSearchEdit", "wait lion");

            string results = Phone.After(screens, "wait Harbor Lights");
            Assert.Contains("list ResultListBox:\n  0: image 21 bytes #", results);
            // Harbor Lights sorts before Night Harbor, and each row shows the year, genres and
            // actors.
            Assert.Contains(" | Harbor Lights | (1998) - Romance, Comedy | Tom Avery, Ruth Kell\n  1: image 21 bytes #", results);
            Assert.Contains(" | Night Harbor | (2004) - Drama, Thriller | Ada Brandt, Jon Weir\n", results);
            Assert.DoesNotContain("progress bar", results);
            Assert.DoesNotContain("cancel", results);

            // The fallback image is matched through the bytes of the embedded NoImage resource.
            byte[] noImage;
            using (MemoryStream stream = new MemoryStream())
            {
                typeof(App).Assembly.GetManifestResourceStream("Resources/Images/NoImage.png").CopyTo(stream);
                noImage = stream.ToArray();
            }
            Assert.Contains("0: " + Phone.Image(noImage) + " | Copper Sky", Phone.After(screens, "wait Copper Sky"));

            Assert.Contains("No results found for search \"zebra\".", Phone.After(screens, "wait No results"));
            Assert.Contains("No results found for search \"harbor? & lion\".", Phone.After(screens, "wait lion"));
        }

        [Fact]
        public void SearchWithoutTheServerShowsTheConnectionMessage()
        {
            // Port 1 on loopback has no server behind it, so the search fails.
            string screens = Phone.Run(Phone.NewStore(), "http://127.0.0.1:1",
                "tap add", "type MovieSearchEdit harbor", "enter MovieSearchEdit", "wait please check your internet connection");

            Assert.DoesNotContain("progress bar", Phone.After(screens, "wait please check your internet connection"));
        }
    }
}
