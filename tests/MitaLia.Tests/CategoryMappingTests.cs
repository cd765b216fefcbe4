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
            Assert.Equal(Category.Printer, CategoryMapping.Get("Firmware"));
            Assert.Equal(Category.Placeholder, CategoryMapping.Get("Something else"));
        }
    }
}
