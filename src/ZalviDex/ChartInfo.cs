/*
 * Mutable chart record behind IChartInfo: data members have internal setters, so only this
 * assembly writes them, while IsUpdating stays publicly settable as the interface demands.
 */
using System.Collections.Generic;
using System;

namespace ZalviDex
{
    /// <summary>
    /// Chart data 
    /// </summary>
    class ChartInfo : IChartInfo
    {
        public ChartInfo()
        {
            // Points starts as an empty list, not null, so it can be read before any data is
            // filled in.
            Points = new List<ChartPoint>();
        }

        public DateTime LastUpdate { get; internal set; }
        public double High { get; internal set; }
        public double Low { get; internal set; }
        public double Open { get; internal set; }
        public long MarketOpenTime { get; internal set; }
        public long MarketCloseTime { get; internal set; }
        public IList<ChartPoint> Points { get; internal set; }

        public bool IsUpdating { get; set; }

        internal long TimeStamp { get; set; }
    }
}
