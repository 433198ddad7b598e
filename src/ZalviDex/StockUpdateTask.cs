namespace ZalviDex
{
    /// <summary>
    /// Update task
    /// </summary>
    class StockUpdateTask
    {
        public StockUpdateTask()
        {
            
        }

        /// <summary>
        /// Task type
        /// </summary>
        public StockUpdateTaskType TaskType
        {
            get;
            set;
        }

        /// <summary>
        /// The symbol to update quote
        /// </summary>
        public SymbolInfo Symbol
        {
            // Typed as the concrete SymbolInfo, so tasks can reach its internal setters and Charts
            // array.
            get;
            set;
        }

        /// <summary>
        /// The chart index to update
        /// </summary>
        public CHARTINDEX ChartIndex
        {
            // Must stay below CHART_MAX if passed to GetChart.
            get;
            set;
        }

        /// <summary>
        /// If show the error message
        /// </summary>
        public bool ShowErrMsg
        {
            get;
            set;
        }

        /// <summary>
        /// The keyword to search
        /// </summary>
        public string Keyword
        {
            // Null unless set; the constructor assigns nothing.
            get;
            set;
        }
    }
}
