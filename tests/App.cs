/*
 * Lets each test start the phone app as a fresh process would. Restart writes the given device
 * text to a temporary file and names it in BRARIBEX_DEVICE_FILE. It can empty the isolated store
 * that WCR_DB uses. It also puts BRARIBEXDeviceInfo's private statics and the WCR_Proxy, WCR_Mgr
 * and StockService singletons back to their first state. Because the environment variable and
 * these statics are process-wide, the assembly attribute turns off parallel tests. WaitFor polls a
 * condition for asynchronous results.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Threading;
using BRARIBEX.DeviceInfo;
using StockWCR;
using Xunit;
using ZalviDex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StockWidget.Tests
{
    /// <summary>
    /// Starts the phone app anew, as a new process would: the device file named, the isolated store
    /// emptied when asked, and the library's singletons and static caches back to their first state.
    /// </summary>
    internal static class App
    {
        /// <summary>
        /// These are device-file lines of name=value: two SYSINFO fields by name, the IMSI, and one
        /// registry value keyed as HKEY_LOCAL_MACHINE\SubKey\ValueName.
        /// </summary>
        public const string DEVICE =
            "wcModelID=PD7220000\n" +
            "wcCID=BRARI001\n" +
            "IMSI=466920123456789\n" +
            "HKEY_LOCAL_MACHINE\\System\\Platform\\DeviceTargetingInfo\\ROMVersion=2.10.401.1\n";

        public static void Restart(string szDevice, bool bClearStore = true)
        {
            string szPath = null;
            if (szDevice != null)
            {
                szPath = Path.Combine(Path.GetTempPath(), "stockwidget-device-" + Environment.ProcessId + ".txt");
                File.WriteAllText(szPath, szDevice);
            }
            // With szDevice null, szPath stays null and this removes the variable, so the device
            // behaves as if it has no file.
            Environment.SetEnvironmentVariable("BRARIBEX_DEVICE_FILE", szPath);

            if (bClearStore)
            {
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                foreach (string szFile in store.GetFileNames("*"))
                {
                    store.DeleteFile(szFile);
                }
            }

            foreach (FieldInfo field in typeof(BRARIBEXDeviceInfo).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                // Value-type statics are reset to their default (for example 0 or false) and
                // reference statics to null, so cached device values are read again.
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            SetStatic(typeof(WCR_Proxy), "instance", null);
            SetStatic(typeof(WCR_Mgr), "instance", null);
            SetStatic(typeof(StockService), "m_Instance", null);
            // WCR_Mgr's instance is cleared first, so GetInst here builds a new manager instead of
            // handing StockService the previous test's one.
            SetStatic(typeof(StockService), "m_Mgr", WCR_Mgr.GetInst());
        }

        private static void SetStatic(Type type, string szName, object value)
        {
            // If a field is renamed, GetField returns null and this line throws, so Restart fails
            // at once instead of leaving stale state.
            type.GetField(szName, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        /// <summary>
        /// Waits until the condition holds, or fails after the time limit.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int nSeconds = 20)
        {
            DateTime tEnd = DateTime.Now.AddSeconds(nSeconds);
            while (!condition())
            {
                // The test fails only once the condition is still false after the limit; checking
                // every 50 ms makes the default 20 s about 400 checks.
                Assert.True(DateTime.Now < tEnd, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
