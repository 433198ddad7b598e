namespace ZalviDex
{
    /// <summary>
    /// Update failed
    /// </summary>
    /// <param name="ErrType">Error type</param>
    public delegate void Delegate_UpdateFailed(UPDATEERRMSG ErrType);
}
