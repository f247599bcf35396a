namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>
    /// A handler after its script has been moved into the handlers folder, still not validated
    /// </summary>
    public sealed class InstalledHandlerFiles
    {
        /// <summary>
        /// The installed filename without ".js". It also names the asset folder.
        /// </summary>
        public string Title { get; set; } = "";
        public string ScriptPath { get; set; } = "";
        public HandlerScriptInfo Script { get; set; } = new HandlerScriptInfo();
    }
}
