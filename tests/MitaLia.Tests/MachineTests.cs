/*
 * Checks how SharedCommon derives Locale and Language from the UI culture, and that
 * SystemRestoreEnabled reads false.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace MitaLia.Tests
{
    // Locale is shared static state.
    [Collection("Static state")]
    public class MachineTests
    {
        [Theory]
        [InlineData("zh-TW", "zh-TW", "zh-hant")]
        [InlineData("zh-HK", "zh-HK", "zh-hant")]
        public void TraditionalChineseUICultureKeepsItsLocale(string culture, string locale, string language)
        {
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            string savedLocale = SharedCommon.Locale;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                // Clearing Locale makes the next read derive it again from CurrentUICulture. Both
                // Traditional Chinese regions must keep their own locale and map to zh-hant.
                SharedCommon.Locale = null;

                Assert.Equal(locale, SharedCommon.Locale);
                Assert.Equal(language, SharedCommon.Language);
            }
            finally
            {
                // Restored in finally, so a failed assert does not leak the culture or locale into
                // other tests.
                Thread.CurrentThread.CurrentUICulture = saved;
                SharedCommon.Locale = savedLocale;
            }
        }

        [Fact]
        public void SystemRestoreReadsDisabledWithoutItsKey()
        {
            // Expects the flag to read false where its key is absent, as on the test machine.
            Assert.False(SharedCommon.SystemRestoreEnabled);
        }
    }
}
