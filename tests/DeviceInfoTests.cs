/*
 * Checks that BRARIBEXDeviceInfo reads identity, radio and ROM data from the key=value lines each
 * test hands App.Restart, and that it derives the SKU, MCC and MNC from those strings. Every test
 * restarts before it constructs an instance, so each instance sees only the lines given to that
 * restart. The last test changes the thread's UI culture and restores it in a finally block.
 */
using System.Globalization;
using System.Threading;
using BRARIBEX.DeviceInfo;
using Xunit;

namespace StockWidget.Tests
{
    public class DeviceInfoTests
    {
        [Fact]
        public void IdentityComesFromTheDeviceAndTheRomVersionInTheRegistry()
        {
            App.Restart(App.DEVICE + "wcCPUType=MSM7201A-1\nwRAMSize=273\n");
            BRARIBEXDeviceInfo info = new BRARIBEXDeviceInfo("Stocks");

            Assert.Equal("PD7220000", info.GetModelID());
            Assert.Equal("BRARI001", info.GetCID());
            Assert.Equal("2.10.401.1", info.GetRomVersion());
            Assert.Equal("401", info.GetSkuID());
            SYSINFO sysInfo = info.GetInfoStruct();
            Assert.Equal("MSM7201A-1", sysInfo.wcCPUType);
            Assert.Equal(273u, sysInfo.wRAMSize);
            Assert.Equal("2.10.401.1", sysInfo.wcROMVersion);
            // A second instance is asked again, so the ROM version is checked to come out the same
            // on a later read and not only on the first.
            Assert.Equal("2.10.401.1", new BRARIBEXDeviceInfo("Stocks").GetRomVersion());
        }

        [Fact]
        public void RadioSplitsTheImsiIntoMccAndMnc()
        {
            App.Restart(App.DEVICE);
            BRARIBEXDeviceInfo info = new BRARIBEXDeviceInfo("Stocks");

            Assert.Equal("466920123456789", info.GetIMSI());
            // The first three digits of the IMSI become the MCC and the next two the MNC:
            // 466920123456789 gives 466 and 92.
            Assert.Equal("466", info.GetMcc());
            Assert.Equal("92", info.GetMnc());
        }

        [Fact]
        public void ShortImsiAndShortRomVersionGiveEmptyAndNoSku()
        {
            // A five-digit IMSI gives no IMSI, MCC or MNC at all. A ROM version with only three
            // fields gives a null SKU, even though it has a third field, so a SKU needs the full
            // four-field form.
            App.Restart("IMSI=46692\nHKEY_LOCAL_MACHINE\\System\\Platform\\DeviceTargetingInfo\\ROMVersion=2.10.401\n");
            BRARIBEXDeviceInfo info = new BRARIBEXDeviceInfo("Stocks");

            Assert.Equal("", info.GetIMSI());
            Assert.Equal("", info.GetMcc());
            Assert.Equal("", info.GetMnc());
            Assert.Null(info.GetSkuID());
        }

        [Fact]
        public void WithoutTheDeviceFileEveryValueIsEmpty()
        {
            // With null there are no device lines, and the getters differ in what they return: the
            // string values fall back to empty, while the ROM version and the SKU come back null.
            App.Restart(null);
            BRARIBEXDeviceInfo info = new BRARIBEXDeviceInfo("Stocks");

            Assert.Equal("", info.GetModelID());
            Assert.Equal("", info.GetCID());
            Assert.Null(info.GetRomVersion());
            Assert.Null(info.GetSkuID());
            Assert.Equal("", info.GetMcc());
        }

        [Fact]
        public void LocalIsTheUiCultureName()
        {
            // The UI culture belongs to the thread, which other tests may reuse, so the previous
            // value is kept and put back in finally even when the assert fails.
            CultureInfo previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
            try
            {
                App.Restart(null);
                Assert.Equal("zh-TW", new BRARIBEXDeviceInfo("Stocks").GetLocal());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }
    }
}
