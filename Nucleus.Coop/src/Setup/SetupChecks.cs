/*
 * Builds the list of pre-launch checks for the selected game from the session's game and the
 * static GameProfile. Each condition adds a SetupCheck with a state, a localized title, and an
 * optional detail and action label. The list is then reordered so errors come first, then
 * warnings, running and info checks. Elevation status and a flag read by reflection from the entry
 * assembly are each worked out once, on first use, and reused by later calls.
 * RestartAsAdministrator relaunches the app elevated and ends the current process when the launch
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Setup
{
    internal static class SetupChecks
    {
        /// <summary>
        /// Stable ids for each check. HandlerUpToDate is also the key looked up in
        /// session.BusyChecks to show that check as running.
        /// </summary>
        public const string GameFound = "gameFound";
        public const string HandlerUpToDate = "handlerUpToDate";
        public const string OneDrive = "oneDrive";
        public const string GameLocation = "gameLocation";
        public const string Admin = "admin";
        public const string NucleusLocation = "nucleusLocation";
        public const string Devices = "devices";
        public const string Players = "players";
        public const string InputLock = "inputLock";
        public static List<SetupCheck> Compute(SetupSession session)
        {
            var checks = new List<SetupCheck>();
            var userGame = session.Game;
            var info = GameProfile.Game;
            // Without both a session game and a loaded handler no check applies, so an empty list
            // is returned.
            if (userGame == null || info == null) return checks;
            // A null path becomes empty so the checks below need no null tests. File.Exists
            // returns false for an empty string, so that case is reported as a missing game.
            string exePath = userGame.ExePath ?? "";

            checks.Add(File.Exists(exePath)
                ? Check(GameFound, CheckState.Ok, I18n.T("host.setup.checks.gameFound.ok"), exePath)
                : Check(GameFound, CheckState.Error, I18n.T("host.setup.checks.gameFound.missing"), exePath, I18n.T("host.setup.checks.gameFound.action")));

            // While the handler is being updated, the check shows Running instead of asking for
            // update status.
            if (session.BusyChecks.Contains(HandlerUpToDate))
            {
                checks.Add(Check(HandlerUpToDate, CheckState.Running, I18n.T("host.setup.checks.handler.updating")));
            }
            else
            {
                // With no updater in the session, the handler's own UpdateAvailable flag decides.
                // In that case latest is null, so the warning carries no version detail and no
                // action label.
                bool updateAvailable = session.HandlerUpdater?.IsUpdateAvailable(info.GUID) ?? info.UpdateAvailable;
                int? latest = session.HandlerUpdater?.LatestVersion(info.GUID);
                checks.Add(updateAvailable
                    ? Check(HandlerUpToDate, CheckState.Warning, I18n.T("host.setup.checks.handler.updateAvailable"),
                        latest.HasValue ? I18n.T("host.setup.checks.handler.version", new { version = latest.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) }) : null,
                        session.HandlerUpdater != null ? I18n.T("host.setup.checks.handler.action") : null)
                    : Check(HandlerUpToDate, CheckState.Ok, I18n.T("host.setup.checks.handler.upToDate")));
            }

            // An ordinal, case-sensitive prefix test: "Documents\Saves" matches, "documents\Saves"
            // does not.
            bool usesDocuments = StartsWithDocuments(info.UserProfileSavePath)
                                 || StartsWithDocuments(info.UserProfileConfigPath)
                                 || StartsWithDocuments(info.DocumentsSavePath)
                                 || StartsWithDocuments(info.DocumentsConfigPath);

            // The OneDrive error needs all three conditions: OneDrive is enabled, the handler uses
            // the Nucleus environment, and at least one of the four paths is Documents-relative.
            if (Globals.IsOneDriveEnabled && info.UseNucleusEnvironment && usesDocuments)
            {
                var oneDrive = Check(OneDrive, CheckState.Error, I18n.T("host.setup.checks.oneDrive.title"),
                    I18n.T("host.setup.checks.oneDrive.detail", new { documents = Globals.UserDocumentsRoot }));
                oneDrive.HelpUrl = HubSite.DocUrl("troubleshooting/handler-does-not-work#documents-in-onedrive");
                checks.Add(oneDrive);
            }

            // Either launch-as-different-users mode counts as launching as another user.
            bool launchAsUser = info.LaunchAsDifferentUsers || info.LaunchAsDifferentUsersAlt;
            // Only the literal C:\Users\ and C:\Windows\ prefixes are tested, ignoring case. Game
            // paths on other drives never raise this error.
            if (launchAsUser && (exePath.StartsWith(@"C:\Users\", StringComparison.OrdinalIgnoreCase) || exePath.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase)))
            {
                checks.Add(Check(GameLocation, CheckState.Error, I18n.T("host.setup.checks.gameLocation.title"), I18n.T("host.setup.checks.gameLocation.detail")));
            }

            // Launching as other users or ChangeIPPerInstanceAlt also demand elevation, even when
            // RequiresAdmin is false.
            bool needsAdmin = info.RequiresAdmin || launchAsUser || info.ChangeIPPerInstanceAlt;
            if (needsAdmin)
            {
                checks.Add(IsAdministrator.Value ? Check(Admin, CheckState.Ok, I18n.T("host.setup.checks.admin.ok"))
                    : Check(Admin, CheckState.Error, I18n.T("host.setup.checks.admin.needed"), I18n.T("host.setup.checks.admin.detail"), I18n.T("host.setup.checks.admin.action")));
            }

            // Added only when already elevated, so it never appears next to the admin-needed
            // error.
            if ((launchAsUser || info.ChangeIPPerInstanceAlt) && ForcedBadPath.Value && IsAdministrator.Value)
            {
                checks.Add(Check(NucleusLocation, CheckState.Error, I18n.T("host.setup.checks.nucleusLocation.title"), I18n.T("host.setup.checks.nucleusLocation.detail")));
            }

            // Counts devices whose first HID id is not virtual. A missing device list counts as
            // zero devices.
            int physicalDevices = (GameProfile.Instance?.DevicesList ?? new List<PlayerInfo>()).Count(d => !DeviceIds.IsVirtual(d.HIDDeviceID?.FirstOrDefault()));
            // No physical devices is only a warning, not an error.
            checks.Add(physicalDevices == 0
                ? Check(Devices, CheckState.Warning, I18n.T("host.setup.checks.devices.none"), I18n.T("host.setup.checks.devices.noneDetail"))
                : Check(Devices, CheckState.Ok, I18n.T("host.setup.checks.devices.count", new { count = physicalDevices })));

            if (SetupSession.PlayersValid())
            {
                int assigned = GameProfile.AssignedDevices.Count;
                checks.Add(Check(Players, CheckState.Ok, I18n.T("host.setup.checks.players.count", new { count = assigned })));
            }
            else
            {
                // A loaded profile that is not yet satisfied reports progress, for example 1
                // assigned of 2 profile players. With no profile loaded, the generic no-players
                // error is shown instead.
                checks.Add(GameProfile.Loaded
                    ? Check(Players, CheckState.Error, I18n.T("host.setup.checks.players.waitingForProfile"),
                        I18n.T("host.setup.checks.players.profileMatched", new { assigned = GameProfile.TotalAssignedPlayers, of = GameProfile.TotalProfilePlayers }))
                    : Check(Players, CheckState.Error, I18n.T("host.setup.checks.players.none"), I18n.T("host.setup.checks.players.noneDetail")));
            }

            // Reminder to press the lock-inputs key mid-session.
            if (!App_Misc.IgnoreInputLockReminder)
                checks.Add(InputLockReminder());

            // Errors first, then warnings, then running/info; ties keep their original order (sort is stable).
            return checks
                .Select((check, index) => (Check: check, Index: index))
                .OrderBy(x => Rank(x.Check.State))
                .ThenBy(x => x.Index)
                .Select(x => x.Check)
                .ToList();
        }

        /// <summary>The "lock inputs" reminder check.</summary>
        internal static SetupCheck InputLockReminder()
        {
            // Falls back to "End" when the lock-inputs hotkey is empty or whitespace, so the title
            // and detail always name a key.
            string key = string.IsNullOrWhiteSpace(App_Hotkeys.LockInputs) ? "End" : App_Hotkeys.LockInputs;
            return Check(InputLock, CheckState.Info, I18n.T("host.setup.checks.inputLock.title", new { key }), I18n.T("host.setup.checks.inputLock.detail", new { key }), I18n.T("host.setup.checks.inputLock.action"));
        }

        /// <summary>
        /// Lower ranks sort first. Ok and any other unlisted state get 4, so passing checks end up
        /// after info reminders.
        /// </summary>
        private static int Rank(CheckState state)
        {
            switch (state)
            {
                case CheckState.Error: return 0;
                case CheckState.Warning: return 1;
                case CheckState.Running: return 2;
                case CheckState.Info: return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// A null path never counts as Documents-relative.
        /// </summary>
        private static bool StartsWithDocuments(string path) => path != null && path.StartsWith("Documents", StringComparison.Ordinal);

        /// <summary>
        /// Detail and action default to null, which is how a check without a detail line or an
        /// action button is built.
        /// </summary>
        private static SetupCheck Check(string id, CheckState state, string title, string detail = null, string action = null)
            => new SetupCheck { Id = id, State = state, Title = title, Detail = detail, ActionLabel = action };

        /// <summary>
        /// Returns false and stays running when starting the elevated copy throws, for example when
        /// the elevation prompt is declined.
        /// </summary>
        public static bool RestartAsAdministrator()
        {
            try
            {
                // Falls back to the running process's main module file when there is no entry
                // assembly.
                string exe = Assembly.GetEntryAssembly()?.Location ?? System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas" });
            }
            catch (Exception ex)
            {
                ServiceLog.Info("setup: restart as administrator cancelled: " + ex.Message);
                return false;
            }
            // The current process is ended right after the elevated copy starts, without a normal
            // shutdown.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            return true;
        }

        /// <summary>
        /// Evaluated once on first access. Any failure while querying the identity counts as not
        /// elevated.
        /// </summary>
        internal static readonly Lazy<bool> IsAdministrator = new Lazy<bool>(() =>
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch (Exception) { return false; }
        });

        private static readonly Lazy<bool> ForcedBadPath = new Lazy<bool>(() =>
        {
            try
            {
                // Reads the public static ForcedBadPath field of Program in the entry assembly. A
                // missing type or field gives false, and a failing read or cast is caught and also
                // gives false.
                var field = Assembly.GetEntryAssembly()?.GetType("Nucleus.Coop.Program")?.GetField("ForcedBadPath", BindingFlags.Public | BindingFlags.Static);
                return field != null && (bool)field.GetValue(null);
            }
            catch (Exception) { return false; }
        });
    }
}
