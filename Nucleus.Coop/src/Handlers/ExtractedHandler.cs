using System.Collections.Generic;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>
    /// An archive's handler after it has been unzipped, not yet installed
    /// </summary>
    public sealed class ExtractedHandler
    {
        /// <summary>
        /// The handler's script, wherever in the unzipped folder it was found
        /// </summary>
        public string ScriptPath { get; set; } = "";

        /// <summary>
        /// The top-level folders that hold assets, paths to move
        /// </summary>
        public List<string> AssetFolders { get; set; } = new List<string>();

        /// <summary>
        /// Read from the script's text, never run. Extract only returns a handler whose IsHandler
        /// is true.
        /// </summary>
        public HandlerScriptInfo Script { get; set; } = new HandlerScriptInfo();

        /// <summary>
        /// The installed filename, cleaned from the script's gamename
        /// </summary>
        public string Title { get; set; } = "";
    }
}
