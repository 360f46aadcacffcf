/*
 * Tests CyrNorm, which normalizes abbreviations to upper-case Cyrillic without spaces and matches
 * an abbreviation only as a whole token inside a longer name.
 */
using VK_Core.Text;
using Xunit;

namespace VK_Core.Tests
{
    public class TextTests
    {
        [Fact]
        public void ToCyrNorm_TrimsUpperCasesDropsSpacesAndMapsLatinLookAlikes()
        {
            Assert.Equal("К1", CyrNorm.ToCyrNorm(" k 1 "));
            // Each Latin letter shaped like a Cyrillic one maps to that Cyrillic letter.
            Assert.Equal("АВЕКМНОРСТХУ", CyrNorm.ToCyrNorm("ABEKMHOPCTXY"));
            Assert.Equal("", CyrNorm.ToCyrNorm(null));
        }

        [Fact]
        public void AbbrMatches_MatchesOnlyAtWordBoundaries()
        {
            // A hyphen counts as a boundary.
            Assert.True(CyrNorm.AbbrMatches("В1-К1", "k1"));
            Assert.True(CyrNorm.AbbrMatches("к1", "K1"));
            // A following digit is not a boundary, and neither is a preceding letter in the next
            // case.
            Assert.False(CyrNorm.AbbrMatches("К10", "К1"));
            Assert.False(CyrNorm.AbbrMatches("АК1", "К1"));
        }
    }
}
