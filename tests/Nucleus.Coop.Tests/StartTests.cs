/*
 * Starts a Page, waits for it to leave Loading, then checks that it reports Unavailable yet still
 * answers app.hello with version 1 and the host's contract hash, and fails an unknown method.
 */
using Xunit;

namespace Nucleus.Coop.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheCompositionStartsAndAnswersThePage()
        {
            using (var page = new Page())
            {
                // Polls at most 100 times, 50 ms apart, so about five seconds before the state
                // assertion runs.
                for (int i = 0; i < 100 && page.Window.PageState == Services.UiPageState.Loading; i++)
                    System.Threading.Thread.Sleep(50);
                Assert.Equal(Services.UiPageState.Unavailable, page.Window.PageState);
                var hello = page.Call("app.hello");
                Assert.Equal(1, (int)hello["protocolVersion"]);
                Assert.Equal(page.Window.Host.ContractHash, (string)hello["contractHash"]);
                var error = page.Fail("nothing.here");
                Assert.Equal(-32601, (int)error["code"]);
            }
        }
    }
}
