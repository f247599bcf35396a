/*
 * Exercises the library methods end to end. Each test gets a Page whose setup action receives the
 * data folder and fills it with handler scripts, empty executables and a saved userprofile.json.
 * The test then sends library.* requests, with Call where it expects a result and Fail where it
 * expects an error object, and checks the answers, the events raised and the files left on disk.
 * WithGame is the usual start: one saved game, my-game, played from games/MyGame/game.exe, to
 * which Handler and Exe add more handlers and copies. The last group calls the playtime parser,
 * preference mapper, store scanner and progress throttle directly, without a Page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Library;
using Nucleus.Gaming.Coop.Search;
using Xunit;
using static Nucleus.Coop.Tests.Page;

namespace Nucleus.Coop.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Every handler and saved entry here is keyed by this id. library.get also accepts it
        /// upper-cased, as ListAndGetShowTheSavedLibrary shows.
        /// </summary>
        private const string Id = "my-game";

        /// <summary>
        /// Computed from Page.Data on every read, so it always points into the data folder of the
        /// current Page.
        /// </summary>
        private static string GameExe => Path.Combine(Page.Data, "games", "MyGame", "game.exe");

        /// <summary>Writes the script of a handler that plays <paramref name="exe"/>.</summary>
        private static void Handler(string data, string guid, string name, string exe, string extra = "")
            => File.WriteAllText(Path.Combine(data, "handlers", guid + ".js"),
                $"Game.GUID = \"{guid}\"; Game.GameName = \"{name}\"; Game.ExecutableName = \"{exe}\"; Game.MaxPlayers = 4;\n{extra}");

        /// <summary>Creates an empty file under data/games.</summary>
        private static string Exe(string data, string relative)
        {
            // The path is taken relative to data/games, so a relative path starting with ../
            // reaches outside it. RemoveTakesTheGameAndItsArtworkOut uses this to plant files in
            // gui/covers.
            var path = Path.Combine(data, "games", relative);
            // Creates every missing parent folder, so a deep path such as Deep/bin/x64/game.exe
            // needs only one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file stays empty; the tests only need it to exist under the name a handler
            // expects.
            File.WriteAllText(path, "");
            return path;
        }

        /// <summary>A program whose saved library holds my-game, played with games/MyGame/game.exe.</summary>
        private static Page WithGame(string extra = "", Action<string> prepare = null) => new Page(data =>
        {
            // The handler names game.exe, the file created on the next line, so the saved entry
            // points at an executable the handler fits. Any extra script text is appended after
            // the fixed Game fields.
            Handler(data, Id, "My Game", "game.exe", extra);
            var exe = Exe(data, "MyGame/game.exe");
            // The saved library is a Games array whose entries pair a handler GUID with an
            // ExePath.
            var entry = new JObject { ["GameGuid"] = Id, ["ExePath"] = exe };
            File.WriteAllText(Path.Combine(data, "userprofile.json"), new JObject { ["Games"] = new JArray(entry) }.ToString());
            // prepare runs last, so it can add files or overwrite userprofile.json, as the restart
            // test does with a saved copy.
            prepare?.Invoke(data);
        });

        /// <summary>
        /// True once any library.changed event lists gameId in its gameIds. Tests poll it with
        /// Eventually rather than asserting at once.
        /// </summary>
        private static bool Changed(Page page, string gameId)
            => page.Events("library.changed").Any(e => e["gameIds"].Any(g => (string)g == gameId));

        /// <summary>
        /// Reads one string field from each item in the order given, so an assertion on the result
        /// also checks the order the program returned.
        /// </summary>
        private static List<string> Ids(JToken list, string field = "id") => list.Select(i => (string)i[field]).ToList();

        /// <summary>
        /// Searches the whole menu tree of my-game for an item with this exact id and returns null
        /// when there is none. Tests use the null to show that an item is hidden.
        /// </summary>
        private static JObject MenuItem(Page page, string id)
        {
            // Depth-first: each item comes before its children, and the recursion walks every
            // children array. Each item is expected to carry a children array, even an empty one.
            IEnumerable<JToken> Flat(JToken items) => items.SelectMany(i => new[] { i }.Concat(Flat(i["children"])));
            // Always asks for the menu of Id, whatever page is passed; the id argument only picks
            // the item.
            return (JObject)Flat(page.Call("library.getMenu", new { gameId = Id })["items"]).FirstOrDefault(i => (string)i["id"] == id);
        }

        /// <summary>
        /// Reads userprofile.json again on every access, so Eventually polls see later writes.
        /// </summary>
        private static string Saved => File.ReadAllText(Path.Combine(Page.Data, "userprofile.json"));

        [Fact]
        public void ListAndGetShowTheSavedLibrary()
        {
            // The extra script turns on XInput with rerouting, keyboard support and a description,
            // to check how each one maps onto the summary and the details.
            using (var page = WithGame("Game.Hook.XInputEnabled = true; Game.Hook.XInputReroute = true; Game.SupportsKeyboard = true; Game.Description = \"Read me\";"))
            {
                var game = Assert.Single((JArray)page.Call("library.list"));
                Assert.Equal(Id, (string)game["id"]);
                Assert.Equal("My Game", (string)game["name"]);
                Assert.Equal(4, (int)game["maxPlayers"]);
                // WithGame created the executable, so it is reported as found.
                Assert.True((bool)game["executableFound"]);
                // A rerouted XInput reaches the game as DirectInput.
                Assert.False((bool)game["inputs"]["xInput"]);
                // The keyboard flag comes straight from SupportsKeyboard.
                Assert.True((bool)game["inputs"]["dInput"]);
                Assert.True((bool)game["inputs"]["keyboard"]);

                // The id is sent upper-cased; the summary still reports the stored lower-case id.
                var details = page.Call("library.get", new { gameId = "MY-GAME" });
                Assert.Equal(Id, (string)details["summary"]["id"]);
                Assert.Equal(GameExe, (string)details["executablePath"]);
                // handlerFile holds the script's file name only, not its full path.
                Assert.Equal("my-game.js", (string)details["handlerFile"]);
                Assert.Equal("Read me", (string)details["notes"]);
                // An unknown game gives -32002. The remove and findExecutable tests expect the
                // same code for a missing game or folder.
                Assert.Equal(-32002, (int)page.Fail("library.get", new { gameId = "other" })["code"]);
            }
        }

        [Fact]
        public void SetFavoriteMarksTheGame()
        {
            using (var page = WithGame())
            {
                page.Call("library.setFavorite", new { gameId = Id, favorite = true });
                // The favorite flag is visible through library.get as soon as the call returns,
                // while the library.changed event is only awaited.
                Assert.True((bool)page.Call("library.get", new { gameId = Id })["summary"]["favorite"]);
                Eventually(() => Changed(page, Id), "no library.changed for the favorite");
            }
        }

        [Fact]
        public void AddGameWithOneFittingHandlerAddsAndSavesIt()
        {
            // The handler fits both copies because both are named game.exe; only the first copy is
            // added to start with.
            using (var page = new Page(data => { Handler(data, Id, "My Game", "game.exe"); Exe(data, "MyGame/game.exe"); Exe(data, "Copy/game.exe"); }))
            {
                var added = page.Call("library.addGame", new { executablePath = GameExe })["game"];
                Assert.Equal(Id, (string)added["id"]);
                // A game that has just been added reports firstLaunch as true.
                Assert.True((bool)added["firstLaunch"]);
                Assert.Equal(Id, (string)Assert.Single((JArray)page.Call("library.list"))["id"]);
                // Checked without waiting, so the add is expected to be written to
                // userprofile.json by the time the call returns.
                Assert.Contains(GameExe, Saved);
                Eventually(() => Changed(page, Id), "no library.changed for the added game");

                // Adding the game again from another copy replaces its entry.
                var copy = Path.Combine(Page.Data, "games", "Copy", "game.exe");
                page.Call("library.addGame", new { executablePath = copy });
                // Still one entry: the handler id is the key, so the second add replaces the first
                // instead of duplicating it.
                Assert.Single((JArray)page.Call("library.list"));
                Assert.Equal(copy, (string)page.Call("library.get", new { gameId = Id })["executablePath"]);
            }
        }

        [Fact]
        public void AddGameWithSeveralFittingHandlersOffersThemAndTakesTheChosenOne()
        {
            using (var page = new Page(data =>
            {
                // Two handlers name game.exe and one names other.exe; only the executable's file
                // name decides which handlers fit.
                Handler(data, "b-game", "B Game", "game.exe");
                Handler(data, "a-game", "A Game", "game.exe");
                Handler(data, "c-game", "C Game", "other.exe");
                Exe(data, "MyGame/game.exe");
            }))
            {
                // Without handlerGameId nothing is added. The answer lists the fitting handlers as
                // candidates in id order (a-game before b-game, although b-game was written
                // first), and c-game is left out.
                var asked = page.Call("library.addGame", new { executablePath = GameExe });
                Assert.Equal(new[] { "a-game", "b-game" }, Ids(asked["candidates"], "gameId"));
                Assert.Empty((JArray)page.Call("library.list"));

                // Sending the chosen id as handlerGameId completes the add.
                var chosen = page.Call("library.addGame", new { executablePath = GameExe, handlerGameId = "b-game" });
                Assert.Equal("b-game", (string)chosen["game"]["id"]);
                Assert.Equal(new[] { "b-game" }, Ids(page.Call("library.list")));

                // A chosen handler that names another executable is refused.
                var error = page.Fail("library.addGame", new { executablePath = GameExe, handlerGameId = "c-game" });
                // The refusal's data code names the mismatch, while the outer error code is left
                // unchecked.
                Assert.Equal("handlerMismatch", (string)error["data"]["code"]);
            }
        }

        [Fact]
        public void AddGameWithoutAFittingHandlerIsRefused()
        {
            // The only handler is for game.exe, and the file offered is other.exe.
            using (var page = new Page(data => { Handler(data, Id, "My Game", "game.exe"); Exe(data, "Other/other.exe"); }))
            {
                var error = page.Fail("library.addGame", new { executablePath = Path.Combine(Page.Data, "games", "Other", "other.exe") });
                Assert.Equal(-32002, (int)error["code"]);
                Assert.Equal("noHandler", (string)error["data"]["code"]);
                // The refusal carries the file name, so a caller can say which file had no
                // handler.
                Assert.Equal("other.exe", (string)error["data"]["fileName"]);

                // GameExe was never created in this Page, so even a name the handler fits is
                // refused as fileNotFound.
                error = page.Fail("library.addGame", new { executablePath = GameExe });
                Assert.Equal("fileNotFound", (string)error["data"]["code"]);
                Assert.Empty((JArray)page.Call("library.list"));
            }
        }

        [Fact]
        public void AddGameNamesTheFilesAHandlerNeedsBesideTheExecutable()
        {
            using (var page = new Page(data =>
            {
                // RequiredFiles and ExcludedFiles are checked in the executable's folder. data.pak
                // is absent and demo.txt is present, so both rules fail at once.
                Handler(data, Id, "My Game", "game.exe", "Game.RequiredFiles = [\"data.pak\"]; Game.ExcludedFiles = [\"demo.txt\"];");
                Exe(data, "MyGame/game.exe");
                Exe(data, "MyGame/demo.txt");
            }))
            {
                // Missing files are reported before excluded ones; the data carries both.
                var data = page.Fail("library.addGame", new { executablePath = GameExe })["data"];
                Assert.Equal(Id, (string)data["gameId"]);
                Assert.Equal(new[] { "data.pak" }, data["missing"].Select(f => (string)f));
                Assert.Equal(new[] { "demo.txt" }, data["excluded"].Select(f => (string)f));
                // handlers lists the handler that fitted the name, alongside the file problems.
                Assert.Equal(new[] { Id }, Ids(data["handlers"], "gameId"));

                // Adding the required file and deleting the excluded one is enough for the same
                // call to succeed.
                File.WriteAllText(Path.Combine(Page.Data, "games", "MyGame", "data.pak"), "");
                File.Delete(Path.Combine(Page.Data, "games", "MyGame", "demo.txt"));
                Assert.Equal(Id, (string)page.Call("library.addGame", new { executablePath = GameExe })["game"]["id"]);
            }
        }

        [Fact]
        public void SetExecutablePointsTheGameAtAnotherCopy()
        {
            // Copy gets a game.exe the handler fits and an other.exe it doesn't.
            using (var page = WithGame(prepare: data => { Exe(data, "Copy/game.exe"); Exe(data, "Copy/other.exe"); }))
            {
                var copy = Path.Combine(Page.Data, "games", "Copy", "game.exe");
                page.Call("library.setExecutable", new { gameId = Id, executablePath = copy });
                // library.get shows the new path as soon as the call returns; the write to disk is
                // only awaited on the next line.
                Assert.Equal(copy, (string)page.Call("library.get", new { gameId = Id })["executablePath"]);
                Eventually(() => Saved.Contains(copy), "the new executable was not saved");

                // Pointing the game at a file its handler doesn't name is refused in the same way
                // as in addGame.
                var error = page.Fail("library.setExecutable", new { gameId = Id, executablePath = Path.Combine(Page.Data, "games", "Copy", "other.exe") });
                Assert.Equal("handlerMismatch", (string)error["data"]["code"]);
            }
        }

        [Fact]
        public void RemoveTakesTheGameAndItsArtworkOut()
        {
            // Exe's relative path climbs out of games to plant the game's own cover at
            // data/gui/covers/my-game.jpeg.
            using (var page = WithGame(prepare: data => Exe(data, "../gui/covers/my-game.jpeg")))
            {
                page.Call("library.remove", new { gameId = Id });
                Assert.Empty((JArray)page.Call("library.list"));
                // The game's cover file is deleted together with the entry.
                Assert.False(File.Exists(Path.Combine(Page.Data, "gui", "covers", "my-game.jpeg")));
                Eventually(() => !Saved.Contains(Id), "the removal was not saved");
                // A second removal of the same id fails as an unknown game.
                Assert.Equal(-32002, (int)page.Fail("library.remove", new { gameId = Id })["code"]);

                // A game with no cover of its own leaves a cover whose name merely holds its id.
                page.Call("library.addGame", new { executablePath = GameExe });
                // The game was re-added without any cover, so this look-alike is the only file
                // named after the id in the covers folder.
                var other = Exe(Page.Data, "../gui/covers/my-game-2.jpeg");
                page.Call("library.remove", new { gameId = Id });
                Assert.True(File.Exists(other));
            }
        }

        [Fact]
        public void GetMenuListsTheGamesActionsAndRunMenuActionRunsThem()
        {
            using (var page = WithGame())
            {
                var items = (JArray)page.Call("library.getMenu", new { gameId = Id })["items"];
                // Subset only requires these ids among the top-level items; other items may be
                // there too.
                Assert.Subset(new HashSet<string>(Ids(items)), new HashSet<string> { "details", "openHandler", "openExeFolder", "keepInstancesFolder", "changeIcon", "remove" });
                // Separators only stand between groups.
                var kinds = items.Select(i => (string)i["kind"]).ToList();
                Assert.NotEqual("separator", kinds.First());
                Assert.NotEqual("separator", kinds.Last());
                // Zip pairs each kind with the next one, so any two separators in a row fail the
                // test.
                Assert.DoesNotContain(kinds.Zip(kinds.Skip(1), (a, b) => a == "separator" && b == "separator"), twice => twice);

                // keepInstancesFolder is a toggle. Running it once turns it on, and the menu is
                // then fetched again to read the checked state.
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "keepInstancesFolder" });
                Assert.True((bool)MenuItem(page, "keepInstancesFolder")["checked"]);
                // An openBackup item for a backup that doesn't exist is refused with -32009, a
                // different code from an unknown game.
                Assert.Equal(-32009, (int)page.Fail("library.runMenuAction", new { gameId = Id, itemId = "openBackup:nobody" })["code"]);

                // Menu actions reach the same operations as the direct methods: remove empties the
                // library.
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "remove" });
                Assert.Empty((JArray)page.Call("library.list"));
            }
        }

        [Fact]
        public void MenuSetupRowsFollowTheGamesInputsAndExcludeEachOther()
        {
            // XInput with two players per instance is what makes the guest row
            // useApiIndexForGuests appear.
            using (var page = WithGame("Game.Hook.XInputEnabled = true; Game.PlayersPerInstance = 2;"))
            {
                Assert.NotNull(MenuItem(page, "useApiIndexForGuests"));
                // useGamepadButtonPress is a toggle that reads back as checked.
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "useGamepadButtonPress" });
                Assert.True((bool)MenuItem(page, "useGamepadButtonPress")["checked"]);

                // Turning on useApiIndex unchecks useGamepadButtonPress and hides the guest row,
                // which the menu offers only while the index is not in use.
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "useApiIndex" });
                Assert.True((bool)MenuItem(page, "useApiIndex")["checked"]);
                Assert.False((bool)MenuItem(page, "useGamepadButtonPress")["checked"]);
                Assert.Null(MenuItem(page, "useApiIndexForGuests"));
            }

            // A DirectInput game can't use the XInput index; Steam emulation offers the Steam language.
            using (var page = WithGame("Game.Hook.XInputEnabled = true; Game.Hook.DInputEnabled = true; Game.NeedsSteamEmulation = true;"))
            {
                Assert.Null(MenuItem(page, "useApiIndex"));
                // The chosen language is passed as value and read back from the item's value
                // field.
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "steamLanguage", value = "German" });
                Assert.Equal("German", (string)MenuItem(page, "steamLanguage")["value"]);
                // A language outside the accepted choices is refused with -32602.
                Assert.Equal(-32602, (int)page.Fail("library.runMenuAction", new { gameId = Id, itemId = "steamLanguage", value = "Klingon" })["code"]);
            }
        }

        [Fact]
        public void MenuDeletesTheGamesFolders()
        {
            // The save folder is built from a Profiles_SavePath entry (profiles/P1) joined with
            // UserProfileSavePath (Saves). The menu item id therefore carries that full path after
            // deleteUserSave:.
            var saves = Path.Combine(Page.Data, "profiles", "P1", "Saves");
            var content = Path.Combine(Page.Data, "content", Id);
            var extra = $"Game.UserProfileSavePath = \"Saves\"; Game.Profiles_SavePath = [\"{Path.Combine(Page.Data, "profiles", "P1")}\"];";
            // Both folders are created beforehand, so the menu offers an item to delete each of
            // them.
            using (var page = WithGame(extra, data => { Directory.CreateDirectory(saves); Directory.CreateDirectory(content); }))
            {
                // The item's label is the name of the profile folder, P1.
                Assert.Equal("P1", (string)MenuItem(page, "deleteUserSave:" + saves)["label"]);
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "deleteUserSave:" + saves });
                Assert.False(Directory.Exists(saves));
                Assert.Null(MenuItem(page, "deleteUserSave"));

                // deleteContentFolder removes data/content/my-game and then drops out of the menu.
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "deleteContentFolder" });
                Assert.False(Directory.Exists(content));
                Assert.Null(MenuItem(page, "deleteContentFolder"));
            }
        }

        [Fact]
        public void ScanInstalledGamesAnswersWithTheStoresGames()
        {
            // Only the answer's shape is checked, because the list depends on what is installed on
            // the machine.
            using (var page = new Page())
                Assert.IsType<JArray>(page.Call("library.scanInstalledGames"));
        }

        [Fact]
        public void FindExecutableFindsTheShallowestCopyOutsideRedistFolders()
        {
            // The copy under _CommonRedist is one folder shallower than bin/x64, but redist
            // folders are skipped, so the deeper copy is the answer.
            using (var page = new Page(data => { Exe(data, "Deep/_CommonRedist/game.exe"); Exe(data, "Deep/bin/x64/game.exe"); }))
            {
                var folder = Path.Combine(Page.Data, "games", "Deep");
                Assert.Equal(Path.Combine(folder, "bin", "x64", "game.exe"), (string)page.Call("library.findExecutable", new { folder, executableName = "game.exe" }));
                // No match gives a JSON null rather than an error.
                Assert.Equal(JTokenType.Null, page.Call("library.findExecutable", new { folder, executableName = "none.exe" }).Type);
                // A wildcard in executableName is refused with -32600.
                Assert.Equal(-32600, (int)page.Fail("library.findExecutable", new { folder, executableName = "*.exe" })["code"]);
                // A folder that doesn't exist is refused with -32002.
                Assert.Equal(-32002, (int)page.Fail("library.findExecutable", new { folder = folder + "-gone", executableName = "game.exe" })["code"]);
            }
        }

        [Fact]
        public void SearchGamesFindsTheHandlersExecutablesInTheGameFolders()
        {
            // A second handler, two, with its two.exe; only my-game is in the saved library.
            using (var page = WithGame(prepare: data => { Handler(data, "two", "Two", "two.exe"); Exe(data, "Two/two.exe"); }))
            {
                // The search runs over the registered game folders, so the games folder is
                // registered first.
                page.Call("settings.addGameFolder", new { path = Path.Combine(Page.Data, "games") });
                var found = page.Call("library.searchGames", new { searchId = "s1" })["candidates"];
                Assert.Equal(new[] { Id, "two" }, Ids(found, "gameId"));
                // inLibrary separates the already saved my-game from the new find.
                Assert.Equal(new[] { true, false }, found.Select(c => (bool)c["inLibrary"]));
                // found[1] is two, at the path Exe gave it.
                Assert.Equal(Path.Combine(Page.Data, "games", "Two", "two.exe"), (string)found[1]["executablePath"]);

                // The progress event checked carries the search id s1, reaches 100 percent and
                // counts the two candidates.
                var last = page.WaitForEvent("library.searchProgress");
                Assert.Equal("s1", (string)last["searchId"]);
                Assert.Equal(100, (int)last["percent"]);
                Assert.Equal(2, (int)last["found"]);

                // With gameId, the search looks only for that handler's executable.
                var one = page.Call("library.searchGames", new { searchId = "s2", gameId = Id })["candidates"];
                Assert.True((bool)Assert.Single(one)["inLibrary"]);
                // An unknown handler id is refused as handlerNotFound.
                Assert.Equal("handlerNotFound", (string)page.Fail("library.searchGames", new { searchId = "s3", gameId = "none" })["data"]["code"]);
                // A search id of 65 characters is refused with -32600.
                Assert.Equal(-32600, (int)page.Fail("library.searchGames", new { searchId = new string('x', 65) })["code"]);
            }
        }

        [Fact]
        public void ReloadRereadsTheHandlersAndDropsTheGamesOfRemovedOnes()
        {
            using (var page = WithGame(prepare: data => { Handler(data, "two", "Two", "two.exe"); Exe(data, "Two/two.exe"); }))
            {
                // two is added, so both games are saved before their handlers change.
                page.Call("library.addGame", new { executablePath = Path.Combine(Page.Data, "games", "Two", "two.exe") });
                // my-game's script is rewritten under a new name and two's script is deleted, both
                // before the reload.
                Handler(Page.Data, Id, "Renamed", "game.exe");
                File.Delete(Path.Combine(Page.Data, "handlers", "two.js"));
                page.Call("library.reload");
                // After library.reload the list shows my-game under its new name, and two is gone
                // together with its handler.
                Assert.Equal(new[] { "Renamed" }, page.Call("library.list").Select(g => (string)g["name"]));
                // The change event for a full reload carries an empty gameIds list instead of
                // naming each game.
                Eventually(() => page.Events("library.changed").Any(e => !e["gameIds"].Any()), "no library.changed for everything");
            }
        }

        [Fact]
        public void ChangeIconRendersTheChosenImageForTheCard()
        {
            // Image bytes kept as base64 text; the setup action writes them out as icon.png.
            const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
            var icon = Path.Combine(Page.Data, "icon.png");
            using (var page = WithGame(prepare: data => File.WriteAllBytes(icon, Convert.FromBase64String(png))))
            {
                // The path is sent padded with spaces and quotes, and is still accepted.
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "changeIcon", value = " \"" + icon + "\" " });
                // The icon is rendered after the call returns, into cache/icons, under the game id
                // as the file name.
                Eventually(() => File.Exists(Path.Combine(Page.Data, "cache", "icons", Id + ".png")), "the icon was not rendered");
                Assert.Equal("https://iconcache.nucleus.example/my-game.png", (string)page.Call("library.list")[0]["iconUrl"]);
                // Neither file exists, yet a .txt path gives -32602 and a .gif path gives -32009:
                // the two refusals carry different codes.
                Assert.Equal(-32602, (int)page.Fail("library.runMenuAction", new { gameId = Id, itemId = "changeIcon", value = icon + ".txt" })["code"]);
                Assert.Equal(-32009, (int)page.Fail("library.runMenuAction", new { gameId = Id, itemId = "changeIcon", value = icon + ".gif" })["code"]);
            }
        }

        [Fact]
        public void PreferencesAreKept()
        {
            using (var page = new Page())
            {
                // The first call sends every field.
                page.Call("library.setPreferences", new { sort = "playtime", favoritesOnly = true, filterGamepads = false, filterKeyboard = true, filterMultipleKeyboards = false });
                var kept = page.Call("library.getPreferences");
                Assert.Equal("playtime", (string)kept["sort"]);
                Assert.True((bool)kept["favoritesOnly"]);
                Assert.True((bool)kept["filterKeyboard"]);
                Assert.False((bool)kept["filterGamepads"]);

                // The second call leaves the filters out, and filterKeyboard then reads false, so
                // a field that isn't sent falls back to false instead of keeping its last value.
                page.Call("library.setPreferences", new { sort = "name", favoritesOnly = false });
                kept = page.Call("library.getPreferences");
                Assert.Equal("name", (string)kept["sort"]);
                Assert.False((bool)kept["filterKeyboard"]);
            }
        }

        [Fact]
        public void DownloadArtworkIsRefusedWhileTheHubIsOffline()
        {
            // Hub.Handler gives the game a hub id, so the refusal can only come from the hub being
            // offline during the test.
            using (var page = WithGame("Game.Hub.Handler = { Id: \"abc123\", Version: 3 };"))
            {
                var error = page.Fail("library.downloadArtwork", new { gameId = Id });
                Assert.Equal(-32005, (int)error["code"]);
                Assert.Equal("offline", (string)error["data"]["code"]);
            }

            // A game that isn't from the hub has no artwork to fetch; with none, "all" is nothing to do.
            using (var page = new Page(data => { Handler(data, Id, "My Game", "game.exe"); Exe(data, "MyGame/game.exe"); }))
            {
                page.Call("library.addGame", new { executablePath = GameExe });
                // Without Hub.Handler the game has no hub handler, which is refused with its own
                // code.
                Assert.Equal("noHubHandler", (string)page.Fail("library.downloadArtwork", new { gameId = Id })["data"]["code"]);
                // An empty object sends no gameId at all.
                page.Call("library.downloadArtwork", new { });
            }
        }

        // ----- the rules the jobs rest on

        [Fact]
        public void PlaytimeReadsEveryStoredForm()
        {
            // Plain seconds pass straight through.
            Assert.Equal(3600, PlaytimeParser.ParseSeconds("3600"));
            // Fractions are cut off, not rounded: 90.7 gives 90.
            Assert.Equal(90, PlaytimeParser.ParseSeconds("90.7"));
            // The h:m:s form is added up: 3600 + 120 + 3 = 3723.
            Assert.Equal(3723, PlaytimeParser.ParseSeconds("1h:02m:03s"));
            // Negative or unreadable text gives 0 instead of an error.
            Assert.Equal(0, PlaytimeParser.ParseSeconds("-5"));
            Assert.Equal(0, PlaytimeParser.ParseSeconds("soon"));
            // A timestamp with an offset comes back in UTC: 12:00 at +02:00 becomes 10:00.
            Assert.Equal(new DateTime(2024, 3, 4, 10, 0, 0, DateTimeKind.Utc), PlaytimeParser.ParseLastPlayed("2024-03-04T12:00:00+02:00"));
            // Text that isn't a timestamp gives null.
            Assert.Null(PlaytimeParser.ParseLastPlayed("..."));
            Assert.Null(PlaytimeParser.ParseLastPlayed("never"));
        }

        [Fact]
        public void LegacySortTokensKeepTheStrongestSort()
        {
            // Tokens are trimmed and matched regardless of case, and the empty token is ignored.
            var read = LibraryPreferencesMapper.FromLegacy(new[] { "sort_1", " Sort_3 ", "Show_Type1", "" }, false);
            // Of sort_1 and Sort_3, the higher-numbered token wins, and it maps to Playtime.
            Assert.Equal(LibrarySort.Playtime, read.Sort);
            // Show_Type1 turns on the gamepad filter.
            Assert.True(read.FilterGamepads);
            // ToLegacy writes back only the winning sort and the filter, in their capitalised
            // form.
            Assert.Equal(new[] { "Sort_3", "Show_Type1" }, LibraryPreferencesMapper.ToLegacy(read));
        }

        [Fact]
        public void SteamLibrariesAndManifestsAreReadFromVdf()
        {
            // The document mixes three kinds of entry: a nested entry with a path key, an
            // old-style entry whose value is the path itself, and a path with forward slashes. The
            // non-numeric key contentstatsid and the // line sit among them.
            const string folders = "\"libraryfolders\"\n{\n \"contentstatsid\" \"123\"\n \"0\" { \"path\" \"C:\\\\Steam\\\\\" }\n" +
                                   " // an old-style entry\n \"1\" \"D:\\\\Games\"\n \"2\" { \"path\" \"E:/Lib\" \"apps\" { \"10\" \"1\" } }\n}";
            // Paths come back in file order, with trailing separators dropped and forward slashes
            // turned into backslashes.
            Assert.Equal(new[] { @"C:\Steam", @"D:\Games", @"E:\Lib" }, InstalledGamesScanner.SteamLibraries(@"C:\Steam", folders));

            // A unique folder under the temp path, deleted in the finally block.
            var steam = Path.Combine(Path.GetTempPath(), "nucleus-steam-" + Guid.NewGuid().ToString("N"));
            var apps = Path.Combine(steam, "steamapps");
            Directory.CreateDirectory(Path.Combine(apps, "common", "Foo"));
            Directory.CreateDirectory(Path.Combine(apps, "common", "Redist"));
            // Builds an AppState manifest with an appid, a name and an installdir.
            string Manifest(string id, string dir) => $"\"AppState\"\n{{\n \"appid\" \"{id}\"\n \"name\" \"Game {id}\"\n \"installdir\" \"{dir}\"\n}}";
            // Four manifests: 10 and 228980 point at folders that exist, 20 points at a missing
            // folder, and 30 has no installdir.
            File.WriteAllText(Path.Combine(apps, "appmanifest_10.acf"), Manifest("10", "Foo"));
            File.WriteAllText(Path.Combine(apps, "appmanifest_228980.acf"), Manifest("228980", "Redist"));
            File.WriteAllText(Path.Combine(apps, "appmanifest_20.acf"), Manifest("20", "Gone"));
            File.WriteAllText(Path.Combine(apps, "appmanifest_30.acf"), "\"AppState\" { \"appid\" \"30\" }");
            try
            {
                // Only app 10 comes back: 20 and 30 drop out, and 228980 is left out as well,
                // although its folder exists.
                var game = Assert.Single(InstalledGamesScanner.ScanSteam(steam));
                Assert.Equal("10", game.StoreId);
                Assert.Equal("Game 10", game.Name);
                Assert.Equal(Path.Combine(apps, "common", "Foo"), game.InstallFolder);
            }
            finally
            {
                Directory.Delete(steam, true);
            }
        }

        /// <summary>
        /// Collects every payload emitted through IBridgeEvents, cast to FolderSearchProgress; a
        /// payload of any other type is stored as null.
        /// </summary>
        private sealed class Recorder : IBridgeEvents
        {
            public readonly List<FolderSearchProgress> Sent = new List<FolderSearchProgress>();
            public void Emit<TEvent>(TEvent payload) where TEvent : class => Sent.Add(payload as FolderSearchProgress);
        }

        [Fact]
        public void SearchProgressIsThrottledAndEndsOnceAtHundred()
        {
            var events = new Recorder();
            var now = new DateTime(2024, 1, 1);
            // The clock is a lambda over the local now, so the test moves time simply by changing
            // now.
            var progress = new FolderSearch.ThrottledProgress(events, "s", () => now);
            // The first report is sent; the same report at the same instant is held back.
            progress.Report(new GameSearchProgress { Percent = 40 });
            progress.Report(new GameSearchProgress { Percent = 40 });
            // Advancing exactly IntervalMs lets the next report through.
            now = now.AddMilliseconds(FolderSearch.ThrottledProgress.IntervalMs);
            progress.Report(new GameSearchProgress { Percent = 40 });
            progress.Report(new GameSearchProgress { Percent = 120 });
            progress.Finish(3);
            progress.Finish(3);
            progress.Report(new GameSearchProgress { Percent = 50 });
            // Trace: 40 sent, 40 held back, 40 sent after the interval, the report of 120 shows up
            // as 99, and Finish sends 100. The second Finish and the late report of 50 send
            // nothing.
            Assert.Equal(new[] { 40, 40, 99, 100 }, events.Sent.Select(e => e.Percent));
            // Finish's count lands in the last event.
            Assert.Equal(3, events.Sent.Last().Found);
        }

        [Fact]
        public void TheGamesUserStateSurvivesARestart()
        {
            string saved;
            using (var page = WithGame())
            {
                page.Call("library.setFavorite", new { gameId = Id, favorite = true });
                page.Call("library.runMenuAction", new { gameId = Id, itemId = "keepInstancesFolder" });
                // Captures the saved library while the first program still runs, after the
                // favorite and the toggle have been set.
                saved = Saved;
            }
            // prepare runs after WithGame writes its own userprofile.json, so the captured copy
            // replaces it before the second program reads it.
            using (var page = WithGame(prepare: data => File.WriteAllText(Path.Combine(data, "userprofile.json"), saved)))
            {
                Assert.True((bool)page.Call("library.get", new { gameId = Id })["summary"]["favorite"]);
                Assert.True((bool)MenuItem(page, "keepInstancesFolder")["checked"]);
            }
        }
    }
}
