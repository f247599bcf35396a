// Stand-in for the game engine's handler metadata: what one handler script declares about its
// game (GenericGameInfo and its hook, hub and option parts) and the records of reading the
// handler folder (HandlerInfo, HandlerScan, HandlerChanges, ExecutableMatch, ContextMismatch,
// HandlerFileIndex).
// Plain holders: GameManager fills them from the handler scripts, and the values are read back
// as they are.
using System.Collections.Generic;
using System.Linq;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.Generic;
using Nucleus.Gaming.Generic.Step;

namespace Nucleus.Gaming
{
    /// <summary>One installed handler: the game it plays and how.</summary>
    public class GenericGameInfo
    {
        // identity
        public string GUID { get; set; }
        public string GameName { get; set; }
        public string JsFileName { get; set; }
        public string Description { get; set; }
        public string SteamID { get; set; }
        public string ExecutableName { get; set; }
        public string[] ExecutableNames { get; set; }

        /// <summary>Files, relative to the executable's folder, that must be there for the
        /// handler to take the executable.</summary>
        public string[] RequiredFiles { get; set; }

        /// <summary>Files, relative to the executable's folder, that make the handler refuse it.</summary>
        public string[] ExcludedFiles { get; set; }

        // capabilities
        public int MaxPlayers { get; set; }
        public int PlayersPerInstance { get; set; }
        public bool SupportsKeyboard { get; set; }
        public bool SupportsMultipleKeyboardsAndMice { get; set; }
        public HookOptions Hook { get; set; } = new HookOptions();
        public ProtoInputOptions ProtoInput { get; set; } = new ProtoInputOptions();
        public bool UseDevReorder { get; set; }
        public bool CreateSingleDeviceFile { get; set; }

        // setup
        public List<GameOption> Options { get; set; } = new List<GameOption>();
        public List<CustomStep> CustomSteps { get; set; } = new List<CustomStep>();
        public bool UseHandlerSteamIds { get; set; }
        public string[] PlayerSteamIDs { get; set; }

        // save and config locations
        public string UserProfileConfigPath { get; set; }
        public string UserProfileSavePath { get; set; }
        public string DocumentsConfigPath { get; set; }
        public string DocumentsSavePath { get; set; }
        public List<string> Profiles_ConfigPath { get; set; } = new List<string>();
        public List<string> Profiles_SavePath { get; set; } = new List<string>();
        public List<string> Profiles_Documents_ConfigPath { get; set; } = new List<string>();
        public List<string> Profiles_Documents_SavePath { get; set; } = new List<string>();
        public List<string> Players_BackupPath { get; set; } = new List<string>();
        public string Content_Folder { get; set; }

        // launch behaviour
        public bool UseNucleusEnvironment { get; set; }
        public bool LaunchAsDifferentUsers { get; set; }
        public bool LaunchAsDifferentUsersAlt { get; set; }
        public bool RequiresAdmin { get; set; }
        public bool ChangeIPPerInstanceAlt { get; set; }
        public bool ProcessChangesAtEnd { get; set; }
        public bool CantRestartInstances { get; set; }
        public bool GameReLaunchByItself { get; set; }
        public bool KeepSymLinkOnExit { get; set; }
        public bool UseGoldberg { get; set; }
        public bool UseGoldbergNoOGSteamDlls { get; set; }
        public bool NeedsSteamEmulation { get; set; }

        // hub link and per-user state
        public Hub Hub { get; set; } = new Hub();
        public GameMetaInfo MetaInfo { get; set; } = new GameMetaInfo();
        public bool UpdateAvailable { get; set; }
    }

    /// <summary>Which input APIs the launched game gets hooked for.</summary>
    public class HookOptions
    {
        public bool XInputEnabled { get; set; }
        public bool XInputReroute { get; set; }
        public bool DInputEnabled { get; set; }
        public bool SDL2Enabled { get; set; }
        public bool SDL3Enabled { get; set; }
    }

    /// <summary>The handler's ProtoInput hooks.</summary>
    public class ProtoInputOptions
    {
        public bool XinputHook { get; set; }
        public bool DinputDeviceHook { get; set; }
    }

    /// <summary>The record of reading one handler file, valid or not.</summary>
    public class HandlerInfo
    {
        public string GUID { get; set; }
        public string GameName { get; set; }
        public string FileName { get; set; }
        public bool IsValid { get; set; }

        /// <summary>The definition in use for this file: the one just read, or the previous
        /// good one when the file now fails; null when there is none.</summary>
        public GenericGameInfo GenericGameInfo { get; set; }

        public string Error { get; set; }
        public string ErrorDetails { get; set; }

        /// <summary>The script's text as read, to tell a changed file from an unchanged one.</summary>
        internal string Source { get; set; }

        /// <summary>What makes a definition unusable, or null when nothing can be said.</summary>
        public static string Describe(GenericGameInfo info)
        {
            return info != null && string.IsNullOrEmpty(info.GUID) ? "The script sets no Game.GUID." : null;
        }
    }

    /// <summary>What a look at the handler folder found, before it is applied.</summary>
    public class HandlerScan
    {
        public List<HandlerInfo> Parsed { get; } = new List<HandlerInfo>();

        /// <summary>The file names read before that are gone now.</summary>
        internal List<string> Missing { get; } = new List<string>();

        public bool IsEmpty => Parsed.Count == 0 && Missing.Count == 0;
    }

    /// <summary>What applying a handler scan changed.</summary>
    public class HandlerChanges
    {
        public List<HandlerInfo> Added { get; } = new List<HandlerInfo>();
        public List<HandlerInfo> Updated { get; } = new List<HandlerInfo>();
        public List<HandlerInfo> Fixed { get; } = new List<HandlerInfo>();
        public List<HandlerInfo> Invalid { get; } = new List<HandlerInfo>();
        public List<HandlerInfo> Removed { get; } = new List<HandlerInfo>();

        /// <summary>Library entries whose handler is gone.</summary>
        public List<UserGameInfo> Orphaned { get; } = new List<UserGameInfo>();

        /// <summary>Library entries bound to a new definition of their handler.</summary>
        public List<UserGameInfo> Rebound { get; } = new List<UserGameInfo>();

        /// <summary>The games concerned, by GUID.</summary>
        public HashSet<string> GameIds { get; } = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public bool Any => new[] { Added, Updated, Fixed, Invalid, Removed }.Any(l => l.Count > 0)
                           || Orphaned.Count > 0 || Rebound.Count > 0 || GameIds.Count > 0;
    }

    /// <summary>Which handlers take an executable, and which recognise it but refuse its folder.</summary>
    public class ExecutableMatch
    {
        public List<GenericGameInfo> Matches { get; } = new List<GenericGameInfo>();
        public List<ContextMismatch> Rejected { get; } = new List<ContextMismatch>();
    }

    /// <summary>One handler's refusal of an executable: files it needs beside it that are
    /// missing, and files that must not be there.</summary>
    public class ContextMismatch
    {
        public GenericGameInfo Game { get; set; }
        public List<string> Missing { get; } = new List<string>();
        public List<string> Forbidden { get; } = new List<string>();
    }

    /// <summary>Which files of the handler folder are not read as handlers.</summary>
    public static class HandlerFileIndex
    {
        /// <summary>Whether a script file is left out of the handlers; the stand-in reads every
        /// script as a handler, so none is.</summary>
        public static bool IsIgnoredScript(string fileName)
        {
            return false;
        }
    }
}
