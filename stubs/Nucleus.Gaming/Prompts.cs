// Stand-in for the game engine's prompts (namespace Nucleus.Gaming.Forms): the router every
// message and question of the engine goes through (UserPrompts) and the handler that answers
// them (IUserPromptHandler). The program installs its own handler in UserPrompts.Handler; the
// stand-in's default one shows nothing and accepts.
namespace Nucleus.Gaming.Forms
{
    public enum PromptKind
    {
        Notice,
        Confirm
    }

    /// <summary>What raised a prompt.</summary>
    public enum PromptOrigin
    {
        Background,
        Handler,
        Window,
        InputLock,
        LaunchFailure
    }

    public enum PromptIcon
    {
        Info,
        Warning,
        Error
    }

    public class PromptRequest
    {
        public PromptKind Kind { get; set; }
        public PromptOrigin Origin { get; set; }
        public PromptIcon Icon { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }

    public class PromptResult
    {
        public bool Accepted { get; set; }
    }

    /// <summary>Answers prompts.</summary>
    public interface IUserPromptHandler
    {
        PromptResult Ask(PromptRequest request);
    }

    public static class UserPrompts
    {
        /// <summary>The handler prompts go to.</summary>
        public static IUserPromptHandler Handler { get; set; } = new SilentPrompts();

        /// <summary>Tells the user something.</summary>
        public static void Notice(string title, string message, bool wait, PromptOrigin origin, PromptIcon icon)
        {
            Handler?.Ask(new PromptRequest { Kind = PromptKind.Notice, Origin = origin, Icon = icon, Title = title, Message = message });
        }

        /// <summary>The default handler: shows nothing and accepts.</summary>
        private sealed class SilentPrompts : IUserPromptHandler
        {
            public PromptResult Ask(PromptRequest request)
            {
                return new PromptResult { Accepted = true };
            }
        }
    }
}
