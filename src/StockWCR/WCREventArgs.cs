using System;

namespace StockWCR
{
    /// <summary>
    /// A stock server URL is available: handed to each callback of WCR_Mgr.AsyncGetStockServerURL.
    /// </summary>
    public class WCRServerURLAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// Says which of the three server URLs szServerURL holds.
        /// </summary>
        public SERVER_URL UrlType;
        public string szServerURL;
    }

    /// <summary>
    /// The widget content router answered: handed to the callback of WCR_Proxy.TriggerWCR.
    /// </summary>
    public class WCRProxyResponseEventArgs : EventArgs
    {
        /// <summary>
        /// False when the router's JSON did not parse; szContent still holds the raw text then.
        /// </summary>
        public bool bSuccess;
        public string szContent;
    }

    /// <summary>
    /// The router's content and its logo were updated.
    /// </summary>
    public class WCRContentUpdatedEventArgs : EventArgs
    {
    }
}
