// Stand-in for the widget's servers (finance gateway, widget content router, logo host): listens on
// http://*:PORT/ and answers every absolute URL that a client sends it through http_proxy.
using System;
using System.IO;
using System.Threading;

namespace StockServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int nPort;
            if (args.Length < 1 || !Int32.TryParse(args[0], out nPort))
            {
                Console.Error.WriteLine("usage: StockServer PORT");
                return 2;
            }

            StandInServer server = new StandInServer(nPort, Path.Combine(AppContext.BaseDirectory, "data"));
            server.Start();
            Console.WriteLine("Stand-in server listening on http://*:{0}/", nPort);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
