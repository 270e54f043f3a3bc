/*
 * Checks UiText's language switch against the fresh registry key from StoreTestBase: English by
 * default, Changed raised once for each real change, and the choice kept across Reload.
 */
using Xunit;

namespace SpellChecker.Tests
{
    [Collection("Stores")]
    public class UiTextTests : StoreTestBase
    {
        [Fact]
        public void SwitchesLanguageAndRaisesChanged()
        {
            int changed = 0;
            System.Action handler = () => changed++;
            UiText.Changed += handler;
            try
            {
                Assert.Equal("en", UiText.T("lt", "en"));
                UiText.SetEnglish(false);
                // Setting the same value a second time raises no second Changed.
                UiText.SetEnglish(false);
                Assert.Equal("lt", UiText.T("lt", "en"));
                Assert.Equal(1, changed);

                UiText.Reload();
                Assert.False(UiText.English);
            }
            finally
            {
                UiText.Changed -= handler;
            }
        }
    }
}
