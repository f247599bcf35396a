/*
 * Serves the settings endpoint. It builds a per-language catalog of setting definitions and turns
 * it into a schema with copied field metadata and freshly read choice lists. Every value is read
 * through a guarded getter. On save, the whole request is validated first, and then only values
 * that differ after normalization are written. The combined effects of the changed definitions
 * drive the reconfiguration, and a SettingsChanged event lists the written keys. Player identities
 * and game folders follow the same validate, write and emit pattern. Shortcut reminder images are
 * drawn on background tasks behind one lock, and a language marker file decides at startup whether
 * they must be drawn again.
 */
using System.Linq;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Library;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Cache;
using Nucleus.Gaming.Coop.InputManagement.Gamepads;
using Nucleus.Gaming.Localization;
using System.IO;
using Nucleus.Gaming;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// The <c>settings</c> service. Knows nothing of the transport: it reads and writes
    /// the desktop settings and tells its <see cref="NucleusCore"/> what to reconfigure.
    /// </summary>
    public sealed class SettingsService : ISettingsService
    {
        /// <summary>
        /// Supplies the event bus, the game folder search list and the notifier used after saves.
        /// </summary>
        private readonly NucleusCore core;
        private readonly IGamepadReader gamepads;

        /// <summary>The catalog resolved for the language it was built for.</summary>
        private volatile LocalizedCatalog localized;

        public SettingsService(NucleusCore core, IGamepadReader gamepads = null)
        {
            this.core = core;
            // Falls back to an XInput reader when no reader is injected.
            this.gamepads = gamepads ?? new XInputGamepadReader();

            // Localized shortcut reminders are drawn in the background. Regenerate
            // them when missing or drawn in another language.
            bool languageChanged = !string.Equals(
                ReadReminderLocale(), I18n.Locale, System.StringComparison.OrdinalIgnoreCase);
            // A missing or unreadable marker reads as null and counts as a language change. For
            // example, a marker holding "en" while the locale is "fr" redraws both images even if
            // both files exist.
            bool keyboardNeeded = languageChanged || !File.Exists(KeyboardReminderPath);
            bool gamepadNeeded = languageChanged || !File.Exists(GamepadReminderPath);
            if (keyboardNeeded || gamepadNeeded)
                RenderRemindersInBackground(keyboardNeeded, gamepadNeeded);
            // Every later language change redraws both images, whether or not the files exist.
            I18n.LanguageChanged += (s, e) => RenderRemindersInBackground(true, true);
        }

        /// <summary>Metadata and binding for each key, resolved for the current language.</summary>
        private System.Collections.Generic.List<SettingDefinition> Catalog
        {
            get
            {
                // The volatile field is read once into a local. Two threads may both build a
                // catalog; whichever stores last wins, and each returns a consistent pair.
                LocalizedCatalog cached = localized;
                string locale = I18n.Locale;
                // The string comparison here is ordinal and case-sensitive, unlike the
                // case-insensitive marker check in the constructor.
                if (cached == null || cached.Locale != locale)
                {
                    // Each rebuild creates brand-new definitions, so nothing from the previous
                    // language's catalog is reused.
                    cached = new LocalizedCatalog(locale, SettingsCatalog.Create());
                    localized = cached;
                }
                return cached.Definitions;
            }
        }

        /// <summary>The localized keyboard reminder file.</summary>
        private static string KeyboardReminderPath =>
            Path.Combine(NucleusPaths.Shortcuts, "KbShortcutsReminder.jpeg");

        /// <summary>The localized gamepad reminder file.</summary>
        private static string GamepadReminderPath =>
            Path.Combine(NucleusPaths.Shortcuts, "XShortcutsReminder.jpeg");

        /// <summary>
        /// Records the language in which both reminder images were last drawn together.
        /// </summary>
        private static string ReminderLocalePath =>
            Path.Combine(NucleusPaths.Shortcuts, "ShortcutsReminder.language");

        /// <summary>
        /// Returns the trimmed marker text, or null when the file is absent.
        /// </summary>
        private static string ReadReminderLocale()
        {
            try
            {
                return File.Exists(ReminderLocalePath)
                    ? File.ReadAllText(ReminderLocalePath).Trim()
                    : null;
            }
            catch (System.Exception ex)
            {
                // A read failure is logged and reported as null, so the constructor redraws
                // instead of failing.
                ServiceLog.Warn("the language of the shortcut reminder images could not be read", ex);
                return null;
            }
        }

        /// <inheritdoc />
        public SettingsSchema GetSchema()
        {
            // Sections come from the static section list, while their fields come from the
            // localized catalog.
            var schema = new SettingsSchema();
            foreach (SettingSectionDefinition section in SettingsCatalog.Sections)
            {
                var dto = new SettingsSection
                {
                    Id = section.Id,
                    Title = section.Title,
                    Description = section.Description
                };
                // Only the "audio" section gets a description computed at runtime.
                if (section.Id == "audio")
                {
                    // Name the default audio output in the section description.
                    string output = SystemChoices.DefaultAudioOutput();
                    // With no default output found, the catalog's own description is kept.
                    if (output != null) dto.Description = SettingsCatalog.AudioSectionDescription(output);
                }

                // A definition whose section matches no listed section is left out of the schema,
                // but GetValues still reports it.
                foreach (SettingDefinition definition in Catalog.Where(d => d.Section == section.Id))
                {
                    // The field is copied because its choices are replaced below, and the cached
                    // catalog must stay untouched.
                    SettingField field = Copy(definition.Field);

                    // The lists of profiles, keyboards and languages come from disk / the OS.
                    if (definition.DynamicChoices != null)
                    {
                        // Dynamic lists are evaluated on every schema read, so a newly added file
                        // or device appears without a restart.
                        field.Choices = definition.DynamicChoices();
                        // The stored value is read through SafeGet, so a failing getter only means
                        // no extra choice is added.
                        AddCurrentChoice(field, SafeGet(definition));
                    }

                    dto.Fields.Add(field);
                }

                schema.Sections.Add(dto);
            }

            // The gamepad buttons, in the combo encoding, named for the selected
            // controller. Resolved on every read because the names depend on it.
            string gamepadType = App_GamePadNavigation.Type ?? nameof(GamepadTypes.Xbox);
            // Each button becomes a choice whose value is its code in invariant digits; for
            // example, code 5 gives value "5" with a name that depends on the controller type.
            schema.GamepadButtons = GamepadComboFormat.Buttons
                .Select(b => new SettingChoice
                {
                    Value = b.Code.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Label = GamepadComboFormat.Name(b.Code, gamepadType)
                })
                .ToList();
            return schema;
        }

        /// <inheritdoc />
        public System.Collections.Generic.Dictionary<string, string> GetValues()
            => Catalog.ToDictionary(d => d.Field.Key, SafeGet, System.StringComparer.Ordinal);

        /// <inheritdoc />
        public System.Collections.Generic.List<ValidationError> SetValues(SetSettingsRequest request)
        {
            // A null request or a null value map is rejected before anything is read.
            if (request?.Values == null)
                throw new BridgeException(
                    BridgeErrorKind.InvalidParams, "values are required.");

            // This snapshot is the "before" state used both by validation and by the change check
            // below.
            var current = GetValues();
            // One rule per definition. Dynamic fields that are actually submitted are checked
            // against the choices found right now.
            var rules = Catalog
                .Select(d => RuleFor(d, request.Values.ContainsKey(d.Field.Key)))
                .ToList();

            // Everything is checked before anything is written: a save either applies
            // fully or not at all.
            var errors = SettingsValidator.Validate(
                request.Values, current, rules, SettingsCatalog.ExclusiveRules);
            // Any error returns the list with nothing written.
            if (errors.Count > 0) return errors;

            var changed = new System.Collections.Generic.List<SettingDefinition>();
            foreach (SettingDefinition definition in Catalog)
            {
                // Keys that are not submitted are skipped; submitted keys that match no definition
                // are never written by this loop.
                if (!request.Values.TryGetValue(definition.Field.Key, out string submitted)) continue;

                current.TryGetValue(definition.Field.Key, out string before);
                // The validation message is discarded, because validation has already passed for
                // every submitted value.
                string normalized = SettingsValidator.Normalize(
                    rules.First(r => r.Key == definition.Field.Key), submitted, before, out _);
                // A value equal to the stored one after normalization is neither written nor
                // listed in the event. For example, submitting "1" over a stored "1" is a no-op.
                if (normalized == before) continue;

                // Values are written in catalog order.
                definition.Set(normalized);
                changed.Add(definition);
            }

            // Reaching here means the error list is empty; nothing changed, so no effects run and
            // no event is sent.
            if (changed.Count == 0) return errors;

            // The flags are OR-ed together, so each effect runs once even when several changed
            // settings request it.
            ApplyEffects(changed.Aggregate(SettingEffects.None, (effects, d) => effects | d.Effects));
            ServiceLog.Info("settings saved: " + string.Join(", ", changed.Select(d => d.Field.Key)));

            // The event is emitted after the effects have run, and it lists only the keys actually
            // written.
            core.Events.Emit(new SettingsChanged
            {
                Keys = changed.Select(d => d.Field.Key).ToList()
            });
            return errors;
        }

        /// <inheritdoc />
        public PlayerIdentities GetPlayers()
        {
            // Blank entries stand for default names and IDs.
            var players = CurrentPlayers();
            return new PlayerIdentities
            {
                Players = players,

                // The distinct custom names remembered across settings backups,
                // offered for quick reuse.
                NicknameHistory = PlayersIdentityCache.NicknamesBackup
                    .Concat(players.Select(p => p.Nickname))
                    .Where(n => !string.IsNullOrWhiteSpace(n) && !IsDefaultNickname(n))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, System.StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
            };
        }

        /// <inheritdoc />
        public System.Collections.Generic.List<ValidationError> SetPlayers(PlayerIdentities players)
        {
            // A null payload or player list is rejected before validation.
            if (players?.Players == null)
                throw new BridgeException(
                    BridgeErrorKind.InvalidParams, "players are required.");

            (System.Collections.Generic.List<ValidationError> errors, System.Collections.Generic.List<PlayerIdentity> save)
                = PlayerIdentitiesRules.Validate(players.Players, CurrentPlayers());
            // Validation returns either errors or the identities to write, checked against the
            // currently stored ones.
            if (errors.Count > 0) return errors;

            // The game profiles folder is created before the cache is written.
            Directory.CreateDirectory(Globals.GameProfilesFolder);
            foreach (PlayerIdentity p in save)
            {
                // Player numbers are 1-based; cache slots are 0-based.
                int index = p.Number - 1;
                // Only differing values are written.
                if (PlayersIdentityCache.GetNicknameAt(index) != p.Nickname)
                    PlayersIdentityCache.SetNicknameAt(index, p.Nickname);
                // A slot beyond the stored Steam ID list counts as "". An empty ID for such a slot
                // is therefore not written.
                if ((index < PlayersIdentityCache.PlayersSteamId.Count
                     ? PlayersIdentityCache.PlayersSteamId[index] : "") != p.SteamId)
                    PlayersIdentityCache.SetSteamIdAt(index, p.SteamId);
            }
            // Both backups run once, after every slot has been written.
            PlayersIdentityCache.BackupNicknames();
            PlayersIdentityCache.BackupSteamIds();

            ServiceLog.Info("player nicknames and Steam IDs saved");
            // Player changes are announced under the single key "players".
            core.Events.Emit(new SettingsChanged { Keys = new System.Collections.Generic.List<string> { "players" } });
            return errors;
        }

        /// <summary>
        /// Reads the live search state and folder list from the core.
        /// </summary>
        public GameFolders GetGameFolders() => GameFoldersOf(
            core.AutoSearch.Enabled, core.AutoSearch.Folders);

        public GameFolders AddGameFolder(GameFolderRequest request)
        {
            // Normalizes and validates the path first. A folder that does not exist is reported as
            // FolderNotFound, with the path included in the error data.
            string path = GameFolderPath(request);
            if (!Directory.Exists(path))
                throw new BridgeException(
                    BridgeErrorKind.FolderNotFound,
                    I18n.T("host.errors.folderNotFound"), new { folderNotFound = path });

            // The event is sent only when AddFolder reports a change, but the full list is
            // returned either way.
            if (core.AutoSearch.AddFolder(path))
            {
                ServiceLog.Info("game folder added: " + path);
                core.Events.Emit(new SettingsChanged { Keys = new System.Collections.Generic.List<string> { GameFoldersKey } });
            }
            return GetGameFolders();
        }

        public GameFolders RemoveGameFolder(GameFolderRequest request)
        {
            // Removal does not check that the folder exists, so an entry whose folder is gone can
            // still be removed.
            if (core.AutoSearch.RemoveFolder(GameFolderPath(request)))
            {
                ServiceLog.Info("game folder removed: " + request.Path);
                core.Events.Emit(new SettingsChanged { Keys = new System.Collections.Generic.List<string> { GameFoldersKey } });
            }
            return GetGameFolders();
        }

        /// <summary>
        /// Change key for the game folders. The client refetches the collection when
        /// it arrives.
        /// </summary>
        public const string GameFoldersKey = "gameFolders";

        /// <summary>
        /// Existence is checked on every call, so the flags reflect the disk at the moment of
        /// reading. The search flag is passed through as is, including null.
        /// </summary>
        internal static GameFolders GameFoldersOf(bool? autoSearch, System.Collections.Generic.IReadOnlyList<string> folders)
            => new GameFolders
            {
                AutoSearch = autoSearch,
                Folders = folders.Select(f => new GameFolder
                {
                    Path = f,
                    Exists = Directory.Exists(f)
                }).ToList()
            };

        private static string GameFolderPath(GameFolderRequest request)
        {
            // Surrounding spaces are trimmed, then quotes. For example, `  "C:\Games"  ` becomes
            // `C:\Games`. A null request or path becomes "" and is rejected.
            string path = request?.Path?.Trim().Trim('"') ?? "";
            if (path.Length == 0)
                throw new BridgeException(
                    BridgeErrorKind.InvalidParams, "path is required.");

            // Only full paths are accepted; a path rooted at the current drive is not.
            try
            {
                // "Games" is rejected because it is not rooted. "\Games" is rejected because it is
                // rooted at the current drive. "\\server\share" passes the check.
                if (!Path.IsPathRooted(path)
                    || (path.StartsWith("\\", System.StringComparison.Ordinal)
                        && !path.StartsWith("\\\\", System.StringComparison.Ordinal)))
                    throw new System.ArgumentException("not a full path", "request");
                return Path.GetFullPath(path);
            }
            catch (System.Exception)
            {
                // Any failure, including one from GetFullPath, becomes InvalidParams, and the
                // original exception is dropped.
                throw new BridgeException(
                    BridgeErrorKind.InvalidParams, "path is not a valid folder path.");
            }
        }

        public async System.Threading.Tasks.Task<string> CaptureGamepadCombo(
            CaptureComboRequest request, System.Threading.CancellationToken cancellationToken)
        {
            // A missing count defaults to two buttons; only 1 and 2 are accepted.
            int buttons = request?.Buttons ?? 2;
            if (buttons != 1 && buttons != 2)
                throw new BridgeException(
                    BridgeErrorKind.InvalidParams, "buttons must be 1 or 2.");
            // Fails fast when no pad is connected, instead of waiting for a press.
            if (!GamepadComboCapture.AnyConnected(gamepads))
                throw new BridgeException(
                    BridgeErrorKind.DeviceRequired, I18n.T("host.settings.errors.noGamepad"), new { reason = "noGamepad" });

            try
            {
                // The blocking capture runs on the thread pool with the token. Cancellation is not
                // caught here and reaches the caller.
                return await System.Threading.Tasks.Task.Run(
                    () => GamepadComboCapture.Capture(gamepads, buttons, cancellationToken),
                    cancellationToken);
            }
            catch (System.TimeoutException)
            {
                // Only a timeout is mapped to DeviceRequired, with reason "timeout".
                throw new BridgeException(
                    BridgeErrorKind.DeviceRequired,
                    I18n.T("host.settings.errors.noButtonPressed"), new { reason = "timeout" });
            }
        }

        /// <summary>
        /// Draws the localized shortcut reminder images in the current language.
        /// No-op when both flags are false.
        /// </summary>
        public void RenderReminders(bool keyboard, bool gamepad)
        {
            // Values are read before taking the lock, so a queued render draws the settings as
            // they were when it was called.
            var values = GetValues();

            // A missing or empty type falls back to Xbox.
            string gamepadType = values.TryGetValue("gamepad.type", out string t)
                                 && t.Length > 0 ? t : nameof(GamepadTypes.Xbox);

            // Serializes renders started from the constructor, language changes and saves, so two
            // tasks never write the same image at once.
            lock (reminderGate)
            {
                try
                {
                    // The locale is captured at the start, so the marker names the language the
                    // images were drawn in.
                    string locale = I18n.Locale;
                    if (keyboard)
                    {
                        // A shortcut with no stored binding is drawn with an empty binding.
                        var rows = SettingsCatalog.KeyboardReminderRows
                            .Select(r => (r.Label, values.TryGetValue(r.Key, out string b) ? b : ""))
                            .ToList();
                        ShortcutsReminderRenderer.RenderKeyboard(KeyboardReminderPath, rows);
                    }
                    if (gamepad)
                    {
                        // Each binding is parsed as a combo of up to two buttons. Text that cannot
                        // be parsed is drawn with no buttons.
                        var rows = SettingsCatalog.GamepadReminderRows
                            .Select(r => (r.Label,
                                          GamepadComboFormat.Parse(
                                              values.TryGetValue(r.Key, out string v) ? v : "",
                                              2, out string _) ?? System.Array.Empty<int>()))
                            .ToList();
                        // Button images are loaded from a folder named after the gamepad type.
                        string images = Path.Combine(NucleusPaths.GamepadImages, gamepadType);
                        ShortcutsReminderRenderer.RenderGamepad(GamepadReminderPath, rows,
                            gamepadType, images);
                    }

                    // Recorded last, so the next restart only draws what is missing.
                    if (keyboard && gamepad) File.WriteAllText(ReminderLocalePath, locale);
                }
                catch (System.Exception ex)
                {
                    // Errors are logged and not rethrown, because this usually runs on a
                    // background task.
                    ServiceLog.Warn("shortcut reminder images could not be drawn", ex);
                }
            }
        }

        /// <summary>
        /// Case-insensitively matches the default name of any player number from 1 to MaxPlayers.
        /// </summary>
        private static bool IsDefaultNickname(string nickname) =>
            Enumerable.Range(1, PlayerIdentitiesRules.MaxPlayers)
                .Any(n => System.StringComparer.OrdinalIgnoreCase.Equals(
                              nickname, PlayerIdentitiesRules.DefaultNickname(n)));

        /// <summary>
        /// The identities currently stored, with default names and IDs left blank.
        /// </summary>
        private static System.Collections.Generic.List<PlayerIdentity> CurrentPlayers()
            => Enumerable.Range(1, PlayerIdentitiesRules.MaxPlayers).Select(n =>
            {
                int i = n - 1;
                string nickname = PlayersIdentityCache.GetNicknameAt(i) ?? "";
                // A slot beyond the stored list, or a null entry, reads as "".
                string steam = i < PlayersIdentityCache.PlayersSteamId.Count
                    ? PlayersIdentityCache.PlayersSteamId[i] ?? "" : "";
                return new PlayerIdentity
                {
                    Number = n,
                    Nickname = nickname == PlayerIdentitiesRules.DefaultNickname(n) ? "" : nickname,
                    SteamId = steam == PlayerIdentitiesRules.DefaultSteamId(n) ? "" : steam
                };
            }).ToList();

        /// <summary>
        /// Guards RenderReminders, so only one render runs at a time per service instance.
        /// </summary>
        private readonly object reminderGate = new object();

        /// <summary>Copies the metadata; bindings and condition predicates stay private.</summary>
        private static SettingField Copy(SettingField field) => new SettingField
        {
            Key = field.Key,
            Label = field.Label,
            Description = field.Description,
            Type = field.Type,
            Choices = field.Choices.Select(c => new SettingChoice { Value = c.Value, Label = c.Label }).ToList(),
            Min = field.Min,
            Max = field.Max,
            Step = field.Step,
            Unit = field.Unit,
            Default = field.Default,
            RequiresRestart = field.RequiresRestart,
            Confirm = field.Confirm == null
                ? null
                : new SettingConfirmation
                {
                    Values = field.Confirm.Values.ToList(),
                    Title = field.Confirm.Title,
                    Message = field.Confirm.Message,
                    ConfirmLabel = field.Confirm.ConfirmLabel
                },
            MaxLength = field.MaxLength,
            ComboButtons = field.ComboButtons,
            VisibleWhen = Copy(field.VisibleWhen),
            EnabledWhen = Copy(field.EnabledWhen)
        };

        /// <summary>
        /// A null condition stays null; the value list is copied.
        /// </summary>
        private static SettingCondition Copy(SettingCondition condition)
            => condition == null
                ? null
                : new SettingCondition { Key = condition.Key, Values = condition.Values.ToList() };

        /// <summary>
        /// A dynamic list may not contain the value the profile already stores
        /// (a file removed, a keyboard unplugged); it is added, marked as not available,
        /// so the current selection is still shown.
        /// </summary>
        private static void AddCurrentChoice(SettingField field, string current)
        {
            // Appended only when the stored value is non-empty and absent from the list. For
            // example, a stored "kb2" missing from the found keyboards is added, labeled as not
            // available.
            if (!string.IsNullOrEmpty(current) && field.Choices.All(c => c.Value != current))
                field.Choices.Add(new SettingChoice
                {
                    Value = current,
                    Label = I18n.T("common.notAvailable", new { value = current })
                });
        }

        private static string SafeGet(SettingDefinition definition)
        {
            // A null from the getter becomes "".
            try { return definition.Get() ?? ""; }
            catch (System.Exception ex)
            {
                // A read failure is logged and reported as an empty value, so one setting cannot
                // fail a whole read or save.
                ServiceLog.Warn("setting " + definition.Field.Key + " could not be read", ex);
                return "";
            }
        }

        /// <summary>
        /// The rule for one field at one save. A field with a dynamic list that is
        /// being saved is checked against the choices currently found; otherwise
        /// its own rule is used.
        /// </summary>
        private static SettingRule RuleFor(SettingDefinition definition, bool beingSaved)
        {
            // When a dynamic list is in use, the returned rule carries only the key, label, type
            // and current values. Its bounds, length, group and combo size keep their defaults.
            if (definition.DynamicChoices == null || !beingSaved) return definition.Rule;

            return new SettingRule
            {
                Key = definition.Rule.Key,
                Label = definition.Rule.Label,
                Type = definition.Rule.Type,
                AllowedValues = definition.DynamicChoices().Select(c => c.Value).ToList()
            };
        }

        /// <summary>
        /// The reconfiguration that follows a save.
        /// </summary>
        private void ApplyEffects(SettingEffects effects)
        {
            // Example: 1 horizontal and 2 vertical lines give (1+1)*(2+1) = 6 players.
            if (effects.HasFlag(SettingEffects.LayoutMaxPlayers))
                App_Layouts.MaxPlayers = (App_Layouts.HorizontalLines + 1) * (App_Layouts.VerticalLines + 1);
            if (effects.HasFlag(SettingEffects.GamepadShortcuts))
                TryRun("GamepadShortcuts.UpdateShortcutsValue", GamepadShortcuts.UpdateShortcutsValue);
            if (effects.HasFlag(SettingEffects.GameProfiles))
            {
                // Sends a notification through the core's notifier, then raises the hook with the
                // current disable flag.
                core.Notifier.Everything();
                LibraryHooks.RaiseGameProfilesSettingChanged(App_Misc.DisableGameProfiles);
            }
            // The reminders show the shortcuts, so they are drawn again.
            bool redrawKeyboard = effects.HasFlag(SettingEffects.KeyboardReminder);
            bool redrawGamepad = effects.HasFlag(SettingEffects.GamepadReminder);
            // Only the affected image is redrawn, so a partial redraw leaves the language marker
            // untouched.
            if (redrawKeyboard || redrawGamepad)
                RenderRemindersInBackground(redrawKeyboard, redrawGamepad);
        }

        /// <summary>
        /// Not awaited; RenderReminders handles its own drawing errors.
        /// </summary>
        private void RenderRemindersInBackground(bool keyboard, bool gamepad)
            => System.Threading.Tasks.Task.Run(() => RenderReminders(keyboard, gamepad));

        private static void TryRun(string name, System.Action action)
        {
            // Logs under the given name and swallows the exception, so the caller keeps going.
            try { action(); }
            catch (System.Exception ex) { ServiceLog.Warn(name + " failed", ex); }
        }

        /// <summary>
        /// Every setting's definition for one language. Rebuilt when the active
        /// language changes.
        /// </summary>
        private sealed class LocalizedCatalog
        {
            /// <summary>
            /// Pairs a locale with the definitions built for it. Both are read-only after
            /// construction, so the pair can be published through one volatile write.
            /// </summary>
            public LocalizedCatalog(string locale, System.Collections.Generic.List<SettingDefinition> definitions)
            {
                Locale = locale;
                Definitions = definitions;
            }

            public string Locale { get; }

            public System.Collections.Generic.List<SettingDefinition> Definitions { get; }
        }
    }

    /// <summary>
    /// The rules one setting is checked against on save.
    /// </summary>
    public sealed class SettingRule
    {
        public string Key { get; set; } = "";

        public string Label { get; set; } = "";

        public SettingType Type { get; set; }

        public double? Min { get; set; }

        public double? Max { get; set; }

        /// <summary>
        /// For dynamic fields, RuleFor fills this with the choices found at save time.
        /// </summary>
        public System.Collections.Generic.IReadOnlyCollection<string> AllowedValues { get; set; }

        public int? MaxLength { get; set; }

        /// <summary>Buttons a gamepad combo may use (<see cref="GamepadComboFormat"/>).</summary>
        public int ComboSize { get; set; } = 2;

        /// <summary>
        /// Keys that must not repeat a value within the group.
        /// </summary>
        public string UniqueGroup { get; set; }
    }

    /// <summary>
    /// Toggles that may not be on together: <see cref="First"/> and
    /// each of <see cref="Others"/>.
    /// </summary>
    public sealed class ExclusiveRule
    {
        /// <summary>
        /// Stores the given list as passed.
        /// </summary>
        public ExclusiveRule(string first, System.Collections.Generic.IReadOnlyList<string> others, string message)
        {
            First = first;
            Others = others;
            Message = message;
        }

        public string First { get; }

        public System.Collections.Generic.IReadOnlyList<string> Others { get; }

        public string Message { get; }
    }
}
