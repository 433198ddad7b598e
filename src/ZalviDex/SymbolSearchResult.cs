/*
 * One search hit: symbol, company name and link, set by the constructor and publicly writable
 * afterwards.
 */
namespace ZalviDex
{
	public class SymbolSearchResult
	{
		public string m_strSymbol { get; set; }
		public string m_strCompanyName { get; set; }
		public string m_strLink { get; set; }

		public SymbolSearchResult(string strSymbol, string strCompanyName, string strLink)
		{
            m_strLink = strLink;
			m_strSymbol = strSymbol;
			m_strCompanyName = strCompanyName;
		}

	}
}
