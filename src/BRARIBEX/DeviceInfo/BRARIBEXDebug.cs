/*
 * Routes diagnostic messages for the device-info code through one shared logger created with the
 * tag "BRARIBEXDeviceInfo". Each static method passes its format string and arguments to the
 * logger method of the matching level, and does nothing when the logger is absent.
 */
namespace BRARIBEX.DeviceInfo
{
    public class BRARIBEXDebug
    {
        static BRARIBEX.Debug.Log.BRARIBEXLog m_Logger = null;
        /// <summary>
        /// Runs before the first use of any static member, so the logger exists before any Log call
        /// forwards to it.
        /// </summary>
        static BRARIBEXDebug()
        {
            m_Logger = new BRARIBEX.Debug.Log.BRARIBEXLog("BRARIBEXDeviceInfo");
        }

        public static void LogInfo(string str, params object[] args)
        {
            if (m_Logger != null)
            {
                m_Logger.Info(str, args);
            }

        }

        public static void LogWarning(string str, params object[] args)
        {
            if (m_Logger != null)
            {
                m_Logger.Warning(str, args);
            }
        }

        public static void LogError(string str, params object[] args)
        {
            if (m_Logger != null)
            {
                m_Logger.Error(str, args);
            }
        }

        public static void LogFatal(string str, params object[] args)
        {
            if (m_Logger != null)
            {
                m_Logger.Fatal(str, args);
            }
        }

        public static void LogReg(string str, params object[] args)
        {
            if (m_Logger != null)
            {
                m_Logger.Reg(str, args);
            }
        }
    }
}
