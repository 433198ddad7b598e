/*
 * Runs HttpDownloader against the server behind Network's proxy and records each task's outcome by
 * task id. A finished task keeps its user data joined to the body it read, and a failed task keeps
 * its user data. The callbacks arrive on other threads, so the dictionaries are concurrent, and
 * the tests poll with App.WaitFor until the expected counts appear. The proxy is swapped through
 * the process-wide WebRequest.DefaultWebProxy, so any test that points it elsewhere restores
 * Network.UseServer in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using HttpDownloader;
using Xunit;

namespace StockWidget.Tests
{
    public class HttpDownloaderTests
    {
        private HttpDownloader.HttpDownloader m_Downloader = new HttpDownloader.HttpDownloader();
        private ConcurrentDictionary<uint, string> m_Finished = new ConcurrentDictionary<uint, string>();
        private ConcurrentDictionary<uint, object> m_Failed = new ConcurrentDictionary<uint, object>();

        public HttpDownloaderTests()
        {
            // The stream is read to the end inside the handler, and its text is prefixed with the
            // user data, so a result delivered to the wrong task shows up in the assert.
            m_Downloader.OnDownloadFinished += (uTaskId, userData, stream) => m_Finished[uTaskId] = userData + ":" + new StreamReader(stream).ReadToEnd();
            m_Downloader.OnDownloadFailed += (uTaskId, userData) => m_Failed[uTaskId] = userData;
        }

        [Fact]
        public void GetsAndAPostWithHeadersPastTheWorkersAllComeBack()
        {
            Network.UseServer();
            HttpRequestHeaderExt header = new HttpRequestHeaderExt { Method = "POST", ContentType = "text/xml", Headers = new WebHeaderCollection() };
            header.Headers["X-Client-ID"] = "IMSI=TEST";
            byte[] upload = Encoding.UTF8.GetBytes("<request><query type=\"getquotes\"><list><symbol>MSFT</symbol></list></query></request>");

            // Six GETs and one POST are more tasks than the three workers can take, so the later
            // tasks must wait in the queue and still come back.
            for (uint i = 1; i <= 6; ++i)
            {
                m_Downloader.Download(i, "http://logo.braribex.example/stocks/logo.png?get=" + i, "get" + i, null, null);
            }
            m_Downloader.Download(7, "http://finance-gateway.example/dgw?post=downloader", "post", header, upload);
            App.WaitFor(() => m_Finished.Count == 7);

            // Every GET must return exactly the text of the logo file under DataDir.
            string szLogo = File.ReadAllText(Path.Combine(Network.DataDir, "logo.png"));
            Assert.All(Enumerable.Range(1, 6), i => Assert.Equal("get" + i + ":" + szLogo, m_Finished[(uint)i]));
            Assert.StartsWith("post:<response>", m_Finished[7]);
            Assert.Contains("<symbol>MSFT</symbol>", m_Finished[7]);
            // The server logs the requests of every test, so Last with the query string as the key
            // picks out this test's POST.
            StockServer.StandInServer.Received post = Network.Requests("/dgw").Last(r => r.Url.Query == "?post=downloader");
            Assert.Equal("POST", post.szMethod);
            Assert.Equal("text/xml", post.szContentType);
            Assert.Equal("IMSI=TEST", post.szClientID);
            Assert.Empty(m_Failed);
        }

        [Fact]
        public void RequestsThatFailBeforeTheyAreSentLetTheQueueMoveOn()
        {
            // a proxy that takes connections and never answers holds the three workers
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // A started TcpListener that never calls Accept still completes connections into its
            // backlog, so requests sent through this proxy hang without an answer.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            try
            {
                for (uint i = 1; i <= 6; ++i)
                {
                    // Tasks 1 to 3 take the workers and hang. Tasks 4 to 6 carry an address that
                    // is not a URI, and task 7 is a good address queued behind them.
                    m_Downloader.Download(i, i <= 3 ? "http://logo.braribex.example/stocks/logo.png" : "no url", "held" + i, null, null);
                }
                m_Downloader.Download(7, "http://logo.braribex.example/stocks/logo.png", "queued", null, null);
                // Nothing has failed yet: the bad addresses are still waiting behind the held
                // workers, so their failure only comes once a worker frees up.
                Assert.Empty(m_Failed);

                Network.UseServer();
                // Stopping the listener breaks the held connections. Tasks 1 to 3 then fail, which
                // frees the workers for 4 to 6 to fail in turn. The six failures, together with
                // task 7 finishing, show that the queue moved past them.
                silent.Stop();
                App.WaitFor(() => m_Finished.ContainsKey(7));
                Assert.Equal(6, m_Failed.Count);
            }
            finally
            {
                // Stop is repeated here because an assert may throw before the listener has been
                // stopped; stopping a TcpListener twice is harmless.
                silent.Stop();
                Network.UseServer();
            }
        }

        [Fact]
        public void AnErrorAnswerFailsAndClosesItsConnection()
        {
            Network.UseServer();
            HttpRequestHeaderExt header = new HttpRequestHeaderExt { Method = "POST", ContentType = "text/xml" };
            int nPort = ((WebProxy)WebRequest.DefaultWebProxy).Address.Port;
            // Counts connections to the server's port that are in CLOSE_WAIT, meaning the server
            // has closed them but this side has not. A rise after the failures would mean an error
            // response left its connection open.
            Func<int> closedByServer = () => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == nPort && c.State == TcpState.CloseWait);
            int nBefore = closedByServer();

            for (uint i = 1; i <= 3; ++i)
            {
                // The body is cut-off XML, which the test expects the server to answer with an
                // error, so all three tasks should fail and none should finish.
                m_Downloader.Download(i, "http://finance-gateway.example/dgw", "bad", header, Encoding.UTF8.GetBytes("<request"));
            }
            App.WaitFor(() => m_Failed.Count == 3);

            Assert.True(closedByServer() <= nBefore);
            Assert.Empty(m_Finished);
        }

        [Fact]
        public void AnEmptyUrlAndARefusedConnectionFail()
        {
            Network.UseRefusingProxy();
            try
            {
                m_Downloader.Download(1, "", "empty", null, null);
                // An empty address fails before Download returns, because the failed callback is
                // checked with no wait.
                Assert.Equal("empty", m_Failed[1]);

                // The refusing proxy points at a port where nothing listens, so the connection is
                // refused, and this failure arrives later on another thread.
                m_Downloader.Download(2, "http://finance-gateway.example/dgw", "refused", null, null);
                App.WaitFor(() => m_Failed.ContainsKey(2));
                Assert.Equal("refused", m_Failed[2]);
                Assert.Empty(m_Finished);
            }
            finally
            {
                Network.UseServer();
            }
        }
    }
}
