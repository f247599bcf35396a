/*
 * Drives the profiles.* and session.* methods against a Page whose data folder holds my-game, its
 * empty executable, a saved library and any profile files given. Tests check the answers, events,
 * window state and profile JSON written to disk. The usual order is setup.open, an optional
 * profiles.load, setup.join for a device, then session.play. InSession runs that order, gives the
 * body the play answer and always finishes with End, which clears the static input lock and waits
 * for SetupSession.SessionRunning to fall. Static state outlives each test, so tests reset what
 * they change; the last tests call the summary, log and restart rules directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Session;
using Nucleus.Coop.Services.Setup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop.InputManagement;
using Nucleus.Gaming.Tools.GlobalWindowMethods;
using SharpDX.XInput;
using Xunit;
using static Nucleus.Coop.Tests.Page;

namespace Nucleus.Coop.Tests
{
    public class ProfilesSessionTests : IDisposable
    {
        private const string Id = "my-game";
        /// <summary>
        /// The device id setup.join uses to add the single keyboard as a player.
        /// </summary>
        private const string Kb = "kb:single";
        /// <summary>
        /// The GamepadGuid a saved keyboard player carries; profiles.list reports such players as
        /// keyboard.
        /// </summary>
        private const string KeyboardGuid = "10000000-1000-1000-1000-100000000000";

        private static string Exe => Path.Combine(Page.Data, "games", "game.exe");

        /// <summary>
        /// Profiles live in data/game profiles/my-game/ProfileN.json. N counts from 1 and is the
        /// profileId the methods take.
        /// </summary>
        private static string ProfileFile(int id) => Path.Combine(Page.Data, "game profiles", Id, "Profile" + id + ".json");

        /// <summary>my-game in the library, with its executable and the saved profiles given (Profile1...).</summary>
        private static Page WithGame(string extra = "", params object[] profiles) => new Page(data =>
        {
            // The handler and the saved library mirror the ones in LibraryTests, with game.exe
            // placed directly under games.
            File.WriteAllText(Path.Combine(data, "handlers", Id + ".js"),
                "Game.GUID = \"my-game\"; Game.GameName = \"My Game\"; Game.ExecutableName = \"game.exe\"; Game.MaxPlayers = 4;\n" + extra);
            Directory.CreateDirectory(Path.GetDirectoryName(Exe));
            File.WriteAllText(Exe, "");
            File.WriteAllText(Path.Combine(data, "userprofile.json"),
                new JObject { ["Games"] = new JArray(new JObject { ["GameGuid"] = Id, ["ExePath"] = Exe }) }.ToString());
            // The profiles folder is created even when no profiles are given;
            // AFailedLaunchLeavesNoHandlerRunning deletes it and puts a file in its place.
            Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile(1)));
            // Profiles are written in argument order as Profile1, Profile2 and so on. Each is
            // written through ToString, so a plain string such as "{ not json" lands in the file
            // as it is.
            for (int i = 0; i < profiles.Length; i++)
                File.WriteAllText(ProfileFile(i + 1), profiles[i].ToString());
        });

        /// <summary>A saved profile with its title, the players given and any other keys.</summary>
        private static JObject Profile(string title, JObject extra = null, params JObject[] players)
        {
            // The base keys of a saved profile. AutoPlay is off unless extra turns it on.
            var json = new JObject { ["Title"] = title, ["Notes"] = "", ["AutoPlay"] = new JObject { ["Enabled"] = false }, ["Data"] = new JArray(players) };
            // Merge lets extra replace a base key, as the auto-play test does with AutoPlay, or
            // add keys of its own.
            json.Merge(extra ?? new JObject());
            return json;
        }

        /// <summary>A player of a saved profile on a keyboard, or on an XInput pad.</summary>
        private static JObject Player(int id, string nickname, bool pad = false) => new JObject
        {
            ["PlayerID"] = id, ["Nickname"] = nickname, ["SteamID"] = 0, ["ScreenIndex"] = 0,
            ["GamepadGuid"] = pad ? Guid.NewGuid().ToString() : KeyboardGuid, ["IsXInput"] = pad, ["HIDDeviceID"] = new JArray()
        };

        /// <summary>
        /// Reads the profile file from disk again on every call.
        /// </summary>
        private static JObject Saved(int id) => JObject.Parse(File.ReadAllText(ProfileFile(id)));

        /// <summary>Opens my-game's setup, with Profile1 loaded if asked.</summary>
        private static Page Open(Page page, bool load = true)
        {
            // setup.open must come first: before it, the profile methods refuse with noSetup.
            page.Call("setup.open", new { gameId = Id });
            if (load)
                page.Call("profiles.load", new { profileId = 1 });
            return page;
        }

        /// <summary>
        /// xUnit disposes the test class after each test, so the pad state a test sets through
        /// Controller.SetState is cleared before the next one.
        /// </summary>
        public void Dispose() => Controller.SetState(0, null);

        /// <summary>
        /// Refusals carry their cause in data.reason, and the tests compare that name.
        /// </summary>
        private static string Reason(JObject error) => (string)error["data"]["reason"];

        /// <summary>Waits for the window to reach the state (the window manager applies it a moment later).</summary>
        private static void WindowBecomes(Page page, FormWindowState state) =>
            Eventually(() => (FormWindowState)page.Window.Invoke(new Func<object>(() => page.Window.WindowState)) == state, "the window is not " + state);

        /// <summary>The current settings, changed, sent back; returns the fields refused.</summary>
        private static string[] Save(Page page, Action<JObject> change)
        {
            // Reads the current settings, lets the test change them, then sends them all back.
            var settings = (JObject)page.Call("profiles.getSettings");
            change(settings);
            // The answer is a list of refusals, each naming its field; an empty list means the
            // settings were saved.
            return page.Call("profiles.saveSettings", settings).Select(e => (string)e["field"]).ToArray();
        }

        /// <summary>Opens my-game's setup, joins the keyboard and plays; the body runs in the session,
        /// which is ended afterwards whatever happens.</summary>
        private static JToken InSession(Page page, Action<JToken> body, bool waitRunning = true)
        {
            // An error from setup.get means no setup is open, so one is opened without loading a
            // profile. A setup that is already open is kept, together with its loaded profile.
            if (page.Send("setup.get")["error"] != null)
                Open(page, load: false);
            page.Call("setup.join", new { deviceId = Kb });
            // The play answer is taken before the session runs, while it may still be
            // initializing.
            var started = page.Call("session.play");
            try
            {
                // With waitRunning off, the body sees the session while it is still starting.
                if (waitRunning)
                    Eventually(() => (string)page.Call("session.get")["state"] == "running", "the session did not run");
                body(started);
            }
            finally
            {
                // End runs even when an assertion in the body throws, so no session is left
                // running into the next test.
                End(page);
            }

            // The state read after End, which callers use to check what the finished session left
            // behind.
            return page.Call("session.get");
        }

        private static void End(Page page)
        {
            // The lock is cleared first because a locked input refuses session.stop, as
            // LockedInputsHoldStopAndActionsButCutscenes shows.
            LockInputRuntime.IsLocked = false;
            if (SetupSession.SessionRunning)
                page.Send("session.stop");
            Eventually(() => !SetupSession.SessionRunning, "the session did not end");
        }

        // ---- the jobs: profiles ---------------------------------------------------------------

        [Fact]
        public void ListLoadAndUnload()
        {
            // Ann plays on an XInput pad and Bob on the keyboard.
            using (var page = WithGame("", Profile("Duo", null, Player(0, "Ann", pad: true), Player(1, "Bob"))))
            {
                Assert.Equal("noSetup", Reason(page.Fail("profiles.list")));
                page.Call("setup.open", new { gameId = Id });
                var profile = page.Call("profiles.list").Single();
                // The id is the file number, and the title comes from inside the file.
                Assert.Equal("1 Duo", profile["id"] + " " + profile["title"]);
                // Player, gamepad and keyboard-mouse counts are 2, 1 and 1 for this profile.
                Assert.Equal(new[] { 2, 1, 1 }, new[] { (int)profile["players"], (int)profile["gamepads"], (int)profile["keyboardMice"] });
                // Ann is reported as xInput because her IsXInput is set.
                Assert.Equal(new[] { "xInput", "keyboard" }, profile["playerList"].Select(p => (string)p["device"]));
                var s = page.Call("profiles.load", new { profileId = 1 });
                // Once loaded, the setup reports the profile as loaded, its id as 1 and a total of
                // 2, matching its two players.
                Assert.Equal("True 1 2", string.Join(" ", s["profile"]["loaded"], s["profile"]["profileId"], s["profile"]["total"]));
                // A profile number with no file gives -32002.
                Assert.Equal(-32002, (int)page.Fail("profiles.load", new { profileId = 7 })["code"]);
                s = page.Call("profiles.unload");
                Assert.False((bool)s["profile"]["loaded"]);
            }
        }

        [Fact]
        public void DeleteRemovesTheProfile()
        {
            using (var page = WithGame("", Profile("Solo", null, Player(0, "Ann"))))
            {
                // Open loads Profile1 first, so deleting it also unloads it from the setup.
                Open(page).Call("profiles.delete", new { profileId = 1 });
                Assert.False(File.Exists(ProfileFile(1)));
                Assert.Empty(page.Call("profiles.list"));
                Assert.False((bool)page.Call("setup.get")["profile"]["loaded"]);
                // Deleting raises profiles.changed.
                Assert.NotEmpty(page.Events("profiles.changed"));
                Assert.Equal(-32002, (int)page.Fail("profiles.delete", new { profileId = 1 })["code"]);
            }
        }

        [Fact]
        public void GetSettingsReadsTheLoadedProfile()
        {
            // extra uses the stored key names; getSettings reports them under the client's names,
            // so CustomLayout_Hor becomes customLayoutHorizontalLines and AudioSettings.Custom
            // becomes customAudio.
            var extra = JObject.FromObject(new { Notes = "two screens", CustomLayout_Hor = 1, SplitDivColor = "Blue", AudioSettings = new { Custom = true } });
            var player = Player(0, "Ann");
            // A Steam id far beyond the range of an int, to check it comes back with every digit
            // intact.
            player["SteamID"] = 76561198000000042;
            player["PriorityClass"] = "High";
            using (var page = WithGame("", Profile("Duo", extra, player)))
            {
                // With no profile loaded, the settings are marked as new.
                Assert.True((bool)Open(page, load: false).Call("profiles.getSettings")["isNew"]);
                page.Call("profiles.load", new { profileId = 1 });
                var s = page.Call("profiles.getSettings");
                Assert.False((bool)s["isNew"]);
                Assert.Equal("Duo|two screens|1|True|Blue", string.Join("|", new[] { "title", "notes", "customLayoutHorizontalLines", "customAudio", "splitDividerColor" }.Select(k => s[k])));
                Assert.Contains("Blue", s["splitDividerColorChoices"].Select(c => (string)c["value"]));
                // The network choices start with Automatic.
                Assert.Equal("Automatic", (string)s["networkChoices"][0]["value"]);
                var slot = s["slots"].Single();
                // audioDevice falls back to Default when the player has none stored.
                Assert.Equal("Ann|76561198000000042|High|Default", string.Join("|", new[] { "nickname", "steamId", "priorityClass", "audioDevice" }.Select(k => slot[k])));
            }
        }

        [Fact]
        public void SaveSettingsWritesTheProfileOrRefuses()
        {
            using (var page = WithGame("", Profile("Duo", null, Player(0, "Ann"), Player(1, "Bob"))))
            {
                Open(page);
                Assert.Empty(Save(page, s => { s["title"] = "Trio"; s["customLayoutHorizontalLines"] = 2; s["slots"][0]["nickname"] = "Cat"; }));
                var saved = Saved(1);
                // The file is written under the stored names: Title, CustomLayout_Hor and
                // Data[0].Nickname.
                Assert.Equal("Trio 2 Cat", string.Join(" ", saved["Title"], saved["CustomLayout_Hor"], saved["Data"][0]["Nickname"]));
                // The list picks up the new title as well.
                Assert.Equal("Trio", (string)page.Call("profiles.list")[0]["title"]);
                // A refused value saves nothing, not even the values beside it.
                Assert.Equal(new[] { "customLayoutHorizontalLines" }, Save(page, s => { s["title"] = "Quartet"; s["customLayoutHorizontalLines"] = 6; }));
                // Both the file and the settings read back still hold Trio.
                Assert.Equal("Trio", (string)Saved(1)["Title"]);
                Assert.Equal("Trio", (string)page.Call("profiles.getSettings")["title"]);
                // A null slot keeps its stored values while the one after it is saved.
                Assert.Empty(Save(page, s => { s["slots"][0] = null; s["slots"][1]["nickname"] = "Dan"; }));
                // The first player keeps the Cat saved earlier, and the second gets Dan.
                Assert.Equal("Cat Dan", string.Join(" ", Saved(1)["Data"].Select(p => p["Nickname"])));
            }
        }

        // ---- the jobs: session ----------------------------------------------------------------

        [Fact]
        public void PlayStartsAndMinimizesTheWindow()
        {
            using (var page = WithGame())
            {
                Open(page, load: false);
                // With no player joined, play is refused as cannotPlay.
                Assert.Equal("cannotPlay", Reason(page.Fail("session.play")));
                InSession(page, started =>
                {
                    // The play answer is taken while the session is still initializing, and names
                    // the game.
                    Assert.Equal("initializing " + Id, started["state"] + " " + started["gameId"]);
                    Assert.NotNull((DateTime?)started["startedAt"]);
                    // The window minimizes shortly after play starts.
                    WindowBecomes(page, FormWindowState.Minimized);
                    Assert.True(SetupSession.SessionRunning);
                    // A second play while the session runs is refused.
                    Assert.Equal("sessionRunning", Reason(page.Fail("session.play")));
                }, waitRunning: false);
            }
        }

        [Fact]
        public void GetFollowsTheSession()
        {
            // A pad that plays no part is no instance.
            Controller.SetState(0, new State { Gamepad = new Gamepad { Buttons = 0x1000 } });
            using (var page = WithGame())
            {
                // Before any setup is open, the session state is none.
                Assert.Equal("none", (string)page.Call("session.get")["state"]);
                InSession(page, _ =>
                {
                    var s = page.Call("session.get");
                    Assert.Equal("running My Game", s["state"] + " " + s["gameName"]);
                    var instance = s["instances"].Single();
                    // Only the keyboard player became an instance, number 1; the pressed pad never
                    // joined.
                    Assert.Equal("1 keyboard", instance["playerNumber"] + " " + instance["devices"].Single());
                    // A running session with one instance has no restart refusal.
                    Assert.Null((string)s["restartRefusal"]);
                    Assert.NotEmpty(page.Events("session.changed"));
                });
                // After the session the state falls back to open, not none, because the setup
                // stays open.
                Assert.Equal("open", (string)page.Call("session.get")["state"]);
            }
        }

        [Fact]
        public void GetLogGathersTheSessionsLines()
        {
            using (var page = WithGame())
            {
                InSession(page, _ =>
                {
                    // Lines sent through the hook are parsed as they arrive: "ready" counts as
                    // success for player 2, and "crashed" as an error for instance 1.
                    GenericGameHandler.LogHook("Player 2 window is ready");
                    GenericGameHandler.LogHook("Instance 1 crashed");
                    var log = page.Call("session.getLog");
                    Assert.Equal(new[] { "success", "error" }, log.Select(e => (string)e["level"]));
                    Assert.Equal(new[] { 2, 1 }, log.Select(e => (int)e["playerNumber"]));
                    // Consecutive lines get consecutive seq numbers.
                    Assert.Equal((long)log[0]["seq"] + 1, (long)log[1]["seq"]);
                    // Both lines arrive together in one session.logAppended event.
                    Assert.Equal(2, page.WaitForEvent("session.logAppended")["entries"].Count());
                });
                // The log stays readable after the session, and takes no more lines.
                GenericGameHandler.LogHook?.Invoke("late line");
                // The late line, sent through the hook only if one is still set after End, is not
                // counted.
                Assert.Equal(2, page.Call("session.getLog").Count());
            }
        }

        [Fact]
        public void RunActionRunsAnAvailableAction()
        {
            using (var page = WithGame())
            {
                InSession(page, _ =>
                {
                    // The flag is cleared first, so seeing it set again proves that resetWindows
                    // ran. The action answers with the session state.
                    GlobalWindowMethods.ResetingWindows = false;
                    Assert.Equal("running", (string)page.Call("session.runAction", new { action = "resetWindows" })["state"]);
                    Eventually(() => GlobalWindowMethods.ResetingWindows, "the windows were not reset");
                    // shortcutsReminder is not offered in this session.
                    Assert.Equal("notAvailable", Reason(page.Fail("session.runAction", new { action = "shortcutsReminder" })));
                });
                // After the session, actions are refused as noSession.
                Assert.Equal("noSession", Reason(page.Fail("session.runAction", new { action = "toggleTopmost" })));
            }
        }

        [Fact]
        public void RestartInstanceRefusesWhatItCannotRestart()
        {
            using (var page = WithGame())
            {
                Assert.Equal("noSession", Reason(page.Fail("session.restartInstance", new { playerNumber = 1 })));
                InSession(page, _ =>
                {
                    // Only player 1 has an instance, so players 2 and 0 are refused with -32012.
                    Assert.Equal(-32012, (int)page.Fail("session.restartInstance", new { playerNumber = 2 })["code"]);
                    Assert.Equal(-32012, (int)page.Fail("session.restartInstance", new { playerNumber = 0 })["code"]);
                    // Restarting player 1 answers with the session, whose only instance is still
                    // player 1.
                    Assert.Equal(1, (int)page.Call("session.restartInstance", new { playerNumber = 1 })["instances"].Single()["playerNumber"]);
                });
            }
        }

        [Fact]
        public void StopEndsTheSessionAndKeepsItsSummary()
        {
            using (var page = WithGame())
            {
                Assert.Equal("noSession", Reason(page.Fail("session.stop")));
                var after = InSession(page, _ =>
                {
                    var closing = page.Call("session.stop");
                    // stop may answer while the session is still closing or after it is already
                    // open again, so both are accepted.
                    Assert.Contains((string)closing["state"], new[] { "closing", "open" });
                    Eventually(() => !SetupSession.SessionRunning, "the session did not end");
                });
                Assert.Equal("open", (string)after["state"]);
                // The window comes back to normal once the session ends.
                WindowBecomes(page, FormWindowState.Normal);
                var summary = after["lastSession"];
                // The summary keeps the game id, the fact that the game launched, and the keyboard
                // device of the single player.
                Assert.Equal(Id + " True keyboard", string.Join(" ", summary["gameId"], summary["launched"], summary["players"].Single()["devices"].Single()["kind"]));
                Assert.True((DateTime)summary["endedAt"] >= (DateTime)summary["startedAt"]);
                // A session that ended cleanly leaves no error.
                Assert.Null((string)after["error"]);
                // The setup is fresh again: its players went with the session.
                Assert.Empty(page.Call("setup.get")["players"]);
            }
        }

        // ---- the rules ------------------------------------------------------------------------

        [Fact]
        public void ListCountsEachPlayerInNumberOrderAndKeepsAnUnreadableFile()
        {
            var combo = Player(0, "Cid");
            combo["GamepadGuid"] = "";
            combo["HIDDeviceID"] = new JArray("a", "", "b");
            var pad = Player(1, "Ann", pad: true);
            // Guests holds a comma list with an empty item; "x,,y" counts 2 guests, so empty items
            // are dropped.
            pad["Guests"] = new JObject { ["GUIDS"] = "x,,y" };
            // The second profile file is not valid JSON.
            using (var page = WithGame("", Profile("Mixed", null, pad, combo), "{ not json"))
            {
                Open(page, load: false);
                var list = page.Call("profiles.list");
                var players = list[0]["playerList"];
                // Players are listed by PlayerID, not by file order: Cid (0) comes before Ann (1).
                Assert.Equal(new[] { "Cid", "Ann" }, players.Select(p => (string)p["nickname"]));
                // Cid has no GamepadGuid but has raw HID device ids, which makes Cid a rawCombo
                // player.
                Assert.Equal(new[] { "rawCombo", "xInput" }, players.Select(p => (string)p["device"]));
                Assert.Equal(2, (int)players[1]["guests"]);
                // The rawCombo player counts as the keyboard-mouse and Ann as the gamepad.
                Assert.Equal(new[] { 1, 1 }, new[] { (int)list[0]["gamepads"], (int)list[0]["keyboardMice"] });
                // The unreadable file still gets an entry, id 2 with 0 players, and its notes are
                // filled in.
                Assert.Equal("2 0", list[1]["id"] + " " + list[1]["players"]);
                Assert.NotEmpty((string)list[1]["notes"]);
                // Loading the unreadable profile is refused as profileInvalid.
                Assert.Equal("profileInvalid", Reason(page.Fail("profiles.load", new { profileId = 2 })));
            }
        }

        [Fact]
        public void SaveSettingsRefusesEachValueOutsideItsRules()
        {
            using (var page = WithGame("", Profile("Duo", null, Player(0, "Ann"))))
            {
                Open(page);
                var refused = Save(page, s =>
                {
                    // Refused values: 6 horizontal and -1 vertical lines, Teal as divider colour,
                    // an unknown adapter and resolution, a slash in the nickname, and 123 as a
                    // Steam id.
                    s.Merge(JObject.FromObject(new { customLayoutHorizontalLines = 6, customLayoutVerticalLines = -1,
                        splitDividerColor = "Teal", network = "no such adapter", mergerResolution = "big" }));
                    ((JObject)s["slots"][0]).Merge(JObject.FromObject(new { nickname = "a/b", steamId = "123" }));
                });
                // Every refusal is listed, in this order, with slot fields prefixed by slots.
                Assert.Equal(new[] { "customLayoutHorizontalLines", "customLayoutVerticalLines",
                    "splitDividerColor", "network", "mergerResolution", "slots.nickname", "slots.steamId" }, refused);
                // An output that isn't there is refused before any other rule runs.
                Assert.Equal(new[] { "slots.audioDevice" }, Save(page, s => { s["title"] = "x"; s["customLayoutHorizontalLines"] = 9; s["slots"][0]["audioDevice"] = "gone"; }));
            }
        }

        [Fact]
        public void SaveSettingsLetsAStoredValueStandAndKeepsALockedSteamId()
        {
            // CustomLayout_Hor is stored as 9, a value saveSettings refuses when it is sent, yet
            // saving other fields keeps it.
            var extra = JObject.FromObject(new { CustomLayout_Hor = 9 });
            var player = Player(0, "Ann");
            player["SteamID"] = 76561198000000001;
            // The handler fixes the players' Steam ids, so the slot's Steam id is locked.
            using (var page = WithGame("Game.UseHandlerSteamIds = true; Game.PlayerSteamIDs = ['76561198000000001'];", Profile("Old", extra, player)))
            {
                Open(page);
                Assert.True((bool)page.Call("profiles.getSettings")["slots"][0]["steamIdLocked"]);
                // The changed Steam id is ignored without a refusal, and the locked one stays.
                Assert.Empty(Save(page, s => { s["title"] = "New"; s["slots"][0]["steamId"] = "76561198000000002"; }));
                var saved = Saved(1);
                Assert.Equal("New 9 76561198000000001", string.Join(" ", saved["Title"], saved["CustomLayout_Hor"], saved["Data"][0]["SteamID"]));
            }
        }

        [Fact]
        public void CutscenesMuteAudioOnlyExcludesTheOtherCutscenesModes()
        {
            using (var page = WithGame("", Profile("Duo", new JObject { ["Cts_MuteAudioOnly"] = true }, Player(0, "Ann"))))
            {
                Open(page);
                // With MuteAudioOnly stored on, turning on cutscenesUnfocus is refused.
                Assert.Equal(new[] { "cutscenesUnfocus" }, Save(page, s => s["cutscenesUnfocus"] = true));
                // Turning MuteAudioOnly off is accepted.
                Assert.Empty(Save(page, s => s["cutscenesMuteAudioOnly"] = false));
                // Turning it back on together with KeepAspectRatio refuses MuteAudioOnly.
                Assert.Equal(new[] { "cutscenesMuteAudioOnly" }, Save(page, s => { s["cutscenesMuteAudioOnly"] = true; s["cutscenesKeepAspectRatio"] = true; }));
            }
        }

        [Fact]
        public void NewProfileSettingsWriteNoFile()
        {
            using (var page = WithGame())
            {
                Open(page, load: false);
                // Settings for a new profile are accepted but only held in memory: no Profile1
                // file appears.
                Assert.Empty(Save(page, s => { s["title"] = "Fresh"; s["splitDivider"] = true; }));
                Assert.False(File.Exists(ProfileFile(1)));
            }
        }

        [Fact]
        public void AProfileThatAutoPlaysStartsOnceItsPlayersAreIn()
        {
            // The saved profile has AutoPlay on, and Open loads it.
            using (var page = Open(WithGame("", Profile("Auto", new JObject { ["AutoPlay"] = new JObject { ["Enabled"] = true } }, Player(0, "Ann")))))
            {
                Assert.False(SetupSession.SessionRunning);
                try
                {
                    // Joining the profile's one player is enough for play to start by itself.
                    page.Call("setup.join", new { deviceId = Kb });
                    Eventually(() => (string)page.Call("session.get")["state"] != "open", "the profile did not play by itself");
                    WindowBecomes(page, FormWindowState.Minimized);
                }
                finally
                {
                    // End stops the session that started by itself.
                    End(page);
                }
            }
        }

        [Fact]
        public void LockedInputsHoldStopAndActionsButCutscenes()
        {
            using (var page = WithGame())
            {
                InSession(page, _ =>
                {
                    // The lock is static; End clears it after the body.
                    LockInputRuntime.IsLocked = true;
                    Assert.Equal("inputsLocked", Reason(page.Fail("session.stop")));
                    Assert.Equal("inputsLocked", Reason(page.Fail("session.runAction", new { action = "toggleTopmost" })));
                    page.Call("session.runAction", new { action = "cutscenesMode" });
                    // cutscenesMode still runs under the lock, and the session stays running.
                    Assert.Equal("running", (string)page.Call("session.get")["state"]);
                });
            }
        }

        [Fact]
        public void SummaryListsPlayersDevicesAndCapsErrors()
        {
            // Two devices share the id p, and Ann's device ids include gone, which no device has.
            var snapshot = new SetupSnapshot
            {
                Devices = { new SetupDevice { Id = "p", Kind = DeviceKind.XInput, Name = "Pad" }, new SetupDevice { Id = "p", Kind = DeviceKind.Sdl, Name = "Twin" },
                    new SetupDevice { Id = "k", Kind = DeviceKind.Keyboard, Name = "Keys" } },
                Players =
                {
                    new SetupPlayer { Number = 2, Nickname = " ", DeviceIds = { "k" } },
                    new SetupPlayer { Number = 1, Nickname = "Ann", DeviceIds = { "gone", "p" }, GuestDeviceIds = { "k" } }
                }
            };
            var players = SessionSummaryBuilder.Players(snapshot);
            // Players come back sorted by number.
            Assert.Equal(new[] { 1, 2 }, players.Select(p => p.Number));
            // p resolves to the first device with that id, Pad; gone is skipped; the guest device
            // k follows.
            Assert.Equal(new[] { "Pad", "Keys" }, players[0].Devices.Select(d => d.Name));
            // Own devices come first, then guest devices with Guest set.
            Assert.Equal(new[] { false, true }, players[0].Devices.Select(d => d.Guest));
            // A blank nickname becomes null.
            Assert.Null(players[1].Nickname);

            var start = DateTime.UtcNow;
            // Thirty entries, with errors at the even seq numbers: 15 errors.
            var log = Enumerable.Range(0, 30).Select(i => new SessionLogEntry { Seq = i, Level = i % 2 == 0 ? SessionLogLevel.Error : SessionLogLevel.Info }).ToList();
            // An end time earlier than the start is raised to the start, and a blank error text
            // becomes null.
            var summary = SessionSummaryBuilder.Build(Id, "My Game", start, start.AddSeconds(-1), false, players, "  ", log);
            Assert.Equal(start, summary.EndedAt);
            Assert.Null(summary.Error);
            Assert.Equal(15, summary.ErrorCount);
            // Every error is kept, in seq order 0, 2 and so on up to 28.
            Assert.Equal(Enumerable.Range(0, 15).Select(i => (long)i * 2), summary.Errors.Select(e => e.Seq));
            summary = SessionSummaryBuilder.Build(Id, "", start, start, true, players, null, log.Concat(log));
            // With the log doubled, 30 errors are counted but only MaxErrors are kept.
            Assert.Equal(SessionSummaryBuilder.MaxErrors, summary.Errors.Count);
            Assert.Equal(30, summary.ErrorCount);
        }

        /// <summary>
        /// Collects every emitted payload under a lock.
        /// </summary>
        private sealed class Sent : IBridgeEvents
        {
            public readonly List<object> Events = new List<object>();

            public void Emit<TEvent>(TEvent payload) where TEvent : class
            {
                lock (Events)
                    Events.Add(payload);
            }
        }

        [Fact]
        public void SessionLogReadsLevelsAndPlayersAndKeepsTheLatestLines()
        {
            // An error outweighs the words of success; a warning those of nothing.
            Assert.Equal(new[] { SessionLogLevel.Error, SessionLogLevel.Warning, SessionLogLevel.Info },
                new[] { "player 3 failed to finish", "could not find the window, retrying", "starting" }.Select(t => SessionLog.Parse(t).Level).ToArray());
            // "Instance #12" gives player 12.
            Assert.Equal(12, SessionLog.Parse("Instance #12 launched").PlayerNumber);
            // "player 0" gives no number: player numbers count from 1.
            Assert.Null(SessionLog.Parse("player 0 is the host").PlayerNumber);

            var events = new Sent();
            var log = new SessionLog(events);
            // Start hooks this log into GenericGameHandler.LogHook; other is created but never
            // started.
            log.Start();
            var other = new SessionLog(new Sent());
            // Capacity + 5 lines overflow the buffer by five.
            for (int i = 0; i < SessionLog.Capacity + 5; i++)
                GenericGameHandler.LogHook("line " + i);
            // A blank line is dropped.
            GenericGameHandler.LogHook("  ");
            var entries = log.Entries();
            Assert.Equal(SessionLog.Capacity, entries.Count);
            Assert.Equal("line 5", entries[0].Text);
            // Stopping sends what waits; another log's stop leaves the hook alone.
            other.Stop();
            // Stopping a log that was never started leaves the hook of the started log in place.
            Assert.NotNull(GenericGameHandler.LogHook);
            log.Stop();
            Assert.Null(GenericGameHandler.LogHook);
            // All Capacity + 5 lines reached the events, although the buffer kept fewer.
            Assert.Equal(SessionLog.Capacity + 5, events.Events.Cast<SessionLogAppended>().Sum(e => e.Entries.Count));
            log.Clear();
            log.Append("again");
            // Clear empties the entries, but seq keeps counting from 1 across it: Capacity + 5
            // lines, the blank one skipped, then "again" gets Capacity + 6.
            Assert.Equal(SessionLog.Capacity + 6, log.Entries().Single().Seq);
        }

        [Fact]
        public void RestartRefusalsComeInTheirOrder()
        {
            // Each refusal hides the ones after it; a game that can't restart its instances may still
            // relaunch them by itself.
            Assert.Equal(new[] { "noSession", "notReady", "busy", "notSupported", "notSupported", null, null }, new[]
            {
                InstanceRestart.RefusalNow(false, false, true, true, true, false), InstanceRestart.RefusalNow(true, false, true, true, true, false),
                InstanceRestart.RefusalNow(true, true, true, true, true, false), InstanceRestart.RefusalNow(true, true, false, true, false, false),
                InstanceRestart.RefusalNow(true, true, false, false, true, false), InstanceRestart.RefusalNow(true, true, false, false, true, true),
                InstanceRestart.RefusalNow(true, true, false, false, false, false)
            });
            // Known reasons map to error kinds: busy is a conflict, and unknown text is internal.
            Assert.Equal(BridgeErrorKind.Conflict, InstanceRestart.Refusal("busy").Kind);
            Assert.Equal(BridgeErrorKind.Internal, InstanceRestart.Refusal("engine said no").Kind);
            Assert.False(InstanceRestart.Crashed(InstanceRestart.Stage(InstanceStage.Exited, true), true));
        }

        [Fact]
        public void AFreshSetupStartsFromTheSettingsOfANewProfile()
        {
            using (var page = WithGame("", Profile("Grid", JObject.FromObject(new { CustomLayout_Hor = 2, CustomLayout_Ver = 1 }), Player(0, "Ann"))))
            {
                // Unloading falls back to the settings of a new profile, so the stored grid of 2
                // and 1 reads 0 0.
                Open(page).Call("profiles.unload");
                var s = page.Call("profiles.getSettings");
                Assert.Equal("0 0", s["customLayoutHorizontalLines"] + " " + s["customLayoutVerticalLines"]);
                page.Call("setup.join", new { deviceId = Kb });
                // An empty audioDeviceId gives the keyboard player default audio before the setup
                // is closed.
                page.Call("setup.setPlayerAudio", new { playerId = Kb, audioDeviceId = "" });
                page.Call("setup.close");
                // The next setup plays with the default audio, and saves it so.
                Open(page, load: false).Call("setup.setSaveProfileOnLaunch", new { enabled = true });
                // With save on launch on and nothing loaded, playing writes a new Profile2.
                InSession(page, _ => { });
                var audio = Saved(2)["AudioSettings"];
                // The fresh setup saved default audio: Custom off and no per-instance outputs.
                Assert.False((bool)audio["Custom"]);
                Assert.Empty(audio["Instances"]);
            }
        }

        [Fact]
        public void SessionPlayersAreNumberedInOrder()
        {
            Controller.SetState(0, new State { Gamepad = new Gamepad { Buttons = 0x1000 } });
            using (var page = WithGame())
            {
                // The pad joins first as player 1; InSession keeps this open setup and adds the
                // keyboard as player 2.
                Open(page, load: false).Call("setup.join", new { deviceId = "xinput:0" });
                InSession(page, _ =>
                {
                    // The engine restarts the instance of player 2 (its player id 1), and only that one shows it.
                    GlobalWindowMethods.RestartingPlayerId = 1;
                    var stages = page.Call("session.get")["instances"].Select(i => (string)i["stage"]).ToList();
                    // Reset right away, before the assertion, so the static flag can't outlive the
                    // read.
                    GlobalWindowMethods.RestartingPlayerId = -1;
                    // Only the second instance shows restarting.
                    Assert.Equal(new[] { false, true }, stages.Select(stage => stage == "restarting"));
                });
            }
        }

        [Fact]
        public void AFailedLaunchLeavesNoHandlerRunning()
        {
            using (var page = WithGame())
            {
                // The game's profiles folder is a file, so the launch can't save the profile.
                Directory.Delete(Path.GetDirectoryName(ProfileFile(1)));
                // A file now takes the folder's name, so saving the profile at launch fails.
                File.WriteAllText(Path.GetDirectoryName(ProfileFile(1)), "");
                Open(page, load: false).Call("setup.setSaveProfileOnLaunch", new { enabled = true });
                page.Call("setup.join", new { deviceId = Kb });
                // The failed launch is reported as launchFailed.
                Assert.Equal("launchFailed", Reason(page.Fail("session.play")));
                // Hot reload applies a handler change again.
                File.WriteAllText(Path.Combine(Page.Data, "handlers", "other.js"), "Game.GUID = \"other\"; Game.GameName = \"Other\";");
                // After the failed launch, the handler watcher still works: a new script raises
                // handlers.changed with its id.
                Assert.Equal("other", (string)page.WaitForEvent("handlers.changed")["gameIds"].Single());
            }
        }

        [Fact]
        public void PlayersTakeTheIdentityOfTheirPlace()
        {
            Controller.SetState(0, new State { Gamepad = new Gamepad { Buttons = 0x1000 } });
            using (var page = WithGame())
            {
                // Player 1's nickname comes from the settings players.
                page.Call("settings.setPlayers", new { players = new[] { new { number = 1, nickname = "Ann" } } });
                Open(page, load: false).Call("setup.setSaveProfileOnLaunch", new { enabled = true });
                page.Call("setup.join", new { deviceId = Kb });
                page.Call("setup.join", new { deviceId = "xinput:0" });
                // The identity is set on the pad, which joined second and is player 2.
                var s = page.Call("setup.setPlayerIdentity", new { playerId = "xinput:0", nickname = "Bob", steamId = "76561198000000042" });
                Assert.Equal("Ann Bob 76561198000000042", string.Join(" ", s["players"][0]["nickname"], s["players"][1]["nickname"], s["players"][1]["steamId"]));
                // A nickname set once the player is placed reaches it at launch.
                page.Call("settings.setPlayers", new { players = new[] { new { number = 1, nickname = "Cat" } } });
                // Cat, set in the settings after the keyboard joined, still reaches instance 1 at
                // launch.
                InSession(page, _ => Assert.Equal(new[] { "Cat", "Bob" }, page.Call("session.get")["instances"].Select(i => (string)i["nickname"])));
                // Save on launch writes both names into Profile1.
                Assert.Equal(new[] { "Cat", "Bob" }, Saved(1)["Data"].Select(p => (string)p["Nickname"]));
                // With that profile loaded, its players keep its identities, and one set in the
                // setup reaches the session and the profile.
                page.Call("settings.setPlayers", new { players = new[] { new { number = 1, nickname = "Eve" } } });
                // This time Open loads Profile1, which holds Cat and Bob.
                Open(page).Call("setup.join", new { deviceId = Kb });
                page.Call("setup.join", new { deviceId = "xinput:0" });
                s = page.Call("setup.setPlayerIdentity", new { playerId = "xinput:0", nickname = "Dan", steamId = "76561198000000043" });
                Assert.Equal("Dan 76561198000000043", string.Join(" ", s["players"][1]["nickname"], s["players"][1]["steamId"]));
                // The loaded profile keeps Cat for player 1 despite Eve in the settings, while Dan
                // from the setup replaces Bob.
                InSession(page, _ => Assert.Equal(new[] { "Cat", "Dan" }, page.Call("session.get")["instances"].Select(i => (string)i["nickname"])));
                // Dan and his Steam id reach the saved profile as well.
                Assert.Equal(new[] { "Cat", "Dan", "76561198000000043" }, Saved(1)["Data"].Select(p => (string)p["Nickname"]).Append((string)Saved(1)["Data"][1]["SteamID"]));
            }
        }
    }
}
