/*
 * Builds the per-game context menu sent to the client from a GameMenuContext, and splits the ids
 * that come back when an item is picked. Build fills seven groups in a fixed order: info, folders,
 * profile folders, runtime toggles, preferences, assets and remove. It then flattens them into one
 * list with separators. The Show* predicates decide which toggles appear, and SupportsApiIndex is
 * the input test that two of them share. Items that act on one folder or backup carry an
 * 'action:target' id, which ParseId splits. Every item comes from a small factory that sets its
 * Kind. Destructive items also get Danger and a localized Confirm text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Library
{
    // Some items are answered by the client rather than the host: changing the icon picks a file
    // on the client. They go out as client-side, the rest as host-side, and the id is all that
    // crosses over.
    public static class GameMenuBuilder
    {
        /// <summary>
        /// Action names used as item ids. Build sets the id of the submenus and of the plain items
        /// from these constants, and ParseId returns them as the action part.
        /// </summary>
        public static class Ids
        {
            /// <summary>
            /// Notes and Details are sent as client-side items, shown as ViewText and ShowDetails;
            /// Notes only appears when the game has notes.
            /// </summary>
            public const string Notes = "notes";
            public const string Details = "details";

            public const string OpenHandler = "openHandler";
            public const string OpenExeFolder = "openExeFolder";
            public const string OpenContentFolder = "openContentFolder";
            /// <summary>
            /// Added only when the content folder exists, together with OpenContentFolder, and
            /// marked as danger with a confirm text.
            /// </summary>
            public const string DeleteContentFolder = "deleteContentFolder";

            // Each takes a ':' followed by the folder it targets.
            public const string OpenUserConfig = "openUserConfig";
            public const string DeleteUserConfig = "deleteUserConfig";
            public const string OpenUserSave = "openUserSave";
            public const string DeleteUserSave = "deleteUserSave";
            public const string OpenDocumentsConfig = "openDocumentsConfig";
            public const string DeleteDocumentsConfig = "deleteDocumentsConfig";
            public const string OpenDocumentsSave = "openDocumentsSave";
            public const string DeleteDocumentsSave = "deleteDocumentsSave";
            /// <summary>
            /// Unlike the folder ids above, these two take a backup nickname after the ':' rather
            /// than a path.
            /// </summary>
            public const string OpenBackup = "openBackup";
            public const string DeleteBackup = "deleteBackup";

            /// <summary>
            /// These five ids are toggles; the item's Checked state is taken from the context, not
            /// stored here.
            /// </summary>
            public const string UseApiIndex = "useApiIndex";
            public const string UseGamepadButtonPress = "useGamepadButtonPress";
            public const string UseApiIndexForGuests = "useApiIndexForGuests";
            public const string KeepInstancesFolder = "keepInstancesFolder";
            public const string DisableProfiles = "disableProfiles";

            // Checked when the handler's update check is off.
            public const string DisableHandlerUpdate = "disableHandlerUpdate";

            /// <summary>
            /// ChangeIcon is the one client-side item in the assets group; GameAssets is a submenu
            /// that holds the cover and screenshots folder items.
            /// </summary>
            public const string ChangeIcon = "changeIcon";
            public const string GameAssets = "gameAssets";
            public const string OpenCoverFolder = "openCoverFolder";
            public const string OpenScreenshotsFolder = "openScreenshotsFolder";
            /// <summary>
            /// Id of a Choice item whose value is one of SteamLanguages.
            /// </summary>
            public const string SteamLanguage = "steamLanguage";

            public const string Remove = "remove";
        }

        /// <summary>
        /// Stored choice value that stands for the app's own language; it is shown with a localized
        /// label instead of this text.
        /// </summary>
        public const string AppSettingLanguage = "App Setting";

        /// <summary>
        /// The order here is the order of the choices. Matching against the context's value uses
        /// default string equality, so it is case-sensitive: "english" is not found and falls back
        /// to AppSettingLanguage.
        /// </summary>
        public static readonly IReadOnlyList<string> SteamLanguages = new[]
        {
            AppSettingLanguage, "Arabic", "Brazilian", "Bulgarian", "Czech", "Danish", "Dutch",
            "English", "Finnish", "French", "German", "Greek", "Hungarian", "Italian",
            "Japanese", "Koreana", "Latam", "Norwegian", "Polish", "Portuguese", "Romanian",
            "Russian", "Schinese", "Spanish", "Swedish", "Tchinese", "Thai", "Turkish", "Ukrainian",
        };

        // Whether the game's input setup allows the XInput API index.
        public static bool SupportsApiIndex(GameMenuContext c)
        {
            HandlerInputFlags inputs = c.Inputs;
            // XInput counts when it is on without reroute or the DInput device hook, or when the
            // proto XInput hook or SDL2 is on. For example, XInputEnabled with XInputReroute and
            // no other flag gives false.
            bool xinput = (inputs.XInputEnabled && !inputs.XInputReroute && !inputs.ProtoDinputDeviceHook) || inputs.ProtoXinputHook || inputs.Sdl2Enabled;

            // Even with XInput, device reorder, a single device file or DInput being enabled rules
            // the API index out.
            return xinput && !c.UseDevReorder && !c.CreateSingleDeviceFile && !inputs.DInputEnabled;
        }

        public static bool ShowUseApiIndex(GameMenuContext c)
        {
            return SupportsApiIndex(c);
        }

        public static bool ShowUseGamepadButtonPress(GameMenuContext c)
        {
            // Hidden when profiles are off either for all games or for this game.
            return !c.ProfilesDisabledGlobally && !c.DisableProfiles;
        }

        public static bool ShowUseApiIndexForGuests(GameMenuContext c)
        {
            // For guests the option needs API index support and at least one player per instance.
            // It also needs the API index to be off for everyone and profiles on for this game;
            // PlayersPerInstance of 0 hides it.
            return SupportsApiIndex(c) && c.PlayersPerInstance > 0 && !c.UseApiIndex && !c.DisableProfiles;
        }

        public static bool ShowKeepInstancesFolder(GameMenuContext c)
        {
            // Hidden whenever the context's KeepSymLinkOnExit is set.
            return !c.KeepSymLinkOnExit;
        }

        public static bool ShowDisableProfiles(GameMenuContext c)
        {
            return !c.ProfilesDisabledGlobally;
        }

        // Shown only where a Steam emulator would use it.
        public static bool ShowSteamLanguage(GameMenuContext c)
        {
            // Either a Steam id together with Goldberg, or either of the other two flags on its
            // own, is enough.
            return (!string.IsNullOrEmpty(c.SteamId) && c.UseGoldberg) || c.UseGoldbergNoOGSteamDlls || c.NeedsSteamEmulation;
        }

        public static GameMenu Build(GameMenuContext c)
        {
            // Groups are kept in display order; empty ones are dropped when the list is flattened
            // at the end.
            List<List<GameMenuItem>> groups = new List<List<GameMenuItem>>();

            List<GameMenuItem> infoGroup = new List<GameMenuItem>();
            if (c.HasNotes)
            {
                infoGroup.Add(ClientSide(Action(Ids.Notes, I18n.T("host.library.gameMenu.notes.label"), I18n.T("host.library.gameMenu.notes.description")), GameMenuClientAction.ViewText));
            }
            infoGroup.Add(ClientSide(Action(Ids.Details, I18n.T("host.library.gameMenu.details.label"), I18n.T("host.library.gameMenu.details.description")), GameMenuClientAction.ShowDetails));
            groups.Add(infoGroup);

            // The handler and exe folder items are always present, so this group is never empty.
            List<GameMenuItem> openFolders = new List<GameMenuItem>
            {
                Action(Ids.OpenHandler, I18n.T("host.library.gameMenu.openHandler.label"), I18n.T("host.library.gameMenu.openHandler.description")),
                Action(Ids.OpenExeFolder, I18n.T("host.library.gameMenu.openExeFolder.label"), I18n.T("host.library.gameMenu.openExeFolder.description")),
            };

            if (c.ContentFolderExists)
            {
                openFolders.Add(Action(Ids.OpenContentFolder, I18n.T("host.library.gameMenu.openContentFolder.label"), I18n.T("host.library.gameMenu.openContentFolder.description")));

                GameMenuItem deleteContent = Action(Ids.DeleteContentFolder, I18n.T("host.library.gameMenu.deleteContentFolder.label"), I18n.T("host.library.gameMenu.deleteContentFolder.description"));
                deleteContent.Danger = true;
                // Both confirm variants get the folder and the game name; ContentFolderRecycleBin
                // only picks which text is used.
                deleteContent.Confirm = c.ContentFolderRecycleBin ? I18n.T("host.library.gameMenu.deleteContentFolder.confirmRecycle", new { folder = c.ContentFolder, game = c.GameName }) : I18n.T("host.library.gameMenu.deleteContentFolder.confirmPermanent", new { folder = c.ContentFolder, game = c.GameName });

                openFolders.Add(deleteContent);
            }

            groups.Add(openFolders);

            // Each of the four calls below adds an open and a delete submenu, and only when its
            // folder list is non-empty.
            List<GameMenuItem> profileFolders = new List<GameMenuItem>();
            AddFolderSubmenus(profileFolders, c.UserConfigFolders, Ids.OpenUserConfig, I18n.T("host.library.gameMenu.openUserConfig.label"), Ids.DeleteUserConfig, I18n.T("host.library.gameMenu.deleteUserConfig.label"));
            AddFolderSubmenus(profileFolders, c.UserSaveFolders, Ids.OpenUserSave, I18n.T("host.library.gameMenu.openUserSave.label"), Ids.DeleteUserSave, I18n.T("host.library.gameMenu.deleteUserSave.label"));
            AddFolderSubmenus(profileFolders, c.DocumentsConfigFolders, Ids.OpenDocumentsConfig, I18n.T("host.library.gameMenu.openDocumentsConfig.label"), Ids.DeleteDocumentsConfig, I18n.T("host.library.gameMenu.deleteDocumentsConfig.label"));
            AddFolderSubmenus(profileFolders, c.DocumentsSaveFolders, Ids.OpenDocumentsSave, I18n.T("host.library.gameMenu.openDocumentsSave.label"), Ids.DeleteDocumentsSave, I18n.T("host.library.gameMenu.deleteDocumentsSave.label"));

            // Backups are listed by nickname rather than by folder.
            if (c.BackupNicknames.Count > 0)
            {
                GameMenuItem openBackup = Submenu(Ids.OpenBackup, I18n.T("host.library.gameMenu.openBackup.label"), I18n.T("host.library.gameMenu.openBackup.description"));
                // The delete submenu carries no description, only a label.
                GameMenuItem deleteBackup = Submenu(Ids.DeleteBackup, I18n.T("host.library.gameMenu.deleteBackup.label"), null);

                foreach (string nickname in c.BackupNicknames)
                {
                    // The nickname is both the label and the target. Because ParseId splits at the
                    // first ':', a nickname that itself contains ':' still arrives whole as the
                    // target.
                    openBackup.Children.Add(Action($"{Ids.OpenBackup}:{nickname}", nickname, null));

                    GameMenuItem deleteChild = Action($"{Ids.DeleteBackup}:{nickname}", nickname, null);
                    deleteChild.Danger = true;
                    deleteChild.Confirm = c.BackupsRecycleBin ? I18n.T("host.library.gameMenu.deleteBackup.confirmRecycle", new { name = nickname, game = c.GameName }) : I18n.T("host.library.gameMenu.deleteBackup.confirmPermanent", new { name = nickname, game = c.GameName });

                    deleteBackup.Children.Add(deleteChild);
                }

                profileFolders.Add(openBackup);
                profileFolders.Add(deleteBackup);
            }

            groups.Add(profileFolders);

            // All three toggles are optional, so this group can end up empty and then gets no
            // separator.
            List<GameMenuItem> runtime = new List<GameMenuItem>();
            if (ShowUseApiIndex(c))
            {
                runtime.Add(Toggle(Ids.UseApiIndex, I18n.T("host.library.gameMenu.useApiIndex.label"), c.UseApiIndex, I18n.T("host.library.gameMenu.useApiIndex.description")));
            }
            if (ShowUseGamepadButtonPress(c))
            {
                runtime.Add(Toggle(Ids.UseGamepadButtonPress, I18n.T("host.library.gameMenu.useGamepadButtonPress.label"), c.ProfileAssignGamepadByButtonPress, I18n.T("host.library.gameMenu.useGamepadButtonPress.description")));
            }
            if (ShowUseApiIndexForGuests(c))
            {
                runtime.Add(Toggle(Ids.UseApiIndexForGuests, I18n.T("host.library.gameMenu.useApiIndexForGuests.label"), c.UseApiIndexForGuests, I18n.T("host.library.gameMenu.useApiIndexForGuests.description")));
            }

            groups.Add(runtime);

            List<GameMenuItem> preferences = new List<GameMenuItem>();
            if (ShowKeepInstancesFolder(c))
            {
                preferences.Add(Toggle(Ids.KeepInstancesFolder, I18n.T("host.library.gameMenu.keepInstancesFolder.label"), c.KeepSymLink, I18n.T("host.library.gameMenu.keepInstancesFolder.description")));
            }
            if (ShowDisableProfiles(c))
            {
                preferences.Add(Toggle(Ids.DisableProfiles, I18n.T("host.library.gameMenu.disableProfiles.label"), c.DisableProfiles, I18n.T("host.library.gameMenu.disableProfiles.description")));
            }
            // Always added, unlike the two toggles above it.
            preferences.Add(Toggle(Ids.DisableHandlerUpdate, I18n.T("host.library.gameMenu.disableHandlerUpdate.label"), !c.CheckUpdate, I18n.T("host.library.gameMenu.disableHandlerUpdate.description")));

            groups.Add(preferences);

            // The icon item is always first and always present, so the assets group is never
            // empty.
            List<GameMenuItem> assets = new List<GameMenuItem> { ChangeIconItem() };

            GameMenuItem assetFolders = Submenu(Ids.GameAssets, I18n.T("host.library.gameMenu.gameAssets.label"), I18n.T("host.library.gameMenu.gameAssets.description"));
            if (c.CoverExists)
            {
                assetFolders.Children.Add(Action(Ids.OpenCoverFolder, I18n.T("host.library.gameMenu.openCoverFolder.label"), null));
            }
            if (c.ScreenshotsExist)
            {
                assetFolders.Children.Add(Action(Ids.OpenScreenshotsFolder, I18n.T("host.library.gameMenu.openScreenshotsFolder.label"), null));
            }
            // The submenu is added only when it has at least one child: with neither a cover nor
            // screenshots there is no GameAssets entry.
            if (assetFolders.Children.Count > 0)
            {
                assets.Add(assetFolders);
            }

            // 'App Setting' keeps the app's own language setting. Only shown where it would be
            // acted on.
            if (ShowSteamLanguage(c))
            {
                // The localized text is used for the label and in the description. The stored
                // value stays AppSettingLanguage.
                string appSetting = I18n.T("host.library.gameMenu.steamLanguage.appSetting");

                // Choices and ChoiceLabels are parallel lists, matched by index. Value falls back
                // to AppSettingLanguage when the context's language is null or not in the list.
                assets.Add(new GameMenuItem
                {
                    Id = Ids.SteamLanguage,
                    Kind = GameMenuItemKind.Choice,
                    Label = I18n.T("host.library.gameMenu.steamLanguage.label"),
                    Description = I18n.T("host.library.gameMenu.steamLanguage.description", new { appSetting }),
                    Choices = SteamLanguages.ToList(),
                    ChoiceLabels = SteamLanguages.Select(v => v == AppSettingLanguage ? appSetting : v).ToList(),
                    Value = SteamLanguages.Contains(c.SteamLanguage) ? c.SteamLanguage : AppSettingLanguage,
                });
            }

            groups.Add(assets);

            GameMenuItem remove = Action(Ids.Remove, I18n.T("host.library.gameMenu.remove.label"), I18n.T("host.library.gameMenu.remove.description"));
            remove.Danger = true;
            remove.Confirm = I18n.T("host.library.gameMenu.remove.confirm", new { game = c.GameName });
            // Remove sits in its own group so it is always last and always set apart by a
            // separator.
            groups.Add(new List<GameMenuItem> { remove });

            GameMenu menu = new GameMenu { GameId = c.GameId };

            // One flat list with a separator between the populated groups; empty groups are
            // skipped.
            int seq = 0;

            // Trace: info, folders, empty profile folders, empty runtime, preferences, assets and
            // remove give five groups. That yields separators separator1 to separator4, with none
            // before the first group or after the last.
            foreach (List<GameMenuItem> group in groups.Where(g => g.Count > 0))
            {
                if (menu.Items.Count > 0)
                {
                    // The counter only rises when a separator is added, so separator ids are
                    // unique within one menu and numbered from 1.
                    menu.Items.Add(new GameMenuItem { Id = $"separator{++seq}", Kind = GameMenuItemKind.Separator });
                }

                menu.Items.AddRange(group);
            }

            return menu;
        }

        // The id arrives as e.g. 'openBackup:name'. The part before the first ':' is the action,
        // the rest is the target; an id without one has no target.
        public static (string action, string target) ParseId(string itemId)
        {
            // Trace: "deleteUserSave:C:\Saves" gives ("deleteUserSave", "C:\Saves"), because only
            // the first ':' counts. "notes" gives ("notes", null). A null itemId throws here.
            int split = itemId.IndexOf(':');

            return split < 0 ? (itemId, null) : (itemId.Substring(0, split), itemId.Substring(split + 1));
        }

        /// <summary>
        /// Adds nothing for an empty list. Otherwise it adds one open submenu and one delete
        /// submenu, each with one child per folder, in list order.
        /// </summary>
        private static void AddFolderSubmenus(List<GameMenuItem> items, List<MenuFolderTarget> folders, string openId, string openLabel, string deleteId, string deleteLabel)
        {
            if (folders.Count == 0)
            {
                return;
            }

            GameMenuItem open = Submenu(openId, openLabel, null);
            GameMenuItem delete = Submenu(deleteId, deleteLabel, null);

            foreach (MenuFolderTarget folder in folders)
            {
                // The folder path becomes the id's target and the child's description, while the
                // label is the folder's own label.
                open.Children.Add(Action($"{openId}:{folder.Path}", folder.Label, folder.Path));

                GameMenuItem deleteChild = Action($"{deleteId}:{folder.Path}", folder.Label, folder.Path);
                deleteChild.Danger = true;
                // Each folder's own RecycleBin flag picks its confirm text, so children of one
                // delete submenu can differ.
                deleteChild.Confirm = folder.RecycleBin ? I18n.T("host.library.gameMenu.deleteFolder.confirmRecycle", new { folder = folder.Path }) : I18n.T("host.library.gameMenu.deleteFolder.confirmPermanent", new { folder = folder.Path });

                delete.Children.Add(deleteChild);
            }

            items.Add(open);
            items.Add(delete);
        }

        /// <summary>
        /// Sets ClientAction on the item it is given and returns that same item, so it can wrap a
        /// factory call.
        /// </summary>
        private static GameMenuItem ClientSide(GameMenuItem item, GameMenuClientAction action)
        {
            item.ClientAction = action;

            return item;
        }

        private static GameMenuItem ChangeIconItem()
        {
            GameMenuItem item = ClientSide(Action(Ids.ChangeIcon, I18n.T("host.library.gameMenu.changeIcon.label"), I18n.T("host.library.gameMenu.changeIcon.description")), GameMenuClientAction.ChangeIcon);
            // Three filters are listed: images and executables together first, then images only,
            // then executables only.
            item.FileFilters = new List<FileFilter>
            {
                new FileFilter { Name = I18n.T("host.library.gameMenu.changeIcon.filters.imagesAndExecutables"), Extensions = new List<string> { "png", "jpg", "jpeg", "jfif", "gif", "bmp", "tif", "tiff", "ico", "exe" } },
                new FileFilter { Name = I18n.T("host.library.gameMenu.changeIcon.filters.images"), Extensions = new List<string> { "png", "jpg", "jpeg", "jfif", "gif", "bmp", "tif", "tiff", "ico" } },
                new FileFilter { Name = I18n.T("host.library.gameMenu.changeIcon.filters.executables"), Extensions = new List<string> { "exe" } },
            };

            return item;
        }

        /// <summary>
        /// Action, Toggle and Submenu differ only in Kind; Toggle also sets Checked from the given
        /// value.
        /// </summary>
        private static GameMenuItem Action(string id, string label, string description)
        {
            return new GameMenuItem { Id = id, Kind = GameMenuItemKind.Action, Label = label, Description = description };
        }

        private static GameMenuItem Toggle(string id, string label, bool value, string description)
        {
            return new GameMenuItem { Id = id, Kind = GameMenuItemKind.Toggle, Label = label, Checked = value, Description = description };
        }

        private static GameMenuItem Submenu(string id, string label, string description)
        {
            return new GameMenuItem { Id = id, Kind = GameMenuItemKind.Submenu, Label = label, Description = description };
        }
    }
}
