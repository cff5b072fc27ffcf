/*
 * Starts the app on a fresh store with no commands and checks that the main page shows the
 * empty-collection hint and its buttons before the app closes.
 */
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void EmptyStoreShowsTheMainPageWithTheHintAndItsButtons()
        {
            string screen = Phone.Run(Phone.NewStore(), null);

            Assert.StartsWith("[MainPage]", screen);
            Assert.Contains("Your collection is empty.", screen);
            Assert.Contains("app bar: (5) add (6) filter", screen);
            Assert.EndsWith("app closed\n", screen);
        }
    }
}
