using System;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>
    /// Raised when a file fails before its script ever runs: not a zip, holds no script, or the
    /// script declares no game. The message is shown to the user as it is
    /// </summary>
    public sealed class InvalidHandlerPackageException : Exception
    {
        /// <summary>
        /// The message is shown as given, so it should already be localised. inner keeps the
        /// underlying archive error.
        /// </summary>
        public InvalidHandlerPackageException(string message, Exception inner = null) : base(message, inner) { }
    }
}
