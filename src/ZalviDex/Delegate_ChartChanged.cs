namespace ZalviDex
{
    /// <summary>
    /// Charts changed
    /// </summary>
    /// <param name="_Symbol">The symbol related to the changed chart</param>
    /// <param name="_nIndex">The chart index</param>
    public delegate void Delegate_ChartChanged(ISymbolInfo _Symbol,int _nIndex);
}
