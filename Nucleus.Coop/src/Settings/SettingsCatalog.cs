/*
 * Defines every global setting the settings window shows and ties each one to a live App_*
 * property, so reading a definition reads the setting and writing it writes the setting. Create
 * builds a fresh list on each call. Typed factories (Toggle, Number, Password, Choice, Hotkey,
 * Pad) all funnel into Define, which pairs a SettingField and a SettingRule under one key and
 * wraps the typed getter and setter in string form, using "true"/"false" for booleans and
 * invariant digits for integers. Once every definition is in the list, When looks fields up by key
 * and attaches visible-while and enabled-while conditions, so those calls must come after the
 * definitions they touch. The section list, exclusive groups, reminder rows and confirmation are
 * expression-bodied properties that rebuild their arrays and call T on every read, so their text
 * follows the current language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Localization;
using Nucleus.Coop.Services.Settings;
using static Nucleus.Gaming.Localization.I18n;
using Nucleus.Gaming.Localization;
using Nucleus.Gaming.App.Settings;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// All global-settings definitions, one entry per INI key. Each definition is a
    /// metadata <see cref="SettingField"/> + a browse/validate <see cref="SettingRule"/> + a getter/setter that
    /// goes straight through <c>Nucleus.Gaming.App.Settings.*</c>, so the settings window and Nucleus.ini stay
    /// one source of truth.
    /// </summary>
    public static class SettingsCatalog
    {
        /// <summary>
        /// Public key constants let other code refer to these entries without repeating the literal
        /// strings; LanguageKey is the key of the app-language choice built in Create.
        /// </summary>
        public const string LanguageKey = "misc.appLanguage";
        /// <summary>
        /// Used both as the Id of one entry in Sections and as the section of the auto-search
        /// definition, so the two stay matched if the id changes.
        /// </summary>
        public const string GameFoldersSection = "gameFolders";
        /// <summary>
        /// Key of the auto-search definition, which is placed in the game-folders section even
        /// though it is added in the Players block of Create.
        /// </summary>
        public const string AutoSearchKey = "misc.autoSearchGame";

        /// <summary>Ordered section contract for the settings surface. The catalog owner (this
        /// class) declares the sections the renderer consumes; the renderer is section-agnostic. Order here
        /// IS the rendered order. General and Players are distinct sections.</summary>
        public static IReadOnlyList<SettingSectionDefinition> Sections => new[]
        {
            new SettingSectionDefinition { Id = "general", Title = T("host.settings.sections.general.title"), Description = T("host.settings.sections.general.description") },
            new SettingSectionDefinition { Id = "players", Title = T("host.settings.sections.players.title"), Description = T("host.settings.sections.players.description") },
            new SettingSectionDefinition { Id = GameFoldersSection, Title = T("host.settings.sections.gameFolders.title"), Description = T("host.settings.sections.gameFolders.description") },
            new SettingSectionDefinition { Id = "hotkeys", Title = T("host.settings.sections.hotkeys.title"), Description = T("host.settings.sections.hotkeys.description") },
            new SettingSectionDefinition { Id = "gamepad", Title = T("host.settings.sections.gamepad.title"), Description = T("host.settings.sections.gamepad.description") },
            new SettingSectionDefinition { Id = "audio", Title = T("host.settings.sections.audio.title"), Description = T("host.settings.sections.audio.description") },
            new SettingSectionDefinition { Id = "layout", Title = T("host.settings.sections.layout.title"), Description = T("host.settings.sections.layout.description") },
        };

        /// <summary>Localized Audio section description that names the current default output device.</summary>
        public static string AudioSectionDescription(string defaultDevice)
        {
            // The anonymous object carries the device name under the name defaultDevice, which T
            // receives alongside the key; unlike Sections, this text is built on demand with the
            // current device.
            return T("host.settings.sections.audio.descriptionWithDefault", new { defaultDevice });
        }

        /// <summary>Localized label shown in a value select; <paramref name="color"/> stays the stored value.</summary>
        public static string SplitColorLabel(string color)
        {
            // Matching is exact and case-sensitive on the stored English name, so "dark blue" or
            // "DarkBlue" would not match "Dark Blue" and would fall to the default branch.
            switch (color)
            {
                case "Black": return T("host.settings.colors.black");
                case "Gray": return T("host.settings.colors.gray");
                case "White": return T("host.settings.colors.white");
                case "Dark Blue": return T("host.settings.colors.darkBlue");
                case "Blue": return T("host.settings.colors.blue");
                case "Purple": return T("host.settings.colors.purple");
                case "Pink": return T("host.settings.colors.pink");
                case "Red": return T("host.settings.colors.red");
                case "Orange": return T("host.settings.colors.orange");
                case "Yellow": return T("host.settings.colors.yellow");
                case "Green": return T("host.settings.colors.green");
                // Any value not listed, including null, is returned unchanged, so a color stored
                // in the INI that the picker does not know still shows as its raw name.
                default: return color;
            }
        }

        /// <summary>Groups of controls that are mutually exclusive: the gamepad-assignment toggles and the cutscene toggles.</summary>
        public static IReadOnlyList<ExclusiveRule> ExclusiveRules => new[]
        {
            new ExclusiveRule("players.assignGamepadsByIndex", new[] { "players.assignGamepadsOnButtonPress" }, T("host.settings.rules.gamepadAssignment")),
            new ExclusiveRule("layout.cutscenesMuteAudioOnly", new[] { "layout.cutscenesKeepAspectRatio", "layout.cutscenesUnfocus" }, T("host.settings.rules.cutscenesMuteAudioOnly")),
        };

        /// <summary>The full ordered list of KEYBOARD reminder rows.</summary>
        public static IReadOnlyList<(string Label, string Key)> KeyboardReminderRows => new (string Label, string Key)[]
        {
            (T("host.settings.reminderImage.rows.closeApp"), "hotkeys.closeApp"),
            (T("host.settings.reminderImage.rows.stopSession"), "hotkeys.stopSession"),
            (T("host.settings.reminderImage.rows.topMost"), "hotkeys.topMost"),
            (T("host.settings.reminderImage.rows.setFocus"), "hotkeys.setFocus"),
            (T("host.settings.reminderImage.rows.resetWindows"), "hotkeys.resetWindows"),
            (T("host.settings.reminderImage.rows.cutscenesMode"), "hotkeys.cutscenesMode"),
            (T("host.settings.reminderImage.rows.switchLayout"), "hotkeys.switchLayout"),
            (T("host.settings.reminderImage.rows.shortcutsReminder"), "hotkeys.shortcutsReminder"),
            (T("host.settings.reminderImage.rows.switchMergerWindow"), "hotkeys.switchMergerWindow"),
            (T("host.settings.reminderImage.rows.lockInputs"), "hotkeys.lockInputs"),
        };

        /// <summary>The full ordered list of GAMEPAD reminder rows.</summary>
        public static IReadOnlyList<(string Label, string Key)> GamepadReminderRows => new (string Label, string Key)[]
        {
            (T("host.settings.reminderImage.rows.setFocus"), "gamepad.setFocus"),
            (T("host.settings.reminderImage.rows.closeApp"), "gamepad.close"),
            (T("host.settings.reminderImage.rows.stopSession"), "gamepad.stopSession"),
            (T("host.settings.reminderImage.rows.topMost"), "gamepad.topMost"),
            (T("host.settings.reminderImage.rows.resetWindows"), "gamepad.resetWindows"),
            (T("host.settings.reminderImage.rows.cutscenesMode"), "gamepad.cutscenesMode"),
            (T("host.settings.reminderImage.rows.switchLayout"), "gamepad.switchLayout"),
            (T("host.settings.reminderImage.rows.lockInputs"), "gamepad.lockInputs"),
            ("Alt+Tab", "gamepad.releaseCursor"),
        };

        /// <summary>The confirmation shown only when KeepAccounts is about to be switched ON.</summary>
        public static SettingConfirmation KeepAccountsConfirmation => new SettingConfirmation
        {
            Values = { "false" },
            Title = T("host.settings.fields.misc.keepAccounts.confirm.title"),
            Message = T("host.settings.fields.misc.keepAccounts.confirm.message"),
            ConfirmLabel = T("host.settings.fields.misc.keepAccounts.confirm.confirmLabel"),
        };

        /// <summary>
        /// Returns a new list on every call, so callers may attach state to the definitions without
        /// affecting later calls; the getters and setters read and write the App_* settings
        /// directly each time they run.
        /// </summary>
        public static List<SettingDefinition> Create()
        {
            // Definitions are appended in a fixed order grouped by section; When later finds
            // entries by key, not by position.
            var defs = new List<SettingDefinition>();

            // ---- General
            var appLanguageChoices = new List<SettingChoice>();
            // The static choice list passed here is empty, so Choice copies an empty AllowedValues
            // into the rule; the real options come from DynamicChoices below. The getter reads
            // I18n.Locale rather than an App_* field, and the setter goes through
            // LanguageSettings.Choose.
            var appLanguage = Choice("general", LanguageKey, T("host.settings.fields.misc.appLanguage.label"), T("host.settings.fields.misc.appLanguage.description"), "en",
                appLanguageChoices,
                () => I18n.Locale, v => LanguageSettings.Choose(v));
            // DynamicChoices is a delegate, so I18n.Current is read when the choices are asked
            // for, not when Create runs.
            appLanguage.DynamicChoices = () => I18nService.Choices(I18n.Current);
            defs.Add(appLanguage);
            // Values come from SteamLanguages; only "Automatic" gets a localized label, every
            // other entry keeps its English label. A null stored value reads back as "" so the
            // field never holds null.
            defs.Add(Choice("general", "misc.steamLanguage", T("host.settings.fields.misc.steamLanguage.label"), T("host.settings.fields.misc.steamLanguage.description"), "Automatic", SteamLanguages.Select(l => new SettingChoice { Value = l.Value, Label = l.Value == "Automatic" ? T("host.settings.fields.misc.steamLanguage.automatic") : l.Label }).ToList(),
                () => App_Misc.SteamLang ?? "", v => App_Misc.SteamLang = v));
            // Epic values are shown as their own labels, so value and label are the same string.
            defs.Add(Choice("general", "misc.epicLanguage", T("host.settings.fields.misc.epicLanguage.label"), T("host.settings.fields.misc.epicLanguage.description"), "English", EpicLanguages.Select(l => new SettingChoice { Value = l, Label = l }).ToList(),
                () => App_Misc.EpicLang ?? "", v => App_Misc.EpicLang = v));
            // Built with an empty choice list, like the language field; the adapter options are
            // supplied later by SystemChoices.NetworkAdapters.
            var network = Choice("general", "misc.network", T("host.settings.fields.misc.network.label"), T("host.settings.fields.misc.network.description"), "Automatic", new List<SettingChoice>(),
                () => App_Misc.Network ?? "", v => App_Misc.Network = v);
            // Assigns the method group itself, so the adapter list is gathered whenever the
            // delegate is called rather than once here.
            network.DynamicChoices = SystemChoices.NetworkAdapters;
            defs.Add(network);
            // Toggle turns the bool into "true"/"false" for the renderer and back again on save.
            defs.Add(Toggle("general", "misc.useNicknames", T("host.settings.fields.misc.useNicknames.label"), T("host.settings.fields.misc.useNicknames.description"), true,
                () => App_Misc.UseNicksInGame, v => App_Misc.UseNicksInGame = v));
            // keepAccounts requires explicit confirmation the moment the user switches it ON;
            // switching it OFF is immediate.
            var keepAccounts = Toggle("general", "misc.keepAccounts", T("host.settings.fields.misc.keepAccounts.label"),
                T("host.settings.fields.misc.keepAccounts.description"), false,
                () => App_Misc.KeepAccounts, v => App_Misc.KeepAccounts = v);
            // The property builds a new SettingConfirmation on each read, so this field holds its
            // own instance.
            keepAccounts.Field.Confirm = KeepAccountsConfirmation;
            defs.Add(keepAccounts);

            // The length limit 127 is set on both the rule and the field by Password; a null
            // stored password reads back as "".
            defs.Add(Password("general", "misc.nucleusAccountPassword", T("host.settings.fields.misc.nucleusAccountPassword.label"),
                T("host.settings.fields.misc.nucleusAccountPassword.description"), "12345", 127,
                () => App_Misc.NucleusAccountPassword ?? "", v => App_Misc.NucleusAccountPassword = v));
            // These plain toggles pass their default only into Field.Default; the value shown
            // comes from the getter, which reads App_Misc each time.
            defs.Add(Toggle("general", "misc.autoDesktopScaling", T("host.settings.fields.misc.autoDesktopScaling.label"), T("host.settings.fields.misc.autoDesktopScaling.description"), false,
                () => App_Misc.AutoDesktopScaling, v => App_Misc.AutoDesktopScaling = v));
            // Same pattern as the toggles around it: a bool property exposed through
            // "true"/"false" strings.
            defs.Add(Toggle("general", "misc.fastLaunch", T("host.settings.fields.misc.fastLaunch.label"), T("host.settings.fields.misc.fastLaunch.description"), true,
                () => App_Misc.FastLaunch, v => App_Misc.FastLaunch = v));
            // Default true here only sets the field's default string;
            // App_Misc.IgnoreInputLockReminder is read through the getter.
            defs.Add(Toggle("general", "misc.ignoreInputLockReminder", T("host.settings.fields.misc.ignoreInputLockReminder.label"), T("host.settings.fields.misc.ignoreInputLockReminder.description"), true,
                () => App_Misc.IgnoreInputLockReminder, v => App_Misc.IgnoreInputLockReminder = v));
            // Debug logging toggle wired straight to App_Misc.DebugLog.
            defs.Add(Toggle("general", "misc.debugLog", T("host.settings.fields.misc.debugLog.label"), T("host.settings.fields.misc.debugLog.description"), true,
                () => App_Misc.DebugLog, v => App_Misc.DebugLog = v));
            // Besides its own value, this key drives the visibility of both Players
            // gamepad-assignment rows through When below, which show only while it reads "false".
            var disableGameProfiles = Toggle("general", "misc.disableGameProfiles", T("host.settings.fields.misc.disableGameProfiles.label"), T("host.settings.fields.misc.disableGameProfiles.description"), false,
                () => App_Misc.DisableGameProfiles, v => App_Misc.DisableGameProfiles = v);
            // Effects marks which dependent views react when this value changes; here it is the
            // game-profiles effect.
            disableGameProfiles.Effects = SettingEffects.GameProfiles;
            defs.Add(disableGameProfiles);

            // ---- Players (control routing + launch options).
            // assignGamepadsByIndex and assignGamepadsOnButtonPress are mutually exclusive (see ExclusiveRules).
            defs.Add(Toggle("players", "players.assignGamepadsByIndex", T("host.settings.fields.players.assignGamepadsByIndex.label"),
                T("host.settings.fields.players.assignGamepadsByIndex.description"), false,
                () => App_Misc.UseXinputIndex, v => App_Misc.UseXinputIndex = v));
            // The key name differs from the backing property ProfileAssignGamepadByButonPress; the
            // key is what the conditions and ExclusiveRules refer to.
            defs.Add(Toggle("players", "players.assignGamepadsOnButtonPress", T("host.settings.fields.players.assignGamepadsOnButtonPress.label"),
                T("host.settings.fields.players.assignGamepadsOnButtonPress.description"), false,
                () => App_Misc.ProfileAssignGamepadByButonPress, v => App_Misc.ProfileAssignGamepadByButonPress = v));
            // Uses Define directly instead of Toggle because AutoSearchGame is a nullable bool: an
            // unset value reads back as "", giving three states. The setter stores true only for
            // the exact string "true", so saving "" or anything else stores false.
            defs.Add(Define(GameFoldersSection, AutoSearchKey, T("host.settings.fields.misc.autoSearchGame.label"), T("host.settings.fields.misc.autoSearchGame.description"), SettingType.Boolean, "false",
                () => App_Misc.AutoSearchGame.HasValue ? (App_Misc.AutoSearchGame.Value ? "true" : "false") : "",
                v => App_Misc.AutoSearchGame = v == "true"));

            // ---- Hotkeys
            defs.Add(Hotkey("hotkeys.closeApp", T("host.settings.fields.hotkeys.closeApp.label"), "Ctrl+Q", () => App_Hotkeys.CloseApp, v => App_Hotkeys.CloseApp = v));
            // Each Hotkey default is a Mod+Key string that goes through the same Split('+') path
            // as an edited value, e.g. "Ctrl+E" becomes the two-element array {"Ctrl", "E"}.
            defs.Add(Hotkey("hotkeys.stopSession", T("host.settings.fields.hotkeys.stopSession.label"), "Ctrl+E", () => App_Hotkeys.StopSession, v => App_Hotkeys.StopSession = v));
            // Every Hotkey row lands in the "hotkeys" section and in the "keyboard" unique group
            // set inside the factory.
            defs.Add(Hotkey("hotkeys.topMost", T("host.settings.fields.hotkeys.topMost.label"), "Ctrl+T", () => App_Hotkeys.TopMost, v => App_Hotkeys.TopMost = v));
            // Keyboard focus shortcut; its key matches a row in KeyboardReminderRows, so changes
            // show in the reminder through the factory's effect.
            defs.Add(Hotkey("hotkeys.setFocus", T("host.settings.fields.hotkeys.setFocus.label"), "Ctrl+H", () => App_Hotkeys.SetFocus, v => App_Hotkeys.SetFocus = v));
            // Same contract as the rows above; only the key, label, default and backing array
            // differ.
            defs.Add(Hotkey("hotkeys.resetWindows", T("host.settings.fields.hotkeys.resetWindows.label"), "Ctrl+R", () => App_Hotkeys.ResetWindows, v => App_Hotkeys.ResetWindows = v));
            // Cutscene-mode shortcut backed by App_Hotkeys.CutscenesMode.
            defs.Add(Hotkey("hotkeys.cutscenesMode", T("host.settings.fields.hotkeys.cutscenesMode.label"), "Ctrl+M", () => App_Hotkeys.CutscenesMode, v => App_Hotkeys.CutscenesMode = v));
            // Layout-switch shortcut backed by App_Hotkeys.SwitchLayout.
            defs.Add(Hotkey("hotkeys.switchLayout", T("host.settings.fields.hotkeys.switchLayout.label"), "Ctrl+N", () => App_Hotkeys.SwitchLayout, v => App_Hotkeys.SwitchLayout = v));
            // Uses Alt rather than Ctrl as its modifier; the factory handles both the same way.
            defs.Add(Hotkey("hotkeys.shortcutsReminder", T("host.settings.fields.hotkeys.shortcutsReminder.label"), "Alt+R", () => App_Hotkeys.ShortcutsReminder, v => App_Hotkeys.ShortcutsReminder = v));
            // Backed by App_Hotkeys.SwitchMergerForeGroundChild, whose name differs from the key
            // "hotkeys.switchMergerWindow".
            var switchMerger = Hotkey("hotkeys.switchMergerWindow", T("host.settings.fields.hotkeys.switchMergerWindow.label"), "Alt+A", () => App_Hotkeys.SwitchMergerForeGroundChild, v => App_Hotkeys.SwitchMergerForeGroundChild = v);
            // Hotkey always passes a null description to Define, so a row that needs one sets it
            // on the field afterwards.
            switchMerger.Field.Description = T("host.settings.fields.hotkeys.switchMergerWindow.description");
            defs.Add(switchMerger);
            // Default End: global-ish and rarely held by a game (Home would snap a player's in-game camera).
            var lockKey = Choice("hotkeys", "hotkeys.lockInputs", T("host.settings.fields.hotkeys.lockInputs.label"), T("host.settings.fields.hotkeys.lockInputs.description"), "End",
                LockKeys.Select(k => new SettingChoice { Value = k, Label = k }).ToList(),
                () => App_Hotkeys.LockInputs ?? "", v => App_Hotkeys.LockInputs = v);
            // The lock key is a Choice, not a Hotkey, so it gets neither the "keyboard" unique
            // group nor the factory's reminder effect; the effect is set here because the key also
            // appears in KeyboardReminderRows.
            lockKey.Effects = SettingEffects.KeyboardReminder;
            defs.Add(lockKey);
            // Gamepad shortcuts share one unique group so two combos can't collide.
            defs.Add(Pad("gamepad.setFocus", T("host.settings.fields.gamepad.setFocus.label"), "1024+32768", () => App_GamePadShortcuts.SetFocus, v => App_GamePadShortcuts.SetFocus = v));
            // The Pad defaults share the same first code and differ in the second, so no two of
            // them collide within the "gamepadShortcuts" group.
            defs.Add(Pad("gamepad.close", T("host.settings.fields.gamepad.close.label"), "1024+16", () => App_GamePadShortcuts.Close, v => App_GamePadShortcuts.Close = v));
            // Same Pad contract: the default string is parsed into a two-element int array on
            // save.
            defs.Add(Pad("gamepad.stopSession", T("host.settings.fields.gamepad.stopSession.label"), "1024+32", () => App_GamePadShortcuts.StopSession, v => App_GamePadShortcuts.StopSession = v));
            // Backed by App_GamePadShortcuts.TopMost.
            defs.Add(Pad("gamepad.topMost", T("host.settings.fields.gamepad.topMost.label"), "1024+16384", () => App_GamePadShortcuts.TopMost, v => App_GamePadShortcuts.TopMost = v));
            // Backed by App_GamePadShortcuts.ResetWindows.
            defs.Add(Pad("gamepad.resetWindows", T("host.settings.fields.gamepad.resetWindows.label"), "1024+8", () => App_GamePadShortcuts.ResetWindows, v => App_GamePadShortcuts.ResetWindows = v));
            // Backed by App_GamePadShortcuts.CutscenesMode.
            defs.Add(Pad("gamepad.cutscenesMode", T("host.settings.fields.gamepad.cutscenesMode.label"), "1024+8192", () => App_GamePadShortcuts.CutscenesMode, v => App_GamePadShortcuts.CutscenesMode = v));
            // Backed by App_GamePadShortcuts.SwitchLayout.
            defs.Add(Pad("gamepad.switchLayout", T("host.settings.fields.gamepad.switchLayout.label"), "1024+512", () => App_GamePadShortcuts.SwitchLayout, v => App_GamePadShortcuts.SwitchLayout = v));
            // Backed by App_GamePadShortcuts.LockInputs; its key also appears in
            // GamepadReminderRows.
            defs.Add(Pad("gamepad.lockInputs", T("host.settings.fields.gamepad.lockInputs.label"), "1024+128", () => App_GamePadShortcuts.LockInputs, v => App_GamePadShortcuts.LockInputs = v));
            // The gamepad path for releasing the cursor out of a game window, the counterpart
            // of the fixed keyboard Alt+Tab shortcut.
            defs.Add(Pad("gamepad.releaseCursor", "Alt+Tab", "1024+256", () => App_GamePadShortcuts.ReleaseCursor, v => App_GamePadShortcuts.ReleaseCursor = v, T("host.settings.fields.gamepad.releaseCursor.description")));

            // ---- Gamepad
            var pad = Choice("gamepad", "gamepad.type", T("host.settings.fields.gamepad.type.label"), T("host.settings.fields.gamepad.type.description"), "Xbox",
                new List<SettingChoice> { new SettingChoice { Value = "Xbox", Label = "Xbox" }, new SettingChoice { Value = "Playstation", Label = "PlayStation" } },
                () => App_GamePadNavigation.Type ?? "", v => App_GamePadNavigation.Type = v);
            // The stored value is "Playstation" while the label reads "PlayStation"; the value
            // string is what App_GamePadNavigation.Type receives, so changing the label leaves
            // stored settings intact.
            pad.Effects = SettingEffects.GamepadReminder;
            defs.Add(pad);

            // ---- Audio
            //   0 = use the Default audio output device for every player (single device)
            //   1 = use a different audio output device per player (assign one device to each player)
            defs.Add(Choice("audio", "audio.mode", T("host.settings.fields.audio.mode.label"), null, "1",
                new List<SettingChoice>
                {
                    new SettingChoice { Value = "0", Label = T("host.settings.fields.audio.mode.choices.sameDevice") },
                    new SettingChoice { Value = "1", Label = T("host.settings.fields.audio.mode.choices.perInstance") },
                },
                () => App_Audio.Custom ?? "", v => App_Audio.Custom = v));
            // Per-instance choices are always shown; they are enabled only in per-instance mode (see the rules below).
            for (int i = 1; i <= 8; i++)
            {
                // A fresh iniKey is declared inside the loop body so each getter and setter lambda
                // captures its own "AudioInstance1" to "AudioInstance8"; capturing the shared loop
                // variable i would make every lambda see the value it holds after the loop ends.
                string iniKey = "AudioInstance" + i;
                // The label text gets the number i right away, and only the first instance carries
                // a description. The getter returns "Default" when the key is missing or its value
                // is empty, so an unassigned player reads the same as the default choice.
                var instance = Choice("audio", "audio.instance" + i, T("host.settings.fields.audio.instance.label", new { i }), i == 1 ? T("host.settings.fields.audio.instance.description") : null, "Default",
                    new List<SettingChoice>(),
                    () => App_Audio.Instances_AudioOutput.TryGetValue(iniKey, out var v) && !string.IsNullOrEmpty(v) ? v : "Default",
                    v => App_Audio.SaveAudioOutput(iniKey, v)); // routes through the audio service, not the raw setter
                // The options come from SystemChoices.AudioOutputs; the empty static list leaves
                // the rule's AllowedValues empty.
                instance.DynamicChoices = SystemChoices.AudioOutputs;
                defs.Add(instance);
            }

            // ---- Layout
            var verticalLines = Number("layout", "layout.verticalLines", T("host.settings.fields.layout.verticalLines.label"), T("host.settings.fields.layout.verticalLines.description"), "1", 0, 5, 1,
                () => App_Layouts.VerticalLines, v => App_Layouts.VerticalLines = v);
            // Number sets a range of 0 to 5 in steps of 1 on both field and rule; the layout
            // max-players effect reacts to any change.
            verticalLines.Effects = SettingEffects.LayoutMaxPlayers;
            defs.Add(verticalLines);
            // Mirror of the vertical-lines field with the same range, default "1" and effect.
            var horizontalLines = Number("layout", "layout.horizontalLines", T("host.settings.fields.layout.horizontalLines.label"), T("host.settings.fields.layout.horizontalLines.description"), "1", 0, 5, 1,
                () => App_Layouts.HorizontalLines, v => App_Layouts.HorizontalLines = v);
            // Both line counts carry the same effect, so changing either one refreshes the
            // layout-dependent views.
            horizontalLines.Effects = SettingEffects.LayoutMaxPlayers;
            defs.Add(horizontalLines);
            // The splitDiv value gates two later fields: the divider color and hideDesktopOnly are
            // enabled only while it reads "true".
            defs.Add(Toggle("layout", "layout.splitDiv", T("host.settings.fields.layout.splitDiv.label"), T("host.settings.fields.layout.splitDiv.description"), false,
                () => App_Layouts.SplitDiv, v => App_Layouts.SplitDiv = v));
            // Values stay the English names from SplitColors, and only the labels go through
            // SplitColorLabel, so the INI never stores translated text.
            defs.Add(Choice("layout", "layout.splitDivColor", T("host.settings.fields.layout.splitDivColor.label"), null, "Black", SplitColors.Select(c => new SettingChoice { Value = c, Label = SplitColorLabel(c) }).ToList(),
                () => App_Layouts.SplitDivColor ?? "", v => App_Layouts.SplitDivColor = v));
            // Key hideDesktopOnly maps to the property App_Layouts.HideOnly.
            defs.Add(Toggle("layout", "layout.hideDesktopOnly", T("host.settings.fields.layout.hideDesktopOnly.label"), T("host.settings.fields.layout.hideDesktopOnly.description"), false,
                () => App_Layouts.HideOnly, v => App_Layouts.HideOnly = v));
            // While this reads "true", the two cutscene toggles below are disabled by When, and
            // ExclusiveRules also groups it with them.
            defs.Add(Toggle("layout", "layout.cutscenesMuteAudioOnly", T("host.settings.fields.layout.cutscenesMuteAudioOnly.label"), T("host.settings.fields.layout.cutscenesMuteAudioOnly.description"), false,
                () => App_Layouts.Cts_MuteAudioOnly, v => App_Layouts.Cts_MuteAudioOnly = v));
            // Passes a null description, so this row shows only its label.
            defs.Add(Toggle("layout", "layout.cutscenesKeepAspectRatio", 
                T("host.settings.fields.layout.cutscenesKeepAspectRatio.label"), null, false,
                () => App_Layouts.Cts_KeepAspectRatio, v => App_Layouts.Cts_KeepAspectRatio = v));
            // Like the keep-aspect-ratio toggle, enabled only while mute-audio-only reads "false".
            defs.Add(Toggle("layout", "layout.cutscenesUnfocus", T("host.settings.fields.layout.cutscenesUnfocus.label"), null, false,
                () => App_Layouts.Cts_Unfocus, v => App_Layouts.Cts_Unfocus = v));
            // The windows-merger value gates both the lossless hook and the merger resolution
            // fields below.
            defs.Add(Toggle("layout", "layout.windowsMerger", T("host.settings.fields.layout.windowsMerger.label"), T("host.settings.fields.layout.windowsMerger.description"), false,
                () => App_Layouts.WindowsMerger, v => App_Layouts.WindowsMerger = v));
            // Defaults to true, but When below keeps it enabled only while windowsMerger reads
            // "true".
            var hook = Toggle("layout", "layout.losslessHook", T("host.settings.fields.layout.losslessHook.label"), T("host.settings.fields.layout.losslessHook.description"), true,
                () => App_Layouts.LosslessHook, v => App_Layouts.LosslessHook = v);
            // LosslessHook only applies while WindowsMerger is on — it is disabled otherwise (see the rules below).
            defs.Add(hook);
            // The default is an empty string, and an empty or null stored value reads back as the
            // primary screen resolution, so the field always shows a concrete resolution; the
            // setter stores whatever the user picks.
            var mergerRes = Choice("layout", "layout.mergerResolution", T("host.settings.fields.layout.mergerResolution.label"), T("host.settings.fields.layout.mergerResolution.description"), "",
                new List<SettingChoice>(),
                () => string.IsNullOrEmpty(App_Layouts.WindowsMergerRes) ? SystemChoices.PrimaryScreenResolution() : App_Layouts.WindowsMergerRes, v => App_Layouts.WindowsMergerRes = v);
            // As with the other dynamic choices, this delegate supplies the real options and the
            // rule's AllowedValues stays empty.
            mergerRes.DynamicChoices = SystemChoices.MergerResolutions;
            defs.Add(mergerRes);

            // ---- "Visible/enabled while" rules.
            When(defs, "players.assignGamepadsByIndex", visible: ("misc.disableGameProfiles", "false"));
            // Same visibility condition as the index-based row: both assignment rows hide while
            // game profiles are disabled.
            When(defs, "players.assignGamepadsOnButtonPress", visible: ("misc.disableGameProfiles", "false"));
            // One enabled condition per audio instance; the range 1 to 8 has to match the loop
            // that created the "audio.instance" keys.
            for (int i = 1; i <= 8; i++)
                When(defs, "audio.instance" + i, enabled: ("audio.mode", "1"));
            // Divider color and hide-desktop-only share the same gate on splitDiv.
            When(defs, "layout.splitDivColor", enabled: ("layout.splitDiv", "true"));
            When(defs, "layout.hideDesktopOnly", enabled: ("layout.splitDiv", "true"));
            // These two rows use "false" as the condition value, so they are enabled only while
            // mute-audio-only is off.
            When(defs, "layout.cutscenesKeepAspectRatio", enabled: ("layout.cutscenesMuteAudioOnly", "false"));
            When(defs, "layout.cutscenesUnfocus", enabled: ("layout.cutscenesMuteAudioOnly", "false"));
            // Both merger-dependent fields are gated on the same key and the same "true" value.
            When(defs, "layout.losslessHook", enabled: ("layout.windowsMerger", "true"));
            When(defs, "layout.mergerResolution", enabled: ("layout.windowsMerger", "true"));

            // The caller receives definitions with fields, rules, string accessors, effects and
            // conditions all attached.
            return defs;
        }

        /// <summary>
        /// Single throws InvalidOperationException if no definition or more than one definition has
        /// the key, so a typo or duplicate key in Create fails at this point. A given condition
        /// replaces any earlier one of the same kind, and a null argument leaves that kind
        /// untouched.
        /// </summary>
        private static void When(List<SettingDefinition> list, string key, (string Key, string Value)? visible = null, (string Key, string Value)? enabled = null)
        {
            var f = list.Single(d => d.Field.Key == key).Field;
            if (visible != null) f.VisibleWhen = new SettingCondition { Key = visible.Value.Key, Values = new List<string> { visible.Value.Value } };
            if (enabled != null) f.EnabledWhen = new SettingCondition { Key = enabled.Value.Key, Values = new List<string> { enabled.Value.Value } };
        }

        /// <summary>
        /// The setter treats only the exact string "true" as true; "True", "1" or "" all store
        /// false. For example, default true becomes the string "true", and a getter returning false
        /// reads back as "false".
        /// </summary>
        private static SettingDefinition Toggle(string section, string key, string label, string description, bool defaultValue, Func<bool> get, Action<bool> set)
        {
            return Define(section, key, label, description, SettingType.Boolean, defaultValue ? "true" : "false",
                () => get() ? "true" : "false", v => set(v == "true"));
        }

        /// <summary>
        /// Uses the invariant culture in both directions, so "1" means one whatever the UI culture
        /// is. int.Parse throws on non-numeric input or values beyond int range; min and max go to
        /// both field and rule, while step goes only to the field.
        /// </summary>
        private static SettingDefinition Number(string section, string key, string label, string description, string defaultValue, int min, int max, int step, Func<int> get, Action<int> set)
        {
            var d = Define(section, key, label, description, SettingType.Integer, defaultValue,
                () => get().ToString(CultureInfo.InvariantCulture), v => set(int.Parse(v, CultureInfo.InvariantCulture)));
            d.Field.Min = d.Rule.Min = min; d.Field.Max = d.Rule.Max = max; d.Field.Step = step;
            return d;
        }

        /// <summary>
        /// The same maxLength is written to both the rule and the field, so the validation limit
        /// and the input limit stay equal.
        /// </summary>
        private static SettingDefinition Password(string section, string key, string label, string description, string defaultValue, int maxLength, Func<string> get, Action<string> set)
        {
            var d = Define(section, key, label, description, SettingType.Password, defaultValue, get, set);
            d.Rule.MaxLength = maxLength;
            d.Field.MaxLength = maxLength;
            return d;
        }

        /// <summary>
        /// AllowedValues is copied from the static choice list at build time, so fields that get
        /// their options from DynamicChoices end up with an empty list here; Field.Choices holds
        /// the same list object that was passed in.
        /// </summary>
        private static SettingDefinition Choice(string section, string key, string label, string description, string defaultValue, List<SettingChoice> choices, Func<string> get, Action<string> set)
        {
            var d = Define(section, key, label, description, SettingType.Choice, defaultValue, get, set);
            d.Field.Choices = choices;
            d.Rule.AllowedValues = choices.Select(c => c.Value).ToList();
            return d;
        }

        /// <summary>Keyboard shortcut row: a two-key combo saved as <c>Mod+Key</c>
        /// (e.g. <c>Ctrl+Q</c>). <paramref name="get"/>/<paramref name="set"/> speak the raw [key,modifier]
        /// array; this factory only formats/parses the string.</summary>
        private static SettingDefinition Hotkey(string key, string label, string defaultValue, Func<string[]> get, Action<string[]> set)
        {
            // The getter returns "" unless the array has exactly two entries, otherwise it joins
            // them with '+'. The setter splits on every '+', so "Alt+R" becomes {"Alt", "R"},
            // while a value with no '+' becomes a one-element array.
            var d = Define("hotkeys", key, label, null, SettingType.Hotkey, defaultValue,
                () => { var v = get(); return v == null || v.Length != 2 ? "" : v[0] + "+" + v[1]; },
                v => set(v.Split('+')));
            // All keyboard hotkeys share one unique group, the keyboard counterpart of the
            // "gamepadShortcuts" group used by Pad.
            d.Rule.UniqueGroup = "keyboard";
            // EVERY keyboard hotkey change refreshes the always-on keyboard reminder banner.
            d.Effects = SettingEffects.KeyboardReminder;
            return d;
        }

        /// <summary>Gamepad shortcut row: a two-button combo saved as <c>Button1+Button2</c> numeric codes
        /// (e.g. <c>1024+32768</c>). Same raw-array get/set contract as <see cref="Hotkey"/>. The
        /// <paramref name="description"/> is optional field-specific copy.</summary>
        private static SettingDefinition Pad(string key, string label, string defaultValue, Func<int[]> get, Action<int[]> set, string description = null)
        {
            // The getter reads back "" unless the stored array has exactly two entries; formatting
            // and parsing are left to GamepadComboFormat, and the out value from Parse is
            // discarded.
            var d = Define("gamepad", key, label, description, SettingType.Gamepad, defaultValue,
                () => { var v = get(); return v == null || v.Length != 2 ? "" : GamepadComboFormat.Format(v); },
                v => set(GamepadComboFormat.Parse(v, 2, out _)));
            // The combo size of 2 is written to the rule and the field under different names, and
            // both must agree with the Parse call above.
            d.Rule.ComboSize = 2;
            d.Field.ComboButtons = 2;
            // Every Pad row shares this group, so the gamepad shortcuts are checked as one set.
            d.Rule.UniqueGroup = "gamepadShortcuts";
            // Any gamepad shortcut change refreshes BOTH shortcut banners.
            d.Effects = SettingEffects.GamepadShortcuts | SettingEffects.GamepadReminder;
            return d;
        }

        /// <summary>
        /// Key, label and type go to both the field and the rule; default and description go only
        /// to the field. The string get and set delegates are the only path the renderer has to the
        /// underlying settings.
        /// </summary>
        private static SettingDefinition Define(string section, string key, string label, string description, SettingType type, string defaultValue, Func<string> get, Action<string> set)
        {
            // Effects, conditions and dynamic choices are left unset here; the factories and
            // Create fill them in after this object is built.
            return new SettingDefinition
            {
                Section = section,
                Field = new SettingField { Key = key, Label = label, Description = description, Type = type, Default = defaultValue },
                Rule = new SettingRule { Key = key, Label = label, Type = type },
                Get = get,
                Set = set,
            };
        }

        /// <summary>English labels for the Steam client language (SteamLang param).
        /// The value is what the game's Steam integration expects.</summary>
        public static readonly IReadOnlyList<(string Value, string Label)> SteamLanguages = new[]
        {
            ("Automatic", "Automatic (Steam client language)"),
            ("Arabic", "Arabic"), ("Brazilian", "Portuguese (Brazil)"), ("Bulgarian", "Bulgarian"),
            ("Schinese", "Chinese (Simplified)"), ("Tchinese", "Chinese (Traditional)"), ("Czech", "Czech"),
            ("Danish", "Danish"), ("Dutch", "Dutch"), ("English", "English"), ("Finnish", "Finnish"),
            ("French", "French"), ("German", "German"), ("Greek", "Greek"), ("Hungarian", "Hungarian"),
            ("Italian", "Italian"), ("Japanese", "Japanese"), ("Koreana", "Korean"), ("Latam", "Spanish (Latin America)"),
            ("Norwegian", "Norwegian"), ("Polish", "Polish"), ("Portuguese", "Portuguese"), ("Romanian", "Romanian"),
            ("Russian", "Russian"), ("Spanish", "Spanish (Spain)"), ("Swedish", "Swedish"), ("Thai", "Thai"),
            ("Turkish", "Turkish"), ("Ukrainian", "Ukrainian")
        };

        /// <summary>Epic Games store language values (EpicLang param); the value is shown as-is.</summary>
        public static readonly IReadOnlyList<string> EpicLanguages = new[]
        {
            "Arabic", "Brazilian", "Bulgarian", "Chinese", "Czech", "Danish", "Dutch", "English", "Finnish", "French", "German", "Greek",
            "Hungarian", "Italian", "Japanese", "Koreana", "Norwegian", "Polish", "Portuguese", "Romanian", "Russian", "Spanish", "Swedish",
            "Thai", "Turkish", "Ukrainian"
        };

        /// <summary>Input-lock key picker values. Default "End".</summary>
        public static readonly IReadOnlyList<string> LockKeys = new[]
        {
            "End", "Home", "Delete", "Multiply",
            "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
            "+", "-", "Numpad 0", "Numpad 1", "Numpad 2", "Numpad 3", "Numpad 4", "Numpad 5",
            "Numpad 6", "Numpad 7", "Numpad 8", "Numpad 9"
        };

        /// <summary>Divider colors offered by the picker. Black is the default.</summary>
        public static readonly IReadOnlyList<string> SplitColors = new[]
        {
            "Black", "Gray", "White",
            "Dark Blue", "Blue", "Purple", "Pink", "Red", "Orange", "Yellow", "Green"
        };
    }
}
