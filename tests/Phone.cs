using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using My_MovieDB;
using Xunit;

namespace Tests
{
    // Runs the app in the host as a user would: the commands go to its standard input, one a line,
    // and the screens that it printed come back.
    static class Phone
    {
        internal static string NewStore()
        {
            return Directory.CreateTempSubdirectory("phone-store").FullName;
        }

        // proxy, when not null, is where http_proxy sends the app's requests.
        // A store that holds the movies, in their order, as the app saves its collection.
        internal static string StoreWith(params MovieDetails[] movies)
        {
            string store = NewStore();
            foreach (MovieDetails movie in movies)
                movie.Poster = movie.Poster ?? new byte[] { 1 };
            Store.Write(Path.Combine(store, "settings.xml"), new Dictionary<string, object>
            {
                { "Movies", movies.ToList() }, { "SaveVersion", "1.2" }
            });
            return store;
        }

        internal static string Run(string store, string proxy, params string[] commands)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "example.dll") + "\"");
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.Environment["PHONE_STORE"] = store;
            start.Environment["http_proxy"] = proxy;
            using (Process host = Process.Start(start))
            {
                foreach (string command in commands)
                    host.StandardInput.WriteLine(command);
                host.StandardInput.Close();
                string errors = null;
                host.ErrorDataReceived += (s, e) => errors += e.Data;
                host.BeginErrorReadLine();
                string screens = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.True(host.ExitCode == 0, screens + errors);
                return screens;
            }
        }

        // An image as the host shows it.
        internal static string Image(byte[] bytes)
        {
            return "image " + bytes.Length + " bytes #" + Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 8).ToLower();
        }

        // The screen that the host printed after the command.
        internal static string After(string screens, string command)
        {
            string rest = screens.Substring(screens.IndexOf("> " + command + "\n") + command.Length + 3);
            int next = rest.IndexOf("\n> ");
            return next == -1 ? rest : rest.Substring(0, next + 1);
        }
    }
}
