namespace ZalviDex
{
    /// <summary>
    /// Update task type
    /// </summary>
    public enum StockUpdateTaskType
    {
        /// <summary>
        /// Search symbols
        /// </summary>
        SearchSymbols,

        /// <summary>
        /// Update quotes when searching
        /// </summary>
        UpdateSearchQuotes,

        /// <summary>
        /// Update quotes normally
        /// </summary>
        UpdateQuotes,

        /// <summary>
        /// Update chart
        /// </summary>
        UpdateChart
    }
}
