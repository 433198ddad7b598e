// Stand-in for the phone itself: Microsoft.Phone.InteropServices (ComBridge, Devices) and the values
// that the device answers. Those come from one text file, named by the BRARIBEX_DEVICE_FILE
// environment variable, of "name=value" lines ('#' starts a comment): the SYSINFO fields by their
// names, IMSI, and registry values as HKEY_LOCAL_MACHINE\SubKey\ValueName. Without the file the
// registry does not open and the device answers empty values.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Phone.InteropServices
{
    public static class ComBridge
    {
        /// <summary>
        /// Registers nothing here, unlike the phone's ComBridge, which registers the native DLL
        /// under classGuid.
        /// </summary>
        public static uint RegisterComDll(string componentDllName, Guid classGuid)
        {
            return 0;
        }
    }

    public static class Devices
    {
        public static void Initialize()
        {
        }
    }

    internal static class DeviceFile
    {
        public const string ENV_DEVICE_FILE = "BRARIBEX_DEVICE_FILE";

        public static bool Exists()
        {
            string szPath = Environment.GetEnvironmentVariable(ENV_DEVICE_FILE);
            return !String.IsNullOrEmpty(szPath) && File.Exists(szPath);
        }

        public static Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!Exists())
            {
                return values;
            }
            foreach (string szLine in File.ReadAllLines(Environment.GetEnvironmentVariable(ENV_DEVICE_FILE)))
            {
                int nEqual = szLine.IndexOf('=');
                if (szLine.StartsWith("#") || nEqual < 0)
                {
                    continue;
                }
                values[szLine.Substring(0, nEqual).Trim()] = szLine.Substring(nEqual + 1).Trim();
            }
            return values;
        }
    }
}
