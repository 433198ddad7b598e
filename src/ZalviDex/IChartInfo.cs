/*
 * Read-only view of one chart's price points and summary values; IsUpdating is the only member
 * callers can set.
 */
namespace ZalviDex
{
    /// <summary>
    /// the chart info in memory
    /// </summary>
    public interface IChartInfo
    {
        System.DateTime LastUpdate { get; }
        double High { get; }
        double Low { get; }
        double Open { get; }
        long MarketOpenTime { get; }
        long MarketCloseTime { get; }
        System.Collections.Generic.IList<ChartPoint> Points { get; }
        bool IsUpdating { get; set; }
    }
}
