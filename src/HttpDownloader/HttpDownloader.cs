/*
 * Queues HTTP requests and runs at most three at a time through the asynchronous WebRequest
 * Begin/End pattern, reporting each task by its id through a finished or failed event. Download
 * checks the URL, appends a RequestState to a shared list and calls ProcessList, which hands the
 * first entry not yet marked as processing to DownloadWorker. A request without upload bytes goes
 * straight to RespCallback; one with upload bytes first passes through GetStrmCallback, which
 * writes the body. Every completion or failure removes the entry, lowers the shared worker count
 * and calls ProcessList again, so a freed slot pulls in the next queued request.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;

namespace HttpDownloader
{
    /// <summary>
    /// Optional overrides for the outgoing request; a null or empty field leaves the WebRequest
    /// default in place.
    /// </summary>
    public class HttpRequestHeaderExt
    {
        public string Method;
        public string ContentType;
        public WebHeaderCollection Headers;
    }

    /// <summary>
    /// Instances are used across threads, because callbacks from completed requests change the
    /// request list and the worker count, so each of the two has its own lock.
    /// </summary>
    public class HttpDownloader
    {
        /// <summary>
        /// Limit checked against nWorkerCount in ProcessList. With three requests in flight, a
        /// fourth Download stays queued with m_bProcessing false until one of the three ends and
        /// its callback calls ProcessList.
        /// </summary>
        private const uint MAX_WORKERS = 3;

        #region Event
        /// <summary>
        /// The stream is the response body and is disposed as soon as the handler returns, so a
        /// handler must read all it needs before returning.
        /// </summary>
        public delegate void Delegate_DownloadFinished(uint _uTaskId, object _UserData, Stream _stream);
        public event Delegate_DownloadFinished OnDownloadFinished;

        /// <summary>
        /// Raised with task id 0 and null user data when a callback gets a state that is not a
        /// RequestState, so a handler cannot always match a failure to a task.
        /// </summary>
        public delegate void Delegate_DownloadFailed(uint _uTaskId, object _UserData);
        public event Delegate_DownloadFailed OnDownloadFailed;

        /// <summary>
        /// Number of requests whose asynchronous operation has started and not yet ended. It is
        /// raised in DownloadWorker after a Begin call returns, and lowered once per request in a
        /// callback, each time under objWorkerCountLock.
        /// </summary>
        private uint nWorkerCount;
        #endregion

        BRARIBEX.Debug.Log.BRARIBEXLog logger; 

        /// <summary>
        /// Record of one task, kept in m_RequestList from Download until RemoveRequest, and passed
        /// as the async state so that callbacks can recover the task.
        /// </summary>
        protected internal class RequestState
        {
            public uint m_uTaskId;
            public byte[] m_UploadData;
            public object m_UserData;
            public DateTime m_RequestTime;
            public WebRequest m_Request;
            public HttpWebResponse m_Response;
            public HttpRequestHeaderExt m_HeaderExt;
            public string m_Url;
            /// <summary>
            /// Set by ProcessList when the entry is handed to DownloadWorker, so later ProcessList
            /// calls skip it; it is never cleared, because the entry leaves the list when the task
            /// ends.
            /// </summary>
            public bool m_bProcessing;

            public RequestState(uint _uTaskId, object _UserData, byte[] _UploadData, HttpRequestHeaderExt _HeaderExt, string _szUrl)
            {
                m_uTaskId = _uTaskId;
                m_UserData = _UserData;
                m_UploadData = _UploadData;
                m_RequestTime = DateTime.Now;
                m_HeaderExt = _HeaderExt;
                m_Url = _szUrl;
            }
        }

        /// <summary>
        /// Queue in order of submission; an entry stays here while it runs and is removed only when
        /// it finishes or fails.
        /// </summary>
        private List<RequestState> m_RequestList = new List<RequestState>();

        /// <summary>
        /// Guards nWorkerCount; ProcessList takes it before the list lock.
        /// </summary>
        private object objWorkerCountLock = new object(); 

        public HttpDownloader()
        {
            logger = new BRARIBEX.Debug.Log.BRARIBEXLog("[HttpDownloader]"); 
        }

        /// <summary>
        /// Returns without waiting: the request is only queued here and starts now only if a slot
        /// is free, with results coming through the events. A null _UploadData means no body is
        /// written; any non-null array, even an empty one, takes the request-stream path.
        /// </summary>
        public void Download(uint _uTaskId, string _szUrl, object _UserData, HttpRequestHeaderExt _HeaderExt, byte[] _UploadData)
        {
            logger.Info("Download({0}, {1})", _uTaskId, _szUrl); 

            // A null or empty URL fails at once on the caller's thread, without being queued or
            // touching the worker count.
            if (String.IsNullOrEmpty(_szUrl))
            {
                logger.Error("Download() invalid url");
                if (OnDownloadFailed != null)
                    OnDownloadFailed(_uTaskId, _UserData);
                return;
            }

            RequestState requestState = new RequestState(_uTaskId, _UserData, _UploadData, _HeaderExt, _szUrl);
            // The entry is added before ProcessList, so this call may start it, or an earlier
            // queued entry instead, since ProcessList takes the first unprocessed entry in list
            // order.
            AddRequest(requestState);
            ProcessList();
        }

        /// <summary>
        /// Called only from ProcessList with both locks held, so the increments here are protected,
        /// and failure events raised here run inside those locks. The count rises only after a
        /// Begin call returns without throwing. On an exception the entry is removed, the failed
        /// event fires and ProcessList is entered again on the same thread, which works because a
        /// lock is reentrant for its owning thread.
        /// </summary>
        private void DownloadWorker(RequestState requestState)
        {
            WebRequest request;
            try
            {
                // WebRequest.Create throws for a URL it cannot parse or whose scheme has no
                // registered handler, which ends the task before any header is set.
                request = WebRequest.Create(requestState.m_Url);

                requestState.m_Request = request;
            }
            catch (Exception ex) 
            {                 
                logger.Error("DownloadWorker() create webrequest, exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace); 

                RemoveRequest(requestState);
                if (OnDownloadFailed != null)
                    OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData); 
                ProcessList();
                return; 
            }            

            // Each header key is copied through the indexer, replacing any value the request
            // already holds under that name.
            if (requestState.m_HeaderExt != null)
            {
                if (!String.IsNullOrEmpty(requestState.m_HeaderExt.Method))
                {
                    request.Method = requestState.m_HeaderExt.Method;
                }
                if (!String.IsNullOrEmpty(requestState.m_HeaderExt.ContentType))
                {
                    request.ContentType = requestState.m_HeaderExt.ContentType;
                }
                if (requestState.m_HeaderExt.Headers != null)
                {
                    foreach (string keyName in requestState.m_HeaderExt.Headers.AllKeys)
                    {
                        request.Headers[keyName] = requestState.m_HeaderExt.Headers[keyName];
                    }
                }
            }

            // Without upload data, the request waits for the response directly; otherwise the body
            // is written first in GetStrmCallback, which then begins the response itself.
            if (requestState.m_UploadData == null)
            {
                try
                {
                    request.BeginGetResponse(new AsyncCallback(RespCallback), requestState);
                    nWorkerCount++;
                }
                catch (WebException wex)
                {
                    logger.Error("DownloadWorker() BeginGetResponse, web exception raised: {0}, status: {1}, stack trace: {2}", wex.Message, wex.Status, wex.StackTrace);                        
                    RemoveRequest(requestState);
                    if (OnDownloadFailed != null)
                        OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);                    
                    ProcessList();
                }
                catch (Exception ex)
                {
                    logger.Error("DownloadWorker() BeginGetResponse, exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);                        
                    RemoveRequest(requestState);
                    if (OnDownloadFailed != null)
                        OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);                    
                    ProcessList();
                }
            }
            else
            {
                try
                {
                    // The slot counted here carries over to RespCallback, since GetStrmCallback
                    // leaves the count unchanged when it succeeds.
                    request.BeginGetRequestStream(new AsyncCallback(GetStrmCallback), requestState);
                    nWorkerCount++;
                }
                catch (WebException wex)
                {
                    logger.Error("DownloadWorker() BeginGetRequestStream, web exception raised: {0}, status: {1}, stack trace: {2}", wex.Message, wex.Status, wex.StackTrace);                        
                    RemoveRequest(requestState);
                    if (OnDownloadFailed != null)
                        OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);                    
                    ProcessList();
                }
                catch (Exception ex)
                {
                    logger.Error("DownloadWorker() BeginGetRequestStream, exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);                        
                    RemoveRequest(requestState);
                    if (OnDownloadFailed != null)
                        OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);                    
                    ProcessList();
                }
            }
        }

        /// <summary>
        /// Starts at most one queued request per call, even when several slots are free. Each
        /// Download and each finished or failed request calls it once, so starts follow arrivals
        /// and completions one for one.
        /// </summary>
        private void ProcessList()
        {
            lock (objWorkerCountLock)
            {
                lock (m_RequestList)
                {
                    logger.Info("ProcessList() workers: {0}, tasks: {1}", nWorkerCount, m_RequestList.Count); 
                    if (nWorkerCount < MAX_WORKERS)
                    {
                        for (int i = 0; i < m_RequestList.Count; i++)
                        {
                            RequestState tempRequestState = m_RequestList[i];
                            if (tempRequestState.m_bProcessing == false)
                            {
                                tempRequestState.m_bProcessing = true;
                                // The entry is marked before DownloadWorker runs, so a nested
                                // ProcessList, reached from a failure inside DownloadWorker, does
                                // not pick the same entry again.
                                DownloadWorker(tempRequestState);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Completes the upload step by writing the whole upload array to the request stream,
        /// closing it, and then beginning the response with RespCallback under the same worker
        /// slot. On failure the task ends here with removal, the failed event, one decrement and a
        /// new ProcessList call.
        /// </summary>
        private void GetStrmCallback(IAsyncResult asynchronousResult)
        {
            logger.Info("GetStrmCallback()"); 
            #region check request validity 
            // An unexpected state cannot be tied to a task, so no entry is removed, but the slot
            // is still freed.
            if (asynchronousResult.AsyncState == null || asynchronousResult.AsyncState.GetType() != typeof(RequestState))
            {
                logger.Error("GetStrmCallback():Invalid request"); 
                if (OnDownloadFailed != null)
                    OnDownloadFailed(0, null);
                //请求没有转成功，从worker中减去
                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }
                ProcessList();
                return;
            }
            #endregion

            RequestState requestState = (RequestState)asynchronousResult.AsyncState;
            try
            {
                // The cast expects an HTTP request; for any other WebRequest type, the
                // InvalidCastException lands in the last catch below.
                HttpWebRequest contextRequest = (HttpWebRequest)requestState.m_Request;
                Stream writeStream = contextRequest.EndGetRequestStream(asynchronousResult);
                // The using block closes the request stream before the response is requested.
                using (writeStream)
                {
                    writeStream.Write(requestState.m_UploadData, 0, requestState.m_UploadData.Length);
                }
                contextRequest.BeginGetResponse(new AsyncCallback(RespCallback), requestState);
            }
            catch (WebException wex)
            {
                logger.Error("GetStrmCallback() EndGetRequestStream, web exception raised: {0}, status: {1}, stack trace: {2}", wex.Message, wex.Status, wex.StackTrace);   
                if (wex.InnerException != null)
                {
                    logger.Error("   InnerException: {0}", wex.InnerException.Message);        
                }

                if (wex.Response != null)
                {
                    logger.Error("   Response.ContentLength: {0}, Response.ContentType: {1}", wex.Response.ContentLength, wex.Response.ContentType);
                    if (wex.Response.Headers != null && wex.Response.Headers.Count > 0)
                    {
                        foreach (string headerName in wex.Response.Headers.AllKeys)
                        {
                            logger.Error("   Response.Headers.{0}, :{1}", headerName, wex.Response.Headers[headerName]);  
                        }
                    }
                }
                // 传输过程出错，删除，返回
                RemoveRequest(requestState);
                if (OnDownloadFailed != null)
                    OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);
                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }                
                ProcessList();
            }
            catch (System.Security.SecurityException se)
            {
                logger.Error("GetStrmCallback() EndGetRequestStream, security exception raised: {0}, stack trace: {1}", se.Message, se.StackTrace); 

                // 传输过程出错，删除，返回
                RemoveRequest(requestState);
                if (OnDownloadFailed != null)
                    OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);
                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }
                ProcessList();
            }
            catch (Exception ex) 
            {
                logger.Error("GetStrmCallback() EndGetRequestStream, exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace); 

                // 传输过程出错，删除，返回
                RemoveRequest(requestState);
                if (OnDownloadFailed != null)
                    OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);
                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }                
                ProcessList();
            }
        }

        /// <summary>
        /// Ends every request, whether or not it uploaded. On success the response stream goes to
        /// OnDownloadFinished. On every path that gets a RequestState, the entry is removed, the
        /// worker count is lowered once, and ProcessList is called to start the next queued task.
        /// </summary>
        private void RespCallback(IAsyncResult asynchronousResult)
        {
            logger.Info("RespCallback"); 

            #region check request validity 
            if (asynchronousResult.AsyncState == null || asynchronousResult.AsyncState.GetType() != typeof(RequestState))
            {
                logger.Error("RespCallback():Invalid request"); 
                if (OnDownloadFailed != null)
                    OnDownloadFailed(0, null);
                // 请求没有转成功，从worker中减去
                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }
                ProcessList();
                return;
            }
            #endregion

            RequestState requestState = (RequestState)asynchronousResult.AsyncState;
            // Becomes true just before the finished event, so an exception thrown by the handler,
            // or after it, lands in a catch that still frees the slot but does not report a
            // failure for a task already reported as finished.
            bool bFinished = false;
            try
            {
                WebRequest contextRequest = requestState.m_Request;
                requestState.m_Response = (HttpWebResponse)contextRequest.EndGetResponse(asynchronousResult);
                Stream responseStream = requestState.m_Response.GetResponseStream();

                // The entry leaves the list before the handler runs, and the stream is disposed
                // when the handler returns.
                using (responseStream)
                {
                    //传输成功，删除
                    RemoveRequest(requestState);

                    bFinished = true;
                    if (OnDownloadFinished != null)
                        OnDownloadFinished(requestState.m_uTaskId, requestState.m_UserData, responseStream);
                }
                // Reached only if the handler returns normally; when it throws, the catch below
                // does the single decrement instead.
                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }

                ProcessList();
            }
            catch (WebException wex)
            {
                logger.Error("RespCallback() EndGetResponse, web exception raised: {0}, status: {1}, stack trace: {2}", wex.Message, wex.Status, wex.StackTrace); 
                if (wex.Response != null)
                {
                    // The error response carried by the exception is closed here, since no handler
                    // receives it.
                    wex.Response.Close();
                }

                // 传输过程出错，删除，返回
                RemoveRequest(requestState);
                // RemoveRequest may run a second time here after a handler failure, which is
                // harmless because List.Remove does nothing for an entry that is not in the list.
                if (OnDownloadFailed != null && !bFinished)
                    OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);
                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }
                ProcessList();
            }
            catch (System.Security.SecurityException se)
            {
                logger.Error("RespCallback() EndGetResponse, security exception raised: {0}, stack trace: {1}", se.Message, se.StackTrace); 
                
                // 传输过程出错，删除，返回
                RemoveRequest(requestState);
                if (OnDownloadFailed != null && !bFinished)
                    OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);

                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }
                ProcessList();
            }
            catch (Exception ex) 
            {
                logger.Error("RespCallback() EndGetResponse, exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace); 
                
                // 传输过程出错，删除，返回
                RemoveRequest(requestState);
                if (OnDownloadFailed != null && !bFinished)
                    OnDownloadFailed(requestState.m_uTaskId, requestState.m_UserData);                

                lock (objWorkerCountLock)
                {
                    nWorkerCount--;
                }
                ProcessList();
            }
        }

        /// <summary>
        /// Appends under the list lock, because callbacks on other threads remove entries at the
        /// same time.
        /// </summary>
        private void AddRequest(RequestState _requestState)
        {
            lock (m_RequestList)
            {
                m_RequestList.Add(_requestState);
            }
        }

        /// <summary>
        /// Drops the WebRequest reference and takes the entry out of the queue; an entry already
        /// removed is left as it is.
        /// </summary>
        private void RemoveRequest(RequestState _requestState)
        {
            lock (m_RequestList)
            {
                _requestState.m_Request = null;
                m_RequestList.Remove(_requestState);
            }
        }

    }
}
