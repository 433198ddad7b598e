using System;
using StockWCR;
using Xunit;

namespace StockWidget.Tests
{
    public class WCRTests
    {
        [Fact]
        public void NothingCachedGivesTheDefaults()
        {
            App.Restart(App.DEVICE);
            WCR_Mgr mgr = WCR_Mgr.GetInst();

            Assert.Equal("FINANCE", mgr.GetInfoString(INFO_STRING.Finance));
            Assert.Equal("Quotes delayed", mgr.GetInfoString(INFO_STRING.QuotesDelay));
            Assert.Equal("- Related News", mgr.GetInfoString(INFO_STRING.RelatedNews));
            Assert.Equal("http://m.finance-portal.example/widget/finance", mgr.GetWebsiteLink(WEB_LINK.FinanceLink));
            Assert.Equal("http://m.finance-portal.example/widget/finance/delayedquotes", mgr.GetWebsiteLink(WEB_LINK.QuotesLink));
            Assert.Equal(new Uri("/StockWCR;component/Res/Generic/Images/Yahoo logo.png", UriKind.Relative), mgr.GetLogoImgSrc().UriSource);
            Assert.NotNull(typeof(WCR_Mgr).Assembly.GetManifestResourceStream("Res/Generic/Images/Yahoo logo.png"));
        }
    }
}
