/*
 * Chart time ranges indexed from zero; CHART_MAX is their count, not a range.
 */
namespace ZalviDex
{
    public enum CHARTINDEX
    {
        CHART_1D = 0,
        CHART_5D,
        CHART_1M,
        CHART_3M,
        CHART_6M,
        CHART_1Y,
        CHART_MAX
    }
}
