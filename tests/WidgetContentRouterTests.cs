/*
 * Sends requests through the router from GetInstance, against the server chosen by
 * Network.UseServer, and checks what the download-finished event delivers. The handler queues each
 * answer so the test thread can wait for answers raised on other threads. A filled form must
 * return the contents of wcr.json; an empty Cid or a null URL must return an empty string.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using WidgetContentRouter;
using Xunit;

namespace StockWidget.Tests
{
    public class WidgetContentRouterTests
    {
        [Fact]
        public void TheFormReachesTheRouterAndItsJsonComesBackOrEmpty()
        {
            Network.UseServer();
            BlockingCollection<string> answers = new BlockingCollection<string>();
            WidgetContentRouter.WidgetContentRouter.Delegate_WCRDownload handler = szJSON => answers.Add(szJSON);
            WidgetContentRouter.WidgetContentRouter router = WidgetContentRouter.WidgetContentRouter.GetInstance();
            router.OnWCRDownloadFinished += handler;
            try
            {
                RequestMessage req = new RequestMessage { URL = "http://wcr.braribex.example/wcr/content", Mid = "PD7220000", Sku = "401", Cid = "BRARI001", Pty = "2" };
                router.RequestMessage(req);
                string szAnswer;
                // TryTake waits up to 20000 milliseconds and returns false if no answer arrived in
                // time.
                Assert.True(answers.TryTake(out szAnswer, 20000));
                Assert.Equal(File.ReadAllText(Path.Combine(Network.DataDir, "wcr.json")), szAnswer);
                StockServer.StandInServer.Received received = Network.Requests("/wcr/content").Last();
                // The posted body keeps the field order mid, sku, cid, pty.
                Assert.Equal("mid=PD7220000&sku=401&cid=BRARI001&pty=2", received.szBody);
                Assert.Equal("application/x-www-form-urlencoded", received.szContentType);
                Assert.Equal("IMSI=TEST", received.szClientID);

                req.Cid = "";
                router.RequestMessage(req);
                Assert.True(answers.TryTake(out szAnswer, 20000));
                Assert.Equal("", szAnswer);

                // two requests at once each get their own answer
                router.RequestMessage(new RequestMessage { URL = req.URL, Mid = "PD7220000", Sku = "401", Cid = "BRARI001" });
                router.RequestMessage(req);
                string szOther = null;
                Assert.True(answers.TryTake(out szAnswer, 20000) && answers.TryTake(out szOther, 20000));
                // The two answers may arrive in either order, so sorting by length puts the empty
                // one first.
                Assert.Equal(new[] { "", File.ReadAllText(Path.Combine(Network.DataDir, "wcr.json")) }, new[] { szAnswer, szOther }.OrderBy(s => s.Length));

                req.URL = null;
                router.RequestMessage(req);
                // A zero timeout requires the empty answer to be raised before RequestMessage
                // returns.
                Assert.True(answers.TryTake(out szAnswer, 0));
                Assert.Equal("", szAnswer);
            }
            finally
            {
                // Removing the handler stops it collecting answers from later uses of the router.
                router.OnWCRDownloadFinished -= handler;
            }
        }
    }
}
