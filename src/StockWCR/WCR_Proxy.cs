/*
 * Sends this device's model ID, SKU ID and CID to the widget content router through the
 * WidgetContentRouter singleton, and passes the reply to one waiting callback. The constructor
 * subscribes to the router's download-finished event. TriggerWCR stores the caller's callback and
 * sends the request. When the reply arrives, WCRDownloadFinished parses the JSON into a
 * ResponseMessage and invokes the stored callback once, with the raw text and whether parsing
 * worked. Only one callback is held: a second TriggerWCR before the reply replaces the first, so
 * the next reply goes to the newer caller only.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using BRARIBEX.DeviceInfo;
using WidgetContentRouter;


namespace StockWCR
{
    /// <summary>
    /// Asks the widget content router for this phone's content.
    /// </summary>
    public class WCR_Proxy
    {
        private static WCR_Proxy instance = null;

        public static WCR_Proxy GetInst()
        {
            if (instance == null)
            {
                instance = new WCR_Proxy();
            }

            return instance;
        }

        static private string WCR_URL = "http://wcr.braribex.example/wcr/content";

        private BRARIBEXDeviceInfo m_DeviceInfo = new BRARIBEXDeviceInfo("Stocks");
        private EventHandler m_ResponseCallback = null;

        private WCR_Proxy()
        {
            WidgetContentRouter.WidgetContentRouter.GetInstance().OnWCRDownloadFinished += WCRDownloadFinished;
        }

        /// <summary>
        /// Any exception during deserialising, such as malformed JSON or a null string reaching
        /// Encoding.GetBytes, is swallowed, and the method returns false with a null response.
        /// </summary>
        public bool ParseJSON(string szJSON, out ResponseMessage response)
        {
            response = null;
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ResponseMessage));
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(szJSON)))
                {
                    response = (ResponseMessage)serializer.ReadObject(stream);
                }
            }
            catch (Exception)
            {
                response = null;
            }

            return response != null;
        }

        public void TriggerWCR(EventHandler callback)
        {
            // This replaces any callback that is still waiting; the earlier one will not be
            // called.
            m_ResponseCallback = callback;

            RequestMessage req = new RequestMessage();
            req.URL = WCR_URL;
            req.Mid = m_DeviceInfo.GetModelID();
            req.Sku = m_DeviceInfo.GetSkuID();
            req.Cid = m_DeviceInfo.GetCID();
            WidgetContentRouter.WidgetContentRouter.GetInstance().RequestMessage(req);
        }

        private void WCRDownloadFinished(string strJSON)
        {
            ResponseMessage response = null;
            WCRProxyResponseEventArgs args = new WCRProxyResponseEventArgs();
            // The raw text is passed on even when bSuccess is false, so the caller can still see
            // what the router sent.
            args.szContent = strJSON;
            args.bSuccess = ParseJSON(strJSON, out response);

            // The field is cleared before the call, so a callback that starts another TriggerWCR
            // keeps its new callback, and a later reply with no trigger pending reaches nobody.
            EventHandler callback = m_ResponseCallback;
            m_ResponseCallback = null;
            if (callback != null)
            {
                callback(this, args);
            }
        }
    }
}
