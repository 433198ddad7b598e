// Stand-in for the phone shell's registry (BRARIBEX.Shell.Registry): the values are the
// "HKEY_LOCAL_MACHINE\SubKey\ValueName=value" lines of the device file (see Device.cs).
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Phone.InteropServices;

namespace BRARIBEX.Shell.Registry
{
    public class BRARIBEXRegistry
    {
        public enum E_HKEY
        {
            HKEY_CLASSES_ROOT,
            HKEY_CURRENT_USER,
            HKEY_LOCAL_MACHINE,
            HKEY_USERS
        }

        private Dictionary<string, string> m_Values = null;

        public BRARIBEXRegistry(string strAppName)
        {
        }

        public int Init()
        {
            if (!DeviceFile.Exists())
            {
                return 0;
            }
            m_Values = DeviceFile.Read();
            return 1;
        }

        public void Deinit()
        {
            m_Values = null;
        }

        public bool RegistryGetString(E_HKEY hKey, string szSubKey, string szValueName, out StringBuilder psBuffer)
        {
            psBuffer = null;
            string szValue = GetValue(hKey, szSubKey, szValueName);
            if (szValue == null)
            {
                return false;
            }
            psBuffer = new StringBuilder(szValue);
            return true;
        }

        public bool RegistryGetDWORD(E_HKEY hKey, string szSubKey, string szValueName, out uint dwValue)
        {
            string szValue = GetValue(hKey, szSubKey, szValueName);
            return UInt32.TryParse(szValue, out dwValue);
        }

        private string GetValue(E_HKEY hKey, string szSubKey, string szValueName)
        {
            string szValue = null;
            if (m_Values != null)
            {
                m_Values.TryGetValue(hKey + "\\" + szSubKey + "\\" + szValueName, out szValue);
            }
            return szValue;
        }
    }
}
