/*
 * Checks that MetaDictionary and MetaList treat an entry that is an empty string or null as
 * absent, and return the default the caller passes for bool and int reads.
 */
using Xunit;

namespace ConnectionExpert.Framework.Tests
{
    public class MetadataTests
    {
        [Fact]
        public void EmptyStringsAndNullsGiveTheCallersDefault()
        {
            var dictionary = new MetaDictionary { { "DeviceAutoIdentify", "" }, { "SecondaryAddress", "" } };
            var list = new MetaList { "" };

            Assert.True(dictionary.GetBool("DeviceAutoIdentify", true));
            Assert.Equal(-1, dictionary.GetInt("SecondaryAddress", -1));
            Assert.True(list.GetBool(0, true));
            Assert.Equal(7, new MetaList { null }.Get(0, 7));
        }
    }
}
