using System.Collections.Generic;
using System.Linq;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Setup
{
    /// <summary>One setup step.</summary>
    internal sealed class CustomStepState
    {
        public CustomStepState(string title, bool required, bool selected) { Title = title; Required = required; Selected = selected; }
        /// <summary>Heading shown in the flow.</summary>
        public string Title { get; }
        /// <summary>Only required steps are shown in the flow.</summary>
        public bool Required { get; }
        /// <summary>Whether the step has been selected; a custom step is complete only when selected.</summary>
        public bool Selected { get; }
    }

    /// <summary>
    /// Identifies a step. Decidable before the UI is built so SetupFlowRules can work from the profile alone.
    /// </summary>
    internal readonly struct StepId
    {
        /// <summary>
        /// For every kind except Custom, CustomIndex is forced to -1, so Players and Options
        /// compare equal by kind alone.
        /// </summary>
        public StepId(SetupStepKind kind, int customIndex = -1) { Kind = kind; CustomIndex = kind == SetupStepKind.Custom ? customIndex : -1; }

        public SetupStepKind Kind { get; }
        /// <summary>Only for Kind == Custom. Index into FlowInput.CustomSteps.</summary>
        public int CustomIndex { get; }

        public static StepId Players => new StepId(SetupStepKind.Players, -1);
        public static StepId Options => new StepId(SetupStepKind.Options, -1);
        public static StepId Custom(int index) => new StepId(SetupStepKind.Custom, index);

        public bool Equals(StepId other) => Kind == other.Kind && CustomIndex == other.CustomIndex;
        public override string ToString() => Kind == SetupStepKind.Custom ? "custom:" + CustomIndex : Kind.ToString();
    }

    /// <summary>
    /// Inputs that decide the flow. Every field is decidable from the profile alone, before any UI is built.
    /// </summary>
    internal sealed class FlowInput
    {
        public bool PlayersValid { get; set; }
        /// <summary>True when any options check is visible.</summary>
        public bool HasVisibleOptions { get; set; }
        /// <summary>True when the player is playing with settings that predate the handler's current options.</summary>
        public bool ProfileOptionsOutdated { get; set; }
        /// <summary>
        /// Defaults to an empty list so the flow can be computed without setting it.
        /// </summary>
        public IReadOnlyList<CustomStepState> CustomSteps { get; set; } = new List<CustomStepState>();
    }

    /// <summary>
    /// The setup steps and where the player stands in them: which step follows which, whether Next or Play is enabled,
    /// and the step titles.
    /// </summary>
    internal static class SetupFlowRules
    {
        public static string PlayersTitle => I18n.T("host.setup.steps.players");
        public static string OptionsTitle => I18n.T("host.setup.steps.options");

        /// <summary>The visible steps, in order. Options is left out when it has nothing to show; custom steps only appear when required.</summary>
        public static List<StepId> VisibleSteps(FlowInput input)
        {
            // Players is always first, so the list is never empty. IndexOf, Compute and
            // AfterProfileMatched index into it relying on that.
            var steps = new List<StepId> { StepId.Players };
            if (input.HasVisibleOptions) steps.Add(StepId.Options);
            // A custom step keeps its index into CustomSteps even when earlier ones are skipped.
            // Required steps 0 and 2 give custom:0 and custom:2.
            for (int i = 0; i < input.CustomSteps.Count; i++)
                if (input.CustomSteps[i].Required) steps.Add(StepId.Custom(i));
            return steps;
        }

        /// <summary>Index of <paramref name="current"/>, or, if it went away, of the nearest step before it.</summary>
        public static int IndexOf(List<StepId> steps, StepId current)
        {
            int found = steps.FindIndex(s => s.Equals(current));
            if (found >= 0) return found;

            // The list is in rank order, so the last lower-ranked step is the nearest one before.
            // Visible [Players, Options, custom:1, custom:4] ranks 0, 1, 3, 6. A vanished custom:3
            // wants 5 and lands on index 2, custom:1. If nothing ranks lower, the result is 0.
            int wanted = Rank(current);
            int nearest = 0;
            for (int i = 0; i < steps.Count; i++)
                if (Rank(steps[i]) < wanted) nearest = i;
            return nearest;
        }

        private static int Rank(StepId step)
        {
            switch (step.Kind)
            {
                case SetupStepKind.Players: return 0;
                case SetupStepKind.Options: return 1;
                // Custom ranks start at 2, so custom:0 follows Options.
                default: return 2 + step.CustomIndex;
            }
        }

        public static bool IsComplete(FlowInput input, StepId step)
        {
            switch (step.Kind)
            {
                case SetupStepKind.Players: return input.PlayersValid;
                // Options never blocks Next or Play.
                case SetupStepKind.Options: return true;
                // An index outside CustomSteps counts as incomplete.
                default: return step.CustomIndex >= 0 && step.CustomIndex < input.CustomSteps.Count && input.CustomSteps[step.CustomIndex].Selected;
            }
        }

        public static SetupFlow Compute(FlowInput input, StepId current)
        {
            var visible = VisibleSteps(input);
            int currentIndex = IndexOf(visible, current);
            // Always at least 0, since Players is always visible.
            int lastIndex = visible.Count - 1;

            return new SetupFlow
            {
                Steps = visible.Select(s => new SetupStep { Kind = s.Kind, CustomStepIndex = s.Kind == SetupStepKind.Custom ? (int?)s.CustomIndex : null, Title = TitleOf(input, s) }).ToList(),
                Current = currentIndex,
                CanGoBack = currentIndex > 0,
                CanGoNext = currentIndex < lastIndex && IsComplete(input, visible[currentIndex]),
                CanPlay = input.PlayersValid && currentIndex == lastIndex && IsComplete(input, visible[currentIndex]),
            };
        }

        private static string TitleOf(FlowInput input, StepId step)
        {
            switch (step.Kind)
            {
                case SetupStepKind.Players: return PlayersTitle;
                case SetupStepKind.Options: return OptionsTitle;
                // Custom ids here come from VisibleSteps, so the index is within CustomSteps.
                default: return input.CustomSteps[step.CustomIndex].Title ?? "";
            }
        }

        public static StepId? Next(FlowInput input, StepId current)
        {
            var visible = VisibleSteps(input);
            int i = IndexOf(visible, current);
            // Same rule as CanGoNext: the current step must be complete and must not be the last
            // one.
            return i < visible.Count - 1 && IsComplete(input, visible[i]) ? (StepId?)visible[i + 1] : null;
        }

        public static StepId? Back(FlowInput input, StepId current)
        {
            var visible = VisibleSteps(input);
            int i = IndexOf(visible, current);
            // Going back never depends on completion.
            return i > 0 ? (StepId?)visible[i - 1] : null;
        }

        /// <summary>The first step to show once a profile is matched.</summary>
        public static StepId AfterProfileMatched(FlowInput input)
        {
            var visible = VisibleSteps(input);
            // Outdated options take precedence, but only when Options is visible. After that comes
            // the first unselected custom step, and finally the last visible step (Players when
            // nothing else is visible).
            if (input.ProfileOptionsOutdated && visible.Any(s => s.Kind == SetupStepKind.Options)) return StepId.Options;
            foreach (var step in visible) if (step.Kind == SetupStepKind.Custom && !IsComplete(input, step)) return step;
            return visible[visible.Count - 1];
        }
    }
}
