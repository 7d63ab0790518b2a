/*
 * Uses reflection over the QcSkins properties named SkinInfo plus a number. It checks that exactly
 * the numbers 1 to 21 exist, and that each property returns a two-element array whose second entry
 * is the first lowercased with a trailing dot.
 */
using System.Linq;
using DevExpress.UserSkins;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class SkinsTests
    {
        [Fact]
        public void EverySkinInfoGivesANameAndItsLowercasedPrefixNumberedWithoutGaps()
        {
            var numbers = typeof(QcSkins).GetProperties()
                .Where(p => p.Name.StartsWith("SkinInfo"))
                .Select(p => int.Parse(p.Name.Substring("SkinInfo".Length)))
                .OrderBy(n => n)
                .ToList();
            // Comparing the sorted numbers with the full range catches a gap as well as a
            // duplicate.
            Assert.Equal(Enumerable.Range(1, 21), numbers);

            var skins = new QcSkins();
            foreach (var number in numbers)
            {
                var info = (string[])typeof(QcSkins).GetProperty("SkinInfo" + number).GetValue(skins);
                Assert.Equal(2, info.Length);
                Assert.Equal(info[0].ToLowerInvariant() + ".", info[1]);
            }
        }
    }
}
