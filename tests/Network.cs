/*
 * The server is created lazily, under a lock, on the first read of Server, and it keeps running
 * for the rest of the process. UseServer and UseRefusingProxy only swap
 * WebRequest.DefaultWebProxy, so every http request goes to loopback whatever host its address
 * names. Requests and Closes let tests inspect what the server logged and the price data it
 * serves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using StockServer;

namespace StockWidget.Tests
{
    /// <summary>
    /// The stand-in server, started once in this process on a free loopback port, and the proxy
    /// through which every http address of the library reaches it.
    /// </summary>
    internal static class Network
    {
        public static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");

        private static StandInServer s_Server;
        private static int s_nPort;

        public static StandInServer Server
        {
            get
            {
                // DataDir is a static readonly reference and so a stable lock object. The lock
                // keeps two tests that ask at once from creating two servers.
                lock (DataDir)
                {
                    if (s_Server == null)
                    {
                        s_nPort = FreePort();
                        s_Server = new StandInServer(s_nPort, DataDir);
                        s_Server.Start();
                    }
                    return s_Server;
                }
            }
        }

        public static void UseServer()
        {
            // Reading Server first ensures that the server runs and that s_nPort is set before the
            // proxy address is built from it.
            StandInServer server = Server;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + s_nPort);
        }

        public static void UseRefusingProxy()
        {
            // The port comes from a listener that has already been stopped, so nothing listens
            // there and connections to it are refused.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
        }

        public static StandInServer.Received[] Requests(string szPath)
        {
            // Locking on the list while it is filtered and copied stops the copy from interleaving
            // with other code that locks the same list while it changes it.
            lock (Server.Requests)
            {
                return Server.Requests.Where(r => r.Url.AbsolutePath == szPath).ToArray();
            }
        }

        // the closing prices of a symbol in the stand-in's data, oldest first
        public static string[] Closes(string szSymbol)
        {
            // Each line of stocks.txt is pipe-separated with the symbol first, and its fourth
            // field holds the closes separated by spaces. First throws when no line starts with
            // the symbol and a pipe.
            string szLine = File.ReadAllLines(Path.Combine(DataDir, "stocks.txt")).First(l => l.StartsWith(szSymbol + "|"));
            return szLine.Split('|')[3].Split(' ');
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and then released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }
    }
}
