/*
 * Checks how catalog category strings map to the category enum, where spelling variants of one
 * category map to the same value and any unrecognised string becomes the placeholder, and that the
 * translation manager returns English texts for its keys.
 */
using MitaLia.Localization;
using Xunit;

namespace MitaLia.Tests
{
    public class CategoryMappingTests
    {
        [Fact]
        public void MapsShippedCategoriesAndUnknownToPlaceholder()
        {
            Assert.Equal(Category.Audio, CategoryMapping.Get("Driver-Audio"));
            Assert.Equal(Category.Network, CategoryMapping.Get("Driver - Network"));
            // A firmware category maps to Printer rather than to a category of its own.
            Assert.Equal(Category.Printer, CategoryMapping.Get("Firmware"));
            Assert.Equal(Category.Placeholder, CategoryMapping.Get("Something else"));
        }

        [Fact]
        public void TheProgramCarriesItsEnglishTexts()
        {
            Assert.Equal("Software and drivers", TranslationManager.Instance.GetString("GLB_Software_Drivers"));
            Assert.Equal("11 AM - 12 PM", TranslationManager.Instance.GetString("ScanTime_11_12_PM"));
        }
    }
}
