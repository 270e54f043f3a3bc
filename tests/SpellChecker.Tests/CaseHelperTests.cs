using SpellChecker;
using Xunit;

namespace SpellChecker.Tests
{
    public class CaseHelperTests
    {
        [Fact]
        public void Placeholder()
        {
            Assert.NotNull(typeof(CaseHelper));
        }
    }
}
