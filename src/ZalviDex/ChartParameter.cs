/*
 * Public fields naming a symbol, a chart range and whether errors show.
 */
namespace ZalviDex
{
    /// <summary>
    /// Chart parameter
    /// </summary>
    class ChartParameter
    {
        public SymbolInfo _symbol;
        public CHARTINDEX _eChartIndex;
        public bool bShowErr;
    }
}
