/*
 * Keeps one shared set of display strings, web links, stock-server URLs and a logo image, filled
 * on first use from saved content or built-in defaults and refreshed by a remote fetch at most
 * about once a day. Callers ask for a server URL through AsyncGetStockServerURL with a handler,
 * and handlers are queued per URL kind. ResponseServerURL then answers and empties those queues,
 * either at once when the last check is recent or after WCRProxyResponseCallback has applied any
 * new content. New content is saved to WCR_DB, parsed into the fields, and starts a logo download
 * whose completion saves the image and raises WCRContentUpdatedEvent.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Net;
using System.IO;


namespace StockWCR
{
    /// <summary>
    /// Selects the display string GetInfoString returns; MAX matches no case there and yields null.
    /// </summary>
    public enum INFO_STRING
    {
        Finance	= 0,
        QuotesDelay,
        RelatedNews,

        MAX
    };

     /// <summary>
     /// Selects the link GetWebsiteLink returns; MAX yields null.
     /// </summary>
     public enum WEB_LINK
    {
        FinanceLink	= 0,
        QuotesLink,

        MAX
    };

    /// <summary>
    /// Selects the handler queue a URL request joins; a handler given MAX matches no case, so it is
    /// never queued or called.
    /// </summary>
    public enum SERVER_URL
    {
        GetQuotes	= 0,
        GetChart,
        GetSymbol,

        MAX
    };

    public class WCR_Mgr
    {
        private static WCR_Mgr instance = null;

        /// <summary>
        /// Creates the single instance on first call, which runs all of the constructor's store
        /// reads and parsing.
        /// </summary>
        public static WCR_Mgr GetInst()
        {
            if (instance == null)
            {
                instance = new WCR_Mgr();
            }

            return instance;
        }

        /// <summary>
        /// Keys under which the logo stream, last fetch time and raw JSON content are saved to and
        /// read from WCR_DB.
        /// </summary>
        static private string STREAM_LOGO = "WCR_STREAM_LOGO";
        static private string DATETIME_CHECKTIME = "WCR_DATETIME_CHECKTIME";
        static private string STRING_CONTENT = "WCR_STRING_CONTENT";

        private BitmapImage m_LogoImgSrc = new BitmapImage();
        private DateTime m_LastCheckTime = new DateTime( 1970, 1, 1, 0, 0, 0 );

        private string m_FinanceString;
        private string m_QuotesDelayString;
        private string m_RelatedNewsString;

        private string m_FinanceLink;
        private string m_QuotesLink;

        /// <summary>
        /// Pending handlers per URL kind; each is called once and then removed, and every access
        /// holds m_objCallbackLock.
        /// </summary>
        List<EventHandler> m_GetQuotesURLAvailableCallback = new List<EventHandler>();
        List<EventHandler> m_GetChartURLAvailableCallback = new List<EventHandler>();
        List<EventHandler> m_GetSymbolURLAvailableCallback = new List<EventHandler>();
        private object m_objCallbackLock = new object();

        private string m_GetQuotesURL;
        private string m_GetChartURL;
        private string m_GetSymbolURL;

        /// <summary>
        /// Raw JSON last applied, compared with each new fetch so unchanged content is not parsed
        /// again.
        /// </summary>
        private string m_szWCRContent;

        /// <summary>
        /// Fills the strings, links and URLs from the saved JSON when the store returns it, or from
        /// defaults otherwise, then loads the logo the same way and reads the last fetch time.
        /// </summary>
        private WCR_Mgr()
        {
            bool bRetriveWCRContentOK = WCR_DB.GetInst().RetrieveStringFromDB(out m_szWCRContent, STRING_CONTENT);
            if (bRetriveWCRContentOK && m_szWCRContent != null)
            {
                 ResponseMessage response = null;

                // The parsed reply needs at least three Urls entries, because indexes 0, 1 and 2
                // are read below.
                WCR_Proxy.GetInst().ParseJSON(m_szWCRContent, out response);

                m_FinanceString = response.String1;
                m_QuotesDelayString = response.String2;
                m_RelatedNewsString = response.String3;

                m_FinanceLink = response.Link1;
                m_QuotesLink = response.Link2;

                m_GetQuotesURL = response.Urls[0];
                m_GetChartURL = response.Urls[1];
                m_GetSymbolURL = response.Urls[2];
            }
            else
            {
                // Defaults hold until a fetch succeeds; all three server URLs start out identical.
                m_FinanceString = "FINANCE";
                m_QuotesDelayString = "Quotes delayed";
                m_RelatedNewsString = "- Related News";

                m_FinanceLink = "http://m.finance-portal.example/widget/finance";
                m_QuotesLink = "http://m.finance-portal.example/widget/finance/delayedquotes";

                m_GetQuotesURL = "http://api.finance-portal.example/dgw?imei=DEVICEMOBILE&apptype=finance&src=PARTNER01";
                m_GetChartURL = "http://api.finance-portal.example/dgw?imei=DEVICEMOBILE&apptype=finance&src=PARTNER01";
                m_GetSymbolURL = "http://api.finance-portal.example/dgw?imei=DEVICEMOBILE&apptype=finance&src=PARTNER01";
            }

            Stream streamLogoImg = null;
            bool bRetrieveImgDBOk = WCR_DB.GetInst().RetrieveStreamFromDB(out streamLogoImg, STREAM_LOGO);            
            if( bRetrieveImgDBOk && streamLogoImg != null )
            {   
                // A saved logo stream takes priority over the image packaged with the app.
                m_LogoImgSrc.SetSource(streamLogoImg);
            }
            else
            {
                m_LogoImgSrc.UriSource = new Uri("/StockWCR;component/Res/Generic/Images/Yahoo logo.png", UriKind.Relative );
            }

            // The stored time decides whether the first URL request starts a fetch, through
            // IsWCROverDue.
            WCR_DB.GetInst().RetrieveDateTimeFromDB( out m_LastCheckTime, DATETIME_CHECKTIME );
            
        }

        public BitmapImage GetLogoImgSrc()
        {
            return m_LogoImgSrc;
        }

        /// <summary>
        /// Returns null for MAX or for any value outside the three cases.
        /// </summary>
        public string GetInfoString(INFO_STRING InfoType)
        {
            string szRet = null;
            switch (InfoType)
            {
                case INFO_STRING.Finance:
                    szRet = m_FinanceString;
                    break;
                case INFO_STRING.QuotesDelay:
                    szRet = m_QuotesDelayString;
                    break;
                case INFO_STRING.RelatedNews:
                    szRet = m_RelatedNewsString;
                    break;
            }
            return szRet;
        }

        public string GetWebsiteLink(WEB_LINK LinkType)
        {
            string szRet = null;
            switch (LinkType)
            {
                case WEB_LINK.FinanceLink:
                    szRet = m_FinanceLink;
                    break;
                case WEB_LINK.QuotesLink:
                    szRet = m_QuotesLink;
                    break;
            }

            return szRet;

        }

        /// <summary>
        /// The handler is always queued first, and then one of three paths runs. While a fetch is
        /// pending, the handler just waits in the queue. When the last check is recent, it is
        /// answered at once with the current URL. Otherwise a fetch starts and
        /// WCRProxyResponseCallback answers it. Handlers receive WCRServerURLAvailableEventArgs as
        /// their EventArgs.
        /// </summary>
        public void AsyncGetStockServerURL( SERVER_URL UrlType, EventHandler URLAvailableCallback )
        {
            RegisterServerURLCallback(UrlType, URLAvailableCallback);

            if( bCheckingWCR )
            {
                // if we are checking WCR now, no need callback because they are registried and we will call them back when check WCR finishes
                return;
            }

            if( !IsWCROverDue() )
            {
                ResponseServerURL();
                return;
            }

            // The time is saved before the fetch starts, so even a failed fetch holds off the next
            // one for a day.
            m_LastCheckTime = System.DateTime.Now;
            WCR_DB.GetInst().SaveDateTimeToDB( m_LastCheckTime, DATETIME_CHECKTIME );

            // Set before TriggerWCR so that requests arriving in the meantime only queue;
            // WCRProxyResponseCallback clears it.
            bCheckingWCR = true;
            WCR_Proxy.GetInst().TriggerWCR(WCRProxyResponseCallback);
        }

        /// <summary>
        /// Raised only after a new logo downloads without error, not when only strings or URLs
        /// change.
        /// </summary>
        public event EventHandler<WCRContentUpdatedEventArgs> WCRContentUpdatedEvent;


        private void RegisterServerURLCallback( SERVER_URL UrlType, EventHandler URLAvailableCallback )
        {
            lock (m_objCallbackLock)
            {
                switch (UrlType)
                {
                    case SERVER_URL.GetQuotes:
                        m_GetQuotesURLAvailableCallback.Add(URLAvailableCallback);
                        break;
                    case SERVER_URL.GetChart:
                        m_GetChartURLAvailableCallback.Add(URLAvailableCallback);
                        break;
                    case SERVER_URL.GetSymbol:
                        m_GetSymbolURLAvailableCallback.Add(URLAvailableCallback);
                        break;
                }
            }
        }
        /// <summary>
        /// Empties the three queues in turn, calling each handler with one shared args object for
        /// its URL kind. The lock is held for the whole run, including while handlers execute.
        /// </summary>
        private void ResponseServerURL()
        {
            lock (m_objCallbackLock)
            {
                WCRServerURLAvailableEventArgs CallbackValueForGetQuotes = new WCRServerURLAvailableEventArgs();
                CallbackValueForGetQuotes.UrlType = SERVER_URL.GetQuotes;
                CallbackValueForGetQuotes.szServerURL = m_GetQuotesURL;
                while (m_GetQuotesURLAvailableCallback.Count > 0)
                {
                    m_GetQuotesURLAvailableCallback[0]( this, CallbackValueForGetQuotes );
                    // Remove deletes the first equal delegate, which is the one at index 0, so a
                    // handler queued twice is called twice.
                    m_GetQuotesURLAvailableCallback.Remove( m_GetQuotesURLAvailableCallback[0] );
                }

                WCRServerURLAvailableEventArgs CallbackValueForGetChart = new WCRServerURLAvailableEventArgs();
                CallbackValueForGetChart.UrlType = SERVER_URL.GetChart;
                CallbackValueForGetChart.szServerURL = m_GetChartURL;
                while (m_GetChartURLAvailableCallback.Count > 0)
                {
                    m_GetChartURLAvailableCallback[0]( this, CallbackValueForGetChart );
                    m_GetChartURLAvailableCallback.Remove( m_GetChartURLAvailableCallback[0] );
                }

                WCRServerURLAvailableEventArgs CallbackValueForGetSymbol = new WCRServerURLAvailableEventArgs();
                CallbackValueForGetSymbol.UrlType = SERVER_URL.GetSymbol;
                CallbackValueForGetSymbol.szServerURL = m_GetSymbolURL;
                while (m_GetSymbolURLAvailableCallback.Count > 0)
                {
                    m_GetSymbolURLAvailableCallback[0]( this, CallbackValueForGetSymbol );
                    m_GetSymbolURLAvailableCallback.Remove( m_GetSymbolURLAvailableCallback[0] );
                }
            }
        }

        /// <summary>
        /// Overdue when the last check is more than a day before or after now. For example, at
        /// 10:00 on day 5, a check at 09:00 on day 4 is overdue, one at 11:00 on day 4 is not, and
        /// one after 10:00 on day 6 is overdue.
        /// </summary>
        private bool IsWCROverDue()
        {
            DateTime daysBeforeNow = System.DateTime.Now.AddDays(-1);
            DateTime daysAfterNow = System.DateTime.Now.AddDays(1);
            bool bRet = false;
            if (DateTime.Compare(m_LastCheckTime, daysBeforeNow) < 0)
            {
                bRet = true;
            }
            else if (DateTime.Compare(m_LastCheckTime, daysAfterNow) > 0)
            {
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Compares the strings by value, so any change, even in whitespace, counts as an update,
        /// and a null saved content differs from any non-null fetch.
        /// </summary>
        private bool IsWCRUpdated(string szContent)
        {
            bool bRet = false;

            if ( m_szWCRContent != szContent)
            {
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// On a successful fetch with changed content, saves and applies that content and starts
        /// the logo download. In every case it then clears the pending flag and answers all queued
        /// handlers with the current URLs, so after a failure they get the previous values.
        /// </summary>
        private void WCRProxyResponseCallback(Object sender, EventArgs e)
        {
            // The direct cast throws if e is some other EventArgs type; a null e passes the cast
            // and is treated as a failure.
            WCRProxyResponseEventArgs eArgs = (WCRProxyResponseEventArgs)e;
            if (eArgs != null && eArgs.bSuccess)
            {
                if (IsWCRUpdated(eArgs.szContent))
                {
                    m_szWCRContent = eArgs.szContent;
                    WCR_DB.GetInst().SaveStringToDB(m_szWCRContent, STRING_CONTENT);

                    ResponseMessage response = null;
                    WCR_Proxy.GetInst().ParseJSON(m_szWCRContent, out response);
                    m_FinanceString = response.String1;
                    m_QuotesDelayString = response.String2;
                    m_RelatedNewsString = response.String3;

                    m_FinanceLink = response.Link1;
                    m_QuotesLink = response.Link2;

                    m_GetQuotesURL = response.Urls[0];
                    m_GetChartURL = response.Urls[1];
                    m_GetSymbolURL = response.Urls[2];

                    // The new strings and URLs are already in place here, while the logo updates
                    // later, when the download completes.
                    AsyncGetImgSrcFromServer(response.Logo1);
                }
            }

            bCheckingWCR = false;
            ResponseServerURL();


        }

        /// <summary>
        /// True from TriggerWCR until the proxy callback runs; it is read and written outside
        /// m_objCallbackLock.
        /// </summary>
        bool bCheckingWCR = false;
        /// <summary>
        /// Holds the current logo download so that a later request can cancel it.
        /// </summary>
        WebClient webClient;
        
        private void AsyncGetImgSrcFromServer(string LogoUrl)
        {
            //// in case that two Async requests fire in a same time, this might happen
            if ( webClient != null)
            {
                if ( webClient.IsBusy ) 
                {
                    // A cancelled download completes with Cancelled set, so
                    // LogoImgSrc_OpenReadCompleted ignores its result.
                    webClient.CancelAsync();
                }
                webClient = null;
            }

            webClient = new WebClient();
            webClient.OpenReadCompleted += new OpenReadCompletedEventHandler(LogoImgSrc_OpenReadCompleted);
            webClient.OpenReadAsync( new Uri( LogoUrl ));
        }

        /// <summary>
        /// Applies the downloaded logo and then saves the same stream to the store; an error or
        /// cancellation leaves the current logo in place and raises no event.
        /// </summary>
        void LogoImgSrc_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
           if (e.Error != null || e.Cancelled)
           {
               return;
           }

           Stream stream = e.Result;
           m_LogoImgSrc.SetSource(stream);
           WCR_DB.GetInst().SaveStreamToDB(stream, STREAM_LOGO);

           // The args carry no data, so listeners must query this instance for the new logo,
           // strings and links.
           if (WCRContentUpdatedEvent != null)
           {
               WCRContentUpdatedEventArgs args = new WCRContentUpdatedEventArgs();
               WCRContentUpdatedEvent(this, args);
           }
 
        }

    }
}
