/*
 * Posts a form-encoded request built from a request message and passes the response text to
 * subscribers of one finished event. Callers take the shared instance, subscribe, then call
 * RequestMessage. Getting the request stream, writing the body and reading the response run as
 * chained asynchronous callbacks. A missing URL and caught web or I/O errors raise the event with
 * an empty string instead of a body.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;
using System.Windows;

namespace WidgetContentRouter
{
    public class WidgetContentRouter
    {
        protected internal WidgetContentRouter() { }
        
        /// <summary>
        /// Using the GetInstance to return our Singleton object.
        /// </summary>
        public static WidgetContentRouter GetInstance()
        {
            // The lock makes the null check and creation one step, so concurrent first callers
            // share one instance.
            lock (m_objInstanceLock)
            {
                if (m_Instance == null)
                {
                    m_Instance = new WidgetContentRouter();
                }
            }
            return m_Instance;
        }

        private static object m_objInstanceLock = new object();
        private static WidgetContentRouter m_Instance = null;

        public delegate void Delegate_WCRDownload(string strJSON);
        private Delegate_WCRDownload WCRDownload;
        public event Delegate_WCRDownload OnWCRDownloadFinished
        {
            add
            {
                Delegate_WCRDownload preValue;
                Delegate_WCRDownload original_Value;
                // Retries until no other thread has swapped the delegate between the read and the
                // compare-exchange; a lost race recomputes from the fresh value.
                do
                {
                    original_Value = WCRDownload;
                    preValue = (Delegate_WCRDownload)Delegate.Combine(original_Value, value);
                } while (original_Value != Interlocked.CompareExchange<Delegate_WCRDownload>(ref WCRDownload, preValue, original_Value));
            }

            remove
            {
                Delegate_WCRDownload preValue;
                Delegate_WCRDownload original_Value;
                // Same retry as add; Remove drops the last matching occurrence of the handler.
                do
                {
                    original_Value = WCRDownload;
                    preValue = (Delegate_WCRDownload)Delegate.Remove(original_Value, value);
                } while (original_Value != Interlocked.CompareExchange<Delegate_WCRDownload>(ref WCRDownload, preValue, original_Value));
            }

        }

        private void ResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // The state is the request object that GetStreamCallback passed to
                // BeginGetResponse.
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult))
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    String strReturn = reader.ReadToEnd();
                    WCRDownload(strReturn);
                }
            }
            catch (WebException wex)
            {
                // Closing an attached error response releases its connection before failure is
                // reported as an empty string.
                if (wex.Response != null)
                {
                    wex.Response.Close();
                }
                WCRDownload(string.Empty);
            }
            catch (IOException)
            {
                WCRDownload(string.Empty);
            }
        }

        private void GetStreamCallback(IAsyncResult asynchronousResult, HttpWebRequest httpWebRequest)
        {
            // The state here is the message given to BeginGetRequestStream; the HttpWebRequest
            // arrives through the lambda instead.
            RequestMessage req = (RequestMessage)asynchronousResult.AsyncState;
            // For example, Mid 7, Sku A1, Cid 3 and an empty Pty give mid=7&sku=A1&cid=3, because
            // pty is added only when non-empty.
            String strRequest = "mid=" + req.Mid + "&sku=" + req.Sku + "&cid=" + req.Cid;
            if (req.Pty != null && req.Pty != "") {
                strRequest += "&pty=" + req.Pty;
            }
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] bytesRequest  = utf8.GetBytes(strRequest);
            try
            {
                Stream stream = httpWebRequest.EndGetRequestStream(asynchronousResult);
                stream.Write(bytesRequest, 0, bytesRequest.Length);
                stream.Close();
                // The body is written and the stream closed before the response is requested.
                httpWebRequest.BeginGetResponse(new AsyncCallback(ResponseCallback), httpWebRequest);
            }
            catch (WebException)
            {
                WCRDownload(string.Empty);
            }
        }
        
        public void RequestMessage(IRequestMessage request)
        {
            // A null request stays null through the cast and is reported as an empty result; other
            // interface implementations throw InvalidCastException.
            RequestMessage req = (RequestMessage)request;
            if (req == null || req.URL == null)
            {
                WCRDownload(string.Empty);
                return;
            }

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(req.URL);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Headers["X-Client-ID"] = "IMSI=TEST";
            // Returns at once, and the result reaches subscribers through the finished event.
            httpWebRequest.BeginGetRequestStream(asynchronousResult => GetStreamCallback(asynchronousResult, httpWebRequest), req);
        }
    }
}
