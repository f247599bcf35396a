/*
 * Exercises the game-setup service end to end: each test builds a data folder holding a handler
 * script, an executable and a library entry, opens my-game's setup through page calls, and checks
 * the snapshot each call returns or the reason a refused call carries. The pads are driven through
 * Controller's per-slot state, which is static, so every test starts and ends with no pad plugged
 * in. The later tests call the pure rule classes (SetupFlowRules, OptionsCodec, DeviceIds,
 * SnapshotMath) directly with hand-built inputs. A setup must be opened before any other setup
 * call, and a running session freezes its structure until it is stopped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Setup;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.InputManagement.Gamepads;
using SharpDX.XInput;
using Xunit;
using static Nucleus.Coop.Tests.Page;

namespace Nucleus.Coop.Tests
{
    /// <summary>
    /// xUnit creates a fresh instance for each test and disposes it afterwards, which is what lets
    /// Dispose clear the pads between tests.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// The handler's GUID and the library entry both use this id; open accepts it in any case.
        /// </summary>
        private const string Id = "my-game";
        /// <summary>
        /// The keyboard's device id, present in every snapshot without plugging anything in.
        /// </summary>
        private const string Kb = "kb:single";

        /// <summary>
        /// Tests delete this file to make the game-found check fail, so it is rebuilt for each new
        /// Page.
        /// </summary>
        private static string Exe => Path.Combine(Page.Data, "games", "game.exe");

        /// <summary>A program whose library holds my-game, with its executable, played by a handler
        /// with the extra script lines.</summary>
        private static Page WithGame(string extra = "") => new Page(data =>
        {
            // Only GUID, name, executable, four players and keyboard support are fixed; the extra
            // lines add options, steps or Steam ids per test.
            File.WriteAllText(Path.Combine(data, "handlers", Id + ".js"),
                "Game.GUID = \"my-game\"; Game.GameName = \"My Game\"; Game.ExecutableName = \"game.exe\"; Game.MaxPlayers = 4; Game.SupportsKeyboard = true;\n" + extra);
            // The folder must exist before the empty executable is written into it.
            Directory.CreateDirectory(Path.GetDirectoryName(Exe));
            File.WriteAllText(Exe, "");
            // The library entry ties the game id to the executable path, which is how setup finds
            // a game to open.
            File.WriteAllText(Path.Combine(data, "userprofile.json"),
                new JObject { ["Games"] = new JArray(new JObject { ["GameGuid"] = Id, ["ExePath"] = Exe }) }.ToString());
        });

        /// <summary>Opens my-game's setup with its screen split in four.</summary>
        private static JToken Open(Page page)
        {
            // Every other setup call needs an open setup; setLayout's snapshot is returned so
            // callers see four slots, indexed 0 to 3.
            page.Call("setup.open", new { gameId = Id });
            return page.Call("setup.setLayout", new { screenIndex = 0, layout = "grid" });
        }

        /// <summary>Plugs a pad in with a button held, so it has shown itself.</summary>
        private static void Pad(int slot) => Controller.SetState(slot, new State { Gamepad = new Gamepad { Buttons = 0x1000 } });

        /// <summary>
        /// Unplugs every slot so pads plugged by one test are never seen by the next.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < Controller.SlotCount; i++)
                Controller.SetState(i, null);
        }

        /// <summary>
        /// Refused calls carry a string reason under data; wrong ids and bad numbers are told apart
        /// by code instead.
        /// </summary>
        private static string Reason(JObject error) => (string)error["data"]["reason"];

        /// <summary>
        /// Works on any snapshot node with bounds: a screen, a slot or a player.
        /// </summary>
        private static Rectangle Box(JToken item) => new Rectangle((int)item["bounds"]["x"], (int)item["bounds"]["y"], (int)item["bounds"]["width"], (int)item["bounds"]["height"]);

        /// <summary>
        /// Every test here uses only the first screen.
        /// </summary>
        private static JToken Slot(JToken snapshot, int index) => snapshot["screens"][0]["slots"][index];

        private static bool CanPlay(JToken snapshot) => (bool)snapshot["flow"]["canPlay"];

        // ---- the jobs ---------------------------------------------------------------------

        [Fact]
        public void OpenGetAndClose()
        {
            using (var page = WithGame())
            {
                // An id that names nothing fails with -32006; the tests below keep that pattern
                // for devices, players, steps and outputs.
                Assert.Equal(-32006, (int)page.Fail("setup.open", new { gameId = "other" })["code"]);
                // Upper case here still matches the lowercase GUID.
                var opened = page.Call("setup.open", new { gameId = "MY-GAME" });
                Assert.Equal(Id, (string)opened["gameId"]);
                Assert.Equal("My Game", (string)opened["gameName"]);
                Assert.Contains(Kb, opened["devices"].Select(d => (string)d["id"]));
                Assert.Equal(Id, (string)page.Call("setup.get")["gameId"]);
                // Opening publishes setup.changed, so the page learns of the setup without asking.
                Assert.NotEmpty(page.Events("setup.changed"));
                page.Call("setup.close");
                // After close, get fails with noSetup rather than returning an empty snapshot.
                Assert.Equal("noSetup", Reason(page.Fail("setup.get")));
            }
        }

        [Fact]
        public void NextAndBackWalkTheSteps()
        {
            // One choice option gives the flow a second step, Options, after Players.
            using (var page = WithGame("Game.Options = [{ Key: 'mode', Name: 'Mode', List: ['Easy', 'Hard'], Value: 'Easy' }];"))
            {
                Open(page);
                // With no player yet, the Players step cannot be left.
                Assert.Equal("cannotGoNext", Reason(page.Fail("setup.next")));
                var players = page.Call("setup.join", new { deviceId = Kb });
                Assert.True((bool)players["flow"]["canGoNext"]);
                // Play stays off while a step is still ahead, even though the players are valid.
                Assert.False(CanPlay(players));
                var options = page.Call("setup.next");
                Assert.Equal(1, (int)options["flow"]["current"]);
                // Play turns on once the last step is reached.
                Assert.True(CanPlay(options));
                // Options is the last step here, so next is refused again.
                Assert.Equal("cannotGoNext", Reason(page.Fail("setup.next")));
                Assert.Equal(0, (int)page.Call("setup.back")["flow"]["current"]);
                // Back from step 0 is refused with its own reason, firstStep.
                Assert.Equal("firstStep", Reason(page.Fail("setup.back")));
            }
        }

        [Fact]
        public void SetLayoutDividesTheScreen()
        {
            using (var page = WithGame())
            {
                page.Call("setup.open", new { gameId = Id });
                // grid6 splits the screen into 2 rows by 3 columns, 6 slots.
                var screen = page.Call("setup.setLayout", new { screenIndex = 0, layout = "grid6" })["screens"][0];
                Assert.Equal("grid6", (string)screen["layout"]);
                Assert.Equal(2, (int)screen["rows"]);
                Assert.Equal(3, (int)screen["columns"]);
                Assert.Equal(6, screen["slots"].Count());
                // The union of all slot boxes equals the screen box, so the slots reach every edge
                // and go no further.
                Assert.Equal(Box(screen), screen["slots"].Select(Box).Aggregate(Rectangle.Union));
                // Only screen 0 exists, so index 5 is refused.
                Assert.Equal("invalidScreen", Reason(page.Fail("setup.setLayout", new { screenIndex = 5, layout = "grid" })));
            }
        }

        [Fact]
        public void JoinAssignAndUnassign()
        {
            using (var page = WithGame())
            {
                var s = Open(page);
                // Joining puts the player in the first free slot, 0, and marks both the slot and
                // the device with the player id.
                s = page.Call("setup.join", new { deviceId = Kb });
                Assert.Equal(Kb, (string)s["players"].Single()["id"]);
                Assert.Equal(Kb, (string)Slot(s, 0)["playerId"]);
                Assert.Equal(Kb, (string)s["devices"].Single(d => (string)d["id"] == Kb)["playerId"]);
                // Moving to slot 3 makes the player's bounds exactly that slot's bounds.
                s = page.Call("setup.assignToSlot", new { deviceId = Kb, screenIndex = 0, slotIndex = 3 });
                Assert.Equal(Box(Slot(s, 3)), Box(s["players"][0]));
                var slot1 = Box(Slot(s, 1));
                // assignAt picks the slot under a point; 5 pixels inside slot 1's corner lands in
                // slot 1.
                s = page.Call("setup.assignAt", new { deviceId = Kb, screenIndex = 0, x = slot1.X + 5, y = slot1.Y + 5 });
                Assert.Equal(Kb, (string)Slot(s, 1)["playerId"]);
                // The move frees slot 3; a player holds one slot at a time.
                Assert.Null((string)Slot(s, 3)["playerId"]);
                // Unassign removes the player altogether, not just its slot.
                s = page.Call("setup.unassign", new { deviceId = Kb });
                Assert.Empty(s["players"]);
                // Pad 3 was never plugged in, so it is no device of this setup.
                Assert.Equal(-32006, (int)page.Fail("setup.join", new { deviceId = "xinput:3" })["code"]);
            }
        }

        [Fact]
        public void AddAndRemoveAGuest()
        {
            Pad(0);
            Pad(1);
            // Two players per instance and the XInput hook are the handler setting under which
            // this test adds a guest.
            using (var page = WithGame("Game.PlayersPerInstance = 2; Game.Hook.XInputEnabled = true;"))
            {
                Open(page);
                page.Call("setup.join", new { deviceId = "xinput:0" });
                // The guest is recorded on both sides: in the player's guestDeviceIds and in the
                // device's guestOfPlayerId.
                var s = page.Call("setup.addGuest", new { playerId = "xinput:0", deviceId = "xinput:1" });
                Assert.Equal(new[] { "xinput:1" }, s["players"].Single()["guestDeviceIds"].Select(g => (string)g));
                Assert.Equal("xinput:0", (string)s["devices"].Single(d => (string)d["id"] == "xinput:1")["guestOfPlayerId"]);
                s = page.Call("setup.removeGuest", new { deviceId = "xinput:1" });
                Assert.Empty(s["players"].Single()["guestDeviceIds"]);
                // A guest's pad pulled out stays the guest, so it can still be removed.
                page.Call("setup.addGuest", new { playerId = "xinput:0", deviceId = "xinput:1" });
                // Unplugging pad 1 and refreshing would normally drop it; as a guest it stays
                // listed so removeGuest can still find it.
                Controller.SetState(1, null);
                page.Call("setup.refreshDevices");
                Assert.Empty(page.Call("setup.removeGuest", new { deviceId = "xinput:1" })["players"].Single()["guestDeviceIds"]);
            }
        }

        [Fact]
        public void ToggleExpandAndResize()
        {
            using (var page = WithGame())
            {
                Open(page);
                var s = page.Call("setup.join", new { deviceId = Kb });
                var slot = Box(Slot(s, 0));
                // A 2 by 2 grid lets a player expand.
                Assert.True((bool)s["players"][0]["canExpand"]);
                // Expanding from slot 0 takes in slot 1 as well; a second toggle returns exactly
                // to slot 0.
                s = page.Call("setup.toggleExpand", new { playerId = Kb });
                Assert.Equal(Rectangle.Union(slot, Box(Slot(s, 1))), Box(s["players"][0]));
                s = page.Call("setup.toggleExpand", new { playerId = Kb });
                Assert.Equal(slot, Box(s["players"][0]));
                // The step is read from the snapshot; resizing counts in these steps, not in
                // pixels.
                int step = (int)s["screens"][0]["resizeStepHeight"];
                s = page.Call("setup.resize", new { playerId = Kb, edge = "s", steps = 2 });
                // Growing the south edge by 2 steps adds 2 step heights: with a 54 step, a 540
                // high box becomes 648.
                Assert.Equal(slot.Height + 2 * step, Box(s["players"][0]).Height);
                // Zero steps fails with -32602, the code these tests get for a number out of
                // range, unlike the -32006 of an id that names nothing.
                Assert.Equal(-32602, (int)page.Fail("setup.resize", new { playerId = Kb, edge = "s", steps = 0 })["code"]);
                // xinput:0 never joined, so there is no such player to expand.
                Assert.Equal(-32006, (int)page.Fail("setup.toggleExpand", new { playerId = "xinput:0" })["code"]);
            }
        }

        [Fact]
        public void AutoFillAndClearAll()
        {
            // Pads 0 and 2 leave slot 1 empty, so autoFill must take the plugged slots and not a
            // count.
            Pad(0);
            Pad(2);
            using (var page = WithGame())
            {
                Open(page);
                var s = page.Call("setup.autoFill");
                // Ids are sorted before comparing; only who joined is checked, not the order.
                Assert.Equal(new[] { Kb, "xinput:0", "xinput:2" }, s["players"].Select(p => (string)p["id"]).OrderBy(i => i, StringComparer.Ordinal));
                Assert.True(CanPlay(s));
                // clearAll empties both the player list and every slot, and Play turns off again.
                s = page.Call("setup.clearAll");
                Assert.Empty(s["players"]);
                Assert.All(s["screens"][0]["slots"], slot => Assert.Null((string)slot["playerId"]));
                Assert.False(CanPlay(s));
            }
        }

        [Fact]
        public void SetOptionChoiceAndText()
        {
            // A listed option becomes a choice, an option with only a value becomes text.
            using (var page = WithGame("Game.Options = [{ Key: 'mode', Name: 'Mode', List: ['Easy', 'Hard'], Value: 'Easy' }, { Key: 'name', Name: 'Name', Value: 'Bob' }];"))
            {
                var s = Open(page);
                // The choice starts on the index of its default value, Easy at 0.
                Assert.Equal(0, (int)s["options"][0]["selectedIndex"]);
                Assert.Equal("Bob", (string)s["options"][1]["text"]);
                // Choosing index 1 selects Hard; the text edit then replaces Bob's value.
                s = page.Call("setup.setOptionChoice", new { key = "mode", index = 1 });
                Assert.Equal(1, (int)s["options"][0]["selectedIndex"]);
                s = page.Call("setup.setOptionText", new { key = "name", text = "Ann" });
                Assert.Equal("Ann", (string)s["options"][1]["text"]);
            }
        }

        [Fact]
        public void SelectStepItemOnACustomStep()
        {
            // The map option belongs to a custom step; the second item carries an image path.
            using (var page = WithGame("Game.CustomSteps = [{ Title: 'Map', Option: { Key: 'map', List: [{ Name: 'Dock' }, { Name: 'Hill', ImageUrl: 'img/Hill.png' }] } }];"))
            {
                Open(page);
                // A step's option is not listed among the general options.
                Assert.Empty(page.Call("setup.get")["options"]);
                page.Call("setup.join", new { deviceId = Kb });
                var s = page.Call("setup.next");
                // With no general options the flow is Players then the custom step, which sits at
                // index 1.
                Assert.Equal("custom", (string)s["flow"]["steps"][1]["kind"]);
                Assert.Equal("pickStepItem", (string)s["hint"]["code"]);
                // A step with no item chosen holds Play back and gives the page the pickStepItem
                // hint.
                Assert.False(CanPlay(s));
                s = page.Call("setup.selectStepItem", new { stepIndex = 0, itemIndex = 1 });
                Assert.Equal(1, (int)s["customSteps"][0]["selectedIndex"]);
                // The image path comes back under the game id and in lower case, so img/Hill.png
                // ends as /my-game/img/hill.png.
                Assert.EndsWith("/my-game/img/hill.png", (string)s["customSteps"][0]["items"][1]["imageUrl"]);
                Assert.True(CanPlay(s));
                // Only one custom step exists, so step 1 names nothing; item 2 is past the two
                // items and fails as a bad number.
                Assert.Equal(-32006, (int)page.Fail("setup.selectStepItem", new { stepIndex = 1, itemIndex = 0 })["code"]);
                Assert.Equal(-32602, (int)page.Fail("setup.selectStepItem", new { stepIndex = 0, itemIndex = 2 })["code"]);
            }
        }

        [Fact]
        public void SetPlayerIdentityAndAudio()
        {
            using (var page = WithGame())
            {
                Open(page);
                page.Call("setup.join", new { deviceId = Kb });
                // The nickname is trimmed, and both values land in the stored players read back
                // through settings.getPlayers.
                page.Call("setup.setPlayerIdentity", new { playerId = Kb, nickname = " Ann ", steamId = "76561198000000042" });
                var first = page.Call("settings.getPlayers")["players"][0];
                Assert.Equal("Ann", (string)first["nickname"]);
                Assert.Equal("76561198000000042", (string)first["steamId"]);
                // An empty output id turns on custom audio and gives the player the Default
                // output.
                var s = page.Call("setup.setPlayerAudio", new { playerId = Kb, audioDeviceId = "" });
                Assert.True((bool)s["customAudio"]);
                Assert.Equal("Default", (string)s["players"][0]["audioDeviceId"]);
                // An output that is not among the audio devices is refused as an id that names
                // nothing.
                Assert.Equal(-32006, (int)page.Fail("setup.setPlayerAudio", new { playerId = Kb, audioDeviceId = "no-such-output" })["code"]);
            }
        }

        [Fact]
        public void RunCheckAction()
        {
            using (var page = WithGame())
            {
                var s = Open(page);
                // A fresh setup lists the inputLock check.
                Assert.Contains("inputLock", s["checks"].Select(c => (string)c["id"]));
                // Its action saves misc.ignoreInputLockReminder, announced by settings.changed,
                // and the check leaves the list.
                s = page.Call("setup.runCheckAction", new { checkId = "inputLock" });
                Assert.DoesNotContain("inputLock", s["checks"].Select(c => (string)c["id"]));
                Assert.Contains(page.Events("settings.changed"), e => e["keys"].Any(k => (string)k == "misc.ignoreInputLockReminder"));
                // The devices check exists but has no action.
                Assert.Equal("noAction", Reason(page.Fail("setup.runCheckAction", new { checkId = "devices" })));
                // The inputLock check is gone now, so its id no longer names a check.
                Assert.Equal(-32006, (int)page.Fail("setup.runCheckAction", new { checkId = "inputLock" })["code"]);
                // Without the executable, the game-found action cannot act alone and answers
                // needsPicker.
                File.Delete(Exe);
                Assert.Equal("needsPicker", Reason(page.Fail("setup.runCheckAction", new { checkId = "gameFound" })));
            }
        }

        [Fact]
        public void SetUseApiIndexAndSaveProfileOnLaunch()
        {
            using (var page = WithGame())
            {
                Open(page);
                // Each toggle is echoed back in the snapshot, and turning it off is echoed as
                // well.
                Assert.True((bool)page.Call("setup.setUseApiIndex", new { enabled = true })["useApiIndex"]);
                Assert.True((bool)page.Call("setup.setSaveProfileOnLaunch", new { enabled = true })["saveProfileOnLaunch"]);
                Assert.False((bool)page.Call("setup.setUseApiIndex", new { enabled = false })["useApiIndex"]);
            }
        }

        [Fact]
        public void RefreshDevicesFindsPads()
        {
            using (var page = WithGame())
            {
                // Pad 1 is not plugged in when the setup opens.
                Assert.DoesNotContain("xinput:1", Open(page)["devices"].Select(d => (string)d["id"]));
                Pad(1);
                // A refresh finds the new pad as xInput and already revealed, since its button is
                // held.
                var pad = page.Call("setup.refreshDevices")["devices"].Single(d => (string)d["id"] == "xinput:1");
                Assert.Equal("xInput", (string)pad["kind"]);
                Assert.True((bool)pad["revealed"]);
                // Unplugged and refreshed, a pad that is nobody's guest drops out of the list.
                Controller.SetState(1, null);
                Assert.DoesNotContain("xinput:1", page.Call("setup.refreshDevices")["devices"].Select(d => (string)d["id"]));
            }
        }

        [Fact]
        public void APadPressedWhileTheSetupIsOpenShowsItself()
        {
            using (var page = WithGame())
            {
                Open(page);
                Pad(2);
                // Only events are read: the held button must reach the page through setup.changed
                // with no call made after plugging the pad in.
                Eventually(() => page.Events("setup.changed").Any(e => e["snapshot"]["devices"].Any(d => (string)d["id"] == "xinput:2" && (bool)d["revealed"])),
                    "the pad reaches the page without a command");
            }
        }

        [Fact]
        public void RumbleShakesAPadForAMoment()
        {
            Pad(0);
            using (var page = WithGame())
            {
                Open(page);
                var pad = GamepadState.Controllers[0];
                // Starting the motor at 1 means a later 0 can only come from the rumble running
                // and then stopping.
                pad.SetVibration(new Vibration { LeftMotorSpeed = 1 });
                page.Call("setup.rumble", new { deviceId = "xinput:0" });
                // The rumble runs at full speed, then stops by itself.
                Eventually(() => pad.Vibration.LeftMotorSpeed == 0, "the rumble did not stop");
                // The keyboard has no motor, so rumble is refused with a reason.
                Assert.Equal("rumbleNotSupported", Reason(page.Fail("setup.rumble", new { deviceId = Kb })));
            }
        }

        // ---- the rules --------------------------------------------------------------------

        [Fact]
        public void StructuralEditsAreRefusedWhileASessionRuns()
        {
            using (var page = WithGame())
            {
                Open(page);
                page.Call("setup.join", new { deviceId = Kb });
                // Play needs a joined player, hence the join just before.
                page.Call("session.play");
                try
                {
                    // SessionRunning is static, which is why the finally block must stop the
                    // session before anything else runs.
                    Assert.True(SetupSession.SessionRunning);
                    // Unassign, close and reopen all change the setup's structure and are refused
                    // while the session runs.
                    Assert.Equal("sessionRunning", Reason(page.Fail("setup.unassign", new { deviceId = Kb })));
                    Assert.Equal("sessionRunning", Reason(page.Fail("setup.close")));
                    Assert.Equal("sessionRunning", Reason(page.Fail("setup.open", new { gameId = Id })));
                }
                finally
                {
                    // Stop runs even when an assertion fails, so no later test starts with a
                    // session running.
                    page.Call("session.stop");
                    // The session ends asynchronously, so the flag is polled instead of read once.
                    Eventually(() => !SetupSession.SessionRunning, "the session did not end");
                }

                // Once stopped, a structural edit goes through again.
                page.Call("setup.join", new { deviceId = Kb });
            }
        }

        [Fact]
        public void FlowFollowsPlayersLayoutAndChecks()
        {
            using (var page = WithGame())
            {
                // No player means no Play, and session.play itself refuses with cannotPlay.
                Assert.False(CanPlay(Open(page)));
                Assert.Equal("cannotPlay", Reason(page.Fail("session.play")));
                // With no options or steps the Players step is the last one, so one player is
                // enough to play.
                Assert.True(CanPlay(page.Call("setup.join", new { deviceId = Kb })));
                // A new layout takes the screen's players off it.
                var s = page.Call("setup.setLayout", new { screenIndex = 0, layout = "vertical" });
                Assert.Empty(s["players"]);
                Assert.False(CanPlay(s));
                Assert.True(CanPlay(page.Call("setup.join", new { deviceId = Kb })));
                // A check in error stands between the players and play.
                File.Delete(Exe);
                // The executable is only noticed on the next snapshot, where checks[0] reports
                // error.
                s = page.Call("setup.get");
                Assert.Equal("error", (string)s["checks"][0]["state"]);
                Assert.False(CanPlay(s));
            }
        }

        [Fact]
        public void OptionEditsRefuseTheWrongKindAndHiddenKeys()
        {
            // The options have no names; their kind alone decides which edit each accepts.
            using (var page = WithGame("Game.Options = [{ Key: 'mode', List: ['Easy', 'Hard'], Value: 'Easy' }, { Key: 'name', Value: 'Bob' }];" +
                                       "Game.CustomSteps = [{ Title: 'Map', Option: { Key: 'map', List: [{ Name: 'Dock' }] } }];"))
            {
                Open(page);
                // A text option refuses a choice, and a choice option refuses text, each with its
                // own reason.
                Assert.Equal("notAChoice", Reason(page.Fail("setup.setOptionChoice", new { key = "name", index = 0 })));
                Assert.Equal("notAText", Reason(page.Fail("setup.setOptionText", new { key = "mode", text = "x" })));
                // Index 2 is past the two-item list.
                Assert.Equal(-32602, (int)page.Fail("setup.setOptionChoice", new { key = "mode", index = 2 })["code"]);
                // The step's map option cannot be edited as an option at all.
                Assert.Equal(-32006, (int)page.Fail("setup.setOptionText", new { key = "map", text = "x" })["code"]);
                // Null text is stored as an empty string.
                Assert.Equal("", (string)page.Call("setup.setOptionText", new { key = "name", text = (string)null })["options"][1]["text"]);
            }
        }

        [Fact]
        public void PlayerIdentityRules()
        {
            Pad(0);
            Pad(1);
            // One handler Steam id covers only the first player.
            using (var page = WithGame("Game.UseHandlerSteamIds = true; Game.PlayerSteamIDs = ['76561198000000001'];"))
            {
                Open(page);
                // The keyboard joins first, so it is the player the handler's id covers.
                foreach (var device in new[] { Kb, "xinput:0", "xinput:1" })
                    page.Call("setup.join", new { deviceId = device });
                // A nickname of only spaces trims to nothing and is refused.
                Assert.Equal("invalidNickname", Reason(page.Fail("setup.setPlayerIdentity", new { playerId = Kb, nickname = "  " })));
                // The handler's Steam ids lock the players they cover, and only those.
                Assert.Equal("steamIdLocked", Reason(page.Fail("setup.setPlayerIdentity", new { playerId = Kb, steamId = "76561198000000002" })));
                // A non-digit in the id makes it invalid.
                Assert.Equal("invalidSteamId", Reason(page.Fail("setup.setPlayerIdentity", new { playerId = "xinput:0", steamId = "7656119800000000x" })));
                // A player may save its own id again, not another player's.
                page.Call("setup.setPlayerIdentity", new { playerId = "xinput:0", steamId = "76561198000000002" });
                // Saving the same id twice for the same player succeeds.
                page.Call("setup.setPlayerIdentity", new { playerId = "xinput:0", steamId = "76561198000000002" });
                Assert.Equal("steamIdInUse", Reason(page.Fail("setup.setPlayerIdentity", new { playerId = "xinput:1", steamId = "76561198000000002" })));
                // An empty id clears the stored one; xinput:0 is the second stored player, read at
                // index 1.
                page.Call("setup.setPlayerIdentity", new { playerId = "xinput:0", steamId = "" });
                Assert.Equal("", (string)page.Call("settings.getPlayers")["players"][1]["steamId"]);
            }
        }

        [Fact]
        public void FlowRulesSkipLandAndStop()
        {
            // The first flag marks a step as shown and the second as having its item, as the
            // assertions below bear out: B is hidden and C lacks its item.
            var input = new FlowInput
            {
                PlayersValid = true,
                HasVisibleOptions = true,
                CustomSteps = new[] { new CustomStepState("A", true, true), new CustomStepState("B", false, false), new CustomStepState("C", true, false) }
            };
            var visible = SetupFlowRules.VisibleSteps(input);
            // A step that isn't required is left out; the others keep their index.
            Assert.Equal(new[] { "Players", "Options", "custom:0", "custom:2" }, visible.Select(s => s.ToString()));
            // A step that went away falls back to the nearest one before it.
            Assert.Equal(2, SetupFlowRules.IndexOf(visible, StepId.Custom(1)));
            // A last step without its item stops Play; Back never depends on it.
            var flow = SetupFlowRules.Compute(input, StepId.Custom(2));
            Assert.False(flow.CanPlay);
            // C is the last visible step, so Next is off as well as Play.
            Assert.False(flow.CanGoNext);
            // Back from C skips hidden B and lands on A, whether or not C has its item.
            Assert.Equal("custom:0", SetupFlowRules.Back(input, StepId.Custom(2)).ToString());
            // With PlayersValid left false, Next from Players gives null.
            Assert.Null(SetupFlowRules.Next(new FlowInput { HasVisibleOptions = true }, StepId.Players));
            // After a profile: outdated options first, then the first step without its item, else the last step.
            Assert.Equal("custom:2", SetupFlowRules.AfterProfileMatched(input).ToString());
            input.ProfileOptionsOutdated = true;
            Assert.Equal("Options", SetupFlowRules.AfterProfileMatched(input).ToString());
            // A lone step that has its item leaves nothing missing, so the last step is chosen,
            // which is that same step.
            Assert.Equal("custom:0", SetupFlowRules.AfterProfileMatched(new FlowInput { CustomSteps = input.CustomSteps.Take(1).ToList() }).ToString());
        }

        [Fact]
        public void OptionsCodecResolvesStoredValues()
        {
            // An empty list with a value makes a choice, an empty list without one a free list,
            // and no list text.
            var day = new GameOption { Key = "day", Value = DayOfWeek.Monday, List = new object[0] };
            var free = new GameOption { Key = "free", List = new object[0] };
            var text = new GameOption { Key = "text" };
            Assert.Equal(OptionKind.Choice, OptionsCodec.KindOf(day));
            Assert.Equal(OptionKind.FreeList, OptionsCodec.KindOf(free));
            Assert.Equal(OptionKind.Text, OptionsCodec.KindOf(text));
            // An enum option takes a name in any case, and nothing else from text.
            Assert.Equal((int)DayOfWeek.Friday, OptionsCodec.Resolve(day, "friday"));
            Assert.Null(OptionsCodec.Resolve(day, "someday"));

            var items = new List<object> { Item("Dock"), Item("Hill") };
            var map = new GameOption { Key = "map", List = items, Hidden = true };
            // A step item is found by its Name, whether given as a dictionary or as JSON text.
            Assert.Equal(1, OptionsCodec.Resolve(map, Item("Hill")));
            Assert.Equal(1, OptionsCodec.Resolve(map, "{ \"Name\": \"Hill\" }"));
            var numbers = new GameOption { Key = "n", List = new object[] { 1.0, 2.0 }, Value = 1.0 };
            // Number text is matched by value, so 2.0 finds index 1.
            Assert.Equal(1, OptionsCodec.Resolve(numbers, "2.0"));

            // A choice that matches nothing falls back to the default; a step option to nothing.
            Assert.Equal(1.0, OptionsCodec.Normalize(numbers, "7", out bool matched));
            Assert.False(matched);
            // A hidden step option with no match gets an empty string instead of a default.
            Assert.Equal("", OptionsCodec.Normalize(map, "Nowhere", out _));
            var values = new Dictionary<string, object> { ["map"] = "{\"Name\":\"Dock\"}" };
            // Merge returns only map here, though it also fills the absent n and text with their
            // defaults.
            Assert.Equal(new[] { "map" }, OptionsCodec.Merge(new[] { numbers, map, text }, values));
            // The stored JSON text is replaced by the list's own item object, not a copy.
            Assert.Same(items[0], values["map"]);
            Assert.Equal(1.0, values["n"]);
            Assert.Equal("", values["text"]);
        }

        /// <summary>
        /// Items are dictionaries with a Name, the shape Resolve compares by.
        /// </summary>
        private static IDictionary<string, object> Item(string name) => new Dictionary<string, object> { ["Name"] = name };

        [Fact]
        public void DeviceIdsKeysKindsAndNames()
        {
            // Repeats get #2 added, and a result that is already taken gets another: pad, pad#2,
            // then pad#2#2.
            Assert.Equal(new[] { "pad", "pad#2", "pad#2#2" }, DeviceIds.MakeUnique(new[] { "pad", "pad", "pad#2" }));
            // A raw mouse whose handle text is MouseHandleZero gets the fixed virtual-mouse key.
            Assert.Equal("virtual-mouse", DeviceIds.FallbackKey(InputType.RawMouse, 0, Guid.Empty, "MouseHandleZero"));
            Assert.Equal("rawkb:h1", DeviceIds.FallbackKey(InputType.RawCombo, 0, Guid.Empty, "h1"));
            // SDL keys carry the index when there is no handle.
            Assert.Equal("sdl:2", DeviceIds.FallbackKey(InputType.SDL3, 2, Guid.Empty, null));
            // Only the fifth flag set gives RawCombo; adding the fourth gives Keyboard instead.
            Assert.Equal(DeviceKind.RawCombo, DeviceIds.TemplateKind(false, false, false, false, true, 2));
            Assert.Equal(DeviceKind.Keyboard, DeviceIds.TemplateKind(false, false, false, true, true, 2));
            Assert.Equal(DeviceKind.DInput, DeviceIds.TemplateKind(false, true, true, true, false, 0));
            // A given name is trimmed and used as it is.
            Assert.Equal("Pad", DeviceIds.Name(InputType.XInput, 0, " Pad ", null));
            // Without a name, the HID path supplies the name, with the hex after vid_ and pid_
            // shown in upper case.
            var named = DeviceIds.Name(InputType.RawCombo, 0, null, @"\\?\HID#vid_046d&pid_c52b#7");
            Assert.Contains("046D", named);
            Assert.Contains("C52B", named);
            // Up comes before South, and A is reported as South.
            Assert.Equal(new[] { "Up", "South" }, DeviceIds.ButtonsOf(PadButtons.A | PadButtons.Up).Select(b => b.ToString()));
        }

        [Fact]
        public void SnapshotMathGridsStepsAndOccupants()
        {
            Assert.Equal((3, 2), SnapshotMath.Grid(UserScreenType.CustomLayout, 2, 1, 0));
            // Seven players fit a 3 by 3 grid in free ratio.
            Assert.Equal((3, 3), SnapshotMath.Grid(UserScreenType.FreeRatio, 0, 0, 7));
            // Zero players still yield a 1 by 1 grid, never an empty one.
            Assert.Equal((1, 1), SnapshotMath.Grid(UserScreenType.FreeRatio, 0, 0, 0));
            Assert.True(SnapshotMath.CanExpand(UserScreenType.Grid16, false));
            Assert.False(SnapshotMath.CanExpand(UserScreenType.Vertical, false));
            Assert.False(SnapshotMath.CanExpand(UserScreenType.FreeRatio, false));
            // The true flag turns expanding off even for a grid.
            Assert.False(SnapshotMath.CanExpand(UserScreenType.Grid, true));
            // Four players on a 1920 by 1080 grid give a 96 by 54 step, while three give
            // Size.Empty.
            Assert.Equal(new Size(96, 54), SnapshotMath.ResizeStep(UserScreenType.Grid, new Rectangle(0, 0, 1920, 1080), 4, false));
            // Free ratio with sixteen players steps by the whole 480 by 270 area.
            Assert.Equal(new Size(480, 270), SnapshotMath.ResizeStep(UserScreenType.FreeRatio, new Rectangle(0, 0, 480, 270), 16, false));
            Assert.Equal(Size.Empty, SnapshotMath.ResizeStep(UserScreenType.Grid, new Rectangle(0, 0, 1920, 1080), 3, false));
            var slot = new Rectangle(0, 0, 100, 100);
            // The empty rectangle is skipped, and the first rectangle that overlaps wins, index 1
            // before the exact match at 2.
            Assert.Equal(1, SnapshotMath.OccupantOf(slot, new[] { Rectangle.Empty, new Rectangle(50, 50, 100, 100), slot }));
            // A rectangle that only touches the slot's edge does not overlap it, so there is no
            // occupant and the result is -1.
            Assert.Equal(-1, SnapshotMath.OccupantOf(slot, new[] { new Rectangle(100, 0, 100, 100) }));
        }
    }
}
