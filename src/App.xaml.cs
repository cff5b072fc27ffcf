/*
 * Holds the app-wide state of a Windows Phone app: view models shared as lazily created static
 * instances, helpers over the isolated storage settings store, and a background save that merges
 * overlapping requests. On deactivation, the current page's type name is recorded and that page's
 * view model writes transient data into the phone state dictionary. Activation reads the name back
 * and has the same view model restore itself. Save runs the settings write on a BackgroundWorker
 * and signals SaveWritten, so Deactivated and Closing can block until the write ends. The
 * constructor also renders a placeholder image into JPEG bytes once it has loaded.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows.Media.Imaging;
using System.IO;
using System.Collections.Generic;

namespace My_MovieDB
{
    public partial class App : Application
    {
        /// <summary>
        /// Backing fields for the view model properties below; each stays null until its property
        /// is first read.
        /// </summary>
        private static MainViewModel mainViewModel = null;
        private static SearchResultsViewModel searchResultsViewModel = null;
        private static MovieDetailsViewModel movieDetailsViewModel = null;
        private static MoviePosterGridViewModel moviePosterGridViewModel = null;

        /// <summary>
        /// Every Get/Set/Add/Remove helper and the save worker go through this store, so it must be
        /// assigned in the constructor before any of them run.
        /// </summary>
        private static IsolatedStorageSettings IsolatedStore = null;

        /// <summary>
        /// SaveInProgress stays true from the start of a background save until a completion finds
        /// nothing queued. SavePending records that Save was called during that span, so any number
        /// of such calls lead to one extra run.
        /// </summary>
        private static bool SaveInProgress = false;
        private static bool SavePending = false;
        // Set by the worker once a save has been written, so a wait for it needs no UI thread.
        private static ManualResetEvent SaveWritten = new ManualResetEvent(true);

        /// <summary>
        /// Holds the version read from settings at startup, and keeps "0.0" when none was stored
        /// yet.
        /// </summary>
        public static string CurrentSaveVersion = "0.0";
        public static string TMDBAPIKey = "YOUR_TMDB_API_KEY";
        public static string SaveVersion = "1.2";

        /// <summary>
        /// JPEG bytes of the placeholder image, filled in by the constructor's ImageOpened handler;
        /// readers may see null until the image has been decoded.
        /// </summary>
        public static byte[] DefaultEmptyImage = null;
        private static BackgroundWorker SaveThread;

        /// <summary>
        /// Each of the four view model properties creates its instance on first read and returns
        /// that same instance afterwards, so pages and lifecycle handlers share one object per
        /// type.
        /// </summary>
        public static MainViewModel MainViewModel
        {
            get 
            {
                if (mainViewModel == null)
                    mainViewModel = new MainViewModel();

                return mainViewModel;
            }
        }

        public static SearchResultsViewModel SearchResultsViewModel
        {
            get
            {
                if (searchResultsViewModel == null)
                    searchResultsViewModel = new SearchResultsViewModel();

                return searchResultsViewModel;
            }
        }

        public static MovieDetailsViewModel MovieDetailsViewModel
        {
            get
            {
                if (movieDetailsViewModel == null)
                    movieDetailsViewModel = new MovieDetailsViewModel();

                return movieDetailsViewModel;
            }
        }

        public static MoviePosterGridViewModel MoviePosterGridViewModel
        {
            get
            {
                if (moviePosterGridViewModel == null)
                    moviePosterGridViewModel = new MoviePosterGridViewModel();

                return moviePosterGridViewModel;
            }
        }

        public static DateTime ApplicationStartTime;

        public PhoneApplicationFrame RootFrame { get; private set; }

        private bool phoneApplicationInitialized = false;

        public App()
        {
            ApplicationStartTime = DateTime.Now;

            // Subscribed before InitializeComponent so exceptions raised while the XAML and frame
            // are set up reach the handler.
            UnhandledException += Application_UnhandledException;

            if (Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
            }

            InitializeComponent();

            InitializePhoneApplication();

            try
            {
               IsolatedStore = IsolatedStorageSettings.ApplicationSettings;
            }
            catch (Exception) { }

            // The stored version is read before the add below, and AddIsolatedValue never replaces
            // a key. So a first run keeps CurrentSaveVersion at "0.0" and stores "1.2", while a
            // later run reads back the version already stored.
            if (IsolatedStore.Contains("SaveVersion"))
            {
                CurrentSaveVersion = (string)IsolatedStore["SaveVersion"];
            }
            AddIsolatedValue("SaveVersion", SaveVersion);

            if (DefaultEmptyImage == null)
            {
                 BitmapImage bi = new BitmapImage(new Uri("/My%20MovieDB;component/Resources/Images/NoImage.png", UriKind.RelativeOrAbsolute));
                 // None starts decoding now rather than when the image is first used, so
                 // ImageOpened can fire while it is not on screen.
                 bi.CreateOptions = BitmapCreateOptions.None;
                 bi.ImageOpened += new EventHandler<RoutedEventArgs>(
                     (ios, ioe) =>
                     {
                         using (MemoryStream stream = new MemoryStream())
                         {
                             WriteableBitmap bitmap = new WriteableBitmap((BitmapImage)ios);
                             // Encodes at 167 by 231 pixels with orientation 0 and quality 100,
                             // then rewinds so the read below copies the stream from its first
                             // byte.
                             bitmap.SaveJpeg(stream, 167, 231, 0, 100);
                             stream.Seek(0, SeekOrigin.Begin);

                             DefaultEmptyImage = new byte[stream.Length];
                             stream.Read(DefaultEmptyImage, 0, DefaultEmptyImage.Length);
                             stream.Close();
                         }
                     }
                 );
            }

            // One worker serves every save, and RunWorkerAsync throws while it is busy, which is
            // why Save and the completion handler track SaveInProgress instead of starting it
            // again.
            SaveThread = new BackgroundWorker();
            SaveThread.DoWork += new DoWorkEventHandler(SaveThread_DoWork);
            SaveThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SaveThread_Completed);
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            if( !MainViewModel.IsDataLoaded )
                MainViewModel.LoadData();

            if (PhoneApplicationService.Current.State.ContainsKey("currentPage"))
            {
                string page = (string)PhoneApplicationService.Current.State["currentPage"];
                // Removed right after reading so the State.Add in the next deactivation does not
                // fail on a duplicate key.
                PhoneApplicationService.Current.State.Remove("currentPage");

                // These strings must match the page class names that Application_Deactivated
                // stores; a name not listed here restores nothing.
                if (page == "MainPage")
                    MainViewModel.ReadNonPersistentData(PhoneApplicationService.Current.State);
                else if (page == "SearchResults")
                    SearchResultsViewModel.ReadNonPersistentData(PhoneApplicationService.Current.State);
                else if (page == "MovieDetails")
                    MovieDetailsViewModel.ReadNonPersistentData(PhoneApplicationService.Current.State);
                else if (page == "MoviePosterGrid")
                    MoviePosterGridViewModel.ReadNonPersistentData(PhoneApplicationService.Current.State);
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // The cast yields null when the frame shows no PhoneApplicationPage, and then no page
            // name is stored.
            PhoneApplicationPage page = (Current as App).RootFrame.Content as PhoneApplicationPage;
            
            if (page != null)
            {
                // Stores the class name without namespace, so a page class MovieDetails yields
                // "MovieDetails".
                string pageName = page.GetType().Name;
                PhoneApplicationService.Current.State.Add("currentPage", pageName);

                if (pageName == "MainPage")
                {
                    MainViewModel.WriteNonPersistentData(PhoneApplicationService.Current.State);
                }
                else if (pageName == "SearchResults")
                {
                    SearchResultsViewModel.WriteNonPersistentData(PhoneApplicationService.Current.State);
                }
                else if (pageName == "MovieDetails")
                {
                    MovieDetailsViewModel.WriteNonPersistentData(PhoneApplicationService.Current.State);
                }
                else if (pageName == "MoviePosterGrid")
                {
                    MoviePosterGridViewModel.WriteNonPersistentData(PhoneApplicationService.Current.State);
                }
            }

            // Blocks until a save already started has been written, and returns at once when none
            // is running because SaveWritten starts signaled.
            SaveWritten.WaitOne();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            SaveWritten.WaitOne();
        }

        private void RootFrame_NavigationFailed(object sender, System.Windows.Navigation.NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        private void InitializePhoneApplication()
        {
            // Guards against building a second frame if called again.
            if (phoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        /// <summary>
        /// RootVisual is set only once the first navigation completes, then the handler
        /// unsubscribes so later navigations skip it.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        /// <summary>
        /// Only adds and returns untouched when the key exists. For a missing key the indexer read
        /// is expected to throw, and either catch then adds the value. Other exceptions are
        /// dropped, leaving the store unchanged.
        /// </summary>
        private static void AddIsolatedValue(string Key, object value)
        {
            if (IsolatedStore.Contains(Key))
                return;

            try
            {
                if (IsolatedStore[Key] != value)
                {
                    IsolatedStore[Key] = value;
                }
            }
            catch (KeyNotFoundException)
            {
                IsolatedStore.Add(Key, value);
            }
            catch (ArgumentException)
            {
                IsolatedStore.Add(Key, value);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds a missing key through AddIsolatedValue and overwrites an existing one; Save is what
        /// writes the store out.
        /// </summary>
        public static void SetIsolatedValue(string Key, object value)
        {
            if (!IsolatedStore.Contains(Key))
            {
                AddIsolatedValue(Key, value);
            }
            else
            {
                IsolatedStore[Key] = value;
            }
        }

        /// <summary>
        /// Returns null for a missing key, which a caller cannot tell apart from a stored null.
        /// </summary>
        public static object GetIsolatedValue(string Key)
        {
            if (IsolatedStore.Contains(Key))
            {
                return IsolatedStore[Key];
            }

            return null;
        }

        public static void RemoveIsolatedValue(string Key)
        {
            IsolatedStore.Remove(Key);
        }

        /// <summary>
        /// Example: three calls while a save runs set SavePending, so exactly one more save
        /// follows. Reset comes before RunWorkerAsync so the worker's Set always follows it and a
        /// waiter cannot pass early.
        /// </summary>
        public static void Save()
        {
            if (SaveInProgress)
            {
                SavePending = true;
                return;
            }
            
            SaveWritten.Reset();
            SaveThread.RunWorkerAsync();
            SaveInProgress = true;
        }

        void SaveThread_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                IsolatedStore.Save();
            }
            finally
            {
                // Set even when the save fails, so a wait for it ends.
                SaveWritten.Set();
            }
        }

        /// <summary>
        /// Starts the queued run directly, leaving SaveInProgress true across the chain until a
        /// completion finds nothing pending.
        /// </summary>
        void SaveThread_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (SavePending)
            {
                SavePending = false;
                SaveWritten.Reset();
                SaveThread.RunWorkerAsync();
            }
            else
            {
                SaveInProgress = false;
            }
        }

        public static void Load()
        {
        }

        /// <summary>
        /// Queries the Marketplace license on each call rather than caching the answer.
        /// </summary>
        public static bool IsTrial()
        {
            return new Microsoft.Phone.Marketplace.LicenseInformation().IsTrial();
        }
    }

    public enum SearchEditTypes
    {
        SEARCH_ADD,
        SEARCH_COLLECTION
    }
}
