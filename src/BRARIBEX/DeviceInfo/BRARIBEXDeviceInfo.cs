/*
 * Gathers device details for one named application: hardware and version fields, the IMSI with its
 * MCC and MNC, the ROM version and the UI culture. Everything is cached in static fields shared by
 * every instance. The constructor must run first, because it registers a per-application COM DLL,
 * creates the object behind IGetInfoInterface and sets up the registry helper. GetSysInfo fills
 * the cached SYSINFO from the COM call and then replaces its ROM version with the registry value
 * from GetRomVersion, while GetRILInfo fills the IMSI fields. The public getters call these
 * loaders lazily and fall back to null or empty strings when loading fails.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Phone.InteropServices;
using System.Globalization;
using System.Threading;
using System.Windows;
using BRARIBEX.Shell.Registry;

namespace BRARIBEX.DeviceInfo
{
    /// <summary>
    /// Mirrors the native structure filled by GetDeviceInfo, so field order, types and SizeConst
    /// values must match the native layout exactly; each ByValTStr field is a fixed inline array of
    /// SizeConst characters rather than a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SYSINFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
        public string wcCPUType;                /* CPU type;                     ex: MSM7201A-1                 */
        public uint wSpeed;                     /* CPU speed in Hz;              ex: 528000000                  */
        public uint wRAMSize;                   /* in MB;                        ex: 273                        */
        public uint wFlashSize;                 /* in MB;                        ex: 466                        */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string wcROMVersion;             /* (ignore custom suffix)                                       */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string wcOperatorVersion;        /* Operator version(ignote SIM); ex: Mango.WM.BRARIBEX-2.01.840.1    */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string wcLcdType;                /* LCM type supplier                                            */
        public uint wColor;                 /* device color: 1: Black, 2: White  */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
        public string wcModelID;                /* device Model ID;              ex: PD7220000                  */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
        public string wcIMEI;                   /* SIM IMEI                                                     */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
        public string wcRadioVersion;           /* Radio version;                ex: 1.05.50.11                 */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
        public string wcServicePack;            /* Service Pack info                                            */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string wcManufactureName;        /* Phone manufacture name                                       */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string wcCID;                    /* BackUpCl                                                     */
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60)]
        public string wcReserve;
    }


    /// <summary>
    /// COM interface based on IUnknown whose method order fixes the vtable slots, so reordering or
    /// inserting methods would call the wrong native entry. GetMccMnc writes into the caller's
    /// StringBuilder, whose capacity sets the buffer size handed to native code.
    /// </summary>
    [ComImport]
    [Guid("22892D12-612F-4d58-98BC-C06692AB855A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGetInfoInterface
    {
        void GetDeviceInfo(out SYSINFO sInfo);
        void GetMccMnc(StringBuilder psIMSI);
    }


    public class BRARIBEXDeviceInfo
    {
        /// <summary>
        /// Set only after COM registration, interface creation and registry setup all succeed;
        /// while it is false, each new instance retries them.
        /// </summary>
        static bool m_sComInit = false;
        /// <summary>
        /// True once m_sInfo holds a successful COM result; it stays false after a failure so the
        /// next getter tries again.
        /// </summary>
        static bool m_sInfoInit = false;
        /// <summary>
        /// True once GetRILInfo finishes without an exception, even when the IMSI was too short and
        /// the fields below were set to empty strings.
        /// </summary>
        static bool s_bIsRilInit = false;
        static string m_sMcc = null;
        static string m_sMnc = null;
        static string m_sLocal = null;
        static string s_strAppName = null;
        static string s_strIMSI = null;

        /// <summary>
        /// Class identifier passed with the DLL file name to ComBridge.RegisterComDll.
        /// </summary>
        public const string ComGuid = "BC79ED94-0346-4b71-9D67-A82C02AA742A";
        public const string COMASSEMBLY_NAME_PREFIX = "GetInfoComDll";
        public const string REG_SUBKEY_ROMVER = "System\\Platform\\DeviceTargetingInfo";
        public const string REG_ROMVERSION = "ROMVersion";
        /// <summary>
        /// Cached GetDeviceInfo result, except that wcROMVersion is overwritten with the registry
        /// value.
        /// </summary>
        static SYSINFO m_sInfo;
        static BRARIBEXRegistry m_BRARIBEXReg = null;

        static IGetInfoInterface m_GetInfoInterface = null;

        /// <summary>
        /// All state is static, so only the first successful construction does the COM work. Later
        /// instances reuse that setup whatever strAppName they pass.
        /// </summary>
        public BRARIBEXDeviceInfo(string strAppName)
        {
            BRARIBEXDebug.LogReg("GetDeviceInfo construc++");
            uint hr;
            string sComAssemblyFileName;

            // Register Com.
            if (!m_sComInit)
            {
                hr = 1;
                sComAssemblyFileName = null;
                s_strAppName = strAppName;
                try
                {
                    BRARIBEXDebug.LogReg("GetDeviceInfo init COM");
                    Devices.Initialize();
                    // For strAppName "Demo" the file name becomes "GetInfoComDll_Demo.dll".
                    sComAssemblyFileName = COMASSEMBLY_NAME_PREFIX + "_" + strAppName + ".dll";
                    hr = ComBridge.RegisterComDll(sComAssemblyFileName, new Guid(ComGuid));
                    // Any nonzero result counts as failure; the throw jumps to the catch below, so
                    // m_sComInit stays false and the interface is not created.
                    if (hr != 0)
                    {
                        BRARIBEXDebug.LogError("Failed to register GetDeviceInfo COM.");
                        throw new Exception("Register COM Dll Fail.");
                    }

                    // Get Com Interface
                    if (m_GetInfoInterface == null)
                    {
                        m_GetInfoInterface = (IGetInfoInterface)new CGetInfoClass();
                    }

                    // BRARIBEXReg
                    if (m_BRARIBEXReg == null)
                    {
                        m_BRARIBEXReg = new BRARIBEXRegistry(s_strAppName);
                    }

                    m_sComInit = true;
                }
                catch (Exception e)
                {
                    // Failures are only logged and the instance is still built, so callers learn
                    // of them only through the loaders' false results or null and empty getter
                    // values.
                    BRARIBEXDebug.LogReg("[BRARIBEXDeviceInfo] COM init Exception occur!: {0}, stack trace: {1}", e.Message, e.StackTrace);
                }
            }


            // get local info
            if (m_sLocal == null)
            {
                BRARIBEXDebug.LogReg("GetDeviceInfo init local info");
                // Read from the calling thread, so the cached name, such as "en-US", depends on
                // which thread builds the first instance.
                CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
                m_sLocal = uiCulture.Name;
            }

            BRARIBEXDebug.LogReg("GetDeviceInfo construc--");
        }

        public string GetModelID()
        {
            string modelID = null;

            // If GetSysInfo fails because the interface is missing, wcModelID is still null and
            // null is returned; after a COM exception it has been set to an empty string instead.
            if (!m_sInfoInit)
            {
                GetSysInfo();
            }

            if (m_sInfo.wcModelID != null)
            {
                modelID = m_sInfo.wcModelID;
            }

            BRARIBEXDebug.LogInfo("Model ID is {0}", modelID);

            return modelID;
        }

        public string GetSkuID()
        {
            string skuID = null;

            // Get sku id by getting string from wcROMVersion.
            if (!m_sInfoInit)
            {
                GetSysInfo();
            }

            string[] arr;
            if (m_sInfo.wcROMVersion != null)
            {
                arr = m_sInfo.wcROMVersion.Split('.');
                if (arr.Length >= 4)
                {
                    skuID = arr[2];
                }
            }

            BRARIBEXDebug.LogInfo("Sku ID is {0}", skuID);

            return skuID;
        }

        public string GetCID()
        {
            string cid = null;

            if (!m_sInfoInit)
            {
                GetSysInfo();
            }

            if (m_sInfo.wcCID != null)
            {
                cid = m_sInfo.wcCID;
            }

            BRARIBEXDebug.LogInfo("CID is {0}", cid);

            return cid;
        }

        public string GetRomVersion()
        {
            string strRomVersion = null;

            // A nonzero Init result counts as success, and Deinit runs only in that case, so each
            // successful Init is paired with one Deinit.
            if (m_BRARIBEXReg != null)
            {
                if (m_BRARIBEXReg.Init() != 0)
                {
                    StringBuilder psBuffer;
                    // Reads the ROMVersion value under
                    // HKEY_LOCAL_MACHINE\System\Platform\DeviceTargetingInfo; a failed read or
                    // empty text leaves the result null.
                    if (m_BRARIBEXReg.RegistryGetString(BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, REG_SUBKEY_ROMVER, REG_ROMVERSION, out psBuffer) == true)
                    {
                        if (psBuffer != null && psBuffer.Length != 0)
                        {
                            strRomVersion = psBuffer.ToString();
                        }
                    }
                    m_BRARIBEXReg.Deinit();
                }
            }

            return strRomVersion;
        }

        public bool GetSysInfo()
        {
            // Once the cache is filled, this returns true without calling COM again.
            if (!m_sInfoInit)
            {
                try
                {
                    BRARIBEXDebug.LogReg("DeviceInfo GetSysInfo++");
                    if (m_GetInfoInterface == null)
                    {
                        BRARIBEXDebug.LogError("[GetSysInfo] The GetInfoInterface instance is null!!");
                        return false;
                    }
                    // The out argument replaces the whole cached struct, including empty strings
                    // left by an earlier failed attempt.
                    m_GetInfoInterface.GetDeviceInfo(out m_sInfo);
                    // Runs after the COM call so the registry value wins; a null here makes
                    // GetSkuID return null.
                    m_sInfo.wcROMVersion = GetRomVersion();
                    m_sInfoInit = true;
                    BRARIBEXDebug.LogReg("DeviceInfo GetSysInfo-- success");
                    return true;
                }
                catch (Exception e)
                {
                    BRARIBEXDebug.LogReg("[GetSysInfo]Exception occur!: {0}, stack trace: {1}", e.Message, e.StackTrace);
                    // Turning null strings into empty ones lets getters return "" after a COM
                    // failure, while m_sInfoInit stays false so the next call retries.
                    if (m_sInfo.wcCPUType == null) { m_sInfo.wcCPUType = ""; }
                    if (m_sInfo.wcROMVersion == null) { m_sInfo.wcROMVersion = ""; }
                    if (m_sInfo.wcOperatorVersion == null) { m_sInfo.wcOperatorVersion = ""; }
                    if (m_sInfo.wcLcdType == null) { m_sInfo.wcLcdType = ""; }
                    if (m_sInfo.wcModelID == null) { m_sInfo.wcModelID = ""; }
                    if (m_sInfo.wcIMEI == null) { m_sInfo.wcIMEI = ""; }
                    if (m_sInfo.wcRadioVersion == null) { m_sInfo.wcRadioVersion = ""; }
                    if (m_sInfo.wcServicePack == null) { m_sInfo.wcServicePack = ""; }
                    if (m_sInfo.wcManufactureName == null) { m_sInfo.wcManufactureName = ""; }
                    if (m_sInfo.wcCID == null) { m_sInfo.wcCID = ""; }
                    if (m_sInfo.wcReserve == null) { m_sInfo.wcReserve = ""; }
                }
                BRARIBEXDebug.LogReg("DeviceInfo GetSysInfo-- failed");
                return false;
            }
            else
            {
                BRARIBEXDebug.LogReg("DeviceInfo GetSysInfo: info already init");
                return true;
            }
        }

        public SYSINFO GetInfoStruct()
        {
            // Returns a copy, since SYSINFO is a value type; after a failed load the numeric
            // fields are zero unless a load has set them.
            if (!m_sInfoInit)
            {
                GetSysInfo();
            }

            BRARIBEXDebug.LogInfo("GetInfoStruct wcCPUType= {0}", m_sInfo.wcCPUType);
            BRARIBEXDebug.LogInfo("GetInfoStruct wSpeed= {0}", m_sInfo.wSpeed);
            BRARIBEXDebug.LogInfo("GetInfoStruct wRAMSize= {0}", m_sInfo.wRAMSize);
            BRARIBEXDebug.LogInfo("GetInfoStruct wFlashSize= {0}", m_sInfo.wFlashSize);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcROMVersion= {0}", m_sInfo.wcROMVersion);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcOperatorVersion= {0}", m_sInfo.wcOperatorVersion);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcLcdType= {0}", m_sInfo.wcLcdType);
            BRARIBEXDebug.LogInfo("GetInfoStruct wColor= {0}", m_sInfo.wColor);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcModelID= {0}", m_sInfo.wcModelID);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcRadioVersion= {0}", m_sInfo.wcRadioVersion);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcServicePack= {0}", m_sInfo.wcServicePack);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcManufactureName= {0}", m_sInfo.wcManufactureName);
            BRARIBEXDebug.LogInfo("GetInfoStruct wcCID= {0}", m_sInfo.wcCID);

            return m_sInfo;
        }

        public bool GetRILInfo()
        {
            // Loads again whenever either code is missing or no attempt has finished, so a failed
            // call is retried by the next getter.
            if ((m_sMcc == null || m_sMnc == null || s_bIsRilInit == false))
            {
                try
                {
                    BRARIBEXDebug.LogReg("DeviceInfo GetRILInfo++");
                    // Capacity 260 sets the size of the buffer the native method writes into.
                    StringBuilder psIMSI = new StringBuilder(260);
                    if (m_GetInfoInterface == null)
                    {
                        BRARIBEXDebug.LogError("[GetRILInfo] The GetInfoInterface instance is null!!");
                        return false;
                    }
                    m_GetInfoInterface.GetMccMnc(psIMSI);
                    // More than five characters are needed to take both prefixes: for
                    // "310260123456789" the MCC is "310" and the MNC is the next two characters,
                    // "26".
                    if (psIMSI.Length != 0 && psIMSI.Length > 5)
                    {
                        s_strIMSI = psIMSI.ToString();
                        m_sMcc = psIMSI.ToString().Substring(0, 3);
                        m_sMnc = psIMSI.ToString().Substring(3, 2);
                    }
                    else
                    {
                        // A short or empty answer still counts as success, so later getters return
                        // empty strings without querying again.
                        s_strIMSI = "";
                        m_sMcc = "";
                        m_sMnc = "";
                    }
                    s_bIsRilInit = true;
                    BRARIBEXDebug.LogReg("DeviceInfo GetRILInfo-- success");
                    return true;
                }
                catch (Exception e)
                {
                    // After an exception the fields keep their earlier values and s_bIsRilInit
                    // stays false.
                    BRARIBEXDebug.LogReg("[GetRILInfo]Exception occur!: {0}, stack trace: {1}", e.Message, e.StackTrace);
                }
                BRARIBEXDebug.LogReg("DeviceInfo GetRILInfo-- failed");
                return false;
            }
            else
            {
                BRARIBEXDebug.LogReg("DeviceInfo GetRILInfo already init");
                return true;
            }
        }



        public string GetMcc()
        {
            // A failure is logged but not reported to the caller, who gets an empty string when no
            // MCC was stored.
            if (!s_bIsRilInit)
            {
                bool bRet = GetRILInfo();
                if (!bRet)
                {
                    BRARIBEXDebug.LogError("Failed to get RIL info.");
                }
            }

            if (m_sMcc != null)
            {
                BRARIBEXDebug.LogInfo("DeviceInfo m_sMcc= {0}", m_sMcc);
                return m_sMcc;
            }

            return "";
        }

        public string GetMnc()
        {
            // Same lazy load as GetMcc; the MNC is always the two characters after the MCC.
            if (!s_bIsRilInit)
            {
                bool bRet = GetRILInfo();
                if (!bRet)
                {
                    BRARIBEXDebug.LogError("Failed to get RIL info.");
                }
            }

            if (m_sMnc != null)
            {
                BRARIBEXDebug.LogInfo("DeviceInfo m_sMnc= {0}", m_sMnc);
                return m_sMnc;
            }

            return "";
        }

        public string GetIMSI()
        {
            // Returns the full text the native call wrote, or an empty string when loading failed.
            if (!s_bIsRilInit)
            {
                bool bRet = GetRILInfo();
                if (!bRet)
                {
                    BRARIBEXDebug.LogError("Failed to get RIL info.");
                }
            }

            if (s_strIMSI != null)
            {
                BRARIBEXDebug.LogInfo("DeviceInfo s_strIMSI= {0}", s_strIMSI);
                return s_strIMSI;
            }

            return "";
        }

        public string GetLocal()
        {
            // Returns the culture name cached at first construction; it is never refreshed if the
            // thread culture changes later.
            if (m_sLocal != null)
            {
                BRARIBEXDebug.LogInfo("DeviceInfo m_sLocal= {0}", m_sLocal);
                return m_sLocal;
            }
            return "";
        }
    }
}
