/*
 * Tests the handler jobs through a Page. They list installed scripts and the files that failed,
 * install a script or zip package from a file, refuse non-handlers and archives whose entries
 * leave the target, answer offline with no hub running, and reload scripts dropped into or renamed
 * in the watched handlers folder. Files to install are prepared in their own folders next to the
 * data folder. The final tests call the underlying rules directly: HandlerFiles.Extract,
 * HandlerScript parsing and titles, and HubStatus timing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Nucleus.Coop.Services.Handlers;
using Xunit;

namespace Nucleus.Coop.Tests
{
    public class HandlersTests
    {
        /// <summary>
        /// Builds a minimal handler script of GUID, game name and executable assignments, one per
        /// line, with hub appended as given. For example, Script("a", "A") yields three lines
        /// ending in a newline, with game.exe as the executable.
        /// </summary>
        internal static string Script(string guid, string name, string exe = "game.exe", string hub = "")
            => $"Game.GUID = \"{guid}\";\nGame.GameName = \"{name}\";\nGame.ExecutableName = \"{exe}\";\n{hub}";

        private static string Handlers => Path.Combine(Page.Data, "handlers");

        /// <summary>A file outside the data folder, so a page's emptying doesn't touch it before the call.</summary>
        private static string Outside(string name)
        {
            // A new GUID-named folder per call lets tests reuse names such as pack.zip without
            // clashing.
            var folder = Path.Combine(Page.Data + "-files", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Writes each (entry, text) pair as an entry of a new archive. Entry names are kept as
        /// given, so a test can plant a path like ../outside.txt.
        /// </summary>
        private static string Zip(string name, params (string entry, string text)[] files)
        {
            var path = Outside(name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (entry, text) in files)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write(text);
            return path;
        }

        [Fact]
        public void ListsInstalledHandlersAndTheFilesThatFailed()
        {
            using (var page = new Page(data =>
            {
                // The callback is handed the data folder and seeds its handlers folder, so these
                // three files are there when the page starts.
                File.WriteAllText(Path.Combine(data, "handlers", "good.js"), Script("good", "Good Game", hub: "Game.Hub.Handler = { Id: \"abc\", Version: 3 };"));
                File.WriteAllText(Path.Combine(data, "handlers", "plain.js"), Script("plain", "Plain Game"));
                File.WriteAllText(Path.Combine(data, "handlers", "broken.js"), "Game.GUID = ;");
            }))
            {
                var installed = (JArray)page.Call("handlers.listInstalled");
                // Only the two readable scripts are listed, good before plain. The hub block gives
                // good its handlerId and version, and plain has no version.
                Assert.Equal(new[] { "good", "plain" }, installed.Select(h => (string)h["gameId"]));
                Assert.Equal("abc", (string)installed[0]["handlerId"]);
                Assert.Equal(3, (int)installed[0]["version"]);
                Assert.Null(installed[1]["version"]);
                // No game was added to the library, so the handler is not marked as in it.
                Assert.False((bool)installed[0]["inLibrary"]);

                // The broken script is the one load error, named by file with a non-empty message,
                // and no earlier copy of it is in use.
                var error = (JObject)((JArray)page.Call("handlers.listErrors")).Single();
                Assert.Equal("broken.js", (string)error["file"]);
                Assert.False((bool)error["previousVersionInUse"]);
                Assert.False(string.IsNullOrEmpty((string)error["error"]));
            }
        }

        [Fact]
        public void InstallsAHandlerScriptFromAFile()
        {
            var script = Outside("My Game.js");
            File.WriteAllText(script, Script("my-game", "My Game", "my.exe"));
            using (var page = new Page())
            {
                // The returned game id and executable come from the script. The file is copied
                // into handlers, handlers.changed names the game, and the last progress stage is
                // ready.
                var result = page.Call("handlers.installFromFile", new { path = script });
                Assert.Equal("my-game", (string)result["gameId"]);
                Assert.Equal("my.exe", (string)result["executableName"]);
                Assert.True(File.Exists(Path.Combine(Handlers, "My Game.js")));
                Assert.Contains("my-game", page.Call("handlers.listInstalled").Select(h => (string)h["gameId"]));
                Assert.Contains(page.Events("handlers.changed"), e => e["gameIds"].Any(id => (string)id == "my-game"));
                Assert.Equal("ready", (string)page.Events("handlers.progress").Last()["stage"]);

                // The same game again is refused unless overwriting is allowed.
                var conflict = page.Fail("handlers.installFromFile", new { path = script });
                Assert.Equal(-32003, (int)conflict["code"]);
                Assert.Equal("alreadyInstalled", (string)conflict["data"]["reason"]);
                page.Call("handlers.installFromFile", new { path = script, overwrite = true });
            }
        }

        [Fact]
        public void InstallsAHandlerPackageWithItsAssetsAndReplacesThemOnReinstall()
        {
            // The game name "Zip: Game." becomes the title Zip Game, which names both the
            // installed script and its asset folder. Both the .nc and the .zip extension are
            // accepted.
            var first = Zip("pack.nc", ("handler.js", Script("zipped", "Zip: Game.")), ("Zip Game/old.png", "1"), ("Zip Game/keep.png", "1"));
            var second = Zip("pack.zip", ("handler.js", Script("zipped", "Zip: Game.")), ("Zip Game/keep.png", "2"));
            using (var page = new Page())
            {
                Assert.Equal("zipped", (string)page.Call("handlers.installFromFile", new { path = first })["gameId"]);
                Assert.True(File.Exists(Path.Combine(Handlers, "Zip Game.js")));
                Assert.True(File.Exists(Path.Combine(Handlers, "Zip Game", "old.png")));

                // Overwriting replaces the asset folder as a whole: old.png, which is missing from
                // the second package, is gone, and keep.png holds the new content.
                page.Call("handlers.installFromFile", new { path = second, overwrite = true });
                Assert.False(File.Exists(Path.Combine(Handlers, "Zip Game", "old.png")));
                Assert.Equal("2", File.ReadAllText(Path.Combine(Handlers, "Zip Game", "keep.png")));
                // The work folder of each install is gone.
                Assert.Empty(Directory.GetDirectories(Handlers, ".install-*"));
            }
        }

        [Fact]
        public void RefusesFilesThatAreNoHandler()
        {
            var notScript = Outside("notes.js");
            File.WriteAllText(notScript, "var x = 1;");
            var notZip = Outside("bad.zip");
            File.WriteAllText(notZip, "not a zip");
            var escaping = Zip("evil.zip", ("handler.js", Script("evil", "Evil")), ("../outside.txt", "x"));
            var text = Outside("readme.txt");
            File.WriteAllText(text, "x");
            using (var page = new Page())
            {
                // A .js without the handler assignments is notAHandler, a .txt is unsupportedFile,
                // and a path that doesn't exist is refused with -32002 before any of that.
                Assert.Equal("notAHandler", (string)page.Fail("handlers.installFromFile", new { path = notScript })["data"]["reason"]);
                Assert.Equal("unsupportedFile", (string)page.Fail("handlers.installFromFile", new { path = text })["data"]["reason"]);
                Assert.Equal(-32002, (int)page.Fail("handlers.installFromFile", new { path = notScript + ".missing.js" })["code"]);

                // A .zip that isn't an archive is invalidPackage, and the progress events end at
                // failed.
                var invalid = page.Fail("handlers.installFromFile", new { path = notZip });
                Assert.Equal("invalidPackage", (string)invalid["data"]["reason"]);
                Assert.Equal("failed", (string)page.Events("handlers.progress").Last()["stage"]);

                // An entry reaching outside through ../ fails the install with the entry's name in
                // the message. Nothing is written above the data folder, and the handlers folder
                // is left with no script, assets or work folder.
                var unsafePath = page.Fail("handlers.installFromFile", new { path = escaping });
                Assert.Contains("../outside.txt", (string)unsafePath["message"]);
                Assert.False(File.Exists(Path.Combine(Page.Data, "outside.txt")));
                Assert.Empty(Directory.GetFileSystemEntries(Handlers));
            }
        }

        [Fact]
        public void HubJobsAnswerOfflineWithoutAHub()
        {
            var exe = Outside("hubgame.exe");
            // The executable must exist on disk for library.addGame to accept it.
            File.WriteAllText(exe, "");
            using (var page = new Page(data =>
            {
                File.WriteAllText(Path.Combine(data, "handlers", "hub.js"), Script("hubgame", "Hub Game", "hubgame.exe", "Game.Hub.Handler = { Id: \"abc\", Version: 3 };"));
                File.WriteAllText(Path.Combine(data, "handlers", "local.js"), Script("local", "Local Game"));
            }))
            {
                page.Call("library.addGame", new { executablePath = exe });
                // With nothing listening on the hub port, a forced check answers false.
                Assert.False((bool)page.Call("handlers.checkHub", new { force = true }));
                // Every job that needs the hub fails the same way: code -32004 with reason
                // offline.
                foreach (var (method, args) in new (string, object)[]
                {
                    ("handlers.install", new { handlerId = "abc" }),
                    ("handlers.update", new { gameId = "hubgame" }),
                    ("handlers.checkUpdates", null),
                    ("handlers.screenshots", new { handlerId = "abc" }),
                })
                {
                    var error = page.Fail(method, args);
                    Assert.Equal(-32004, (int)error["code"]);
                    Assert.Equal("offline", (string)error["data"]["reason"]);
                }
                // A script without a hub block is refused as notFromHub even while offline, so
                // that check runs before the hub is needed.
                Assert.Equal("notFromHub", (string)page.Fail("handlers.update", new { gameId = "local" })["data"]["reason"]);
                // A handler id with path characters is refused with -32602 instead of the offline
                // answer.
                Assert.Equal(-32602, (int)page.Fail("handlers.install", new { handlerId = "../x" })["code"]);
                Assert.False((bool)page.Call("app.getInfo")["hubOnline"]);
            }
        }

        [Fact]
        public void AScriptDroppedIntoTheHandlersFolderIsLoaded()
        {
            using (var page = new Page())
            {
                File.WriteAllText(Path.Combine(Handlers, "dropped.js"), Script("dropped", "Dropped Game"));
                // The folder watcher picks up the new file on its own and reports it in
                // handlers.changed as a reloaded entry of kind added.
                var changed = page.WaitForEvent("handlers.changed");
                Assert.Equal("added", (string)changed["reloaded"].Single()["kind"]);
                Assert.Equal("dropped", (string)page.Call("handlers.listInstalled").Single()["gameId"]);
            }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void ExtractFindsTheScriptAndNamesTheHandler()
        {
            var work = Outside("work");
            // Several scripts at the root, none named handler.js or after the archive: no script.
            var several = Zip("several.zip", ("a.js", Script("a", "A")), ("b.js", Script("b", "B")));
            Assert.Throws<InvalidHandlerPackageException>(() => HandlerFiles.Extract(several, work + "1", null, default));
            // A script named after the archive wins over another; a game name of forbidden
            // characters only falls back to the archive's name.
            var named = Zip("Named.zip", ("Named.js", Script("n", "<:>")), ("other.js", Script("o", "Other")), ("sub/inner.js", "x"));
            // Named.js matches Named.zip, so it wins over other.js and its GUID "n" is used.
            // ToTitle("<:>") leaves nothing, so the title falls back to the archive name. sub is
            // the only asset folder, and other.js stays a loose root file.
            var extracted = HandlerFiles.Extract(named, work + "2", null, default);
            Assert.Equal("n", extracted.Script.Guid);
            Assert.Equal("Named", extracted.Title);
            Assert.Equal(new[] { "sub" }, extracted.AssetFolders.Select(Path.GetFileName));
        }

        [Fact]
        public void ScriptsAreReadWithoutRunningThem()
        {
            // Comment lines are skipped, and key names match in any case and with either quote.
            // The first assignment wins, escaped quotes are unescaped, and whatever follows the
            // closing quote is ignored.
            var info = HandlerScript.Parse(new[]
            {
                "// Game.GUID = \"commented\";",
                "  game.guid = 'first'; ",
                "Game.GUID = \"second\";",
                "Game.GameName = \"Say \\\"Hi\\\" \" + suffix;",
            });
            Assert.Equal("first", info.Guid);
            Assert.Equal("Say \"Hi\" ", info.GameName);
            Assert.True(info.IsHandler);
            // A GUID alone isn't enough; the first parse shows that a GUID and a game name are,
            // even without an executable name.
            Assert.False(HandlerScript.Parse(new[] { "Game.GUID = \"only-guid\";" }).IsHandler);
            // ToTitle drops the colon and the dot and trims spaces, turning "  A:B. " into "AB"; a
            // name with nothing left gives null.
            Assert.Equal("AB", HandlerScript.ToTitle("  A:B. "));
            Assert.Null(HandlerScript.ToTitle("..."));
        }

        [Fact]
        public void TheHubIsProbedAgainOnlyWhenDue()
        {
            var now = DateTime.UtcNow;
            // With the first argument false, a probe is due at 30 seconds but not at 29. With it
            // true, a probe is due at 5 minutes but not at 4.
            Assert.True(HubStatus.ProbeDue(false, now.AddSeconds(-30), now));
            Assert.False(HubStatus.ProbeDue(false, now.AddSeconds(-29), now));
            Assert.False(HubStatus.ProbeDue(true, now.AddMinutes(-4), now));
            Assert.True(HubStatus.ProbeDue(true, now.AddMinutes(-5), now));
            // A requested check is due if none was ever made (MinValue), and not due 10 seconds
            // after the last one.
            Assert.True(HubStatus.RequestedCheckDue(DateTime.MinValue, now));
            Assert.False(HubStatus.RequestedCheckDue(now.AddSeconds(-10), now));
        }

        [Fact]
        public void RenamingAHandlerFileKeepsItsGame()
        {
            var exe = Outside("beta.exe");
            File.WriteAllText(exe, "");
            using (var page = new Page(data => File.WriteAllText(Path.Combine(data, "handlers", "beta.js"), Script("beta", "Beta Game", "beta.exe"))))
            {
                page.Call("library.addGame", new { executablePath = exe });
                // The library entry follows the script's GUID, so after the move reloads the file
                // the game is still listed as beta.
                File.Move(Path.Combine(Handlers, "beta.js"), Path.Combine(Handlers, "beta2.js"));
                page.WaitForEvent("handlers.changed");
                Assert.Equal("beta", (string)((JArray)page.Call("library.list")).Single()["id"]);
            }
        }
    }
}
