/*
 * Runs the settings host end to end and then checks the rules it rests on in isolation. The first
 * group opens a Page whose setup callback receives the data folder and can write Nucleus.ini
 * there. Those tests then drive the settings.* calls and check replies, error codes and
 * settings.changed events. The second group calls SettingsValidator, PlayerIdentitiesRules,
 * HotkeyFormat, GamepadComboFormat and GamepadComboCapture directly, using the rules from
 * SettingsCatalog.Create and a fixed map of stored values. Gamepad input is either scripted
 * through IGamepadReader or set on controller slot 0 and cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Settings;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Localization;
using SharpDX.XInput;
using Xunit;
using static Nucleus.Coop.Tests.Page;

namespace Nucleus.Coop.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Sends the whole map as the "values" parameter. The reply is the error array, which is
        /// empty when the save was accepted.
        /// </summary>
        private static JToken Save(Page page, Dictionary<string, string> values) => page.Call("settings.setValues", new { values });

        /// <summary>
        /// Keeps the errors in their returned order, so assertions on the result also check which
        /// error comes first.
        /// </summary>
        private static List<string> Fields(JToken errors) => errors.Select(e => (string)e["field"]).ToList();

        /// <summary>
        /// Writes the given INI text as Nucleus.ini inside the folder handed to the Page setup
        /// callback.
        /// </summary>
        private static void Ini(string data, string text) => File.WriteAllText(Path.Combine(data, "Nucleus.ini"), text);

        // ---- The jobs, through the composition

        [Fact]
        public void GetSchemaListsTheSectionsFieldsAndGamepadButtons()
        {
            // A network adapter is stored that no current list can contain, so the schema has to
            // offer the stored value itself.
            using (var page = new Page(data => Ini(data, "[Misc]\nNetwork=Gone Adapter\n")))
            {
                var schema = page.Call("settings.getSchema");
                Assert.Equal(new[] { "general", "players", "gameFolders", "hotkeys", "gamepad", "audio", "layout" },
                    schema["sections"].Select(s => (string)s["id"]));
                // Keys come from every section at once; ToDictionary throws on a repeated key, so
                // this also proves keys are unique across sections.
                var fields = schema["sections"].SelectMany(s => s["fields"]).ToDictionary(f => (string)f["key"]);
                Assert.Equal("hotkey", (string)fields["hotkeys.closeApp"]["type"]);
                Assert.Equal("Ctrl+Q", (string)fields["hotkeys.closeApp"]["default"]);
                // Numeric limits arrive as JSON numbers, hence the double cast.
                Assert.Equal(5, (double)fields["layout.verticalLines"]["max"]);
                Assert.Contains("en", fields[SettingsCatalog.LanguageKey]["choices"].Select(c => (string)c["value"]));
                // A stored value missing from a dynamic list is offered, marked as not available.
                var network = fields["misc.network"]["choices"];
                Assert.Equal("Automatic", (string)network[0]["value"]);
                Assert.Equal(I18n.T("common.notAvailable", new { value = "Gone Adapter" }),
                    (string)network.Single(c => (string)c["value"] == "Gone Adapter")["label"]);
                // The schema lists 17 buttons, and value 4096 carries the default label "A".
                Assert.Equal(17, schema["gamepadButtons"].Count());
                Assert.Equal("A", (string)schema["gamepadButtons"].Single(b => (string)b["value"] == "4096")["label"]);
            }
        }

        [Fact]
        public void GetValuesReadsTheSettingsFile()
        {
            // The file keeps combos with commas ("Alt,Q", "1024,16"), while the calls expose them
            // joined by "+".
            using (var page = new Page(data => Ini(data,
                "[Hotkeys]\nCloseApp=Alt,Q\n[GamePadShortcuts]\nClose=1024,16\n[Layouts]\nVerticalLines=2\nHorizontalLines=x\n")))
            {
                var values = page.Call("settings.getValues");
                Assert.Equal("Alt+Q", (string)values["hotkeys.closeApp"]);
                Assert.Equal("1024+16", (string)values["gamepad.close"]);
                Assert.Equal("2", (string)values["layout.verticalLines"]);
                // A value that can't be read is "" instead of failing the whole call.
                Assert.Equal("", (string)values["layout.horizontalLines"]);
                // Every catalog entry gets a value, unreadable ones included, so the counts match.
                Assert.Equal(SettingsCatalog.Create().Count, values.Count());
            }
        }

        [Fact]
        public void AValidSaveIsReadBackAndAnnounced()
        {
            // SplitDiv is stored as "False", so the submitted "false" equals it once case is
            // ignored.
            using (var page = new Page(data => Ini(data, "[Layouts]\nSplitDiv=False\n")))
            {
                // " control + x " is trimmed around each part, and "control" is read as Ctrl,
                // which gives "Ctrl+X".
                var errors = Save(page, new Dictionary<string, string>
                {
                    ["hotkeys.closeApp"] = " control + x ",
                    ["gamepad.close"] = "16+1024",
                    ["layout.verticalLines"] = "2",
                    ["layout.splitDiv"] = "false", // unchanged: not written, not announced
                });
                Assert.Empty(errors);
                var values = page.Call("settings.getValues");
                Assert.Equal("Ctrl+X", (string)values["hotkeys.closeApp"]);
                Assert.Equal("16+1024", (string)values["gamepad.close"]);
                Assert.Equal("2", (string)values["layout.verticalLines"]);
                // Changed keys are announced in the order they were submitted, and the unchanged
                // splitDiv is left out.
                Assert.Equal(new[] { "hotkeys.closeApp", "gamepad.close", "layout.verticalLines" },
                    page.WaitForEvent("settings.changed")["keys"].Select(k => (string)k));
                // Saving the line count updates the runtime player limit at once; horizontal lines
                // are not set in this file and count as 0.
                Assert.Equal(3, App_Layouts.MaxPlayers); // (0 + 1) * (2 + 1)
            }
        }

        [Fact]
        public void AnInvalidSaveReturnsItsErrorsAndWritesNothing()
        {
            using (var page = new Page())
            {
                // The save is all or nothing: the valid closeApp value is dropped along with the
                // refused ones.
                var errors = Save(page, new Dictionary<string, string>
                {
                    ["hotkeys.closeApp"] = "Ctrl+X",
                    ["layout.verticalLines"] = "9",
                    ["nothing.here"] = "1",
                });
                // Errors follow submission order, and an unknown key is reported under its own
                // name.
                Assert.Equal(new[] { "layout.verticalLines", "nothing.here" }, Fields(errors));
                Assert.Equal(I18n.T("host.settings.errors.range", new { min = 0, max = 5 }), (string)errors[0]["message"]);
                // closeApp keeps the "" of a file that never held it, so nothing was written and
                // no event fired.
                Assert.Equal("", (string)page.Call("settings.getValues")["hotkeys.closeApp"]);
                Assert.Empty(page.Events("settings.changed"));
            }
        }

        [Fact]
        public void AnExclusiveRuleClashIsRefused()
        {
            using (var page = new Page())
            {
                // Turning on both assignment modes together breaks an exclusive rule. The error
                // goes on the first key only, and neither value is stored.
                var errors = Save(page, new Dictionary<string, string>
                {
                    ["players.assignGamepadsByIndex"] = "true",
                    ["players.assignGamepadsOnButtonPress"] = "true",
                });
                Assert.Equal(new[] { "players.assignGamepadsByIndex" }, Fields(errors));
                Assert.Equal(I18n.T("host.settings.rules.gamepadAssignment"), (string)errors[0]["message"]);
                Assert.Equal("false", (string)page.Call("settings.getValues")["players.assignGamepadsByIndex"]);
            }
        }

        [Fact]
        public void PlayersAreSavedAndARefusedNicknameIsNot()
        {
            using (var page = new Page())
            {
                // The nickname is trimmed before it is stored. An accepted call returns no errors
                // and announces the single key "players".
                Assert.Empty(page.Call("settings.setPlayers", new { players = new[] { new { number = 1, nickname = " Ann " } } }));
                Assert.Equal(new[] { "players" }, page.WaitForEvent("settings.changed")["keys"].Select(k => (string)k));
                // A request without a list is refused and announces nothing.
                Assert.Equal(-32602, (int)page.Fail("settings.setPlayers", new { })["code"]);
                Assert.Single(page.Events("settings.changed"));

                // The "/" makes this nickname refused. The error index is the row's place in the
                // submitted list (0), not the player number (2).
                var errors = page.Call("settings.setPlayers", new { players = new[] { new { number = 2, nickname = "Bob/2" } } });
                Assert.Equal("nickname", (string)errors.Single()["field"]);
                Assert.Equal(0, (int)errors.Single()["index"]);

                var players = page.Call("settings.getPlayers");
                // getPlayers always returns 32 rows, and a player without a nickname comes back as
                // "".
                Assert.Equal(32, players["players"].Count());
                Assert.Equal("Ann", (string)players["players"][0]["nickname"]);
                Assert.Equal("", (string)players["players"][1]["nickname"]);
                // Only accepted nicknames enter the history, so "Bob/2" is absent.
                Assert.Equal(new[] { "Ann" }, players["nicknameHistory"].Select(n => (string)n));
            }
        }

        [Fact]
        public void GameFoldersAreAddedAndRemovedAndAMissingOneIsRefused()
        {
            // This is the folder the setup callback creates under the page's data folder.
            string games = Path.Combine(Page.Data, "games");
            using (var page = new Page(data => Directory.CreateDirectory(Path.Combine(data, "games"))))
            {
                // Surrounding spaces and double quotes are stripped, so the stored path equals
                // games exactly.
                var added = page.Call("settings.addGameFolder", new { path = "  \"" + games + "\" " });
                Assert.Equal(games, (string)added["folders"].Single()["path"]);
                Assert.True((bool)added["folders"][0]["exists"]);
                // Adding a folder announces the single game-folders key.
                Assert.Equal(new[] { SettingsService.GameFoldersKey }, page.WaitForEvent("settings.changed")["keys"].Select(k => (string)k));
                Assert.Equal(games, (string)page.Call("settings.getGameFolders")["folders"][0]["path"]);

                // A folder that does not exist fails with -32008 and puts the path in
                // data.folderNotFound. A relative path is instead refused as invalid params
                // (-32602).
                var missing = page.Fail("settings.addGameFolder", new { path = games + "-gone" });
                Assert.Equal(-32008, (int)missing["code"]);
                Assert.Equal(games + "-gone", (string)missing["data"]["folderNotFound"]);
                Assert.Equal(-32602, (int)page.Fail("settings.addGameFolder", new { path = "games" })["code"]);

                // Removing a folder returns the updated list, which is empty here.
                Assert.Empty(page.Call("settings.removeGameFolder", new { path = games })["folders"]);
            }
        }

        [Fact]
        public void CaptureWithoutAPadIsRefused()
        {
            using (var page = new Page())
            {
                // With no pad state set, the capture is refused at once with -32011 instead of
                // waiting for input.
                var error = page.Fail("settings.captureGamepadCombo", new { buttons = 2 });
                Assert.Equal(-32011, (int)error["code"]);
                Assert.Equal("noGamepad", (string)error["data"]["reason"]);
            }
        }

        [Fact]
        public async Task CaptureReturnsThePressedCombo()
        {
            using (var page = new Page())
            {
                // Slot 0 starts with nothing pressed, so the capture sees a release before the
                // combo begins.
                Controller.SetState(0, new State());
                try
                {
                    // The call blocks until a combo is complete, so it runs on another task while
                    // this thread changes the pad state.
                    var capture = Task.Run(() => page.Call("settings.captureGamepadCombo", new { buttons = 2 }));
                    // The pauses let the capture poll the released state first, then A alone, then
                    // A together with the right trigger.
                    Thread.Sleep(300);
                    Controller.SetState(0, new State { Gamepad = new Gamepad { Buttons = 4096 } });
                    Thread.Sleep(100);
                    Controller.SetState(0, new State { Gamepad = new Gamepad { Buttons = 4096, RightTrigger = 255 } });
                    // A fully pressed right trigger shows as 9999, and buttons are listed in press
                    // order: A, then the trigger.
                    Assert.Equal("4096+9999", (string)await capture);
                }
                finally
                {
                    // Clearing the state in finally means a failed assertion cannot leave a pad
                    // connected for later tests.
                    Controller.SetState(0, null);
                }
            }
        }

        [Fact]
        public void AHotkeySaveDrawsTheKeyboardReminderAgain()
        {
            using (var page = new Page())
            {
                string keyboard = Path.Combine(NucleusPaths.Shortcuts, "KbShortcutsReminder.jpeg");
                // The reminders drawn at start are recorded last; then the keyboard one is removed.
                Eventually(() => File.Exists(Path.Combine(NucleusPaths.Shortcuts, "ShortcutsReminder.language")), "the reminders were not drawn at start");
                Assert.True(File.Exists(Path.Combine(NucleusPaths.Shortcuts, "XShortcutsReminder.jpeg")));
                File.Delete(keyboard);

                // Saving any hotkey, here topMost, must redraw the deleted keyboard reminder.
                Assert.Empty(Save(page, new Dictionary<string, string> { ["hotkeys.topMost"] = "Alt+T" }));
                // A whole JPEG: its start and end markers.
                Eventually(() => File.Exists(keyboard) && File.ReadAllBytes(keyboard) is byte[] b && b.Length > 4
                    && b[0] == 0xFF && b[1] == 0xD8 && b[b.Length - 2] == 0xFF && b[b.Length - 1] == 0xD9, "the keyboard reminder was not drawn again");
            }
        }

        // ---- The rules the jobs rest on

        private static SettingRule Rule(string key) => SettingsCatalog.Create().Single(d => d.Field.Key == key).Rule;

        [Fact]
        public void NormalizeChecksEachTypeAndPassesAnUnchangedValue()
        {
            string error;
            // Normalize returns the cleaned value. On a refusal it returns the stored value (the
            // third argument) and sets error.
            var toggle = Rule("layout.splitDiv");
            // Booleans are matched without case and written in lower case. "yes" is not a boolean.
            Assert.Equal("true", SettingsValidator.Normalize(toggle, "TRUE", "false", out error));
            Assert.Equal("false", SettingsValidator.Normalize(toggle, "yes", "false", out error));
            Assert.Equal(I18n.T("host.settings.errors.boolean"), error);

            var lines = Rule("layout.verticalLines");
            // Integers are trimmed before parsing, and a clean result leaves error null.
            Assert.Equal("3", SettingsValidator.Normalize(lines, " 3 ", "1", out error));
            Assert.Null(error);
            Assert.Equal("1", SettingsValidator.Normalize(lines, "x", "1", out error));
            Assert.Equal(I18n.T("host.settings.errors.integer"), error);
            // The stored value passes unchecked, so a form sent back whole is not refused.
            Assert.Equal("9", SettingsValidator.Normalize(lines, "9", "9", out error));
            Assert.Null(error);

            // Choices must match exactly: "Dark Blue" is accepted, but "dark blue" is not.
            var color = Rule("layout.splitDivColor");
            Assert.Equal("Dark Blue", SettingsValidator.Normalize(color, "Dark Blue", "Black", out error));
            Assert.Equal("Black", SettingsValidator.Normalize(color, "dark blue", "Black", out error));
            Assert.Equal(I18n.T("host.settings.errors.notAChoice"), error);

            // 128 characters exceed the 127 allowed. A lone high surrogate cannot be written in
            // the file's code page, so it is refused with a codePage error.
            var password = Rule("misc.nucleusAccountPassword");
            Assert.Equal("", SettingsValidator.Normalize(password, new string('x', 128), "", out error));
            Assert.Equal(I18n.T("host.settings.errors.maxLength", new { length = 127 }), error);
            Assert.Equal("", SettingsValidator.Normalize(password, "pass\uD800", "", out error));
            Assert.Equal(I18n.T("host.settings.errors.codePage"), error);
        }

        [Fact]
        public void NormalizeRefusesAComboOfOneButton()
        {
            string error;
            // A single button where a combo of two is required returns the stored combo together
            // with the twoButtons error.
            Assert.Equal("1024+16", SettingsValidator.Normalize(Rule("gamepad.close"), "16", "1024+16", out error));
            Assert.Equal(I18n.T("host.settings.errors.twoButtons"), error);
        }

        /// <summary>
        /// These stored values already hold clashes: topMost and resetWindows share Ctrl+T, and two
        /// cutscene toggles are on together. That lets the tests show that only clashes a save
        /// makes are reported.
        /// </summary>
        private static readonly Dictionary<string, string> Stored = new Dictionary<string, string>
        {
            ["hotkeys.closeApp"] = "Ctrl+Q", ["hotkeys.stopSession"] = "Ctrl+E",
            ["hotkeys.topMost"] = "Ctrl+T", ["hotkeys.resetWindows"] = "Ctrl+T",
            ["gamepad.close"] = "1024+16", ["gamepad.setFocus"] = "1024+32768",
            ["layout.cutscenesMuteAudioOnly"] = "true", ["layout.cutscenesKeepAspectRatio"] = "true", ["layout.cutscenesUnfocus"] = "false",
        };

        /// <summary>
        /// Validates the submitted pairs against Stored, every catalog rule and the exclusive
        /// rules, and returns the errors found.
        /// </summary>
        private static List<ValidationError> Validate(params (string Key, string Value)[] values) => SettingsValidator.Validate(
            values.ToDictionary(v => v.Key, v => v.Value), Stored,
            SettingsCatalog.Create().Select(d => d.Rule).ToList(), SettingsCatalog.ExclusiveRules);

        [Fact]
        public void AUniqueGroupRefusesAComboAnotherKeyHolds()
        {
            // "ctrl+e" normalizes to Ctrl+E, which stopSession holds, and the message names that
            // setting's label.
            var clash = Validate(("hotkeys.closeApp", "ctrl+e")).Single();
            Assert.Equal("hotkeys.closeApp", clash.Field);
            Assert.Equal(I18n.T("host.settings.errors.inUse", new { setting = Rule("hotkeys.stopSession").Label }), clash.Message);
            // Button order doesn't matter: the runtime value is their sum.
            Assert.Equal("gamepad.close", Validate(("gamepad.close", "32768+1024")).Single().Field);
            // A clash already stored between keys the save doesn't change is not reported, and a
            // refused value only gives its own error.
            Assert.Empty(Validate(("hotkeys.closeApp", "Alt+Z")));
            // A malformed value gets only its format error, never a clash as well.
            Assert.Equal(I18n.T("host.settings.errors.hotkeyFormat"), Validate(("hotkeys.closeApp", "Ctrl+E+")).Single().Message);
        }

        [Fact]
        public void AnExclusiveRuleOnlyRefusesAClashTheSaveMakes()
        {
            // Without the first key on, the others may be on together; a clash already stored is
            // not reported for a save that doesn't take part in it.
            Assert.Empty(Validate(("layout.cutscenesMuteAudioOnly", "false"), ("layout.cutscenesUnfocus", "true")));
            Assert.Empty(Validate(("layout.splitDivColor", "Red")));
        }

        /// <summary>
        /// Builds a player row whose nickname and SteamId are empty unless given.
        /// </summary>
        private static PlayerIdentity P(int number, string nickname = "", string steamId = "")
            => new PlayerIdentity { Number = number, Nickname = nickname, SteamId = steamId };

        [Fact]
        public void PlayerRowsAreCheckedOneByOne()
        {
            // Row 0 has number 0, which is out of range. Row 2 repeats player 1. Row 3 has ten
            // letters against a limit of 9. Row 4 has SteamId "123", which is refused. The null in
            // row 5 is reported on "number".
            var (errors, save) = PlayerIdentitiesRules.Validate(new[]
            {
                P(0), P(1, "Ann"), P(1, "Bob"), P(2, "TenLetters"), P(4, "", "123"), null,
            }, new List<PlayerIdentity>());
            Assert.Equal(new[] { ("number", 0), ("number", 2), ("nickname", 3), ("steamId", 4), ("number", 5) },
                errors.Select(e => (e.Field, e.Index ?? -1)));
            Assert.Equal(I18n.T("host.settings.players.errors.listedTwice", new { number = 1 }), errors[1].Message);
            Assert.Equal(I18n.T("host.settings.errors.maxLength", new { length = 9 }), errors[2].Message);
            // The save keeps the accepted "Ann". Player 2 was refused and player 3 was never sent,
            // so both get the default name PlayerN.
            Assert.Equal(new[] { "Ann", "Player2", "Player3" }, save.Take(3).Select(p => p.Nickname));
        }

        [Fact]
        public void APlayerSaveStartsFromTheStoredValues()
        {
            // Player 1's blank fields trim to empty and reset to defaults, replacing the stored
            // "Zed". Player 2's nickname is trimmed to "Bo". Player 3 is kept from the stored
            // list.
            var (errors, save) = PlayerIdentitiesRules.Validate(new[] { P(1, "  ", " "), P(2, " Bo ", "76561190000000002") },
                new[] { P(1, "Zed", "76561190000000001"), P(3, "Cat", "76561190000000003") });
            Assert.Empty(errors);
            // The result always holds 32 rows, whatever was submitted.
            Assert.Equal(32, save.Count);
            Assert.Equal(("Player1", ""), (save[0].Nickname, save[0].SteamId));
            Assert.Equal(("Bo", "76561190000000002"), (save[1].Nickname, save[1].SteamId));
            Assert.Equal(("Cat", "76561190000000003"), (save[2].Nickname, save[2].SteamId));
        }

        [Fact]
        public void APlayerMayNotTakeAnotherPlayersNicknameOrSteamId()
        {
            // "cat" clashes with stored player 3's "Cat". Player 2's SteamId equals player 6's
            // default. "player6" matches player 6's default name. Stored players 8 and 9 share
            // "Dup"/"dup" but are not submitted. The expected errors list nickname clashes before
            // SteamId clashes, whatever the row order.
            var (errors, _) = PlayerIdentitiesRules.Validate(
                new[] { P(5, "cat"), P(2, "Bo", PlayerIdentitiesRules.DefaultSteamId(6)), P(4, "player6") },
                new[] { P(3, "Cat"), P(8, "Dup"), P(9, "dup") });
            // Case is ignored, a default name or ID counts, the error goes on the submitted row of the
            // two, and a clash between players not submitted is left alone.
            Assert.Equal(new[]
            {
                ("nickname", 0, I18n.T("host.settings.players.errors.nicknameInUse", new { number = 3 })),
                ("nickname", 2, I18n.T("host.settings.players.errors.nicknameInUse", new { number = 6 })),
                ("steamId", 1, I18n.T("host.settings.players.errors.steamIdInUse", new { number = 6 })),
            }, errors.Select(e => (e.Field, e.Index ?? -1, e.Message)));
        }

        [Fact]
        public void HotkeyFormatNamesWhatIsWrong()
        {
            string error;
            // A refusal returns null and sets error. A second key after the modifier is a format
            // error.
            Assert.Null(HotkeyFormat.Normalize("Ctrl+A+B", out error));
            Assert.Equal(I18n.T("host.settings.errors.hotkeyFormat"), error);
            // Win is not an accepted modifier.
            Assert.Null(HotkeyFormat.Normalize("Win+A", out error));
            Assert.Equal(I18n.T("host.settings.errors.hotkeyModifier"), error);
            // F1 is not an accepted key.
            Assert.Null(HotkeyFormat.Normalize("Alt+F1", out error));
            Assert.Equal(I18n.T("host.settings.errors.hotkeyKey"), error);
        }

        [Fact]
        public void GamepadComboFormatParsesAndNamesButtons()
        {
            string error;
            // The second argument is the number of buttons required, and a trailing "+" is
            // ignored.
            Assert.Equal(new[] { 4096 }, GamepadComboFormat.Parse("4096+", 1, out error));
            Assert.Null(GamepadComboFormat.Parse("4096+512", 1, out error));
            Assert.Equal(I18n.T("host.settings.errors.singleButton"), error);
            // 7 is not a known button value.
            Assert.Null(GamepadComboFormat.Parse("4096+7", 2, out error));
            Assert.Equal(I18n.T("host.settings.errors.unknownButton", new { button = "7" }), error);
            Assert.Null(GamepadComboFormat.Parse("4096+4096", 2, out error));
            Assert.Equal(I18n.T("host.settings.errors.differentButtons"), error);
            // 9999 and 10000 are both triggers, and a combo may not use both.
            Assert.Null(GamepadComboFormat.Parse("9999+10000", 2, out error));
            Assert.Equal(I18n.T("host.settings.errors.bothTriggers"), error);

            // Names depend on the style string. "playstation" gives the localized cross label,
            // null gives "RB" for 512, and a value with no name comes back as its number.
            Assert.Equal(I18n.T("host.settings.gamepadButtons.cross"), GamepadComboFormat.Name(4096, "playstation"));
            Assert.Equal("RB", GamepadComboFormat.Name(512, null));
            Assert.Equal("3", GamepadComboFormat.Name(3, "Xbox"));
        }

        /// <summary>
        /// Reports one always-connected slot and replays the scripted polls. Once the queue is
        /// empty it keeps returning the last state, so the pad looks steady.
        /// </summary>
        private sealed class ScriptedPad : IGamepadReader
        {
            private readonly Queue<(int Buttons, int Left, int Right)> polls;
            private (int Buttons, int Left, int Right) now;

            public ScriptedPad(params (int, int, int)[] polls) => this.polls = new Queue<(int, int, int)>(polls);

            public int SlotCount => 1;

            public bool IsConnected(int slot) => true;

            public bool TryRead(int slot, out int buttons, out int leftTrigger, out int rightTrigger)
            {
                // Each read takes the next scripted state, if any, so one poll of the capture
                // consumes one entry.
                if (polls.Count > 0) now = polls.Dequeue();
                (buttons, leftTrigger, rightTrigger) = now;
                return true;
            }
        }

        [Fact]
        public void CaptureRecordsOnlyButtonsPressedTogetherAfterARelease()
        {
            // A held from before, released; B pressed and let go; RT, then LT with it (dropped), then A.
            var pad = new ScriptedPad((4096, 0, 0), (0, 0, 0), (8192, 0, 0), (0, 0, 0), (0, 0, 255), (0, 255, 255), (4096, 255, 255));
            Assert.Equal("9999+4096", GamepadComboCapture.Capture(pad, 2, CancellationToken.None, TimeSpan.Zero, TimeSpan.FromSeconds(10)));
            // Nothing is ever pressed, so the 50 ms limit passes and the capture throws
            // TimeoutException.
            Assert.Throws<TimeoutException>(() => GamepadComboCapture.Capture(new ScriptedPad((0, 0, 0)), 1, CancellationToken.None, TimeSpan.Zero, TimeSpan.FromMilliseconds(50)));
        }

        [Fact]
        public void TheMergerResolutionIsOneOfTheScreensModes()
        {
            var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // The resolution value uses the form WidthXHeight, with a capital X.
            var current = bounds.Width + "X" + bounds.Height;
            // Another value is stored, so the screen's mode is offered only from the screens' modes.
            using (var page = new Page(data => Ini(data, "[Layouts]\nWindowsMergerRes=1X1\n")))
            {
                // The stored 1X1 is not the screen's mode, so the current resolution must come
                // from the list of modes the screens report.
                var field = page.Call("settings.getSchema")["sections"].SelectMany(s => s["fields"]).Single(f => (string)f["key"] == "layout.mergerResolution");
                Assert.Contains(current, field["choices"].Select(c => (string)c["value"]));
                Assert.Empty(Save(page, new Dictionary<string, string> { ["layout.mergerResolution"] = current }));
                Assert.Equal(current, (string)page.Call("settings.getValues")["layout.mergerResolution"]);
                // 2X2 is not among the offered modes, so it is refused under its own key.
                Assert.Equal(new[] { "layout.mergerResolution" }, Fields(Save(page, new Dictionary<string, string> { ["layout.mergerResolution"] = "2X2" })));
            }
        }
    }
}
