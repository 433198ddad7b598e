namespace ZalviDex
{
    /// <summary>
    /// On refresh status changed
    /// </summary>
    /// <param name="bRefresh">True refresh, false not refresh</param>
    public delegate void Delegate_OnRefreshStatusChanged(bool bRefresh);
}
