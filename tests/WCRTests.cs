/*
 * Tests WCR_Mgr, which supplies display strings, links, a logo and the server URLs that
 * StockService's requests go to. These come from a content request to the server and are saved in
 * storage between starts. Server URLs are asked for with AsyncGetStockServerURL and delivered
 * through one callback per request, so GetServerURLs waits on a CountdownEvent until every
 * SERVER_URL type has answered. The tests cover the defaults with nothing cached, fetching and
 * reading back overdue content, many callers at once, and a content request the server rejects.
 */
using System;
using System.IO;
using System.Threading;
using StockWCR;
using Xunit;

namespace StockWidget.Tests
{
    public class WCRTests
    {
        [Fact]
        public void NothingCachedGivesTheDefaults()
        {
            App.Restart(App.DEVICE);
            WCR_Mgr mgr = WCR_Mgr.GetInst();

            Assert.Equal("FINANCE", mgr.GetInfoString(INFO_STRING.Finance));
            Assert.Equal("Quotes delayed", mgr.GetInfoString(INFO_STRING.QuotesDelay));
            Assert.Equal("- Related News", mgr.GetInfoString(INFO_STRING.RelatedNews));
            Assert.Equal("http://m.finance-portal.example/widget/finance", mgr.GetWebsiteLink(WEB_LINK.FinanceLink));
            Assert.Equal("http://m.finance-portal.example/widget/finance/delayedquotes", mgr.GetWebsiteLink(WEB_LINK.QuotesLink));
            // The logo is given as a relative component URI, and the image must also exist as a
            // manifest resource under the same path.
            Assert.Equal(new Uri("/StockWCR;component/Res/Generic/Images/Yahoo logo.png", UriKind.Relative), mgr.GetLogoImgSrc().UriSource);
            Assert.NotNull(typeof(WCR_Mgr).Assembly.GetManifestResourceStream("Res/Generic/Images/Yahoo logo.png"));
        }

        // asks WCR_Mgr for every server URL and waits for them
        private static string[] GetServerURLs(WCR_Mgr mgr)
        {
            // SERVER_URL.MAX is used as the count of URL types, so the array has one slot per
            // value from 0 to MAX - 1.
            string[] urls = new string[(int)SERVER_URL.MAX];
            CountdownEvent answered = new CountdownEvent(urls.Length);
            for (int i = 0; i < urls.Length; ++i)
            {
                mgr.AsyncGetStockServerURL((SERVER_URL)i, (sender, e) =>
                {
                    WCRServerURLAvailableEventArgs args = (WCRServerURLAvailableEventArgs)e;
                    // The slot is chosen from the answer's UrlType, not from the loop index, so
                    // the answers may arrive in any order.
                    urls[(int)args.UrlType] = args.szServerURL;
                    answered.Signal();
                });
            }
            // Wait returns false after 20 seconds if a callback never came, so the test fails
            // instead of hanging.
            Assert.True(answered.Wait(20000));
            return urls;
        }

        [Fact]
        public void OverDueContentIsFetchedSavedAndReadBackAtTheNextStart()
        {
            Network.UseServer();
            App.Restart(App.DEVICE);
            WCR_Mgr mgr = WCR_Mgr.GetInst();
            ManualResetEvent updated = new ManualResetEvent(false);
            mgr.WCRContentUpdatedEvent += (sender, e) => updated.Set();
            // Other tests may already have requested the content path, so this count marks where
            // this test's requests start.
            int nRouterRequests = Network.Requests("/wcr/content").Length;

            string[] urls = GetServerURLs(mgr);
            Assert.True(updated.WaitOne(20000));

            // The body carries the model id, SKU and CID that BRARIBEXDeviceInfo reads from
            // App.DEVICE, the same values DeviceInfoTests asserts.
            Assert.Equal("mid=PD7220000&sku=401&cid=BRARI001", Network.Requests("/wcr/content")[nRouterRequests].szBody);
            Assert.StartsWith("http://quotes.wcr-gateway.example/dgw?", urls[(int)SERVER_URL.GetQuotes]);
            Assert.StartsWith("http://chart.wcr-gateway.example/dgw?", urls[(int)SERVER_URL.GetChart]);
            Assert.StartsWith("http://symbol.wcr-gateway.example/dgw?", urls[(int)SERVER_URL.GetSymbol]);
            Assert.Equal("MARKETS", mgr.GetInfoString(INFO_STRING.Finance));
            Assert.Equal("- Market News", mgr.GetInfoString(INFO_STRING.RelatedNews));
            Assert.Equal("http://m.finance-portal.example/widget/markets/delayedquotes", mgr.GetWebsiteLink(WEB_LINK.QuotesLink));
            Assert.NotNull(mgr.GetLogoImgSrc().Source);

            // The restart keeps storage, so the strings, links, logo bytes and URLs must all come
            // from what was saved, and the content path must not be requested again.
            App.Restart(App.DEVICE, false);
            mgr = WCR_Mgr.GetInst();
            Assert.Equal("Quotes delayed 15 min", mgr.GetInfoString(INFO_STRING.QuotesDelay));
            Assert.Equal("http://m.finance-portal.example/widget/markets", mgr.GetWebsiteLink(WEB_LINK.FinanceLink));
            MemoryStream logo = new MemoryStream();
            mgr.GetLogoImgSrc().Source.CopyTo(logo);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Network.DataDir, "logo.png")), logo.ToArray());
            Assert.Equal(urls, GetServerURLs(mgr));
            Assert.Equal(nRouterRequests + 1, Network.Requests("/wcr/content").Length);
        }

        [Fact]
        public void EachServerURLCallbackIsCalledOnceWhenThreadsAskAtOnce()
        {
            // checked today, so WCR_Mgr answers each caller at once on its own thread
            App.Restart(App.DEVICE);
            WCR_DB.GetInst().SaveDateTimeToDB(DateTime.Now, "WCR_DATETIME_CHECKTIME");
            App.Restart(App.DEVICE, false);
            WCR_Mgr mgr = WCR_Mgr.GetInst();
            // One counter per call, 2000 calls per thread; each callback must raise its own
            // counter to exactly 1.
            int[] calls = new int[8 * 2000];
            Exception failure = null;
            // Every thread blocks on this event until Set releases them all together, so the calls
            // overlap.
            ManualResetEvent start = new ManualResetEvent(false);
            Thread[] threads = new Thread[8];
            for (int t = 0; t < threads.Length; ++t)
            {
                int nFirst = t * 2000;
                threads[t] = new Thread(() =>
                {
                    start.WaitOne();
                    try
                    {
                        for (int n = nFirst; n < nFirst + 2000; ++n)
                        {
                            int nCall = n;
                            // n % 3 cycles through the first three URL types.
                            mgr.AsyncGetStockServerURL((SERVER_URL)(n % 3), (sender, e) =>
                            {
                                // a callback does work, as StockService's start a download
                                Interlocked.Increment(ref calls[nCall]);
                                Thread.Yield();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on a worker thread would not fail the test on its own, so
                        // it is kept and asserted on the test's thread after Join.
                        failure = ex;
                    }
                });
            }
            foreach (Thread thread in threads)
            {
                thread.Start();
            }
            start.Set();
            foreach (Thread thread in threads)
            {
                thread.Join();
            }

            Assert.Null(failure);
            Assert.All(calls, nCalls => Assert.Equal(1, nCalls));
        }

        [Fact]
        public void ARejectedRouterRequestKeepsTheDefaults()
        {
            Network.UseServer();
            // With an empty CID the content request is rejected, so the default chart URL and
            // title remain, and there is no logo.
            App.Restart(App.DEVICE.Replace("wcCID=BRARI001", "wcCID="));
            WCR_Mgr mgr = WCR_Mgr.GetInst();

            string[] urls = GetServerURLs(mgr);

            Assert.Equal("http://api.finance-portal.example/dgw?imei=DEVICEMOBILE&apptype=finance&src=PARTNER01", urls[(int)SERVER_URL.GetChart]);
            Assert.Equal("FINANCE", mgr.GetInfoString(INFO_STRING.Finance));
            Assert.Null(mgr.GetLogoImgSrc().Source);
        }
    }
}
