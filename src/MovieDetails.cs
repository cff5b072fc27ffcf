/*
 * Builds one movie's record from the XML of a single TMDb movie entry, then keeps it in
 * serializable fields. Its members handle the poster as JPEG bytes, a lowercase filter string for
 * searching, and the position to insert it at in an alphabetized list. The constructor reads each
 * field through XMLParser and calls SetupFilterString last, so the filter string matches the
 * parsed values. Status and Format start as the first entry of their static string arrays.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Threading;
using System.Collections.Generic;

namespace My_MovieDB
{
    // Contains all the details for a given movie
    [DataContract]
    public class MovieDetails
    {
        // Fields that are retrieved

        [DataMember]
        public string XMLData;

        [DataMember]
        public string TMDB_ID;

        [DataMember]
        public string Status;
        [DataMember]
        public string Format;

        [DataMember]
        public string FilterString;

        [DataMember]
        public byte[] Poster;
        [DataMember]
        public string Name; // MOVIE TITLE
        [DataMember]
        public string Rating;
        [DataMember]
        public string Release; // MOVIE YEAR
        [DataMember]
        public string Category; // Genre
        [DataMember]
        public string Certification;
        [DataMember]
        public string Runtime;
        [DataMember]
        public string IMDB_ID;
        [DataMember]
        public string Director; // Director
        [DataMember]
        public string Actors; // Actors
        [DataMember]
        public string Summary;
        [DataMember]
        public string Notes; // User entered notes

        /// <summary>
        /// Index 0 of each array is the default that the constructor assigns to Format and Status.
        /// </summary>
        public static string[] MovieFormatStrings = { "Blu-Ray", "DVD" };
        public static string[] MovieStatusStrings = { "Owned", "Wished" };

        // Create MovieDetails object from received xml data
        public MovieDetails(string XMLData)
        {
            this.XMLData = XMLData;
            Status = MovieStatusStrings[0];
            Format = MovieFormatStrings[0];
			Poster = null;

            // The empty third argument and the three-argument form take a direct child's text. The
            // four-argument form picks the named attribute of entries that pass the attribute
            // filters.
            TMDB_ID = XMLParser.GetMovieDataString(XMLData, "id", "");
            Name = XMLParser.GetMovieDataString(XMLData, "name", "");
            Rating = XMLParser.GetMovieDataString(XMLData, "rating", "");
            Release = XMLParser.GetMovieDataString(XMLData, "released", "");
            // Only the year is kept: "1999-03-31" loses everything from the first dash and becomes
            // "1999". A value with no dash stays as it is.
            if (Release.Length > 0)
            {
                int dashIndex = Release.IndexOf("-");
                if (dashIndex != -1)
                {
                    Release = Release.Remove(dashIndex);
                }
            }
            MovieDataAdvancedSearchParams category_params = new MovieDataAdvancedSearchParams();
            // Of the category entries, only those whose type attribute is "genre" count toward
            // Category.
            category_params.AttributeFilters.Add(new AttributeCompareFilter { AttributeName = "type", AttributeValue = "genre" });
            Category = XMLParser.GetMovieDataString(XMLData, "categories", "name", category_params);
            Certification = XMLParser.GetMovieDataString(XMLData, "certification", "");
            Runtime = XMLParser.GetMovieDataString(XMLData, "runtime", "") + " Minutes";
            IMDB_ID = XMLParser.GetMovieDataString(XMLData, "imdb_id", "");

            MovieDataAdvancedSearchParams director_params = new MovieDataAdvancedSearchParams();
            // Director and Actors both come from the cast entries and differ only by the job
            // filter, "Director" or "Actor".
            director_params.AttributeFilters.Add(new AttributeCompareFilter { AttributeName = "job", AttributeValue = "Director" });
            Director = XMLParser.GetMovieDataString(XMLData, "cast", "name", director_params);

            MovieDataAdvancedSearchParams actor_params = new MovieDataAdvancedSearchParams();
            actor_params.AttributeFilters.Add(new AttributeCompareFilter { AttributeName = "job", AttributeValue = "Actor" });
            Actors = XMLParser.GetMovieDataString(XMLData, "cast", "name", actor_params);

            Summary = XMLParser.GetMovieDataString(XMLData, "overview", "");
            Notes = "Click To Enter Notes.";

			SetupFilterString();
        }
		
		// Set up filter string based on contents
		public void SetupFilterString()
		{
			// ToLower is called on each of Name, Actors, Director, Format and Category, so all
			// five must be non-null. The '^' separators keep text from one field running into the
			// next. Format is part of the string, so changing Format later needs a new call to
			// this method.
			FilterString = Name.ToLower() + '^' + Actors.ToLower() + '^' + Director.ToLower() + '^' + Format.ToLower() + '^' + Category.ToLower();
		}

		// Get poster image out of memorystream
		public BitmapImage GetPoster()
		{
            // Poster must hold encoded image bytes; a null array makes the MemoryStream
            // constructor throw. SetSource reads the stream before the using block disposes it.
            using (MemoryStream ms = new MemoryStream(this.Poster))
            {
                BitmapImage image = new BitmapImage();
                image.SetSource(ms);
                return image;
            }
		}

        // Set poster image
        public void SetPoster(BitmapImage poster)
        {
            // The poster is always re-encoded as a 167 by 231 JPEG at quality 100, whatever size
            // it had before.
            WriteableBitmap img = new WriteableBitmap(poster);
            using (MemoryStream ms = new MemoryStream())
            {
                img.SaveJpeg(ms, 167, 231, 0, 100);
                // SaveJpeg leaves the position at the end of the stream, so the stream is rewound
                // before its whole length is copied into Poster.
                ms.Seek(0, SeekOrigin.Begin);
                Poster = new Byte[ms.Length];
                ms.Read(Poster, 0, Poster.Length);
                ms.Close();
            }
        }

        // Get index at which to insert this movie to keep the list alphabetized
        public int GetInsertIndex(List<MovieDetails> list)
        {
            // Get newMovie name to alphabetize properly
            string myName = this.Name;
            // A leading "A " or "The " is dropped before comparing, so "The Matrix" sorts as
            // "Matrix". A name such as "Avatar" is unchanged because the space must follow the
            // article.
            if (myName.IndexOf("A ") == 0 || myName.IndexOf("The ") == 0)
            {
                myName = myName.Remove(0, myName.IndexOf(" ") + 1);
            }

            int j = 0;

            // The loop stops at the first entry whose stripped name sorts after this one, so it
            // only gives a sorted position if the list is already sorted by the same key. Example:
            // for "A Beautiful Mind" → "Beautiful Mind" against ["Alien", "The Matrix", "Zodiac"],
            // Alien is passed (j = 1) and Matrix stops the loop, giving 1. Equal names go after
            // the ones already there. An empty list gives 0.
            for (int i = 0; i < list.Count; ++i)
            {
                // Get compare name and strip off first word if "The " or "A "
                string compareName = list[i].Name;
                if (compareName.IndexOf("A ") == 0 || compareName.IndexOf("The ") == 0)
                {
                    compareName = compareName.Remove(0, compareName.IndexOf(" ") + 1);
                }

                if (myName.CompareTo(compareName) < 0)
                {
                    break;
                }
                ++j;
            }
            return j;
        }
        // Get index at which to insert this movie to keep the list alphabetized
        public int GetInsertIndex(ObservableCollection<MovieViewModel> list)
        {
            // Get newMovie name to alphabetize properly
            string myName = this.Name;
            if (myName.IndexOf("A ") == 0 || myName.IndexOf("The ") == 0)
            {
                myName = myName.Remove(0, myName.IndexOf(" ") + 1);
            }

            int j = 0;

            for (int i = 0; i < list.Count; ++i)
            {
                // Get compare name and strip off first word if "The " or "A "
                string compareName = list[i].Name;
                if (compareName.IndexOf("A ") == 0 || compareName.IndexOf("The ") == 0)
                {
                    compareName = compareName.Remove(0, compareName.IndexOf(" ") + 1);
                }

                if (myName.CompareTo(compareName) < 0)
                {
                    break;
                }
                ++j;
            }
            return j;
        }
    }
}
