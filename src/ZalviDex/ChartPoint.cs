namespace ZalviDex
{
    /// <summary>
    /// Chart point
    /// </summary>
    public struct ChartPoint
    {
        // Price
        public double Price;
        // time
        public long TimeStamp;
    }
}
