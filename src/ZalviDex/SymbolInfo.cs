/*
 * Concrete symbol record behind ISymbolInfo, pairing string quote values with one chart slot per
 * CHARTINDEX range; internal setters keep writes inside this assembly.
 */
namespace ZalviDex
{
    /// <summary>
    /// Symbol data
    /// </summary>
    class SymbolInfo : ISymbolInfo
    {
        public SymbolInfo()
        {
            // Six slots, sized by CHART_MAX; each starts null until a ChartInfo is stored, so
            // GetChart can return null.
            Charts = new ChartInfo[(int)CHARTINDEX.CHART_MAX];
        }

        public IChartInfo GetChart(CHARTINDEX _eIndex)
        {
            // The enum value is the array index: CHART_5D reads slot 1, while CHART_MAX (6) throws
            // IndexOutOfRangeException.
            return Charts[(int)_eIndex];
        }

        public string Symbol { get; internal set; }
        public string Name { get; internal set; }
        public string Link { get; internal set; }   // the Url of the detail information
        public bool IsQuoteXMLParsing { get; internal set; }    // state: the XML file is during parsing
        public string Price { get; internal set; }
        public string Change { get; internal set; }
        public string ChangePercent { get; internal set; }
        public string Open { get; internal set; }
        public string High { get; internal set; }
        public string Low { get; internal set; }
        public string Volume { get; internal set; }
        internal ChartInfo[] Charts { get; set; }
    }
}
