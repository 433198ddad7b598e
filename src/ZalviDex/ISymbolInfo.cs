/*
 * Read-only view of a listed symbol: all quote values are strings rather than numbers, and
 * GetChart returns the chart for one CHARTINDEX range.
 */
namespace ZalviDex
{
    /// <summary>
    /// Symbol
    /// </summary>
    public interface ISymbolInfo
    {
        string Symbol { get; }
        string Name { get; }
        string Link { get; }
        bool IsQuoteXMLParsing { get; }

        string Price { get; }
        string Change { get; }
        string ChangePercent { get; }
        string Open { get; }
        string High { get; }
        string Low { get; }
        string Volume { get; }

        IChartInfo GetChart(CHARTINDEX _nIndex);
    }
}
