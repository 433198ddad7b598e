/*
 * Update failure kinds, passed to Delegate_UpdateFailed handlers.
 */
namespace ZalviDex
{
    public enum UPDATEERRMSG
    {
        ERR_NETWORK_NOT_AVAILABLE,
        ERR_WEB_EXCEPTION,
        ERR_SEARCH_WEB_EXCEPTION,
        ERR_UNKNOW
    }
}
