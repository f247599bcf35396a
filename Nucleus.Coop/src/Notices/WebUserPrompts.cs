/*
 * Routes user prompts either to the in-app notice board or to the native handler it wraps. Each
 * request is judged by its kind, its origin and the page state at that moment. A launch-failure
 * message is stored on the board before that choice, so it is kept even when the prompt goes
 * native. Prompts taken in-app are answered as accepted at once. Input-lock reminders and launch
 * failures are only logged, and the rest become notices with a level from the icon and a fallback
 * title.
 */
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming.Forms;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Notices
{
    /// <summary>
    /// The prompt handler that sends notices and confirmations to the notice
    /// board while the page can show them. Window-origin prompts stay native.
    /// </summary>
    internal sealed class WebUserPrompts : IUserPromptHandler
    {
        private readonly NoticeBoard board;
        /// <summary>
        /// Called on every Ask, so routing follows the page state at the moment of each prompt.
        /// </summary>
        private readonly System.Func<UiPageState> pageState;
        private readonly IUserPromptHandler native;

        public WebUserPrompts(NoticeBoard board, System.Func<UiPageState> pageState, IUserPromptHandler native)
        {
            this.board = board;
            this.pageState = pageState;
            this.native = native;
        }

        public PromptResult Ask(PromptRequest request)
        {
            if (request.Origin == PromptOrigin.LaunchFailure)
            {
                // Stored before routing, so the session screen still gets the report when the page
                // is unavailable and the native handler shows it as well.
                board.SetLaunchFailure(request.Message);
            }

            if (!ShowsInApp(request, pageState()))
            {
                return native.Ask(request);
            }

            switch (request.Origin)
            {
                case PromptOrigin.InputLock:
                    // The lock reminder belongs with "before you launch".
                    ServiceLog.Info("session: input lock reminder shown in \"Before you launch\" instead of a message box");
                    break;
                case PromptOrigin.LaunchFailure:
                    ServiceLog.Info("session: launch crash report kept for the session screen");
                    break;
                default:
                    // Handler-origin prompts become Handler notices and every other origin becomes
                    // Runtime; a blank title gets a default and a null message becomes empty.
                    board.Add(Level(request.Icon),
                        request.Origin == PromptOrigin.Handler ? NoticeSource.Handler : NoticeSource.Runtime,
                        string.IsNullOrWhiteSpace(request.Title) ? DefaultTitle(request) : request.Title,
                        request.Message ?? "");
                    break;
            }

            // In-app confirmations are reported as accepted without waiting for any answer.
            return new PromptResult { Accepted = true };
        }

        /// <summary>The prompts the web UI is willing to take over on its own.</summary>
        internal static bool ShowsInApp(PromptRequest request, UiPageState state)
        {
            // Only notice and confirm prompts qualify, and only while the page isn't unavailable;
            // window-origin prompts always go to the native handler.
            return (request.Kind == PromptKind.Notice || request.Kind == PromptKind.Confirm)
                   && request.Origin != PromptOrigin.Window
                   && state != UiPageState.Unavailable;
        }

        internal static NoticeLevel Level(PromptIcon icon)
        {
            switch (icon)
            {
                case PromptIcon.Error:
                    return NoticeLevel.Error;
                case PromptIcon.Warning:
                    return NoticeLevel.Warning;
                // Any other icon, including none, maps to info.
                default:
                    return NoticeLevel.Info;
            }
        }

        private static string DefaultTitle(PromptRequest request)
        {
            // Handler-origin prompts get the handler-error title and every other origin the
            // setup-error one.
            return request.Origin == PromptOrigin.Handler ? I18n.T("host.notices.handlerError") : I18n.T("host.notices.setupError");
        }
    }
}
