// Stand-in for the widget's servers, from the data files beside it:
// - the finance gateway: POST of <request><query type="getsymbol|getquotes|getchart"> to /dgw on any host;
// - the widget content router: POST of mid=...&sku=...&cid=...[&pty=...] to /wcr/content, answered with wcr.json;
// - the logo host: GET of /stocks/<file>.png, answered with that image file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace StockServer
{
    public class StandInServer
    {
        private const long DAY_MS = 24L * 60 * 60 * 1000;

        // trading days that each chart range covers
        private static readonly Dictionary<string, int> s_RangeDays = new Dictionary<string, int>
        {
            { "1d", 1 }, { "5d", 5 }, { "1m", 21 }, { "3m", 63 }, { "6m", 126 }, { "1y", 252 }
        };

        private HttpListener m_Listener = new HttpListener();
        private string m_szDataDir;

        /// <summary>
        /// Every request received, in order.
        /// </summary>
        public List<Received> Requests { get; } = new List<Received>();

        public class Received
        {
            public string szMethod;
            public Uri Url;
            public string szContentType;
            public string szClientID;
            public string szBody;
        }

        private class Stock
        {
            public string szSymbol;
            public string szName;
            public string szVolume;
            public double[] Closes;
        }

        public StandInServer(int nPort, string szDataDir)
        {
            m_szDataDir = szDataDir;
            m_Listener.Prefixes.Add("http://*:" + nPort + "/");
        }

        public void Start()
        {
            m_Listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_Listener.Stop();
        }

        private void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;

            int nStatus = 200;
            string szType = "text/xml";
            byte[] body;
            try
            {
                string szPath = request.Url.AbsolutePath;
                string szBody = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (Requests)
                {
                    Requests.Add(new Received { szMethod = request.HttpMethod, Url = request.Url, szContentType = request.ContentType, szClientID = request.Headers["X-Client-ID"], szBody = szBody });
                }
                if (request.HttpMethod == "POST" && szPath == "/dgw")
                {
                    body = Encoding.UTF8.GetBytes(AnswerGateway(XDocument.Parse(szBody)).ToString());
                }
                else if (request.HttpMethod == "POST" && szPath == "/wcr/content")
                {
                    szType = "application/json";
                    body = AnswerRouter(szBody);
                }
                else if (request.HttpMethod == "GET" && szPath.StartsWith("/stocks/") && szPath.EndsWith(".png"))
                {
                    szType = "image/png";
                    body = File.ReadAllBytes(Path.Combine(m_szDataDir, Path.GetFileName(szPath)));
                }
                else
                {
                    throw new FileNotFoundException(szPath);
                }
            }
            catch (FileNotFoundException)
            {
                nStatus = 404;
                body = new byte[0];
            }
            catch (Exception ex)
            {
                nStatus = 400;
                body = Encoding.UTF8.GetBytes(ex.Message);
            }

            context.Response.StatusCode = nStatus;
            context.Response.ContentType = szType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The router's content for a phone that names its mid, sku and cid.
        /// </summary>
        private byte[] AnswerRouter(string szForm)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string szPair in szForm.Split('&'))
            {
                string[] pair = szPair.Split('=');
                form[pair[0]] = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "";
            }
            foreach (string szField in new string[] { "mid", "sku", "cid" })
            {
                if (!form.ContainsKey(szField) || form[szField] == "")
                {
                    throw new ArgumentException("missing " + szField);
                }
            }
            return File.ReadAllBytes(Path.Combine(m_szDataDir, "wcr.json"));
        }

        private XElement AnswerGateway(XDocument request)
        {
            XElement query = request.Root.Element("query");
            string szType = (string)query.Attribute("type");
            List<Stock> stocks = LoadStocks();
            XElement list = new XElement("list");
            XElement result = new XElement("result", new XAttribute("timestamp", NowMs()), list);

            if (szType == "getsymbol")
            {
                string szPhrase = ((string)query.Element("phrase")).ToLowerInvariant();
                int nCount = (int)query.Element("count");
                foreach (Stock stock in stocks.Where(s => s.szSymbol.ToLowerInvariant().Contains(szPhrase) || s.szName.ToLowerInvariant().Contains(szPhrase)).Take(nCount))
                {
                    list.Add(new XElement("quote", new XElement("symbol", stock.szSymbol), new XElement("name", stock.szName), new XElement("link", Link(stock))));
                }
            }
            else if (szType == "getquotes")
            {
                foreach (string szSymbol in query.Element("list").Elements("symbol").Select(e => e.Value))
                {
                    Stock stock = stocks.FirstOrDefault(s => s.szSymbol == szSymbol);
                    if (stock != null)
                    {
                        list.Add(Quote(stock));
                    }
                }
            }
            else if (szType == "getchart")
            {
                Stock stock = stocks.FirstOrDefault(s => s.szSymbol == (string)query.Element("symbol"));
                if (stock == null)
                {
                    list.Remove();
                }
                else
                {
                    AddChart(list, stock, s_RangeDays[(string)query.Element("range")]);
                }
            }
            else
            {
                throw new ArgumentException("unknown query type " + szType);
            }

            return new XElement("response", result);
        }

        // price, change, percentage and the day's open, high and low from the last two closes
        private static XElement Quote(Stock stock)
        {
            int n = stock.Closes.Length;
            double dbPrice = stock.Closes[n - 1];
            double dbOpen = n > 1 ? stock.Closes[n - 2] : dbPrice;
            double dbChange = dbPrice - dbOpen;
            return new XElement("quote",
                new XElement("symbol", stock.szSymbol),
                new XElement("name", stock.szName),
                new XElement("price", Format(dbPrice)),
                new XElement("change", (dbChange >= 0 ? "+" : "") + Format(dbChange)),
                new XElement("changepercent", (dbChange >= 0 ? "+" : "") + Format(dbChange / dbOpen * 100) + "%"),
                new XElement("open", Format(dbOpen)),
                new XElement("high", Format(Math.Max(dbOpen, dbPrice))),
                new XElement("low", Format(Math.Min(dbOpen, dbPrice))),
                new XElement("volume", stock.szVolume),
                new XElement("link", Link(stock)));
        }

        // one point a day of the range, each opening at the close before it; the last close is today's
        private static void AddChart(XElement list, Stock stock, int nDays)
        {
            int n = stock.Closes.Length;
            int nFirst = Math.Max(1, n - nDays);
            long lTodayClose = (NowMs() / DAY_MS) * DAY_MS + 16 * 60 * 60 * 1000;
            long lFirstClose = lTodayClose - (n - 1 - nFirst) * DAY_MS;
            list.Add(new XElement("meta",
                new XElement("marketopen", lFirstClose - 7 * 60 * 60 * 1000),
                new XElement("marketclose", lTodayClose)));
            for (int i = nFirst; i < n; ++i)
            {
                list.Add(new XElement("point",
                    new XAttribute("timestamp", lTodayClose - (n - 1 - i) * DAY_MS),
                    new XAttribute("open", Format(stock.Closes[i - 1])),
                    new XAttribute("close", Format(stock.Closes[i]))));
            }
        }

        private List<Stock> LoadStocks()
        {
            List<Stock> stocks = new List<Stock>();
            foreach (string szLine in File.ReadAllLines(Path.Combine(m_szDataDir, "stocks.txt")))
            {
                if (szLine.StartsWith("#") || szLine.Trim() == "")
                {
                    continue;
                }
                string[] fields = szLine.Split('|');
                Stock stock = new Stock();
                stock.szSymbol = fields[0];
                stock.szName = fields[1];
                stock.szVolume = fields[2];
                stock.Closes = fields[3].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => Double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                stocks.Add(stock);
            }
            return stocks;
        }

        private static string Link(Stock stock)
        {
            return "http://m.finance-portal.example/widget/finance/quote/" + Uri.EscapeDataString(stock.szSymbol);
        }

        private static string Format(double dbValue)
        {
            return dbValue.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
