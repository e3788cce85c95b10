using Links.Core;
using Xunit;

namespace Links.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Key() { Assert.Equal("Profile|A1|EG", ObjectPrint.MakeKey(LinkKind.Profile, " a1 ", "eg ")); }
    }
}
