/*
 * Starts the server with dotnet in a separate process and blocks until it accepts TCP connections,
 * so each test class begins with a reachable server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    // The TMDb replacement, started for a test class on a free port; Proxy is its address.
    public sealed class Tmdb : IDisposable
    {
        readonly Process server;

        public Tmdb()
        {
            // Binding to port 0 lets the system choose a free port, and the probe is stopped so
            // the server can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "tmdb.dll") + "\" " + port));
            Proxy = "http://127.0.0.1:" + port;

            // Tries to connect every 100 ms. After 30 seconds the exception filter no longer
            // matches, so the SocketException escapes and the fixture fails.
            for (DateTime deadline = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                }
            }
        }

        public string Proxy { get; private set; }

        public void Dispose()
        {
            // Kills the server process when the test class is done with it.
            server.Kill();
            server.Dispose();
        }
    }
}
