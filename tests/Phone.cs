using System;
using System.Diagnostics;
using System.IO;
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

        internal static string Run(string store, params string[] commands)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "example.dll") + "\"");
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.Environment["PHONE_STORE"] = store;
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
    }
}
