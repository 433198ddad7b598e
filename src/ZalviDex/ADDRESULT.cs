/*
 * Outcome of adding a symbol: already listed (0) or added (1).
 */
namespace ZalviDex
{
    public enum ADDRESULT
    {
        ADD_STOCKEXIST = 0,
        ADD_SUCCESS = 1
    }
}
