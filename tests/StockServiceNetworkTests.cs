/*
 * Exercises StockService through Network's server: searching, refreshing quotes and charts, adding
 * symbols, and failures, with results checked against the price data the server serves. Start
 * restarts the app and takes the singleton from GetInstance. It then records events as strings,
 * search results in a blocking collection, and update errors in a queue. The service answers on
 * other threads, so tests wait on these recordings through App.WaitFor or TryTake rather than
 * asserting at once. Restarting with bClearStore false reads back what the previous start saved.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using Xunit;
using ZalviDex;

namespace StockWidget.Tests
{
    /// <summary>
    /// StockService's work through the stand-in servers; each test waits until its refresh is over.
    /// </summary>
    public class StockServiceNetworkTests
    {
        private IStockService m_Service;
        private BlockingCollection<ISymbolInfo[]> m_SearchResults = new BlockingCollection<ISymbolInfo[]>();
        private ConcurrentQueue<string> m_Events = new ConcurrentQueue<string>();
        private ConcurrentQueue<UPDATEERRMSG> m_Errors = new ConcurrentQueue<UPDATEERRMSG>();

        // a new start of the app, with its events recorded
        private void Start(string szDevice = null, bool bClearStore = true)
        {
            App.Restart(szDevice, bClearStore);
            // The queue is replaced, so checks such as Take(3) see only events from this start
            // onward.
            m_Events = new ConcurrentQueue<string>();
            m_Service = StockService.GetInstance();
            // A null result is stored as an empty array, so a search with no match yields an empty
            // array.
            m_Service.OnSymbolSearchResult += (szKeyword, symbols) => m_SearchResults.Add(symbols ?? new ISymbolInfo[0]);
            m_Service.OnQuotesChanged += () => m_Events.Enqueue("quotes");
            m_Service.OnChartChanged += (symbol, nIndex) => m_Events.Enqueue("chart " + symbol.Symbol + " " + (CHARTINDEX)nIndex);
            m_Service.OnRefreshStatusChanged += (bRefresh) => m_Events.Enqueue("refresh " + bRefresh);
            m_Service.OnLoadingStatusChanged += (bLoading) => m_Events.Enqueue("loading " + bLoading);
            m_Service.OnUpdateFailed += (err) => m_Errors.Enqueue(err);
        }

        private void WaitForEvent(string szEvent)
        {
            App.WaitFor(() => m_Events.Contains(szEvent));
        }

        private void WaitForRefreshEnd()
        {
            // Both conditions are needed: IsUpdating alone is already false before a refresh has
            // begun, so the wait could end too early.
            App.WaitFor(() => m_Events.Contains("refresh True") && !m_Service.IsUpdating);
        }

        private ISymbolInfo Symbol(string szSymbol)
        {
            return m_Service.Symbols.First(s => s.Symbol == szSymbol);
        }

        private ISymbolInfo[] Search(string szKeyword)
        {
            m_Service.SearchSymbols(szKeyword);
            ISymbolInfo[] symbols;
            // One result is added per search, and TryTake waits up to 20 seconds for it.
            Assert.True(m_SearchResults.TryTake(out symbols, 20000));
            return symbols;
        }

        [Fact]
        public void SearchFindsSymbolsByNameWithBraribexFirst()
        {
            Network.UseServer();
            Start();

            ISymbolInfo[] found = Search("inc");
            Assert.Equal(new[] { "AMZN", "GOOG", "AAPL" }, found.Select(s => s.Symbol));
            Assert.Equal("Alphabet Inc.", found[1].Name);
            // Prices reach the search results after the results themselves, so the test waits for
            // all of them before comparing.
            App.WaitFor(() => found.All(s => s.Price != null));
            string[] closes = Network.Closes("GOOG");
            Assert.Equal(closes[closes.Length - 1], found[1].Price);
            // The change is the last close minus the one before, written with a sign and two
            // decimals in the invariant culture: closes of 100.50 then 101.25 give +0.75.
            double dbChange = Double.Parse(closes[closes.Length - 1], CultureInfo.InvariantCulture) - Double.Parse(closes[closes.Length - 2], CultureInfo.InvariantCulture);
            Assert.Equal(dbChange.ToString("+0.00;-0.00", CultureInfo.InvariantCulture), found[1].Change);
            ISymbolInfo symbol = m_Service.ConvertSearchResultToSymbol(new SymbolSearchResult(found[1].Symbol, found[1].Name, found[1].Link));
            Assert.Equal(new[] { "GOOG", "Alphabet Inc.", found[1].Link }, new[] { symbol.Symbol, symbol.Name, symbol.Link });

            found = Search("braribex");
            Assert.Equal("2498.TW", Assert.Single(found).Symbol);
            Assert.Equal("BRARIBEX CORPORATION TWD10", found[0].Name);

            Assert.Empty(Search("no such company"));
            WaitForRefreshEnd();
        }

        [Fact]
        public void RefreshAllUpdatesSavesAndReadsBackTheQuotes()
        {
            Network.UseServer();
            Start(App.DEVICE);
            // Earlier tests have already logged gateway requests, so this count lets the host
            // check look only at the requests of this refresh.
            int nGatewayRequests = Network.Requests("/dgw").Length;

            m_Service.RefreshAll();
            WaitForEvent("quotes");
            WaitForEvent("chart 2498.TW CHART_1D");
            WaitForRefreshEnd();

            string[] closes = Network.Closes("MSFT");
            ISymbolInfo msft = Symbol("MSFT");
            Assert.Equal(closes[closes.Length - 1], msft.Price);
            Assert.Equal(closes[closes.Length - 2], msft.Open);
            Assert.Equal("Microsoft Corporation", msft.Name);
            Assert.Equal("24500100", msft.Volume);
            // A refresh reports True at its start and then False at its end.
            Assert.Equal(new[] { "refresh True", "refresh False" }, m_Events.Where(e => e.StartsWith("refresh")).Take(2));
            Assert.Empty(m_Errors);
            string[] hosts = Network.Requests("/dgw").Skip(nGatewayRequests).Select(r => r.Url.Host).ToArray();
            // The refresh asks two gateway hosts, one for quotes and one for charts. They are
            // sorted because the two requests may arrive in either order.
            Assert.Equal(new[] { "chart.wcr-gateway.example", "quotes.wcr-gateway.example" }, hosts.OrderBy(h => h));

            // The restart keeps storage but passes no device lines, and the saved price must still
            // appear, so the quotes were written to storage and read back.
            Start(null, false);
            Assert.Equal(closes[closes.Length - 1], Symbol("MSFT").Price);
            Assert.Equal(msft.ChangePercent, Symbol("MSFT").ChangePercent);
        }

        [Fact]
        public void TheActiveChartIsParsedSavedAndLoadedAgainAtTheNextStart()
        {
            Network.UseServer();
            Start();
            m_Service.ActiveChartIndex = CHARTINDEX.CHART_5D;
            m_Service.SetCurrentSymbol(Symbol("MSFT"));

            m_Service.RefreshActiveChart(true);
            WaitForEvent("chart MSFT CHART_5D");
            WaitForRefreshEnd();

            double[] closes = Network.Closes("MSFT").Select(s => Double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            // The 5-day chart spans the last six closes. With closes a to f, the open is a, the
            // points are b to f, and the high and low range over all six.
            double[] week = closes.Skip(closes.Length - 6).ToArray();
            IChartInfo chart = Symbol("MSFT").GetChart(CHARTINDEX.CHART_5D);
            Assert.Equal(week.Skip(1), chart.Points.Select(p => p.Price));
            Assert.Equal(week[0], chart.Open);
            Assert.Equal(week.Max(), chart.High);
            Assert.Equal(week.Min(), chart.Low);

            Start(null, false);
            m_Service.SetCurrentSymbol(Symbol("MSFT"));
            // OnLoaded rebuilds the chart from storage, firing loading True, the chart event and
            // loading False as the first three events of this start.
            m_Service.OnLoaded();
            WaitForEvent("loading False");
            Assert.Equal(new[] { "loading True", "chart MSFT CHART_5D", "loading False" }, m_Events.Take(3));
            Assert.Equal(week.Skip(1), Symbol("MSFT").GetChart(CHARTINDEX.CHART_5D).Points.Select(p => p.Price));
            WaitForRefreshEnd();

            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            Assert.True(store.FileExists("MSFT.C1.xml"));
            m_Service.DeleteChartFiles(new[] { Symbol("MSFT") });
            Assert.False(store.FileExists("MSFT.C1.xml"));
        }

        [Fact]
        public void AddSymbolKeepsItAcrossRestartsOnce()
        {
            Network.UseServer();
            Start();

            ISymbolInfo intel = m_Service.ConvertSearchResultToSymbol(new SymbolSearchResult("INTC", "Intel", null));
            Assert.Equal(ADDRESULT.ADD_SUCCESS, m_Service.AddSymbol(intel));
            WaitForRefreshEnd();
            // A second object with the same ticker is refused, so duplicates are detected by
            // symbol and not by object identity.
            Assert.Equal(ADDRESULT.ADD_STOCKEXIST, m_Service.AddSymbol(m_Service.ConvertSearchResultToSymbol(new SymbolSearchResult("INTC", "Intel", null))));
            // The object passed to AddSymbol gets its price filled in, so the service keeps and
            // updates that same instance.
            Assert.Equal(Network.Closes("INTC").Last(), intel.Price);

            Start(null, false);
            // The added symbol is appended once after the six defaults and survives the restart.
            Assert.Equal(new[] { "2498.TW", "^DJI", "^IXIC", "^FTSE", "MSFT", "AMZN", "INTC" }, m_Service.Symbols.Select(s => s.Symbol));
        }

        [Fact]
        public void ATickerWithAnAmpersandLeavesTheOtherQuotesUpdated()
        {
            Network.UseServer();
            Start();
            // A ticker containing an ampersand is put beside one with known data, and only that
            // other symbol's price is checked, so the ampersand must not spoil the quote request
            // for the rest.
            m_Service.ResetSymbols(new[] { "AT&T", "MSFT" }.Select(s => m_Service.ConvertSearchResultToSymbol(new SymbolSearchResult(s, s, null))).ToArray());

            m_Service.RefreshAll();
            WaitForEvent("quotes");
            WaitForRefreshEnd();

            Assert.Equal(Network.Closes("MSFT").Last(), Symbol("MSFT").Price);
        }

        [Fact]
        public void TheChartOfAnUnknownSymbolFails()
        {
            Network.UseServer();
            Start();
            ISymbolInfo unknown = m_Service.ConvertSearchResultToSymbol(new SymbolSearchResult("NONE.XX", "None", null));
            m_Service.ResetSymbols(new[] { unknown });
            m_Service.SetCurrentSymbol(unknown);

            m_Service.RefreshAll();
            WaitForRefreshEnd();

            // The error may arrive after the refresh has ended, so it is awaited on its own, and
            // no 1-day chart may be kept for the symbol.
            App.WaitFor(() => m_Errors.Contains(UPDATEERRMSG.ERR_UNKNOW));
            Assert.Null(unknown.GetChart(CHARTINDEX.CHART_1D));
        }

        [Fact]
        public void ARefusedConnectionFailsTheRefreshAndTheSearch()
        {
            // Requests are refused from the first start on. The proxy is put back in finally so
            // that later tests reach the server.
            Network.UseRefusingProxy();
            try
            {
                Start();

                m_Service.RefreshAll();
                WaitForRefreshEnd();
                App.WaitFor(() => m_Errors.Contains(UPDATEERRMSG.ERR_WEB_EXCEPTION));

                m_Service.SearchSymbols("inc");
                App.WaitFor(() => m_Errors.Contains(UPDATEERRMSG.ERR_SEARCH_WEB_EXCEPTION));
                // The count allows no other errors, so the refresh must report its refused
                // connection as one error and the search as one more.
                Assert.Equal(2, m_Errors.Count);
            }
            finally
            {
                Network.UseServer();
            }
        }
    }
}
