/*
 * Declares the stock service contract, plus delegate types for three of its events. Callers act
 * mostly through void methods such as SearchSymbols, RefreshAll and RefreshActiveChart, and
 * results and state changes are reported through the six events below. AddSymbol instead reports
 * its outcome directly as an ADDRESULT. Settings pair a getter with a setter, except auto-update,
 * whose flag and interval index are set together.
 */
using System.Windows.Media;

namespace ZalviDex
{
    /// <summary>
    /// Quotes changed
    /// </summary>
    public delegate void Delegate_QuotesChanged();

    /// <summary>
    /// Symbol search results
    /// </summary>
    /// <param name="szKeyword">The keyword</param>
    /// <param name="_Symbols">The init symbols</param>
    public delegate void Delegate_SymbolSearchResult(string szKeyword, ISymbolInfo[] _Symbols);

    /// <summary>
    /// On loading status changed
    /// </summary>
    /// <param name="bLoading">True loading, false not loading</param>
    public delegate void Delehate_OnLoadingStatusChanged(bool bLoading);

    /// <summary>
    /// Stock service
    /// </summary>
    public interface IStockService
    {
        void OnLoaded();
        /// <summary>
        /// Turns a search hit (symbol, company name, link) into an ISymbolInfo of the kind
        /// AddSymbol accepts.
        /// </summary>
        ISymbolInfo ConvertSearchResultToSymbol(SymbolSearchResult search);
        /// <summary>
        /// Returns nothing; the search result delegate carries the keyword next to the symbols so
        /// handlers can tell which search they answer.
        /// </summary>
        void SearchSymbols(string _szKeyword);
        ADDRESULT AddSymbol(ISymbolInfo _Symbol);
        int GetStocksListCounts();
        void ResetSymbols(ISymbolInfo[] _Symbols);
        void DeleteChartFiles(ISymbolInfo[] _Symbols);
        /// <summary>
        /// Both refresh methods take an optional flag that defaults to false.
        /// </summary>
        void RefreshActiveChart(bool bForceUpdate = false);
        void RefreshAll(bool bRetry = false);
        ISymbolInfo[] Symbols { get; }
        void SetCurrentSymbol(ISymbolInfo _Symbol);
        bool IsUpdating { get; }

        // Settings
        bool IsAutoUpdateEnabled();
        /// <summary>
        /// Returns a position, not a time span; SetAutoUpdateSettings takes the same index together
        /// with the on/off flag.
        /// </summary>
        int GetPeakUpdateIntervalIdx();
        void SetAutoUpdateSettings(bool bAutoUpdateEnabled, int nPeakUpdateIntervalIdx);
        bool IsRedForPriceRise();
        void SetRedForPriceRise(bool bIsRedForPriceRise);
        int GetTileStockIndex();
        void SetTileStockIndex(int nStockIndex);
        bool GetUpdateWhenOpened();
        void SetUpdateWhenOpened(bool bUpdateWhenOpened);

        // Colors
        Color PriceUpColor { get; }
        Color PriceDownColor { get; }
        Color PriceGrayColor { get; }

        CHARTINDEX ActiveChartIndex { get; set; }

        // Events
        event Delegate_SymbolSearchResult OnSymbolSearchResult;
        event Delegate_QuotesChanged OnQuotesChanged;
        event Delegate_ChartChanged OnChartChanged;
        event Delegate_OnRefreshStatusChanged OnRefreshStatusChanged;
        /// <summary>
        /// Its delegate type is spelled Delehate_OnLoadingStatusChanged, and handlers must use that
        /// name.
        /// </summary>
        event Delehate_OnLoadingStatusChanged OnLoadingStatusChanged;
        /// <summary>
        /// Carries one UPDATEERRMSG value, such as ERR_NETWORK_NOT_AVAILABLE or ERR_WEB_EXCEPTION.
        /// </summary>
        event Delegate_UpdateFailed OnUpdateFailed;
    }
}
