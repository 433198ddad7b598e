/*
 * Keeps the user's stock watch list, its quotes and its price charts. At start-up they are loaded
 * from isolated storage, the registry or built-in defaults, and later they are refreshed from a
 * finance server. A refresh starts at a public entry point and moves to a worker thread, which
 * asks the WCR manager for a server address. In the matching URL callback it posts an XML query
 * through the HTTP downloader, with a StockUpdateTask as user data. The downloader's finished or
 * failed handler removes that task from m_UpdateTaskList, parses and saves the reply, and raises
 * the matching event on the UI dispatcher.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading; 
using System.Net.NetworkInformation;
using System.Diagnostics;
using HttpDownloader;
using StockWCR;
using BRARIBEX.Debug.Log;
using BRARIBEX.Shell.Registry;

/// ----------------------------------------------------------------------
namespace ZalviDex
{
    /// <summary>
    /// Singleton class to provide internal stock service for applications.
    /// </summary>
    /// ----------------------------------------------------------------------

    public class StockService : IStockService
    {
        /*
         * event delegate
         */
        public event Delegate_SymbolSearchResult OnSymbolSearchResult;
        /// <summary>
        /// Every event here is raised through Deployment.Current.Dispatcher.BeginInvoke, so
        /// handlers run later on the UI thread. An exception thrown by a handler is caught there
        /// and only logged.
        /// </summary>
        public event Delegate_QuotesChanged OnQuotesChanged;
        public event Delegate_ChartChanged OnChartChanged;
        public event Delegate_OnRefreshStatusChanged OnRefreshStatusChanged;
        public event Delehate_OnLoadingStatusChanged OnLoadingStatusChanged;
        public event Delegate_UpdateFailed OnUpdateFailed;

        /*
         * static vairable
         */
        private static object        m_objInstanceLock = new object();
        /// <summary>
        /// Holds the single instance, created lazily by GetInstance under m_objInstanceLock.
        /// </summary>
        private static StockService  m_Instance        = null;
        /// <summary>
        /// The WCR manager is fetched once, when the type is initialised. Each server address
        /// (search, quotes, chart) is requested from it asynchronously, with a callback that builds
        /// the actual request.
        /// </summary>
        private static WCR_Mgr       m_Mgr             = WCR_Mgr.GetInst();
        /// <summary>
        /// Single slot for the latest search keyword and result limit. TriggerSearchSymbols reads
        /// whatever it holds when the URL callback arrives, so a second search issued before the
        /// first callback can make both callbacks post the second keyword.
        /// </summary>
        private static SearchParameter s_SearchParam = new SearchParameter();
        /// <summary>
        /// FIFO of chart requests. CreateUpdateChartTask enqueues one entry before each chart URL
        /// request, and TriggerUpdateChart dequeues one per callback, so entries pair with
        /// callbacks only in arrival order.
        /// </summary>
        private static Queue<ChartParameter> m_ChartParameter = new Queue<ChartParameter>();
        /// <summary>
        /// Same FIFO pairing for quotes: each entry is the show-error flag of one pending quotes
        /// request, consumed by TriggerUpdateQuotes.
        /// </summary>
        private static Queue<bool> m_QuotesParameter = new Queue<bool>();


        /*
         * const variables
         */
        private const int MAX_SEARCH_RESULT_COUNT = 10;
        
        // local stuff
        private const string STOCKLIST_FILE       = "StockList.txt";
        /// <summary>
        /// Quote replies are saved under this name after a successful parse and reloaded by
        /// LoadQuoteData at start-up. STOCKLIST_FILE holds the watch list in the line format read
        /// by LoadUserStockList.
        /// </summary>
        private const string ALL_QUOTES_FILE      = "allquotes.xml";

        // registry info
        private const string REG_SUBKEY_STOCKSETTING = @"Software\BRARIBEX\BRARIBEXStock\Settings";
        /// <summary>
        /// Registry locations under HKEY_LOCAL_MACHINE. They are read only as a fallback, when the
        /// local list file or the isolated-storage settings are absent; nothing in this class
        /// writes to them.
        /// </summary>
        private const string REG_SUBKEY_STOCKLIST    = @"Software\BRARIBEX\BRARIBEXStock\StockList";
        
        /// <summary>
        /// Registry value names. The two flags and the interval index are read as DWORDs, and any
        /// nonzero flag value means true.
        /// </summary>
        private const string REG_IS_AUTOUPDATE_ENABLED       = @"bIsAutoUpdateEnabled";
        private const string REG_PEAK_UPDATE_INTERVAL_INDEX  = @"nPeakUpdateIntervalIdx";
        private const string REG_TILE_STOCK_INDEX            = @"nTileStockIndex";
        private const string REG_IS_RED_FOR_PRICE_RISE       = @"bIsRedforPriceRise";
        private const string REG_STOCKNAMELIST               = @"StockNamelist";
        
        // isolated storage info
        private const string SETTING_IS_AUTOUPDATE_ENABLED      = @"IsAutoUpdateEnabled";
        /// <summary>
        /// Isolated-storage keys. The auto-update and colour flags are stored as int 1 or 0, the
        /// interval and tile index as int, and the update-when-opened flag as bool. LoadSettings
        /// casts each value to exactly that type.
        /// </summary>
        private const string SETTING_PEAK_UPDATE_INTERVAL_INDEX = @"PeakUpdateIntervalId";
        private const string SETTING_TILE_STOCK_INDEX           = @"TileStockIndex";
        private const string SETTING_IS_RED_FOR_PRICE_RISE      = @"IsRedforPriceRise";
        private const string SETTING_UPDATE_WHEN_OPENED         = @"ISS_UPDATED_WHEN_OPEN";

        /*
         * private members
         */
        private SymbolInfo[] m_Symbols = null;
        /// <summary>
        /// m_Symbols is always replaced as a whole array (by AddSymbol, ResetSymbols or the
        /// loaders) rather than resized in place. m_TaskSymbols is a reordered copy built by
        /// UpdateTaskSymbol on the download thread.
        /// </summary>
        private SymbolInfo[] m_TaskSymbols = null; // NOTE: suppose only one UI thread
        /// <summary>
        /// Results of the latest search. ProcessSearchResult fills this array, and
        /// ParseSearchQuotesXML then updates its entries in place with quote fields.
        /// </summary>
        private SymbolInfo[] m_SearchSymbols = null;

        /// <summary>
        /// The active symbol is tracked by its ticker string, not by index, so it keeps pointing at
        /// the same stock when the array is replaced. It stays null if the list loaded empty.
        /// </summary>
        private string m_szActiveSymbol = null;
        /// <summary>
        /// The int value of this enum indexes SymbolInfo.Charts, the chart file name and the range
        /// table in TriggerUpdateChart.
        /// </summary>
        private CHARTINDEX m_eActiveChart;

        /*
         * Isolated Storage
         */
        private IsolatedStorageFile m_ISStore = null;
        /// <summary>
        /// m_ISStore also serves as the lock object. Every file read, write and delete in this
        /// class happens inside lock(m_ISStore), so list, quote and chart files are not accessed by
        /// two of these methods at once.
        /// </summary>
        private IsolatedStorageSettings m_ISSetting = null;

        /*
         * Logger
         */
        private BRARIBEXLog m_logger = null;

        /*
         * Background worker
         */
        private const string BW_WORK_STOCK_INIT = "StockInit";
        /// <summary>
        /// Job names passed to RunWorkerAsync. bw_DoWork switches on them to pick the start-up job.
        /// </summary>
        private const string BW_WORK_LOAD_CHART_DATA = "LoadChartData";
        /// <summary>
        /// The single worker is started once from the constructor (StockInit) and once from the
        /// one-shot load-chart timer (LoadChartData).
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();

        /*
         * Timer
         */
        private Timer                            m_LoadChartDataTimer = null;  // Timer for background worker in OnLoaded
        /// <summary>
        /// m_LoadChartDataTimer fires once, because its callback disposes it before starting the
        /// worker. m_AutoUpdateTimer is recreated by ResetAutoUpdateTimer and rescheduled by
        /// ChangeAutoUpdateTimerInterval.
        /// </summary>
        private Timer                            m_AutoUpdateTimer = null; // Timer for auto update
        /// <summary>
        /// Each loader resets and restarts this stopwatch, so the elapsed time it logs covers that
        /// loader alone.
        /// </summary>
        private Stopwatch                        m_StopWatch = new Stopwatch(); // benchmark for loading stocklist
        
        /*
         * Settings
         */
        private bool m_bIsAutoUpdateEnabled = false; // if auto updating is enabled
        /// <summary>
        /// Index 0..6 into the interval table of GetTimeToAutoUpdate. It is clamped to that range
        /// when set through SetAutoUpdateSettings or loaded from isolated storage.
        /// </summary>
        private int  m_nPeakUpdateIntervalIdx = 0;   // index of peak updating interval

        /// <summary>
        /// The tile index is stored as given, with no range check against the length of m_Symbols.
        /// </summary>
        private int  m_nTileStockIndex = 0;                 // the index in m_symbols of stock selected by tile
        private bool m_bIsRedForPriceRise = false;          // which color indicates the positive change of stock price, red or green
        /// <summary>
        /// Read only by the LoadChartData job, so a change takes effect on the next start.
        /// </summary>
        private bool m_bUpdateWhenOpened = false;             // stock data will be updated when opened;

        /* stock
         */
        // list to handle all stock update tasks
        private List<StockUpdateTask> m_UpdateTaskList = new List<StockUpdateTask>();
        /// <summary>
        /// Entries have the form Name + "," + chart enum text and mark a chart download in flight.
        /// RefreshActiveChart adds an entry, and both downloader handlers remove it.
        /// </summary>
        private List<string> m_UpdatingChart = new List<string>(); // list to handle chart downloading, symbol_chartType
        /// <summary>
        /// One downloader serves every request. Its finished and failed events, hooked in the
        /// constructor, hand back the StockUpdateTask that was passed as user data.
        /// </summary>
        private HttpDownloader.HttpDownloader m_HttpDownloader = new HttpDownloader.HttpDownloader();
        
        /// <summary>
        /// True while m_UpdateTaskList holds any task. Only UpdateRefreshStatus sets it, from the
        /// count copied into m_nUpdateTaskCount under the list lock.
        /// </summary>
        private bool m_bIsUpdating = false; // update status for whole widget
        private int  m_nUpdateTaskCount = 0;    // total tasks of updating

        // flags to check whether the download thread is active
        private bool m_bInTaskThread = false; // about downloading task list and quotes
        // flag to show err message or not in task thread
        private bool m_bShowErrInTaskThread = false;
        // flag to control update
        private bool m_bRetryRefreshAll = false; // if user trigger refresh when updating, refresh symbol list and chart of this symbol after update
        /// <summary>
        /// Both retry flags are set only by a forced DoRefreshAll that finds the service busy. They
        /// are consumed and cleared by UpdateRefreshStatus or by the next refresh that really
        /// starts.
        /// </summary>
        private bool m_bRetryRefreshAllFromUser = false; // if the retry is from user, show err message after retry


        /*
         */
        private Color COLOR_RED = Color.FromArgb(0xff, 0xff, 0x00, 0x00); // price drop
        /// <summary>
        /// Opaque ARGB colours. PriceUpColor and PriceDownColor swap red and green according to
        /// m_bIsRedForPriceRise, so the notes on these fields describe the green-for-rise setting.
        /// </summary>
        private Color COLOR_GREEN = Color.FromArgb(0xff, 0x00, 0xff, 0x00); // price rise
        private Color COLOR_GRAY = Color.FromArgb(0xff, 0x8C, 0x8C, 0x8C); // price equal

        /// <summary>
        /// Set once a task error has been reported. It is cleared when DoRefreshAll starts a run or
        /// a chart download thread starts, so a failing run normally shows one general error.
        /// Search failures do not consult it.
        /// </summary>
        private bool m_IsShowTaskMsg = false;


        /*************************************************************
         ** Function:        RefreshAll
         ** Description:     Update the stock quotes of the watchlist of the user. 
         **                  Stock chart updating will be spawned from the updated quotes data.
         ** Calls:           DoRefreshAll
         ** Parameters: 
         ** Returned value:  None
         *************************************************************/
        public void RefreshAll(bool bRetry = false)
        {
            // The active symbol is looked up by ticker and passed only as the thread argument;
            // CreateDownloadTaskThread looks it up again itself.
            SymbolInfo activeSymbol = null;
            int idxInSymbol = GetIdxInSymbolList(m_szActiveSymbol);
            if (m_Symbols != null && idxInSymbol >= 0)
            {
                activeSymbol = m_Symbols[idxInSymbol];
            }

            // With bRetry the refresh is forced: if one is already running, it is recorded as a
            // retry that UpdateRefreshStatus starts once all tasks finish. Without bRetry a busy
            // service drops the request. Both paths ask for errors to be shown.
            if (bRetry)
            {
                this.DoRefreshAll(true, true, activeSymbol);
            }
            else
            {
                this.DoRefreshAll(bForce: false, bShowErr: true, objSymbol: activeSymbol);
            }
        }
        
        /*************************************************************
         ** Function:        RefreshActiveChart
         ** Description:     Update the stock chart of the active one. Check history data first and then
         **                  try to update from internet.
         ** Calls:           DoRefreshActiveChart
         ** Parameters: 
         **                  [in] bForceUpdate - force to update the chart regardless of data validation.
         **                                      Default is false.
         ** Returned value:  None
         *************************************************************/
        public void RefreshActiveChart(bool bForceUpdate = false)
        {
            m_logger.Info("RefreshActiveChart()+++");
            m_logger.Info("   activeSymbol: {0}", m_szActiveSymbol);
            m_logger.Info("   activeChart: {0}", m_eActiveChart);
            SymbolInfo activeSymbol = null;
            // A chart is downloaded only when the cached copy is missing or not fresh (see
            // IsChartDataStillValid), or when bForceUpdate is set. A ticker no longer in the list
            // does nothing.
            int idxSymbol = GetIdxInSymbolList(m_szActiveSymbol);
            if (idxSymbol >= 0)
            {
                activeSymbol = m_Symbols[idxSymbol];
            }

            if (activeSymbol != null)
            {
                if (!IsChartDataStillValid(activeSymbol, (int)m_eActiveChart) || bForceUpdate)
                {
                    // The record key is the symbol's Name, a comma and the chart enum's text. Both
                    // downloader handlers build the same key from the task in order to remove it.
                    string szChartRecord = activeSymbol.Name + "," + m_eActiveChart;
                    // The duplicate check, network test and insertion run under one lock, so two
                    // quick calls for the same chart start only one download. The record stays
                    // until that download finishes or fails.
                    lock (m_UpdatingChart)
                    {
                        if (!m_UpdatingChart.Contains(szChartRecord))
                        {
                            if (!NetworkInterface.GetIsNetworkAvailable())
                            {
                                ReportNetworkUnavailable();
                                return;
                            }
                            m_UpdatingChart.Add(szChartRecord);
                            this.DoRefreshActiveChart();
                        }
                    }

                }
            }

            m_logger.Info("RefreshActiveChart()---");
        }

        /*************************************************
         ** Function: UpdateTaskSymbol
         ** Description: create task symbol list from symbol list.
         ** Calls: none
         ** Parameters: 
         ** Returned value: none
         *************************************************/
        private void UpdateTaskSymbol()
        {
            // Example: list [A, B, C] with active C gives [C, A, B]. An active symbol already
            // first (index 0) or not found (-1) leaves the copy in the original order. m_Symbols
            // itself is never reordered.
            if (m_Symbols == null)
            {
                return;
            }

            List<SymbolInfo> list = new List<SymbolInfo>(m_Symbols);
            int idx = this.GetIdxInSymbolList(m_szActiveSymbol);
            if (idx > 0)
            {
                SymbolInfo temp = list[idx];
                list.RemoveAt(idx);
                list.Insert(0, temp);
            }
            m_TaskSymbols = list.ToArray();
        }


        /*************************************************
         ** Function: CreateDownloadChartThread
         ** Description: Thread to start quotes or chart downloading for the active symbol
         ** Calls: 
         ** Parameters:
         **      [in]  object -- active symbol
         ** Returned value: 
         *************************************************/
        private void CreateDownloadChartThread(object objSymbol)
        {
            m_logger.Info("CreateDownloadChartThread()+++");
            // Runs on the "DownloadChart" thread. A null Price means the symbol has no quote yet,
            // so the full refresh runs instead (quotes first, then this chart). Resetting
            // m_IsShowTaskMsg lets this run report one error of its own.
            SymbolInfo symbol = (SymbolInfo)objSymbol;
            m_IsShowTaskMsg = false;
            if (symbol.Price == null)
            {
                this.CreateDownloadTaskThread(objSymbol);
            }
            else
            {
                this.CreateUpdateChartTask(symbol, m_eActiveChart, bShowErr : true);
            }
            m_logger.Info("CreateDownloadChartThread()---");
        }

        /*************************************************************
         ** Function: CreateDownloadTaskThread
         ** Description: Thread to refresh all data for user watch list, search result list
         **              and other necessary data
         ** Calls: 
         ** Parameters:
         **      [in]  object -- active symbol
         ** Returned value: 
         *************************************************************/
        private void CreateDownloadTaskThread(object objSymbol)
        {
            m_logger.Info("CreateDownloadTaskThread()+++");
            // m_bInTaskThread stays true while the quotes request is queued, so DoRefreshAll
            // treats the service as busy and UpdateRefreshStatus holds back a pending retry. The
            // quotes task joins m_UpdateTaskList only when its URL callback runs, so m_bIsUpdating
            // alone does not cover this gap.
            m_bInTaskThread = true;
            this.CreateUpdateQuotesTask(m_bShowErrInTaskThread);
            
            // The reordered copy is only checked for emptiness here.
            this.UpdateTaskSymbol();

            if (m_TaskSymbols == null || m_TaskSymbols.Length <= 0)
            {
                m_bInTaskThread = false;
            }
            
            /*
             * Active chart update.
             */
            SymbolInfo activeSymbol = null;
            // The active symbol is read again from m_szActiveSymbol rather than taken from
            // objSymbol, so a change of active symbol since the thread was started takes effect.
            int idxSymbol = GetIdxInSymbolList(m_szActiveSymbol);
            if (idxSymbol >= 0)
            {
                activeSymbol = m_Symbols[idxSymbol];
            }
            // The flag is cleared before the chart request, so from here on the busy state rests
            // on m_UpdateTaskList alone.
            m_bInTaskThread = false;
            if (activeSymbol != null)
            {
                this.CreateUpdateChartTask(activeSymbol, m_eActiveChart, bShowErr: m_bShowErrInTaskThread);
            }
        
            m_logger.Info("CreateDownloadTaskThread()---");
        }

        /// <summary>
        /// Report that the network is not available.
        /// </summary>
        private void ReportNetworkUnavailable()
        {
            // Posts ERR_NETWORK_NOT_AVAILABLE to the UI thread. Each caller returns straight
            // after, so no task is created and the busy state stays as it was.
            if (OnUpdateFailed != null)
            {
                Dispatcher handler = Deployment.Current.Dispatcher;
                handler.BeginInvoke(() =>
                {
                    try
                    {
                        OnUpdateFailed(UPDATEERRMSG.ERR_NETWORK_NOT_AVAILABLE);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("ReportNetworkUnavailable() OnUpdateFailed exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);
                    }
                });
            }
        }

        /*************************************************
         ** Function: DoRefreshActiveChart
         ** Description: Start a download thread to check for the chart of
         **              active symbol.
         ** Calls: 
         ** Parameters: 
         ** Returned value: TRUE - OK
         *************************************************/
        private bool DoRefreshActiveChart(SymbolInfo objSymbol = null)
        {
            // Returns false without starting a thread when no network is reported.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ReportNetworkUnavailable();
                return false;
            }

            // The objSymbol argument is not read. The thread gets the symbol found from
            // m_szActiveSymbol, which is null when the active ticker is not in the list.
            SymbolInfo activeSymbol = null;
            int idxSymbol = GetIdxInSymbolList(m_szActiveSymbol);
            if (idxSymbol >= 0)
            {
                activeSymbol = m_Symbols[idxSymbol];
            }

            // A new thread is started per call. The chart request it makes completes later through
            // the WCR callback and the downloader events, not on this thread.
            ParameterizedThreadStart work = new ParameterizedThreadStart(CreateDownloadChartThread);
            Thread thread = new Thread(work);
            thread.Name = "DownloadChart";
            thread.Start(activeSymbol);

            return true;
        }

        /*************************************************
         ** Function: DoRefreshAll
         ** Description: Start a download thread to refresh the watch list,
         **              search result and necessary data.
         ** Calls: 
         ** Parameters: 
         ** Returned value: TRUE - OK
         *************************************************/
        private bool DoRefreshAll(bool bForce = false, bool bShowErr = false, SymbolInfo objSymbol = null)
        {
            // Checks run in order: network, then busy state, then an empty list. A forced call
            // while busy records a retry instead of starting a thread, and it ORs in the wish to
            // show errors. For example, a user refresh (bShowErr true) followed by a timer refresh
            // (false) still retries with errors shown.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ReportNetworkUnavailable();
                return false;
            }

            // Skip refresh when the system is updating and bForce is not solicited.
            if (m_bIsUpdating || m_bInTaskThread)
            {
                if (!bForce)
                {
                    m_logger.Info("DoRefreshAll() Download thread is updating, skip refresh this time.");
                    return false;
                }
                m_bRetryRefreshAll = true;
                m_bRetryRefreshAllFromUser = (bShowErr || m_bRetryRefreshAllFromUser);

                return true;
            }

            // Skip refresh when m_Symbols is empty.
            if (m_Symbols == null)
            {
                // A null or empty watch list returns true although no thread starts and nothing is
                // fetched.
                return true;
            }

            if (m_Symbols.Length <= 0)
            {
                return true;
            }

            // The retry flags are cleared only when a real refresh starts, so a retry recorded
            // earlier is absorbed into this run. Clearing m_IsShowTaskMsg gives this run its own
            // single error report.
            m_bShowErrInTaskThread = bShowErr;
            m_bRetryRefreshAll = false;
            m_bRetryRefreshAllFromUser = false;
            m_IsShowTaskMsg = false;
            
            // The thread receives the caller's symbol, but CreateDownloadTaskThread looks up the
            // active symbol itself.
            ParameterizedThreadStart work = new ParameterizedThreadStart(CreateDownloadTaskThread);
            Thread thread = new Thread(work);
            thread.Name = "Download";
            thread.Start(objSymbol);
            
            return true;
        }

        /*************************************************
         ** Function: IsUpdating
         ** Description: Notify user that stock widget is updating
         ** Calls: 
         ** Parameters: 
         ** Returned value: updating status
         *************************************************/
        public bool IsUpdating
        {
            get
            {
                // Read without locking. It reflects the last UpdateRefreshStatus call, made after
                // each task is added or removed.
                return m_bIsUpdating;
            }
        }

        private void UpdateRefreshStatus()
        {
            // The event fires only on a change of state. For example, a count going 0 to 1 raises
            // true, 1 to 0 raises false, and 1 to 2 raises nothing.
            bool bLastIsUpdatingStatus = m_bIsUpdating;

            lock (m_UpdateTaskList)
            {
                m_nUpdateTaskCount = m_UpdateTaskList.Count;
            }

            if (m_nUpdateTaskCount == 0)
            {
                m_bIsUpdating = false;
            }
            else
            {
                m_bIsUpdating = true;
            }

            if (m_bIsUpdating != bLastIsUpdatingStatus && OnRefreshStatusChanged != null)
            {
                bool bIsUpdating = m_bIsUpdating; // NOTE: copy current status of m_bIsUpdating
                // A local copy is captured instead of the field because the lambda runs later on
                // the UI thread, when the field may already hold a newer value.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        OnRefreshStatusChanged(bIsUpdating);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("UpdateRefreshStatus() OnRefreshStatusChanged exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                    }
                });
            }


            // all tasks are done
            if (m_bIsUpdating)
            {
                // Still busy: any recorded retry waits for a later call that finds the task list
                // empty.
                return;
            }

            // retry refreshing only when no isolated overhead in current task thread
            if (!m_bInTaskThread && m_bRetryRefreshAll)
            {
                // The flags are cleared before DoRefreshAll so that call sees no pending retry. It
                // is forced, but the service is idle now, so it starts a real refresh instead of
                // recording another retry.
                bool bRetryRefreshAllFromUser = m_bRetryRefreshAllFromUser;
                m_bRetryRefreshAll = false;
                m_bRetryRefreshAllFromUser = false;
                this.DoRefreshAll(true, bRetryRefreshAllFromUser, null);
            }
        }

        /*************************************************
         ** Function: OnDownloaderFinished
         ** Description: handle downloader event
         ** Calls: 
         ** Parameters:
         **      [in] uTaskId -- X-Request-ID
         **      [in] _UserData -- user data
         **      [in] _stream -- http response body
         ** Returned value: none
         *************************************************/
        private void OnDownloaderFinished(uint _uTaskId, object _UserData, Stream _stream)
        {
            // The user data is the StockUpdateTask passed to Download by the method that queued
            // the request. This handler runs on whichever thread the downloader raises its event
            // on.
            StockUpdateTask task = (StockUpdateTask)_UserData;
            if (task == null)
            {
                m_logger.Error("OnDownloaderFinished() invalid user data!");
                return;
            }
            m_logger.Info("OnDownloaderFinished({0})+++", task.TaskType);
            
            // remove completed task
            lock (m_UpdateTaskList)
            {
                // The task is removed before processing, so the UpdateRefreshStatus call at the
                // end counts only tasks still outstanding.
                m_UpdateTaskList.Remove(task);
            }

            switch (task.TaskType)
            {
                case StockUpdateTaskType.SearchSymbols:
                    ProcessSearchResult(task, _stream);
                    break;
                case StockUpdateTaskType.UpdateSearchQuotes:
                    ProcessSearchQuotes(task, _stream);
                    break;
                case StockUpdateTaskType.UpdateQuotes:
                    ProcessQuotes(task, _stream);
                    break;
                // For charts, the IsUpdating flag and the in-flight record are cleared only after
                // ProcessChart, so another RefreshActiveChart for the same chart can start once
                // this reply is handled. GetChart is read after processing and so returns
                // whichever chart LoadChartFile kept.
                case StockUpdateTaskType.UpdateChart:
                    ProcessChart(task, _stream);
                    if (task.Symbol.GetChart(task.ChartIndex) != null)
                    {
                        task.Symbol.GetChart(task.ChartIndex).IsUpdating = false;
                    }
                    lock (m_UpdatingChart)
                    {
                        m_UpdatingChart.Remove((task.Symbol.Name + "," + task.ChartIndex));
                    }
                    break;
                default:
                    break;
            }

            // Runs after the reply is processed, so a retry started from here builds on the
            // updated data.
            UpdateRefreshStatus();

            m_logger.Info("OnDownloaderFinished()---");

        }

        /*************************************************
         ** Function: OnDownloaderFailed
         ** Description: handle downloader failture event
         ** 
         ** Calls: 
         ** Parameters:
         **      [in] uTaskId - x-request-id to downloader
         **      [in] _UserData - user data
         ** Returned value: none
         *************************************************/
        private void OnDownloaderFailed(uint _uTaskId, object _UserData)
        {
            // Repeats the cleanup of OnDownloaderFinished, so a failed task does not leave the
            // service marked busy or a chart marked in flight.
            StockUpdateTask task = (StockUpdateTask)_UserData;
            if (task == null)
            {
                m_logger.Error("OnDownloaderFailed() invalid user data");
                return;
            }
            
            m_logger.Info("OnDownloaderFailed({0})+++", task.TaskType);

            // remove corresponding task
            lock (m_UpdateTaskList)
            {
                m_UpdateTaskList.Remove(task);
            }
            // remove chart updating record
            if (task.TaskType == StockUpdateTaskType.UpdateChart)
            {
                if (task.Symbol.GetChart(task.ChartIndex) != null)
                {
                    task.Symbol.GetChart(task.ChartIndex).IsUpdating = false;
                }
                lock (m_UpdatingChart)
                {
                    m_UpdatingChart.Remove((task.Symbol.Name + "," + task.ChartIndex));
                }
            }

            // show error message
            if (OnUpdateFailed != null && task.ShowErrMsg)
            {
                // Search failures report ERR_SEARCH_WEB_EXCEPTION each time. Other failures report
                // ERR_WEB_EXCEPTION only for the first failure of a run, guarded by
                // m_IsShowTaskMsg. Tasks created with ShowErrMsg false fail without a message.
                if (task.TaskType == StockUpdateTaskType.SearchSymbols)
                {
                    Dispatcher handler = Deployment.Current.Dispatcher;
                    handler.BeginInvoke(() =>
                    {
                        try
                        {
                            OnUpdateFailed(UPDATEERRMSG.ERR_SEARCH_WEB_EXCEPTION);
                        }
                        catch (Exception ex)
                        {
                            m_logger.Error("OnDownloaderFailed() OnUpdateFailed_1 exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);
                        }
                    });
                }
                else if (!m_IsShowTaskMsg)
                {
                    m_IsShowTaskMsg = true;
                    Dispatcher handler = Deployment.Current.Dispatcher;
                    handler.BeginInvoke(() =>
                    {
                        try
                        {
                            OnUpdateFailed(UPDATEERRMSG.ERR_WEB_EXCEPTION);
                        }
                        catch (Exception ex)
                        {
                            m_logger.Error("OnDownloaderFailed() OnUpdateFailed_2 exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);
                        }
                    });
                }
                
            }

            UpdateRefreshStatus();

            m_logger.Info("OnDownloaderFailed()---");
        }


        /*************************************************************
         ** Function: ResetAutoUpdateTimer
         ** Description: [Re]set timer for auto updating
         ** Calls: 
         ** Parameters: 
         **      [in] dueImediately
         ** Returned value: 
         *************************************************************/
        private void ResetAutoUpdateTimer(bool dueImediately = true)
        {
            // The old timer is always disposed first, so turning auto update off needs only this
            // call. With interval index 4, dueImediately true gives due 0 and period 3,600,000 ms,
            // so the callback fires at once on a pool thread. false gives due 3,600,000 as well.
            if (m_AutoUpdateTimer != null)
            {
                m_logger.Info("ResetAutoUpdateTimer() dispose autoupdate timer");
                m_AutoUpdateTimer.Dispose();
                m_AutoUpdateTimer = null;
            }
            
            if (m_bIsAutoUpdateEnabled)
            {
                int timeToAutoUpdate = GetTimeToAutoUpdate();
                m_logger.Info("ResetAutoUpdateTimer() create autoupdate timer, interval:{0}", timeToAutoUpdate);
                m_AutoUpdateTimer = new Timer(new TimerCallback(AutoUpdateTimerCallback), null,
                                                        dueImediately ? 0 : timeToAutoUpdate,
                                                        timeToAutoUpdate);
            }
            else
            {
                m_logger.Info("ResetAutoUpdateTimer() autoupdate is not enabled, skip refresh timer");
            }
        }

        /*************************************************************
         ** Function: AutoUpdateTimerCallback
         ** Description: Timer callback function for auto updating
         ** Calls: 
         ** Parameters:
         **     [in] state : useless 
         ** Returned value: 
         *************************************************************/
        private void AutoUpdateTimerCallback(object state)
        {
            // Runs on a thread-pool thread, possibly while a refresh is running. DoRefreshAll then
            // only records a retry.
            m_logger.Info("AutoUpdateTimerCallback()");
            // Not need to restart the timer here. The timer is always active.
            
            this.DoAutoUpdate();
        }

        /*************************************************************
         ** Function: DoAutoUpdate
         ** Description: Created a thread to spawn task for refreshing for 
         **              watch list and necessary data.
         ** Calls: DoRefreshAll
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        private void DoAutoUpdate()
        {
            // A forced but silent refresh: errors are not shown, and when a refresh is already
            // running this one becomes a retry instead of being dropped.
            SymbolInfo activeSymbol = null;
            int idxSymbol = GetIdxInSymbolList(m_szActiveSymbol);
            if (idxSymbol >= 0)
            {
                activeSymbol = m_Symbols[idxSymbol];
            }
            this.DoRefreshAll(true, false, activeSymbol);
        }

        /*************************************************************
         ** Function: ChangeAutoUpdateTimerInterval
         ** Description: Change auto update timer's interval
         ** Calls: 
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        private void ChangeAutoUpdateTimerInterval()
        {
            // Timer.Change sets both due time and period to the interval, so the next tick comes
            // one full interval from now. Does nothing when no timer exists, that is, when auto
            // update is off.
            if (m_AutoUpdateTimer != null)
            {
                int timeToAutoUpdate = GetTimeToAutoUpdate();
                m_logger.Info("ChangeAutoUpdateTimerInterval() change autoupdate timer interval to {0}", timeToAutoUpdate);
                m_AutoUpdateTimer.Change(timeToAutoUpdate, timeToAutoUpdate);
            }
        }

        /*************************************************************
         ** Function: ChangeAutoUpdateTimer
         ** Description: Change auto update timer's interval and trigger
         **              auto updating
         ** Calls: 
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        private void ChangeAutoUpdateTimer()
        {
            // Refreshes now and then pushes the next automatic refresh one full interval away.
            if (!m_bIsAutoUpdateEnabled)
            {
                return;
            }

            this.DoRefreshAll(true, false, null);

            this.ChangeAutoUpdateTimerInterval();
        }

        /*************************************************************
         ** Function: GetTimeToAutoUpdate
         ** Description: get time to auto updating
         ** Calls: 
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        private int GetTimeToAutoUpdate()
        {
            // Maps the index to minutes times 60,000 ms: 0 gives 300,000, 4 gives 3,600,000 and 6
            // gives 14,400,000. Any other value, including an unclamped one from the registry,
            // falls to the shared default and case 6, which is 240 minutes.
            switch (m_nPeakUpdateIntervalIdx)
            {
                case 0: // interval_list values = ["5", "10", "20", "30", "60", "120", "240"],
                    return 5 * 60 * 1000;
                case 1:
                    return 10 * 60 * 1000;
                case 2:
                    return 20 * 60 * 1000;
                case 3:
                    return 30 * 60 * 1000;
                case 4:
                    return 60 * 60 * 1000;
                case 5:
                    return 120 * 60 * 1000;
                default:
                case 6:
                    return 240 * 60 * 1000;
            }
        }

        /*************************************************************
         ** Function: IsAutoUpdateEnabled
         ** Description: get value  m_bIsAutoUpdateEnabled
         ** Calls: 
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        public bool IsAutoUpdateEnabled()
        {
            return m_bIsAutoUpdateEnabled;
        }

        /*************************************************************
         ** Function: GetPeakUpdateIntervalIdx
         ** Description: get value m_nPeakUpdateIntervalIdx
         ** Calls: 
         ** Parameters: 
         ** Returned value: index of peak updating interval
         *************************************************************/
        public int GetPeakUpdateIntervalIdx()
        {
            return m_nPeakUpdateIntervalIdx;
        }

        /*************************************************************
         ** Function: SetAutoUpdateSettings
         ** Description: save auto update settings
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        public void SetAutoUpdateSettings(bool bAutoUpdateEnabled, int nPeakUpdateIntervalIdx)
        {
            m_logger.Info("SetAutoUpdateSettings({0}, {1})", bAutoUpdateEnabled, nPeakUpdateIntervalIdx);
            // Each setting is written to isolated storage only when it differs from the current
            // value. The timer is then adjusted once for both changes.
            bool isAutoUpdateEnabledChanged = false;
            bool isPeakUpdateIntervalIdxChanged = false;

            if (m_bIsAutoUpdateEnabled != bAutoUpdateEnabled)
            {
                m_bIsAutoUpdateEnabled = bAutoUpdateEnabled;

                if (m_ISSetting.Contains(SETTING_IS_AUTOUPDATE_ENABLED))
                {
                    // Stored as int 1 or 0, to match the (int) cast and the comparison with 1 in
                    // LoadSettings.
                    m_ISSetting[SETTING_IS_AUTOUPDATE_ENABLED] = (m_bIsAutoUpdateEnabled == true ? 1 : 0);
                }
                else
                {
                    m_ISSetting.Add(SETTING_IS_AUTOUPDATE_ENABLED, (m_bIsAutoUpdateEnabled == true ? 1 : 0));
                }
                isAutoUpdateEnabledChanged = true;
            }

            // The comparison uses the raw argument before clamping. For example, a stored 6 and an
            // argument of 9 count as a change: 9 is clamped back to 6, saved, and the timer is
            // adjusted.
            if (m_nPeakUpdateIntervalIdx != nPeakUpdateIntervalIdx)
            {
                m_nPeakUpdateIntervalIdx = nPeakUpdateIntervalIdx;

                if (m_nPeakUpdateIntervalIdx < 0)
                {
                    m_logger.Warning("SetAutoUpdateSettings() m_nPeakUpdateIntervalIdx invalid= {0}", m_nPeakUpdateIntervalIdx);
                    m_nPeakUpdateIntervalIdx = 0;
                }
                else if (m_nPeakUpdateIntervalIdx > 6)
                {
                    m_logger.Warning("SetAutoUpdateSettings m_nPeakUpdateIntervalIdx invalid= {0}", m_nPeakUpdateIntervalIdx);
                    m_nPeakUpdateIntervalIdx = 6;
                }

                if (m_ISSetting.Contains(SETTING_PEAK_UPDATE_INTERVAL_INDEX))
                {
                    m_ISSetting[SETTING_PEAK_UPDATE_INTERVAL_INDEX] = m_nPeakUpdateIntervalIdx;
                }
                else
                {
                    m_ISSetting.Add(SETTING_PEAK_UPDATE_INTERVAL_INDEX, m_nPeakUpdateIntervalIdx);
                }
                isPeakUpdateIntervalIdxChanged = true;
            }

            if (!isAutoUpdateEnabledChanged && !isPeakUpdateIntervalIdxChanged)
            {
                return;
            }

            // If auto update is now on and was just switched on, a new timer fires at once; if
            // only the interval changed, ChangeAutoUpdateTimer refreshes and reschedules. If it
            // was just switched off, the timer is disposed. An interval change made while it is
            // off is only saved.
            if (m_bIsAutoUpdateEnabled)
            {
                if (isAutoUpdateEnabledChanged)
                {
                    // create timer & update
                    ResetAutoUpdateTimer();
                }
                else
                {
                    // change interval
                    ChangeAutoUpdateTimer();
                }
            }
            else
            {
                if (isAutoUpdateEnabledChanged)
                {
                    // stop timer
                    ResetAutoUpdateTimer();
                }
            }
        }


        /// <summary>
        /// Convert search result to user watch list entry
        /// </summary>
        public ISymbolInfo ConvertSearchResultToSymbol(SymbolSearchResult search)
        {
            // Copies only link, company name and symbol into a new SymbolInfo; the quote fields
            // stay unset until a quotes reply fills them. A null input gives null.
            SymbolInfo symbol = null;
            if (search != null)
            {
                symbol = new SymbolInfo();
                symbol.Link = search.m_strLink;
                symbol.Name = search.m_strCompanyName;
                symbol.Symbol = search.m_strSymbol;
            }
            return symbol;
        }

        #region - constructor
        protected internal StockService()
        {
            // Order matters: the list must be loaded before LoadQuoteData, which matches quotes
            // against m_Symbols. All three loaders run synchronously on the thread that calls
            // GetInstance first.
            m_logger = new BRARIBEXLog("StockService");
            m_logger.m_bEnableTID = true;
            m_logger.m_nSeverity = BRARIBEXLog.SEVERITY_INFO;

            m_ISStore = IsolatedStorageFile.GetUserStoreForApplication();
            m_ISSetting = IsolatedStorageSettings.ApplicationSettings;
            
            // The handlers are attached before any request can be issued, so every reply reaches
            // OnDownloaderFinished or OnDownloaderFailed.
            m_HttpDownloader.OnDownloadFinished += new HttpDownloader.HttpDownloader.Delegate_DownloadFinished(OnDownloaderFinished);
            m_HttpDownloader.OnDownloadFailed += new HttpDownloader.HttpDownloader.Delegate_DownloadFailed(OnDownloaderFailed);

            LoadStockList();
            LoadQuoteData();
            LoadSettings();
            
            // The worker starts with the StockInit job. The full LoadChartData job waits for
            // OnLoaded.
            this.InitBackgroundWorker();
            bw.RunWorkerAsync(BW_WORK_STOCK_INIT);
        }

        #endregion

        #region - initialize background worker
        private void InitBackgroundWorker()
        {
            // DoWork runs on a pool thread. RunWorkerCompleted only logs the outcome, and
            // ProgressChanged does nothing.
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
        }

        // Executes on a background thread
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument picks the job. StockInit loads the first two charts of the active
            // symbol. LoadChartData loads every chart, optionally runs one refresh, then starts
            // the auto-update timer with its first tick one interval away, so it does not repeat
            // that refresh at once.
            BackgroundWorker worker = (sender as BackgroundWorker);
            if (worker == null)
            {
                m_logger.Error("bw_DoWork() invalid param");
                return;
            }


            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            string workId = e.Argument.ToString();
            m_logger.Info("bw_DoWork({0})+++", workId);
            switch (workId)
            {
                case BW_WORK_STOCK_INIT:
                    this.LoadActiveSymbolChartData();
                    break;
                case BW_WORK_LOAD_CHART_DATA:
                    this.LoadChartData();
                    // The start-up refresh goes through DoAutoUpdate, so it is forced and silent.
                    // With update-when-opened off, data stays as loaded from storage until the
                    // first timer tick or a user refresh.
                    if (m_bUpdateWhenOpened)
                    {
                        this.DoAutoUpdate();
                    }
                    this.ResetAutoUpdateTimer(false);
                    break;
                default:
                    break;
            }
            m_logger.Info("bw_DoWork({0})---", workId);
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown inside DoWork arrives here as e.Error and is only logged.
            if (e.Cancelled)
            {
                m_logger.Warning("bw_RunWorkerCompleted() work is cancelled!");
            }
            else if (e.Error != null)
            {
                m_logger.Warning("bw_RunWorkerCompleted() error occurred: {0}", e.Error);
            }
            else
            {
                m_logger.Warning("bw_RunWorkerCompleted() work is done");
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }
        #endregion

        private void LoadChartDataTimerCallback(object state)
        {
            // Disposing the timer before starting the worker makes it fire once despite its 10,000
            // ms period.
            m_logger.Info("LoadChartDataTimerCallback()");

            // only call once
            m_LoadChartDataTimer.Dispose();
            m_LoadChartDataTimer = null;
            bw.RunWorkerAsync(BW_WORK_LOAD_CHART_DATA);
        }

        private void SetLoadChartDataTimer()
        {
            m_logger.Info("SetLoadChartDataTimer()");
            // Due 5,000 ms after OnLoaded. The 10,000 ms period does not come into play because
            // the callback disposes the timer on its first run.
            m_LoadChartDataTimer = new Timer(new TimerCallback(LoadChartDataTimerCallback),
                                                    null,
                                                    5000,  // load chart from xml 5 secs after onLoaded() was called.
                                                    10000);
        }

        #region - event handler
        /*************************************************************
         ** Function: OnLoaded
         ** Description: To handle "OnLoaded" event.
         **              This function will be triggered when the application is loaded.
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        public void OnLoaded()
        {
            // Returns at once. Chart loading, the optional start-up refresh and the auto-update
            // timer all follow about five seconds later, on a pool thread and then the worker.
            m_logger.Info("OnLoaded()");

            this.SetLoadChartDataTimer();
        }
        #endregion

        /*************************************************************
         ** Function: LoadUserStockList
         ** Description:  Load symbol list from local file
         ** Calls:  none
         ** Parameters:
         **     none
         ** Returned value:
         **     TRUE: load successfully
         **     FALSE: fail to load stock list
         *************************************************************/
        private bool LoadUserStockList()
        {
            // File format: the first line is the count, then two lines per symbol, ticker then
            // name. For example, "2", "AAA", "Alpha", "BBB", "Beta" gives two entries. A count of
            // 0 gives an empty array and still counts as success. A missing file returns false
            // without touching m_Symbols.
            bool bIsLoadSuccess = false;

            try
            {
                lock (m_ISStore)
                {
                    if (m_ISStore.FileExists(STOCKLIST_FILE))
                    {
                        using (IsolatedStorageFileStream fs = m_ISStore.OpenFile(STOCKLIST_FILE, FileMode.Open, FileAccess.Read))
                        {
                            using (StreamReader file = new StreamReader(fs))
                            {
                                long lLength = 0;
                                string szBuf = file.ReadLine();
                                // A non-numeric first line throws FormatException here. It is
                                // caught below, so LoadStockList falls back to the registry and
                                // then to the defaults.
                                lLength = System.Convert.ToInt64(szBuf);
                                int nLength = (int)lLength;
                                
                                // m_Symbols is replaced before the loop. If the file has fewer
                                // lines than the count says, ReadLine returns null and the
                                // remaining entries get a null ticker and name.
                                m_Symbols = new SymbolInfo[nLength];
                                for (int i = 0; i < nLength; ++i)
                                {
                                    m_Symbols[i] = new SymbolInfo();
                                    m_Symbols[i].Symbol = file.ReadLine();
                                    m_Symbols[i].Name = file.ReadLine();
                                    m_logger.Info("LoadUserStockList() loaded symbol[{0}] = {1},{2}", i, m_Symbols[i].Symbol, m_Symbols[i].Name);
                                }

                                bIsLoadSuccess = true;
                            }
                        }
                    }
                }
            }
            catch (IsolatedStorageException exp)
            {
                m_logger.Error("LoadUserStockList() isolated storage exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }
            catch (Exception exp)
            {
                m_logger.Error("LoadUserStockList() exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }

            return bIsLoadSuccess;
        }

        /*************************************************************
         ** Function: SaveUserStockList
         ** Description: save current stock list to local file
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        private void SaveUserStockList()
        {
            // The file is deleted and recreated because FileMode.CreateNew fails when a file
            // exists. A null or empty list writes just "0", which LoadUserStockList reads back as
            // an empty list rather than falling back to the defaults.
            try
            {
                lock (m_ISStore)
                {
                    if (m_ISStore.FileExists(STOCKLIST_FILE))
                    {
                        m_ISStore.DeleteFile(STOCKLIST_FILE);
                    }

                    using (IsolatedStorageFileStream fs = m_ISStore.OpenFile(STOCKLIST_FILE, FileMode.CreateNew, FileAccess.Write))
                    {
                        using (StreamWriter file = new StreamWriter(fs))
                        {
                            if (m_Symbols != null && m_Symbols.Length > 0)
                            {
                                
                                file.WriteLine(m_Symbols.Length);
                                for (int i = 0; i < m_Symbols.Length; ++i)
                                {
                                    file.WriteLine(m_Symbols[i].Symbol);
                                    file.WriteLine(m_Symbols[i].Name);
                                }
                            }
                            else
                            {
                                file.WriteLine(0);
                            }
                        }
                    }

                }
            }
            catch (Exception exp)
            {
                m_logger.Error("SaveUserStockList() exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }
        }

        /*************************************************************
         ** Function: LoadDefaultStockList
         ** Description: load default stock list.
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        private void LoadDefaultStockList()
        {
            // A fixed six-entry list, used only when neither the local file nor the registry
            // yields a list. LoadStockList then saves it, so later starts read the file instead.
            m_Symbols = new SymbolInfo[6];
            
            m_Symbols[0] = new SymbolInfo();
            m_Symbols[0].Symbol = "2498.TW";
            m_Symbols[0].Name = "BRARIBEX CORPORATION T";
            
            m_Symbols[1] = new SymbolInfo();
            m_Symbols[1].Symbol = "^DJI";
            m_Symbols[1].Name = "Dow Jones Industry";

            m_Symbols[2] = new SymbolInfo();
            m_Symbols[2].Symbol = "^IXIC";
            m_Symbols[2].Name = "NASDAQ Composite";

            m_Symbols[3] = new SymbolInfo();
            m_Symbols[3].Symbol = "^FTSE";
            m_Symbols[3].Name = "FTSE 100";

            m_Symbols[4] = new SymbolInfo();
            m_Symbols[4].Symbol = "MSFT";
            m_Symbols[4].Name = "Microsoft cp";

            m_Symbols[5] = new SymbolInfo();
            m_Symbols[5].Symbol = "AMZN";
            m_Symbols[5].Name = "Amazon.com, Inc";

        }

        /*************************************************************
         ** Function: LoadRegStockList
         ** Description: load watch list from registry
         ** Calls: 
         ** Parameters: 
         ** Returned value: TRUE - OK
         *************************************************************/
        private bool LoadRegStockList()
        {
            // The registry value is a '|' separated list of tickers. For example, "AAA|BBB" gives
            // two entries with Name unset. An empty string gives one entry with an empty ticker,
            // because Split returns one element.
            bool bIsLoadSuccess = false;

            BRARIBEXRegistry reginst = new BRARIBEXRegistry("Stocks");
            // A nonzero return from Init is treated as success, and Deinit is called only on that
            // path.
            if (reginst.Init() != 0)
            {
                StringBuilder str = null;
                if (reginst.RegistryGetString(
                                BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                                REG_SUBKEY_STOCKLIST,
                                REG_STOCKNAMELIST,
                                out str))
                {
                    if (str != null)
                    {
                        char[] delimiterChar = { '|' };
                        string[] szValueList = str.ToString().Split(delimiterChar);
                        m_Symbols = new SymbolInfo[szValueList.Length];

                        for (int i = 0; i < szValueList.Length; ++i)
                        {
                            m_Symbols[i] = new SymbolInfo();
                            m_Symbols[i].Symbol = szValueList[i];
                        }
                        bIsLoadSuccess = true;
                    }
                }

                reginst.Deinit();
            }
            else
            {
                m_logger.Error("LoadRegStockList() init reg fail.");
            }

            return bIsLoadSuccess;
        }

        private void LoadStockList()
        {
            m_StopWatch.Reset();
            m_StopWatch.Start();

            m_logger.Info("LoadStockList()+++");

            // Only a list from the registry or the defaults is saved back, so the next start finds
            // the local file and skips both fallbacks.
            if (LoadUserStockList()) // load from local file
            {
                m_logger.Info("   load user stock list");
            }
            else
            {
                if (LoadRegStockList()) // load from registry
                {
                    m_logger.Info("   load stock list from registry");
                }
                else // load default
                {
                    m_logger.Info("   load default stock list");
                    LoadDefaultStockList();
                }

                SaveUserStockList();
            }

            // set default active symbol if not initialized
            if (m_Symbols != null && m_Symbols.Length > 0)
            {
                // The active symbol resets to the first entry on each start; it is not persisted.
                m_szActiveSymbol = m_Symbols[0].Symbol;
            }

            m_StopWatch.Stop();
            m_logger.Info("LoadStockList()--- elapsed time: {0}", m_StopWatch.ElapsedMilliseconds);
        }


        /*************************************************************
         ** Function: LoadSettings
         ** Description: load settings from local file
         ** Calls: 
         ** Parameters: 
         ** Returned value:
         *************************************************************/

        private void LoadDefaultSettings()
        {
            // Defaults: auto update on, interval index 4 (60 minutes in GetTimeToAutoUpdate), tile
            // index 0, green for rises, update when opened. None of them is written to isolated
            // storage here.
            m_bIsAutoUpdateEnabled = true;
            m_nPeakUpdateIntervalIdx = 4; // 60min

            m_nTileStockIndex = 0;
            m_bIsRedForPriceRise = false; // default color: green

            m_bUpdateWhenOpened = true;
        }

        private bool LoadRegSettings()
        {
            // Each missing value falls back on its own to the same default as LoadDefaultSettings.
            // Tile index and update-when-opened are not read from the registry at all. The
            // interval index read here is not clamped, but GetTimeToAutoUpdate maps any
            // out-of-range value to 240 minutes.
            bool bIsLoadSucceed = false;

            try
            {
                BRARIBEXRegistry reginst = new BRARIBEXRegistry("Stocks");
                if (reginst.Init() != 0)
                {
                    uint value = 0;
                    // Convert.ToBoolean on a uint gives true for any nonzero value.
                    if (reginst.RegistryGetDWORD(
                                BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                                REG_SUBKEY_STOCKSETTING,
                                REG_IS_AUTOUPDATE_ENABLED,
                                out value))
                    {
                        m_bIsAutoUpdateEnabled = System.Convert.ToBoolean(value);
                    }
                    else
                    {
                        m_bIsAutoUpdateEnabled = true;
                    }

                    if (reginst.RegistryGetDWORD(
                                BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                                REG_SUBKEY_STOCKSETTING,
                                REG_PEAK_UPDATE_INTERVAL_INDEX,
                                out value))
                    {
                        m_nPeakUpdateIntervalIdx = System.Convert.ToInt32(value);
                    }
                    else
                    {
                        m_nPeakUpdateIntervalIdx = 4; // 60min
                    }

                    m_nTileStockIndex = 0; // default BRARIBEX symbol


                    if (reginst.RegistryGetDWORD(
                               BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                               REG_SUBKEY_STOCKSETTING,
                               REG_IS_RED_FOR_PRICE_RISE,
                               out value))
                    {
                        m_bIsRedForPriceRise = System.Convert.ToBoolean(value);
                    }
                    else
                    {
                        m_bIsRedForPriceRise = false; // default color is green
                    }

                    m_bUpdateWhenOpened = true;

                    // Success means only that the registry opened; missing values still count as
                    // success.
                    bIsLoadSucceed = true;
                    reginst.Deinit();
                }
            }
            catch (Exception exp)
            {
                m_logger.Error("LoadRegSettings() exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }

            return bIsLoadSucceed;
        }

        private void LoadSettings()
        {
            m_StopWatch.Reset();
            m_StopWatch.Start();

            m_logger.Info("LoadSettings()+++");

            // Any key at all in isolated storage selects the local branch, and each missing key
            // there falls back to its default. Only when storage is empty are the registry and
            // then the defaults tried. Nothing is written back in that branch, so it is tried
            // again on each start until a setter stores a value.
            int nLength = m_ISSetting.Count;
            if (nLength > 0)
            {
                if (m_ISSetting.Contains(SETTING_IS_AUTOUPDATE_ENABLED))
                {
                    // The setters store this flag as int 1 or 0, so it is cast to int. Any stored
                    // value other than 1 reads as false.
                    m_bIsAutoUpdateEnabled = ((int)m_ISSetting[SETTING_IS_AUTOUPDATE_ENABLED] == 1) ? true : false;
                }
                else
                {
                    m_bIsAutoUpdateEnabled = true;
                }

                if (m_ISSetting.Contains(SETTING_PEAK_UPDATE_INTERVAL_INDEX))
                {
                    // Clamped to 0..6; for example, a stored 9 becomes 6 (240 minutes). The
                    // clamped value is not written back.
                    m_nPeakUpdateIntervalIdx = (int)m_ISSetting[SETTING_PEAK_UPDATE_INTERVAL_INDEX];

                    if (m_nPeakUpdateIntervalIdx < 0)
                    {
                        m_nPeakUpdateIntervalIdx = 0;
                    }
                    if (m_nPeakUpdateIntervalIdx > 6)
                    {
                        m_nPeakUpdateIntervalIdx = 6;
                    }
                }
                else
                {
                    m_nPeakUpdateIntervalIdx = 4;
                }
                
                if (m_ISSetting.Contains(SETTING_TILE_STOCK_INDEX))
                {
                    m_nTileStockIndex = (int)m_ISSetting[SETTING_TILE_STOCK_INDEX];
                }
                else
                {
                    m_nTileStockIndex = 0;
                }

                if (m_ISSetting.Contains(SETTING_IS_RED_FOR_PRICE_RISE))
                {
                    m_bIsRedForPriceRise = ((int)m_ISSetting[SETTING_IS_RED_FOR_PRICE_RISE] == 1) ? true : false;
                }
                else
                {
                    m_bIsRedForPriceRise = false;
                }

                if (m_ISSetting.Contains(SETTING_UPDATE_WHEN_OPENED))
                {
                    // This flag is stored as bool rather than int, matching SetUpdateWhenOpened.
                    m_bUpdateWhenOpened = (bool)m_ISSetting[SETTING_UPDATE_WHEN_OPENED];
                }
                else
                {
                    m_bUpdateWhenOpened = true;
                    // Writing the default here means the key exists on the next start.
                    m_ISSetting[SETTING_UPDATE_WHEN_OPENED] = m_bUpdateWhenOpened;
                }
            }
            else
            {
                if (LoadRegSettings())
                {
                    m_logger.Info("   load setting from registry");
                }
                else
                {
                    m_logger.Info("   load default setting");
                    LoadDefaultSettings();
                }
            }

            m_StopWatch.Stop();
            m_logger.Info("LoadSettings()--- elapsed time: {0}", m_StopWatch.ElapsedMilliseconds);
        }

        /*************************************************************
         ** Function: GetTileStockIndex
         ** Description: get tile stock index
         ** Calls: 
         ** Parameters: 
         ** Returned value: tile stock index
         *************************************************************/
        public int GetTileStockIndex()
        {
            return m_nTileStockIndex;
        }

        /*************************************************************
         ** Function: SetTileStockIndex
         ** Description: set tile stock index to identify the stock
         ** Calls: 
         ** Parameters: 
         **     [in] nStockIndex: index of current stock on tile
         ** Returned value: none
         *************************************************************/
        public void SetTileStockIndex(int nStockIndex)
        {
            // Stored with no check against the length of m_Symbols.
            m_logger.Info("SetTileStockIndex({0})", nStockIndex);
            m_nTileStockIndex = nStockIndex;

            if (m_ISSetting.Contains(SETTING_TILE_STOCK_INDEX))
            {
                m_ISSetting[SETTING_TILE_STOCK_INDEX] = nStockIndex;
            }
            else
            {
                m_ISSetting.Add(SETTING_TILE_STOCK_INDEX, nStockIndex);
            }
        }

        /*************************************************************
         ** Function: SetUpdateWhenOpened
         ** Description: set if need auto updating when open stock app
         ** Calls: 
         ** Parameters: 
         **     [in] bUpdateWhenOpened: flag if need auto updating when open stock app
         ** Returned value: none
         *************************************************************/
        public void SetUpdateWhenOpened(bool bUpdateWhenOpened)
        {
            // Takes effect on the next start, when the LoadChartData job reads the flag.
            m_logger.Info("SetUpdateWhenOpened({0})", bUpdateWhenOpened);
            m_bUpdateWhenOpened = bUpdateWhenOpened;

            if (m_ISSetting.Contains(SETTING_UPDATE_WHEN_OPENED))
            {
                m_ISSetting[SETTING_UPDATE_WHEN_OPENED] = m_bUpdateWhenOpened;
            }
            else
            {
                m_ISSetting.Add(SETTING_UPDATE_WHEN_OPENED, m_bUpdateWhenOpened);
            }
        }

        /*************************************************************
         ** Function: GetUpdateWhenOpened
         ** Description: get if need auto updating when open stock app
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        public bool GetUpdateWhenOpened()
        {
            return m_bUpdateWhenOpened;
        }



        /*************************************************************
         ** Function: SearchSymbols
         ** Description: To search stock symbols given keywords.
         ** Calls: CreateSearchSymbolsTask
         ** Parameters: 
         **     [in] _szKeyword : keywords
         ** Returned value: none
         *************************************************************/
        public void SearchSymbols(string _szKeyword)
        {
            // skip search if network is not available
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                // Returns before s_SearchParam is written, so an earlier pending search keeps its
                // keyword.
                ReportNetworkUnavailable();
                return;
            }

            // create search task
            this.CreateSearchSymbolsTask(_szKeyword, MAX_SEARCH_RESULT_COUNT);
        }

        /*************************************************************
         ** Function: AddSymbol
         ** Description: add mew symbol to watch list
         ** Calls: 
         **     SetCurrentSymbol,
         **     DoRefreshAll,
         **     ChangeAutoUpdateTimerInterval,
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        public ADDRESULT AddSymbol(ISymbolInfo _Symbol)
        {
            // Builds a new array and swaps the reference, so a thread already iterating the old
            // array finishes on it unchanged. Duplicates are detected by ticker only. Example: [A,
            // B] plus C gives [A, B, C], C becomes active, and all three entries are saved.
            SymbolInfo[] lastSymbols = null;
            if (m_Symbols == null)
            {
                lastSymbols = new SymbolInfo[1];
                lastSymbols[0] = (SymbolInfo)_Symbol;
            }
            else if (IsInSymbolList(((SymbolInfo)_Symbol).Symbol))
            {
                return ADDRESULT.ADD_STOCKEXIST;
            }
            else
            {
                lastSymbols = new SymbolInfo[m_Symbols.Length + 1];
                for (int i = 0; i < m_Symbols.Length; ++i)
                {
                    lastSymbols[i] = m_Symbols[i];
                }

                lastSymbols[m_Symbols.Length] = (SymbolInfo)_Symbol;
            }
            
            m_Symbols = lastSymbols;
            
            // SetCurrentSymbol runs after m_Symbols is replaced, because it accepts only tickers
            // already in the list.
            SetCurrentSymbol(_Symbol);

            SaveUserStockList();

            // Update quotes and chart for this symbol
            this.DoRefreshAll(bForce : true, bShowErr : false, objSymbol : (SymbolInfo)_Symbol);

            // The forced refresh above is silent, and it becomes a retry if another refresh is
            // running. Rescheduling the timer afterwards keeps the next automatic refresh a full
            // interval away.
            if (m_bIsAutoUpdateEnabled)
            {
                // Delay to make sure the realtime data is loaded.
                // Change the interval to avoid too frequent update.
                this.ChangeAutoUpdateTimerInterval();
            }

            return ADDRESULT.ADD_SUCCESS;
        }

        public void ResetSymbols(ISymbolInfo[] _Symbols)
        {
            // An empty array clears the list to null and saves a count of 0. The active ticker is
            // left as it is. If it is not in the new list, GetIdxInSymbolList returns -1 and chart
            // refresh does nothing until SetCurrentSymbol picks a member.
            if (_Symbols.Length == 0)
            {
                m_Symbols = null;
                SaveUserStockList();

                return;
            }

            // Each element is cast to SymbolInfo, and the new array is assigned only after it is
            // fully built.
            SymbolInfo[] lastSymbols = null;
            lastSymbols = new SymbolInfo[_Symbols.Length];
            for (int i = 0; i < _Symbols.Length; ++i)
            {
                lastSymbols[i] = (SymbolInfo)_Symbols[i];
            }

            m_Symbols = lastSymbols;
            SaveUserStockList();
        }

        /*************************************************************
         ** Function: Symbols
         ** Description: get current symbols
         ** Calls: 
         ** Parameters: 
         ** Returned value: current symbols
         *************************************************************/
        public ISymbolInfo[] Symbols
        {
            get
            {
                // Returns the field's array itself, not a copy. It is null before any list is
                // loaded or after ResetSymbols with an empty array.
                return m_Symbols;
            }
        }

        private bool IsInSymbolList(string szSymbol)
        {
            // Exact, case-sensitive comparison of tickers; a null or empty list gives false.
            if (m_Symbols == null || m_Symbols.Length <= 0)
            {
                return false;
            }

            for (int i = 0; i < m_Symbols.Length; ++i)
            {
                if (m_Symbols[i].Symbol == szSymbol)
                {
                    return true;
                }
            }

            return false;
        }

        private int GetIdxInSymbolList(string szSymbol)
        {
            // A linear search that returns the first match, or -1 for a null or empty list or no
            // match. For example, "BBB" in [AAA, BBB] gives 1.
            if (m_Symbols == null || m_Symbols.Length <= 0)
            {
                return -1;
            }

            for (int i = 0; i < m_Symbols.Length; ++i)
            {
                if (m_Symbols[i].Symbol == szSymbol)
                {
                    return i;
                }
            }

            return -1;

        }

        /*************************************************************
         ** Function: SetCurrentSymbol
         ** Description: Set a particular symbol as active
         ** Calls:
         ** Parameters: 
         **     [in] _Symbol: symbol to set as active
         ** Returned value: none
         *************************************************************/
        public void SetCurrentSymbol(ISymbolInfo _Symbol)
        {
            // A ticker not in the list is ignored, and the previous active symbol stays.
            if (IsInSymbolList(((SymbolInfo)_Symbol).Symbol))
            {
                m_szActiveSymbol = _Symbol.Symbol;
            }
        }

        /*************************************************************
         ** Function: IsRedForPriceRise
         ** Description: check which color to indicate the positive
         **              change of price
         ** Calls: none
         ** Parameters: none
         ** Returned value: flag
         *************************************************************/
        public bool IsRedForPriceRise()
        {
            return m_bIsRedForPriceRise;
        }

        /*************************************************************
         ** Function: SetRedForPriceRise
         ** Description: set which color to indicate the positive
         **              change of price
         ** Calls: none
         ** Parameters: flag
         ** Returned value: none
         *************************************************************/
        public void SetRedForPriceRise(bool bIsRedForPriceRise)
        {
            m_logger.Info("SetRedforPriceRise({0})", bIsRedForPriceRise);
            // Stored as int 1 or 0 like the auto-update flag. PriceUpColor and PriceDownColor read
            // the field directly, so the change shows on their next read.
            m_bIsRedForPriceRise = bIsRedForPriceRise;

            if (m_ISSetting.Contains(SETTING_IS_RED_FOR_PRICE_RISE))
            {
                m_ISSetting[SETTING_IS_RED_FOR_PRICE_RISE] = (m_bIsRedForPriceRise == true ? 1 : 0);
            }
            else
            {
                m_ISSetting.Add(SETTING_IS_RED_FOR_PRICE_RISE, (m_bIsRedForPriceRise == true ? 1 : 0));
            }
        }

        /*************************************************************
         ** Function: PriceUpColor
         ** Description: get color for price up
         ** Calls: none
         ** Parameters: none
         ** Returned value: color
         *************************************************************/
        public System.Windows.Media.Color PriceUpColor
        {
            get
            {
                // false gives green for rises and red for drops; true swaps them.
                if (!m_bIsRedForPriceRise)
                {
                    return COLOR_GREEN;
                }
                else
                {
                    return COLOR_RED;
                }
            }
        }

        /*************************************************************
         ** Function: PriceDownColor
         ** Description: get color for price down
         ** Calls: none
         ** Parameters: none
         ** Returned value: color
         *************************************************************/
        public System.Windows.Media.Color PriceDownColor
        {
            get
            {
                if (!m_bIsRedForPriceRise)
                {
                    return COLOR_RED;
                }
                else
                {
                    return COLOR_GREEN;
                }
            }
        }

        /*************************************************************
         ** Function: PriceGrayColor
         ** Description: get color for price gray
         ** Calls: none
         ** Parameters: none
         ** Returned value: color
         *************************************************************/
        public System.Windows.Media.Color PriceGrayColor
        {
            get
            {
                return COLOR_GRAY;
            }
        }

        /*************************************************************
         ** Function: ActiveChartIndex
         ** Description: Query the current active chart index.
         ** Calls: none
         ** Parameters: none
         ** Returned value: active chart index
         *************************************************************/
        public CHARTINDEX ActiveChartIndex
        {
            get
            {
                // The setter only stores the value. No download starts until RefreshActiveChart is
                // called.
                return m_eActiveChart;
            }
            set
            {
                m_eActiveChart = value;
            }
        }

        #region -- StockService singleton functions

        /*************************************************************
         ** Function: GetInstance
         ** Description: Get the StockService singleton
         ** Calls: no
         ** Parameters: no
         ** Returned value: returns StockService singleton
         *************************************************************/
        public static IStockService GetInstance()
        {
            // The lock is taken on every call. The constructor does its file and registry loading
            // synchronously, so the first call blocks until that is done.
            lock (m_objInstanceLock)
            {
                if (m_Instance == null)
                {
                    m_Instance = new StockService();
                }
                return m_Instance;
            }
        }


        /*************************************************************
         ** Function: WCRSymbolUrlCallback
         ** Description: called when WCR returns search symbol URL
         ** Calls: 
         ** Parameters: args  string ServerURL returned from WCR
         ** Returned value: none
         *************************************************************/
        private void WCRSymbolUrlCallback(object sender, EventArgs e)
        {
            // The cast expects the WCR manager to pass WCRServerURLAvailableEventArgs carrying the
            // search server address.
            WCRServerURLAvailableEventArgs arg = (WCRServerURLAvailableEventArgs)e;

            TriggerSearchSymbols(arg.szServerURL);
        }

        /*************************************************************
         ** Function: CreateSearchSymbolsTask
         ** Description: create a search symbols task
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        private bool CreateSearchSymbolsTask(string _szKeyword, int _nMaxCount)
        {
            // Only stores the parameters and asks for the server address; the task itself is
            // created later, in TriggerSearchSymbols. Always returns true.
            lock (s_SearchParam)
            {
                s_SearchParam._szKeyword = _szKeyword;
                s_SearchParam._nMaxCount = _nMaxCount;
            }
            m_Mgr.AsyncGetStockServerURL(SERVER_URL.GetSymbol, WCRSymbolUrlCallback);
            return true;
        }

        private void TriggerSearchSymbols(string szServerUrl)
        {
            // Reads the keyword under the same lock that guards the write, so keyword and count
            // come from the same search.
            string szKeyword = null;
            int nMaxCount = 0;
            lock (s_SearchParam)
            {
                szKeyword = s_SearchParam._szKeyword;
                nMaxCount = s_SearchParam._nMaxCount;
            }
            // Previous results are dropped as soon as the request is built, so m_SearchSymbols
            // stays null until this reply is parsed.
            m_SearchSymbols = null;


            HttpRequestHeaderExt httpHeader = new HttpRequestHeaderExt();
            httpHeader.Method = "POST"; // default method is POST
            httpHeader.ContentType = "text/xml"; // default content type is XML
            httpHeader.Headers = new WebHeaderCollection();
            httpHeader.Headers["X-Client-ID"] = "IMSI=TEST";

            // Escapes the five XML special characters, '&' first so that the ampersands added by
            // the later replacements are not escaped again. For example, A&B<C becomes
            // A&amp;B&lt;C.
            string szHTMLString = szKeyword.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
            StringBuilder strPost = new StringBuilder();
            strPost.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            strPost.Append("<request devtype=\"BRARIBEX_Model\" deployver=\"BRARIBEXFinanceWidget 0.1\"\n");
            strPost.Append("app=\"BRARIBEXFinanceWidget\" appver=\"0.1.0\"\n");
            strPost.Append("api=\"finance\" apiver=\"1.0.1\" acknotification=\"0000\">\n");
            strPost.Append("<query id=\"1\" timestamp=\"0\" type=\"getsymbol\">\n");
            // count carries the result limit (MAX_SEARCH_RESULT_COUNT, as passed from
            // SearchSymbols). offset is fixed at 0, so only the first page of results is
            // requested.
            strPost.Append("<count>" + nMaxCount + "</count>\n");
            strPost.Append("<phrase>" + szHTMLString + "</phrase>\n");
            strPost.Append("<offset>0</offset>\n");
            strPost.Append("</query></request>\n");
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] reqBuf = encoding.GetBytes(strPost.ToString());

            // ShowErrMsg is always true for searches. The keyword travels with the task so the
            // reply handler can report which search it answers.
            StockUpdateTask task = new StockUpdateTask();
            task.TaskType = StockUpdateTaskType.SearchSymbols;
            task.ShowErrMsg = true;
            task.Keyword = szKeyword;

            // The task joins m_UpdateTaskList before Download is called, so even a very quick
            // reply finds it there to remove.
            lock (m_UpdateTaskList)
            {
                m_UpdateTaskList.Add(task);
            }
            m_HttpDownloader.Download(1, szServerUrl, task, httpHeader, reqBuf);

            this.UpdateRefreshStatus();
        }


        /*************************************************************
         ** Function: ProcessSearchResult
         ** Description: process search stock result
         ** Calls: ParseXML
         ** Parameters: stream to web response, length of stream
         ** Returned value: result code
         *************************************************************/
        private void ProcessSearchResult(StockUpdateTask _task, Stream _stream)
        {
            m_logger.Info("ProcessSearchResult()");

            // Any parse exception is logged and treated as no results. The search event is raised
            // in both cases, with null for an empty result, and before the follow-up quotes
            // request has answered, so the delivered entries gain prices afterwards.
            List<SymbolInfo> listInfo = null;
            try
            {
                XDocument xmlDoc = XDocument.Load(new StreamReader(_stream));
                listInfo = this.ParseSearchResultXML(_task.Keyword, xmlDoc);
            }
            catch (Exception exp)
            {
                m_logger.Error("ProcessSearchResult() exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
                listInfo = null;
            }


            if (listInfo != null && listInfo.Count > 0)
            {
                // m_SearchSymbols must be set before CreateUpdateSearchQuotesTask, which builds
                // its request from it.
                m_SearchSymbols = listInfo.ToArray();
                this.CreateUpdateSearchQuotesTask();
            }
            else
            {
                m_logger.Warning("ProcessSearchResult() no search result");
                m_SearchSymbols = null;
            }

            if (OnSymbolSearchResult != null)
            {
                Dispatcher handler = Deployment.Current.Dispatcher;
                handler.BeginInvoke(() =>
                {
                    try
                    {
                        // The lambda reads m_SearchSymbols when it runs on the UI thread, not when
                        // it was queued, so a newer search in between changes what is delivered.
                        OnSymbolSearchResult(_task.Keyword, m_SearchSymbols);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("ProcessSearchResult() OnSymbolSearchResult exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                    }
                });
            }

        }

        /*************************************************** 
        * Function: ParseSearchResultXML
        * Description:  To parse the ServerResponse xml document and 
        *               return the query results in a generics list of SymbolInfo.
        * Calls: 
        * Parameters: 
        *     [in]  _szKeyword -- search keyword
        *     [in]  _xml       - The ServerResponse xml document
        *     [out] _xml       - A generics list of SymbolInfo.
        *                      - Null if fails
        * Returned value: 
        ***************************************************/
        private List<SymbolInfo> ParseSearchResultXML(string _szKeyword, XDocument _xml)
        {
            if (_xml == null)
            {
                return null;
            }
            // Expected shape: response/result/list/quote, each quote with name, symbol and link
            // children in any order. A missing level returns null, which ProcessSearchResult
            // treats as no results.
            XElement xeResponse = _xml.Element("response");
            if (xeResponse == null)
            {
                return null;
            }
            XElement xeResult = xeResponse.Element("result");
            if (xeResult == null)
            {
                return null;
            }
            XElement xeList = xeResult.Element("list");
            if (xeList == null)
            {
                return null;
            }
            List<SymbolInfo> listResult = new List<SymbolInfo>();
            // For one specific keyword, compared case-insensitively, a fixed entry is placed
            // first. A server entry with the same ticker is dropped rather than added twice. If
            // the server returned no such entry, the placeholder is removed at the end, so the
            // fixed entry appears only when the server also matched it.
            bool bBRARIBEX = _szKeyword.Equals("braribex", StringComparison.CurrentCultureIgnoreCase);
            // For user searching "BRARIBEX", we put "2498.TW" on the first entry of symbol list.
            if(bBRARIBEX)
            {
                SymbolInfo defaultBRARIBEXInfo = new SymbolInfo();
                defaultBRARIBEXInfo.Symbol = "2498.TW";
                defaultBRARIBEXInfo.Name = "BRARIBEX CORPORATION TWD10";
                listResult.Add(defaultBRARIBEXInfo);
            }
            bool bIsThisBRARIBEXSymbol = false;
            foreach (XElement xeQuote in xeList.Elements("quote"))
            {
                SymbolInfo infoSymbol = new SymbolInfo();
                foreach (XElement xeEntry in xeQuote.Elements())
                {
                    if (xeEntry.Name.ToString() == "name")
                    {
                        infoSymbol.Name = xeEntry.Value;
                    }
                    if (xeEntry.Name.ToString() == "symbol")
                    {
                        infoSymbol.Symbol = xeEntry.Value;
                    }
                    if (xeEntry.Name.ToString() == "link")
                    {
                        infoSymbol.Link = xeEntry.Value;
                    }

                }

                // Quotes without a ticker are skipped. When the reply lacks them, Name defaults to
                // the ticker and Link is built from a fixed address plus the ticker.
                if (!string.IsNullOrEmpty(infoSymbol.Symbol))
                {
                    if (bBRARIBEX && infoSymbol.Symbol == "2498.TW")
                    {
                        // For user searching "BRARIBEX", the "2498.TW" entry already sits on the first entry of symbol list.
                        m_logger.Warning("ParseSearchResultXML() BRARIBEX in search list.");
                        bIsThisBRARIBEXSymbol = true;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(infoSymbol.Name))
                        {
                            infoSymbol.Name = infoSymbol.Symbol;
                        }
                        if (string.IsNullOrEmpty(infoSymbol.Link))
                        {
                            infoSymbol.Link = "http://m.yahoo.com/s/htcwf/yfinance/quote/" + infoSymbol.Symbol + "?.first=1";
                        }
                        listResult.Add(infoSymbol);
                    }
                }
            }

            if(bBRARIBEX && !bIsThisBRARIBEXSymbol)
            {
                // search result no BRARIBEX, remove the BRARIBEX one
                listResult.RemoveAt(0);
            }

            return listResult;
        }


        /*************************************************************
         ** Function: CreateUpdateSearchQuotesTask
         ** Description: create a update search quotes task
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        private bool CreateUpdateSearchQuotesTask()
        {
            // Relies on m_SearchSymbols being non-null; ProcessSearchResult calls this only after
            // storing a non-empty array.
            if (m_SearchSymbols.Length <= 0)
            {
                return true;
            }

            HttpRequestHeaderExt httpHeader = new HttpRequestHeaderExt();
            httpHeader.Method = "POST"; // default method is POST
            
            httpHeader.ContentType = "text/xml"; // default content type is XML
            httpHeader.Headers = new WebHeaderCollection();
            httpHeader.Headers["X-Client-ID"] = "IMSI=TEST";

            StringBuilder strPost = new StringBuilder();
            strPost.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            strPost.Append("<request devtype=\"BRARIBEX_Model\" deployver=\"BRARIBEXFinanceWidget 0.1\"\n");
            strPost.Append("app=\"BRARIBEXFinanceWidget\" appver=\"0.1.0\"\n");
            strPost.Append("api=\"finance\" apiver=\"1.0.1\" acknotification=\"0000\">\n");
            strPost.Append("<query id=\"1\" timestamp=\"0\" type=\"getquotes\">\n");
            strPost.Append("<list>\n");
            // Tickers are escaped for &, < and >, which is enough for element text. No attribute
            // in this request carries symbol data.
            foreach (SymbolInfo symbol in m_SearchSymbols)
            {
                strPost.Append("<symbol>" + symbol.Symbol.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</symbol>\n");
            }
            strPost.Append("</list></query></request>\n");

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] reqBuf = encoding.GetBytes(strPost.ToString());

            // The task carries no symbol. Reply entries are matched back to search results by
            // ticker in ParseSearchQuotesXML.
            StockUpdateTask task = new StockUpdateTask();
            task.TaskType = StockUpdateTaskType.UpdateSearchQuotes;
            task.ShowErrMsg = true;

            lock (m_UpdateTaskList)
            {
                m_UpdateTaskList.Add(task);
            }
            // This request goes to a fixed address rather than one from the WCR manager, so it is
            // sent at once, with no URL callback or parameter queue.
            m_HttpDownloader.Download(1, "http://finance-gateway.example/dgw?imei=HTCMOBILE&apptype=finance&src=BRARIBEX01", task, httpHeader, reqBuf);
            this.UpdateRefreshStatus();

            return true;
        }

        /*************************************************************
         ** Function: ProcessSearchQuotes
         ** Description: process search stock symbol quotes result
         ** Calls: ParseXML
         ** Parameters: stream to web response, length of stream
         ** Returned value: result code
         *************************************************************/
        private void ProcessSearchQuotes(StockUpdateTask _task, Stream _stream)
        {
            m_logger.Info("ProcessSearchQuotes()");

            // A failed parse reports ERR_UNKNOW regardless of the task's ShowErrMsg or
            // m_IsShowTaskMsg. On success no event is raised here; the prices just appear in the
            // search entries already delivered.
            bool bIsParseSuccess = false;
            try
            {
                XDocument xmlDoc = XDocument.Load(new StreamReader(_stream));
                bIsParseSuccess = this.ParseSearchQuotesXML(xmlDoc);
            }
            catch (IsolatedStorageException exp)
            {
                m_logger.Error("ProcessSearchQuotes() isolated storage exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }
            catch (Exception exp)
            {
                m_logger.Error("ProcessSearchQuotes() exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }

            if (!bIsParseSuccess && OnUpdateFailed != null)
            {
                Dispatcher handler = Deployment.Current.Dispatcher;
                handler.BeginInvoke(() =>
                {
                    try
                    {
                        OnUpdateFailed(UPDATEERRMSG.ERR_UNKNOW);
                    }
                    catch (Exception ex)
                    { 
                        m_logger.Error("ProcessSearchQuotes() OnUpdateFailed exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                    }
                });
            }

        }

        /*************************************************** 
        * Function: ParseSearchQuotesXML
        * Description:  To parse the ServerResponse xml document of searched list and 
        *               update corresponding value to m_SearchSymbols.
        * Calls: 
        * Parameters: 
        *     [in]  _xml -- The ServerResponse xml document of searched list
        *     [out] _xml - True on success, otherwise False.
        * Returned value: 
        ***************************************************/
        private bool ParseSearchQuotesXML(XDocument _xml)
        {
            if (_xml == null)
            {
                return false;
            }
            XElement xeResponse = _xml.Element("response");
            if (xeResponse == null)
            {
                return false;
            }
            XElement xeResult = xeResponse.Element("result");
            if (xeResult == null)
            {
                return false;
            }
            XElement xeList = xeResult.Element("list");
            if (xeList == null)
            {
                return false;
            }

            // Each quote is matched to a search entry by exact ticker, and unknown tickers are
            // skipped. Each child that is present overwrites its field as raw text, while missing
            // children leave the old value. Returns true even when no quote matched.
            foreach (XElement xeQuote in xeList.Elements("quote"))
            {
                XElement xeEntry = xeQuote.Element("symbol");
                SymbolInfo targetSymbol = null;
                if (xeEntry == null)
                {
                    m_logger.Warning("ParseSearchQuotesXML() invalid quote info!");
                }
                else
                {
                    string szSymbol = xeEntry.Value;

                    for (int i = 0; i < m_SearchSymbols.Length; ++i)
                    {
                        if (m_SearchSymbols[i].Symbol == szSymbol)
                        {
                            targetSymbol = m_SearchSymbols[i];
                            break;
                        }
                    }

                    if (targetSymbol == null)
                    {
                        m_logger.Warning("ParseSearchQuotesXML() non-existent query result!");
                        continue;
                    }

                    xeEntry = xeQuote.Element("name");
                    if (xeEntry != null)
                    {
                        targetSymbol.Name = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("price");
                    if (xeEntry != null)
                    {
                        targetSymbol.Price = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("change");
                    if (xeEntry != null)
                    {
                        targetSymbol.Change = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("changepercent");
                    if (xeEntry != null)
                    {
                        targetSymbol.ChangePercent = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("link");
                    if (xeEntry != null)
                    {
                        targetSymbol.Link = xeEntry.Value;
                    }

                    // Clearing IsQuoteXMLParsing marks the entry as filled by this reply.
                    targetSymbol.IsQuoteXMLParsing = false;
                }
            }

            return true;
        }


        #endregion

        #region -- stock chart public function

        /*************************************************************
         ** Function: IsChartDataStillValid
         ** Description: check if chart data is valid
         ** Calls: 
         ** Parameters: 
         **     [in] _symbol
         **     [in] _nChartIndex
         ** Returned value: result 
         **                   TRUE - OK
         *************************************************************/
        private bool IsChartDataStillValid(SymbolInfo _symbol, int _nChartIndex)
        {
            // The chart counts as fresh only when its LastUpdate lies within the last 24 hours and
            // not in the future. For example, at 12:00 a LastUpdate of 08:00 the same day is
            // valid, and 11:00 the day before is not.
            if (_symbol == null)
            {
                return false;
            }
            IChartInfo chart = _symbol.Charts[_nChartIndex];
            if (chart == null)
            {
                return false;
            }

            // valid only on this day
            DateTime tNow = DateTime.Now;
            return (tNow > chart.LastUpdate && chart.LastUpdate > tNow.AddDays(-1));
        }

        /// <summary>
        /// called when WCR returns chart URL
        /// </summary>
        private void WCRChartUrlCallback(object sender, EventArgs e)
        {
            // The cast expects the WCR manager to pass WCRServerURLAvailableEventArgs carrying the
            // chart server address.
            WCRServerURLAvailableEventArgs arg = (WCRServerURLAvailableEventArgs)e;

            TriggerUpdateChart(arg.szServerURL);
        }


        /*************************************************************
         ** Function: TriggerUpdateChart
         ** Description: start update chart task
         ** Calls: 
         ** Parameters: 
         **     [in] szServerUrl: server URL
         ** Returned value: 
         *************************************************************/
        private void TriggerUpdateChart(string szServerUrl)
        {
            // Takes the oldest queued chart request. This relies on exactly one callback per
            // enqueue, arriving in request order.
            ChartParameter param = null;
            lock (m_ChartParameter)
            {
                param = m_ChartParameter.Dequeue();
            }
            SymbolInfo symbol = param._symbol;
            CHARTINDEX eChartIndex = param._eChartIndex;
            bool bShowErr = param.bShowErr;

            // format avaiable now
            // 1d  - intraday 09:00-23:59
            // 5d  - 5 days
            // 1m  - 1 month
            // 3m  - 3 month
            // 6m  - Half Year
            // 1y  - 1 year
            string[] szRange = { "1d", "5d", "1m", "3m", "6m", "1y" };
            // The chart index picks the range text, so index 0 sends "1d" and index 5 sends "1y";
            // the order of szRange has to follow CHARTINDEX.
            StockUpdateTask task = new StockUpdateTask();

            // Marks the cached chart, if any, as updating; a chart not loaded yet has nothing to
            // mark. The flag is cleared in either downloader handler.
            if (symbol.GetChart(eChartIndex) != null)
            {
                symbol.GetChart(eChartIndex).IsUpdating = true;
            }
            task.TaskType = StockUpdateTaskType.UpdateChart;
            task.Symbol = symbol;
            task.ChartIndex = eChartIndex;
            task.ShowErrMsg = bShowErr;

            HttpRequestHeaderExt httpHeader = new HttpRequestHeaderExt();
            httpHeader.Method = "POST"; // default method is POST
            httpHeader.ContentType = "text/xml"; // default content type is XML
            httpHeader.Headers = new WebHeaderCollection();
            httpHeader.Headers["X-Client-ID"] = "IMSI=TEST";
            StringBuilder strPost = new StringBuilder();
            strPost.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            strPost.Append("<request devtype=\"BRARIBEX_Model\" deployver=\"BRARIBEXFinanceWidget 0.1\"\n");
            strPost.Append("app=\"BRARIBEXFinanceWidget\" appver=\"0.1.0\"\n");
            strPost.Append("api=\"finance\" apiver=\"1.0.1\" acknotification=\"0000\">\n");
            strPost.Append("<query id=\"1\" timestamp=\"0\" type=\"getchart\">\n");
            strPost.Append("<symbol>" + symbol.Symbol.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</symbol>\n");
            strPost.Append("<range>" + szRange[(int)eChartIndex] + "</range>\n");
            strPost.Append("</query>\n");
            strPost.Append("</request>\n");
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] reqBuf = encoding.GetBytes(strPost.ToString());

            lock (m_UpdateTaskList)
            {
                m_UpdateTaskList.Add(task);
            }
            m_HttpDownloader.Download(1, szServerUrl, task, httpHeader, reqBuf);

            this.UpdateRefreshStatus();
        }

        /*************************************************************
         ** Function: CreateUpdateChartTask
         ** Description: 
         ** Calls: 
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        private bool CreateUpdateChartTask(SymbolInfo _symbol, CHARTINDEX _eChartIndex, bool bShowErr = false)
        {
            // Queues the parameters and asks for the chart server address; the request itself is
            // built when WCRChartUrlCallback fires. Always returns true.
            ChartParameter param = new ChartParameter();
            param._symbol = _symbol;
            param._eChartIndex = _eChartIndex;
            param.bShowErr = bShowErr;
            lock (m_ChartParameter)
            {
                m_ChartParameter.Enqueue(param);
            }
            m_Mgr.AsyncGetStockServerURL(SERVER_URL.GetChart, WCRChartUrlCallback);
            return true;
        }

        #endregion 

        #region -- stock chart private function

        /*************************************************************
         ** Function: LoadActiveSymbolChartData
         ** Description: load active symbol chart data
         **              Use this function to load chart data  Only in OnLoaded.
         **              It will cost us 15k memory!!!
         ** Calls: 
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        private void LoadActiveSymbolChartData()
        {
            // Loads only chart indexes 0 and 1 of the active symbol, so they are ready before the
            // full LoadChartData pass. A file that fails to open or parse is logged and skipped,
            // and no chart event is raised here.
            if (m_Symbols == null)
            {
                m_logger.Info("LoadActiveSymbolChartData() no symbols, skip loading");
                return;
            }
            int nIndex = GetIdxInSymbolList(m_szActiveSymbol);
            if (nIndex < 0)
            {
                m_logger.Info("LoadActiveSymbolChartData() no active symbol, skip loading");
                return;
            }

            m_StopWatch.Reset();
            m_StopWatch.Start();

            m_logger.Info("LoadActiveSymbolChartData()+++");

            // Holding m_ISStore across the loop keeps ProcessChart from rewriting one of these
            // files while it is being read.
            lock (m_ISStore)
            {
                SymbolInfo symbol = m_Symbols[nIndex];
                for (int i = 0; i < 2; ++i)
                {
                    // load chart
                    try
                    {
                        String sFilename = GetFileNameOfChart(symbol, i);
                        if (m_ISStore.FileExists(sFilename))
                        {
                            m_logger.Info("   load chart file {0}.", sFilename);

                            XDocument xmlChart = null;
                            using (Stream stream = m_ISStore.OpenFile(sFilename, FileMode.Open, FileAccess.Read))
                            {
                                xmlChart = XDocument.Load(stream);
                            }

                            LoadChartFile(xmlChart, symbol, i);
                        }
                    }
                    catch (Exception exp)
                    {
                        m_logger.Error("LoadActiveSymbolChartData() exception raised while opening chart XML {0}, {1}, {2}", symbol.Symbol, i, exp.Message);
                    }
                }
            }

            m_StopWatch.Stop();
            m_logger.Info("LoadActiveSymbolChartData()--- elapsed time: {0}", m_StopWatch.ElapsedMilliseconds);
        }

        /*************************************************************
         ** Function: LoadChartData
         ** Description: Load stock chart data from local file
         ** Calls: 
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        private void LoadChartData()
        {
            // Signals the start and end of loading through OnLoadingStatusChanged. Between them it
            // makes one pass over every symbol and every chart index below CHART_MAX inside a
            // single m_ISStore lock, so chart saves from downloads wait until the pass ends.
            if (m_Symbols == null)
            {
                m_logger.Info("LoadChartData() no symbols, skip loading");
                return;
            }

            m_StopWatch.Reset();
            m_StopWatch.Start();

            m_logger.Info("LoadChartData()+++");
            
            if (OnLoadingStatusChanged != null)
            {
                Dispatcher handler = Deployment.Current.Dispatcher;
                handler.BeginInvoke(() =>
                {
                    try
                    {
                        OnLoadingStatusChanged(true);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("LoadChartData() OnLoadingStatusChanged_1 exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                    }
                });
            }

            lock (m_ISStore)
            {
                for (int j = 0; j < m_Symbols.Length; ++j)
                {
                    SymbolInfo symbol = m_Symbols[j];
                    for (int i = 0; i < (int)CHARTINDEX.CHART_MAX; ++i)
                    {
                        try
                        {
                            String sFilename = GetFileNameOfChart(symbol, i);
                            if (m_ISStore.FileExists(sFilename))
                            {
                                m_logger.Info("   load chart file {0}.", sFilename);
                                XDocument xmlChart = null;
                                using (Stream stream = m_ISStore.OpenFile(sFilename, FileMode.Open, FileAccess.Read))
                                {
                                    xmlChart = XDocument.Load(stream);
                                }

                                // LoadChartFile keeps whichever chart has the newer TimeStamp, so
                                // a chart already downloaded this session is not replaced by an
                                // older file. The event still fires because the call returned
                                // true.
                                if (this.LoadChartFile(xmlChart, symbol, i))
                                {
                                    // NOTE: call OnChartChanged every time when a chart is loaded
                                    if (symbol.Symbol == m_szActiveSymbol && OnChartChanged != null)
                                    {
                                        // The loop variable is copied because the lambda runs
                                        // later on the UI thread; capturing i directly would
                                        // report whatever value i holds by then.
                                        int nChartIndex = i;
                                        Dispatcher handler = Deployment.Current.Dispatcher;
                                        handler.BeginInvoke(() =>
                                        {
                                            try
                                            {
                                                OnChartChanged(symbol, nChartIndex);
                                            }
                                            catch (Exception ex)
                                            {
                                                m_logger.Error("LoadChartData() OnChartChanged exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                                            }
                                        });
                                    }
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            m_logger.Error("LoadChartData() exception raised while opening chart XML {0}, {1}, {2}", symbol.Symbol, i, exp.Message);
                        }
                    }
                }

            }

            if (OnLoadingStatusChanged != null)
            {
                Dispatcher handler = Deployment.Current.Dispatcher;
                handler.BeginInvoke(() =>
                {
                    try
                    {
                        OnLoadingStatusChanged(false);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("LoadChartData() OnLoadingStatusChanged_2 exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                    }
                });
            }
            m_StopWatch.Stop();
            m_logger.Info("LoadChartData()--- elapsed time: {0}", m_StopWatch.ElapsedMilliseconds);
        }

        /*************************************************************
         ** Function: LoadChartFile
         ** Description: load chart file from local storage
         ** Calls: 
         ** Parameters: 
         ** Returned value: result fo load chart file
         **                   TRUE - OK
         *************************************************************/
        private bool LoadChartFile(XDocument _doc, SymbolInfo _symbol, int _nIndex)
        {
            // Parses with ParseChartXML, which requires the BraribexLastUpdate element that
            // ProcessChart inserts before saving. A document without it fails here.
            if (_doc == null)
            {
                m_logger.Error("LoadChartFile() invalid XML document");
                return false;
            }

            ChartInfo newChart = null;
            try
            {
                newChart = this.ParseChartXML(_doc);
            }
            catch (Exception exp)
            {
                m_logger.Error("LoadChartFile() exception raised while parsing chart XML {0}, stack trace: {1}", exp.Message, exp.StackTrace);
                return false;
            }
            if (newChart == null)
            {
                m_logger.Error("LoadChartFile() failed to parse chart XML! doc: {0}", _doc.ToString());
                return false;
            }

            // The stored chart is replaced only when none exists or the new TimeStamp is strictly
            // greater; for example, stored 100 and new 100 keeps the stored chart. Locking the
            // symbol keeps check and replacement together across the worker and download threads.
            // Returns true whenever parsing succeeded, even if the stored chart was kept.
            lock (_symbol)
            {
                if (_symbol.Charts[_nIndex] == null)
                {
                    _symbol.Charts[_nIndex] = newChart;
                }
                else if (newChart.TimeStamp > _symbol.Charts[_nIndex].TimeStamp)
                {
                    _symbol.Charts[_nIndex] = newChart;
                }
            }

            return true;
        }

        /*************************************************************
         ** Function: ProcessChart
         ** Description: process chart and save it to local
         ** Calls: ParseXML
         ** Parameters: stream to web response, length of stream
         ** Returned value: result code
         *************************************************************/
        private void ProcessChart(StockUpdateTask _task, Stream _stream)
        {
            XDocument xmlDoc = null;
            ChartInfo newChart = null;
            try
            {
                // The time of receipt is inserted at the top of response as a FILETIME string in a
                // BraribexLastUpdate element. ParseChartXML turns it into LastUpdate, which
                // IsChartDataStillValid compares with the current time. A reply without a response
                // element throws here and is handled as a failure.
                xmlDoc = XDocument.Load(new StreamReader(_stream));
                XElement xeResponse = xmlDoc.Element("response");
                XElement xeLastUpdate = new XElement("BraribexLastUpdate", Convert.ToString(DateTime.Now.ToFileTimeUtc()));
                xeResponse.AddFirst(xeLastUpdate);
                
                if (this.LoadChartFile(xmlDoc, _task.Symbol, (int)_task.ChartIndex))
                {
                    // The chart read back may be the stored one when the reply's TimeStamp was not
                    // newer, yet the reply is still written to the file.
                    newChart = _task.Symbol.Charts[(int)_task.ChartIndex];

                    m_logger.Info("ProcessChart() save the loaded chart {0} as {1}", _task.ChartIndex, GetFileNameOfChart(_task.Symbol, (int)_task.ChartIndex));
                    // save avaliable data to xml file
                    lock (m_ISStore)
                    {
                        // Deleting and then using CreateNew replaces the file whole. The saved XML
                        // keeps the inserted timestamp, so it loads back later.
                        string strFilename = GetFileNameOfChart(_task.Symbol, (int)_task.ChartIndex);
                        if (m_ISStore.FileExists(strFilename))
                        {
                            m_ISStore.DeleteFile(strFilename);
                        }

                        using (Stream stream = m_ISStore.OpenFile(strFilename, FileMode.CreateNew, FileAccess.Write))
                        {
                            using (XmlWriter writer = XmlWriter.Create(stream))
                            {
                                xmlDoc.WriteTo(writer);
                            }
                        }
                    }
                }
            }
            catch (IsolatedStorageException exp)
            {
                m_logger.Error("ProcessChart() isolated storage exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }
            catch (Exception exp)
            {
                m_logger.Error("ProcessChart() exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
                newChart = null;
            }



            // Success raises OnChartChanged only when the chart belongs to the active symbol.
            // Failure reports ERR_UNKNOW once per run, and only if the task asked for errors.
            if (newChart != null)
            {
                if (OnChartChanged != null && _task.Symbol.Symbol == m_szActiveSymbol)
                {
                    Dispatcher handler = Deployment.Current.Dispatcher;
                    handler.BeginInvoke(() =>
                    {
                        try
                        {
                            OnChartChanged(_task.Symbol, (int)_task.ChartIndex);
                        }
                        catch (Exception ex)
                        {
                            m_logger.Error("ProcessChart() OnChartChanged exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                        }
                    });
                }
            }
            else if (OnUpdateFailed != null && _task.ShowErrMsg && !m_IsShowTaskMsg)
            {
                m_IsShowTaskMsg = true;
                Dispatcher handler = Deployment.Current.Dispatcher;
                handler.BeginInvoke(() =>
                {
                    try
                    {
                        OnUpdateFailed(UPDATEERRMSG.ERR_UNKNOW);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("ProcessChart() OnUpdateFailed exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                    }
                });
            }
        }


        /*************************************************** 
        * Function: ParseChartXML
        * Description:  To parse the ServerResponse xml document to a ChartInfo structure.
        * Calls: 
        * Parameters: 
        *     [in]  _xml    The ServerResponse xml document
        *     [out] _xml    The result ChartInfo or null if fail
        * Returned value: 
        ***************************************************/
        private ChartInfo ParseChartXML(XDocument _xml)
        {
            if (_xml == null)
            {
                return null;
            }
            // Requires response with BraribexLastUpdate, then result/list/meta with marketopen and
            // marketclose; any missing element returns null. A missing attribute or an unparsable
            // number throws instead, which LoadChartFile catches.
            XElement xeResponse = _xml.Element("response");
            if (xeResponse == null)
            {
                return null;
            }
            XElement xeQueryTime = xeResponse.Element("BraribexLastUpdate");
            if (xeQueryTime == null)
            {
                return null;
            }
            XElement xeResult = xeResponse.Element("result");
            if (xeResult == null)
            {
                return null;
            }
            XElement xeList = xeResult.Element("list");
            if (xeList == null)
            {
                return null;
            }
            XElement xeMeta = xeList.Element("meta");
            if (xeMeta == null)
            {
                return null;
            }
            XElement xeMarketOpen = xeMeta.Element("marketopen");
            if (xeMarketOpen == null)
            {
                return null;
            }
            XElement xeMarketClose = xeMeta.Element("marketclose");
            if (xeMarketClose == null)
            {
                return null;
            }

            ChartInfo newChart = new ChartInfo();


            // LastUpdate converts the stored FILETIME back to local time. TimeStamp comes from the
            // result's timestamp attribute, and LoadChartFile uses it to decide which chart is
            // newer.
            newChart.LastUpdate = DateTime.FromFileTimeUtc(Convert.ToInt64(xeQueryTime.Value)).ToLocalTime();
            newChart.TimeStamp = Convert.ToInt64(xeResult.Attribute("timestamp").Value);
            newChart.MarketOpenTime = Convert.ToInt64(xeMarketOpen.Value);
            newChart.MarketCloseTime = Convert.ToInt64(xeMarketClose.Value);

            bool bIsFirstPoint = true;
            foreach (XElement xePoint in xeList.Elements("point"))
            {
                ChartPoint newPoint;
                // Prices are parsed with the invariant culture, so a '.' decimal point works
                // whatever the device's locale is. Timestamps use the default Convert.ToInt64.
                newPoint.Price = Convert.ToDouble(xePoint.Attribute("close").Value, System.Globalization.CultureInfo.InvariantCulture); // formatting to xml data
                newPoint.TimeStamp = Convert.ToInt64(xePoint.Attribute("timestamp").Value);
                // Points before market open are skipped before the first-point check, so Open,
                // High and Low come from the first point at or after market open.
                if (newChart.MarketOpenTime > newPoint.TimeStamp)
                {
                    m_logger.Warning("ParseChartXML() point time is not in market time interval.");
                    continue;
                }

                if (bIsFirstPoint)
                {
                    // That first point seeds Open, High and Low from its open attribute, even when
                    // its own close or timestamp is zero and it is then skipped below.
                    double open = Convert.ToDouble(xePoint.Attribute("open").Value, System.Globalization.CultureInfo.InvariantCulture);  // formatting to xml data
                    newChart.High = newChart.Low = newChart.Open = open;
                    bIsFirstPoint = false;
                }

                // invalid chart point
                if (newPoint.TimeStamp == 0 || newPoint.Price == 0)
                {
                    m_logger.Error("ParseChartXML() invalid chart point, Price: {0}, TimeStamp: {1}:", newPoint.Price, newPoint.TimeStamp);
                    continue;
                }

                // The close time is pushed forward in steps of 3,600,000 until it covers the
                // point. For example, a close of 36,000,000 and a point at 40,000,000 take one
                // step, to 39,600,000 < point, and a second, to 43,200,000. Later points can only
                // push it further.
                if (newChart.MarketCloseTime > 0)
                {
                    while (newPoint.TimeStamp > newChart.MarketCloseTime)
                    {
                        newChart.MarketCloseTime += 60 * 60 * 1000; // 1 hour
                    }
                }
                else
                {
                    m_logger.Error("ParseChartXML() newChart.m_lMarketCloseTime <= 0.");
                }

                // High and Low then follow the point prices. For example, an open of 10 with
                // closes of 12 and 9 gives High 12 and Low 9.
                if (newPoint.Price > newChart.High)
                {
                    newChart.High = newPoint.Price;
                }

                if (newPoint.Price < newChart.Low)
                {
                    newChart.Low = newPoint.Price;
                }

                newChart.Points.Add(newPoint);
            }

            return newChart;
        }

        /*************************************************************
         ** Function: DeleteChartFiles
         ** Description: delete all chart files for _Symbol
         ** Calls: none
         ** Parameters:
         **     _Symbol : SymbolInfo of stock
         ** Returned value: none
         *************************************************************/
        public void DeleteChartFiles(ISymbolInfo[] _Symbols)
        {
            // Deletes every chart index for each given symbol. It does not remove the symbols from
            // m_Symbols or clear charts held in memory. The first exception stops the rest of the
            // batch.
            if (_Symbols == null || _Symbols.Length == 0)
            {
                return;
            }

            try
            {
                lock (m_ISStore)
                {
                    for (int j = 0; j < _Symbols.Length; ++j)
                    {
                        SymbolInfo symbol = (SymbolInfo)_Symbols[j];
                        for (int i = 0; i < (int)CHARTINDEX.CHART_MAX; ++i)
                        {
                            string strFilename = GetFileNameOfChart(symbol, i);
                            if (m_ISStore.FileExists(strFilename))
                            {
                                m_ISStore.DeleteFile(strFilename);
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                m_logger.Error("DeleteChartFiles() exception raised: {0}, stack trace: {1}", exp.ToString(), exp.StackTrace);
            }
        }

        private string GetFileNameOfChart(SymbolInfo _symbol, int _nIndex)
        {
            // Ticker plus chart index; for example, ticker "AAA" and index 2 give "AAA.C2.xml".
            // The same name is used for loading, saving and deleting.
            return _symbol.Symbol + ".C" + _nIndex + ".xml";
        }
        #endregion


        #region -- stock quotes private function

        /*************************************************************
         ** Function: WCRQuotesUrlCallback
         ** Description: To handle callback for update quotes URL availability
         ** Calls: 
         ** Parameters: 
         **     [in] args: server URL
         ** Returned value: None
         *************************************************************/
        private void WCRQuotesUrlCallback(object sender, EventArgs e)
        {
            // The cast expects the WCR manager to pass WCRServerURLAvailableEventArgs carrying the
            // quotes server address.
            WCRServerURLAvailableEventArgs arg = (WCRServerURLAvailableEventArgs)e;
            TriggerUpdateQuotes(arg.szServerURL);
        }

        private void TriggerUpdateQuotes(string szServerUrl)
        {
            // Takes the show-error flag of the oldest queued quotes request.
            bool bShowErr = false;
            lock(m_QuotesParameter)
            {
                bShowErr = m_QuotesParameter.Dequeue();
            }
            HttpRequestHeaderExt httpHeader = new HttpRequestHeaderExt();
            httpHeader.Method = "POST"; // default method is POST
            httpHeader.ContentType = "text/xml"; // default content type is XML
            httpHeader.Headers = new WebHeaderCollection();
            httpHeader.Headers["X-Client-ID"] = "IMSI=TEST";
            StringBuilder strPost = new StringBuilder();
            strPost.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            strPost.Append("<request devtype=\"BRARIBEX_Model\" deployver=\"BRARIBEXFinanceWidget 0.1\"\n");
            strPost.Append("app=\"BRARIBEXFinanceWidget\" appver=\"0.1.0\"\n");
            strPost.Append("api=\"finance\" apiver=\"1.0.1\" acknotification=\"0000\">\n");
            strPost.Append("<query id=\"1\" timestamp=\"0\" type=\"getquotes\">\n");
            strPost.Append("<list>\n");
            // The request lists every ticker in m_Symbols as it stands when this callback runs, so
            // a symbol added after CreateUpdateQuotesTask is included.
            foreach (SymbolInfo symbol in m_Symbols)
            {
                strPost.Append("<symbol>" + symbol.Symbol.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</symbol>\n");
            }
            strPost.Append("</list></query></request>\n");
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] reqBuf = encoding.GetBytes(strPost.ToString());

            StockUpdateTask task = new StockUpdateTask();
            task.TaskType = StockUpdateTaskType.UpdateQuotes;
            task.ShowErrMsg = bShowErr;


            lock (m_UpdateTaskList)
            {
                m_UpdateTaskList.Add(task);
            }
            m_HttpDownloader.Download(1, szServerUrl, task, httpHeader, reqBuf);

            this.UpdateRefreshStatus();
        }

        /*************************************************************
         ** Function: CreateUpdateQuotesTask
         ** Description: Send update quotes task
         ** Calls: TriggerUpdateQuotes
         ** Parameters: 
         ** Returned value: 
         *************************************************************/
        private bool CreateUpdateQuotesTask(bool bShowErr = false)
        {
            // Nothing is queued for a null or empty list, so no URL callback ever expects an entry
            // for it. Otherwise exactly one flag is queued per URL request. Always returns true.
            if (m_Symbols == null)
            {
                return true;
            }

            if (m_Symbols.Length <= 0)
            {
                return true;
            }

            lock (m_QuotesParameter)
            {
                m_QuotesParameter.Enqueue(bShowErr);
            }
            m_Mgr.AsyncGetStockServerURL(SERVER_URL.GetQuotes, WCRQuotesUrlCallback);
            return true;
        }

        /*************************************************************
         ** Function: LoadQuoteData
         ** Description: load the quotes file and parse it
         ** Calls: LoadQuotesFile()
         ** Parameters: 
         ** Returned value: none
         *************************************************************/
        private void LoadQuoteData()
        {
            // Runs in the constructor after LoadStockList, because ParseQuotesXML fills the
            // entries of m_Symbols; with no list there is nothing to match quotes to. Only the
            // file read holds the m_ISStore lock, and parsing happens after the lock is released.
            m_StopWatch.Reset();
            m_StopWatch.Start();
            m_logger.Info("LoadQuoteData()+++");

            if (m_Symbols != null)
            {
                try
                {
                    XDocument xmlQuotes = null;
                    lock (m_ISStore)
                    {
                        if (m_ISStore.FileExists(ALL_QUOTES_FILE))
                        {
                            using (Stream stream = m_ISStore.OpenFile(ALL_QUOTES_FILE, FileMode.Open, FileAccess.Read))
                            {
                                xmlQuotes = XDocument.Load(stream);
                            }
                        }
                        else
                        {
                            m_logger.Warning("   quotes file does not exist!");
                        }
                    }

                    if (xmlQuotes != null)
                    {
                        if( !LoadQuotesFile(xmlQuotes) )
                        {
                            m_logger.Warning("   fail to load quotes file");
                        }
                    }
                }
                catch (Exception exp)
                {
                    m_logger.Error("LoadQuoteData() exception raised: {0}, stacktrace: {1}", exp.ToString(), exp.StackTrace);
                }
            }
            else
            {
                m_logger.Warning("   no symbols, skip loading.");
            }
            m_StopWatch.Stop();
            m_logger.Info("LoadQuoteData()--- elapsed time: {0}", m_StopWatch.ElapsedMilliseconds);
        }

        /*************************************************************
         ** Function: LoadQuotesFile
         ** Description: parse a quotes document into the symbol list
         ** Calls: ParseQuotesXML
         ** Parameters: 
         **      _doc: quotes XML document
         ** Returned value: TRUE on success
         *************************************************************/
        private bool LoadQuotesFile(XDocument _doc)
        {
            if (_doc == null)
            {
                m_logger.Error("LoadQuotesFile() invalid XML document");
                return false;
            }

            // Wraps ParseQuotesXML, so a throw is logged and read as failure; on failure the whole
            // document is logged as well.
            bool bIsParseSuccess = false;
            try
            {
                bIsParseSuccess = this.ParseQuotesXML(_doc);
            }
            catch (Exception exp)
            {
                m_logger.Error("LoadQuotesFile() exception raised: {0}, stack trace: {1}", exp.Message, exp.StackTrace);
            }
            if (!bIsParseSuccess)
            {
                m_logger.Warning("LoadQuotesFile() failed to parse quotes file! doc: {0}", _doc.ToString());
            }

            return bIsParseSuccess;
        }

        /*************************************************************
         ** Function: ProcessQuotes
         ** Description: process quotes and save it to local
         ** Calls: 
         ** Parameters: stream to web response, length of stream
         ** Returned value: result code
         *************************************************************/
        private void ProcessQuotes(StockUpdateTask _task, Stream _stream)
        {
            m_logger.Info("ProcessQuotes()");

            XDocument xmlDoc = null;
            bool bIsWriteQuotesFile = false;
            try
            {
                // The receipt time is inserted as a BraribexLastUpdate element before parsing,
                // because ParseQuotesXML rejects documents without it. The same element is saved
                // with the file, so LoadQuoteData can parse it on the next start.
                xmlDoc = XDocument.Load(new StreamReader(_stream));
                XElement xeResponse = xmlDoc.Element("response");
                XElement xeLastUpdate = new XElement("BraribexLastUpdate", Convert.ToString(DateTime.Now.ToFileTimeUtc()));
                xeResponse.AddFirst(xeLastUpdate);
                
                // The file is replaced only when the reply parsed, so a bad reply leaves the
                // previous quotes file in place.
                if (this.LoadQuotesFile(xmlDoc))
                {
                    // save avaliable quotes to xml file
                    lock (m_ISStore)
                    {
                        if (m_ISStore.FileExists(ALL_QUOTES_FILE))
                        {
                            m_ISStore.DeleteFile(ALL_QUOTES_FILE);
                        }
                        using (Stream stream = m_ISStore.OpenFile(ALL_QUOTES_FILE, FileMode.CreateNew, FileAccess.Write))
                        {
                            using (XmlWriter writer = XmlWriter.Create(stream))
                            {
                                xmlDoc.WriteTo(writer);
                                writer.Close();
                            }
                        }
                    }

                    bIsWriteQuotesFile = true;
                }
            }
            catch (IsolatedStorageException exp)
            {
                m_logger.Error("ProcessQuotes() isolated storage exceptioin raised: {0} stack trace: {1}", exp.Message, exp.StackTrace);
            }
            catch (Exception exp)
            {
                m_logger.Error("ProcessQuotes() exceptioin raised: {0} stack trace: {1}", exp.Message, exp.StackTrace);
            }

            // OnQuotesChanged is raised only after both parse and save succeed. If the save
            // throws, ERR_UNKNOW is reported even though the symbols were already updated in
            // memory.
            if (bIsWriteQuotesFile)
            {
                if (OnQuotesChanged != null)
                {
                    Dispatcher handler = Deployment.Current.Dispatcher;
                    handler.BeginInvoke(() =>
                    {
                        try
                        {
                            OnQuotesChanged();
                        }
                        catch (Exception ex)
                        {
                            m_logger.Error("ProcessQuotes() OnQuotesChanged exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace);  
                        }
                    });
                }
            }
            else if ( OnUpdateFailed != null && _task.ShowErrMsg && !m_IsShowTaskMsg)
            {
                m_IsShowTaskMsg = true;
                Dispatcher handler = Deployment.Current.Dispatcher;
                handler.BeginInvoke(() =>
                {
                    try
                    {
                        OnUpdateFailed(UPDATEERRMSG.ERR_UNKNOW);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error("ProcessQuotes() OnUpdateFailed exception raised: {0}, stack trace: {1}", ex.Message, ex.StackTrace); 
                    }
                });
            }
        }

        /*************************************************** 
        * Function: ParseQuotesXML
        * Description:  To parse the ServerResponse xml document of symbol list and 
        *               update corresponding value in settings.
        * Calls: 
        * Parameters: 
        *     [in]  _xml -- The ServerResponse xml document of symbol list
        *     [out] _xml - True on success, otherwise False.
        * Returned value: 
        ***************************************************/
        private bool ParseQuotesXML(XDocument _xml)
        {
            if (_xml == null)
            {
                return false;
            }
            XElement xeResponse = _xml.Element("response");
            if (xeResponse == null)
            {
                return false;
            }
            XElement xeLastUpdate = xeResponse.Element("BraribexLastUpdate");
            if (xeLastUpdate == null)
            {
                return false;
            }
            XElement xeResult = xeResponse.Element("result");
            if (xeResult == null)
            {
                return false;
            }
            XElement xeList = xeResult.Element("list");
            if (xeList == null)
            {
                return false;
            }


            // set IsQuoteXMLParsing for download thread
            foreach (SymbolInfo symbol in m_Symbols)
            {
                // Every symbol is marked first, and the mark is cleared only when a quote for it
                // is found. After the loop, IsQuoteXMLParsing stays true exactly for the symbols
                // the reply did not mention.
                symbol.IsQuoteXMLParsing = true;
            }

            foreach (XElement xeQuote in xeList.Elements("quote"))
            {
                XElement xeEntry = xeQuote.Element("symbol");
                SymbolInfo targetSymbol = null;
                if (xeEntry == null)
                {
                    m_logger.Warning("ParseQuotesXML() invalid quote info!");
                }
                else
                {
                    string szSymbol = xeEntry.Value;

                    // Matching is by exact ticker against m_Symbols. A ticker repeated in the
                    // reply overwrites the same entry again.
                    for (int i = 0; i < m_Symbols.Length; ++i)
                    {
                        if (m_Symbols[i].Symbol == szSymbol)
                        {
                            targetSymbol = m_Symbols[i];
                            break;
                        }
                    }

                    if (targetSymbol == null)
                    {
                        m_logger.Warning("ParseQuotesXML() Inexistent symbol {0} in query result?!", szSymbol);
                        continue;
                    }

                    // Each child that is present overwrites its field as raw text, and absent
                    // children keep the old value, so a partial reply leaves a mix of new and old
                    // data.
                    xeEntry = xeQuote.Element("name");
                    if (xeEntry != null)
                    {
                        targetSymbol.Name = xeEntry.Value;
                    }
                    xeEntry = xeQuote.Element("price");
                    if (xeEntry != null)
                    {
                        targetSymbol.Price = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("change");
                    if (xeEntry != null)
                    {
                        targetSymbol.Change = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("changepercent");
                    if (xeEntry != null)
                    {
                        targetSymbol.ChangePercent = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("open");
                    if (xeEntry != null)
                    {
                        targetSymbol.Open = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("high");
                    if (xeEntry != null)
                    {
                        targetSymbol.High = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("low");
                    if (xeEntry != null)
                    {
                        targetSymbol.Low = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("volume");
                    if (xeEntry != null)
                    {
                        targetSymbol.Volume = xeEntry.Value;
                    }

                    xeEntry = xeQuote.Element("link");
                    if (xeEntry != null)
                    {
                        targetSymbol.Link = xeEntry.Value;
                    }

                    targetSymbol.IsQuoteXMLParsing = false;
                }
            }

            return true;
        }

        /*************************************************************
         ** Function: GetStocksListCounts
         ** Description: To get stock list item counts
         ** Calls: 
         ** Parameters: none
         ** Returned value: --stock list count, -1 means stock list is null
         *************************************************************/
        public int GetStocksListCounts()
        {
            // Separates no list (-1, for example after ResetSymbols with an empty array) from a
            // loaded empty list (0, for example a stock list file with a count of 0).
            if (m_Symbols != null)
            {
                return m_Symbols.Length;
            }
            return -1;
        }
        #endregion
    }
}
