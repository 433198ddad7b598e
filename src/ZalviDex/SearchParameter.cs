/*
 * Search request holding a keyword and a maximum result count.
 */
namespace ZalviDex
{
    public class SearchParameter
    {
        public string _szKeyword;
        public int _nMaxCount;

        public SearchParameter()
        { }
    }
}
