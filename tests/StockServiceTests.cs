/*
 * Checks the watch list and settings StockService starts with, and that changes to them survive a
 * restart, without using the network. Each test restarts the app before it takes the singleton
 * from GetInstance. A restart with false as its second argument keeps the stored data, so the
 * instance taken after it reads back what the previous one saved.
 */
using System.Linq;
using Xunit;
using ZalviDex;

namespace StockWidget.Tests
{
    public class StockServiceTests
    {
        private static string[] Symbols(IStockService service)
        {
            return service.Symbols.Select(s => s.Symbol).ToArray();
        }

        [Fact]
        public void NothingSavedStartsWithTheSixDefaults()
        {
            App.Restart(null);
            IStockService service = StockService.GetInstance();

            Assert.Equal(new[] { "2498.TW", "^DJI", "^IXIC", "^FTSE", "MSFT", "AMZN" }, Symbols(service));
            Assert.Equal(6, service.GetStocksListCounts());
            Assert.True(service.IsAutoUpdateEnabled());
            Assert.Equal(4, service.GetPeakUpdateIntervalIdx());
            Assert.True(service.GetUpdateWhenOpened());
        }

        [Fact]
        public void TheRegistryGivesTheListAndSettingsWhenNothingIsSaved()
        {
            // Each registry line gives a full key path, an equals sign and a value. The stock list
            // is separated by pipes, and the flags are 0 or 1.
            string szKey = "HKEY_LOCAL_MACHINE\\Software\\BRARIBEX\\BRARIBEXStock\\";
            App.Restart(App.DEVICE + szKey + "StockList\\StockNamelist=GOOG|MSFT\n" +
                szKey + "Settings\\bIsAutoUpdateEnabled=0\n" + szKey + "Settings\\bIsRedforPriceRise=1\n");
            IStockService service = StockService.GetInstance();

            Assert.Equal(new[] { "GOOG", "MSFT" }, Symbols(service));
            Assert.False(service.IsAutoUpdateEnabled());
            // The interval index is not among the registry lines, so it keeps its default of 4
            // while the two given flags take effect.
            Assert.Equal(4, service.GetPeakUpdateIntervalIdx());
            Assert.True(service.IsRedForPriceRise());
        }

        [Fact]
        public void TheWatchListIsKeptAcrossRestarts()
        {
            App.Restart(null);
            IStockService service = StockService.GetInstance();
            // Indexes 4 and then 1 of the defaults are saved in that order, and after the restart
            // the list keeps the order given, not the default order.
            service.ResetSymbols(new[] { service.Symbols[4], service.Symbols[1] });

            App.Restart(null, false);
            service = StockService.GetInstance();
            Assert.Equal(new[] { "MSFT", "^DJI" }, Symbols(service));

            // An empty list is saved as well, and it is not replaced by the defaults at the next
            // start.
            service.ResetSymbols(new ISymbolInfo[0]);
            App.Restart(null, false);
            Assert.Empty(StockService.GetInstance().Symbols);
        }

        [Fact]
        public void SettingsAreKeptAcrossRestarts()
        {
            App.Restart(null);
            IStockService service = StockService.GetInstance();
            service.SetAutoUpdateSettings(false, 9);
            service.SetRedForPriceRise(true);
            service.SetTileStockIndex(3);
            service.SetUpdateWhenOpened(false);
            // Passing 9 yields index 6, which is read back both at once and after the restart.
            Assert.Equal(6, service.GetPeakUpdateIntervalIdx());

            App.Restart(null, false);
            service = StockService.GetInstance();
            Assert.False(service.IsAutoUpdateEnabled());
            Assert.Equal(6, service.GetPeakUpdateIntervalIdx());
            Assert.True(service.IsRedForPriceRise());
            Assert.Equal(3, service.GetTileStockIndex());
            Assert.False(service.GetUpdateWhenOpened());
            // After SetRedForPriceRise(true), the up color is pure red and the down color pure
            // green.
            Assert.Equal(System.Windows.Media.Color.FromArgb(0xff, 0xff, 0x00, 0x00), service.PriceUpColor);
            Assert.Equal(System.Windows.Media.Color.FromArgb(0xff, 0x00, 0xff, 0x00), service.PriceDownColor);
            Assert.Equal(System.Windows.Media.Color.FromArgb(0xff, 0x8C, 0x8C, 0x8C), service.PriceGrayColor);
        }
    }
}
