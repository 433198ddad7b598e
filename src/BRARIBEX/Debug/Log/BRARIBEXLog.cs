using System;
using System.Threading;

namespace BRARIBEX.Debug.Log
{

    /// <summary>
    /// named logger that writes each kept message as one line to standard error; the name tags
    /// every line.
    /// </summary>
    public class BRARIBEXLog
    {

        //severity of each level; a message below m_nSeverity is left out.
        public const int SEVERITY_REG = 0;
        public const int SEVERITY_INFO = 1;
        public const int SEVERITY_WARNING = 2;
        public const int SEVERITY_ERROR = 3;
        public const int SEVERITY_FATAL = 4;

        //write the thread id with each message.
        public bool m_bEnableTID = false;
        //lowest severity written.
        public int m_nSeverity = SEVERITY_REG;

        string m_szName;

        //constructor
        public BRARIBEXLog(string szName) {
            m_szName = szName;
        }

        //constructor with the lowest severity written.
        public BRARIBEXLog(string szName, int nSeverity) {
            m_szName = szName;
            m_nSeverity = nSeverity;
        }

        public void Reg(string szFormat, params object[] args) {
            Write(SEVERITY_REG, "REG", szFormat, args);
        }

        public void Info(string szFormat, params object[] args) {
            Write(SEVERITY_INFO, "INFO", szFormat, args);
        }

        public void Warning(string szFormat, params object[] args) {
            Write(SEVERITY_WARNING, "WARNING", szFormat, args);
        }

        public void Error(string szFormat, params object[] args) {
            Write(SEVERITY_ERROR, "ERROR", szFormat, args);
        }

        public void Fatal(string szFormat, params object[] args) {
            Write(SEVERITY_FATAL, "FATAL", szFormat, args);
        }

        //write one message to the standard error, formatted with its args when there are any.
        private void Write(int nSeverity, string szLevel, string szFormat, object[] args) {
            // a message below m_nSeverity is dropped before any formatting, so its args cost
            // nothing; with the default SEVERITY_REG nothing is dropped.
            if (nSeverity < m_nSeverity) {
                return;
            }
            // with no args the format is written as it stands, so braces in it are safe; with args
            // String.Format throws FormatException on unbalanced braces.
            string szMessage = (args != null && args.Length > 0) ? String.Format(szFormat, args) : szFormat;
            string szTID = m_bEnableTID ? " (TID " + Thread.CurrentThread.ManagedThreadId + ")" : "";
            // example output: "[net] WARNING (TID 5): timeout".
            Console.Error.WriteLine("[" + m_szName + "] " + szLevel + szTID + ": " + szMessage);
        }
    }
}
