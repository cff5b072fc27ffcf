/*
 * Checks how MovieDetails parses a sample movie entry against the values the pages show. It also
 * checks the XMLParser attribute search with a stop-after-first filter, and where GetInsertIndex
 * places a title in a list of details and in a collection of view-model rows. PosterTests reuses
 * the shared entry constant to seed a saved collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using My_MovieDB;
using Xunit;

namespace Tests
{
    public class MovieDetailsTests
    {
        /// <summary>
        /// The sample entry mixes genre and keyword categories, puts a director among the actors
        /// and has two posters. The keyword, the director and the second poster are there so the
        /// assertions can show that each is left out where it should be.
        /// </summary>
        internal const string GetInfoEntry = @"<movie>
  <name>Night Harbor</name>
  <id>101</id>
  <imdb_id>tt0000101</imdb_id>
  <rating>7.5</rating>
  <certification>PG-13</certification>
  <released>2004-06-18</released>
  <runtime>112</runtime>
  <overview>A harbor pilot guides one last ship through the fog.</overview>
  <categories>
    <category type=""genre"" name=""Drama"" id=""18""/>
    <category type=""keyword"" name=""fog"" id=""901""/>
    <category type=""genre"" name=""Thriller"" id=""53""/>
  </categories>
  <cast>
    <person name=""Ada Brandt"" job=""Actor"" character=""Pilot"" id=""1""/>
    <person name=""Lou Marlow"" job=""Director"" id=""2""/>
    <person name=""Jon Weir"" job=""Actor"" character=""Captain"" id=""3""/>
  </cast>
  <images>
    <image type=""backdrop"" size=""original"" url=""http://img.example/b1.jpg"" id=""b1""/>
    <image type=""poster"" size=""original"" url=""http://img.example/p1-original.jpg"" id=""p1""/>
    <image type=""poster"" size=""original"" url=""http://img.example/p2-original.jpg"" id=""p2""/>
  </images>
</movie>";

        [Fact]
        public void GetInfoEntryGivesWhatThePagesShow()
        {
            MovieDetails movie = new MovieDetails(GetInfoEntry);

            Assert.Equal("101", movie.TMDB_ID);
            Assert.Equal("Night Harbor", movie.Name);
            // Release keeps only the year part of the released date.
            Assert.Equal("2004", movie.Release);
            // Only genre categories are joined, with a comma and a space, in document order, so
            // the keyword category never appears.
            Assert.Equal("Drama, Thriller", movie.Category);
            Assert.Equal("Lou Marlow", movie.Director);
            Assert.Equal("Ada Brandt, Jon Weir", movie.Actors);
            Assert.Equal("112 Minutes", movie.Runtime);
            Assert.Equal("tt0000101", movie.IMDB_ID);
            // FilterString lowercases the name, actors, director, a format and the categories,
            // joined by ^. The entry names no format, so MovieDetails supplies the blu-ray part.
            Assert.Equal("night harbor^ada brandt, jon weir^lou marlow^blu-ray^drama, thriller", movie.FilterString);

            MovieDataAdvancedSearchParams posterParams = new MovieDataAdvancedSearchParams();
            posterParams.AttributeFilters.Add(new AttributeCompareFilter { AttributeName = "type", AttributeValue = "poster" });
            posterParams.StopAfterFirstResult = true;
            // With StopAfterFirstResult set, the first image whose type is poster is returned, so
            // the second poster is never reached.
            Assert.Equal("http://img.example/p1-original.jpg", XMLParser.GetMovieDataString(movie.XMLData, "images", "url", posterParams));
            // The images element carries a url but no type, so the filter passes over it and the
            // url of the child poster is returned instead.
            Assert.Equal("http://img.example/p1.jpg", XMLParser.GetMovieDataString(
                "<movie><images url=\"http://img.example/all\"><image type=\"poster\" url=\"http://img.example/p1.jpg\"/></images></movie>", "images", "url", posterParams));
        }
    
        /// <summary>
        /// Builds a MovieDetails that holds only a name, which is all the insert-index checks need.
        /// </summary>
        static MovieDetails Titled(string name)
        {
            return new MovieDetails("<movie><name>" + name + "</name></movie>");
        }

        [Fact]
        public void InsertIndexSetsLeadingArticlesAsideAndPutsEqualTitlesAfter()
        {
            string[] sorted = { "Alien", "Heat", "The Matrix", "Up" };
            List<MovieDetails> details = new List<MovieDetails>();
            ObservableCollection<MovieViewModel> rows = new ObservableCollection<MovieViewModel>();
            foreach (string name in sorted)
            {
                details.Add(Titled(name));
                rows.Add(new MovieViewModel { Name = name });
            }

            // A leading The or A is set aside when ordering. The Glass Orchard sorts as Glass
            // Orchard, between Alien and Heat, which gives 1. A Quiet Orbit sorts as Quiet Orbit,
            // after The Matrix and before Up, which gives 3.
            Assert.Equal(1, Titled("The Glass Orchard").GetInsertIndex(details));
            // An equal title goes after the existing one: Heat already sits at index 1, so the new
            // Heat takes 2.
            Assert.Equal(2, Titled("Heat").GetInsertIndex(details));
            Assert.Equal(3, Titled("A Quiet Orbit").GetInsertIndex(details));
            Assert.Equal(0, Titled("Abyss").GetInsertIndex(details));
            // The view-model rows carry only Name, and they must give the same indexes as the full
            // details.
            Assert.Equal(1, Titled("The Glass Orchard").GetInsertIndex(rows));
            Assert.Equal(2, Titled("Heat").GetInsertIndex(rows));
            Assert.Equal(3, Titled("A Quiet Orbit").GetInsertIndex(rows));
            Assert.Equal(0, Titled("Abyss").GetInsertIndex(rows));
        }
    }
}
