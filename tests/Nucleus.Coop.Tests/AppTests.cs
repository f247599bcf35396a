/*
 * Tests the app, notices and i18n services through a Page opened in a using block. The tests call
 * bridge methods by name, read refusals with Fail, and read pushed events with Events or
 * WaitForEvent. Expected strings come from the English catalogue file, which is found by walking
 * up from the test binaries to the folder holding NucleusCoop.slnx. One test builds a NoticeBoard
 * directly over a counting IBridgeEvents to check duplicates, the cap and copying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services;
using Nucleus.Coop.Services.Notices;
using Xunit;

namespace Nucleus.Coop.Tests
{
    /// <summary>The app, notices and i18n services, and the English catalogue.</summary>
    public class AppTests
    {
        /// <summary>
        /// Computed once for the class; if the solution file is never found, the type initializer
        /// throws and every test in the class fails.
        /// </summary>
        private static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs one parent per pass; past the drive root Parent is null, which ends the loop
            // and makes the line below throw.
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "NucleusCoop.slnx")))
                folder = folder.Parent;
            return folder?.FullName ?? throw new InvalidOperationException("NucleusCoop.slnx not found above the tests");
        }

        private static Dictionary<string, string> Catalogue()
            => JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Root, "Nucleus.Coop", "lang", "en.json")));

        [Fact]
        public void TellsTheLauncherFactsAndRefusesAMissingFolder()
        {
            using (var page = new Page())
            {
                var hello = page.Call("app.hello");
                var info = page.Call("app.getInfo");
                // hello and getInfo must report the same version, and hello must say this is not a
                // debug build.
                Assert.Equal((string)hello["appVersion"], (string)info["appVersion"]);
                Assert.False((bool)hello["debug"]);
                // The handlers path and hub URL are built from the page's data folder and hub
                // port, so they change with them.
                Assert.Equal(Path.Combine(Page.Data, "handlers"), (string)info["handlersPath"]);
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, (string)info["installPath"]);
                Assert.Equal("http://127.0.0.1:" + Page.HubPort + "/", (string)info["hubUrl"]);
                Assert.Null(info["startupGameId"]);

                var missing = Path.Combine(Page.Data, "no such folder");
                // A path that doesn't exist is refused with code -32009, and the refused path
                // comes back under data.fileNotFound.
                var error = page.Fail("app.openPath", new { path = missing });
                Assert.Equal(-32009, (int)error["code"]);
                Assert.Equal(missing, (string)error["data"]["fileNotFound"]);
            }
        }

        [Fact]
        public void AHandlerErrorBecomesANoticeUntilDismissed()
        {
            using (var page = new Page())
            {
                // The notices go to the page only while it can show them; the stand-in has no WebView2.
                for (int i = 0; i < 100 && page.Window.PageState == UiPageState.Loading; i++)
                    System.Threading.Thread.Sleep(50);
                // The loop above gives the window up to 5 seconds (100 waits of 50 ms) to leave
                // Loading; then reflection forces Ready so that notices are sent to the page.
                typeof(MainWindow).GetProperty(nameof(MainWindow.PageState)).SetValue(page.Window, UiPageState.Ready);

                // An unparsable script dropped into the watched handlers folder makes the runtime
                // report a script error as one warning notice.
                File.WriteAllText(Path.Combine(Page.Data, "handlers", "broken.js"), "Game.GUID = ;");
                Assert.Equal(1, (int)page.WaitForEvent("notices.changed")["count"]);
                var notice = page.Call("notices.list").Single();
                Assert.Equal("warning", (string)notice["level"]);
                Assert.Equal("runtime", (string)notice["source"]);
                Assert.Equal(Catalogue()["engine.handlers.scriptError.title"], (string)notice["title"]);

                // Dismissing an id the board doesn't hold changes nothing, so no second
                // notices.changed event is sent.
                page.Call("notices.dismiss", new { id = "nothing" });
                Assert.Single(page.Events("notices.changed"));
                page.Call("notices.dismiss", new { id = (string)notice["id"] });
                Assert.Empty(page.Call("notices.list"));
                // The event sent after the real dismissal reports the now empty board.
                Assert.Equal(0, (int)page.Events("notices.changed").Last()["count"]);
            }
        }

        [Fact]
        public void TheBoardKeepsOneOfEachNoticeAndTheNewestTwenty()
        {
            var events = new Events();
            var board = new NoticeBoard(events);
            var first = board.Add(NoticeLevel.Error, NoticeSource.Handler, "t", "m\nmore");
            // Same level, source, title and message: the existing notice comes back with its id,
            // and no event is emitted, so Count stays 1.
            Assert.Equal(first.Id, board.Add(NoticeLevel.Error, NoticeSource.Handler, "t", "m\nmore").Id);
            Assert.Equal(1, events.Count);
            // Only the level differs here, and that is enough to make a second notice.
            board.Add(NoticeLevel.Warning, NoticeSource.Handler, "t", "m\nmore");
            // Twenty more notices (MaxNotices) bring the total to 22, two over the cap, so the two
            // oldest are dropped.
            for (int i = 0; i < NoticeBoard.MaxNotices; i++)
                board.Add(NoticeLevel.Info, NoticeSource.Runtime, "t", "n" + i);
            var list = board.List();
            Assert.Equal(NoticeBoard.MaxNotices, list.Count);
            Assert.DoesNotContain(list, n => n.Id == first.Id);
            // Ids are not reused once the oldest is dropped.
            Assert.Equal(list.Count, list.Select(n => n.Id).Distinct().Count());
            // Ids count from 1 and the repeated add used none: the error is 1, the warning 2 and
            // the info notices 3 to 22. The list keeps 3 to 22, oldest first.
            Assert.Equal("22", list.Last().Id);
            // Changing a returned copy doesn't change the board.
            list[0].Title = "changed";
            Assert.Equal("t", board.List()[0].Title);
        }

        private sealed class Events : IBridgeEvents
        {
            public int Count;
            /// <summary>
            /// Counts every emit whatever the payload type, so the test sees how many change events
            /// the board sent.
            /// </summary>
            public void Emit<T>(T payload) where T : class => Count++;
        }

        [Fact]
        public void GivesTheLanguagesAndTheirStrings()
        {
            using (var page = new Page())
            {
                var state = page.Call("i18n.getState");
                Assert.Equal("en", (string)state["current"]);
                // With a fresh data folder, English is current but not marked as chosen by the
                // user.
                Assert.False((bool)state["chosen"]);
                var english = state["languages"].Single(l => (string)l["locale"] == "en");
                Assert.Equal(100, (int)english["completion"]);

                // The locale is matched in any case: "EN" answers as "en" with the whole
                // catalogue.
                var strings = page.Call("i18n.getStrings", new { locale = "EN" });
                Assert.Equal("en", (string)strings["locale"]);
                Assert.Equal(Catalogue(), strings["strings"].ToObject<Dictionary<string, string>>());

                // Choosing a language marks it chosen and stores Language=en in Nucleus.ini in the
                // data folder.
                page.Call("i18n.setLanguage", new { locale = "en" });
                Assert.True((bool)page.Call("i18n.getState")["chosen"]);
                Assert.Contains("Language=en", File.ReadAllText(Path.Combine(Page.Data, "Nucleus.ini")));

                // For an unknown locale, getStrings answers -32002. setLanguage answers -32602
                // with the locale in data and leaves the current language as it was.
                Assert.Equal(-32002, (int)page.Fail("i18n.getStrings", new { locale = "xx" })["code"]);
                var refused = page.Fail("i18n.setLanguage", new { locale = "xx" });
                Assert.Equal(-32602, (int)refused["code"]);
                Assert.Equal("xx", (string)refused["data"]["locale"]);
                Assert.Equal("en", (string)page.Call("i18n.getState")["current"]);
            }
        }
    }
}
