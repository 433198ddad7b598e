// The widget app's part, in short: start the stock service, search, add, refresh, and print what comes.
using System;
using System.Threading;
using StockWCR;
using ZalviDex;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string szKeyword = args.Length > 0 ? args[0] : "intel";
            // Search is awaited once with an auto-reset event, while quotes and chart use
            // manual-reset events, which stay set, so WaitAll still sees a notice raised before it
            // starts.
            AutoResetEvent searched = new AutoResetEvent(false);
            ManualResetEvent quotes = new ManualResetEvent(false);
            ManualResetEvent chart = new ManualResetEvent(false);
            ISymbolInfo[] found = null;
            ISymbolInfo charted = null;

            // Handlers go on before OnLoaded so nothing it raises is missed.
            IStockService service = StockService.GetInstance();
            service.OnSymbolSearchResult += (szWord, symbols) => { found = symbols; Console.WriteLine("search '{0}': {1} found", szWord, symbols == null ? 0 : symbols.Length); searched.Set(); };
            service.OnQuotesChanged += () => { Console.WriteLine("quotes changed"); quotes.Set(); };
            // Keeps the last charted symbol for the print-out below; the index is cast to
            // CHARTINDEX only for printing.
            service.OnChartChanged += (symbol, nIndex) => { charted = symbol; Console.WriteLine("chart changed: {0} {1}", symbol.Symbol, (CHARTINDEX)nIndex); chart.Set(); };
            service.OnRefreshStatusChanged += (bRefresh) => Console.WriteLine("refreshing: {0}", bRefresh);
            service.OnLoadingStatusChanged += (bLoading) => Console.WriteLine("loading: {0}", bLoading);
            service.OnUpdateFailed += (err) => Console.WriteLine("update failed: {0}", err);
            service.OnLoaded();

            Console.WriteLine("watch list: {0}", string.Join(", ", Array.ConvertAll(service.Symbols, s => s.Symbol)));

            service.SearchSymbols(szKeyword);
            // After 30 seconds, or on a null or empty result, nothing is added and the existing
            // watch list is refreshed as is.
            if (searched.WaitOne(30000) && found != null && found.Length > 0)
            {
                // The first hit is passed back as a SymbolSearchResult to get a watch-list symbol,
                // and the line prints what AddSymbol returns.
                ISymbolInfo symbol = service.ConvertSearchResultToSymbol(new SymbolSearchResult(found[0].Symbol, found[0].Name, found[0].Link));
                Console.WriteLine("add {0}: {1}", symbol.Symbol, service.AddSymbol(symbol));
            }

            service.RefreshAll();
            service.RefreshActiveChart(true);
            // Waits at most 60 seconds for both a quotes and a chart notice; the outcome is not
            // checked, so printing follows a timeout too.
            WaitHandle.WaitAll(new WaitHandle[] { quotes, chart }, 60000);
            Thread.Sleep(500);

            foreach (ISymbolInfo symbol in service.Symbols)
            {
                Console.WriteLine("{0,-8} {1,-30} {2,10} {3,8} {4,8} vol {5}", symbol.Symbol, symbol.Name, symbol.Price, symbol.Change, symbol.ChangePercent, symbol.Volume);
            }
            // Stays null if no chart notice arrived, and then no chart is printed.
            if (charted != null)
            {
                IChartInfo info = charted.GetChart(service.ActiveChartIndex);
                Console.WriteLine("chart {0} {1}: {2} points, open {3}, high {4}, low {5}", charted.Symbol, service.ActiveChartIndex, info.Points.Count, info.Open, info.High, info.Low);
                foreach (ChartPoint point in info.Points)
                {
                    // Time stamps are Unix milliseconds, printed in universal sortable form.
                    Console.WriteLine("  {0:u} {1}", DateTimeOffset.FromUnixTimeMilliseconds(point.TimeStamp), point.Price);
                }
            }

            WCR_Mgr mgr = WCR_Mgr.GetInst();
            Console.WriteLine("{0} / {1} / {2}", mgr.GetInfoString(INFO_STRING.Finance), mgr.GetInfoString(INFO_STRING.QuotesDelay), mgr.GetInfoString(INFO_STRING.RelatedNews));
            Console.WriteLine("{0} / {1}", mgr.GetWebsiteLink(WEB_LINK.FinanceLink), mgr.GetWebsiteLink(WEB_LINK.QuotesLink));
        }
    }
}
