using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nucleus.Coop.Services.Handlers;
using Nucleus.HubStub;
using Xunit;

namespace Nucleus.Coop.Tests
{
    /// <summary>The hub jobs, against the hub stand-in on <see cref="Page.HubPort"/>, and the rules they rest on.</summary>
    public class HubTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nucleus-hub-" + Guid.NewGuid().ToString("N"));
        private HubServer hub;

        public void Dispose()
        {
            hub?.Stop();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private void StartHub()
        {
            hub = new HubServer(folder, Page.HubPort);
            hub.Start();
        }

        private static string Name(string guid) => "Game " + guid;

        private static string Script(string guid, string id, int version) =>
            $"Game.GUID = \"{guid}\";\nGame.GameName = \"{Name(guid)}\";\nGame.ExecutableName = \"{guid}.exe\";\nGame.MaxPlayers = 4;\n" +
            $"Game.Hub.Handler = {{ Id: \"{id}\", Version: {version} }};\n";

        /// <summary>Publishes a version of a hub handler: a zip with handler.js and an asset folder.</summary>
        private string Publish(string id, int version, string guid)
        {
            var dir = Directory.CreateDirectory(Path.Combine(folder, "handlers", id, version.ToString())).FullName;
            using (var zip = ZipFile.Open(Path.Combine(dir, id + ".zip"), ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("handler.js").Open())) w.Write(Script(guid, id, version));
                using (var w = new StreamWriter(zip.CreateEntry("assets/readme.txt").Open())) w.Write("v" + version);
            }
            return Path.Combine(dir, id + ".zip");
        }

        /// <summary>Fields laid over what the stand-in computes for a handler.</summary>
        private void Meta(string id, object fields)
        {
            Directory.CreateDirectory(Path.Combine(folder, "handlers", id));
            File.WriteAllText(Path.Combine(folder, "handlers", id, "handler.json"), JObject.FromObject(fields).ToString());
        }

        /// <summary>A small real JPEG on the hub; returns its bytes.</summary>
        private byte[] Jpeg(string imageId, Color color)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "images")).FullName, imageId + ".jpg");
            using (var bitmap = new Bitmap(8, 8))
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(path, ImageFormat.Jpeg);
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>Installed handler scripts with their games in the library.</summary>
        private static Action<string> InLibrary(params (string guid, string id, int version)[] games) => data =>
        {
            var entries = new JArray();
            foreach (var (guid, id, version) in games)
            {
                File.WriteAllText(Path.Combine(data, "handlers", Name(guid) + ".js"), Script(guid, id, version));
                var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(data, "games", guid)).FullName, guid + ".exe");
                File.WriteAllText(exe, "");
                entries.Add(new JObject { ["GameGuid"] = guid, ["ExePath"] = exe });
            }
            File.WriteAllText(Path.Combine(data, "userprofile.json"), new JObject { ["Games"] = entries }.ToString());
        };

        private static JToken Installed(Page page, string guid) =>
            page.Call("handlers.listInstalled").FirstOrDefault(h => (string)h["gameId"] == guid);

        private static JToken Summary(Page page, string guid) => page.Call("library.get", new { gameId = guid })["summary"];

        // ---- the jobs ----

        [Fact]
        public void InstallDownloadsVerifiesAndLoadsTheHandler()
        {
            Publish("abc", 3, "hubgame");
            StartHub();
            using (var page = new Page())
            {
                var result = page.Call("handlers.install", new { handlerId = "abc" });
                Assert.Equal("hubgame", (string)result["gameId"]);
                Assert.Equal("hubgame.exe", (string)result["executableName"]);
                var handler = Installed(page, "hubgame");
                Assert.Equal("abc", (string)handler["handlerId"]);
                Assert.Equal(3, (int)handler["version"]);
                var handlers = Path.Combine(Page.Data, "handlers");
                Assert.True(File.Exists(Path.Combine(handlers, Name("hubgame") + ".js")));
                Assert.Equal("v3", File.ReadAllText(Path.Combine(handlers, Name("hubgame"), "readme.txt")));
                Assert.Empty(Directory.GetDirectories(handlers, ".install-*"));
                Assert.Contains(page.Events("handlers.progress"), e => (string)e["stage"] == "ready" && (string)e["gameId"] == "hubgame");
            }
        }

        [Fact]
        public void APackageWhoseChecksumDoesNotMatchIsRefusedAndNothingInstalled()
        {
            Publish("abc", 3, "hubgame");
            Meta("abc", new { currentVersion = new { sha256 = new string('0', 64) } });
            StartHub();
            using (var page = new Page())
            {
                var error = page.Fail("handlers.install", new { handlerId = "abc" });
                Assert.Equal(-32003, (int)error["code"]);
                Assert.Equal("checksumMismatch", (string)error["data"]["reason"]);
                Assert.Empty(page.Call("handlers.listInstalled"));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Page.Data, "handlers")));
                Assert.Contains(page.Events("handlers.progress"), e => (string)e["stage"] == "failed" && (string)e["error"] == (string)error["message"]);
            }
        }

        [Fact]
        public void CheckUpdatesFlagsANewerVersionAndUpdateInstallsIt()
        {
            Publish("abc", 3, "hubgame");
            StartHub();
            using (var page = new Page(InLibrary(("hubgame", "abc", 3))))
            {
                // The check at start has learnt version 3 before the newer one is offered.
                page.WaitForEvent("library.changed");
                Publish("abc", 4, "hubgame");
                page.Call("handlers.checkUpdates");
                var summary = Summary(page, "hubgame");
                Assert.True((bool)summary["updateAvailable"]);
                Assert.Equal(4, (int)summary["latestHandlerVersion"]);

                Assert.Equal("hubgame", (string)page.Call("handlers.update", new { gameId = "hubgame" })["gameId"]);
                Assert.Equal(4, (int)Installed(page, "hubgame")["version"]);
                summary = Summary(page, "hubgame");
                Assert.False((bool)summary["updateAvailable"]);
                Assert.Equal(4, (int)summary["handlerVersion"]);
            }
        }

        [Fact]
        public void CheckHubAnswersWhetherTheHubIsReachable()
        {
            StartHub();
            using (var page = new Page())
            {
                Assert.True((bool)page.Call("handlers.checkHub", new { force = true }));
                hub.Stop();
                // Asked moments ago: the last answer stands unless forced.
                Assert.True((bool)page.Call("handlers.checkHub", new { force = false }));
                Assert.False((bool)page.Call("handlers.checkHub", new { force = true }));
            }
        }

        [Fact]
        public void ScreenshotsAreTheHubImagesOfTheHandler()
        {
            Publish("abc", 3, "hubgame");
            Meta("abc", new { screenshots = new object[] { new { imageId = "shot_1" }, new { imageId = "shot-2" } } });
            StartHub();
            using (var page = new Page())
            {
                var images = "http://127.0.0.1:" + Page.HubPort + "/images/t_screenshot_big/";
                Assert.Equal(new[] { images + "shot_1.jpg", images + "shot-2.jpg" },
                    page.Call("handlers.screenshots", new { handlerId = "abc" }).Select(u => (string)u));
            }
        }

        [Fact]
        public void DownloadArtworkStoresTheCoverAndScreenshotsShownByTheLibrary()
        {
            Publish("abc", 3, "hubgame");
            Meta("abc", new { coverImageId = "cover1", screenshots = new object[] { new { imageId = "s1" }, new { imageId = "s2" } } });
            var cover = Jpeg("cover1", Color.Red);
            var shot = Jpeg("s1", Color.Green);
            Jpeg("s2", Color.Blue);
            StartHub();
            using (var page = new Page(InLibrary(("hubgame", "abc", 3))))
            {
                // The update check at start probes the hub; until its answer, the hub counts as offline.
                Assert.True((bool)page.WaitForEvent("app.hubStatusChanged")["online"]);
                page.Call("library.downloadArtwork", new { gameId = "hubgame" });
                var details = page.Call("library.get", new { gameId = "hubgame" });
                Assert.Equal("https://covers.nucleus.example/hubgame.jpeg", (string)details["summary"]["coverUrl"]);
                Assert.Equal(new[] { "https://screenshots.nucleus.example/hubgame/0_hubgame.jpeg", "https://screenshots.nucleus.example/hubgame/1_hubgame.jpeg" },
                    details["screenshotUrls"].Select(u => (string)u));
                Assert.Equal(cover, File.ReadAllBytes(Path.Combine(Page.Data, "gui", "covers", "hubgame.jpeg")));
                Assert.Equal(shot, File.ReadAllBytes(Path.Combine(Page.Data, "gui", "screenshots", "hubgame", "0_hubgame.jpeg")));
            }
        }

        [Fact]
        public void AHubThatGoesAwayIsReportedOffline()
        {
            Publish("abc", 3, "hubgame");
            StartHub();
            using (var page = new Page())
            {
                Assert.True((bool)page.Call("handlers.checkHub", new { force = true }));
                hub.Stop();
                Assert.Equal("offline", (string)page.Fail("handlers.screenshots", new { handlerId = "abc" })["data"]["reason"]);
                Assert.False((bool)page.WaitForEvent("app.hubStatusChanged")["online"]);
                Assert.False((bool)page.Call("app.getInfo")["hubOnline"]);
            }
        }

        // ---- the rules they rest on ----

        [Fact]
        public void TheHubEntryIsParsedDefensively()
        {
            var sha = new string('A', 63) + "f";
            var entry = HubClient.ParseHandler(new JObject
            {
                ["id"] = "abc", ["version"] = "7", ["coverImageId"] = 5,
                ["currentVersion"] = new JObject { ["version"] = 7.5, ["sha256"] = sha, ["sizeBytes"] = "12" },
                ["screenshots"] = new JArray(new JObject { ["imageId"] = "ok_1" }, new JObject { ["imageId"] = "../x" }, "s2", new JObject { ["imageId"] = 3 }),
            }.ToString());
            Assert.Equal(-1, entry.Version);
            Assert.Equal("", entry.CoverImageId);
            Assert.Equal(-1, entry.Package.Version);
            Assert.Equal(sha.ToLowerInvariant(), entry.Package.Sha256);
            Assert.Equal(12, entry.Package.SizeBytes);
            Assert.Equal(new[] { "ok_1" }, entry.ScreenshotIds);
            Assert.Equal("", HubClient.ParseHandler("{\"id\":\"abc\",\"currentVersion\":{\"sha256\":\"" + new string('a', 65) + "\"}}").Package.Sha256);
            Assert.Null(HubClient.ParseHandler("{\"id\":3}"));
            Assert.Null(HubClient.ParseHandler("[]"));
            Assert.Null(HubClient.ParseHandler("{\"id\":\"abc\"}").Package);
        }

        [Fact]
        public void OnlyPlainHubIdsReachTheHub()
        {
            Assert.True(HubClient.IsValidHubId("Abc123"));
            foreach (var id in new[] { null, "", "a/b", "..", "a b", "a_b", new string('a', 65) })
                Assert.False(HubClient.IsValidHubId(id));
        }

        [Fact]
        public void TheAnnouncedChecksumIsComparedInAnyCaseAndRequired()
        {
            string sha;
            using (var hash = System.Security.Cryptography.SHA256.Create())
                sha = HubClient.ToHex(hash.ComputeHash(File.ReadAllBytes(Publish("abc", 3, "hubgame"))));
            Meta("abc", new { currentVersion = new { sha256 = sha.ToUpperInvariant() } });
            Publish("def", 1, "other");
            Meta("def", new { currentVersion = new { sha256 = "not a checksum" } });
            StartHub();
            using (var page = new Page())
            {
                Assert.Equal("hubgame", (string)page.Call("handlers.install", new { handlerId = "abc" })["gameId"]);

                var error = page.Fail("handlers.install", new { handlerId = "def" });
                Assert.Equal("downloadFailed", (string)error["data"]["reason"]);
                Assert.Null(Installed(page, "other"));

                var unknown = page.Fail("handlers.install", new { handlerId = "nothere" });
                Assert.Equal(-32002, (int)unknown["code"]);
            }
        }

        [Fact]
        public void UpdateChecksFlagOnlyNewerVersionsAndKeepWhatWasLearnt()
        {
            Publish("abc", 3, "one");
            Publish("abc", 4, "one");
            Publish("def", 5, "two");
            StartHub();
            using (var page = new Page(InLibrary(("one", "abc", 3), ("two", "def", 5), ("three", "zzz", 1))))
            {
                page.Call("handlers.checkUpdates");
                Assert.False((bool)Summary(page, "two")["updateAvailable"]);
                Assert.Equal(5, (int)Summary(page, "two")["latestHandlerVersion"]);
                Assert.False((bool)Summary(page, "three")["updateAvailable"]);
                Assert.Null((int?)Summary(page, "three")["latestHandlerVersion"]);

                // The hub no longer knows abc: no update, and the version learnt before stays.
                Directory.Delete(Path.Combine(folder, "handlers", "abc"), true);
                page.Call("handlers.checkUpdates");
                Assert.False((bool)Summary(page, "one")["updateAvailable"]);
                Assert.Equal(4, (int)Summary(page, "one")["latestHandlerVersion"]);

                hub.Stop();
                Assert.Equal("offline", (string)page.Fail("handlers.checkUpdates")["data"]["reason"]);
                Assert.Equal(5, (int)Summary(page, "two")["latestHandlerVersion"]);
            }
        }

        [Fact]
        public void UpdateReplacesAHandlerInstalledUnderAnotherFileName()
        {
            Publish("abc", 2, "alpha");
            StartHub();
            using (var page = new Page(data =>
            {
                InLibrary(("alpha", "abc", 1))(data);
                File.Move(Path.Combine(data, "handlers", Name("alpha") + ".js"), Path.Combine(data, "handlers", "alpha.js"));
            }))
            {
                page.Call("handlers.update", new { gameId = "alpha" });
                Assert.Equal(2, (int)page.Call("library.list").Single(g => (string)g["id"] == "alpha")["handlerVersion"]);
            }
        }
    }
}
