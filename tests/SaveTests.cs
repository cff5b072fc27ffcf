/*
 * Saves a search result and checks it across app starts, then checks the 30-movie trial limit
 * under both message box answers. It also checks that App.Save requests made while a save runs are
 * carried out afterwards rather than lost. The first tests go through the phone harness against
 * the Tmdb fixture. The last one drives App directly on the dispatcher and watches settings.xml in
 * the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Shell;
using My_MovieDB;
using Xunit;

namespace Tests
{
    public class SaveTests : IClassFixture<Tmdb>
    {
        /// <summary>
        /// Opens the second result for harbor; results are sorted, so index 1 is the entry after
        /// Harbor Lights.
        /// </summary>
        static readonly string[] OpenNightHarbor =
        {
            "tap add", "type MovieSearchEdit harbor", "enter MovieSearchEdit", "wait Harbor Lights", "tap ResultListBox 1"
        };

        readonly Tmdb tmdb;

        public SaveTests(Tmdb tmdb)
        {
            this.tmdb = tmdb;
        }

        /// <summary>
        /// Appends commands to the shared prefix, so each test starts from the same details page.
        /// </summary>
        static string[] Then(params string[] commands)
        {
            List<string> all = new List<string>(OpenNightHarbor);
            all.AddRange(commands);
            return all.ToArray();
        }

        [Fact]
        public void SavedResultIsListedAndKeptAcrossStarts()
        {
            string store = Phone.NewStore();
            string screens = Phone.Run(store, tmdb.Proxy, Then("tap save", "back"));

            string details = Phone.After(screens, "tap ResultListBox 1");
            Assert.StartsWith("[MovieDetails]", details);
            // These are the fields and defaults the details page shows for an unsaved result,
            // including the stars image width for the 7.5 rating and the notes placeholder.
            foreach (string shown in new[] { "(2) Night Harbor\n", "image 21 bytes #", "image /Images/stars.png, width 112.5\n",
                "Owned\n", "Blu-Ray\n", "Notes: [Click To Enter Notes.]", "2004\n", "112 Minutes\n", "tt0000101\n",
                "Drama, Thriller\n", "(7.5)\n", "Lou Marlow\n", "Ada Brandt, Jon Weir", "A harbor pilot guides" })
                Assert.Contains(shown, details);
            // An unsaved result offers only save on the app bar.
            Assert.Matches(@"\napp bar: \(\d+\) save\n$", details);
            Assert.StartsWith("[SearchResults]", Phone.After(screens, "tap save"));
            string saved = "0: image 21 bytes #949937cc | Night Harbor | Owned - Blu-Ray | (2004) - Drama, Thriller\n";
            Assert.Contains(saved, Phone.After(screens, "back"));

            // Started again: the collection is listed, and the saved result opens as the saved movie.
            screens = Phone.Run(store, tmdb.Proxy, OpenNightHarbor);
            Assert.Contains(saved, screens.Substring(0, screens.IndexOf("> ")));
            // Once the movie is saved, opening the same result offers lend instead of save.
            Assert.Matches(@"\napp bar: \(\d+\) lend\napp closed\n$", screens);
        }

        [Fact]
        public void TrialStopsTheThirtyFirstSaveAndOffersTheMarketplace()
        {
            // Thirty stored movies fill the trial collection, so the save that follows would be
            // the 31st.
            MovieDetails[] movies = new MovieDetails[30];
            for (int i = 0; i < 30; i++)
                movies[i] = new MovieDetails("<movie><id>" + (900 + i) + "</id><name>Saved " + (10 + i) + "</name></movie>");
            string store = Phone.StoreWith(movies);

            // The first refused save is answered cancel and stays on the details page. The second
            // is answered ok, which opens the marketplace before returning.
            string screens = Phone.Run(store, tmdb.Proxy, Then("tap save", "answer cancel", "tap save", "answer ok", "back", "back"));

            Assert.Contains("message box: Trial Mode Limit Reached: Trial mode only allows for collection sizes up to 30 movies.", Phone.After(screens, "tap save"));
            Assert.StartsWith("[MovieDetails]", Phone.After(screens, "answer cancel"));
            Assert.DoesNotContain("message box", Phone.After(screens, "answer cancel"));
            Assert.StartsWith("marketplace opened: Applications YOUR_MARKETPLACE_APP_ID\n[MovieDetails]", Phone.After(screens, "answer ok"));
            // Neither answer adds the movie: the last main list holds entry 29 and no Night
            // Harbor.
            Assert.DoesNotContain("Night Harbor", screens.Substring(screens.LastIndexOf("[MainPage]")));
            Assert.Contains("29: image 1 bytes", screens.Substring(screens.LastIndexOf("[MainPage]")));
        }

        [Fact]
        public void SaveRequestedWhileASaveRunsIsSavedAfterIt()
        {
            string store = Phone.NewStore();
            string settings = Path.Combine(store, "settings.xml");
            // PHONE_STORE is set to the fresh store before App is created.
            Environment.SetEnvironmentVariable("PHONE_STORE", store);
            Deployment.Current.Dispatcher.Invoke(() =>
            {
                new App();
                App.SetIsolatedValue("Probe", "first");
                App.Save();
                App.SetIsolatedValue("Probe", "second");
                // The two Save calls here come while the first save may still be running. The file
                // must end with the second value, so a request made during a save is not dropped.
                App.Save();
                App.Save();
            });
            WaitForSaved(settings, "second");

            // The saves have ended, so the next request saves again.
            Deployment.Current.Dispatcher.Invoke(() =>
            {
                App.SetIsolatedValue("Probe", "third");
                App.Save();
            });
            WaitForSaved(settings, "third");

            // On the phone the app closes on the UI thread: closing waits for a running save
            // without it.
            bool closed = false;
            Deployment.Current.Dispatcher.Invoke(() =>
            {
                App.Save();
                PhoneApplicationService.Current.Close();
                // Closed is waited on with a ten-second limit, and a false result fails the
                // assertion below.
                closed = PhoneApplicationService.Current.Closed.Wait(TimeSpan.FromSeconds(10));
            });
            Assert.True(closed);
        }

        /// <summary>
        /// Polls every 50 ms until the settings file exists and its Probe value matches, and fails
        /// once ten seconds have passed.
        /// </summary>
        static void WaitForSaved(string settings, string probe)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!File.Exists(settings) || (string)Store.Read(settings)["Probe"] != probe)
            {
                Assert.True(DateTime.Now < deadline, "not saved: " + probe);
                Thread.Sleep(50);
            }
        }
    }
}
