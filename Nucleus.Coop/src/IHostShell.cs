using System.Threading;

namespace Nucleus.Coop.Services
{
    public enum UiPageState
    {
        Loading,
        Ready,
        Unavailable,
    }

    /// <summary>
    /// The window, as seen by services that call back into the UI.
    /// </summary>
    public interface IHostShell
    {
        /// <summary>
        /// nint is pointer-sized, so the handle fits 32- and 64-bit processes.
        /// </summary>
        nint WindowHandle { get; }
        SynchronizationContext UiContext { get; }

        void MinimizeWindow();
        void RestoreWindow();

        UiPageState PageState { get; }
    }
}
